/*
 * Handles a cancel from the kiosk by sending HTTP requests to a local card-reader service. Process
 * first asks for a reset and asks for an unlock only when the reset reply reports the reader
 * locked. Each request returns the response body, or an empty string on any error, and the callers
 * scan it for a marker text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using ProcessCreation;
using Microsoft.Win32;

namespace KioskCardService
{
  class GardaTroCancel
  {
    private Log mLog;

    public GardaTroCancel( Log logInit )
    {
      mLog = logInit;
    }

    public void Process()
    {
      mLog.AppendString( VerboseLevel.alwaysLog, "User Canceled GardaTro transaction from Kiosk" );

      if ( !VerifoneReset() )
        VerifoneUnlock();
    }

    private bool VerifoneReset()
    {
      String sResponse = VerifoneRequest( "https://localhost:8031/VerifoneSVC/service/GetCard?Option=10" );
      mLog.AppendString( VerboseLevel.verboseLog, "Verifone Reset response: " + sResponse );

      // An empty reply from a failed request counts as success, so no unlock is tried in that
      // case.
      if ( sResponse.IndexOf( "1|Emv Reader Locked" ) >= 0 )
        return false;

      return true;
    }

    private bool VerifoneUnlock()
    {
      String sResponse = VerifoneRequest( "https://localhost:8031/VerifoneSVC/service/GetCard?Option=911" );
      mLog.AppendString( VerboseLevel.verboseLog, "Verifone Unlock response: " + sResponse );

      if ( sResponse.IndexOf( "1|Lock Removed" ) >= 0 )
        return true;

      return false;
    }

    /// <summary>
    /// Returns the whole body read as UTF-8 text; errors are logged and turned into an empty string
    /// rather than thrown.
    /// </summary>
    private string VerifoneRequest( string sRequest )
    {
      try
      {
        HttpWebRequest request = WebRequest.Create( sRequest ) as HttpWebRequest;

        using ( HttpWebResponse response = request.GetResponse() as HttpWebResponse )
        using ( StreamReader sr = new StreamReader( response.GetResponseStream(), Encoding.UTF8 ) )
        {
          return sr.ReadToEnd();
        }
      }
      catch ( Exception ex )
      {
        // An error status comes with its response, which is closed here.
        ( ex as WebException )?.Response?.Close();
        mLog.AppendString( VerboseLevel.verboseLog, "Caught Exception on Verifone Request: " + ex.Message );
        return "";
      }
    }
  }
}
