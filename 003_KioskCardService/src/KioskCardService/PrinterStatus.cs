using System.Collections.Generic;
using System.Printing;
using System.Printing.Interop;

namespace KioskCardService
{
    /// <summary>
    /// Finds one local print queue by name and records whether it is out of paper.
    /// </summary>
    class PrinterStatus
    {
        // Argument from config file
        private string m_printerName;
        // Data from print server
        private bool m_isOutOfPaper;

        public PrinterStatus(string printerName)
        {
            m_printerName = printerName;
        }

        public string printerName
        {
            get { return m_printerName; }
        }

        /// <summary>
        /// This is meaningful only after Query returns true. Otherwise it keeps its previous value,
        /// which is false before the first match.
        /// </summary>
        public bool isOutOfPaper
        {
            get { return m_isOutOfPaper; }
        }

        /// <summary>
        /// Query the printing subsystem for current status. 
        /// During calls to print server, z-order might change 
        /// and steal focus!
        /// </summary>
        /// <returns>true if printer was found in print servers</returns>
        public bool Query()
        {
            // Only the local print server is searched. Names are compared exactly and
            // case-sensitively, and the search stops at the first match.
            PrintQueue printQueue = null;
            // Define a LocalPrintServer instance.
            using (LocalPrintServer localPrintServer = new LocalPrintServer())
            using (PrintQueueCollection printQueues = localPrintServer.GetPrintQueues())
            {
                // Get the print queues contained on the Local PrintServer,
                // and extract all print queues.
                System.Collections.IEnumerator printQueueEnumerator = printQueues.GetEnumerator();
                while (printQueueEnumerator.MoveNext())
                {
                    printQueue = (PrintQueue)printQueueEnumerator.Current;
                    // Extract the local print queue properties.
                    if (ExtractInfo(printQueue))
                    {
                        return true;
                    }
                }
            }

            // When no queue matches, isOutOfPaper is left as it was.
            return false;
        }

        private bool ExtractInfo(PrintQueue printQueue)
        {
            if (printQueue.Name == m_printerName)
            {
                m_isOutOfPaper = printQueue.IsOutOfPaper;
                return true;
            }

            return false;
        }
    }
}
