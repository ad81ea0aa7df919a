/*
 * Installs or removes a 64-bit printer driver from the command line. Main builds an Installer,
 * whose constructor checks the OS bitness. start() then reads the switches, detects terminal
 * services, asks the native install DLL for the print processor directory, the driver directory
 * and the boot drive, and runs Install or Uninstall, with a confirmation box unless /s is given.
 * Install checks the source files beside the exe, copies them to several system locations, writes
 * ini settings, registers the printer natively and writes an uninstall registry entry. A shared
 * count in the SharedDLLs key rises on install and falls on uninstall, and files are deleted only
 * when it reaches zero. Each step appends to install.log, and failures end the process through
 * Environment.Exit with an ExitCodes value.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Reflection;

namespace PDFPrinterInstall
{
    /// <summary>
    /// Holds all state for one run. The directories and flags that start() fills in are read by
    /// Install and Uninstall, so either one must run only after start() has set up
    /// m_szPrinterDrvDir, m_szPrintprocDir, m_szSystemDir, m_szBootupDrive and m_bTerminalServer.
    /// </summary>
    public class Installer
    {
        // === CONSTANTS ============================================================
        private const string GUID = "{B534B2F1-F771-4E72-B340-22BF0283C5CB}";
        /// <summary>
        /// Image library names. Install copies each one to the driver directory, its "3" subfolder,
        /// the system directory and Distribution, and Uninstall deletes them from the same places.
        /// </summary>
        private const string BI_IMG = "BiImgUser.dll";
        private const string TIFF_DLL = "Tiff32.dll";
        private const string JPEG_DLL = "Jpeg32.dll";
        /// <summary>
        /// The leading backslash lets this be appended directly to the exe folder string, so
        /// "C:\setup" becomes "C:\setup\Driver Files"; it is also appended to uninstallFolder when
        /// the uninstall copy is built.
        /// </summary>
        private const string DRIVER_SOURCE = "\\Driver Files";
        private const string INSTALL_SOURCE = "\\Install Files";
        /// <summary>
        /// Compared in load() with "64" or "32" from the running OS; any mismatch ends the process
        /// before anything else happens.
        /// </summary>
        private const string PD_TYPE = "64";

        /// <summary>
        /// Passed to BiInstallSinglePrinter and StartUninstall and stored as the DisplayName of the
        /// uninstall entry.
        /// </summary>
        private const string DRIVER_NAME = "PriveNex eDoc";
        private const string DRIVER_VERSION = "17.77.3242";
        private const string MONITOR_NAME = "PRIDAZA Monitor P";
        /// <summary>
        /// Port name handed to the native install call together with the monitor name and file.
        /// </summary>
        private const string PORT_NAME = "PRIDAZAPortPR:";
        /// <summary>
        /// dIsInstalledPrinter checks this name so that Install refuses to run a second time; it is
        /// also the printer name given to the native install and uninstall calls.
        /// </summary>
        private const string PRINTER_NAME = "PriveNex eDoc";
        private const string PROCESSOR_NAME = "PDF Print Processor";
        private const string INTERFACE_NAME = "PDFMessageInterface";

        #region Driver Config Strings
        /// <summary>
        /// Names of the files taken from the Driver Files folder. Install checks that every one of
        /// them exists there before it copies anything.
        /// </summary>
        private const string BI_APP = "BuPAppNT.exe";
        private const string DRIVER_CONFIG_INI = "BuPIniNT.ini";
        private const string DRIVER_FILE = "BuPDrvNT.dll";
        private const string MONITOR_FILE = "BuPMonNT.dll";
        private const string PROCESSOR_FILE = "BuPProNT.dll";
        private const string RESOURCE_DLL = "BuPResNT.dll";
        private const string USER_INTERFACE_NAME = "BuPUifNT.dll";
        #endregion

        // === FIELDS ===============================================================
        private string m_szLogFile;

        /// <summary>
        /// Base folder for the uninstall copy. GetEnvironmentVariable returns null when ProgramData
        /// is unset, and string concatenation treats that null as empty, which leaves a path that
        /// starts with a backslash.
        /// </summary>
        private static string programDataPath = Environment.GetEnvironmentVariable("ProgramData") + @"\CPS-Dorradex\eDoc Driver\";
        /// <summary>
        /// Install copies the exe and its native DLLs here, so the UninstallString written to the
        /// registry still works after the original setup folder is gone.
        /// </summary>
        private static string uninstallFolder = programDataPath + @"\uninstall";

        #region Driver Config Structures
        /// <summary>
        /// Mirrors the MoveFileEx flag values. The shown code uses only
        /// MOVEFILE_DELAY_UNTIL_REBOOT, in DeleteFile and DeleteDirectory.
        /// </summary>
        [Flags]
        private enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 1,
            MOVEFILE_COPY_ALLOWED = 2,
            MOVEFILE_DELAY_UNTIL_REBOOT = 4,
            MOVEFILE_WRITE_THROUGH = 8,
            MOVEFILE_CREATE_HARDLINK = 16,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 32
        }

        /// <summary>
        /// ANSI profile writer that Install uses to put the "Default Settings" keys into both
        /// copies of the driver ini file.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "WritePrivateProfileStringA")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string fileName);

        /// <summary>
        /// With a null new name and MOVEFILE_DELAY_UNTIL_REBOOT, Windows queues the file for
        /// deletion at the next restart. DeleteFile and DeleteDirectory fall back on this when an
        /// immediate delete throws.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int OpenProcessToken(int ProcessHandle, int DesiredAccess, ref int TokenHandle);

        [DllImport("kernel32", EntryPoint = "GetCurrentProcess", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int GetCurrentProcess();

        private struct LARGE_INTEGER
        {
            public int lowpart;
            public int highpart;
        }

        private struct LUID_AND_ATTRIBUTES
        {
            public LARGE_INTEGER pLuid;
            public int Attributes;
        }

        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int LookupPrivilegeValue(string lpSystemName, string lpName, ref LARGE_INTEGER lpLuid);

        private struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public LUID_AND_ATTRIBUTES Privileges;
        }

        [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int AdjustTokenPrivileges(int TokenHandle, int DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, int BufferLength, ref TOKEN_PRIVILEGES PreviousState, ref int ReturnLength);

        [DllImport("user32", EntryPoint = "ExitWindowsEx", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int ExitWindowsEx(int uFlags, int dwReserved);

        private const int TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const int TOKEN_QUERY = 0x8;
        private const int SE_PRIVILEGE_ENABLED = 0x2;
        private const long EWX_LOGOFF = 0;
        private const long EWX_SHUTDOWN = 1;
        private const int EWX_REBOOT = 2;
        private const long EWX_FORCE = 4;
        #endregion

        #region INI File Functions
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        #endregion

        #region Driver Install Config Structures
        /// <summary>
        /// Returns 1 when terminal services are detected. start() treats only 1 as true and sets
        /// DRIVER_TYPE and m_bTerminalServer from it.
        /// </summary>
        [DllImport(InstallDll, EntryPoint = "dIsTerminalServicesEnabled", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern int dIsTerminalServicesEnabled();

        /// <summary>
        /// Fills the buffer with the print processor directory and returns 1 on success. start()
        /// trims the trailing null characters afterwards.
        /// </summary>
        [DllImport(InstallDll, EntryPoint = "dGetPrintProcessorDirectoryVBExt", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern int dGetPrintProcessorDirectoryVBExt(StringBuilder szValue);

        /// <summary>
        /// The first buffer receives the printer driver directory and the second receives the boot
        /// drive letter. A return value of 1 means success.
        /// </summary>
        [DllImport(InstallDll, EntryPoint = "dGetPrinterDriverDirectoryVBExt", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern int dGetPrinterDriverDirectoryVBExt(StringBuilder param, StringBuilder bootdir);

        /// <summary>
        /// Paired with dStopTerminalServerInstallMode. Install and Uninstall call both only when
        /// m_bTerminalServer is set, and each exit path after the start call also calls the stop.
        /// </summary>
        [DllImport(InstallDll, EntryPoint = "dStartTerminalServerInstallMode", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern int dStartTerminalServerInstallMode();

        /// <summary>
        /// Registers the printer, driver, monitor, port and processor from files that are already
        /// copied. Install treats any nonzero return as failure, and the int argument receives
        /// DRIVER_TYPE.
        /// </summary>
        [DllImport(InstallDll, EntryPoint = "BiInstallSinglePrinter", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern int BiInstallSinglePrinter(string PRINTER_NAME, string PROCESSOR_FILE, string PROCESSOR_NAME, string DRIVER_FILE, string DRIVER_NAME,
            string MONITOR_FILE, string MONITOR_NAME, string PORT_NAME, string DRIVER_CONFIG_INI, string RESOURCE_DLL, string USER_INTERFACE_NAME,
            string TIFF_DLL, string JPEG_DLL, int PrinterType, bool bSilent);

        /// <summary>
        /// Returns 1 when a printer with the given name already exists, and Install then exits
        /// without changing anything.
        /// </summary>
        [DllImport(InstallDll, EntryPoint = "dIsInstalledPrinter", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern int dIsInstalledPrinter(string szValue);

        [DllImport(InstallDll, EntryPoint = "dStopTerminalServerInstallMode", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern int dStopTerminalServerInstallMode();
        #endregion

        #region Windows Registry Structures
        [DllImport("advapi32", EntryPoint = "RegCloseKey", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Returns 0 when the key opens and the handle is written into phkResult; each caller
        /// compares with 0 before it uses or closes that handle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, ref IntPtr phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegDeleteKeyA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern long RegDeleteKeyA(UIntPtr hKey, string path);

        /// <summary>
        /// lpcbData goes in as the buffer size and comes back as the number of bytes stored,
        /// terminating null included. Uninstall uses that returned size to cut the string.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref IntPtr lpType, StringBuilder lpData, ref long lpcbData);

        /// <summary>
        /// Opens the key if it exists and creates it otherwise; a return of 0 means the handle is
        /// usable.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int RegCreateKeyA(UIntPtr hKey, string path, ref IntPtr PHKEY);

        /// <summary>
        /// cbData is a byte count. Callers write REG_SZ (type 1) ANSI text and pass Length + 1 so
        /// that the terminating null is stored.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "RegSetValueExA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int RegSetValueExA(IntPtr hKey, string lpSubKey, int reserved, int dwType, string lpData, int cbData);

        [DllImport("advapi32", EntryPoint = "RegDeleteValueA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int RegDeleteValueA(IntPtr hKey, string lpSubKey);

        /// <summary>
        /// Access masks for RegOpenKeyEx. KEY_READ is used when Uninstall only reads the install
        /// path, and KEY_ALL_ACCESS is used where values are written or deleted.
        /// </summary>
        private const int KEY_READ = 0x20019;
        private const long REG_DWORD = 4;
        private const int KEY_ALL_ACCESS = 0xF003F;
        #endregion

        #region Driver DEVMODE Functions
        [DllImport(DevModeDll, EntryPoint = "LoadBlackIceDEVMODE", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr LoadBlackIceDEVMODE(string pName);

        [DllImport(DevModeDll, EntryPoint = "SetOutputDirectory", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SetOutputDirectory(string OutputDir, IntPtr pHandle);

        [DllImport(DevModeDll, EntryPoint = "SetResourceDLLName", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SetResourceDLLName(string ResourceDLL, IntPtr pHandle);

        [DllImport(DevModeDll, EntryPoint = "DisableStartApplication", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int DisableStartApplication(IntPtr pHandle);

        [DllImport(DevModeDll, EntryPoint = "SetApplicationPath", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SetApplicationPath(string StartApp, IntPtr pHandle);

        [DllImport(DevModeDll, EntryPoint = "SetInterfaceName", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SetInterfaceName(string InterfaceName, IntPtr pHandle);

        [DllImport(DevModeDll, EntryPoint = "EnableMessagingInterface", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int EnableMessagingInterface(IntPtr pHandle);

        [DllImport(DevModeDll, EntryPoint = "SaveDefaultBlackIceDEVMODE", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SaveDefaultBlackIceDEVMODE(string pName, IntPtr pHandle);
        #endregion

        #region Driver Uninstall Config Structures
        /// <summary>
        /// Bound to the StartUninstall2 export. Uninstall calls it with the same names Install
        /// registered, before any file is removed, and ignores its return value.
        /// </summary>
        [DllImport(UninstallDll, EntryPoint = "StartUninstall2", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int StartUninstall(string PRINTER_NAME, string DRIVER_NAME, string PROCESSOR_NAME, string MONITOR_NAME, bool bSilent);
        #endregion

        // === VARIABLES ============================================================
        private int DRIVER_TYPE = 6;
        /// <summary>
        /// Set by start() from the second terminal services query. Install and Uninstall read it to
        /// decide whether to wrap their work in terminal server install mode.
        /// </summary>
        private bool m_bTerminalServer;

        #region Windows Registry Structures
        /// <summary>
        /// The predefined HKEY_LOCAL_MACHINE handle used with the raw registry calls.
        /// </summary>
        private UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        #endregion

        #region Driver Config Structures
        /// <summary>
        /// Boot drive letter with a colon appended by start(), e.g. "C:". It is the root of
        /// Install's default TargetDir.
        /// </summary>
        public string m_szBootupDrive;
        /// <summary>
        /// Paths relative to the exe folder. Install appends the same strings to uninstallFolder
        /// when it copies these DLLs, so the uninstall copy keeps the same subfolder layout.
        /// </summary>
        public const string InstallDll = "Driver Files\\BiInstall64.dll";
        public const string DevModeDll = "Install Files\\BlackIceDEVMODE64.dll";
        public const string UninstallDll = "Driver Files\\BiUninstall64.dll";
        /// <summary>
        /// Driver, system and print processor directories, filled by start() and used as copy and
        /// delete targets.
        /// </summary>
        private string m_szPrinterDrvDir;
        private string m_szSystemDir;
        private string m_szPrintprocDir;
        #endregion

        #region Driver Parameters
        /// <summary>
        /// Set by /s. It suppresses the message boxes and is passed to the native install and
        /// uninstall calls.
        /// </summary>
        private bool silentMode;
        /// <summary>
        /// Set whenever DeleteFile or DeleteDirectory had to defer a deletion to the next restart.
        /// </summary>
        private bool bReboot;
        private string[] args;
        #endregion

        // === MAIN ENTRY POINT =====================================================
        static void Main(string[] args)
        {
            // The constructor runs load() first, so on a 32-bit OS the process exits before
            // start() reads any switch.
            Installer installer = new Installer(args);
            installer.start();
        }

        #region Commons
        /// <summary>
        /// Cross platform compatible way to get directory of running exe/dll module
        /// </summary>
        /// <returns></returns>
        private static DirectoryInfo GetAssemblyLocation()
        {
            string codeBase = Assembly.GetExecutingAssembly().CodeBase;

            // Try to clean the CodeBase url into a filesystem path.
            if (codeBase.StartsWith("file:///"))
            {
                codeBase = codeBase.Substring(8); // strip off 'file:///'
                if (Path.DirectorySeparatorChar == '/')
                    codeBase = "/" + codeBase; // on Unix the third '/' is the root of the path
            }
            else if (codeBase.StartsWith("file://"))
            {
                codeBase = codeBase.Substring(5); // strip off 'file://'
            }

            // Callers concatenate the DirectoryInfo as a string, which gives the folder path
            // without a trailing separator; that is why every appended part begins with a
            // backslash.
            return new DirectoryInfo(Path.GetDirectoryName(codeBase));
        }

        /// <summary>
        /// Cross platform compatible way to get the current executable name
        /// </summary>
        private static string AssemblyName
        {
            get
            {
                // Assumes the exe file is named after the assembly. Install uses this name to copy
                // the running exe into uninstallFolder and to build the UninstallString.
                return Assembly.GetExecutingAssembly().GetName().Name + ".exe";
            }
        }

        /// <summary>
        /// Check if is NT or Terminal Server System
        /// </summary>
        /// <returns></returns>
        private static bool IsWindowsNT()
        {
            // Only the Win32NT platform passes; start() exits with EXIT_INSTALLER_NOTNTSYSTEM on
            // anything else.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Driver Source relative location
        /// </summary>
        private string DriverSource
        {
            get { return DRIVER_SOURCE; }
        }

        /// <summary>
        /// Install Files Source relative location
        /// </summary>
        private string InstallSource
        {
            get { return INSTALL_SOURCE; }
        }
        #endregion

        /// <summary>
        /// load() may end the process here, before start() runs and before any log file path
        /// exists.
        /// </summary>
        public Installer(string[] args)
        {
            this.args = args;
            this.load();
        }

        /// <summary>
        /// Runs the whole session. It parses switches, validates them, sets the log path, detects
        /// terminal services, resolves system directories through the native DLL, checks the
        /// uninstall registry key, then hands off to Install or Uninstall. Most paths end with
        /// Environment.Exit and never return to Main; only a confirmed interactive uninstall
        /// returns.
        /// </summary>
        private void start()
        {
            IntPtr hKey = IntPtr.Zero;
            string szUninstallKey = null;
            StringBuilder szResult, szPath;

            bool bInstallPrinter = false;
            bool bUninstallPrinter = false;

            if (this.args.Length > 0)
            {
                // Switches are compared in lower case and unknown ones are ignored. /v prints the
                // version and exits at once, so switches after it are never read.
                for (int i = 0; i < this.args.Length; i++)
                {
                    string param = this.args[i].ToLower();
                    if (param.Equals("/s"))
                    {
                        this.silentMode = true; continue;
                    }
                    if ((param.Equals("/v")) || (param.Equals("/version")))
                    {
                        Console.Out.WriteLine(DRIVER_VERSION);
                        Environment.Exit(ExitCodes.EXIT_SUCCES);
                    }
                    if ((param.Equals("/i")) || (param.Equals("/install")))
                    {
                        bInstallPrinter = true; continue;
                    }
                    if ((param.Equals("/u")) || (param.Equals("/uninstall")))
                    {
                        bUninstallPrinter = true; continue;
                    }
                }
            }

            // Exactly one of /i and /u is required. Both of these exits happen before m_szLogFile
            // is set, so they report only to stderr, and every WriteIntoLogFile call must stay
            // after the next assignment.
            if ((bInstallPrinter == false) && (bUninstallPrinter == false))
            {
                Console.Error.WriteLine("Weder /i noch /u wurden angegeben");
                Environment.Exit(ExitCodes.EXIT_WRONG_ACTION);
            }

            if ((bInstallPrinter == true) && (bUninstallPrinter == true))
            {
                Console.Error.WriteLine("Es wurden /i und /u gleichzeitig angegeben");
                Environment.Exit(ExitCodes.EXIT_WRONG_ACTION);
            }

            // install.log sits beside the exe and is appended to on every run, never truncated.
            m_szLogFile = GetAssemblyLocation() + @"\install.log";

            // DRIVER_TYPE selects the file set later in Install and Uninstall: 7 on a terminal
            // server, 6 otherwise. Both values include the PDF libraries.
            if (dIsTerminalServicesEnabled() == 1)
            {
                DRIVER_TYPE = 7;
                WriteIntoLogFile(DateTime.Now + " - Server erkannt. Setze DRIVER_TYPE auf 7");
            }
            else
            {
                DRIVER_TYPE = 6;
                WriteIntoLogFile(DateTime.Now + " - Kein Server erkannt. Setze DRIVER_TYPE auf 6");
            }

            // A separator block marks where each silent run starts in the shared log.
            if (silentMode)
            {
                WriteIntoLogFile("");
                WriteIntoLogFile("--------------------------------------------------------------------------");
                WriteIntoLogFile("");
                WriteIntoLogFile(DateTime.Now + " - Starting Printer Driver " + (bInstallPrinter ? "install" : "uninstall") + " in SILENT mode. Using: " + DRIVER_NAME + "");
            }

            // Checked after the log path is set, so this failure is also logged.
            if (!IsWindowsNT())
            {
                Console.Error.WriteLine("This version of the driver will work correctly only on NT or Terminal Server systems. Make sure you are using the correct driver files.");
                WriteIntoLogFile(DateTime.Now + " - ERROR: This version of the driver will work correctly only on NT or Terminal Server systems. Make sure you are using the correct driver files. Setup will exit.");
                Environment.Exit(ExitCodes.EXIT_INSTALLER_NOTNTSYSTEM);
            }

            if (dIsTerminalServicesEnabled() == 1)
            {
                // Remembered so that Install and Uninstall bracket their work with the terminal
                // server install mode calls.
                m_bTerminalServer = true;

                /* Wrong driver type for terminal server */
                if (DRIVER_TYPE == 0 | DRIVER_TYPE == 2 | DRIVER_TYPE == 1 | DRIVER_TYPE == 6 | DRIVER_TYPE == 8)
                {
                    Console.Error.WriteLine("This version of the driver will work correctly only on NT systems. Make sure you are using the correct driver files.");
                    WriteIntoLogFile(DateTime.Now + " - ERROR: This version of the driver will work correctly only on NT systems. Make sure you are using the correct driver files. Setup will exit.");
                    Environment.Exit(ExitCodes.EXIT_INSTALLER_TS_WRONG_DRIVER);
                }
            }
            else
            {
                m_bTerminalServer = false;

                /* Wrong driver type for NT server */
                if (DRIVER_TYPE == 7 | DRIVER_TYPE == 4 | DRIVER_TYPE == 5 | DRIVER_TYPE == 3 | DRIVER_TYPE == 9)
                {
                    Console.Error.WriteLine("Cannot detect Terminal Server. This driver will work only on Terminal Server. Setup will exit.");
                    WriteIntoLogFile(DateTime.Now + " - ERROR: Cannot detect Terminal Server. This driver will work only on Terminal Server. Setup will exit.");
                    Environment.Exit(ExitCodes.EXIT_INSTALLER_NOTS_WRONG_DRIVER);
                }
            }

            // For example C:\Windows\system32. The shared libraries, the tray exe and the icon are
            // copied here.
            m_szSystemDir = Environment.SystemDirectory;

            // A 260-character buffer for the native call to fill.
            szResult = new StringBuilder(260);
            int iResultCode = dGetPrintProcessorDirectoryVBExt(szResult);
            // The text is read before the result code is checked, but it is used only when the
            // code is 1.
            m_szPrintprocDir = szResult.ToString();
            if (iResultCode != 1)
            {
                Console.Error.WriteLine("Error in the dGetPrintProcessorDirectoryVBExt() function.");
                WriteIntoLogFile(DateTime.Now + " - ERROR: Error in the dGetPrintProcessorDirectoryVBExt() function. Setup will exit.");
                Environment.Exit(ExitCodes.EXIT_INSTALLER_UNKNOWN_ERROR);
            }
            // new char[1] is an array holding a single '\0', so this strips the trailing nulls the
            // native call may leave in the buffer.
            m_szPrintprocDir = m_szPrintprocDir.TrimEnd(new char[1]);

            szResult = new StringBuilder(260);
            // This four-character buffer, pre-filled with nulls, receives the boot drive letter.
            // The colon is appended below, so "C" becomes "C:". That value forms the root of the
            // default TargetDir in Install().
            szPath = new StringBuilder("\0\0\0\0", 4);
            iResultCode = dGetPrinterDriverDirectoryVBExt(szResult, szPath);
            // The driver directory, e.g. a spool\drivers path; its "3" subfolder receives a second
            // copy of several files.
            m_szPrinterDrvDir = szResult.ToString();
            m_szBootupDrive = szPath.ToString();

            // As above, the process exits unless the native call returned 1, even though both
            // strings were already read.
            if (iResultCode != 1)
            {
                Console.Error.WriteLine("Error in the dGetPrinterDriverDirectoryVBExt() function.");
                WriteIntoLogFile(DateTime.Now + " - ERROR: Error in the dGetPrinterDriverDirectoryVBExt() function. Setup will exit.");
                Environment.Exit(ExitCodes.EXIT_INSTALLER_UNKNOWN_ERROR);
            }
            // A returned "C" becomes "C:", ready to prefix "\Program Files\...".
            m_szBootupDrive = m_szBootupDrive + ":";


            // Logs the resolved paths so that a failed run can be traced.
            WriteIntoLogFile(DateTime.Now + " - SYSTEM VARIABLES:");
            WriteIntoLogFile(DateTime.Now + "    - STRARTUP_PATH: " + GetAssemblyLocation() + @"\");
            WriteIntoLogFile(DateTime.Now + "    - DRIVER_DIR: " + m_szPrinterDrvDir + @"\");
            WriteIntoLogFile(DateTime.Now + "    - PROCESSOR_DIR: " + m_szPrintprocDir + @"\");
            WriteIntoLogFile(DateTime.Now + "    - WINSYS_DIR: " + m_szSystemDir + @"\");
            WriteIntoLogFile(DateTime.Now + "    - BOOTUP_DRIVE: " + m_szBootupDrive);
            WriteIntoLogFile(DateTime.Now + " - SYSTEM VARIABLES: OK");

            // ==== Check if driver installed ================================================

            bool bDriverRegistered = false;

            if (GUID.Length > 0)
            {
                // The same uninstall key path that Install creates and Uninstall deletes. The
                // product counts as registered only if this key can be opened.
                szUninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + GUID;

                // The key is opened only to test that it exists. A failure to open it, whether the
                // key is missing or access is refused, counts as not registered.
                if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, szUninstallKey, 0, KEY_ALL_ACCESS, ref hKey) == 0)
                {
                    RegCloseKey(hKey);
                    bDriverRegistered = true;

                    WriteIntoLogFile(DateTime.Now + " - Installierter Drucker " + PRINTER_NAME + " erkannt");
                }
            }

            // These two checks only print warnings. The requested action still goes ahead.
            if (bUninstallPrinter == true && bDriverRegistered == false)
            {
                Console.Out.WriteLine("WARNUNG: Die Deinstallation wird durchgeführt obwohl das Produkt laut Registry nicht installiert ist!");
            }

            if (bInstallPrinter == true && bDriverRegistered == true)
            {
                Console.Out.WriteLine("WARNUNG: Die Installation wird durchgeführt obwohl das Produkt laut Registry bereits installiert ist!");
            }

            if (bUninstallPrinter)
            {
                if (!this.silentMode)
                {
                    // On Yes the uninstall runs and the method returns, so Main ends with exit
                    // code 0. On No the process exits with success and changes nothing.
                    if (MessageBox.Show("Deinstallationen der PDF-Drucker?", "PDF-Drucker Deinstallation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Uninstall();
                        MessageBox.Show("Deinstallation erfolgreich abgeschlossen", "PDF-Drucker Deinstallation");
                        return;
                    }
                    else
                    {
                        Environment.Exit(ExitCodes.EXIT_SUCCES);
                    }
                }
                else
                {
                    // Silent uninstall: no prompt, and the process exits with success afterwards
                    // whatever the outcome of individual deletes.
                    Uninstall();
                    Environment.Exit(ExitCodes.EXIT_SUCCES);
                }
            }
            else
            {
                if (!this.silentMode)
                {
                    WriteIntoLogFile(DateTime.Now + " - Setup type: INSTALL.");
                    WriteIntoLogFile(DateTime.Now + " - START INSTALL: " + DRIVER_NAME + "");

                    // Interactive install: a No answer is logged and the process exits with
                    // success without copying anything.
                    if (MessageBox.Show("Installation des PDF-Druckers " + DRIVER_NAME + " ?", "PDF-Drucker Installation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Install();
                        MessageBox.Show("Installation erfolgreich abgeschlossen", "PDF-Drucker Installation");
                        Environment.Exit(ExitCodes.EXIT_SUCCES);
                    }
                    else
                    {
                        WriteIntoLogFile(DateTime.Now + " - Installation abgebrochen.");
                        Environment.Exit(ExitCodes.EXIT_SUCCES);
                    }
                }
                else
                {
                    // Silent install runs without any prompt. Failures inside Install exit with
                    // their own codes before this line's EXIT_SUCCES is reached.
                    WriteIntoLogFile(DateTime.Now + " - Setup type: INSTALL.");
                    WriteIntoLogFile(DateTime.Now + " - START INSTALL: " + DRIVER_NAME + "");
                    Install();
                    Environment.Exit(ExitCodes.EXIT_SUCCES);
                }
            }
        }

        /// <summary>
        /// Compares the OS bitness ("64" or "32") with PD_TYPE, and a mismatch exits with
        /// EXIT_INSTALLER_WRONG_BITS. It runs from the constructor, so it writes to stderr only.
        /// </summary>
        private void load()
        {
            string sOSType;
            if (Wow.Is64BitOperatingSystem)
                sOSType = "64";
            else
                sOSType = "32";

            if (PD_TYPE != sOSType)
            {
                Console.Error.WriteLine("This Printer Driver is not designed for " + sOSType + "-bit operating systems and can only be installed on 64-bit operating systems.");
                Environment.Exit(ExitCodes.EXIT_INSTALLER_WRONG_BITS);
            }
        }

        /// <summary>
        /// Opens, appends one line and closes on every call, so the log is not held open between
        /// steps. File.AppendText creates the file when it is missing, and an I/O exception is not
        /// caught here, so it reaches the caller.
        /// </summary>
        private void WriteIntoLogFile(string szLog)
        {
            StreamWriter objStreamWriter;
            objStreamWriter = File.AppendText(m_szLogFile);
            objStreamWriter.WriteLine(szLog);
            objStreamWriter.Close();
        }

        /// <summary>
        /// Removes the registrations through the native StartUninstall, then lowers the shared
        /// count. Only when no other installation remains does it delete the copied files, the
        /// install folder, the uninstall copy and the uninstall registry key. Deletes that fail are
        /// queued for the next restart instead of stopping the run.
        /// </summary>
        private void Uninstall()
        {
            IntPtr hKey = IntPtr.Zero;
            string szInstallDir, szUninstallKey;
            long dwBufferSize = 0;
            IntPtr lpType = IntPtr.Zero;

            // The spooler is stopped first so it releases the driver, monitor and processor DLLs
            // before they are deleted. It is started again after the files are gone, or at once
            // when another installation still keeps them.
            StopSpooler();
            WriteIntoLogFile(DateTime.Now + " - In the UnInstall()");
            WriteIntoLogFile(DateTime.Now + " - START UNINSTALL DRIVER: " + DRIVER_NAME + "");

            // Entered before any registry or file work. Both branches at the end leave this mode
            // again.
            if (m_bTerminalServer)
            {
                dStartTerminalServerInstallMode();
            }

            // Placeholder contents. The real path is taken from the registry below when the key
            // can be opened.
            szInstallDir = new string('\0', 255);
            dwBufferSize = 255;

            szUninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + GUID;

            // Reads the key's default value, which Install set to TargetDir without its trailing
            // backslash.
            if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, szUninstallKey, 0, KEY_READ, ref hKey) == 0)
            {
                StringBuilder szPath = new StringBuilder(255);
                RegQueryValueEx(hKey, "", IntPtr.Zero, ref lpType, szPath, ref dwBufferSize);
                // dwBufferSize comes back as the byte count including the null. For "C:\Apps\Drv"
                // (11 characters) it is 12, and Substring(0, 11) keeps just the path.
                szInstallDir = szPath.ToString().Substring(0, (int)dwBufferSize - 1);
                RegCloseKey(hKey);
            }

            WriteIntoLogFile(DateTime.Now + " - Start uninstall driver call StartUninstall().");
            // Runs before any file is deleted, with the same names that Install registered. Its
            // return value is not checked.
            StartUninstall(PRINTER_NAME, DRIVER_NAME, PROCESSOR_NAME, MONITOR_NAME, silentMode);

            // Lowers the shared count. GetSharing then returns 0 once the count is back to zero
            // and -1 when the value is missing, and both cases take the delete branch. For
            // example, two installs leave 2, and one uninstall brings it to 1, which keeps the
            // files.
            SetSharing("-");

            if (GetSharing() <= 0)
            {
                // Each library is removed from every place Install put it. DeleteFile logs
                // failures and queues them for restart, so one locked file does not stop the rest.
                DeleteFile(m_szPrinterDrvDir + @"\" + TIFF_DLL);
                DeleteFile(m_szPrinterDrvDir + @"\3\" + TIFF_DLL);
                DeleteFile(m_szSystemDir + @"\" + TIFF_DLL);

                DeleteFile(m_szPrinterDrvDir + @"\" + JPEG_DLL);
                DeleteFile(m_szPrinterDrvDir + @"\3\" + JPEG_DLL);
                DeleteFile(m_szSystemDir + @"\" + JPEG_DLL);

                DeleteFile(m_szPrinterDrvDir + @"\" + BI_IMG);
                DeleteFile(m_szSystemDir + @"\" + BI_IMG);

                // For types 6 and 7, the values start() sets, PDF32 and the other PDF libraries
                // are removed from the system directory. Types 0 and 3 keep PDF32.
                if ((DRIVER_TYPE == 0 | DRIVER_TYPE == 3 | DRIVER_TYPE == 7 | DRIVER_TYPE == 6 | DRIVER_TYPE == 8 | DRIVER_TYPE == 9))
                {
                    if ((!(DRIVER_TYPE == 0 | DRIVER_TYPE == 3)))
                    {
                        DeleteFile(m_szSystemDir + @"\PDF32.dll");
                    }

                    DeleteFile(m_szSystemDir + @"\Dib32.dll");
                    DeleteFile(m_szSystemDir + @"\BiPDFInterfaceP.dll");
                    DeleteFile(m_szSystemDir + @"\BiPDFP.dll");
                    DeleteFile(m_szSystemDir + @"\BiPDFResources.dll");
                }

                // Types 1 and 4 use only Dib32 from the extra library set.
                if ((DRIVER_TYPE == 1 | DRIVER_TYPE == 4))
                {
                    DeleteFile(m_szSystemDir + @"\Dib32.dll");
                }

                WriteIntoLogFile(DateTime.Now + " - Start deleting driver files...");

                // These deletions mirror Install's copy targets in the driver directory, its "3"
                // subfolder, the system directory and the print processor directory.
                DeleteFile(m_szPrinterDrvDir + @"\" + USER_INTERFACE_NAME);
                DeleteFile(m_szPrinterDrvDir + @"\3\" + USER_INTERFACE_NAME);

                DeleteFile(m_szPrinterDrvDir + @"\" + RESOURCE_DLL);
                DeleteFile(m_szSystemDir + @"\" + RESOURCE_DLL);

                DeleteFile(m_szSystemDir + @"\" + MONITOR_FILE);

                DeleteFile(m_szPrinterDrvDir + @"\3\" + RESOURCE_DLL);
                DeleteFile(m_szPrinterDrvDir + @"\3\" + MONITOR_FILE);

                DeleteFile(m_szPrinterDrvDir + @"\" + DRIVER_CONFIG_INI);
                DeleteFile(m_szPrinterDrvDir + @"\3\" + DRIVER_CONFIG_INI);

                DeleteFile(m_szPrinterDrvDir + @"\" + DRIVER_FILE);
                DeleteFile(m_szPrinterDrvDir + @"\3\" + DRIVER_FILE);

                DeleteFile(m_szSystemDir + @"\" + BI_APP);

                DeleteFile(m_szPrintprocDir + @"\" + PROCESSOR_FILE);

                // The install directory is deleted only while the uninstall key can still be
                // opened. szInstallDir came from that key's default value.
                if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, szUninstallKey, 0, KEY_READ, ref hKey) == 0)
                {
                    try
                    {
                        // Recursive delete of the install tree, Distribution folder included.
                        // Unlike DeleteFile, a failure here is only logged and nothing is queued
                        // for restart.
                        Directory.Delete(szInstallDir, true);
                    }
                    catch (Exception ex)
                    {
                        WriteIntoLogFile(DateTime.Now + " - Error delete the target directory: " + ex.Message);
                    }
                    RegCloseKey(hKey);
                }

                DeleteFile(m_szSystemDir + @"\" + MONITOR_FILE);

                WriteIntoLogFile(DateTime.Now + " - Checking second driver UnInstall.");

                // Removes the uninstall copy. When this run was started from that copy, the exe is
                // in use and DeleteFile falls back to deletion at restart.
                DeleteFile(uninstallFolder + @"\" + AssemblyName);
                DeleteFile(uninstallFolder + @"\" + InstallDll);
                DeleteFile(uninstallFolder + @"\" + DevModeDll);
                DeleteFile(uninstallFolder + @"\" + UninstallDll);

                // The spooler is started again before the folder is removed, so a leftover lock on
                // the folder cannot keep printing stopped.
                StartSpooler();

                DeleteDirectory(uninstallFolder);

                // Deleted last. After this, start() no longer sees the product as registered.
                RegDeleteKeyA(HKEY_LOCAL_MACHINE, szUninstallKey);

                if (m_bTerminalServer)
                {
                    dStopTerminalServerInstallMode();
                }

                WriteIntoLogFile(DateTime.Now + " - SUCCESSFULLY UNINSTALLED: " + DRIVER_NAME + "");
                WriteIntoLogFile(DateTime.Now + " - MACHINE HAVE TO REBOOT BUT IT NOT CORRECT CALL AUTOMATICALLY IN SILENT MODE.");
                WriteIntoLogFile(DateTime.Now + " - *** UNINSTALL FINISHED SUCCESSFULLY ***");
            }
            else
            {
                // The shared files stay in place. The spooler stopped above is started again and
                // the install mode is switched off.
                StartSpooler();

                // Leaves install mode on this branch as well, matching the start call at the top.
                if (m_bTerminalServer)
                {
                    dStopTerminalServerInstallMode();
                }
            }
        }

        /// <summary>
        /// Installs the driver. The order is: refuse if the printer exists, resolve TargetDir and
        /// OutputDir, enter install mode, check the source files, create folders, copy files, write
        /// the ini settings, register natively, copy the uninstall files, write the uninstall key,
        /// raise the shared count, leave install mode. It expects start() to have filled the
        /// directory fields first.
        /// </summary>
        public void Install()
        {
            bool bAllFilesExist = true;

            string TargetDir;
            // Default install folder on the boot drive, e.g. "C:\Program Files\...\". The trailing
            // backslash is required because later code appends "Distribution" and "BiMerge.exe"
            // without a separator.
            TargetDir = m_szBootupDrive + "\\Program Files\\PriveNex\\eDoc Driver\\";

            IntPtr phkResult = IntPtr.Zero;

            // Exits before touching any file or key when a printer with this name already exists.
            if ((dIsInstalledPrinter(PRINTER_NAME) == 1))
            {
                WriteIntoLogFile(DateTime.Now + " - The '" + PRINTER_NAME + "' printer is already installed. Setup will exit!");
                Environment.Exit(ExitCodes.EXIT_DRIVER_ALREADY_INSTALLED);
            }

            string OutputDir;
            // An output folder from the environment takes priority over any derived output folder
            // below.
            OutputDir = Environment.GetEnvironmentVariable("RENDAREN_EDOC_OUTPUT_PATH");
            // When this vendor key exists, its Root value decides TargetDir. For example, Root
            // "D:\App" gives "D:\App\product\" followed by the driver folder, and without the
            // environment variable OutputDir becomes that folder plus "spool".
            RegistryKey OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\PriveNex GmbH", false);
            if (OurKey != null)
            {
                string eDocPath;
                eDocPath = (string)OurKey.GetValue("Root");
                // A key without Root ends the install, since TargetDir would have no base.
                if (eDocPath == null)
                {
                    WriteIntoLogFile(DateTime.Now + " - Die Registry enthielt keinen Eintrag 'Root' in HKLM\\Software\\PriveNex GmbH");
                    Environment.Exit(ExitCodes.EXIT_INSTALLER_UNKNOWN_ERROR);
                }
                TargetDir = eDocPath + @"\product\eDoc Driver\";
                if (OutputDir == null)
                    OutputDir = TargetDir + @"spool";
            }
            else if (OutputDir == null)
            {
                //check for old version 
                OurKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ObdaLor GmbH\\KFZ3000PLUS", false);
                if (OurKey != null)
                {
                    string dmsPath;
                    dmsPath = (string)OurKey.GetValue("Path");
                    if (dmsPath == null)
                    {
                        WriteIntoLogFile(DateTime.Now + " - Die Registry enthielt keinen Eintrag 'Path' in HKLM\\Software\\ObdaLor GmbH\\KFZ3000PLUS");
                        Environment.Exit(ExitCodes.EXIT_INSTALLER_UNKNOWN_ERROR);
                    }
                    OutputDir = dmsPath + @"\spool\pdf";
                }
                else
                {
                    // Neither key nor environment variable is present, so the install is refused
                    // with EXIT_NO_DMSSERVER.
                    WriteIntoLogFile(DateTime.Now + " - Der Treiber darf nur auf dem KFZ3000-Server installiert werden!");
                    Environment.Exit(ExitCodes.EXIT_NO_DMSSERVER);
                }
            }
            // Terminal server install mode is switched on only after all early exits above, and it
            // is switched off again before the install ends.
            if (m_bTerminalServer)
            {
                dStartTerminalServerInstallMode();
            }
            WriteIntoLogFile(DateTime.Now + " - In the Install()");
            WriteIntoLogFile(DateTime.Now + " - TargetDir value: " + TargetDir);
            WriteIntoLogFile(DateTime.Now + " - OutputDir value: " + OutputDir);
            WriteIntoLogFile(DateTime.Now + " - Checking that driver files, install.dll and BlackIceDEVMODE.dll are exist.");
            /* Check for needed driver files - start */
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + TIFF_DLL))
            {
                // Every check below only clears the flag. All files are checked before the
                // decision, and the log then reports one generic error rather than which file is
                // missing.
                bAllFilesExist = false;
            }
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + JPEG_DLL))
            {
                bAllFilesExist = false;
            }
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + BI_IMG))
            {
                bAllFilesExist = false;
            }
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + USER_INTERFACE_NAME))
            {
                bAllFilesExist = false;
            }
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + RESOURCE_DLL))
            {
                bAllFilesExist = false;
            }
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + PROCESSOR_FILE))
            {
                bAllFilesExist = false;
            }
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + MONITOR_FILE))
            {
                bAllFilesExist = false;
            }
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + DRIVER_CONFIG_INI))
            {
                bAllFilesExist = false;
            }
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + DRIVER_FILE))
            {
                bAllFilesExist = false;
            }
            if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\" + BI_APP))
            {
                bAllFilesExist = false;
            }

            // Types 6 to 9 need the full PDF library set, including Pdf32.
            if ((DRIVER_TYPE == 6 | DRIVER_TYPE == 7 | DRIVER_TYPE == 8 | DRIVER_TYPE == 9))
            {
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\Dib32.dll"))
                {
                    bAllFilesExist = false;
                }
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\Pdf32.dll"))
                {
                    bAllFilesExist = false;
                }
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\BiPDFInterfaceP.dll"))
                {
                    bAllFilesExist = false;
                }
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\BiPDFP.dll"))
                {
                    bAllFilesExist = false;
                }
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\BiPDFResources.dll"))
                {
                    bAllFilesExist = false;
                }
            }

            // Types 0 and 3 need the PDF libraries without Pdf32, which matches Uninstall leaving
            // PDF32 alone for those types.
            if ((DRIVER_TYPE == 0 | DRIVER_TYPE == 3))
            {
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\Dib32.dll"))
                {
                    bAllFilesExist = false;
                }
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\BiPDFInterfaceP.dll"))
                {
                    bAllFilesExist = false;
                }
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\BiPDFP.dll"))
                {
                    bAllFilesExist = false;
                }
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\BiPDFResources.dll"))
                {
                    bAllFilesExist = false;
                }
            }

            if ((DRIVER_TYPE == 1 | DRIVER_TYPE == 4))
            {
                if (!File.Exists(GetAssemblyLocation() + DriverSource + @"\Dib32.dll"))
                {
                    bAllFilesExist = false;
                }
            }

            // Nothing has been copied yet, so leaving install mode and exiting leaves the system
            // unchanged.
            if (bAllFilesExist == false)
            {
                WriteIntoLogFile(DateTime.Now + " - ERROR: One or more driver files cannot be found! Setup will exit!");
                if (m_bTerminalServer)
                {
                    dStopTerminalServerInstallMode();
                }
                Environment.Exit(ExitCodes.EXIT_MISSING_INSTALLER_FILES);
            }
            /* Check for needed driver files - end */

            if (!Directory.Exists(TargetDir))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(TargetDir);
            }
            // Distribution collects one copy of every driver file under TargetDir.
            if (!Directory.Exists(TargetDir + @"Distribution"))
            {
                Directory.CreateDirectory(TargetDir + @"Distribution");
            }
            // The "3" subfolder receives the second copy that the ini paths below point to.
            if (!Directory.Exists(m_szPrinterDrvDir + @"\3\"))
            {
                Directory.CreateDirectory(m_szPrinterDrvDir + @"\3\");
            }

            WriteIntoLogFile(DateTime.Now + " - All needed files are exist.");
            WriteIntoLogFile(DateTime.Now + " - Start copy files...");

            // Overwrite is true, so files from an earlier install are replaced. The same source
            // goes to the driver directory, its "3" subfolder and the system directory.
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + TIFF_DLL, m_szPrinterDrvDir + @"\" + TIFF_DLL, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + TIFF_DLL, m_szPrinterDrvDir + @"\3\" + TIFF_DLL, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + TIFF_DLL, m_szSystemDir + @"\" + TIFF_DLL, true);

            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + JPEG_DLL, m_szPrinterDrvDir + @"\" + JPEG_DLL, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + JPEG_DLL, m_szPrinterDrvDir + @"\3\" + JPEG_DLL, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + JPEG_DLL, m_szSystemDir + @"\" + JPEG_DLL, true);

            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + BI_IMG, m_szPrinterDrvDir + @"\" + BI_IMG, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\BiMerge.exe", TargetDir + @"BiMerge.exe", true);

            // Copied only when absent. An existing system-directory copy, possibly from another
            // installation that uses the shared count, is kept. The same rule holds for the other
            // File.Exists checks below.
            if (!File.Exists(m_szSystemDir + @"\" + BI_IMG))
            {
                File.Copy(GetAssemblyLocation() + DriverSource + @"\" + BI_IMG, m_szSystemDir + @"\" + BI_IMG, true);
            }

            if (!File.Exists(m_szPrinterDrvDir + @"\3\" + USER_INTERFACE_NAME))
            {
                File.Copy(GetAssemblyLocation() + DriverSource + @"\" + USER_INTERFACE_NAME, m_szPrinterDrvDir + @"\3\" + USER_INTERFACE_NAME, true);
            }

            // The driver-directory copy is always overwritten, while the "3" copy above is written
            // only when missing.
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + USER_INTERFACE_NAME, m_szPrinterDrvDir + @"\" + USER_INTERFACE_NAME, true);

            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + RESOURCE_DLL, m_szPrinterDrvDir + @"\" + RESOURCE_DLL, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + RESOURCE_DLL, m_szSystemDir + @"\" + RESOURCE_DLL, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + RESOURCE_DLL, m_szPrinterDrvDir + @"\3\" + RESOURCE_DLL, true);

            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + PROCESSOR_FILE, TargetDir + @"Distribution\" + PROCESSOR_FILE, true);

            if (!File.Exists(m_szSystemDir + @"\" + MONITOR_FILE))
            {
                File.Copy(GetAssemblyLocation() + DriverSource + @"\" + MONITOR_FILE, m_szSystemDir + @"\" + MONITOR_FILE, true);
            }

            // Both ini copies are overwritten here and then edited below, so the settings always
            // start from the shipped file.
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + DRIVER_CONFIG_INI, m_szPrinterDrvDir + @"\" + DRIVER_CONFIG_INI, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + DRIVER_CONFIG_INI, m_szPrinterDrvDir + @"\3\" + DRIVER_CONFIG_INI, true);

            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + DRIVER_FILE, m_szPrinterDrvDir + @"\" + DRIVER_FILE, true);
            if (!File.Exists(m_szPrinterDrvDir + @"\3\" + DRIVER_FILE))
            {
                File.Copy(GetAssemblyLocation() + DriverSource + @"\" + DRIVER_FILE, m_szPrinterDrvDir + @"\3\" + DRIVER_FILE, true);
            }
            // The tray exe in the system directory is always replaced.
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + BI_APP, m_szSystemDir + @"\" + BI_APP, true);

            if (!File.Exists(m_szPrintprocDir + @"\" + PROCESSOR_FILE))
            {
                File.Copy(GetAssemblyLocation() + DriverSource + @"\" + PROCESSOR_FILE, m_szPrintprocDir + @"\" + PROCESSOR_FILE, true);
            }

            // The icon is later stored as the DisplayIcon of the uninstall entry.
            File.Copy(GetAssemblyLocation() + InstallSource + @"\cpsfernau.ico", m_szSystemDir + @"\cpsfernau.ico", true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + TIFF_DLL, TargetDir + @"Distribution\" + TIFF_DLL, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + JPEG_DLL, TargetDir + @"Distribution\" + JPEG_DLL, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + BI_IMG, TargetDir + @"Distribution\" + BI_IMG, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + USER_INTERFACE_NAME, TargetDir + @"Distribution\" + USER_INTERFACE_NAME, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + RESOURCE_DLL, TargetDir + @"Distribution\" + RESOURCE_DLL, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + PROCESSOR_FILE, TargetDir + @"Distribution\" + PROCESSOR_FILE, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + MONITOR_FILE, TargetDir + @"Distribution\" + MONITOR_FILE, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + DRIVER_CONFIG_INI, TargetDir + @"Distribution\" + DRIVER_CONFIG_INI, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + DRIVER_FILE, TargetDir + @"Distribution\" + DRIVER_FILE, true);
            File.Copy(GetAssemblyLocation() + DriverSource + @"\" + BI_APP, TargetDir + @"Distribution\" + BI_APP, true);

            // Both ini copies receive the same settings, and each path setting points to a file in
            // the "3" subfolder.
            string iniPath = System.IO.Path.Combine(m_szPrinterDrvDir, DRIVER_CONFIG_INI);
            string driverProfilePath = System.IO.Path.Combine(m_szPrinterDrvDir, @"3\" + DRIVER_CONFIG_INI);
            if (OutputDir != null)
            {
                // The output folder resolved above becomes the default destination written into
                // both ini files.
                WritePrivateProfileString("Default Settings", "OutputDirectory", OutputDir, iniPath);
                WritePrivateProfileString("Default Settings", "OutputDirectory", OutputDir, driverProfilePath);
            }
            string resourceFile = System.IO.Path.Combine(m_szPrinterDrvDir, @"3\" + RESOURCE_DLL);
            string tiffLib = System.IO.Path.Combine(m_szPrinterDrvDir, @"3\" + TIFF_DLL);
            string jpegLib = System.IO.Path.Combine(m_szPrinterDrvDir, @"3\" + JPEG_DLL);
            string mergeUtil = System.IO.Path.Combine(TargetDir, "BiMerge.exe");
            // Resource, TIFF and JPEG library paths all point to the "3" subfolder copies made
            // above.
            WritePrivateProfileString("Default Settings", "ResourceDLLName", resourceFile, iniPath);
            WritePrivateProfileString("Default Settings", "ResourceDLLName", resourceFile, driverProfilePath);
            WritePrivateProfileString("Default Settings", "TIFFDLLName", tiffLib, iniPath);
            WritePrivateProfileString("Default Settings", "TIFFDLLName", tiffLib, driverProfilePath);
            WritePrivateProfileString("Default Settings", "JPEGDLLName", jpegLib, iniPath);
            WritePrivateProfileString("Default Settings", "JPEGDLLName", jpegLib, driverProfilePath);
            // INIFileName in both files names the "3" copy, so that copy counts as the active
            // profile.
            WritePrivateProfileString("Default Settings", "INIFileName", driverProfilePath, iniPath);
            WritePrivateProfileString("Default Settings", "INIFileName", driverProfilePath, driverProfilePath);
            // The merge tool was copied into TargetDir, not into the driver directory.
            WritePrivateProfileString("Default Settings", "Merge Utility", mergeUtil, iniPath);
            WritePrivateProfileString("Default Settings", "Merge Utility", mergeUtil, driverProfilePath);

            // For types 6 to 9 each PDF library goes into the system directory only when missing
            // and is always refreshed in Distribution; types 0 and 3 skip PDF32.
            if ((DRIVER_TYPE == 0 | DRIVER_TYPE == 3 | DRIVER_TYPE == 6 | DRIVER_TYPE == 7 | DRIVER_TYPE == 8 | DRIVER_TYPE == 9))
            {
                if ((!(DRIVER_TYPE == 0 | DRIVER_TYPE == 3)))
                {
                    if (!File.Exists(m_szSystemDir + @"\PDF32.dll"))
                    {
                        File.Copy(GetAssemblyLocation() + DriverSource + @"\PDF32.dll", m_szSystemDir + @"\PDF32.dll", true);
                    }

                    File.Copy(GetAssemblyLocation() + DriverSource + @"\PDF32.dll", TargetDir + @"Distribution\PDF32.dll", true);
                }

                if (!File.Exists(m_szSystemDir + @"\Dib32.dll"))
                {
                    File.Copy(GetAssemblyLocation() + DriverSource + @"\Dib32.dll", m_szSystemDir + @"\Dib32.dll", true);
                }

                File.Copy(GetAssemblyLocation() + DriverSource + @"\Dib32.dll", TargetDir + @"Distribution\Dib32.dll", true);

                if (!File.Exists(m_szSystemDir + @"\BiPDFInterfaceP.dll"))
                {
                    File.Copy(GetAssemblyLocation() + DriverSource + @"\BiPDFInterfaceP.dll", m_szSystemDir + @"\BiPDFInterfaceP.dll", true);
                }

                File.Copy(GetAssemblyLocation() + DriverSource + @"\BiPDFInterfaceP.dll", TargetDir + @"Distribution\BiPDFInterfaceP.dll", true);

                if (!File.Exists(m_szSystemDir + @"\BiPDFP.dll"))
                {
                    File.Copy(GetAssemblyLocation() + DriverSource + @"\BiPDFP.dll", m_szSystemDir + @"\BiPDFP.dll", true);
                }

                File.Copy(GetAssemblyLocation() + DriverSource + @"\BiPDFP.dll", TargetDir + @"Distribution\BiPDFP.dll", true);

                if (!File.Exists(m_szSystemDir + @"\BiPDFResources.dll"))
                {
                    File.Copy(GetAssemblyLocation() + DriverSource + @"\BiPDFResources.dll", m_szSystemDir + @"\BiPDFResources.dll", true);
                }

                File.Copy(GetAssemblyLocation() + DriverSource + @"\BiPDFResources.dll", TargetDir + @"Distribution\BiPDFResources.dll", true);

            }

            // Types 1 and 4 add only Dib32, with the same copy-if-missing rule.
            if ((DRIVER_TYPE == 1 | DRIVER_TYPE == 4))
            {
                if (!File.Exists(m_szSystemDir + @"\Dib32.dll"))
                {
                    File.Copy(GetAssemblyLocation() + DriverSource + @"\Dib32.dll", m_szSystemDir + @"\Dib32.dll", true);
                }

                File.Copy(GetAssemblyLocation() + DriverSource + @"\Dib32.dll", TargetDir + @"Distribution\Dib32.dll", true);
            }

            WriteIntoLogFile(DateTime.Now + " - All needed files are copied.");

            // Registration runs only after every file is in place. On failure the copied files and
            // ini edits stay behind; install mode is left and the process exits with
            // EXIT_ERROR_DURING_INSTALLING_WINDOWS.
            WriteIntoLogFile(DateTime.Now + " - Start installing Printer Driver, call dInstallBlackIcePrinter()");
            // REGISTER...
            if (BiInstallSinglePrinter(PRINTER_NAME, PROCESSOR_FILE, PROCESSOR_NAME, DRIVER_FILE, DRIVER_NAME,
                MONITOR_FILE, MONITOR_NAME, PORT_NAME, DRIVER_CONFIG_INI, RESOURCE_DLL, USER_INTERFACE_NAME,
                TIFF_DLL, JPEG_DLL, DRIVER_TYPE, silentMode) != 0)
            {
                WriteIntoLogFile(DateTime.Now + " - ERROR: Error in the dInstallBlackIcePrinter function! Setup will exit!");
                if (m_bTerminalServer)
                {
                    dStopTerminalServerInstallMode();
                }
                Environment.Exit(ExitCodes.EXIT_ERROR_DURING_INSTALLING_WINDOWS);
            }
            WriteIntoLogFile(DateTime.Now + " - Printer Driver added successfully.");

            // The uninstall copy lives outside TargetDir, so Uninstall can delete TargetDir while
            // still running from this copy.
            if (!Directory.Exists(programDataPath))
                Directory.CreateDirectory(programDataPath);
            // Creates uninstall\Install Files and uninstall\Driver Files to match the subfolders
            // inside InstallDll, UninstallDll and DevModeDll.
            if (!Directory.Exists(uninstallFolder + INSTALL_SOURCE))
                Directory.CreateDirectory(uninstallFolder + INSTALL_SOURCE);
            if (!Directory.Exists(uninstallFolder + DRIVER_SOURCE))
                Directory.CreateDirectory(uninstallFolder + DRIVER_SOURCE);

            // The exe and its native DLLs are copied so that the UninstallString below can run
            // without the original setup folder.
            File.Copy(GetAssemblyLocation() + @"\" + AssemblyName,   uninstallFolder + @"\" + AssemblyName,  true);
            File.Copy(GetAssemblyLocation() + @"\" + InstallDll,     uninstallFolder + @"\" + InstallDll,    true);
            File.Copy(GetAssemblyLocation() + @"\" + UninstallDll,   uninstallFolder + @"\" + UninstallDll,  true);
            File.Copy(GetAssemblyLocation() + @"\" + DevModeDll,     uninstallFolder + @"\" + DevModeDll,    true);

            #region Uninstall Registry
            // Creates or opens the uninstall entry. If this fails, no entry is written, but the
            // count and install-mode steps below still run.
            if (RegCreateKeyA(HKEY_LOCAL_MACHINE, "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + GUID, ref phkResult) == 0)
            {
                // The UninstallString carries /u without /s, so an uninstall started from the
                // system's program list asks for confirmation first.
                string szUninstallString = uninstallFolder + @"\" + AssemblyName + " /u";
                string szDisplayIcon = m_szSystemDir + @"\cpsfernau.ico";
                // Type 1 is REG_SZ. For ANSI text the byte count equals the character count, and
                // the extra 1 covers the terminating null.
                RegSetValueExA(phkResult, "UninstallString", 0, 1, szUninstallString, szUninstallString.Length + 1);
                RegSetValueExA(phkResult, "DisplayIcon", 0, 1, szDisplayIcon, szDisplayIcon.Length + 1);
                RegSetValueExA(phkResult, "DisplayName", 0, 1, DRIVER_NAME, DRIVER_NAME.Length + 1);
                RegSetValueExA(phkResult, "Version", 0, 1, DRIVER_VERSION, DRIVER_VERSION.Length + 1);
                // Drops the trailing backslash before the path is stored as the default value. For
                // example, "C:\Program Files\PriveNex\eDoc Driver\" is stored as "C:\Program
                // Files\PriveNex\eDoc Driver".
                TargetDir = TargetDir.Substring(0, TargetDir.Length - 1);

                RegSetValueExA(phkResult, "", 0, 1, TargetDir, TargetDir.Length + 1);
                // Written through the managed Registry API as a DWORD of 1 into the same key.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + GUID, "NoModify", 1, RegistryValueKind.DWord);
                RegCloseKey(phkResult);
            }
            #endregion

            // Raises the shared count, matched by SetSharing("-") in Uninstall. On a first install
            // the value is missing, GetSharing reports -1, that is treated as 0, and 1 is written.
            SetSharing("+");

            if (m_bTerminalServer)
            {
                dStopTerminalServerInstallMode();
            }

            WriteIntoLogFile(DateTime.Now + " - SUCCESSFULLY INSTALLED: " + DRIVER_NAME + "");
            WriteIntoLogFile(DateTime.Now + " - *** INSTALL FINISHED SUCCESSFULLY ***");
        }

        #region Commons Driver Config Functions
        /// <summary>
        /// Stops the Print Spooler and waits with no time limit until it reports Stopped. When it
        /// is already stopped or stopping, nothing is done. Exceptions such as a missing service or
        /// refused access are logged and swallowed.
        /// </summary>
        private void StopSpooler()
        {
            WriteIntoLogFile(DateTime.Now + " - Stop Spooler Service");
            try
            {
                ServiceController objSpoolController = new ServiceController("Spooler");
                if (!objSpoolController.Status.Equals(ServiceControllerStatus.Stopped) &&
                        !objSpoolController.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    objSpoolController.Stop();
                    objSpoolController.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch (Exception ex)
            {
                WriteIntoLogFile(DateTime.Now + " - Stop Spooler Service, error: " + ex.Message);
            }
        }

        /// <summary>
        /// Adjusts the shared install count. "+" adds 1, "-" subtracts 1 only while the count is
        /// above 0, so it never goes negative. If the SharedDLLs key cannot be opened, nothing
        /// changes.
        /// </summary>
        private void SetSharing(string param)
        {
            long nSharingCount = 0;
            IntPtr hKey = IntPtr.Zero;

            if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, "Software\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs", 0, KEY_ALL_ACCESS, ref hKey) == 0)
            {

                // GetSharing returns -1 when the value does not exist, and that is treated as a
                // count of 0.
                nSharingCount = GetSharing();

                if (nSharingCount == -1)
                    nSharingCount = 0;

                if (param == "+")
                    nSharingCount = nSharingCount + 1;

                if (param == "-" && nSharingCount > 0)
                    nSharingCount = nSharingCount - 1;

                // The count is stored as REG_SZ decimal text. A cbData of 2 covers one digit and
                // the terminating null, e.g. "1\0".
                RegSetValueExA(hKey, "Black Ice Printer Drivers", 0, 1, nSharingCount.ToString(), 2);
                RegCloseKey(hKey);

            }
        }

        /// <summary>
        /// Reads the shared count as text into a 4-character buffer and converts it to int. A
        /// missing value (result 2) yields -1. A value of "0" is deleted from the key, so a count
        /// back at zero leaves no entry. Trace of an uninstall: SetSharing writes "0", this call
        /// then sees "0", removes it and returns 0.
        /// </summary>
        private int GetSharing()
        {
            IntPtr hKey = IntPtr.Zero, lpType = IntPtr.Zero;
            long dwBufferSize = 0;
            string szSharingCount = null;
            int nResult = 0;

            // The buffer size in bytes, passed in and updated by RegQueryValueEx.
            dwBufferSize = 4;
            szSharingCount = "0";

            if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, "Software\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs", 0, KEY_ALL_ACCESS, ref hKey) == 0)
            {
                StringBuilder szPath = new StringBuilder(4);
                nResult = RegQueryValueEx(hKey, "Black Ice Printer Drivers", IntPtr.Zero, ref lpType, szPath, ref dwBufferSize);
                szSharingCount = szPath.ToString();
            }
            // Result 2 is the Win32 file-not-found code, meaning the value does not exist.
            if (nResult == 2)
                szSharingCount = "-1";
            if (szSharingCount == "0")
                nResult = RegDeleteValueA(hKey, "Black Ice Printer Drivers");
            RegCloseKey(hKey);

            // Convert.ToInt32 throws on text that is not a number, and that exception is not
            // caught here.
            return Convert.ToInt32(szSharingCount);
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so missing files are also logged as
        /// deleted. When the delete throws, for example because the file is in use, the file is
        /// queued for deletion at restart and bReboot is set.
        /// </summary>
        private void DeleteFile(string sFile)
        {
            try
            {
                File.Delete(sFile);
                WriteIntoLogFile(DateTime.Now + " - Deleted: " + sFile);
            }
            catch (Exception e)
            {
                WriteIntoLogFile(DateTime.Now + " - An Error occurred while deleting '" + sFile + "': " + e.Message);
                MoveFileEx(sFile, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                bReboot = true;
            }
        }

        /// <summary>
        /// Recursive folder delete. Any exception, including a folder that is already gone, is
        /// logged and the path is queued for deletion at restart.
        /// </summary>
        private void DeleteDirectory(string sDirectory)
        {
            try
            {
                Directory.Delete(sDirectory, true);
                WriteIntoLogFile(DateTime.Now + " - Deleted: " + sDirectory);
            }
            catch (Exception e)
            {
                WriteIntoLogFile(DateTime.Now + " - An Error occurred while deleting '" + sDirectory + "': " + e.Message);
                MoveFileEx(sDirectory, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                bReboot = true;
            }
        }

        /// <summary>
        /// Starts the Print Spooler unless it is already running or starting, then waits up to 2
        /// minutes 30 seconds: TimeSpan(0, 0, 2, 30) is days, hours, minutes and seconds.
        /// Exceptions from start or wait are ignored.
        /// </summary>
        private void StartSpooler()
        {
            WriteIntoLogFile(DateTime.Now + " - Start Spooler Service");

            try
            {
                ServiceController objSpoolController = new ServiceController("Spooler");
                if (!objSpoolController.Status.Equals(ServiceControllerStatus.Running) &&
                        !objSpoolController.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    objSpoolController.Start();
                }
                objSpoolController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 2, 30));
            }
            catch
            {
                // Ignore: even on successful start it sometimes returns an exception
            }


            // A fresh controller reads the current status. A spooler that is still not running is
            // only logged; the install or uninstall continues.
            ServiceController aController = new ServiceController("Spooler");

            if (aController.Status != ServiceControllerStatus.Running)
            {
                WriteIntoLogFile(DateTime.Now + " - The Printer Driver installer could not start the Print Spooler service.");
            }
        }
        #endregion
    }
}
