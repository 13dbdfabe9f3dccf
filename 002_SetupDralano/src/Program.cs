/*
 * Brings a machine to a state ready for a USB driver install: it relaunches itself elevated if
 * needed, creates a setup folder and a tools subfolder under the common application data folder,
 * registers an event log source, downloads and extracts a zip archive, and then runs the extracted
 * driver installer script. Main drives the steps in a fixed order. Each failing step prints a
 * message, waits for Enter and returns, so no later step runs. EraseDirectory clears leftovers
 * from an earlier run, and RunCommand runs a batch file through cmd.exe and returns its text
 * output.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.ComponentModel;
using System.Threading.Tasks;

namespace SetupDralano
{
    class Program
    {
        /// <summary>
        /// Reports whether the current process token is in the built-in Administrators role; under
        /// UAC a non-elevated process of an admin account gets false here, which is what triggers
        /// the relaunch.
        /// </summary>
        public static bool IsRunningAsAdministrator()
        {
            var wi = WindowsIdentity.GetCurrent();
            var wp = new WindowsPrincipal(wi);

            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Ends this process whenever it is not elevated, so code after this call in Main only ever
        /// runs with administrator rights.
        /// </summary>
        private static void RunMeAsAdmin()
        {
            if (!IsRunningAsAdministrator())
            {
                // Restart program and run as admin
                var exeName = Assembly.GetEntryAssembly().CodeBase;
                // CodeBase gives the entry assembly's location as a URI string; the "runas" verb
                // with shell execute asks the system to start it elevated.
                ProcessStartInfo startInfo = new ProcessStartInfo(exeName);
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                try
                {
                    // If the user declines the elevation prompt, Process.Start throws
                    // Win32Exception and only the message is shown.
                    Process.Start(startInfo);
                }
                catch (Win32Exception)
                {
                    Console.WriteLine("Setup needs administrator rights.");
                }
                // Exits with code 0 in every case, whether or not the elevated copy was started,
                // so the non-elevated instance never continues.
                Environment.Exit(0);
            }
        }
        public static void Main()
        {

                RunMeAsAdmin();
                Console.WriteLine("Beginning Setup......");
                // The sleeps in Main only pause the console output and have no other effect.
                Thread.Sleep(3000);
                Console.WriteLine("checking folders....");
                Thread.Sleep(3000);

                // Resolves the machine-wide application data folder, typically C:\ProgramData,
                // which both folder paths below are built on.
                DirectoryInfo commonData = new DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData));

                string path = commonData.FullName + @"\GardaTro";
                string tools = commonData.FullName + @"\GardaTro\Eptools";
                // An existing folder is left as it is and its permissions are not changed; only a
                // newly created folder gets the access rule below.
                if (Directory.Exists(path))
                {

                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                        DirectorySecurity dSecurity = Directory.GetAccessControl(path);

                        // WorldSid is the Everyone group; the rule grants it read, execute and
                        // attribute rights, inherited by subfolders and files (ContainerInherit |
                        // ObjectInherit, no propagation limits).
                        SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        dSecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.ReadData |
                                                                                    FileSystemRights.ReadExtendedAttributes |
                                                                                    FileSystemRights.ExecuteFile |
                                                                                    FileSystemRights.ReadAttributes |
                                                                                    FileSystemRights.ReadPermissions |
                                                                                    FileSystemRights.Synchronize,
                                                                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                                    PropagationFlags.None,
                                                                                    AccessControlType.Allow));
                        Directory.SetAccessControl(path, dSecurity);

                    }
                    catch (Exception)
                    {
                        // Any failure in creation or in setting permissions ends Main here; a
                        // folder created before the failure stays on disk without the rule.
                        Console.WriteLine("Could not create Permission path folder . .press ENTER to exit");
                        Console.ReadLine();
                        return;
                    }

                }

                // Checks path again with the same create-and-grant logic; when the block above
                // made the folder, this one is skipped.
                if (Directory.Exists(path))
                {

                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                        DirectorySecurity dSecurity = Directory.GetAccessControl(path);
                        SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        dSecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.ReadData |
                                                                                    FileSystemRights.ReadExtendedAttributes|
                                                                                    FileSystemRights.ExecuteFile|
                                                                                    FileSystemRights.ReadAttributes|
                                                                                    FileSystemRights.ReadPermissions|
                                                                                    FileSystemRights.Synchronize,
                                                                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                                    PropagationFlags.None,
                                                                                    AccessControlType.Allow));
                        Directory.SetAccessControl(path, dSecurity);


                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Could not create Permission path folder . .press ENTER to exit");
                        Console.ReadLine();
                        return;
                    }
                }
                // The tools folder gets the same Everyone rule as path and, being created after
                // it, also inherits path's rule.
                if (Directory.Exists(tools))
                {

                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(tools);
                        DirectorySecurity dSecurity = Directory.GetAccessControl(tools);
                        SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        dSecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.ReadData |
                                                                                    FileSystemRights.ReadExtendedAttributes |
                                                                                    FileSystemRights.ExecuteFile |
                                                                                    FileSystemRights.ReadAttributes |
                                                                                    FileSystemRights.ReadPermissions |
                                                                                    FileSystemRights.Synchronize,
                                                                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                                    PropagationFlags.None,
                                                                                    AccessControlType.Allow));
                        Directory.SetAccessControl(tools, dSecurity);

                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Could not create tools path path folder . .press ENTER to exit");
                        Console.ReadLine();
                        return;
                    }
                    
                }
                Console.WriteLine("Creating Custom WINDOWS EVENT LOG named 'EPmiddleWare'");
                Thread.Sleep(2000);
                
                string sSource;
                string sLog;

                sSource = "GardaTro Verifone MiddlewWare";
                sLog = "EPmiddleWare";
                // The event source is created only when absent, so reruns do not fail here; this
                // call is outside any try, so an exception here leaves Main uncaught.
                if (!EventLog.SourceExists(sSource))
                    EventLog.CreateEventSource(sSource, sLog);
                Console.WriteLine("Removing Inner tools folder");
                Thread.Sleep(2000);
                
                // The archive is expected to unpack into an eptools folder under tools (see
                // driverSaw below), so that folder is cleared first. On a first run it does not
                // exist and EraseDirectory just returns false.
                string innerTools = System.IO.Path.Combine(tools, "eptools");
                try {
                    EraseDirectory(innerTools, true);
                }
                catch (Exception)
                {
                    Console.WriteLine("could not remove inner eptools folder..aborting");
                    Thread.Sleep(2000);
                    Console.ReadLine();
                    return;
                }

                
                Console.WriteLine("downloading files. . ");
                Thread.Sleep(3000);
                try
                {
                    // The zip is saved as result.zip in tools; DownloadFile replaces a result.zip
                    // left by an earlier run.
                    string toDownload = "https://downloads.example/deploy/SetupVerifoneDrivers/Result_USB_log.zip";
                    string zipPath = System.IO.Path.Combine(tools, "result.zip");
                    WebClient myWebClient = new WebClient();
                    myWebClient.DownloadFile(toDownload, zipPath);
                }
                catch (Exception ef)
                {
                    // When InnerException is null the null-conditional yields null, which string
                    // concatenation treats as empty.
                    Console.WriteLine("Could not obtain or store external content ... " + ef.Message + " " + ef.InnerException?.ToString() + " press any key to exit ");
                    Console.ReadLine();
                    return;
                }
                Console.WriteLine("Files Obtained successfully ...extracting files..");
                Thread.Sleep(2000);
                
                try {
                   string zipPath = System.IO.Path.Combine(tools, "result.zip");
                   // This ExtractToDirectory overload throws if an extracted file already exists,
                   // which is why eptools was erased before the download.
                   System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tools);
                }
                catch (Exception er)
                {
                    Console.WriteLine("Could not extract files..." + er.Message + ".....press any key to exit");
                    Console.ReadLine();
                    return;
                }
                Console.WriteLine("Files extracted successfully ..");
                Thread.Sleep(3000);
                Console.WriteLine("getting USB drivers ready ..");
                Thread.Sleep(3000);

                
                // The installer ships with a .saw extension and has to be renamed to .msi before
                // the silent install script can use it.
                string driverSaw = System.IO.Path.Combine(tools, "eptools\\VerifoneUSBDrivers\\64\\VerifoneUnifiedDriverInstaller64.saw");
                string driverFolder = System.IO.Path.Combine(tools, "eptools\\VerifoneUSBDrivers\\64\\");
                // With tools at C:\ProgramData\X\Eptools the command becomes rename
                // "C:\ProgramData\X\Eptools\eptools\...\VerifoneUnifiedDriverInstaller64.saw"
                // VerifoneUnifiedDriverInstaller64.msi; the quotes keep paths with spaces intact,
                // and rename keeps the file in its folder.
                string renameCommand = "rename \"" + driverSaw + "\" VerifoneUnifiedDriverInstaller64.msi";
                string certScript = System.IO.Path.Combine(tools, "cert.bat");
                try
                {
                    System.IO.File.WriteAllText(certScript, renameCommand);                   
                }
                catch (Exception err)
                {
                    Console.WriteLine("Could not create cert script on disk ..." + err.Message + "......press any key to exit");
                    Console.ReadLine();
                    return;
                }
                Console.WriteLine("Executing USB driver script....");
                Thread.Sleep(3000);
                
                // Only the script's text output is printed; its exit code is not checked, so setup
                // carries on even if the rename failed.
                Console.Write(RunCommand(certScript));

                Thread.Sleep(3000);
                Console.WriteLine("install silent USB drivers...");
                Thread.Sleep(3000);
                
                // silent_install.bat must come from the extracted archive; cmd runs it with this
                // process's working directory, not driverFolder.
                string silentInstallScript = System.IO.Path.Combine(driverFolder, "silent_install.bat");
                Console.Write(RunCommand(silentInstallScript));
                Thread.Sleep(3000);
                Console.WriteLine("setup completed ...press any key to exit...Remember to REBOOT before doing LIVE transactions");
                Console.ReadLine();
        }
        /// <summary>
        /// Deletes the files in a folder, then, if recursive, each subfolder by calling itself, and
        /// finally the now empty folder. It returns false only when folderPath does not exist; the
        /// results of nested calls are ignored. Directory.Delete here is non-recursive, so with
        /// recursive false and subfolders present it throws. Any exception, such as one from a
        /// read-only file, goes to the caller, and whatever was already deleted stays deleted.
        /// </summary>
        public static bool EraseDirectory(string folderPath, bool recursive)
        {
            if (!Directory.Exists(folderPath))
                return false;

            foreach (string file in Directory.GetFiles(folderPath))
            {
                File.Delete(file);
            }

            if (recursive)
            {
                foreach (string subfolder in Directory.GetDirectories(folderPath))
                {
                    EraseDirectory(subfolder, recursive);
                }
            }


            Directory.Delete(folderPath);
            return true;
        }
        /// <summary>
        /// Runs the batch file at pth through cmd /c with the path quoted, waits for it to finish,
        /// and returns standard output followed by a newline and then standard error. The two
        /// streams are joined one after the other, not interleaved.
        /// </summary>
        private static String RunCommand(string pth)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = "/c \"" + pth + "\"";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();
                // Both pipes are drained at once, so a script that fills one doesn't block on it.
                Task<string> err = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // WaitForExit comes after ReadToEnd, so the process has closed its output by then;
                // err.Result then waits until the stderr read completes.
                process.WaitForExit();
                return output + Environment.NewLine + err.Result;
            }

        }
    }
}
