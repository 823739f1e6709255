using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dravarex.Pwx.Installers.Tests {

    public class VFSetupTests {
        // starts VFSetup.exe as users do and returns its exit code as the shell sees it
        internal static int Run(out string output, params string[] args) {
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "VFSetup.exe") + "\" "
                + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi)) {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void HelpWithNoArgumentsOrQuestionMark() {
            string output;
            Assert.Equal(0, Run(out output));
            Assert.Contains("/t     specifies the web site", output);
            Assert.Equal(0, Run(out output, "/?"));
            Assert.Contains("VFSETUP -i | -u /p:<local path>", output);
        }

        [Fact]
        public void InstallWithoutPathExitsMinusFive() {
            string output;
            Assert.Equal(251, Run(out output, "-i", "/n:shop"));
        }
    }
}
