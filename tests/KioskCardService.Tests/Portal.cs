using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using KioskCardService;

// The portal's address and the working folder are shared, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace KioskCardService.Tests
{
    /// <summary>
    /// Stands in for the practice portal at the address serviceConfig.ini names: records each
    /// request and answers with what the test set for its page, an empty page otherwise. The payment
    /// gateways' stand-in runs beside it, reached through its proxy and trusted through its folder.
    /// </summary>
    public class Portal
    {
        public class Request
        {
            public string Page;
            public string Query;
            public string Body;
        }

        public static readonly List<Request> Requests = new List<Request>();
        static readonly Dictionary<string, byte[]> answers = new Dictionary<string, byte[]>();
        static readonly HttpListener listener = new HttpListener();

        static Portal()
        {
            listener.Prefixes.Add("http://127.0.0.1:8370/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            PaymentGateways.Program.Start();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", PaymentGateways.Program.Folder);
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + PaymentGateways.Program.ProxyPort);
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + PaymentGateways.Program.ProxyPort);
        }

        public static void Reset()
        {
            lock (Requests)
            {
                Requests.Clear();
                answers.Clear();
            }
        }

        public static void Answer(string page, string text)
        {
            Answer(page, Encoding.UTF8.GetBytes(text));
        }

        public static void Answer(string page, byte[] content)
        {
            lock (Requests)
            {
                answers[page] = content;
            }
        }

        /// <summary>
        /// The body of the last post to the page, or null.
        /// </summary>
        public static string Body(string page)
        {
            lock (Requests)
            {
                return Requests.LastOrDefault(r => r.Page == page)?.Body;
            }
        }

        public static string[] Pages()
        {
            lock (Requests)
            {
                return Requests.Select(r => r.Page).ToArray();
            }
        }

        static void Serve()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string page = context.Request.Url.Segments.Last();
                byte[] answer;

                lock (Requests)
                {
                    Requests.Add(new Request { Page = page, Query = context.Request.Url.Query, Body = new StreamReader(context.Request.InputStream).ReadToEnd() });
                    answers.TryGetValue(page, out answer);
                }
                answer = answer ?? new byte[0];
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// Each test works in a temporary working folder of its own, where the service's Windows paths
    /// are plain file names, with the shipped serviceConfig.ini and a fresh portal.
    /// </summary>
    public abstract class KioskTest
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected readonly Log log;

        protected KioskTest()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Portal.Reset();
            log = new Log(@"C:\norrimex\ocr_service\", "testLog.txt");
            log.verboseLevel = VerboseLevel.verboseLogWithPHI;
        }

        /// <summary>
        /// Reads serviceConfig.ini with the given tags set, or removed where the value is null.
        /// </summary>
        protected static Config Settings(params string[] tagsAndValues)
        {
            XmlDocument settings = new XmlDocument();
            settings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "serviceConfig.ini"));

            for (int i = 0; i < tagsAndValues.Length; i += 2)
            {
                XmlNode node = settings.DocumentElement[tagsAndValues[i]] ?? settings.DocumentElement.AppendChild(settings.CreateElement(tagsAndValues[i]));

                if (tagsAndValues[i + 1] == null)
                {
                    settings.DocumentElement.RemoveChild(node);
                }
                else
                {
                    node.InnerText = tagsAndValues[i + 1];
                }
            }
            settings.Save(@"C:\norrimex\bin\ocr\serviceConfig.ini");

            Config config = new Config(@"C:\norrimex\bin\ocr\serviceConfig.ini");
            config.Read();
            return config;
        }

        protected static string Read(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        protected string LogText()
        {
            return Read(@"C:\norrimex\ocr_service\testLog.txt");
        }
    }
}
