// REPLACEMENT, not the registry's site: a small stand-in for Ohio's IMPACT SIIS gateway, which
// can't be had here. It serves the login, home and upload pages under the names of WebScript's
// defaults, for one account, and keeps each uploaded file with the e-mail given beside it.
//
//   mono ImpactSite.exe <port> <user ID> <password> <folder for received files>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ImpactSite
{
    public class Program
    {
        private const string LOGIN_PAGE = "/Impact/Default.aspx";
        private const string HOME_PAGE = "/Impact/Home/Default.aspx";
        private const string UPLOAD_PAGE = "/Impact/DataUpload/FileUpload.aspx";
        private const string LOGOUT_PAGE = "/Impact/Logout.aspx";
        private const string SESSION_COOKIE = "ImpactSession";

        private static string sUserId;
        private static string sPassword;
        private static string sReceivedFolder;
        private static HashSet<string> hsSessions = new HashSet<string>();

        public static void Main(string[] args)
        {
            sUserId = args[1];
            sPassword = args[2];
            sReceivedFolder = args[3];
            Directory.CreateDirectory(sReceivedFolder);

            HttpListener httpListener = new HttpListener();
            httpListener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            httpListener.Start();
            Console.WriteLine("IMPACT SIIS replacement listening on http://127.0.0.1:" + args[0] + LOGIN_PAGE);

            while (true)
            {
                HttpListenerContext context = httpListener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Request failed: " + exception.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string sPath = request.Url.AbsolutePath;
            Cookie sessionCookie = request.Cookies[SESSION_COOKIE];
            bool bLoggedIn = sessionCookie != null && hsSessions.Contains(sessionCookie.Value);
            Console.WriteLine(request.HttpMethod + " " + sPath + (bLoggedIn ? " (session)" : ""));

            if (sPath.Equals(LOGIN_PAGE, StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
            {
                Dictionary<string, string> dictFields = ReadFormFields(request);
                if (dictFields.ContainsKey("ctl00$txtUserName") && dictFields["ctl00$txtUserName"] == sUserId
                    && dictFields.ContainsKey("ctl00$txtPassword") && dictFields["ctl00$txtPassword"] == sPassword)
                {
                    string sSession = Guid.NewGuid().ToString("N");
                    hsSessions.Add(sSession);
                    response.AppendHeader("Set-Cookie", SESSION_COOKIE + "=" + sSession + "; path=/");
                    response.Redirect(HOME_PAGE);
                    return;
                }
                WritePage(response, "Login", LoginForm("Invalid user name or password."));
            }
            else if (sPath.Equals(LOGOUT_PAGE, StringComparison.OrdinalIgnoreCase))
            {
                if (bLoggedIn)
                {
                    hsSessions.Remove(sessionCookie.Value);
                }
                WritePage(response, "Login", LoginForm("You have been logged out."));
            }
            else if (!bLoggedIn || sPath.Equals(LOGIN_PAGE, StringComparison.OrdinalIgnoreCase))
            {
                WritePage(response, "Login", LoginForm(""));
            }
            else if (sPath.Equals(HOME_PAGE, StringComparison.OrdinalIgnoreCase))
            {
                WritePage(response, "Home", "<h1>Welcome</h1><p><a href=\"" + UPLOAD_PAGE + "\">Upload</a></p><p><a href=\"" + LOGOUT_PAGE + "\">Logout</a></p>");
            }
            else if (sPath.Equals(UPLOAD_PAGE, StringComparison.OrdinalIgnoreCase))
            {
                string sMessage = request.HttpMethod == "POST" ? ReceiveUpload(request) : "";
                WritePage(response, "Upload",
                    "<form id=\"form1\" name=\"form1\" method=\"post\" enctype=\"multipart/form-data\" action=\"" + UPLOAD_PAGE + "\">"
                    + "<p>File: <input type=\"file\" id=\"ctl00_phMainContent_ulUploader\" name=\"ctl00$phMainContent$ulUploader\"></p>"
                    + "<p>Rejection e-mail: <input type=\"text\" id=\"ctl00_phMainContent_txtRejectionEmail\" name=\"ctl00$phMainContent$txtRejectionEmail\"></p>"
                    + "<p><input type=\"submit\" id=\"ctl00_phMainContent_btnUpload\" name=\"ctl00$phMainContent$btnUpload\" value=\"Upload\"></p>"
                    + "</form><p id=\"message\">" + WebUtility.HtmlEncode(sMessage) + "</p>"
                    + "<p><a href=\"" + HOME_PAGE + "\">Home</a> <a href=\"" + LOGOUT_PAGE + "\">Logout</a></p>");
            }
            else
            {
                response.StatusCode = 404;
                WritePage(response, "Not Found", "<p>The page " + WebUtility.HtmlEncode(sPath) + " does not exist.</p>");
            }
        }

        private static string LoginForm(string sMessage)
        {
            return "<form id=\"form1\" name=\"form1\" method=\"post\" action=\"" + LOGIN_PAGE + "\">"
                + "<p>User name: <input type=\"text\" id=\"ctl00_txtUserName\" name=\"ctl00$txtUserName\"></p>"
                + "<p>Password: <input type=\"password\" id=\"ctl00_txtPassword\" name=\"ctl00$txtPassword\"></p>"
                + "<p><input type=\"submit\" name=\"ctl00$btnLogin\" value=\"Login\"></p>"
                + "</form><p id=\"message\">" + sMessage + "</p>";
        }

        private static void WritePage(HttpListenerResponse response, string sTitle, string sBody)
        {
            byte[] byPage = Encoding.UTF8.GetBytes("<html><head><title>IMPACT Statewide Immunization System: " + sTitle
                + "</title></head><body>" + sBody + "</body></html>");
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = byPage.Length;
            response.OutputStream.Write(byPage, 0, byPage.Length);
        }

        private static Dictionary<string, string> ReadFormFields(HttpListenerRequest request)
        {
            Dictionary<string, string> dictFields = new Dictionary<string, string>();
            string sBody = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            foreach (string sPair in sBody.Split('&'))
            {
                int iEquals = sPair.IndexOf('=');
                if (iEquals > 0)
                {
                    dictFields[WebUtility.UrlDecode(sPair.Substring(0, iEquals))] = WebUtility.UrlDecode(sPair.Substring(iEquals + 1));
                }
            }
            return dictFields;
        }

        /// <summary>
        /// Reads the multipart form of the upload page, keeps the file and the e-mail beside it, and
        /// returns the page's message.
        /// </summary>
        private static string ReceiveUpload(HttpListenerRequest request)
        {
            MemoryStream msBody = new MemoryStream();
            request.InputStream.CopyTo(msBody);
            // Latin-1 maps each byte to one character, so the file's bytes come back unchanged.
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            string sBody = latin1.GetString(msBody.ToArray());
            string sBoundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9).Trim('"');

            string sFileName = "";
            string sFileData = "";
            string sEmail = "";
            foreach (string sPart in sBody.Split(new string[] { sBoundary }, StringSplitOptions.None))
            {
                int iHeaderEnd = sPart.IndexOf("\r\n\r\n");
                if (iHeaderEnd < 0)
                {
                    continue;
                }
                string sHeaders = sPart.Substring(0, iHeaderEnd);
                string sData = sPart.Substring(iHeaderEnd + 4);
                sData = sData.EndsWith("\r\n") ? sData.Substring(0, sData.Length - 2) : sData;

                if (sHeaders.Contains("name=\"ctl00$phMainContent$ulUploader\""))
                {
                    int iFileName = sHeaders.IndexOf("filename=\"");
                    if (iFileName >= 0)
                    {
                        sFileName = Path.GetFileName(sHeaders.Substring(iFileName + 10, sHeaders.IndexOf('"', iFileName + 10) - iFileName - 10).Replace('\\', '/'));
                        sFileData = sData;
                    }
                }
                else if (sHeaders.Contains("name=\"ctl00$phMainContent$txtRejectionEmail\""))
                {
                    sEmail = Encoding.UTF8.GetString(latin1.GetBytes(sData)).Trim();
                }
            }

            if (sFileName.Length == 0)
            {
                return "File to upload is required.";
            }
            if (sEmail.Length == 0)
            {
                return "You must supply an email address.";
            }

            File.WriteAllBytes(Path.Combine(sReceivedFolder, sFileName), latin1.GetBytes(sFileData));
            File.WriteAllText(Path.Combine(sReceivedFolder, sFileName + ".email"), sEmail);
            Console.WriteLine("Received " + sFileName + " (" + sFileData.Length + " bytes) for " + sEmail);
            return "Your file has been successfully uploaded.";
        }
    }
}
