using System.IO;
using Xunit;

namespace AutoWeb.Tests
{
    /// <summary>
    /// The agent's upload run against the IMPACT SIIS replacement. The start can't pass the OS
    /// check here, so the run begins behind it, in the constructor's order.
    /// </summary>
    public class UploadRunTests : AgentTest
    {
        private const string SCRIPT_FILE = @"c:\norrimex\ecs\AutoWebImmOhio\ImmOhioScript.ccs";
        private const string UPLOAD_FOLDER = @"c:\norrimex\ecs\AutoWebImmOhio\Upload\";
        private readonly string sReceivedFolder;

        public UploadRunTests()
        {
            sReceivedFolder = Path.Combine(sFolder, "received");
        }

        private void RunAgent(string sStartupScript, string sScriptElements, params string[] sFiles)
        {
            string sSite = StartServer("ImpactSite.exe", "user1", "secret", sReceivedFolder) + "/Impact/";

            ImmOhioMain agent = new ImmOhioMain();
            Assert.Null(agent.ieDriver);

            File.WriteAllText(AutoWebBase.WEB_ECS_STARTUP_SCRIPT, sStartupScript);
            agent.GetStartupInfoFromNorrimex();
            agent.ieDriver = new IeDriver();
            agent.ieDriver.InitializeCaptureLog(agent.XmlCaptureWriter);
            agent.webScript = new WebScript();
            agent.dialogControl = new DialogControl(agent, agent.ieDriver);
            Directory.CreateDirectory(agent.webScript.sUploadDirectory);
            File.WriteAllText(SCRIPT_FILE, "<ImmOhioScript><ImpactSiisUrlLogin>" + sSite + "Default.aspx</ImpactSiisUrlLogin>"
                + "<ImpactSiisUrlHome>" + sSite + "Home/Default.aspx</ImpactSiisUrlHome>"
                + "<ImpactSiisUrlUpload>" + sSite + "DataUpload/FileUpload.aspx</ImpactSiisUrlUpload>"
                + "<UploadDirectory>" + UPLOAD_FOLDER + "</UploadDirectory>" + sScriptElements + "</ImmOhioScript>");
            agent.webScript.InitializeWebScript();
            foreach (string sFile in sFiles)
            {
                File.WriteAllText(Path.Combine(UPLOAD_FOLDER, sFile), "MSH|^~\\&|" + sFile + "\r");
            }

            if (agent.NavigateToWebsite() && agent.LoginToWebsite())
            {
                if (agent.NavigateToUploadPage())
                    agent.UploadHl7ImmunizationFiles();

                agent.LogoutFromWebsite();
            }
            agent.QuitImmOhioWebAgent();
        }

        [Fact]
        public void UploadsEveryFileOfTheFolder()
        {
            RunAgent("<WebEcsInfo><Login>user1</Login><Password>secret</Password><SubmitterId>clinic@example.org</SubmitterId></WebEcsInfo>", "",
                "first.hl7", "second.hl7");

            Assert.Equal("MSH|^~\\&|first.hl7\r", File.ReadAllText(Path.Combine(sReceivedFolder, "first.hl7")));
            Assert.Equal("MSH|^~\\&|second.hl7\r", File.ReadAllText(Path.Combine(sReceivedFolder, "second.hl7")));
            Assert.Equal("clinic@example.org", File.ReadAllText(Path.Combine(sReceivedFolder, "second.hl7.email")));
            Assert.Empty(Directory.GetFiles(UPLOAD_FOLDER));
            Assert.Contains("2 files have been uploaded", ReadFile(AutoWebBase.WEB_ECS_CAPTURE_LOG));
            Assert.False(File.Exists(AutoWebBase.WEB_ECS_ERROR_FILE));
            Assert.True(File.Exists(AutoWebBase.WEB_ECS_DONE_FILE));
        }

        [Fact]
        public void WithoutEmailTheFileStays()
        {
            RunAgent("<WebEcsInfo><Login>user1</Login><Password>secret</Password></WebEcsInfo>", "", "first.hl7");

            Assert.Contains("Saw Message: You must supply an email address.", ReadFile(AutoWebBase.WEB_ECS_CAPTURE_LOG));
            Assert.Contains("Did NOT Finish Successfully", ReadFile(AutoWebBase.WEB_ECS_CAPTURE_LOG));
            string sErrors = ReadFile(AutoWebBase.WEB_ECS_ERROR_FILE);
            Assert.Contains("<ErrorType>7</ErrorType>", sErrors);
            Assert.Contains("first.hl7' was not uploaded: You must supply an email address.", sErrors);
            Assert.True(File.Exists(Path.Combine(UPLOAD_FOLDER, "first.hl7")));
            Assert.Empty(Directory.GetFiles(sReceivedFolder));
        }

        [Fact]
        public void WrongPasswordIsALoginError()
        {
            RunAgent("<WebEcsInfo><Login>user1</Login><Password>wrong</Password><SubmitterId>clinic@example.org</SubmitterId></WebEcsInfo>", "",
                "first.hl7");

            string sErrors = ReadFile(AutoWebBase.WEB_ECS_ERROR_FILE);
            Assert.Contains("<ErrorType>5</ErrorType>", sErrors);
            Assert.Contains("Login was unsuccessful, login name and/or password could be invalid", sErrors);
            Assert.Empty(Directory.GetFiles(sReceivedFolder));
            Assert.True(File.Exists(Path.Combine(UPLOAD_FOLDER, "first.hl7")));
        }

        [Fact]
        public void UploadPageNotReachedIsAnError()
        {
            RunAgent("<WebEcsInfo><Login>user1</Login><Password>secret</Password><SubmitterId>clinic@example.org</SubmitterId></WebEcsInfo>",
                "<UploadPageTitle>IMPACT Statewide Immunization System: File Upload</UploadPageTitle>", "first.hl7");

            Assert.Contains("<ErrorType>4</ErrorType>", ReadFile(AutoWebBase.WEB_ECS_ERROR_FILE));
            Assert.Contains("Did NOT Finish Successfully", ReadFile(AutoWebBase.WEB_ECS_CAPTURE_LOG));
            Assert.True(File.Exists(Path.Combine(UPLOAD_FOLDER, "first.hl7")));
        }
    }
}
