using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class TelmenixTests
    {
        static (string output, int code) RunTelmenix(string args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(TestEnv.Bin, "telmenix.exe") + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = TestEnv.Dir("telmenix-run"),
            };
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (output, p.ExitCode);
            }
        }

        [Theory]
        [InlineData("job.xml")]
        [InlineData("")]
        public void RunEndsAtTheExpiryCheck(string args)
        {
            var (output, code) = RunTelmenix(args);
            Assert.Contains("Software Expired!", output);
            Assert.Equal(255, code);
        }
    }
}
