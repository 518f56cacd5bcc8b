/*
 * Installs through the custom action in a separate host process, both with and without a driver
 * package folder, and checks the log the action writes. Install builds a temporary setup folder
 * holding the action assembly and its native library, runs the host under mono against that
 * assembly, and returns the log before the folder is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The custom action run by its host (examples/InstallHost) from a setup folder, with the
    /// DIFxAPI stand-in beside it.
    /// </summary>
    public class InstallerTests
    {
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

        private static string Install(bool withDriverPackage)
        {
            using (TempFolder setup = new TempFolder())
            {
                foreach (string name in new[] { "TH2DownloaderInstallActions.dll", "libDIFxAPI.so" })
                    File.Copy(Path.Combine(Here, name), Path.Combine(setup.Path, name));
                if (withDriverPackage)
                {
                    Directory.CreateDirectory(Path.Combine(setup.Path, "USB Driver"));
                    // A one-section inf file is enough for the package install to be attempted.
                    File.WriteAllText(Path.Combine(setup.Path, "USB Driver", "th2usbserial.inf"), "[Version]\n");
                }
                ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"",
                    Path.Combine(Here, "InstallHost.exe"), Path.Combine(setup.Path, "TH2DownloaderInstallActions.dll")));
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                // MONO_IOMAP=all makes Mono resolve file paths case-insensitively and accept
                // backslash separators.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (Process host = Process.Start(start))
                {
                    // Output is read to the end before WaitForExit, so the child cannot block on a
                    // full output pipe.
                    Assert.Contains("InstallerCustomAction: installed", host.StandardOutput.ReadToEnd());
                    host.WaitForExit();
                    Assert.Equal(0, host.ExitCode);
                }
                return File.ReadAllText(Path.Combine(setup.Path, "loginstall.txt"));
            }
        }

        [Fact]
        public void InstallsTheDriverPackageBesideTheAssembly()
        {
            string log = Install(true);
            Assert.StartsWith("DriverPackageInstall", log);
            Assert.Contains("Returned: 0", log);
            Assert.Contains("INFO: Installing driver package", log);
            Assert.Contains("SUCCESS: Driver package installed", log);
        }

        [Fact]
        public void MissingDriverPackageIsLoggedAndInstallSucceeds()
        {
            // Without the package, the log starts with the not-found message, and Install has
            // still checked for exit code 0.
            Assert.StartsWith("The inf file was not found at", Install(false));
        }
    }
}
