/*
 * Cancels a card transaction on the local card reader service by sending a reset request and then
 * an unlock request over HTTPS. Process runs both in that order and ignores their results.
 */
using System;
using System.Linq;
using System.Text;

using System.Net;
using System.Threading;
using System.IO;

namespace KioskCardService
{
	class GardaTroVerifone
	{
		private Log log;

		public GardaTroVerifone( Log logInit )
		{
			log = logInit;
		}

		public void Process()
		{
			log.AppendString(VerboseLevel.alwaysLog, "User Canceled GardaTro transaction from Kiosk");

                VerifoneReset();
                VerifoneUnlock();
		}

		private bool VerifoneReset()
		{
			// Returns false only for the locked reply; the empty reply from a failed request
			// counts as true.
			string     sResponse = VerifoneRequest("https://localhost:8031/VerifoneSVC/service/GetCard?Option=10");

               log.AppendString(VerboseLevel.verboseLog, "Verifone Reset response: " + sResponse);
               if (sResponse.IndexOf("1|Emv Reader Locked") >= 0)
               {
                  return false;
               }

               return true;
		}
		private bool VerifoneUnlock()
		{
			string sResponse = VerifoneRequest("https://localhost:8031/VerifoneSVC/service/GetCard?Option=911");

               log.AppendString(VerboseLevel.verboseLog, "Verifone Unlock response: " + sResponse);
               // True only for the lock-removed reply, so a failed request gives false.
               if (sResponse.IndexOf("1|Lock Removed") >= 0)
               {
                  return true;
               }               

               return false;
		}
	
		private string VerifoneRequest( String sRequest )
		{
			// Any exception, including an HTTP error status, is logged at verbose level and the
			// method returns an empty string.
			try
			{
				HttpWebRequest req = WebRequest.Create( sRequest ) as HttpWebRequest; 
			
				using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
				using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
				{
					return sr.ReadToEnd();
				}
			}
			catch (Exception Ex)
			{
				log.AppendString( VerboseLevel.verboseLog, "Caught Exception on Verifone Request: " + Ex.Message );
			}

			return "";
		}
	}
}
