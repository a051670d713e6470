/*
 * Runs one unattended pass that logs in to an immunization upload web site through ieDriver,
 * submits every file in the upload directory, logs out and records the outcome. All of this
 * happens inside the constructor, in a fixed order: read credentials from the startup file, build
 * ieDriver, webScript and dialogControl, prepare the operating system and browser, then navigate,
 * log in, open the upload page and upload. Each step logs its own exceptions and returns false
 * instead of throwing. A false result skips the steps that depend on it. The credential fields are
 * filled first because the login and upload steps read them later.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;


namespace AutoWeb
{
    /// <summary>
    /// ****************************************************************
    /// Ohio HL7 Immunizations Web Agent
    /// 
    /// Uploads HL7 immunization messages to the OIIS Gateway Web site:
    /// https://odhgateway.odh.ohio.gov/Impact/DataUpload/FileUpload.aspx
    /// ****************************************************************
    /// </summary>
    public class ImmOhioMain : AutoWebBase
    {
        /// <summary>
        /// Created in the constructor and used by every navigation, form entry and page check
        /// below; QuitImmOhioWebAgent calls Quit on it at the end.
        /// </summary>
        public IeDriver ieDriver;
        /// <summary>
        /// Supplies the addresses, form field names, page titles and messages that the steps below
        /// type into or compare against.
        /// </summary>
        public WebScript webScript;
        /// <summary>
        /// Built with this agent and ieDriver; the upload loop sets its CurrentUploadFile to the
        /// path of the file being sent.
        /// </summary>
        public DialogControl dialogControl;

        /// <summary>
        /// Counts only files whose success message was seen, so the closing log line reports
        /// confirmed uploads rather than attempts.
        /// </summary>
        int iFilesUploaded;

        public ImmOhioMain()
        {
            WriteActivityFile("Ohio HL7 Immunization Web Agent Started");
            WriteCaptureFile("Ohio HL7 Immunization Web Agent Started",1);

            WriteCaptureFile("Getting agent startup information from Norrimex", 0);
            // The startup file is deleted right after it is read. A run that finds no file logs
            // that and returns before the browser is created or QuitImmOhioWebAgent runs.
            if (File.Exists(WEB_ECS_STARTUP_SCRIPT))
            {
                GetStartupInfoFromNorrimex();
                File.Delete(WEB_ECS_STARTUP_SCRIPT);
            }
            else
            {
                WriteCaptureFile("Agent startup script not found", 0);
                return;
            }

            WriteCaptureFile("Initializing IE driver", 0);
            ieDriver = new IeDriver();
            // Hands the base class's capture writer to ieDriver so its entries go into the same
            // capture log as this agent's.
            ieDriver.InitializeCaptureLog(XmlCaptureWriter);

            WriteCaptureFile("Initializing Web Script", 0);
            webScript = new WebScript();

            WriteCaptureFile("Initializing Dialog Controller", 0);
            dialogControl = new DialogControl(this, ieDriver);

            // Creating the directory here means GetFiles in the upload loop finds an existing,
            // possibly empty, folder instead of throwing.
            if (!Directory.Exists(webScript.sUploadDirectory))
            {
                Directory.CreateDirectory(webScript.sUploadDirectory);
            }


            // Site setup and the browser session happen only when the operating system setup
            // reports success; either way the run ends in QuitImmOhioWebAgent.
            if (InitializeOsSpecifics())
            {
                InitializeIeSpecifics();
                SetWebsiteAsTrustedSiteInRegistry(webScript.sImpactSiisHost, webScript.sImpactSiisDomain);
                CheckIfAndMakeIeVisible(ieDriver);

                // The && short-circuits, so login is tried only after the login page loaded.
                // Logout follows any successful login, whether or not the upload page was reached,
                // and its result is not checked.
                if (NavigateToWebsite() && LoginToWebsite())
                {
                    if (NavigateToUploadPage())
                        UploadHl7ImmunizationFiles();

                    LogoutFromWebsite();
                }
            }

            QuitImmOhioWebAgent();
        }

        /// <summary>
        /// These stay empty when the startup file lacks the matching element. sEmail is filled from
        /// the submitter ID element and later typed into the upload form's email box.
        /// </summary>
        string sUserId = "";
        string sPassword = "";
        string sEmail = "";
        public void GetStartupInfoFromNorrimex()
        {
            XmlTextReader xtrReader = new XmlTextReader(WEB_ECS_STARTUP_SCRIPT);
            // With XmlResolver set to null, the reader does not fetch external DTDs or entities
            // named in the file.
            xtrReader.XmlResolver = null;

            xtrReader.Read();
            // The first Read steps past the leading node. For each start element named by one of
            // the three tag constants, Read moves onto its content and ReadString copies the text
            // into the matching field.
            while (xtrReader.Read())
            {
                if (xtrReader.IsStartElement())
                {
                    if (xtrReader.Name == LOGIN_NAME_XML_TAG)
                    {
                        xtrReader.Read();
                        sUserId = xtrReader.ReadString();
                    }

                    if (xtrReader.Name == PASSWORD_XML_TAG)
                    {
                        xtrReader.Read();
                        sPassword = xtrReader.ReadString();
                    }

                    if (xtrReader.Name == SUBMITTER_ID_XML_TAG)
                    {
                        xtrReader.Read();
                        sEmail = xtrReader.ReadString();
                    }

                }
            }
            xtrReader.Close();
        }

        /// <summary>
        /// Loads the login page, waits a second and runs the certificate check, then returns false
        /// if the page could not be retrieved. Any exception is logged and also yields false, so
        /// the constructor never sees a throw from here.
        /// </summary>
        public bool NavigateToWebsite()
        {
            try
            {
                WriteActivityFile("Navigating to URL " + webScript.sImpactSiisUrlLogin);
                WriteCaptureFile("Navigating to URL " + webScript.sImpactSiisUrlLogin, 0);

                WriteCaptureFile("Navigating to URL '" + webScript.sImpactSiisUrlLogin + "' to login", 0);
                ieDriver.NavigateToUrl(webScript.sImpactSiisUrlLogin, true);

                Thread.Sleep(1000);

                CheckForIe7SecurityCertificateError(ieDriver);

                if (CheckForUrlNotRetrievedError(ieDriver, webScript.sImpactSiisUrlLogin))
                    return false;

                Thread.Sleep(1000);

                return true;
            }
            catch (Exception e)
            {
                WriteExceptionError("Cannot access '" + webScript.sImpactSiisUrlLogin + "' ", e);
                return false;
            }
        }

        /// <summary>
        /// Fills the user ID and password boxes and clicks the login button. It then polls the
        /// browser location for the home page title, which is the only sign of a successful login.
        /// </summary>
        public bool LoginToWebsite()
        {
            try
            {
                int i = 1;

                WriteActivityFile("Logging in to Impact SIIS website");

                WriteCaptureFile("Setting login edit box '" + webScript.sUserIdEditBox + "' with user ID '" + sUserId + "'", 0);
                ieDriver.SetEditBoxValue(webScript.sUserIdEditBox, sUserId);

                // The capture log shows asterisks instead of sPassword, while the user ID is
                // logged as typed.
                WriteCaptureFile("Setting password edit box '" + webScript.sPasswordEditBox + "' with password '********'", 0);
                ieDriver.SetEditBoxValue(webScript.sPasswordEditBox, sPassword);

                
                WriteCaptureFile("Clicking Button '" + webScript.sLoginButton + "' to login to Impact SSIS", 0);
                ieDriver.ClickButton2(webScript.sLoginButton, true);

                Thread.Sleep(2000);

                string sLocation;
                // With i from 1 to 9 there are nine checks one second apart after a two-second
                // wait, so a login gets about 11 seconds. For example, if the title appears on the
                // third check, about 4 seconds after the click, the method returns true one second
                // later. After nine misses, USER_LOGIN_ERROR is written.
                for (; i < 10; i++)
                {
                    sLocation = ieDriver.GetLocationName();
                    WriteCaptureFile("Page loaded after clicking login button: " + sLocation + ", Wait: " + i, 0);

                    // Case-insensitive substring match: the location passes if it contains
                    // sHomePageTitle anywhere, in any letter case.
                    if (sLocation.ToUpper().IndexOf(webScript.sHomePageTitle.ToUpper()) >= 0)
                    {
                        WriteActivityFile("Successfully navigated to the home page");
                        WriteCaptureFile("Successfully navigated to the home page",0);
                        Thread.Sleep(1000);
                        return true;
                    }

                    Thread.Sleep(1000);
                }

                WriteActivityFile("Login was unsuccessful, home page " + webScript.sHomePageTitle + " failed to load");
                WriteCaptureFile("Login was unsuccessful, home page " + webScript.sHomePageTitle + " failed to load", 0);
                WriteErrorFile("Login was unsuccessful, login name and/or password could be invalid", USER_LOGIN_ERROR);
                return false;
            }
            catch (Exception e)
            {
                WriteExceptionError("Cannot login to website", e);
                return false;
            }
        }

        /// <summary>
        /// Tries two routes to the upload page: clicking the upload link, then loading
        /// sImpactSiisUrlUpload directly. Each is followed by a three-second wait and the same
        /// title check that login uses. PAGE_LOAD_ERROR is written only when both miss.
        /// </summary>
        public bool NavigateToUploadPage()
        {
            try
            {
                WriteActivityFile("Navigating to the upload page");
               
                string sLocation = "";

                WriteCaptureFile("Clicking link '" + webScript.sUploadLink + "' for the upload page",0);
                ieDriver.ClickLink(webScript.sUploadLink, true);
                Thread.Sleep(3000);

                sLocation = ieDriver.GetLocationName();
                WriteCaptureFile("Page loaded after navigating to file upload page: " + sLocation + "",0);

                if (sLocation.ToUpper().IndexOf(webScript.sUploadPageTitle.ToUpper()) >= 0)
                {
                    WriteActivityFile("Successfully navigated to the file upload page");
                    WriteCaptureFile("Successfully navigated to the file upload page", 0);
                    Thread.Sleep(1000);
                    return true;
                }

                // Fallback route, reached only when the link click did not land on a page whose
                // location contains sUploadPageTitle.
                WriteCaptureFile("Navigating to URL '" + webScript.sImpactSiisUrlUpload + "' for the upload page",0);
                ieDriver.NavigateToUrl(webScript.sImpactSiisUrlUpload, true);
                Thread.Sleep(3000);

                sLocation = ieDriver.GetLocationName();
                WriteCaptureFile("Page loaded after navigating to file upload page: " + sLocation + "", 0);

                if (sLocation.ToUpper().IndexOf(webScript.sUploadPageTitle.ToUpper()) >= 0)
                {
                    WriteActivityFile("Successfully navigated to the file upload page");
                    WriteCaptureFile("Successfully navigated to the file upload page", 0);
                    Thread.Sleep(1000);
                    return true;
                }
                WriteErrorFile("Could not navigate to the file upload page " + webScript.sUploadPageTitle, PAGE_LOAD_ERROR);
                return false;
            }
            catch (Exception e)
            {
                WriteExceptionError("Cannot navigate to upload page", e);
                return false;
            }
        }

        /// <summary>
        /// Sends each file in sUploadDirectory through the upload form and waits for the page to
        /// show a success or failure message.
        /// </summary>
        public void UploadHl7ImmunizationFiles()
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(webScript.sUploadDirectory);
                // "*.*" matches every file in the folder and subdirectories are not searched. An
                // empty folder skips the loop and logs that 0 files were uploaded.
                FileInfo[] fileInfoArray = directoryInfo.GetFiles("*.*");

                foreach(FileInfo fileInfo in fileInfoArray)
                {
                    // Set first because the log lines and the edit box call below all read the
                    // path back from dialogControl.
                    dialogControl.CurrentUploadFile = fileInfo.FullName;

                    WriteActivityFile("Attempting to upload HL7 file '" + dialogControl.CurrentUploadFile + "'");
                    WriteCaptureFile("Attempting to upload HL7 file '" + dialogControl.CurrentUploadFile + "'", 0); 
                    
                    WriteCaptureFile("Setting edit box '" + webScript.sUploadFileEditBox + "' to set upload file name '" + dialogControl.CurrentUploadFile + "'",0);
                    // The file box is filled with ClickAndSetEditBox, while the email box below
                    // uses SetEditBoxValue.
                    ieDriver.ClickAndSetEditBox(webScript.sUploadFileEditBox, dialogControl.CurrentUploadFile);

                    WriteCaptureFile("Setting email edit box '" + webScript.sUploadFileEmailEditBox + "' to set email address '" + sEmail + "'", 0);
                    ieDriver.SetEditBoxValue(webScript.sUploadFileEmailEditBox, sEmail);

                    WriteCaptureFile("Clicking upload button '" + webScript.sUploadFileButton + "' to upload file",0);
                    ieDriver.ClickButton(webScript.sUploadFileButton, true);

                    Thread.Sleep(2000);

                    // Waits up to 59 checks about one second apart, after an initial 2 seconds, so
                    // roughly 61 seconds per file. Success is checked before either failure
                    // message. A failure message or a timeout goes to the error file, and the loop
                    // goes on with the next file.
                    for (int i = 1; i < 60; i++)
                    {
                        if (ieDriver.CheckPageForMessage(webScript.sUploadSuccessMessage))
                        {
                            WriteActivityFile("HL7 file '" + dialogControl.CurrentUploadFile + "' uploaded successfully");
                            WriteCaptureFile("HL7 file '" + dialogControl.CurrentUploadFile + "' uploaded successfully", 0);
                            iFilesUploaded += 1;
                            // A file is deleted only after its success message, so files that
                            // failed or timed out stay in the folder for the next run.
                            fileInfo.Delete();
                            i = 999;
                            break;
                        }
                        else if (ieDriver.CheckPageForMessage(webScript.sUploadFailureFileMessage))
                        {
                            WriteCaptureFile("Saw Message: " + webScript.sUploadFailureFileMessage,0);
                            WriteErrorFile("HL7 file '" + dialogControl.CurrentUploadFile + "' was not uploaded: " + webScript.sUploadFailureFileMessage, TRANSFER_ERROR);
                            break;
                        }
                        else if (ieDriver.CheckPageForMessage(webScript.sUploadFailureEmailMessage))
                        {
                            WriteCaptureFile("Saw Message: " + webScript.sUploadFailureEmailMessage,0);
                            WriteErrorFile("HL7 file '" + dialogControl.CurrentUploadFile + "' was not uploaded: " + webScript.sUploadFailureEmailMessage, TRANSFER_ERROR);
                            break;
                        }

                        WriteCaptureFile("Checking for message '" + webScript.sUploadSuccessMessage +"', Wait: " + i,0);
                        // Only the 59th pass reaches this line without having seen a message, so
                        // the timeout error is written once per file, just before the last wait.
                        if (i == 59)
                        {
                            WriteErrorFile("HL7 file '" + dialogControl.CurrentUploadFile + "' was not confirmed as uploaded", TRANSFER_ERROR);
                        }
                        Thread.Sleep(1000);
                    }

                    Thread.Sleep(1000);
                }

                WriteActivityFile("File upload process complete");
                WriteCaptureFile("File upload process completed, " + iFilesUploaded +" files have been uploaded", 0);
            }
            catch (Exception e)
            {
                // The catch sits outside the foreach, so an exception on one file stops the rest
                // of the pass, and the files not yet sent stay in the folder.
                WriteExceptionError("Could not complete file upload process", e);
            }
        }

        /// <summary>
        /// Clicks the logout link once and waits a second. No logged-out page is checked for, so
        /// true only means no exception was thrown.
        /// </summary>
        public bool LogoutFromWebsite()
        {
            try
            {
                WriteActivityFile("Logging out from Impact SIIS website");

                ieDriver.ClickLink(webScript.sLogoutLink, false);
                Thread.Sleep(1000);
                return true;
            }
            catch (Exception e)
            {
                WriteExceptionError("Cannot logout from website", e);
                return false;
            }
        }

        /// <summary>
        /// The final status line depends only on whether WEB_ECS_ERROR_FILE exists at this point,
        /// not on the results returned by the steps above. ieDriver.Quit runs before the done file
        /// is written.
        /// </summary>
        public void QuitImmOhioWebAgent()
        {
            if (File.Exists(WEB_ECS_ERROR_FILE))
            {
                WriteCaptureFile("Ohio HL7 Immunization Web Agent Did NOT Finish Successfully", 2);
            }
            else
            {
                WriteCaptureFile("Ohio HL7 Immunization Web Agent Finished Successfully",2);
            }

            ieDriver.Quit();
            WriteDoneFile();
        }

        /// <summary>
        /// STAThread puts the main thread in a single-threaded COM apartment, which COM-based
        /// browser automation generally requires. Main only creates the agent, since the
        /// constructor does all the work.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ImmOhioMain immOhioMain = new ImmOhioMain();
        }
    }
}
