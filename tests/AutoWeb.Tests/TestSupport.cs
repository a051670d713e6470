using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The agent's classes write into the working folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoWeb.Tests
{
    /// <summary>
    /// Each test runs in a new working folder of its own, where the agent's fixed Windows paths
    /// are plain file and folder names. Servers run in processes of their own, because Mono's
    /// HttpListener stops answering in a process that has used AngleSharp.
    /// </summary>
    public abstract class AgentTest : IDisposable
    {
        protected static readonly string sBinFolder = AppDomain.CurrentDomain.BaseDirectory;
        protected readonly string sFolder;
        private readonly List<Process> alServers = new List<Process>();

        protected AgentTest()
        {
            sFolder = Path.Combine(Path.GetTempPath(), "AutoWebTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sFolder);
            Environment.CurrentDirectory = sFolder;
        }

        /// <summary>
        /// Starts mono on an assembly of the bin folder with a free port as its first argument,
        /// waits until the port answers and returns "http://127.0.0.1:port".
        /// </summary>
        protected string StartServer(string sAssembly, params string[] args)
        {
            TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            int iPort = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();

            Process server = Process.Start(new ProcessStartInfo("mono",
                "\"" + Path.Combine(sBinFolder, sAssembly) + "\" " + iPort + " \"" + string.Join("\" \"", args) + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            alServers.Add(server);
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", iPort).Close();
                    return "http://127.0.0.1:" + iPort;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception(sAssembly + " did not start");
        }

        /// <summary>
        /// Reads a file that the agent may still hold open.
        /// </summary>
        protected static string ReadFile(string sPath)
        {
            using (StreamReader reader = new StreamReader(new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public virtual void Dispose()
        {
            foreach (Process server in alServers)
            {
                server.Kill();
            }
        }
    }

    /// <summary>
    /// Serves the test pages: a file of the pages folder for a GET; after ?delay=ms that long
    /// later; /redirect moves to /page2.html; every POST is appended to the log file and answered
    /// with a page titled Posted. Every answer sets the cookie PageServer=visited.
    ///   mono AutoWeb.Tests.exe port pagesFolder logFile
    /// </summary>
    public class PageServer
    {
        public static void Main(string[] args)
        {
            HttpListener httpListener = new HttpListener();
            httpListener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            httpListener.Start();
            while (true)
            {
                HttpListenerContext context = httpListener.GetContext();
                ThreadPool.QueueUserWorkItem(state => Answer(context, args[1], args[2]));
            }
        }

        private static void Answer(HttpListenerContext context, string sPagesFolder, string sLogFile)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            Thread.Sleep(Convert.ToInt32(request.QueryString["delay"] ?? "0"));
            response.AppendHeader("Set-Cookie", "PageServer=visited; path=/");

            byte[] byAnswer;
            if (request.HttpMethod == "POST")
            {
                MemoryStream msBody = new MemoryStream();
                request.InputStream.CopyTo(msBody);
                lock (typeof(PageServer))
                {
                    File.AppendAllText(sLogFile, "POST " + request.RawUrl + "\n" + request.Headers + "\n"
                        + Encoding.GetEncoding("ISO-8859-1").GetString(msBody.ToArray()) + "\n");
                }
                byAnswer = Encoding.UTF8.GetBytes("<html><head><title>Posted</title></head><body>Received</body></html>");
            }
            else if (request.Url.AbsolutePath == "/redirect")
            {
                response.Redirect("/page2.html");
                byAnswer = new byte[0];
            }
            else
            {
                string sFile = Path.Combine(sPagesFolder, request.Url.AbsolutePath.TrimStart('/'));
                response.ContentType = sFile.EndsWith(".html") ? "text/html" : "application/octet-stream";
                response.StatusCode = File.Exists(sFile) ? 200 : 404;
                byAnswer = File.Exists(sFile) ? File.ReadAllBytes(sFile) : new byte[0];
            }
            response.OutputStream.Write(byAnswer, 0, byAnswer.Length);
            response.Close();
        }
    }
}
