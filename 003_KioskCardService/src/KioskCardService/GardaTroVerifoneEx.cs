/*
 * Talks to the local card reader service over HTTPS: it resets and unlocks the reader, and
 * requests EMV data for the payment held in the DataIn passed at construction. EMV fills the
 * nested Amount, person and PurchDetails classes, serializes each to JSON and URL-encodes them
 * into the query string. It then turns the hex-encoded reply back into UTF-8 text. Every request
 * goes through VerifoneRequest, which returns an empty string on any failure.
 */
using System;
using System.Text;

using System.Net;
using System.Threading;
using System.IO;

using GardaTroService;
using Newtonsoft.Json;


namespace KioskCardService
{
    class GardaTroVerifoneEx
    {
        private Log      log_;
        private DataIn   data_in_;

        /// <summary>
        /// Serialized with property names as written, so the JSON keys are baseAmt, feeAmt and
        /// totalAmt.
        /// </summary>
        public class Amount
        {
            public decimal baseAmt { get; set; }
            public decimal feeAmt { get; set; }
            public decimal totalAmt { get; set; }
        }

        public class address
        {
            public string Address1 { get; set; }
            public string Address2 { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string ZIP { get; set; }
            public string Country { get; set; }
        }

        public class person
        {
            public string Firstname { get; set; }
            public string Lastname { get; set; }
            public address address { get; set; }
            public string Email { get; set; }
            public string Phone { get; set; }
        }

        public class PurchDetails
        {
            public string REFID { get; set; }
            public string RPGUID { get; set; }
            public string ServiceDesc { get; set; }
        }

        public GardaTroVerifoneEx(Log log, DataIn data_in)
        {
            log_ = log;
            data_in_ = data_in;
        }

        /// <summary>
        /// Two hex digits make one byte. Example: "4142" has length 4, giving bytes[0] = 0x41 and
        /// bytes[1] = 0x42. An odd length throws ArgumentException, an empty string gives an empty
        /// array, and a non-hex pair makes Convert.ToByte throw.
        /// </summary>
        public static byte[] HexToByteArray(string hex)
        {
          if (hex.Length % 2 != 0)
             throw new ArgumentException("Hex string must have an even number of characters.");

          byte[] bytes = new byte[hex.Length / 2];
          for (int i = 0; i < hex.Length; i += 2)
          {
             bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
          }

          return bytes;
        }        

        public bool Reset()
        {
            string sResponse = VerifoneRequest("https://localhost:8031/VerifoneSVC/service/GetCard?Option=10");

            log_.AppendString(VerboseLevel.verboseLog, "Verifone Reset response: " + sResponse);
            // Same rule as GardaTroVerifone: false only for the locked reply, and true when the
            // request failed.
            if (sResponse.IndexOf("1|Emv Reader Locked") >= 0)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// True only when the reply contains the lock-removed text; a failed request yields an
        /// empty reply and so returns false.
        /// </summary>
        public bool Unlock()
        {
            string sResponse = VerifoneRequest("https://localhost:8031/VerifoneSVC/service/GetCard?Option=911");

            log_.AppendString(VerboseLevel.verboseLog, "Verifone Unlock response: " + sResponse);
            if (sResponse.IndexOf("1|Lock Removed") >= 0)
            {
                return true;
            }

            return false;
        }

        public string EMV(string session_key)
        {

           Amount amount = new Amount();
           // decimal.Parse uses the current culture and throws when the amount is missing or not a
           // number; base and total get the same value, with a zero fee.
           amount.baseAmt = decimal.Parse( data_in_.amount );
           amount.feeAmt = 0;
           amount.totalAmt = decimal.Parse( data_in_.amount );

           address address = new address();
           address.Address1 = data_in_.address_1;
           address.Address2 = data_in_.address_2;
           address.City = data_in_.city;
           address.State = data_in_.state;
           address.ZIP = data_in_.zip;
           address.Country = "USA";

           person person = new person();
           person.Firstname = data_in_.first_name;
           person.Lastname = data_in_.last_name;
           // The same person object is serialized for both the account holder and the end customer
           // below; Email and Phone go out empty and Country is fixed.
           person.address = address;
           person.Email = "";
           person.Phone = "";

           PurchDetails purchDetails = new PurchDetails();
           purchDetails.REFID = data_in_.ref_id;
           purchDetails.RPGUID = "";
           purchDetails.ServiceDesc = "";

           // The session key and merchant id are appended as given, without URL encoding; only the
           // JSON parts are encoded.
           string request = "https://localhost:8031/VerifoneSVC/service/GetEmvJson?" + 
              "SessKey=" + session_key + 
              "&AcctHolderJson=" + UrlEncoder.EncodeUrlString(JsonConvert.SerializeObject(person)) +
              "&EndCustJson=" + UrlEncoder.EncodeUrlString(JsonConvert.SerializeObject(person)) + 
              "&PurchDetailsJson=" + UrlEncoder.EncodeUrlString(JsonConvert.SerializeObject(purchDetails)) + 
              "&MerchID=" + data_in_.merchant_id + 
              "&Amount=" + UrlEncoder.EncodeUrlString(JsonConvert.SerializeObject(amount));

           log_.AppendString(VerboseLevel.verboseLog, "Verifone EMV request: " + request);

           string sResponse = VerifoneRequest(request);

                  // Quotes are stripped first, so a quoted reply of 4142 becomes 4142 and decodes
                  // to AB. A failed request returns an empty string, which decodes to an empty
                  // result; a reply that is not even-length hex throws out of EMV.
                  sResponse = sResponse.Replace("\"", string.Empty);

           byte[] bytes = HexToByteArray( sResponse );

                  sResponse =  Encoding.UTF8.GetString( bytes );

           log_.AppendString(VerboseLevel.verboseLog, "Verifone EMV response: " + sResponse);

           return sResponse;
        }

        /// <summary>
        /// Returns the response body read as UTF-8, or an empty string after logging any exception.
        /// </summary>
        private string VerifoneRequest(string request)
        {
            try
            {
                HttpWebRequest req = WebRequest.Create(request) as HttpWebRequest;

                using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                log_.AppendString(VerboseLevel.verboseLog, "Caught Exception on Verifone Request: " + ex.Message);
            }

            return "";
        }
    }
}
