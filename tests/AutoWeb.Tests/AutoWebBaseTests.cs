using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace AutoWeb.Tests
{
    /// <summary>
    /// AutoWebBase's and WebScript's jobs; Mono's registry, kept in files, stands for Windows'.
    /// </summary>
    public class AutoWebBaseTests : AgentTest
    {
        private readonly AutoWebBase agent;

        public AutoWebBaseTests()
        {
            agent = new AutoWebBase();
        }

        private string Errors()
        {
            return File.Exists(AutoWebBase.WEB_ECS_ERROR_FILE) ? ReadFile(AutoWebBase.WEB_ECS_ERROR_FILE) : "";
        }

        private static SHDocVw.InternetExplorer WindowOf(IeDriver ie)
        {
            return new SHDocVw.ShellWindowsClass().Cast<SHDocVw.InternetExplorer>().Single(window => window.HWND == ie.GetIeHandle());
        }

        [Fact]
        public void WritesItsLogs()
        {
            agent.WriteCaptureFile("Opened", 1);
            agent.WriteCaptureFile("Stepped", 0);
            agent.WriteCaptureFile("Aborted", 3);
            agent.WriteExceptionError("Step failed", new Exception("boom"));
            agent.WriteCaptureFile("Closed", 2);
            Assert.ThrowsAny<Exception>(() => agent.WriteCaptureFile("Late", 0));
            Assert.Matches(@"^<LogMessage>\[[^\]]+\] Opened</LogMessage>\r?\n<LogMessage>\[[^\]]+\] Stepped</LogMessage>\r?\n"
                + @"<LogMessage>Aborted</LogMessage>\r?\n<LogMessage>Exception Error: Step failed! boom</LogMessage>\r?\n"
                + @"<LogMessage>\[[^\]]+\] Closed</LogMessage>$", ReadFile(AutoWebBase.WEB_ECS_CAPTURE_LOG));

            agent.WriteStatusFile(AutoWebBase.WEB_ECS_TRACKING_NUMBER, "T1");
            agent.WriteStatusFile(AutoWebBase.WEB_ECS_PASSWORD_CHANGE, "P2");
            Assert.Matches(@"^<StatusEntry>\s*<TrackingNumber>T1</TrackingNumber>\s*</StatusEntry>\s*"
                + @"<StatusEntry>\s*<PasswordChange>P2</PasswordChange>\s*</StatusEntry>$", ReadFile(AutoWebBase.WEB_ECS_STATUS_FILE));
            agent.WriteErrorFile("Site down", AutoWebBase.WEBSITE_ERROR);
            Assert.Matches(@"^<ErrorEntry>\s*<ErrorType>9</ErrorType>\s*<ErrorMessage>Exception Error: Step failed! boom</ErrorMessage>\s*</ErrorEntry>\s*"
                + @"<ErrorEntry>\s*<ErrorType>6</ErrorType>\s*<ErrorMessage>Site down</ErrorMessage>\s*</ErrorEntry>$", Errors());

            agent.WriteActivityFile("First");
            agent.WriteActivityFile("Second");
            Assert.Equal("<ActMessage>First</ActMessage>", ReadFile(AutoWebBase.WEB_ECS_ACTIVITY_FILE));
            Assert.Equal("Second", agent.sLastActivityMessage);
            agent.WriteDoneFile();
            Assert.Equal("Done", ReadFile(AutoWebBase.WEB_ECS_DONE_FILE));
        }

        [Fact]
        public void RefusesAnOperatingSystemItCannotName()
        {
            Assert.False(agent.InitializeOsSpecifics());
            Assert.Contains("Could Not determine Operating System!", ReadFile(AutoWebBase.WEB_ECS_CAPTURE_LOG));
            Assert.False(File.Exists(AutoWebBase.WEB_ECS_ERROR_FILE));
        }

        [Fact]
        public void ChecksTheIeVersionInTheRegistry()
        {
            using (new SavedRegistryKey(Registry.LocalMachine, @"Software\Microsoft\Internet Explorer"))
            {
                // Each change is made on a key of its own: under Mono, closing a key closes every
                // open key of the same path.
                Action<string> setVersion = sVersion =>
                {
                    RegistryKey ieKey = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Internet Explorer");
                    if (sVersion == null)
                        ieKey.DeleteValue("Version");
                    else
                        ieKey.SetValue("Version", sVersion);
                    ieKey.Close();
                };
                setVersion("8.0.6001.18702");
                Assert.True(agent.InitializeIeSpecifics());
                Assert.Equal(8, agent.iIeVersion);

                setVersion("5.50.4134.0600");
                Assert.False(agent.InitializeIeSpecifics());
                Assert.Contains("<ErrorType>2</ErrorType>", Errors());

                setVersion(null);
                Assert.False(agent.InitializeIeSpecifics());
                Assert.Contains("Exception Error: Cannot check IE version!", Errors());
            }
        }

        [Fact]
        public void WritesTheBrowserSettingsToTheRegistry()
        {
            const string INTERNET_SETTINGS = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            const string SERVICES = @"SYSTEM\CurrentControlSet\Services\";
            using (new SavedRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Internet Explorer"))
            using (new SavedRegistryKey(Registry.CurrentUser, @"Software\Microsoft\Internet Explorer\New Windows\Allow"))
            using (new SavedRegistryKey(Registry.CurrentUser, INTERNET_SETTINGS))
            using (new SavedRegistryKey(Registry.CurrentUser, INTERNET_SETTINGS + @"\Zones\2"))
            using (new SavedRegistryKey(Registry.CurrentUser, INTERNET_SETTINGS + @"\ZoneMap\Domains\impactsiis.org"))
            using (new SavedRegistryKey(Registry.ClassesRoot, ".hl7"))
            using (new SavedRegistryKey(Registry.LocalMachine, @"Software\Classes\.hl7"))
            using (new SavedRegistryKey(Registry.LocalMachine, SERVICES + @"PerfProc\Performance"))
            using (new SavedRegistryKey(Registry.LocalMachine, SERVICES + @"NdisWan\Parameters"))
            {
                // The keys that the settings only open, as Windows has them.
                Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer").Close();
                Registry.CurrentUser.CreateSubKey(INTERNET_SETTINGS + @"\Zones\2").Close();
                Registry.LocalMachine.CreateSubKey(SERVICES + @"PerfProc\Performance").SetValue("Disable Performance Counters", 1);
                Registry.LocalMachine.CreateSubKey(SERVICES + @"NdisWan\Parameters").Close();

                agent.SetWebsiteAsTrustedSiteInRegistry("www", "impactsiis.org");
                agent.SetDownloadDirectoryInRegistry(@"c:\norrimex\downloads\");
                agent.iOsVersion = 6;
                agent.AddDownloadFileTypesToRegistry(new[] { ".hl7" });
                Assert.Null(Registry.ClassesRoot.OpenSubKey(".hl7"));
                agent.iOsVersion = 5;
                agent.AddDownloadFileTypesToRegistry(new[] { ".hl7", null, ".never" });
                agent.SetUrlAsAllowedSiteInRegistry("impactsiis.org");
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\New Windows\Allow"));
                Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\New Windows\Allow").Close();
                agent.SetUrlAsAllowedSiteInRegistry("impactsiis.org");
                agent.EnableIeProxySettingsInRegistry();
                agent.SetSyncMode5InRegistry();
                agent.DisableIePopupBlocker();
                agent.EnableProcessPerformanceCounter();
                agent.SetOptimalMtuForVpnPptpInRegistry();

                Func<RegistryKey, string, string, object> read = (root, sKey, sValue) => root.OpenSubKey(sKey).GetValue(sValue);
                Assert.Equal(2, read(Registry.CurrentUser, INTERNET_SETTINGS + @"\ZoneMap\Domains\impactsiis.org\www", "https"));
                Assert.Equal(@"c:\norrimex\downloads\", read(Registry.CurrentUser, @"Software\Microsoft\Internet Explorer", "Download Directory"));
                Assert.Equal("WordPad.Document.1", read(Registry.ClassesRoot, ".hl7", ""));
                Assert.Equal("WordPad.Document.1", read(Registry.LocalMachine, @"Software\Classes\.hl7", ""));
                Assert.Null(Registry.ClassesRoot.OpenSubKey(".never"));
                Assert.Equal(0, read(Registry.CurrentUser, @"Software\Microsoft\Internet Explorer\New Windows\Allow", "impactsiis.org"));
                Assert.Equal(1, read(Registry.CurrentUser, INTERNET_SETTINGS, "ProxyHttp1.1"));
                Assert.Equal(4, read(Registry.CurrentUser, INTERNET_SETTINGS, "SyncMode5"));
                Assert.Equal(3, read(Registry.CurrentUser, INTERNET_SETTINGS + @"\Zones\2", "1809"));
                Assert.Equal(0, read(Registry.LocalMachine, SERVICES + @"PerfProc\Performance", "Disable Performance Counters"));
                RegistryKey protocolKey = Registry.LocalMachine.OpenSubKey(SERVICES + @"NdisWan\Parameters\Protocols\0");
                Assert.Equal(new object[] { 33, 1480, 0x800 },
                    new[] { "PPPProtocolType", "ProtocolMTU", "ProtocolType" }.Select(sName => protocolKey.GetValue(sName)));
                Assert.False(File.Exists(AutoWebBase.WEB_ECS_ERROR_FILE));
            }
        }

        [Fact]
        public void SeesCertificateAndRetrievalErrorsOnThePage()
        {
            string sSite = StartServer("AutoWeb.Tests.exe", Path.Combine(sBinFolder, "Pages"), "posts.log") + "/";
            IeDriver ie = new IeDriver();
            agent.iIeVersion = 8;
            ie.NavigateToUrl(sSite + "page1.html", true);
            Assert.False(agent.CheckForIe7SecurityCertificateError(ie));
            Assert.False(agent.CheckForUrlNotRetrievedError(ie, sSite));

            ie.NavigateToUrl(sSite + "errors.html", true);
            Assert.True(agent.CheckForIe7SecurityCertificateError(ie));
            Assert.True(agent.CheckForUrlNotRetrievedError(ie, sSite));
            Assert.Equal(2, Errors().Split(new[] { "<ErrorType>3</ErrorType>" }, StringSplitOptions.None).Length - 1);
            // Before IE 7 there is no certificate error page to look for.
            agent.iIeVersion = 6;
            Assert.False(agent.CheckForIe7SecurityCertificateError(ie));
            ie.Quit();
        }

        [Fact]
        public void GeneratesDownloadDateRanges()
        {
            string[] sDates = new string[500];
            agent.GenerateDownloadDateRange("1302024", "2022024", sDates, 1);
            Assert.Equal(new[] { "01-30-2024", "01-31-2024", "02-01-2024", "02-02-2024", null }, sDates.Take(5));
            sDates = new string[500];
            agent.GenerateDownloadDateRange("12302024", "1022025", sDates, 2);
            Assert.Equal(new[] { "12/30/2024", "12/31/2024", "1/1/2025", "1/2/2025", null }, sDates.Take(5));
        }

        [Fact]
        public void WaitsForDownloadedFiles()
        {
            Directory.CreateDirectory("downloads");
            DialogControl dialogControl = new DialogControl(agent, null);
            Task.Run(() => { Thread.Sleep(1500); File.WriteAllText(@"downloads/report(1).txt", ""); });
            Assert.Equal(1, agent.WaitForFileDownload(dialogControl, "downloads", 0));
            Assert.True(agent.CheckIfFileDownloaded("downloads", "report"));
            Assert.False(agent.CheckIfFileDownloaded("downloads", "(1)"));

            File.WriteAllText(@"downloads/second.txt", "");
            File.WriteAllText(@"downloads/third.txt", "");
            Assert.Equal(3, agent.WaitForFileDownload(dialogControl, "downloads", 1));
            Assert.True(agent.EmptyFolderOfAllFiles("downloads"));
            Assert.Empty(Directory.GetFiles("downloads"));
        }

        [Fact]
        public void DownloadWaitTimesOutUnlessADialogRestartsIt()
        {
            Directory.CreateDirectory("downloads");
            DialogControl dialogControl = new DialogControl(agent, null);
            Task.Run(() => { Thread.Sleep(5000); dialogControl.FileDownloadDialogSeen = true; });
            Stopwatch stopwatch = Stopwatch.StartNew();
            Assert.Equal(0, agent.WaitForFileDownload(dialogControl, "downloads", 0));
            Assert.InRange(stopwatch.Elapsed.TotalSeconds, 24, 30);
            Assert.False(dialogControl.FileDownloadDialogSeen);
            string sCapture = ReadFile(AutoWebBase.WEB_ECS_CAPTURE_LOG);
            Assert.Contains("File Download dialog seen", sCapture);
            Assert.Contains("Time out waiting for download process", sCapture);
        }

        [Fact]
        public void ShowsIeOnlyWithTheDebugMarker()
        {
            IeDriver ie = new IeDriver();
            File.WriteAllText(@"c:\norrimex\ccsdebugecs.velranex", "");
            agent.CheckIfAndMakeIeVisible(ie);
            Assert.True(WindowOf(ie).Visible);
            File.Delete(@"c:\norrimex\ccsdebugecs.velranex");
            agent.CheckIfAndMakeIeVisible(ie);
            Assert.False(WindowOf(ie).Visible);
            ie.Quit();
        }

        /// <summary>
        /// The abort ends the process, so it runs in a child: Mono's C# shell on AutoWeb.exe. The
        /// child runs sBeforeAbort, writes the abort file, runs sAfterAbort, then 10 seconds later
        /// leaves a mark if it is still running.
        /// </summary>
        private void RunAbortingChild(string sBeforeAbort, string sAfterAbort)
        {
            string sChild = Directory.CreateDirectory("child").FullName;
            File.WriteAllText(Path.Combine(sChild, "abort.cs"), "using AutoWeb;\n"
                + "AutoWebBase agent = new AutoWebBase();\n"
                + "agent.WriteCaptureFile(\"Started\", 1);\n"
                + "DialogControl dialogControl = new DialogControl(agent, new IeDriver());\n"
                + "agent.WriteActivityFile(\"Uploading files\");\n"
                + sBeforeAbort
                + "System.IO.File.WriteAllText(AutoWebBase.WEB_ECS_ABORT_FILE, \"\");\n"
                + sAfterAbort
                + "System.Threading.Thread.Sleep(10000);\n"
                + "System.IO.File.WriteAllText(\"still running\", \"\");\n");
            Process child = Process.Start(new ProcessStartInfo("csharp",
                "-r:\"" + Path.Combine(sBinFolder, "AutoWeb.exe") + "\" abort.cs") { UseShellExecute = false, WorkingDirectory = sChild });
            child.WaitForExit();

            Assert.Equal(0, child.ExitCode);
            Assert.False(File.Exists(Path.Combine(sChild, "still running")));
            Assert.EndsWith("Aborting Web ECS Agent!</LogMessage>", ReadFile(Path.Combine(sChild, AutoWebBase.WEB_ECS_CAPTURE_LOG)));
            string sErrors = ReadFile(Path.Combine(sChild, AutoWebBase.WEB_ECS_ERROR_FILE));
            Assert.Contains("<ErrorType>10</ErrorType>", sErrors);
            Assert.Contains("<ErrorMessage>Web ECS aborted while Uploading files!</ErrorMessage>", sErrors);
            Assert.Equal("Done", ReadFile(Path.Combine(sChild, AutoWebBase.WEB_ECS_DONE_FILE)));
        }

        [Fact]
        public void UserAbortEndsTheProcess()
        {
            RunAbortingChild("", "");
        }

        [Fact]
        public void UserAbortIsRetriedWhileTheErrorFileIsBusy()
        {
            // The error file is held open for 3 seconds, as a reader of it would, when the abort
            // has already closed the capture log.
            RunAbortingChild("System.IO.FileStream errorFile = new System.IO.FileStream(AutoWebBase.WEB_ECS_ERROR_FILE, "
                    + "System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);\n",
                "System.Threading.Thread.Sleep(3000);\nerrorFile.Close();\n");
        }

        [Fact]
        public void WebScriptDefaultsGiveWayToTheScriptFile()
        {
            WebScript webScript = new WebScript();
            Assert.Equal("0", webScript.sVersion);
            Assert.Equal("https://odhgateway.odh.ohio.gov/Impact/Default.aspx", webScript.sImpactSiisUrlLogin);
            Assert.Equal("ctl00$phMainContent$txtRejectionEmail", webScript.sUploadFileEmailEditBox);
            Assert.Equal(@"c:\norrimex\ecs\AutoWebImmOhio\Upload\", webScript.sUploadDirectory);

            File.WriteAllText(@"c:\norrimex\ecs\AutoWebImmOhio\ImmOhioScript.ccs", "<ImmOhioScript><ScriptVersion>7</ScriptVersion>"
                + "<UploadFileEmailEditBox>ignored</UploadFileEmailEditBox><UPloadFileEmailEditBox>email</UPloadFileEmailEditBox>"
                + "<LoginButton>other</LoginButton><UploadLink></UploadLink></ImmOhioScript>");
            webScript.InitializeWebScript();
            Assert.Equal("7", webScript.sVersion);
            Assert.Equal("email", webScript.sUploadFileEmailEditBox);
            Assert.Equal("other", webScript.sLoginButton);
            Assert.Equal("", webScript.sUploadLink);
            Assert.Equal("Logout", webScript.sLogoutLink);
        }
    }

    /// <summary>
    /// Puts a registry key back as it was: the topmost key of its path that the test made is
    /// deleted, or else the key's values are restored and its new values and subkeys deleted.
    /// </summary>
    public sealed class SavedRegistryKey : IDisposable
    {
        private readonly RegistryKey root;
        private readonly string sPath;
        private readonly string sMissingPath;
        private readonly Dictionary<string, object> dictValues = new Dictionary<string, object>();
        private readonly Dictionary<string, RegistryValueKind> dictKinds = new Dictionary<string, RegistryValueKind>();
        private readonly string[] sSubKeys;

        public SavedRegistryKey(RegistryKey root, string sPath)
        {
            this.root = root;
            this.sPath = sPath;
            string[] sParts = sPath.Split('\\');
            for (int i = 1; i <= sParts.Length && sMissingPath == null; i++)
            {
                RegistryKey key = root.OpenSubKey(string.Join("\\", sParts, 0, i));
                sMissingPath = key == null ? string.Join("\\", sParts, 0, i) : null;
                if (key != null && i == sParts.Length)
                {
                    foreach (string sName in key.GetValueNames())
                    {
                        dictValues[sName] = key.GetValue(sName);
                        dictKinds[sName] = key.GetValueKind(sName);
                    }
                    sSubKeys = key.GetSubKeyNames();
                }
                key?.Close();
            }
        }

        public void Dispose()
        {
            if (sMissingPath != null)
            {
                root.DeleteSubKeyTree(sMissingPath, false);
                return;
            }
            RegistryKey key = root.OpenSubKey(sPath, true);
            foreach (string sName in key.GetValueNames().Where(sName => !dictValues.ContainsKey(sName)))
                key.DeleteValue(sName);
            foreach (KeyValuePair<string, object> value in dictValues)
                key.SetValue(value.Key, value.Value, dictKinds[value.Key]);
            foreach (string sSubKey in key.GetSubKeyNames().Except(sSubKeys))
                key.DeleteSubKeyTree(sSubKey);
            key.Close();
        }
    }
}
