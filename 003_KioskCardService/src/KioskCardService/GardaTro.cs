/*
 * Runs one card payment through a separate swipe application. After a kiosk grab post succeeds,
 * Process sets browser-emulation registry values, checks for updates and writes a locked-down XML
 * config file. It then launches the application through CreateProcessAsAdminUser and exchanges
 * encrypted XML with it over a pipe. The grab's customer and payment fields go out through the
 * pipe, and the reply decides whether a success or failure post is sent, after the redirect URLs
 * and raw results are stored on the shared config. A failed launch produces an error post, and
 * exceptions are logged, close the pipe and are rethrown.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Xml;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using ProcessCreation;
using Microsoft.Win32;

namespace KioskCardService
{
  class GardaTro
  {
    public const string GARDATRO_MAIN_DIRECTORY = "C:\\norrimex\\GardaTro";
    /// <summary>
    /// Live and test folders of the swipe executable; Process picks one from config.gardaTroMode.
    /// </summary>
    public const string GARDATRO_LOCAL_DIRECTORY_LIVE  = "C:\\norrimex\\GardaTro\\GardaTroSwipe";
    public const string GARDATRO_LOCAL_DIRECTORY_TEST  = "C:\\\\norrimex\\GardaTro\\GardaTroSwipeTest";
    public const string GARDATRO_WEB_APPLICATION = "GardaTroSwipe.exe";
    public const string GARDATRO_CONFIG_FILE = "GardaTroConfig.ini";

    /// <summary>
    /// Element names of the config file built in Process, in the order they are written there.
    /// </summary>
    public const string XML_GARDATRO_CONFIG = "GardaTroConfig";
    public const string XML_NORRIMEX_VERSION = "NorrimexVersion";
    public const string XML_LIVE_OR_TEST_MODE = "LiveOrTestMode";
    public const string XML_BROWSER_MODE = "BrowserMode";
    public const string XML_DATA_IN_MODE = "DataInMode";
    public const string XML_DATA_OUT_MODE = "DataOutMode";

    public GardaTro()
    {

    }

    public void Process( Config config, Log log )
    {
      KioskEPGrab  kioskEPGrab = new KioskEPGrab();
      kioskEPGrab.StartPost( config, log );

      // When the grab fails, nothing more is done here: no error post is sent and no exception is
      // raised.
      if ( kioskEPGrab.success == true )
      {
        // Declared outside the try so the catch can disconnect it; it stays null until the launch
        // succeeds and the pipe object is created.
        GardaTroPipe swipePipe = null;
        try
        {
          log.AppendString( VerboseLevel.verboseLog, "GardaTro Grab Success!" );
          log.AppendString( VerboseLevel.verboseLog, "GardaTro Set Browser Emulation" );
          // Errors inside SetBrowserEmulation are logged and swallowed, so a registry failure does
          // not stop the transaction.
          SetBrowserEmulation( log );

          log.AppendString( VerboseLevel.verboseLog, "GardaTro Check For Update" );
          // Any value of gardaTroMode other than exactly "TEST" selects live mode, here and in the
          // config file and launch path below.
          GardaTroUpdate gardaTroUpdate = new GardaTroUpdate( config.gardaTroMode == "TEST", log );
          gardaTroUpdate.CheckForUpdate();

          log.AppendString( VerboseLevel.verboseLog, "GardaTro Generate Config File" );
          // The document built below serializes to one line such as
          // <GardaTroConfig><NorrimexVersion>KIOSK</NorrimexVersion><LiveOrTestMode>LIVE</LiveOrTestMode>...</GardaTroConfig>,
          // with no XML declaration.
          XmlDocument gardaTroConfig = new XmlDocument();

          XmlNode root = gardaTroConfig.CreateElement( XML_GARDATRO_CONFIG );
          gardaTroConfig.AppendChild( root );

          XmlNode norrimexVersion = gardaTroConfig.CreateElement( XML_NORRIMEX_VERSION );
          norrimexVersion.InnerText = "KIOSK";
          root.AppendChild( norrimexVersion );

          XmlNode liveOrTestMode = gardaTroConfig.CreateElement( XML_LIVE_OR_TEST_MODE );
          liveOrTestMode.InnerText = ( config.gardaTroMode == "TEST" ) ? "TEST" : "LIVE";
          root.AppendChild( liveOrTestMode );

          XmlNode browserMode = gardaTroConfig.CreateElement( XML_BROWSER_MODE );
          browserMode.InnerText = "KIOSK";
          root.AppendChild( browserMode );

          XmlNode dataInMode = gardaTroConfig.CreateElement( XML_DATA_IN_MODE );
          dataInMode.InnerText = "CTR";
          root.AppendChild( dataInMode );

          XmlNode dataOutMode = gardaTroConfig.CreateElement( XML_DATA_OUT_MODE );
          dataOutMode.InnerText = "CBC";
          root.AppendChild( dataOutMode );

          // WriteAllText replaces any config left by an earlier run, and the file must exist
          // before FileAccessControl resets its permissions on the next line.
          File.WriteAllText( GardaTro.GARDATRO_MAIN_DIRECTORY + "\\" + GARDATRO_CONFIG_FILE, gardaTroConfig.OuterXml );
          FileAccessControl( GardaTro.GARDATRO_MAIN_DIRECTORY + "\\" + GARDATRO_CONFIG_FILE );

          log.AppendString( VerboseLevel.verboseLog, "GardaTro Launch Browser App" );
          String sLocalDir = ( config.gardaTroMode == "TEST" ) ? GARDATRO_LOCAL_DIRECTORY_TEST : GARDATRO_LOCAL_DIRECTORY_LIVE;
          // Example: any mode other than TEST gives
          // C:\norrimex\GardaTro\GardaTroSwipe\GardaTroSwipe.exe.
          sLocalDir += "\\" + GARDATRO_WEB_APPLICATION;

          ProcessCreation.NativeWin32.PROCESS_INFORMATION processInformation;
          // On failure, the else branch logs the Win32 error code and sends an error post instead
          // of touching the pipe.
          if ( CreateProcess.CreateProcessAsAdminUser( sLocalDir, out processInformation ) == true )
          {
            // Closing these handles does not stop the launched process; from here on it is reached
            // only through the pipe.
            ProcessCreation.NativeWin32.CloseHandle( processInformation.hThread );
            ProcessCreation.NativeWin32.CloseHandle( processInformation.hProcess );
            log.AppendString( VerboseLevel.verboseLog, "GardaTro Format Data Out to Pipe" );
            GardaTroDataToSwipe gardaTroDataToSwipe = new GardaTroDataToSwipe( log );

            // Fields are copied straight from the grab result, and GenerateXml below turns them
            // into the outgoing document that gets encrypted.
            gardaTroDataToSwipe.sFirstName  = kioskEPGrab.firstName;
            gardaTroDataToSwipe.sLastName   = kioskEPGrab.lastName;
            gardaTroDataToSwipe.sAddress1   = kioskEPGrab.addr1;
            gardaTroDataToSwipe.sAddress2   = kioskEPGrab.addr2;
            gardaTroDataToSwipe.sCity       = kioskEPGrab.city;
            gardaTroDataToSwipe.sAmount     = kioskEPGrab.amount;
            gardaTroDataToSwipe.sMerchantId = kioskEPGrab.merchant;
            gardaTroDataToSwipe.sAccountCode = kioskEPGrab.account;
            gardaTroDataToSwipe.sToken       = kioskEPGrab.token;
            gardaTroDataToSwipe.sRefId       = kioskEPGrab.refId;
            gardaTroDataToSwipe.sSessionKey  = "";
            gardaTroDataToSwipe.sRedirectUrl = "";

            log.AppendString( VerboseLevel.verboseLog, "First Name  : " + gardaTroDataToSwipe.sFirstName );
            log.AppendString( VerboseLevel.verboseLog, "Last Name   : " + gardaTroDataToSwipe.sLastName );
            log.AppendString( VerboseLevel.verboseLog, "Address 1   : " + gardaTroDataToSwipe.sAddress1 );
            log.AppendString( VerboseLevel.verboseLog, "Address 2   : " + gardaTroDataToSwipe.sAddress2 );
            log.AppendString( VerboseLevel.verboseLog, "City        : " + gardaTroDataToSwipe.sCity );
            log.AppendString( VerboseLevel.verboseLog, "Amount      : " + gardaTroDataToSwipe.sAmount );
            log.AppendString( VerboseLevel.verboseLog, "Merchant ID : " + gardaTroDataToSwipe.sMerchantId );
            log.AppendString( VerboseLevel.verboseLog, "Account     : " + gardaTroDataToSwipe.sAccountCode );
            // A non-empty token is logged only as a mask, so the token value itself is not written
            // to the log.
            log.AppendString( VerboseLevel.verboseLog, "Token       : " + ( String.IsNullOrEmpty( gardaTroDataToSwipe.sToken ) ? "" : "****" ) );
            log.AppendString( VerboseLevel.verboseLog, "REF ID      : " + gardaTroDataToSwipe.sRefId );
            log.AppendString( VerboseLevel.verboseLog, "Session Key : " + gardaTroDataToSwipe.sSessionKey );
            log.AppendString( VerboseLevel.verboseLog, "Redirect URL: " + gardaTroDataToSwipe.sRedirectUrl );

            log.AppendString( VerboseLevel.verboseLog, "GardaTro Encrypt Data Out to Pipe" );
            byte[] blockDataOut = GardaTroService.Cryptography.AES.EncryptStreamDataOut( gardaTroDataToSwipe.GenerateXml() );

            log.AppendString( VerboseLevel.verboseLog, "GardaTro Create Swipe Pipe" );
            swipePipe = new GardaTroPipe( log );

            // Order matters: connect, write the encrypted request, then peek for the ready signal
            // before waiting for the reply.
            swipePipe.Connect();
            swipePipe.WriteBlockDataOut( blockDataOut );

            // Both branches fall through to Wait and ReadBlockDataIn, so the reply is still
            // awaited even after an error post.
            if ( swipePipe.PeekForReady() )
            {
              KioskEPResult kioskEPResult = new KioskEPResult();
              kioskEPResult.StartPost( config, log );

              log.AppendString( VerboseLevel.verboseLog, "GardaTro Browser App Ready!" );
            }
            else
            {
              KioskEPError kioskEPError = new KioskEPError( "Unable to start GardaTro!" );
              kioskEPError.StartPost( config, log );

              log.AppendString( VerboseLevel.verboseLog, "Unable to start GardaTro!" );
            }

            // The read comes before Disconnect, and the received bytes stay in swipePipeDataIn for
            // decryption below.
            swipePipe.Wait();
            swipePipe.ReadBlockDataIn();
            swipePipe.Disconnect();

            log.AppendString( VerboseLevel.verboseLog, "GardaTro Decrypt Data In from Pipe (size: " + swipePipe.swipePipeDataIn.Length + ")" );
            String sSwipePipeDataIn = GardaTroService.Cryptography.AES.DecryptBlockDataIn( swipePipe.swipePipeDataIn );

            log.AppendString( VerboseLevel.verboseLog, "GardaTro Process Data In from Pipe" );
            GardaTroDataFromSwipe gardaTroDataFromSwipe = new GardaTroDataFromSwipe( log );
            gardaTroDataFromSwipe.ProcessXml( sSwipePipeDataIn );

            log.AppendString( VerboseLevel.verboseLog, "GardaTro Browser App " + gardaTroDataFromSwipe.sTransactionResult );

            // These values are stored on the shared config before the success or failure post
            // below, which is given that same config object.
            config.postURIEPSuccess = DecodeUrlString( kioskEPGrab.successRedirect );
            config.postURIEPFailure = DecodeUrlString( kioskEPGrab.failRedirect );
            config.postAdditionalParams = gardaTroDataFromSwipe.sRawResults;

            // Only the exact text SUCCESS posts success; DECLINE and every other result, including
            // null or empty, post failure and differ only in what is logged.
            if ( gardaTroDataFromSwipe.sTransactionResult == "SUCCESS" )
            {
              log.AppendString( VerboseLevel.verboseLog, "Transaction ID: " + gardaTroDataFromSwipe.sTransactionId );
              KioskEPSuccess kioskEPSuccess = new KioskEPSuccess();
              kioskEPSuccess.StartPost( config, log );

              log.AppendString( VerboseLevel.verboseLog, "GardaTro Transaction Success!" );
            }
            else if ( gardaTroDataFromSwipe.sTransactionResult == "DECLINE" )
            {
              log.AppendString( VerboseLevel.verboseLog, "Decline Message: " + gardaTroDataFromSwipe.sWidgetErrorMessage );
              KioskEPFailure kioskEPFailure = new KioskEPFailure();
              kioskEPFailure.StartPost( config, log );

              log.AppendString( VerboseLevel.verboseLog, "GardaTro Transaction Declined!" );
            }
            else
            {
              log.AppendString( VerboseLevel.verboseLog, "Error: " + gardaTroDataFromSwipe.sWidgetErrorMessage );
              KioskEPFailure kioskEPFailure = new KioskEPFailure();
              kioskEPFailure.StartPost( config, log );

              log.AppendString( VerboseLevel.verboseLog, "GardaTro Transaction Failure!" );
            }
          }
          else
          {
            log.AppendString( VerboseLevel.verboseLog, "Unable to create GardaTro Browser: " + Marshal.GetLastWin32Error() );

            KioskEPError kioskEPError = new KioskEPError( "Unable to start GardaTro!" );
            kioskEPError.StartPost( config, log );

            log.AppendString( VerboseLevel.verboseLog, "Unable to start GardaTro!" );
          }
        }
        catch( Exception ex )
        {
          // Logs the message, disconnects the pipe if it was created, and rethrows so the caller
          // still sees the failure.
          log.AppendString( VerboseLevel.verboseLog, "GardaTro Browser App Exception " + ex.Message );
          swipePipe?.Disconnect();
          throw ex;
        }
      }
    }

    /// <summary>
    /// Makes the account running this code the owner, turns off inheritance and drops inherited
    /// rules, then grants Administrators and SYSTEM full control and Users and Everyone read.
    /// AddAccessRule merges with existing explicit rules, while SetAccessRule replaces rules of the
    /// same identity and type. Explicit rules already on the file for other identities remain.
    /// Nothing changes on disk until the final SetAccessControl.
    /// </summary>
    public void FileAccessControl( string sFilePath )
    {
      FileSecurity fileSecurity = File.GetAccessControl( sFilePath );
      fileSecurity.SetOwner( WindowsIdentity.GetCurrent().User );
      fileSecurity.SetAccessRuleProtection( true, false );
      fileSecurity.AddAccessRule( new FileSystemAccessRule(
        new SecurityIdentifier( WellKnownSidType.BuiltinAdministratorsSid, null ),
        FileSystemRights.FullControl,
        AccessControlType.Allow ) );

      fileSecurity.SetAccessRule( new FileSystemAccessRule(
        new SecurityIdentifier( WellKnownSidType.BuiltinUsersSid, null ),
        FileSystemRights.Read,
        AccessControlType.Allow ) );

      fileSecurity.SetAccessRule( new FileSystemAccessRule(
        new SecurityIdentifier( WellKnownSidType.WorldSid, null ),
        FileSystemRights.Read,
        AccessControlType.Allow ) );

      fileSecurity.AddAccessRule( new FileSystemAccessRule(
        "SYSTEM",
        FileSystemRights.FullControl,
        AccessControlType.Allow ) );

      File.SetAccessControl( sFilePath, fileSecurity );
    }

    /// <summary>
    /// Registers GardaTroSwipe.exe under FEATURE_BROWSER_EMULATION in both the 32-bit and 64-bit
    /// views of HKLM. A value is written only when none exists, so one already present is kept. A
    /// missing FeatureControl key is skipped rather than created. Any exception, such as lacking
    /// write access, is logged and not rethrown.
    /// </summary>
    public void SetBrowserEmulation( Log log )
    {
      RegistryKey browserKey = null;
      RegistryKey browserSubKey = null;

      try
      {
        using ( browserKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry32 ) )
        {
          browserSubKey = browserKey.OpenSubKey( "SOFTWARE\\Wow6432Node\\Microsoft\\Internet Explorer\\MAIN\\FeatureControl\\FEATURE_BROWSER_EMULATION", true );
          if ( browserSubKey != null )
          {
            if ( browserSubKey.GetValue( GARDATRO_WEB_APPLICATION ) == null )
            {
              log.AppendString( VerboseLevel.verboseLog, "GardaTro Set Browser Emulation IE 11 edge mode for 32-bit on 64-bit" );
              browserSubKey.SetValue( GARDATRO_WEB_APPLICATION, 0x2AF9, RegistryValueKind.DWord );
            }

            browserSubKey.Close();
          }
        }

        using ( browserKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ) )
        {
          browserSubKey = browserKey.OpenSubKey( "SOFTWARE\\Microsoft\\Internet Explorer\\MAIN\\FeatureControl\\FEATURE_BROWSER_EMULATION", true );
          if ( browserSubKey != null )
          {
            if ( browserSubKey.GetValue( GARDATRO_WEB_APPLICATION ) == null )
            {
              log.AppendString( VerboseLevel.verboseLog, "GardaTro Set Browser Emulation IE 11 edge mode for 32-bit or 64-bit" );
              browserSubKey.SetValue( GARDATRO_WEB_APPLICATION, 0x2AF9, RegistryValueKind.DWord );
            }

            browserSubKey.Close();
          }
        }

      }
      catch ( Exception ex )
      {
        log.AppendString( VerboseLevel.verboseLog, "GardaTro Set Browser Emulation Exception " + ex.Message );
      }
      finally
      {
        // These closes cover the path where an exception skips the Close calls inside the using
        // blocks.
        if ( browserKey != null )
        {
          browserKey.Close();
        }

        if ( browserSubKey != null )
          browserSubKey.Close();
      }
    }

    /// <summary>
    /// Unescapes repeatedly until the text stops changing, undoing nested percent-encoding.
    /// Example: "%2520" becomes "%20", then " ", which unescapes to itself and is returned. A null
    /// input makes UnescapeDataString throw.
    /// </summary>
    public string DecodeUrlString( string sUrl )
    {
      string newUrl;

      while ( ( newUrl = Uri.UnescapeDataString( sUrl ) ) != sUrl )
        sUrl = newUrl;

      return newUrl;
    }
  }
}
