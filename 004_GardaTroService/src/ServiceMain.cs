/*
 * Windows service host that reports its lifecycle to the Service Control Manager and writes
 * entries to the Windows event log. The constructor picks an event source and log name, taken from
 * the first two command-line arguments when given, and registers the source if it does not yet
 * exist. OnStart marks the service start-pending, creates a GardaTroMain and calls its
 * StartThread, then marks the service running. OnStop moves the service through stop-pending to
 * stopped and logs an entry.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GardaTroService
{
    public class ServiceMain : ServiceBase
    {
        /// <summary>
        /// Values match the Win32 service current-state codes passed to SetServiceStatus.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        /// <summary>
        /// Field order and int sizes mirror the native SERVICE_STATUS layout, which
        /// SetServiceStatus reads by reference.
        /// </summary>
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };

        private System.ComponentModel.IContainer components = null;

        private System.Diagnostics.EventLog eventLog;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(System.IntPtr handle, ref ServiceStatus serviceStatus);

        public ServiceMain(string[] args)
        {
            InitializeComponent();

            string eventSourceName = "NorrimexGardaTroServiceSource";
            string logName = "NorrimexGardaTroServiceFile";

            // args[0] overrides the event source and args[1] the log name. For example, a single
            // argument changes only the source, and the log keeps its default name.
            if (args.Length > 0)
            {
                eventSourceName = args[0];
            }

            if (args.Length > 1)
            {
                logName = args[1];
            }

            // Replaces the EventLog created in InitializeComponent, so the source and log set
            // below apply to this instance.
            eventLog = new System.Diagnostics.EventLog();

            // The source is registered under logName only when it is missing.
            if (!System.Diagnostics.EventLog.SourceExists(eventSourceName))
            {
                System.Diagnostics.EventLog.CreateEventSource(eventSourceName, logName);
            }

            eventLog.Source = eventSourceName;
            eventLog.Log = logName;
        }

        protected override void OnStart(string[] args)
        {
            // Update the service state to Start Pending.  
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            // A wait hint of 100000 ms tells the service manager how long to allow before
            // expecting the next status report. Fields left at zero, such as the checkpoint and
            // exit codes, are sent as zero.
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            eventLog.WriteEntry("In OnStart.");

            eventLog.WriteEntry("Start GardaTro Thread.");

            GardaTroMain gardaTroMain = new GardaTroMain();

            // The running state is reported as soon as StartThread returns.
            gardaTroMain.StartThread();

            // Update the service state to Running.  
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        protected override void OnStop()
        {
            // Update the service state to Stop Pending.  
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            serviceStatus.dwWaitHint = 100000;
            // The same wait hint is used while stopping, before the stopped state is reported
            // below.
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            eventLog.WriteEntry("In OnStop.");

            // Update the service state to Stopped.  
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        protected override void OnContinue()
        {
            eventLog.WriteEntry("In OnContinue.");
        }

        /// <summary>
        /// Disposes any designer components first, then lets the base service dispose itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            this.ServiceName = "Norrimex GardaTro Service";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
        }
    }
}
