/*
 * Builds a signed authorization value in the JSON Web Token shape: a header and a payload are each
 * serialized to JSON, Base64 encoded and made URL-safe, then an HMAC-SHA256 over "header.payload",
 * keyed with the secret, forms the third part. The entry method joins the three with dots and
 * prefixes "AuthToken ".
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;

namespace KioskCardService.OpenEdge
{
	public class AuthTokenV2
	{
		static readonly char[] padding = { '=' };

		Log log_;

		public AuthTokenV2(Log log)
		{
			log_ = log;
		}

		public string generateEncodedAuthTokenV2(string accountCredential,
													string region,
													string apiSecret)
		{

			// A null credential or region fails fast, but an empty string for either is accepted;
			// only the secret must be non-empty.
			if (accountCredential == null || region == null || string.IsNullOrEmpty(apiSecret))
			{
				throw new Exception("Mandatory input data is missing");
			}
			try
			{
				string encodedJsonHeader = generateEncodedJSONHeader();
				string encodedJsonPayload = generateEncodedPayloadJSON(accountCredential, region);

				string hashSignature = generateHashSignature(encodedJsonHeader, encodedJsonPayload, apiSecret);

				string authToken = encodedJsonHeader + "." + encodedJsonPayload + "." + hashSignature;

				Console.WriteLine("Generated AuthTokenV2");

				return "AuthToken " + authToken;

			}
			catch (Exception ex)
			{
				// Any failure while building is logged and swallowed, so callers get "" instead of
				// an exception and must check for it.
				log_.AppendString(VerboseLevel.alwaysLog, "Exception AuthTokenV2::Generate(): " + ex.ToString());
			}

			return "";
		}

		public String generateHashSignature(String encodedHeaderJSON, String encodedPayLoadJSON, String apiSecret)
		{

			String message = encodedHeaderJSON + "." + encodedPayLoadJSON;

			var encoding = new System.Text.UTF8Encoding();
			HMACSHA256 sha256 = new HMACSHA256(encoding.GetBytes(apiSecret));
			byte[] hash = sha256.ComputeHash(encoding.GetBytes(message));

			return UrlSafe(Convert.ToBase64String(hash));
		}

		public String generateEncodedPayloadJSON(String accountCredential, String region)
		{

			// iat is the current UTC time in milliseconds since the Unix epoch, so each call
			// yields a different payload and signature.
			Object obj = new
			{
				accountCredential = accountCredential,
				region = region,
				iss = "AuthTokenV2",
				iat = new DateTimeOffset(System.DateTime.UtcNow).ToUnixTimeMilliseconds()
			};

			return objectToString(obj);
		}

		public String UrlSafe(String input)
		{
			// Only '+' and '/' are swapped for '-' and '_'; '=' padding stays in the output.
			return input.Replace('+', '-').Replace('/', '_');
		}

		public String objectToString(Object obj)
		{

			return UrlSafe(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj))));
		}

		public String generateEncodedJSONHeader()
		{

			Object obj = new
			{
				alg = "HS256",
				typ = "JWT"
			};

			return objectToString(obj);
		}
	}
}
