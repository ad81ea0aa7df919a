namespace PDFPrinterInstall
{
    /// <summary>
    /// Process exit codes of the setup. 0 is success; every other code names the reason the
    /// setup stopped.
    /// </summary>
    public static class ExitCodes
    {
        public const int EXIT_SUCCES = 0;
        public const int EXIT_WRONG_ACTION = 1;
        public const int EXIT_INSTALLER_WRONG_BITS = 2;
        public const int EXIT_INSTALLER_NOTNTSYSTEM = 3;
        public const int EXIT_INSTALLER_TS_WRONG_DRIVER = 4;
        public const int EXIT_INSTALLER_NOTS_WRONG_DRIVER = 5;
        public const int EXIT_INSTALLER_UNKNOWN_ERROR = 6;
        public const int EXIT_DRIVER_ALREADY_INSTALLED = 7;
        public const int EXIT_NO_DMSSERVER = 8;
        public const int EXIT_MISSING_INSTALLER_FILES = 9;
        public const int EXIT_ERROR_DURING_INSTALLING_WINDOWS = 10;
    }
}
