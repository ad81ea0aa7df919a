/*
 * Runs the installer exe under Mono from the temp folder and captures its exit code, standard
 * output, standard error and the part of install.log written during the run. The tests then check
 * three things: version switches, refusal of a missing or doubled action, and silent runs that
 * stop at the NT check.
 */
using System;
using System.Diagnostics;
using System.IO;
using PDFPrinterInstall;
using Xunit;

namespace PDFPrinterInstall.Tests
{
    /// <summary>
    /// Runs the built PDFPrinterInstall.exe under Mono as a user does, from a working folder
    /// other than the exe's. One class, so no two runs write install.log at once.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Climbs four folders from the test output to the repository root, then uses the test
        /// build's configuration folder name, such as Debug, to find
        /// src/bin/&lt;configuration&gt;/net48.
        /// </summary>
        private static readonly string ExeDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48"));
        private static readonly string LogFile = Path.Combine(ExeDir, "install.log");

        private const string NtMessage = "This version of the driver will work correctly only on NT or Terminal Server systems.";

        private static (int Code, string Out, string Err, string Log) Run(string args)
        {
            string logBefore = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
            // Quotes the exe path so that a path with spaces stays one argument.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeDir, "PDFPrinterInstall.exe") + "\" " + args)
            {
                WorkingDirectory = Path.GetTempPath(),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Makes Mono ignore case and slash differences in the file paths the exe uses.
            info.Environment["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // Reads stderr asynchronously while stdout is read to the end, so a full pipe
                // cannot stall the child process.
                var stderr = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                string logAfter = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
                // Cuts off the log text that existed before the run, so only this run's lines
                // remain; this assumes the log is only appended to.
                return (process.ExitCode, stdout, stderr.Result, logAfter.Substring(logBefore.Length));
            }
        }

        [Theory]
        [InlineData("/v")]
        [InlineData("/version")]
        [InlineData("/i /s /V")]
        public void VersionIsPrintedAndExitsAtOnce(string args)
        {
            var run = Run(args);
            Assert.Equal(ExitCodes.EXIT_SUCCES, run.Code);
            Assert.Equal("17.77.3242", run.Out.Trim());
            // The version switch wins over /i and /s, and nothing is logged.
            Assert.Equal("", run.Log);
        }

        [Theory]
        [InlineData("/s", "Weder /i noch /u wurden angegeben")]
        [InlineData("/i /u", "Es wurden /i und /u gleichzeitig angegeben")]
        public void MissingOrDoubledActionIsRefusedBeforeAnythingIsLogged(string args, string message)
        {
            var run = Run(args);
            Assert.Equal(ExitCodes.EXIT_WRONG_ACTION, run.Code);
            Assert.Equal(message, run.Err.Trim());
            Assert.Equal("", run.Log);
        }

        [Theory]
        [InlineData("/i /s", "install")]
        [InlineData("/UNINSTALL /x /S", "uninstall")]
        public void SilentActionStopsAtTheNtCheckAndLogsBesideTheExe(string args, string action)
        {
            var run = Run(args);
            Assert.Equal(ExitCodes.EXIT_INSTALLER_NOTNTSYSTEM, run.Code);
            Assert.StartsWith(NtMessage, run.Err);
            // Without a detected server, DRIVER_TYPE is set to 6 before the action starts.
            Assert.Contains(" - Kein Server erkannt. Setze DRIVER_TYPE auf 6", run.Log);
            Assert.Contains(" - Starting Printer Driver " + action + " in SILENT mode. Using: PriveNex eDoc", run.Log);
            Assert.Contains(" - ERROR: " + NtMessage, run.Log);
        }
    }
}
