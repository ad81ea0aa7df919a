using System;

namespace PDFPrinterInstall
{
    /// <summary>
    /// Bitness of the operating system, as opposed to that of the running process.
    /// </summary>
    public static class Wow
    {
        /// <summary>
        /// True on a 64-bit operating system, also when this process runs as 32-bit under WOW64.
        /// </summary>
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }
}
