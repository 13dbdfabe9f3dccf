/*
 * Reboots the local machine through Win32 calls: it opens the current process token, looks up the
 * shutdown privilege, enables it on that token, then asks Windows to restart after a delay. Each
 * step runs only if the step before it succeeded. Any failure is logged with the last Win32 error
 * code, and the method then returns false. The token handle is closed in the finally block on
 * every path. A true result means Windows accepted the restart request, not that the machine has
 * gone down.
 */
using static NativeWin32;
using KioskCardService;

namespace MachineReboot
{
    public class SystemRestart
    {
        /// <summary>
        /// Each step writes one verbose log entry before it runs, so a failed reboot can be traced
        /// to the step that stopped it.
        /// </summary>
        public static bool RebootKioskPc(Log log)
        {
            log.AppendString(VerboseLevel.verboseLog, "Reboot Kiosk PC...");

            bool result = false;

            System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            System.IntPtr processTokenHandle = System.IntPtr.Zero;

            // The one-element array is allocated up front because LookupPrivilegeValue writes the
            // LUID straight into Privileges[0] by reference.
            TOKEN_PRIVILEGES tokenPrivileges = new TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Privileges = new LUID_AND_ATTRIBUTES[1]
            };

            try
            {
                log.AppendString(VerboseLevel.verboseLog, "Open Process Token...");
                // TOKEN_ADJUST_PRIVILEGES is the access the later AdjustTokenPrivileges call
                // requires.
                if (OpenProcessToken(currentProcess.Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out processTokenHandle))
                {
                    log.AppendString(VerboseLevel.verboseLog, "Lookup Privilege Value...");
                    if (LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tokenPrivileges.Privileges[0].Luid))
                    {
                        tokenPrivileges.PrivilegeCount = 1;
                        tokenPrivileges.Privileges[0].Attributes = SE_PRIVILEGE_ENABLED;

                        log.AppendString(VerboseLevel.verboseLog, "Adjust Token Privileges...");
                        // Zero and null pointers skip retrieving the previous privilege state,
                        // since nothing restores it afterwards.
                        if (AdjustTokenPrivileges(processTokenHandle, false, ref tokenPrivileges, 0, System.IntPtr.Zero, System.IntPtr.Zero))
                        {
                            log.AppendString(VerboseLevel.verboseLog, "Initiate System Shutdown...");
                            // A null machine name targets the local computer. The message shows
                            // for 15 seconds before the restart. The first true forces
                            // applications to close without saving, and the second true reboots
                            // rather than powering off.
                            if (InitiateSystemShutdownEx(null, "Kiosk Card Service is rebooting PC", 15, true, true, ShutdownReason.SHTDN_REASON_MINOR_MAINTENANCE))
                            {
                                log.AppendString(VerboseLevel.verboseLog, "Initiate System Shutdown Success");
                                result = true;
                            }
                            else
                            {
                                // GetLastWin32Error is evaluated while the message string is
                                // built, before AppendString runs, so the logged code belongs to
                                // the failed call.
                                log.AppendString(VerboseLevel.verboseLog, "Initiate System Shutdown Failure [" + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString() + "]");
                                result = false;
                            }
                        }
                        else
                        {
                            log.AppendString(VerboseLevel.verboseLog, "Adjust Token Privileges Failure [" + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString() + "]");
                            result = false;
                        }
                    }
                    else
                    {
                        log.AppendString(VerboseLevel.verboseLog, "Lookup Privilege Value Failure [" + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString() + "]");
                        result = false;
                    }
                }
                else
                {
                    log.AppendString(VerboseLevel.verboseLog, "Open Process Token Failure [" + System.Runtime.InteropServices.Marshal.GetLastWin32Error().ToString() + "]");
                    result = false;
                }
            }
            catch (System.Exception ex)
            {
                log.AppendString(VerboseLevel.verboseLog, "Reboot Kiosk PC Exception!");
                log.AppendString(VerboseLevel.verboseLog, ex.Message);
                result = false;
            }
            finally
            {
                // The check skips CloseHandle when no token handle was ever obtained.
                if (processTokenHandle != System.IntPtr.Zero)
                {
                    log.AppendString(VerboseLevel.verboseLog, "Close Process Token Handle");
                    CloseHandle(processTokenHandle);
                    processTokenHandle = System.IntPtr.Zero;
                }
            }

            log.AppendString(VerboseLevel.verboseLog, "Return [" + result.ToString() + "]");
            return result;
        }
    }
}
