#define DEBUG

using System;
using System.IO;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace KioskInstallHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                throw new ArgumentOutOfRangeException("args");
            }

            // CreateText overwrites the previous log each run and throws if the folder does not
            // exist.
            TextWriterTraceListener logFile = new TextWriterTraceListener(File.CreateText(@"c:\norrimex\bin\ocr\Output.txt"));
            // Debug calls compile only because DEBUG is defined at the top of this file.
            Debug.Listeners.Add(logFile);
            Debug.Unindent();
            Debug.WriteLine(args.Length > 1 ? args[0] + " " + args[1] : args[0]);
            Debug.Flush();

            // Any other argument combination is logged but runs nothing.
            if ((args[0] == "KioskApp") && (args.Length == 2))
            {
                using (PowerShell PowerShellInstance = PowerShell.Create())
                {
                    // Single quotes are doubled so a path containing them stays inside the quoted
                    // literal. The empty write-host discards host output, so only pipeline objects
                    // reach the log.
                    PowerShellInstance.AddScript("function write-host {}; Set-ExecutionPolicy Unrestricted; & '" + args[1].Replace("'", "''") + "' -Force;");

                    // invoke execution on the pipeline (collecting output)
                    Collection<PSObject> PSOutput = PowerShellInstance.Invoke();

                    // loop through each output object item
                    foreach (PSObject outputItem in PSOutput)
                    {
                        // if null object was dumped to the pipeline during the script then a null
                        // object may be present here
                        if (outputItem != null)
                        {
                            Debug.WriteLine(outputItem.ToString());
                            Debug.Flush();
                        }
                    }
                }
            }
        }
    }
}
