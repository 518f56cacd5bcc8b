/*
 * Installs a USB serial driver as a setup custom action. The installer framework calls Install,
 * which runs the base installer and then InstallDriver. InstallDriver finds the driver .inf beside
 * the installer assembly and installs it through DIFxAPI. A static callback gathers DIFxAPI's log
 * events into a shared string, which is then written with the result to loginstall.txt in the same
 * folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Configuration.Install;
using System.Runtime.InteropServices;

namespace TH2_Downloader.InstallActions
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling find this class and call its Install override.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class InstallerCustomAction : Installer
    {
        /// <summary>
        /// Single-bit DIFxAPI flags that can be OR-ed into the Flags argument; for example, SILENT
        /// | FORCE gives 0x6.
        /// </summary>
        const int DRIVER_PACKAGE_REPAIR = 0x00000001;      // Repair driver package
        const int DRIVER_PACKAGE_SILENT = 0x00000002;      // Suppress all UI if possible
        const int DRIVER_PACKAGE_FORCE = 0x00000004;       // This is the same as choosing the "Install this driver software anyway option in the Windows Security dialog box
        const int DRIVER_PACKAGE_ONLY_IF_DEVICE_PRESENT = 0x00000008;  // Install driver only if its device is present in the system
        const int DRIVER_PACKAGE_LEGACY_MODE = 0x00000010;  // Non-PnP driver
        const int DRIVER_PACKAGE_DELETE_FILES = 0x00000020;   // Delete driver package files

        [DllImport("DIFxAPI.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern Int32 DriverPackageInstall([System.Runtime.InteropServices.MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, Int32 Flags, IntPtr pInstallerInfo, out bool pNeedReboot);

        [DllImport("DIFXApi.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 DriverPackagePreinstall(String DriverPackageInfPath, Int32 Flags);

        [DllImport("DIFXApi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern Int32 DriverPackageUninstall(String DriverPackageInfPath, Int32 Flags, IntPtr Installerinfo, out bool NeedReboot);

        [DllImport("DIFxAPI.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern Int32 DriverPackageGetPath([System.Runtime.InteropServices.MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, [System.Runtime.InteropServices.MarshalAs(UnmanagedType.LPTStr)] string pDestInfPath, out Int32 pNumOfChars);

        public enum DIFXAPI_LOG : int
        {
            DIFXAPI_SUCCESS = 0,
            DIFXAPI_INFO = 1,
            DIFXAPI_WARNING = 2,
            DIFXAPI_ERROR = 3
        }

        public delegate void DIFLOGCALLBACK(DIFXAPI_LOG EventType, Int32 ErrorCode, [System.Runtime.InteropServices.MarshalAs(UnmanagedType.LPTStr)] String EventDescription, IntPtr CallbackContext);

        [DllImport("DIFxAPI.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern void SetDifxLogCallback(DIFLOGCALLBACK LogCallback, IntPtr CallbackContext);

        /// <summary>
        /// Static, so text from earlier callbacks in the same process stays here and is included in
        /// later logs.
        /// </summary>
        private static string _DIFxLog = "";
        // Kept here so that the delegate handed to native code is not collected while DIFxAPI calls it.
        private static readonly DIFLOGCALLBACK _DIFxLogCallback = new DIFLOGCALLBACK(DIFLogCallbackFunc);

        /// <summary>
        /// Every outcome, whether missing .inf, a return code or an exception, ends in one WriteLog
        /// call to the assembly's folder.
        /// </summary>
        private void InstallDriver()
        {
            StringBuilder sb = new StringBuilder();

            string assemblyFolder = Context.Parameters["assemblypath"];
            // Cuts the file name from the assembly path, so "C:\App\Setup.dll" becomes "C:\App".
            // This runs before the try, so a missing parameter or a path without a separator
            // throws out of Install.
            assemblyFolder = assemblyFolder.Substring(0, assemblyFolder.LastIndexOf(Path.DirectorySeparatorChar));
            string inf = Path.Combine(assemblyFolder, @"USB Driver\th2usbserial.inf");

            try
            {
                // Returns before any DIFxAPI call, so only this message is logged.
                if (!File.Exists(inf)) { sb.AppendLine("The inf file was not found at '" + inf + "'"); WriteLog(assemblyFolder, sb.ToString()); return; }

                // Registered before the install call so that events raised during it are added to
                // _DIFxLog.
                SetDifxLogCallback(_DIFxLogCallback, IntPtr.Zero);
                bool need_reboot = false;
                // Flags 0 sets none of the DRIVER_PACKAGE_* bits.
                int ret = DriverPackageInstall(inf, 0, IntPtr.Zero, out need_reboot);

                sb.AppendLine("DriverPackageInstall" + "\r\n" + "InfPath: " + inf + "\r\nFlags:\t-");
                sb.AppendLine("Returned: " + ret.ToString());
                // The callback text is added after the return code, so each event reported during
                // the call appears below the result.
                sb.Append("\r\n" + _DIFxLog);

                if (ret == -536870347) // no auth in compatibility mode to install unsafe drivers.
                {
                    sb.AppendLine(@"DIFxAPI - DriverPackageInstall failed. Tying DPInst... (64-bit)");
                    // Process.Start does not wait for DPInst, so "Done!" records only that it was
                    // launched, not that the install succeeded.
                    Process.Start(Path.Combine(assemblyFolder, @"USB Driver\dpinst.exe"), @"/q /sa /sw /PATH """ + Path.Combine(assemblyFolder, @"USB Driver") + @"""");
                    sb.AppendLine(@"Done!");
                }

                WriteLog(assemblyFolder, sb.ToString());
            }
            catch(Exception ex)
            {
                // The exception is added after whatever sb already holds, so the log still shows
                // how far the steps got.
                sb.AppendLine("\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace); 
                WriteLog(assemblyFolder, sb.ToString());
            }
        }

        /// <summary>
        /// Builds one line per event, tagged with its severity; an EventType outside the four cases
        /// adds only a line break.
        /// </summary>
        public static void DIFLogCallbackFunc(DIFXAPI_LOG EventType, Int32 ErrorCode, String EventDescription, IntPtr CallbackContext)
        {
            string line = "";
            switch (EventType)
            {
                case DIFXAPI_LOG.DIFXAPI_SUCCESS:
                    line = string.Format("SUCCESS: {0}. Error code: {1}", EventDescription, ErrorCode); break;
                case DIFXAPI_LOG.DIFXAPI_INFO:
                    line = string.Format("INFO: {0}. Error code: {1}", EventDescription, ErrorCode); break;
                case DIFXAPI_LOG.DIFXAPI_WARNING:
                    line = string.Format("WARNING: {0}. Error code: {1}", EventDescription, ErrorCode); break;
                case DIFXAPI_LOG.DIFXAPI_ERROR:
                    line = string.Format("ERROR: {0}. Error code: {1}", EventDescription, ErrorCode); break;
            }
            line += "\r\n";
            _DIFxLog += line;
        }

        private void WriteLog(string path, string text)
        {
            try
            {
                path = Path.Combine(path, "loginstall.txt");
                // WriteAllText replaces any existing file, and errors are swallowed so a failed
                // log write never aborts setup.
                File.WriteAllText(path, text);
            }
            catch (Exception)
            {
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            // Base installation runs first; driver failures inside the try are only logged and do
            // not fail Install.
            base.Install(stateSaver);
            InstallDriver();
        }
    }
}
