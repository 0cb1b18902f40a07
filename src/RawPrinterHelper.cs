/*
 * Hands a byte buffer to a named Windows printer as one RAW spool job, so the bytes reach the
 * printer without driver rendering. SendBytesToPrinter opens the printer, starts a document and a
 * page, writes the whole buffer in one WritePrinter call, ends the page and document, and closes
 * the handle in a finally block. It reports success only when the written count equals the buffer
 * length.
 */
using System;
using System.Runtime.InteropServices;

namespace PrinterBridge
{
    // Sends bytes to a printer unchanged (ESC/POS) through the Windows spooler
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Sequential layout with Unicode strings matches the DOC_INFO_1 structure that
        /// StartDocPrinter takes at level 1. Leaving pOutputFile null sends the job to the printer
        /// rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr pDefault);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DocInfo docInfo);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] bytes, int count, out int written);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        public static bool SendBytesToPrinter(string printerName, byte[] bytes)
        {
            // When the printer cannot be opened there is no handle to close, so this returns
            // before the try block.
            if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
                return false;

            // Stays 0 if a start step fails, which makes the final comparison false. The one
            // exception is an empty buffer, where 0 == 0 reports true.
            int written = 0;
            try
            {
                var docInfo = new DocInfo { pDocName = "PriveLin Bill", pDataType = "RAW" };
                if (StartDocPrinter(hPrinter, 1, docInfo))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // The boolean result is ignored; success is judged only by the written
                        // count.
                        WritePrinter(hPrinter, bytes, bytes.Length, out written);
                        EndPagePrinter(hPrinter);
                    }
                    // Runs whenever the document was started, even if the page was not, so the
                    // spool job is always closed out.
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
            // For example, 120 bytes queued with written = 120 gives true; a short write of 64
            // gives false.
            return written == bytes.Length;
        }
    }
}
