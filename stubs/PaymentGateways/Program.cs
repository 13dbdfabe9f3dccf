// Stand-in for the payment gateways and device services that KioskCardService's payment platforms
// call, none of which can be had here: the cloud sales API (api.paygateway.com, api.pit.paygateway.com),
// the local XpressLink RCM service (localsystem.paygateway.com), GardaTro's Authenticate
// (gardatro5.com) and the Verifone terminal's local service (https://localhost:8031).
// Usage: mono PaymentGateways.exe   (serves until Enter)
// The named hosts are served through an https proxy on 127.0.0.1:8371 (https_proxy and http_proxy
// set to http://127.0.0.1:8371 in the caller), localhost:8031 directly. The certificate for all of
// them is made with openssl at the first start, in the folder gateways beside the program; a Mono
// process started with XDG_CONFIG_HOME set to that folder trusts it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PaymentGateways
{
	public static class Program
	{
		public const int ProxyPort = 8371;

		public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateways");

		static X509Certificate2 certificate_;

		static readonly HashSet<string> sessions_ = new HashSet<string>();

		static int tx_id_ = 5000;

		static void Main(string[] args)
		{
			Start();
			Console.WriteLine("Serving: https_proxy=http://127.0.0.1:" + ProxyPort + " XDG_CONFIG_HOME=" + Folder + " (Enter stops)");
			Console.ReadLine();
		}

		public static void Start()
		{
			if (!File.Exists(Path.Combine(Folder, "server.pfx")))
			{
				MakeCertificate();
			}
			certificate_ = new X509Certificate2(Path.Combine(Folder, "server.pfx"), "");

			Listen(ProxyPort, true);
			Listen(8031, false);
		}

		/// <summary>
		/// A CA, trusted through the folder's .mono/new-certs/Trust, and a server certificate signed
		/// by it for every name served, in a .pfx that Mono can read.
		/// </summary>
		static void MakeCertificate()
		{
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, "san.ext"), "subjectAltName=DNS:api.paygateway.com,DNS:api.pit.paygateway.com,DNS:localsystem.paygateway.com,DNS:gardatro5.com,DNS:localhost,IP:127.0.0.1\n");

			Openssl("req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=PaymentGatewaysCA -keyout ca.key -out ca.pem");
			Openssl("req -newkey rsa:2048 -nodes -subj /CN=localhost -keyout server.key -out server.csr");
			Openssl("x509 -req -days 3650 -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -extfile san.ext -out server.pem");

			string trust = Path.Combine(Folder, ".mono", "new-certs", "Trust");
			Directory.CreateDirectory(trust);
			File.Copy(Path.Combine(Folder, "ca.pem"), Path.Combine(trust, Openssl("x509 -noout -subject_hash -in ca.pem").Trim() + ".0"), true);

			Openssl("pkcs12 -export -in server.pem -inkey server.key -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg SHA1 -out server.pfx");
		}

		static string Openssl(string arguments)
		{
			Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true });
			string output = openssl.StandardOutput.ReadToEnd();
			openssl.WaitForExit();

			if (openssl.ExitCode != 0)
			{
				throw new InvalidOperationException("openssl " + arguments + " failed");
			}
			return output;
		}

		static void Listen(int port, bool proxy)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();

			new Thread(() =>
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client, proxy)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Through the proxy a connection starts with CONNECT host:port; then TLS as that host, and
		/// requests until the caller closes.
		/// </summary>
		static void Serve(TcpClient client, bool proxy)
		{
			using (client)
			{
				try
				{
					Stream stream = client.GetStream();
					string host = "localhost";

					if (proxy)
					{
						host = ReadHead(stream)[0].Split(' ')[1].Split(':')[0];
						Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
					}

					SslStream tls = new SslStream(stream);
					tls.AuthenticateAsServer(certificate_, false, SslProtocols.Tls12, false);

					for (string[] head; (head = ReadHead(tls)) != null; )
					{
						string length = head.FirstOrDefault(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
						byte[] body = new byte[length == null ? 0 : int.Parse(length.Substring(15).Trim())];

						for (int done = 0, read; done < body.Length; done += read)
						{
							if ((read = tls.Read(body, done, body.Length - done)) <= 0)
							{
								return;
							}
						}

						string answer = Answer(new Uri("https://" + host + head[0].Split(' ')[1]), Encoding.UTF8.GetString(body));
						byte[] content = Encoding.UTF8.GetBytes(answer ?? "");

						Write(tls, (answer == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + content.Length + "\r\n\r\n");
						tls.Write(content, 0, content.Length);
						tls.Flush();
					}
				}
				catch (IOException)
				{
				}
				catch (XmlException)
				{
					// A request it can't read ends the connection with no answer.
				}
			}
		}

		/// <summary>
		/// The answer of each endpoint, computed from the request; null for a path not served.
		/// </summary>
		static string Answer(Uri uri, string body)
		{
			switch (uri.AbsolutePath)
			{
				case "/transactions/cardpresent/sales":
					JObject sale = JObject.Parse(body);
					return JsonConvert.SerializeObject(new { reference_id = (string)sale["reference_id"], amount = (string)sale["payment"]["amount"], status = Approves((string)sale["payment"]["amount"]) ? "APPROVED" : "Declined by Host" });

				case "/RcmService.svc/Initialize":
					XElement request = XElement.Parse(Parameter(uri, "xl2Parameters"));
					return "jsonpResponse(" + JsonConvert.SerializeObject(new { ORDERID = (string)request.Element("ORDERID"), APPROVEDAMOUNT = (string)request.Element("AMOUNT"), RESULTMSG = Approves((string)request.Element("AMOUNT")) ? "APPROVED" : "Declined by Host" }) + ")";

				case "/RcmService.svc/Update":
					return "jsonpResponse(" + JsonConvert.SerializeObject(new { UPDATE = Parameter(uri, "updateParameters"), RESULTMSG = "OK" }) + ")";

				case "/APIcardProcREST/v1.0.0/Authenticate":
					JObject login = JObject.Parse(body);
					bool known = !string.IsNullOrEmpty((string)login["account_code"]) && !string.IsNullOrEmpty((string)login["token"]);
					string key = known ? Guid.NewGuid().ToString("N") : "";
					lock (sessions_)
					{
						if (known)
						{
							sessions_.Add(key);
						}
					}
					return JsonConvert.SerializeObject(new { AuthenticateResult = new { FunctionOk = true, ErrCode = 0, ErrMsg = "", AuthSuccess = known, RespMsg = known ? "Authenticated" : "Unknown account", SessKey = key } });

				case "/VerifoneSVC/service/GetCard":
					string option = Parameter(uri, "Option");
					return option == "10" ? "1|Emv Reader Locked" : option == "911" ? "1|Lock Removed" : "0|Unknown Option";

				case "/VerifoneSVC/service/GetEmvJson":
					bool session;
					lock (sessions_)
					{
						session = sessions_.Contains(Parameter(uri, "SessKey") ?? "");
					}
					string amount = Parameter(uri, "Amount");
					string args = session
						? "<WidgetArgs><TxEventTyp>TxApproved</TxEventTyp><RespMsg>APPROVAL</RespMsg><ApprovedAmt>" + (string.IsNullOrEmpty(amount) ? "0" : (string)JObject.Parse(amount)["totalAmt"]) + "</ApprovedAmt><TxID>" + Interlocked.Increment(ref tx_id_) + "</TxID><ErrCode>0</ErrCode><Mask>XXXXXXXXXXXX1111</Mask><cardType>VISA</cardType></WidgetArgs>"
						: "<WidgetArgs><TxEventTyp>TxDeclined</TxEventTyp><RespMsg>DECLINED</RespMsg><ErrCode>1</ErrCode><ErrMsg>Invalid session key</ErrMsg></WidgetArgs>";
					return "\"" + BitConverter.ToString(Encoding.UTF8.GetBytes(args)).Replace("-", "") + "\"";
			}
			return null;
		}

		static bool Approves(string amount)
		{
			decimal value;
			return decimal.TryParse(amount, out value) && value > 0;
		}

		static string Parameter(Uri uri, string name)
		{
			string pair = uri.Query.TrimStart('?').Split('&').FirstOrDefault(p => p.StartsWith(name + "="));
			return pair == null ? null : WebUtility.UrlDecode(pair.Substring(name.Length + 1));
		}

		/// <summary>
		/// The request or status line and the header lines, read up to the empty line; null when
		/// the caller has closed.
		/// </summary>
		static string[] ReadHead(Stream stream)
		{
			List<byte> head = new List<byte>();

			while (head.Count < 4 || head[head.Count - 1] != '\n' || head[head.Count - 3] != '\n')
			{
				int b = stream.ReadByte();

				if (b < 0)
				{
					return null;
				}
				head.Add((byte)b);
			}
			return Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
		}

		static void Write(Stream stream, string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
