/*
 * Runs the kiosk as a Windows service that watches a card scanner, several trigger files and a
 * daily update schedule. OnStart reads the config, then either calls BeginFinalStartup at once or
 * waits on a network timer; BeginFinalStartup may in turn wait on a scanner timer before
 * FinalizeStartup creates the working timers and file alarms. The master timer polls the scanner
 * tray and printer paper; a card in the tray runs StartScan, which stops polling until the reset
 * timer deletes the images and resumes it. Every file alarm feeds OnFileAlarm, which picks
 * payment, cancel, receipt, label or simulated-scan work by alarm type. A daily update pass can
 * flag the state cache so the next start posts a maintenance state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using AcuantCardScan;
using System.Runtime.InteropServices;
using KioskCardService.OpenEdge;

namespace KioskCardService 
{
	public class CardService : ServiceBase 
	{
		/// <summary>
		/// Checked in OnStart before anything else; if it is absent, startup throws and the service
		/// fails to start.
		/// </summary>
		private const String configFile = "C:\\norrimex\\bin\\ocr\\serviceConfig.ini";
		private const String logFile = "serviceLog.txt";
		/// <summary>
		/// Ends in a backslash, so outDir + fileFront and the other concatenations below form full
		/// paths; OnStart creates this directory before the scanner writes into it.
		/// </summary>
		private const String outDir = "C:\\norrimex\\ocr\\";
		private const String fileFront = "ocr.jpg";
		private const String fileBack = "ocr-back.jpg";
		private const String fileReturn = "ocr-return.jpg";

		/// <summary>
		/// Polls scanner and printer each masterTick ms. It is turned off while a real scan runs
		/// and while updates run.
		/// </summary>
		private System.Timers.Timer m_masterTimer;
		/// <summary>
		/// Created disabled; StartScan enables it after each real scan attempt, and its single tick
		/// turns the master timer back on.
		/// </summary>
		private System.Timers.Timer m_resetTimer;
		/// <summary>
		/// Exists only when the network was down at OnStart; it retries until the network is up.
		/// </summary>
		private System.Timers.Timer m_networkTimer;
        /// <summary>
        /// Exists only when the scanner SDK failed to initialise; it retries until the scanner
        /// reports valid.
        /// </summary>
        private System.Timers.Timer m_scannerConnectedTimer;
        private System.Timers.Timer m_updateTimer;

		private FileAlarm m_simScanAlarm;
		private FileAlarm m_EPAlarm;
		private FileAlarm m_EPCancelAlarm;
		private FileAlarm m_receiptAlarm;
		private FileAlarm m_labelAlarm;

		/// <summary>
		/// Stays null in simulator scanner mode, so every use sits behind a simulatorModeScanner
		/// test or a null check.
		/// </summary>
		CardScan m_cardScan;
		private enum CreditCardPlatform
		{
			Unknown,
			GardaTroBrowser,
			GardaTroAjax,
			GardaTroSDK,
			OpenEdge
		}
		/// <summary>
		/// Set by each payment branch of OnFileAlarm and read by the cancel branch to choose which
		/// payment object gets the cancel.
		/// </summary>
		CreditCardPlatform CCPlatform;
		//GardaTro Browser
		private GardaTroBrowser epBrowser = null;
		//GardaTro Ajax
		private GardaTroAjax epAjax = null;
		//GardaTro SDK
		private GardaTroSDK epSDK = null;
		//OpenEdge
		private EdgeExpress edge_express = null;
		private MeetInTheCloud meet_in_the_cloud = null;
		private Config m_config;
		private Log m_log;

		/// <summary>
		/// Holds scanner_disconnected from the first failed validity check until the scanner is
		/// valid again, so the error and its clearing post are each sent once per outage.
		/// </summary>
		OCRErrorState m_errorState;
		/// <summary>
		/// Counts failed network checks only to thin out logging; it is never reset.
		/// </summary>
		int m_networkFailureCtr = 0;
        int m_scannerConnectedFailureCtr = 0;

        /// <summary>
        /// Compared by date alone in OnUpdateTick; holding today's date blocks further update
        /// passes until tomorrow.
        /// </summary>
        DateTime m_lastUpdateCheck;
        /// <summary>
        /// Once true, the "ticked to next day" and "already updated today" messages stop. Nothing
        /// here sets it back to false, so each is logged at most once per run of the process.
        /// </summary>
        bool m_nextDayTickOutput = false;

        UpdateHistory m_updateHistory;
		StateCache m_stateCache;

		KioskMaintenanceMode m_maintMode;
		PrinterStatus m_printerStatus;

		private System.ComponentModel.IContainer components;

		/// <summary>
		/// CanShutdown makes the service host call OnShutdown when the system shuts down.
		/// </summary>
		public CardService()
		{
			InitializeComponent();
			CanShutdown = true;
		}

		internal void TestStartupAndStop(string[] args)
		{
            OnStart(args);

            UpdateController ctl = 
                new UpdateController(m_updateHistory, m_maintMode, m_config, m_log);
            
            // Runs one update pass with the fields the start has set. It then blocks on
            // Console.ReadLine so a console run stays open, and stops the service after it.
            ctl.DoUpdate();

            Console.ReadLine();

            OnStop();
         }

		/// <summary>
		/// Writes to a separate startup log at a fixed path because m_log needs the logPath from
		/// the config, which is not yet read. Every exception is logged and rethrown, so the start
		/// fails visibly.
		/// </summary>
		protected override void OnStart(string[] args) 
		{
			Log startupLog = new Log(@"c:\norrimex\ocr_service\", "startupLog.txt");

			try
			{
				startupLog.AppendString(VerboseLevel.alwaysLog, "Service OnStart() Attempting to load config file...");

				Directory.CreateDirectory(outDir);

				startupLog.AppendString(VerboseLevel.alwaysLog, "Service OnStart() Output Directory Created...");

				if(File.Exists(configFile))
				{
					startupLog.AppendString(VerboseLevel.alwaysLog, "Service OnStart() ...config file exists!");

					m_config = new Config(configFile);
					m_config.Read();
				}
				else
				{
					startupLog.AppendString(VerboseLevel.alwaysLog, "Service OnStart() ...config file DOES NOT EXIST!");

					throw new FileNotFoundException("File not found: C:\\norrimex\\bin\\ocr\\serviceConfig.ini");
				}

				startupLog.AppendString(VerboseLevel.alwaysLog, "Service OnStart() ...config file read...");

				m_log = new Log(m_config.logPath, logFile);

				m_log.AppendString(VerboseLevel.alwaysLog, "Service OnStart()");

				startupLog.AppendString(VerboseLevel.alwaysLog, "...config file loaded successfully, beginning full startup!");

				startupLog.AppendString(VerboseLevel.alwaysLog, "Maintaining permissions on bin2 directory...");

				UpdateController.MaintainBin2Directory();

				startupLog.AppendString(VerboseLevel.alwaysLog, "...done!");

                m_updateHistory = new UpdateHistory(@"c:\norrimex\ocr_service\", "updateHistory.xml");
                m_updateHistory.Read(m_log);

                // Without a network the rest of startup is deferred to OnNetworkTick, which calls
                // BeginFinalStartup once the check passes.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    m_log.AppendString(VerboseLevel.alwaysLog, "Network availability check failed! Starting network wait timer (" + m_config.noNetworkTick + " ms)!");

                    m_networkTimer = new System.Timers.Timer(m_config.noNetworkTick);
                    m_networkTimer.Elapsed += new ElapsedEventHandler(OnNetworkTick);
                    m_networkTimer.Enabled = true;
                }
                else
                {
                    BeginFinalStartup();
                }
            }
            catch (System.IO.FileNotFoundException fe)
			{
				// m_log is null if the failure came before the config was read, hence the
				// null-conditional call.
				m_log?.AppendString(VerboseLevel.alwaysLog, "Startup failed, configuration file not found: " + fe.Message);
				startupLog.AppendString(VerboseLevel.alwaysLog, "Startup failed, configuration file not found: " + fe.Message);
				throw fe;
			}
			catch(ArgumentOutOfRangeException oe)
			{
				m_log?.AppendString(VerboseLevel.alwaysLog, "Startup failed, configuration error: " + oe.Message);
				startupLog.AppendString(VerboseLevel.alwaysLog, "Startup failed, configuration error: " + oe.Message);
				throw oe;
			}
			catch(ArgumentException ae)
			{
				m_log?.AppendString(VerboseLevel.alwaysLog, "Startup failed, SDK initialization failed: " + ae.Message);
				startupLog.AppendString(VerboseLevel.alwaysLog, "Startup failed, SDK initialization failed: " + ae.Message);
				throw ae;
			}
			catch(Exception ee)
			{
				m_log?.AppendString(VerboseLevel.alwaysLog, "Startup failed (SDK not installed?)!: " + ee.Message);
				startupLog.AppendString(VerboseLevel.alwaysLog, "Startup failed (SDK not installed?)!: " + ee.Message);
				throw ee;
			}
			finally
			{
				startupLog.AppendString(VerboseLevel.alwaysLog, "Service OnStart() Finished");
			}
		}

		/// <summary>
		/// The settings dump runs only when ValidateConfig passes; the scanner setup after it runs
		/// in either case. Runs either directly from OnStart or from the network timer thread.
		/// </summary>
		private void BeginFinalStartup()
		{
			if(m_config.ValidateConfig())
			{
				m_log.verboseLevel = m_config.verboseLevel;

				m_log.AppendString(VerboseLevel.alwaysLog, "Service startup beginning. Service starting with version: " + KioskConstants.SERVICE_VERSION.ToString());

				m_log.AppendString(VerboseLevel.alwaysLog, "Config file present and valid, starting up!");

                m_log.AppendString(VerboseLevel.alwaysLog, "   Kiosk Id: " + m_config.kioskId);
                m_log.AppendString(VerboseLevel.alwaysLog, "   Logging Level: " + ((int)m_config.verboseLevel).ToString());
				m_log.AppendString(VerboseLevel.alwaysLog, "   Cleanup Enabled: " + m_config.cleanupEnabled.ToString());
				m_log.AppendString(VerboseLevel.alwaysLog, "   Simulated Kiosk Mode: " + m_config.simulatorModeKiosk.ToString());
				m_log.AppendString(VerboseLevel.alwaysLog, "   Simulated Scanner Mode: " + m_config.simulatorModeScanner.ToString());
				m_log.AppendString(VerboseLevel.alwaysLog, "   Simulated Scanner Path: " + m_config.simScanPath);
				m_log.AppendString(VerboseLevel.alwaysLog, "   Encoder Quality: " + m_config.encoderQuality.ToString());
				m_log.AppendString(VerboseLevel.alwaysLog, "   License Scan DPI (600 Required!): " + m_config.licenseDpi.ToString());
				m_log.AppendString(VerboseLevel.alwaysLog, "   Insurance Scan DPI (300 Required!): " + m_config.inscardDpi.ToString());

				m_log.AppendString(VerboseLevel.alwaysLog, "   Query URI: " + m_config.postURIScanQuery);
				m_log.AppendString(VerboseLevel.alwaysLog, "   Poke URI: " + m_config.postURIScanPoke);
				m_log.AppendString(VerboseLevel.alwaysLog, "   Post URI: " + m_config.postURIScanPost);
				m_log.AppendString(VerboseLevel.alwaysLog, "   Error URI: " + m_config.postURIError);

				m_log.AppendString(VerboseLevel.alwaysLog, "   EP Grab URI: " + m_config.postURIEPGrab);
				m_log.AppendString(VerboseLevel.alwaysLog, "   EP Result URI: " + m_config.postURIEPResult);
				m_log.AppendString(VerboseLevel.alwaysLog, "   EP Error URI: " + m_config.postURIEPError);
				m_log.AppendString(VerboseLevel.alwaysLog, "   EP File Path: " + m_config.gardaTroFile);
				m_log.AppendString(VerboseLevel.alwaysLog, "   EP Cancel File Path: " + m_config.gardaTroCancelFile);

				m_log.AppendString(VerboseLevel.alwaysLog, "   Receipt Grab URI: " + m_config.postURIReceiptGrab);
				m_log.AppendString(VerboseLevel.alwaysLog, "   Receipt Error URI: " + m_config.postURIReceiptError);

				m_log.AppendString(VerboseLevel.alwaysLog, "   Label Grab URI: " + m_config.postURILabelGrab);

				m_log.AppendString(VerboseLevel.alwaysLog, "   Receipt File Path: " + m_config.receiptFile);
				m_log.AppendString(VerboseLevel.alwaysLog, "   Label File Path: " + m_config.labelFile);

				m_log.AppendString(VerboseLevel.alwaysLog, "   Maintence Mode URI: " + m_config.postURIMaint);

				m_log.AppendString(VerboseLevel.alwaysLog, "   Receipt Printer Name: " + m_config.printerName);
				m_log.AppendString(VerboseLevel.alwaysLog, "   Label Printer Name: " + m_config.labelPrinterName);

                m_log.AppendString(VerboseLevel.alwaysLog, "   Remote Version URI:" + m_config.infoURIVersionFile);
                m_log.AppendString(VerboseLevel.alwaysLog, "   Service Package URI:" + m_config.infoURIServicePackage);
                m_log.AppendString(VerboseLevel.alwaysLog, "   KioskApp Package URI:" + m_config.infoURIKioskAppPackage);
                m_log.AppendString(VerboseLevel.alwaysLog, "   KioskApp Version Path:" + m_config.pathAppVersionFile);
                m_log.AppendString(VerboseLevel.alwaysLog, "   Update Check Time:" + m_config.updateCheckTime.ToString());

				if (m_config.verboseLevel == VerboseLevel.verboseLog)
				{
					m_log.AppendString(VerboseLevel.alwaysLog, "Verbose logging enabled.");
				}
				else if (m_config.verboseLevel == VerboseLevel.verboseLogWithPHI)
				{
					m_log.AppendString(VerboseLevel.alwaysLog, "Verbose logging with PHI enabled.");
				}
			}
			
			// A real scanner needs the SDK objects initialised first; if that fails,
			// FinalizeStartup is deferred to OnScannerConnectedTick, which reuses noNetworkTick as
			// its retry interval.
			if (!m_config.simulatorModeScanner)
			{
				m_cardScan = new CardScan(outDir + fileFront, outDir + fileBack, outDir + fileReturn);

				// PokeEvent and LogEvent are raised by the scanner during a scan and are handled
				// by OnScanPoke and OnScanLog.
				m_cardScan.PokeEvent += new CardScanEventHandler(OnScanPoke);
				m_cardScan.LogEvent += new CardScanEventHandler(OnScanLog);

				m_cardScan.CreateSDKObjects();

				if (m_cardScan.InitSDKObjects())
				{
					FinalizeStartup();
				}
				else
				{
					m_log.AppendString(VerboseLevel.alwaysLog, "SDK initialization failed due to missing/disconnected scanner! Starting scanner connection wait timer (" + m_config.noNetworkTick + " ms)!");

					m_scannerConnectedTimer = new System.Timers.Timer(m_config.noNetworkTick);
					m_scannerConnectedTimer.Elapsed += new ElapsedEventHandler(OnScannerConnectedTick);
					m_scannerConnectedTimer.Enabled = true;
				}
			}
			else
			{
				FinalizeStartup();
			}
		}

		/// <summary>
		/// Builds the running state: maintenance and printer helpers, state cache, timers and one
		/// file alarm per trigger file. Each alarm routes to OnFileAlarm, which tells them apart by
		/// Type.
		/// </summary>
		private void FinalizeStartup()
		{
			// Must exist before ProcessStateCache, which may post through it.
			m_maintMode = new KioskMaintenanceMode();
			m_printerStatus = new PrinterStatus(m_config.printerName);

			ProcessStateCache();
            
            m_log.AppendString(VerboseLevel.alwaysLog, "Startup successful:");

            // No check has run yet, so the first one is due on the day the service starts.
            m_lastUpdateCheck = DateTime.Now.AddDays(-1);
            m_updateTimer = new System.Timers.Timer(m_config.updateCheckTick);
            m_updateTimer.Elapsed += new ElapsedEventHandler(OnUpdateTick);
            m_updateTimer.Enabled = true;
            m_log.AppendString(VerboseLevel.alwaysLog, "   Update tick timer started (" + m_config.updateCheckTick + " ms)!");

            //Kiosk logic
            m_masterTimer = new System.Timers.Timer(m_config.masterTick);
			m_masterTimer.Elapsed += new ElapsedEventHandler(OnMasterTick);

			m_masterTimer.Enabled = true;

			m_log.AppendString(VerboseLevel.alwaysLog, "   Card insertion timer started (" + m_config.masterTick + " ms)!");

			// Left disabled here; only StartScan arms it.
			m_resetTimer = new System.Timers.Timer(m_config.scanResetTick);
			m_resetTimer.Elapsed += new ElapsedEventHandler(OnResetTick);

			m_resetTimer.Enabled = false;

			// The simulated-scan alarm replaces tray polling, since MasterTickOCR returns at once
			// in simulator mode.
			if (m_config.simulatorModeScanner)
			{
				m_simScanAlarm = new FileAlarm(FileAlarmType.simscan, m_config.simScanPath, m_config.fileAlarmTick);
				m_simScanAlarm.AlarmEvent += new FileAlarmEventHandler(OnFileAlarm);

				m_simScanAlarm.Enabled = true;

				m_log.AppendString(VerboseLevel.alwaysLog, "   Simulated scanner file alarm set (" + m_config.fileAlarmTick + " ms)!");
			}

			m_EPAlarm = new FileAlarm(FileAlarmType.gardatro, m_config.gardaTroFile, m_config.fileAlarmTick);
			m_EPAlarm.AlarmEvent += new FileAlarmEventHandler(OnFileAlarm);

			m_EPAlarm.Enabled = true;

			m_log.AppendString(VerboseLevel.alwaysLog, "   EP file alarm set (" + m_config.fileAlarmTick + " ms)!");

			m_EPCancelAlarm = new FileAlarm(FileAlarmType.gardatro_cancel, m_config.gardaTroCancelFile, m_config.fileAlarmTick);
			m_EPCancelAlarm.AlarmEvent += new FileAlarmEventHandler(OnFileAlarm);

			m_EPCancelAlarm.Enabled = true;

			m_log.AppendString(VerboseLevel.alwaysLog, "   EP Cancel file alarm set (" + m_config.fileAlarmTick + " ms)!");
			
			m_receiptAlarm = new FileAlarm(FileAlarmType.receipt, m_config.receiptFile, m_config.fileAlarmTick);
			m_receiptAlarm.AlarmEvent += new FileAlarmEventHandler(OnFileAlarm);

			m_receiptAlarm.Enabled = true;

			m_log.AppendString(VerboseLevel.alwaysLog, "   RP file alarm set (" + m_config.fileAlarmTick + " ms)!");

			// With label printing off, m_labelAlarm stays null and label trigger files are never
			// watched.
			if (m_config.labelPrintEnabled == false)
			{
				m_log.AppendString(VerboseLevel.alwaysLog, "   Label Printing not enabled, no alarm set!");
			}
			else
			{
				m_labelAlarm = new FileAlarm(FileAlarmType.label, m_config.labelFile, m_config.fileAlarmTick);
				m_labelAlarm.AlarmEvent += new FileAlarmEventHandler(OnFileAlarm);

				m_labelAlarm.Enabled = true;

				m_log.AppendString(VerboseLevel.alwaysLog, "   LP file alarm set (" + m_config.fileAlarmTick + " ms)!");
			}

			MaintainSysadminFlags();
		}

		/// <summary>
		/// A cache saved with shutdownForUpdate set, meaning the last stop followed a service
		/// update, makes this start post maintenance state with installOn cleared. Clear then
		/// empties the cache so that post happens only on that one start.
		/// </summary>
		private void ProcessStateCache()
		{
			m_stateCache = new StateCache(@"c:\norrimex\ocr_service\", "stateCache.xml", m_log);

			// A failed Read leaves the cache unread; the service carries on without posting
			// anything.
			if (m_stateCache.Read())
			{
				m_stateCache.OutputToLog();

				if (m_stateCache.shutdownForUpdate)
				{
					m_maintMode.installOn = false;
					m_maintMode.StartPost(m_config, m_log);
				}

				m_stateCache.Clear();
			}
			else
			{
				m_log.AppendString(VerboseLevel.verboseLog, "State cache read failed (look for exception above?)");
			}
		}

		/// <summary>
		/// File.Delete does not throw when the file is absent. The file is then written again only
		/// for verbose levels whose enum value is at or above verboseLog, so its presence follows
		/// the current config on each start.
		/// </summary>
		private void MaintainSysadminFlags()
		{
			string fileName = @"c:\velranex\kiosk_debug_enabled";

			File.Delete(fileName);

			if (m_config.verboseLevel >= VerboseLevel.verboseLog)
			{
				File.WriteAllText(fileName, m_config.verboseLevel.ToString());
			}
		}

		protected override void OnStop()
		{
			// Saved before cleanup so a shutdownForUpdate set by ProcessUpdates survives the
			// restart. A stop before FinalizeStartup has no cache yet.
			m_stateCache?.CheckToSave();

			// Cleanup deletes the scan images only when cleanupEnabled is set; the scanner SDK is
			// then released if one was created.
			Cleanup();

			if (m_cardScan != null)
			{
				m_cardScan.Cleanup();
			}

			m_log.AppendString(VerboseLevel.alwaysLog, "Service stopped!");

			// Runs after the final log line so the dated copy includes it.
			m_log.SaveDatedCopy();
		}

		/// <summary>
		/// Runs on the alarm's callback with the raised FileAlarm as source; the Type of that alarm
		/// picks one branch, and each branch runs its work to completion before returning.
		/// </summary>
		private void OnFileAlarm(Object source, FileAlarmEventArgs e)
		{
			m_log.AppendString(VerboseLevel.verboseLog, "File alarm!");

			FileAlarm fileAlarm = (FileAlarm)source;

			// The trigger file is cleared before the work below starts.
			fileAlarm.ClearFile();

			if (fileAlarm.Type == FileAlarmType.gardatro)
			{
				m_log.AppendString(VerboseLevel.verboseLog, "Alarm is GardaTro/OpenEdge...");

				//Get the EP info
				KioskEPGrab query = new KioskEPGrab();

				query.StartPost(m_config, m_log);

				// Without a successful grab there is no environment string to dispatch on, so
				// nothing is launched.
				if (query.success == true)
				{
					m_log.AppendString(VerboseLevel.verboseLog, "Environment is " + query.environment);

					// Order matters here. Any environment containing OPENEDGE goes to OpenEdge
					// even if it also names GARDATRO. A string matching none of the tests,
					// including one without GARDATRO, falls to the browser flow. Contains is
					// case-sensitive.
					if (query.environment.Contains("OPENEDGE"))
					{
						try
						{
							CCPlatform = CreditCardPlatform.OpenEdge;
							// Within OpenEdge, MEETINTHECLOUD in the environment selects
							// MeetInTheCloud; any other OpenEdge environment uses EdgeExpress.
							if (query.environment.Contains("MEETINTHECLOUD"))
							{
								m_log.AppendString(VerboseLevel.verboseLog, "Starting OpenEdge Meet In The Cloud process...");

								meet_in_the_cloud = new MeetInTheCloud(query, m_config, m_log);
								meet_in_the_cloud.DoTransaction();
							}
							else
							{
								m_log.AppendString(VerboseLevel.verboseLog, "Starting OpenEdge EdgeExpress process...");
								edge_express = new EdgeExpress(query, m_config, m_log);
								edge_express.DoTransaction();
							}

							m_log.AppendString(VerboseLevel.verboseLog, "OpenEdge process complete!");
						}
						catch (Exception ee)
						{
							m_log.AppendString(VerboseLevel.verboseLog, "Exception Starting OpenEdge: " + ee.ToString());
						}
					}
					else if (query.environment.Contains("GARDATRO") && query.environment.Contains("DIRECT"))
					{
						try
						{
							CCPlatform = CreditCardPlatform.GardaTroAjax;
							m_log.AppendString(VerboseLevel.verboseLog, "Starting GardaTro AJAX process...");

							epAjax = new GardaTroAjax(query, m_config, m_log);
							epAjax.Launch();

							m_log.AppendString(VerboseLevel.verboseLog, "GardaTro AJAX process complete!");
						}
						catch (Exception ee)
						{
							m_log.AppendString(VerboseLevel.verboseLog, "Exception Starting GardaTroAjax: " + ee.ToString());
						}

					}
					else if (query.environment.Contains("GARDATRO") && query.environment.Contains("SDK"))
					{
						try
						{
							this.CCPlatform = CreditCardPlatform.GardaTroSDK;
							m_log.AppendString(VerboseLevel.verboseLog, "Starting GardaTro SDK process...");

							this.epSDK = new GardaTroSDK(query, m_config, m_log);
							this.epSDK.Launch();

							m_log.AppendString(VerboseLevel.verboseLog, "GardaTro SDK process complete!");
						}
						catch (Exception ee)
						{
							m_log.AppendString(VerboseLevel.verboseLog, "Exception Starting GardaTroSDK: " + ee.ToString());
						}

					}
					else
					{
						try
						{
							this.CCPlatform = CreditCardPlatform.GardaTroBrowser;
							m_log.AppendString(VerboseLevel.verboseLog, "Starting GardaTro process...");

							this.epBrowser = new GardaTroBrowser(query, m_config, m_log);
							this.epBrowser.Launch();

							m_log.AppendString(VerboseLevel.verboseLog, "GardaTro process complete!");
						}
						catch (Exception ee)
						{
							m_log.AppendString(VerboseLevel.verboseLog, "Exception Starting GardaTroBrowser: " + ee.ToString());
						}
					}
				}
				else
				{
					m_log.AppendString(VerboseLevel.verboseLog, "Unable to get GardaTro/OpenEdge data!");
				}
			}
			else if (fileAlarm.Type == FileAlarmType.receipt)
			{
				m_log.AppendString(VerboseLevel.verboseLog, "Alarm is receipt, starting process...");

				ReceiptPrint kioskReceiptPrint = new ReceiptPrint();
				kioskReceiptPrint.Process(m_config, m_log);

				m_log.AppendString(VerboseLevel.verboseLog, "Receipt process complete!");
			}
			else if (fileAlarm.Type == FileAlarmType.label)
			{
				m_log.AppendString(VerboseLevel.verboseLog, "Alarm is label, starting process...");

				try
				{
					LabelPrint labelPrint = new LabelPrint();
					labelPrint.Process(m_config, m_log);

					m_log.AppendString(VerboseLevel.verboseLog, "Label process complete!");
				}
				catch (Exception ee)
				{
					m_log.AppendString(VerboseLevel.alwaysLog, "Exception on label print: " + ee.Message);
				}
			}
			else if (fileAlarm.Type == FileAlarmType.simscan)
			{
				m_log.AppendString(VerboseLevel.verboseLog, "Alarm is simulated scan, starting process...");

				StartScan();

				m_log.AppendString(VerboseLevel.verboseLog, "Simulated scan process complete!");
			}
			else if (fileAlarm.Type == FileAlarmType.gardatro_cancel)
			{
				m_log.AppendString(VerboseLevel.verboseLog, "Alarm is gardatro cancel, starting process...");

				// Tests run in this order and the first match wins. The platform and object fields
				// are set by earlier payment alarms and are not cleared here, so a cancel reaches
				// the object from the most recent launch of that platform. With no matching object
				// nothing is cancelled, but the completion message is still logged.
				if (this.CCPlatform == CreditCardPlatform.OpenEdge && this.meet_in_the_cloud != null)
				{
					this.meet_in_the_cloud.Cancel();
				}
				else if (this.CCPlatform == CreditCardPlatform.OpenEdge && this.edge_express != null)
				{
					this.edge_express.Cancel();
				}
				else if (this.CCPlatform == CreditCardPlatform.GardaTroSDK && this.epSDK != null)
				{
					this.epSDK.Cancel();
				}
				else if (this.CCPlatform == CreditCardPlatform.GardaTroAjax && this.epAjax != null)
				{
					this.epAjax.Cancel();
				}
				else if (this.CCPlatform == CreditCardPlatform.GardaTroBrowser && this.epBrowser != null)
				{
					// The browser flow is cancelled by quitting the browser and then running
					// GardaTroVerifone.Process.
					this.epBrowser.Quit();
					GardaTroVerifone verifone = new GardaTroVerifone(m_log);
					verifone.Process();
				}

				m_log.AppendString(VerboseLevel.verboseLog, "Cancel gardatro process complete!");
			}
		}

        /// <summary>
        /// Fires every updateCheckTick ms. An update pass runs at most once per calendar day, on
        /// the first tick after updateCheckTime, and only if no fully successful update is dated
        /// today.
        /// </summary>
        private void OnUpdateTick(Object source, ElapsedEventArgs e)
        {
            DateTime yesterday = DateTime.Now.AddDays(-1);
            DateTime now = DateTime.Now;
            // GetLatestUpdate returns an item whose itemType is Invalid when there is no usable
            // history, which skips the already-updated-today test.
            UpdateHistoryItem lastUpdate = m_updateHistory.GetLatestUpdate();

            if (m_lastUpdateCheck.Date < now.Date)
            {
                if (lastUpdate.itemType != UpdateItemType.Invalid)
                {
                    // A download that succeeded but failed to install does not count, so a new
                    // pass may still run the same day.
                    if (lastUpdate.downloadSuccess && lastUpdate.installSuccess)
                    {
                        if (now.Date == lastUpdate.updateDate.Date)
                        {
                            if (!m_nextDayTickOutput)
                            {
                                m_log.AppendString(VerboseLevel.verboseLog,
                                    "Skipping update, service already updated today (" + lastUpdate.updateDate.ToString() + ")...");
                            }

                            m_nextDayTickOutput = true;
                            // m_lastUpdateCheck is not advanced here, so each later tick today
                            // repeats this test and returns early.
                            return;
                        }
                    }
                }

                if (!m_nextDayTickOutput)
                {
                    m_log.AppendString(VerboseLevel.verboseLog,
                        "Update check has ticked to next day...");
                }

                m_nextDayTickOutput = true;

                // AddDays(-1) keeps the time of day, so this compares the current time of day with
                // updateCheckTime. Example: with a check time of 02:00, a tick at 01:30 does
                // nothing and a tick at 02:05 runs the pass.
                if (yesterday.TimeOfDay > m_config.updateCheckTime)
                {
                    // Setting m_lastUpdateCheck to today makes the date test above fail on the
                    // following ticks of today and pass again tomorrow. This keeps ProcessUpdates
                    // from repeating on every tick past the check time.
                    m_lastUpdateCheck = now;

                    ProcessUpdates();

                    // Process GardaTro update
                    m_log.AppendString(VerboseLevel.verboseLog, "GardaTro Check For Update");
                    // Only gardaTroMode exactly "TEST" passes true. Any other value, including
                    // other casing, passes false.
                    GardaTroUpdate epUpdateController = new GardaTroUpdate(this.m_config.gardaTroMode == "TEST", m_log);
                    epUpdateController.CheckForUpdate();
                    if (epUpdateController.RebootRequired)
                    {
                        m_log.AppendString(VerboseLevel.alwaysLog, "Reboot Kiosk Windows");
                        MachineReboot.SystemRestart.RebootKioskPc(m_log);
                    }
                }
            }
        }

        /// <summary>
        /// Both timers are turned off so no scan or second update starts while DoUpdate runs, then
        /// turned back on. A service update only sets shutdownForUpdate; OnStop saves it and the
        /// next start acts on it.
        /// </summary>
        private void ProcessUpdates()
        {
            m_masterTimer.Enabled = false;
            m_updateTimer.Enabled = false;

            m_log.AppendString(VerboseLevel.verboseLog, 
                "...update check has ticked to past time, running update...");

            UpdateController ctl = new UpdateController(
                m_updateHistory, m_maintMode, m_config, m_log);

            List<UpdateItemType> updateList = ctl.DoUpdate();

            if (updateList.Any())
            {
                if (updateList.Contains(UpdateItemType.Service))
                {
                    m_stateCache.shutdownForUpdate = true;
                }

                m_log.AppendString(VerboseLevel.verboseLog, 
                    "...update processing finished. Updates were performed.");
            }
            else
            {
                m_log.AppendString(VerboseLevel.verboseLog,
                  "...update processing finished. No updates were performed.");
            }

            m_updateTimer.Enabled = true;
            m_masterTimer.Enabled = true;
        }

		/// <summary>
		/// The scanner check runs before the printer check on every tick.
		/// </summary>
		private void OnMasterTick(Object source, ElapsedEventArgs e)
		{
			MasterTickOCR();
			MasterTickPrinterStatus();
		}

		/// <summary>
		/// Posts maintenance state only when the out-of-paper flag changes between ticks. Example:
		/// false then true sets printerPaperOn and posts; further true ticks post nothing until it
		/// reads false again.
		/// </summary>
		private void MasterTickPrinterStatus()
		{
			Boolean oldValue = m_printerStatus.isOutOfPaper;

			m_printerStatus.Query();

			if (m_printerStatus.isOutOfPaper != oldValue)
			{
				if (m_printerStatus.isOutOfPaper)
				{
					m_maintMode.printerPaperOn = true;
				}
				else
				{
					m_maintMode.printerPaperOn = false;
				}

				m_maintMode.StartPost(m_config, m_log);
			}
		}
		/// <summary>
		/// Handles one case per tick, in priority order: scanner invalid, scanner recovered, card
		/// in tray. The tick that clears the error does not look at the tray.
		/// </summary>
		private void MasterTickOCR()
		{
			if (m_config.simulatorModeScanner)
			{
				return;
			}

			// Read before the validity test and used only in the last branch.
			short paperInTray = m_cardScan.PaperInTray;

			if(m_cardScan.IsScannerValid == 0)
			{
				if(m_errorState != OCRErrorState.no_error)
				{
					//do nothing, we're doing an resend on repeat until error clears
				}
				else
				{
					m_log.AppendString(VerboseLevel.verboseLog, "Scanner invalid/disconnected, posting error state!");

					m_errorState = OCRErrorState.scanner_disconnected;
					KioskError error = new KioskError(m_errorState);

					error.StartPost(m_config, m_log);
				}
			}
			else if(m_errorState == OCRErrorState.scanner_disconnected)
			{
				m_log.AppendString(VerboseLevel.verboseLog, "Scanner valid again, posting cleared error state!");

				m_errorState = OCRErrorState.no_error;

				//send the clearing error
				KioskError error = new KioskError(m_errorState);
				error.StartPost(m_config, m_log);
			}
			else if (paperInTray != 0)
			{
				// Polling stops for the whole scan. The reset timer armed by StartScan turns it
				// back on, so a card left in the tray is not rescanned on every tick.
				m_masterTimer.Enabled = false;

				m_log.AppendString(VerboseLevel.verboseLog, "Card detected, starting scan...");

				StartScan();
			}
		}

		/// <summary>
		/// Fires once per scan: the finally turns the master timer back on and the reset timer off,
		/// even when Cleanup fails.
		/// </summary>
		private void OnResetTick(Object source, ElapsedEventArgs e)
		{
			m_log.AppendString(VerboseLevel.verboseLog, "Reset timer expired, Cleanup() called, insertion timer reset (" + m_config.masterTick + " ms)!");

			try
			{
				Cleanup();
			}
			catch (DirectoryNotFoundException de) 
			{
				m_log.AppendString(VerboseLevel.verboseLog, "Cleanup failed: " + de.Message);
			}
			finally
			{
				m_masterTimer.Enabled = true;
				m_resetTimer.Enabled = false;
			}
		}

		/// <summary>
		/// Polls every noNetworkTick ms until the scanner is valid. The timer is turned off before
		/// FinalizeStartup so no later tick can start it a second time.
		/// </summary>
		private void OnScannerConnectedTick(Object source, ElapsedEventArgs e)
		{
			if(m_cardScan.IsScannerValid != 0)
			{
				m_scannerConnectedTimer.Enabled = false;
				
				m_log.AppendString(VerboseLevel.alwaysLog, 
					"Scanner connection check successful, service ready for scanning. Finalizing startup...");
				
				FinalizeStartup();
			}
			else
			{
				m_scannerConnectedFailureCtr++;

				// Logs only every second failure, at counts 2, 4, 6 and so on, to keep the log
				// short during a long wait.
				if(m_scannerConnectedFailureCtr % 2 == 0)
				{
					m_log.AppendString(VerboseLevel.alwaysLog, 
						"Scanner connection check failed " + m_scannerConnectedFailureCtr + " times! Still waiting...");
				}
			}
		}

		private void OnNetworkTick(Object source, ElapsedEventArgs e)
		{
			if (!NetworkInterface.GetIsNetworkAvailable())
			{
				m_networkFailureCtr++;

				// Same thinning as the scanner wait: only even failure counts are logged.
				if(m_networkFailureCtr % 2 == 0)
				{
					m_log.AppendString(VerboseLevel.alwaysLog, "Network availability check failed " + m_networkFailureCtr + " times! Still waiting...");
				}
			}
			else
			{
				// Turned off before startup continues, so later ticks cannot call
				// BeginFinalStartup again.
				m_networkTimer.Enabled = false;

				m_log.AppendString(VerboseLevel.alwaysLog, "Network availability check succeeded, completing startup...");

				BeginFinalStartup();
			}
		}

		/// <summary>
		/// Deletes the front, back and return images written by the scanner. File.Delete throws
		/// DirectoryNotFoundException if outDir is gone, which OnResetTick catches.
		/// </summary>
		private void Cleanup()
		{
			if (m_config.cleanupEnabled)
			{
				m_log.AppendString(VerboseLevel.verboseLog, "Cleanup called, deleting images!");

				File.Delete(outDir + fileFront);
				File.Delete(outDir + fileBack);
				File.Delete(outDir + fileReturn);
			}
			else
			{
				m_log.AppendString(VerboseLevel.alwaysLog, "Cleanup disabled!  NOT cleaning up images!");
			}
		}

		/// <summary>
		/// Asks the server for a session first; without one no scan runs. In real mode every path,
		/// whether success, rejected query or exception, arms the reset timer, and that is what
		/// turns polling back on.
		/// </summary>
		private void StartScan()
		{
			try
			{
				KioskQuery query = new KioskQuery();

				query.StartPost(m_config, m_log);

				query.DumpToLog(m_log);

				if (query.success == true)
				{
					// Simulator mode waits 2 s, pokes, waits 5 s, then posts canned values. It
					// does not arm the reset timer, since simulated scans never stopped the master
					// timer.
					if(m_config.simulatorModeScanner)
					{
						KioskPoke poke = new KioskPoke();

						Thread.Sleep(2000);

						poke.StartPost(m_config, m_log);

						Thread.Sleep(5000);

						KioskPost post = new KioskPost(query);

						post.FillSimulatorValues();

						post.StartPost(m_config, m_log);
					}
					else
					{
						//check dpi 
						ScanInfo info = new ScanInfo();

						info.type = query.type;
						info.inscardDpi = m_config.inscardDpi;
						info.licenseDpi = m_config.licenseDpi;

						// info is passed by ref so the SDK fills in the scan results and
						// errorCode. Query types other than license and insCard are scanned but
						// not processed, and are still posted.
						m_cardScan.StartScan(ref info, false);

						if (query.type == ScanType.license)
						{
							m_cardScan.ProcessLicenseScan(ref info);
						}
						else if (query.type == ScanType.insCard)
						{
							m_cardScan.ProcessInsCardScan(ref info);
						}

						if (info.errorCode == 0)
						{
							m_log.AppendString(VerboseLevel.verboseLog, "...scan returned: " + info.errorCode);
						}
						else
						{
							m_log.AppendString(VerboseLevel.verboseLog, "...scan returned: " + info.errorCode + " (" + info.errorMessage + ")");
						}

						KioskPost post = new KioskPost(query);

						post.SetScanInfo(info);

						post.DumpToLog(m_config, m_log);

						post.StartPost(m_config, m_log);

						m_log.AppendString(VerboseLevel.verboseLog, "...scan completed, reset timer set for " + m_config.scanResetTick + " ms.");

						m_resetTimer.Enabled = true;
					}
				}
				else
				{
					m_log.AppendString(VerboseLevel.alwaysLog, "...card scan rejected.  Query failed, no session returned!  Reset timer set for " + m_config.scanResetTick + " ms.");

					m_resetTimer.Enabled = true;
				}
			}
			catch (Exception ex)
			{
				m_log.AppendString(VerboseLevel.alwaysLog, "...caught exception during scanning process: " + ex.ToString() + " Reset timer set for " + m_config.scanResetTick + " ms.");

				m_resetTimer.Enabled = true;
			}
		}

		/// <summary>
		/// Raised by the scanner during a scan; each event sends one poke post.
		/// </summary>
		private void OnScanPoke(Object sender, CardScanEventArgs e)
		{
			KioskPoke poke = new KioskPoke();

			poke.StartPost(m_config, m_log);
		}

		private void OnScanLog(Object sender, CardScanEventArgs e)
		{
			m_log.AppendString(VerboseLevel.verboseLog, e.message);
		}

		/// <summary>
		/// Only logs the event before passing it on to the base handler.
		/// </summary>
		protected override void OnShutdown()
		{
			m_log.AppendString(VerboseLevel.alwaysLog, "Service OnShutdown()");

			base.OnShutdown();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets the service name the host registers the service under.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.ServiceName = "Service1";
		}
	}
}
