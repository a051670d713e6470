using System.Diagnostics;
using System.IO;
using Xunit;

namespace AutoWeb.Tests
{
    /// <summary>
    /// The agent as a user starts it: mono on AutoWeb.exe in a working folder.
    /// </summary>
    public class AgentStartTests : AgentTest
    {
        private int RunAgent()
        {
            Process agent = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(sBinFolder, "AutoWeb.exe") + "\"")
                { UseShellExecute = false, WorkingDirectory = sFolder });
            agent.WaitForExit();
            return agent.ExitCode;
        }

        [Fact]
        public void StartReadsTheScriptAndStopsAtTheOsCheck()
        {
            File.WriteAllText(AutoWebBase.WEB_ECS_STARTUP_SCRIPT,
                "<WebEcsInfo><Login>user1</Login><Password>secret</Password><SubmitterId>a@b.org</SubmitterId></WebEcsInfo>");

            Assert.Equal(0, RunAgent());

            Assert.False(File.Exists(AutoWebBase.WEB_ECS_STARTUP_SCRIPT));
            Assert.True(Directory.Exists(@"c:\norrimex\ecs\AutoWebImmOhio\Upload\"));
            string sCapture = ReadFile(AutoWebBase.WEB_ECS_CAPTURE_LOG);
            Assert.Contains("Could Not determine Operating System!", sCapture);
            Assert.Contains("Finished Successfully", sCapture);
            Assert.Equal("Done", ReadFile(AutoWebBase.WEB_ECS_DONE_FILE));
        }

        [Fact]
        public void StartWithoutScriptWritesNoDoneFile()
        {
            Assert.Equal(0, RunAgent());

            Assert.Contains("Agent startup script not found", ReadFile(AutoWebBase.WEB_ECS_CAPTURE_LOG));
            Assert.False(File.Exists(AutoWebBase.WEB_ECS_DONE_FILE));
        }
    }
}
