/*
 * Hands a payment captured by the grab object to a separately launched swipe application, then
 * turns that application's reply into a success or failure post. Launch checks that the grab
 * succeeded and sets a per-executable registry value. It then writes an XML settings file, starts
 * the executable and sends it the encrypted payment fields over a pipe. Once the app signals
 * ready, Launch calls Result. Result reads the encrypted reply from the same pipe, decrypts and
 * parses it, rebuilds the message and id parameters and picks the post from the transaction
 * result. The pipe is the one piece of state shared across calls: Launch creates it, and Result
 * and Quit use it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using GardaTroService;
using Newtonsoft.Json;
using System.Xml;
using Microsoft.Win32;
using ProcessCreation;

namespace KioskCardService
{
	class GardaTroBrowser
	{
		/// <summary>
		/// The settings file is written straight into this directory, while the executable is run
		/// from one of the subdirectories below, chosen by mode.
		/// </summary>
		public const string GARDATRO_MAIN_DIRECTORY        = @"C:\norrimex\GardaTro";
		public const string GARDATRO_LOCAL_DIRECTORY       = @"C:\norrimex\GardaTro\GardaTroSwipe";
		public const string GARDATRO_LOCAL_DIRECTORY_LIVE  = @"C:\norrimex\GardaTro\GardaTroSwipeLive";
		public const string GARDATRO_LOCAL_DIRECTORY_TEST  = @"C:\\norrimex\GardaTro\GardaTroSwipeTest";
		public const string GARDATRO_WEB_APPLICATION       = @"GardaTroSwipe.exe";
		public const string GARDATRO_PROCESS_NAME          = @"GardaTroSwipe";
		public const string GARDATRO_CONFIG_FILE           = @"GardaTroConfig.ini";

		/// <summary>
		/// Element names for the settings file; Launch appends the children in the order root,
		/// version, live or test mode, browser mode, data in, data out.
		/// </summary>
		public const string XML_GARDATRO_CONFIG            = @"GardaTroConfig";
		public const string XML_NORRIMEX_VERSION             = @"NorrimexVersion";
		public const string XML_LIVE_OR_TEST_MODE          = @"LiveOrTestMode";
		public const string XML_BROWSER_MODE               = @"BrowserMode";
		public const string XML_DATA_IN_MODE               = @"DataInMode";
		public const string XML_DATA_OUT_MODE              = @"DataOutMode";
		public const string XML_MIDDLEWARE_MODE            = @"MiddlewareMode";

		private Config             config;
		private Log                log;

		private KioskEPGrab        grab;

		/// <summary>
		/// Assigned only in Launch, after the process has been created; Result and Quit both use
		/// it, so they need a Launch that got that far.
		/// </summary>
		private GardaTroPipe        SwipePipe;
		
		public GardaTroBrowser(KioskEPGrab grabIn, Config configIn, Log logIn)
		{
			grab   = grabIn;
			config = configIn;
			log    = logIn;
		}

		public void Launch()
		{
			log.AppendString(VerboseLevel.verboseLog, "GardaTro Grab Start Post");
			// When the grab failed, nothing is launched or posted, and only the start line above
			// is logged.
			if (grab.success)
			{
				try
				{
					log.AppendString(VerboseLevel.verboseLog, "GardaTro Grab Success!");

					// Copies that are already running are only logged; a new one is started
					// regardless.
					Process[] processes = Process.GetProcessesByName( GARDATRO_PROCESS_NAME );

					foreach (Process p in processes)
					{
						log.AppendString(VerboseLevel.verboseLog, "Process Already Running: " + p.ProcessName + " ID: " + p.Id.ToString());
					}

					// process creation method allows service user to create an application under the desktop user

					log.AppendString(VerboseLevel.verboseLog, "GardaTro Set Browser Emulation");
					// Registry errors are logged and swallowed inside SetBrowserEmulation, so the
					// launch goes on even without write access to the key.
					SetBrowserEmulation( log );

					log.AppendString(VerboseLevel.verboseLog, "GardaTro Generate Config File");

					// Generate INI file
					//
					XmlDocument ePayIniData = new XmlDocument();
					XmlNode     root        = ePayIniData.CreateElement(XML_GARDATRO_CONFIG);
								ePayIniData.AppendChild( root );

					// Enterprise, CloudMed, Clinic, Kiosk
					XmlNode norrimexVersion = ePayIniData.CreateElement(XML_NORRIMEX_VERSION);
					norrimexVersion.InnerText = "KIOSK";
					root.AppendChild( norrimexVersion );

					// LIVE, TEST
					XmlNode liveOrTestMode = ePayIniData.CreateElement(XML_LIVE_OR_TEST_MODE);
					// Only the exact, case-sensitive string TEST selects test mode; anything else,
					// including null, writes LIVE. The same test picks the executable directory
					// below.
					liveOrTestMode.InnerText = ( config.gardaTroMode == "TEST" ? "TEST" : "LIVE" );
					root.AppendChild( liveOrTestMode );

					// DIAL, SWIPE, REMOTE, KIOSK
					XmlNode browserMode = ePayIniData.CreateElement(XML_BROWSER_MODE);
					browserMode.InnerText = "KIOSK";
					root.AppendChild( browserMode );
					
					// CTR, ORA
					XmlNode dataInMode = ePayIniData.CreateElement(XML_DATA_IN_MODE);
					dataInMode.InnerText = "CTR";
					root.AppendChild( dataInMode );
						
					// CBC, ORA, EPC
					XmlNode dataOutMode = ePayIniData.CreateElement(XML_DATA_OUT_MODE);
					dataOutMode.InnerText = "CBC";
					root.AppendChild( dataOutMode );

					// Each launch overwrites the previous file, and the file is written before the
					// process is created.
					File.WriteAllText( GARDATRO_MAIN_DIRECTORY + "\\" + GARDATRO_CONFIG_FILE, ePayIniData.OuterXml);

					// Runs after the write because it changes the security of the file that was
					// just created or replaced.
					FileAccessControl( GARDATRO_MAIN_DIRECTORY + "\\" + GARDATRO_CONFIG_FILE );

					log.AppendString(VerboseLevel.verboseLog, "GardaTro Launch Browser App");

					// Launch from the designated local directory
					//
					string sBrowserExecutable      = ( config.gardaTroMode == "TEST" ? GARDATRO_LOCAL_DIRECTORY_TEST : GARDATRO_LOCAL_DIRECTORY_LIVE ) +  @"\" + GARDATRO_WEB_APPLICATION;
					// Fallback location: GARDATRO_LOCAL_DIRECTORY plus the executable name.
					string sBrowserExecutableOld   = @"C:\norrimex\GardaTro\GardaTroSwipe\" + GARDATRO_WEB_APPLICATION;

					// Live mode falls back only when the live executable is missing and the old
					// one exists; test mode never falls back. Example: mode LIVE, no file in
					// GardaTroSwipeLive, file present in GardaTroSwipe, so the old path is
					// launched.
					if ( ( config.gardaTroMode != "TEST" ) && ( !File.Exists( sBrowserExecutable) ) && File.Exists( sBrowserExecutableOld ) )
					{
						sBrowserExecutable = sBrowserExecutableOld;
					}

					ProcessCreation.NativeWin32.PROCESS_INFORMATION process_info;

					// If creation fails, the error post is the only post and no pipe is created.
					if (ProcessCreation.CreateProcess.CreateProcessAsAdminUser( sBrowserExecutable, out process_info ))
					{
						// Closing both handles right away does not end the process; from here on
						// the app is reached only through the pipe.
						ProcessCreation.NativeWin32.CloseHandle( process_info.hThread );
						ProcessCreation.NativeWin32.CloseHandle( process_info.hProcess );

						// Generate data out for GardaTro
						//
						log.AppendString(VerboseLevel.verboseLog, "GardaTro Format Data Out to Pipe");

						GardaTroDataToSwipe dataOut = new GardaTroDataToSwipe( log );

						dataOut.sFirstName     = grab.firstName;
						dataOut.sLastName      = grab.lastName;
						dataOut.sAddress1      = grab.addr1;
						dataOut.sAddress2      = grab.addr2;
						dataOut.sCity          = grab.city;
						dataOut.sAmount        = grab.amount;
						dataOut.sMerchantId    = grab.merchant;
						dataOut.sAccountCode   = grab.account;
						dataOut.sToken         = grab.token;
						dataOut.sRefId         = grab.refId;
						dataOut.sSessionKey    = "";  // Will receive from service (do NOT send) 
						dataOut.sRedirectUrl   = "";  // Will receive from service (do NOT send)

						log.AppendString(VerboseLevel.verboseLog, "First Name  : " + dataOut.sFirstName);
						log.AppendString(VerboseLevel.verboseLog, "Last Name   : " + dataOut.sLastName);
						log.AppendString(VerboseLevel.verboseLog, "Address 1   : " + dataOut.sAddress1);
						log.AppendString(VerboseLevel.verboseLog, "Address 2   : " + dataOut.sAddress2);
						log.AppendString(VerboseLevel.verboseLog, "City        : " + dataOut.sCity);
						log.AppendString(VerboseLevel.verboseLog, "Amount      : " + dataOut.sAmount);
						log.AppendString(VerboseLevel.verboseLog, "Merchant ID : " + dataOut.sMerchantId);
						log.AppendString(VerboseLevel.verboseLog, "Account     : " + dataOut.sAccountCode);
						// Only the token is masked: an empty token logs as empty, and any other
						// value logs as eight asterisks whatever its length.
						log.AppendString(VerboseLevel.verboseLog, "Token       : " + ( string.IsNullOrEmpty( dataOut.sToken ) ? "" : "********" ));
						log.AppendString(VerboseLevel.verboseLog, "REF ID      : " + dataOut.sRefId);
						log.AppendString(VerboseLevel.verboseLog, "Session Key : " + dataOut.sSessionKey);
						log.AppendString(VerboseLevel.verboseLog, "Redirect URL: " + dataOut.sRedirectUrl);

						// Encrypt Data Out for GardaTro
						//
						log.AppendString(VerboseLevel.verboseLog, "GardaTro Encrypt Data Out to Pipe");

						// The XML built from the fields above is encrypted as one byte block;
						// Result later decrypts the reply that comes back on the same pipe.
						byte [] encrypted = Cryptography.AES.EncryptStreamDataOut( dataOut.GenerateXml() );

						// Create Pipe
						//
						log.AppendString(VerboseLevel.verboseLog, "GardaTro Create Swipe Pipe");

						SwipePipe = new GardaTroPipe( log );

						// The order is connect, write, then peek, so the payment data is already
						// written before the app is asked whether it is ready.
						SwipePipe.Connect();

						SwipePipe.WriteBlockDataOut( encrypted );

						// Only an app that signals ready has a result to read; otherwise the error
						// post is the only post and the pipe is released.
						if (SwipePipe.PeekForReady())
						{
							KioskEPResult epSendStart = new KioskEPResult();
							// The start post is made before Result reads the reply, so it precedes
							// any success or failure post.
							epSendStart.StartPost(config, log);

							log.AppendString(VerboseLevel.verboseLog, @"GardaTro Browser App Ready!");

							// Result runs on this thread inside the try, so any exception it
							// throws also reaches the catch below, which disconnects the pipe.
							Result();
						}
						else
						{
							log.AppendString(VerboseLevel.alwaysLog, @"Unable to read GardaTro Swipe Pipe: " + Marshal.GetLastWin32Error().ToString());

							KioskEPError EPError = new KioskEPError("Unable to start GardaTro!");
										 EPError.StartPost(config, log);

							log.AppendString(VerboseLevel.alwaysLog, @"Unable to start GardaTro!");

							SwipePipe.Disconnect();
						}
					}
					else
					{
						log.AppendString(VerboseLevel.alwaysLog, @"Unable to create GardaTro Browser: " + Marshal.GetLastWin32Error().ToString());

						KioskEPError EPError = new KioskEPError( "Unable to start GardaTro!" );
									 EPError.StartPost(config, log);

						log.AppendString(VerboseLevel.alwaysLog, @"Unable to start GardaTro!") ;
					}
				}
				catch ( Exception e )
				{
					log.AppendString(VerboseLevel.alwaysLog, "GardaTro Browser App Exception " + e.Message);
					// Null-conditional because the exception may happen before the pipe has been
					// created.
					SwipePipe?.Disconnect();
					throw e;
				}
			}
		}

		/// <summary>
		/// Reads the reply, disconnects, then makes exactly one post. SUCCESS, APPROVED and
		/// REVERSED lead to a success post; any other result, or an empty reply, leads to a failure
		/// post.
		/// </summary>
		public void Result()
		{
			try
			{
				log.AppendString(VerboseLevel.verboseLog, "GardaTro Read Data In from Pipe");
				SwipePipe.ReadBlockDataIn();

				log.AppendString(VerboseLevel.verboseLog, "GardaTro Disconnect from Pipe");
				// The pipe is disconnected before the reply is processed, so a decrypt or parse
				// error later on does not leave it open.
				SwipePipe.Disconnect();

				// Data in processing
				//
				log.AppendString(VerboseLevel.verboseLog, "GardaTro Data In from Pipe Size: " + SwipePipe.swipePipeDataIn.Length.ToString() );
				// An empty reply skips decryption and posts failure, leaving the redirect URIs and
				// additional params in config as they were.
				if ( SwipePipe.swipePipeDataIn.Length != 0 )
				{
					log.AppendString(VerboseLevel.verboseLog, "GardaTro Decrypt Data In from Pipe");

					string sDecryptedXml = Cryptography.AES.DecryptBlockDataIn( SwipePipe.swipePipeDataIn );

					log.AppendString(VerboseLevel.verboseLog, "GardaTro Process Data In from Pipe");

					GardaTroDataFromSwipe dataIn = new GardaTroDataFromSwipe( log );

					dataIn.ProcessXml( sDecryptedXml );

					log.AppendString(VerboseLevel.verboseLog, "GardaTro Browser App " + dataIn.sTransactionResult);

					// An empty raw result is only logged here; the result is posted below with an
					// empty message and id.
					if ( dataIn.sRawResults.Length == 0 )
					{
						log.AppendString( VerboseLevel.alwaysLog, "GardaTro Transaction Error!");
						log.AppendString( VerboseLevel.alwaysLog, "Transaction Results Not Received From Browser." );
						log.AppendString( VerboseLevel.alwaysLog, "Encrypted Data from Pipe:" );
						log.AppendString( VerboseLevel.alwaysLog, SwipePipe.swipePipeDataIn.ToString() );
						log.AppendString( VerboseLevel.alwaysLog, "Decrypted Data from Pipe:"  );
						log.AppendString( VerboseLevel.alwaysLog, sDecryptedXml );
					}

					log.AppendString(VerboseLevel.alwaysLog, "Web API URL Calls: " + dataIn.sWebApiWebCalls );

					//
					// Temporary set while transitioning to sessions or "store and forward" results
					//
					config.postURIEPSuccess    = UrlEncoder.DecodeUrlString( grab.successRedirect );
					// Both redirects are URL-decoded from the grab and stored in config before any
					// post below is started, and every post is given this config.
					config.postURIEPFailure    = UrlEncoder.DecodeUrlString( grab.failRedirect    );

					//
					// Decode for POST, if needed
					//
					log.AppendString(VerboseLevel.verboseLog, "Transaction Results: [" + dataIn.sRawResults + "]" );

					// The raw results contain "&m=" followed later by "&i=". If either is missing
					// or they are in the other order, the message and id stay empty.
					int iMessageStart       = dataIn.sRawResults.IndexOf( "&m=" );
					int iIdStart            = dataIn.sRawResults.IndexOf( "&i=" );
					string sMessageToEncode = "";
					string sIdToEncode      = "";

					// Example: raw "x&m=OK&i=42" gives iMessageStart 1 and iIdStart 6. Since 6 >=
					// 4, the message is Substring(4, 2) = "OK" and the id is Substring(9) = "42".
					// The check also keeps the length non-negative. Only the first "&i=" is looked
					// at, so one that comes before "&m=" leaves both values empty. The id runs to
					// the end of the string.
					if ( iMessageStart >= 0 && iIdStart >= iMessageStart + 3 )
					{
						sMessageToEncode = dataIn.sRawResults.Substring(       iMessageStart + 3,     iIdStart - iMessageStart - 3 );

						sIdToEncode      = dataIn.sRawResults.Substring(       iIdStart      + 3 );
					}

					// Even when nothing matched, both parameter names are still sent, each
					// followed by the encoded form of an empty string.
					string sMessageEncoded  = UrlEncoder.EncodeUrlString( sMessageToEncode );

					string sIdEncoded       = UrlEncoder.EncodeUrlString( sIdToEncode );

					// modify to encoded
					//
					string sAdditionalParams  = "&m=" + sMessageEncoded + "&i=" + sIdEncoded;

					log.AppendString(VerboseLevel.verboseLog, "URL Encoded Results: [" + sAdditionalParams + "]" );

					// set
					//
					config.postAdditionalParams = sAdditionalParams;

					// Process results
					//
					if (dataIn.sTransactionResult == "SUCCESS" || dataIn.sTransactionResult == "APPROVED")
					{
						// Result strings are compared exactly and case-sensitively; APPROVED is
						// handled the same as SUCCESS.
						KioskEPSuccess epSend = new KioskEPSuccess();
						epSend.StartPost(config, log);

						log.AppendString(VerboseLevel.verboseLog, @"GardaTro Transaction Approved!");
						log.AppendString(VerboseLevel.verboseLog, @"Transaction Event Type: " + dataIn.sTransactionEventType);
						log.AppendString(VerboseLevel.verboseLog, @"Transaction ID: " + dataIn.sTransactionId);
						log.AppendString(VerboseLevel.verboseLog, @"Response Message: " + dataIn.sResponseMessage);
					}
					else if (dataIn.sTransactionResult == "REVERSED")
					{
						// A reversal still sends the success post; only the log lines differ from
						// the approved case.
						KioskEPSuccess epSend = new KioskEPSuccess();
						epSend.StartPost(config, log);

						log.AppendString(VerboseLevel.verboseLog, @"GardaTro Transaction Reversed!");
						log.AppendString(VerboseLevel.verboseLog, @"Transaction Event Type: " + dataIn.sTransactionEventType);
						log.AppendString(VerboseLevel.verboseLog, @"Reversed Message: "       + dataIn.sWidgetErrorMessage);
						log.AppendString(VerboseLevel.verboseLog, @"Response Message: "       + dataIn.sResponseMessage);
					}
					else if (dataIn.sTransactionResult == "DECLINED")
					{
						KioskEPFailure epSend = new KioskEPFailure();
						epSend.StartPost(config, log);

						log.AppendString(VerboseLevel.alwaysLog, @"GardaTro Transaction Declined!");
						log.AppendString(VerboseLevel.alwaysLog, @"Transaction Event Type: " + dataIn.sTransactionEventType);
						log.AppendString(VerboseLevel.alwaysLog, @"Decline Message: "        + dataIn.sWidgetErrorMessage);
						log.AppendString(VerboseLevel.alwaysLog, @"Response Message: "       + dataIn.sResponseMessage);
					}
					else if (dataIn.sTransactionResult == "TIMEOUT")
					{
						KioskEPFailure epSend = new KioskEPFailure();
						epSend.StartPost(config, log);

						log.AppendString(VerboseLevel.alwaysLog, @"GardaTro Transaction Timeout!");
						log.AppendString(VerboseLevel.alwaysLog, @"Transaction Event Type: " + dataIn.sTransactionEventType);
						log.AppendString(VerboseLevel.alwaysLog, @"Timeout Message: "        + dataIn.sWidgetErrorMessage);
						log.AppendString(VerboseLevel.alwaysLog, @"Response Message: "       + dataIn.sResponseMessage);
					}
					else
					{
						// Any other result, including an empty one, gets a failure post and the
						// fullest log, including the raw and decrypted data.
						KioskEPFailure epSend = new KioskEPFailure();
						epSend.StartPost(config, log);

						log.AppendString(VerboseLevel.alwaysLog, @"GardaTro Transaction Failure!");
						log.AppendString(VerboseLevel.alwaysLog, @"Transaction Result: "      + dataIn.sTransactionResult);
						log.AppendString(VerboseLevel.alwaysLog, @"Transaction Event Type: " + dataIn.sTransactionEventType);
						log.AppendString(VerboseLevel.alwaysLog, @"Widget Error Message: "   + dataIn.sWidgetErrorMessage);
						log.AppendString(VerboseLevel.alwaysLog, @"Response Message: "       + dataIn.sResponseMessage);
						log.AppendString(VerboseLevel.alwaysLog, @"Response Error: "         + dataIn.sResponseError);
						log.AppendString(VerboseLevel.alwaysLog, @"Response Error Code: "    + dataIn.sResponseErrorCode);
						log.AppendString(VerboseLevel.alwaysLog, @"Raw Results: "            + dataIn.sRawResults);
						log.AppendString(VerboseLevel.alwaysLog, @"Encrypted Data from Pipe:" );
						log.AppendString(VerboseLevel.alwaysLog, SwipePipe.swipePipeDataIn.ToString() );
						log.AppendString(VerboseLevel.alwaysLog, @"Decrypted Data from Pipe:" );
						log.AppendString(VerboseLevel.alwaysLog, sDecryptedXml );
					}
				}
				else
				{
					// No reply bytes at all counts as a failed transaction.
					KioskEPFailure epSend = new KioskEPFailure();
					epSend.StartPost( config, log );

					log.AppendString(VerboseLevel.alwaysLog, @"GardaTro Transaction Incomplete!" );
				}
			}
			catch ( Exception e )
			{
				log.AppendString(VerboseLevel.alwaysLog, "GardaTro Browser App Result Exception " + e.Message);
				throw e;
			}
		}

		/// <summary>
		/// Sends quit over the pipe created by Launch, so it needs a Launch that got as far as
		/// creating the pipe.
		/// </summary>
		public void Quit()
		{
			log.AppendString(VerboseLevel.alwaysLog, "GardaTro Sending Quit to Pipe!");
			SwipePipe.Quit();
		}

		/// <summary>
		/// Makes the current process user the owner, gives full control to Administrators and
		/// SYSTEM, and gives read to Users and Everyone. AddAccessRule merges with any existing
		/// rules, while SetAccessRule first removes existing allow rules for that identity, so
		/// Users and Everyone end up with read only. Nothing changes on disk until SetAccessControl
		/// writes the descriptor back.
		/// </summary>
		public void FileAccessControl( string sFilePath )
		{
			FileSecurity file_security = File.GetAccessControl( sFilePath );
			file_security.SetOwner( WindowsIdentity.GetCurrent().User );
			file_security.AddAccessRule( new FileSystemAccessRule( new SecurityIdentifier( WellKnownSidType.BuiltinAdministratorsSid, null ), FileSystemRights.FullControl, AccessControlType.Allow ) );
			file_security.SetAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Read, AccessControlType.Allow));
			file_security.SetAccessRule( new FileSystemAccessRule( new SecurityIdentifier( WellKnownSidType.WorldSid, null ), FileSystemRights.Read, AccessControlType.Allow ) );
			file_security.AddAccessRule(new FileSystemAccessRule("SYSTEM", FileSystemRights.FullControl, AccessControlType.Allow));
			File.SetAccessControl( sFilePath, file_security );
		}

		/// <summary>
		/// Writes the emulation value for GardaTroSwipe.exe in both registry views, but only where
		/// the key exists and no value is set yet, so an existing setting is never overwritten.
		/// Exceptions are logged at verbose level and never thrown.
		/// </summary>
		public void SetBrowserEmulation( Log log )
		{
			RegistryKey           reg_x32 = null;
			RegistryKey           reg_x64 = null;
			RegistryKey   emulation_x32  = null;
			RegistryKey   emulation_x64  = null;

			try
			{
				using (reg_x32 = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry32 ))
				{
					emulation_x32 = reg_x32.OpenSubKey( @"SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", true );

					if (emulation_x32 != null)
					{
						// A value of any kind under the executable name counts as already set, so
						// it is left alone.
						if (emulation_x32.GetValue( GARDATRO_WEB_APPLICATION ) == null)
						{
							log.AppendString(VerboseLevel.verboseLog, @"GardaTro Set Browser Emulation IE 11 edge mode for 32-bit on 64-bit");

							// Stored as a DWORD named after the executable file name.
							emulation_x32.SetValue( GARDATRO_WEB_APPLICATION, 0x2AF9, RegistryValueKind.DWord );
						}
	
						emulation_x32.Close();
					}
				}

				using (reg_x64 = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ))
				{
					emulation_x64 = reg_x64.OpenSubKey( @"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION", true );

					if (emulation_x64 != null)
					{
						if (emulation_x64.GetValue( GARDATRO_WEB_APPLICATION ) == null)
						{
							log.AppendString(VerboseLevel.verboseLog, @"GardaTro Set Browser Emulation IE 11 edge mode for 32-bit or 64-bit");

							emulation_x64.SetValue( GARDATRO_WEB_APPLICATION, 0x2AF9, RegistryValueKind.DWord );
						}
	
						emulation_x64.Close();
					}
				}
			}
			catch (Exception e)
			{
				log.AppendString(VerboseLevel.verboseLog, @"GardaTro Set Browser Emulation Exception " + e.Message);
			}
			finally
			{
				// Runs on success and on exception alike; keys already closed above are simply
				// closed again.
				if (reg_x32 != null)
				{
					reg_x32.Close();
				}

				if (reg_x64 != null)
				{
					reg_x64.Close();
				}

				if (emulation_x32 != null)
				{
					emulation_x32.Close();
				}

				if (emulation_x64 != null)
				{
					emulation_x64.Close();
				}
			}
		}
	}
}
