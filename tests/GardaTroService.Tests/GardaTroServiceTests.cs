/*
 * These tests drive one shared service worker over its named pipe. The constructor starts the
 * worker once per run through a subclass that can call OnStart. Each test then encrypts a JSON
 * request and sends it through the pipe client. It checks the decoded reply and, where a sale
 * fails, that the same worker still serves the next one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

// The pipe name is fixed, so the tests that use it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardaTroService.Tests
{
    /// <summary>
    /// One worker, started by the service's OnStart, serves every sale in one working folder; the
    /// Norrimex stand-in plays the program at the other end of the pipe.
    /// </summary>
    public class GardaTroServiceTests
    {
        /// <summary>
        /// Lets a test call OnStart, with empty arguments, to start the worker in-process.
        /// </summary>
        class Service : ServiceMain
        {
            public Service() : base(new string[0]) { }
            public void Start() { OnStart(new string[0]); }
        }

        /// <summary>
        /// Static, so every test instance shares one random folder and the worker's log files in
        /// it.
        /// </summary>
        static readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Set once the worker runs; xUnit builds a new instance per test, so this flag keeps later
        /// constructors from starting a second worker.
        /// </summary>
        static bool worker_waits;

        public GardaTroServiceTests()
        {
            Directory.CreateDirectory(folder);
            // Files the service opens by relative name then land in this folder, where the quit
            // test reads the logs.
            Directory.SetCurrentDirectory(folder);

            if (!worker_waits)
            {
                new Service().Start();
                worker_waits = true;
            }
        }

        static string DataIn(string amount)
        {
            return JsonConvert.SerializeObject(new DataIn { tracker_id = 56, account_code = "ACC", token = "TOK", merchant_id = "123", ref_id = "1234", amount = amount, first_name = "José", last_name = "Marsh" });
        }

        /// <summary>
        /// Send gets no extra message here; any exception it throws reaches the test, as the
        /// unreadable-request case relies on.
        /// </summary>
        static DataOut Sale(byte[] data_in)
        {
            return JsonConvert.DeserializeObject<DataOut>(NorrimexPipe.Program.Send(data_in, null));
        }

        [Fact]
        public void SaleReturnsTheApprovedAmountAndTheNamesSent()
        {
            // The amount carries a currency sign and a thousands separator and must still come
            // back as 1012.50.
            DataOut data_out = Sale(Cryptography.AES.EncryptStreamDataOut(DataIn("$1,012.50")));

            Assert.True(data_out.transaction_approved);
            Assert.Equal(7, data_out.event_type);
            Assert.Equal(1012.50M, data_out.transaction_amount);
            Assert.Equal(56, data_out.tracker_id);
            Assert.Equal("José", data_out.first_name);
            Assert.Equal("Marsh", data_out.last_name);

            // service_log is Base64 UTF-8 text; once decoded it must show the transaction step but
            // not the token, last name or card number.
            string service_log = Encoding.UTF8.GetString(Convert.FromBase64String(data_out.service_log));
            Assert.Contains("Do Transaction.", service_log);
            Assert.DoesNotContain("TOK", service_log);
            Assert.DoesNotContain("Marsh", service_log);
            Assert.DoesNotContain(data_out.card_number, service_log);
        }

        [Fact]
        public void AmountThatIsNotANumberIsRefusedAndTheWorkerServesTheNextSale()
        {
            DataOut data_out = Sale(Cryptography.AES.EncryptStreamDataOut(DataIn("twelve")));
            DataOut next = Sale(Cryptography.AES.EncryptStreamDataOut(DataIn("1")));

            Assert.Equal("Invalid Amount", data_out.service_message);
            Assert.Equal(-1, data_out.event_type);
            Assert.False(data_out.transaction_approved);
            Assert.True(next.transaction_approved);
        }

        [Fact]
        public async Task ConnectionClosedOrDataInUnreadRunsNoSaleAndTheWorkerServesTheNextSale()
        {
            DataOut before = Sale(Cryptography.AES.EncryptStreamDataOut(DataIn("1")));
            // Holds the worker's pipe name and disposes the stream as soon as the worker connects,
            // so the connection closes with no request read.
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("NorrimexGardaTroServicePipe", PipeDirection.InOut))
            {
                pipe.WaitForConnection();
            }
            Assert.ThrowsAny<IOException>(() => Sale(Cryptography.AES.EncryptStreamDataOut("not a DataIn")));
            // Run on a task so a worker that hangs fails the test after 20 seconds instead of
            // blocking it.
            Task<DataOut> after = Task.Run(() => Sale(Cryptography.AES.EncryptStreamDataOut(DataIn("2"))));

            Assert.Same(after, await Task.WhenAny(after, Task.Delay(20000)));
            // Ids rise by one per sale, so this shows neither failed exchange ran a sale.
            Assert.Equal(before.transaction_id + 1, (await after).transaction_id);
        }

        [Fact]
        public void DataInModeFromGardaTroConfigIsHonoured()
        {
            try
            {
                // Switches the request mode to CBC so the block-encrypted request below must
                // decode; finally restores CTR, which later stream-encrypted tests need.
                File.WriteAllText(@"C:\norrimex\GardaTro\GardaTroConfig.ini", "<GardaTroConfig><DataInMode>CBC</DataInMode></GardaTroConfig>");
                new Config().Read();

                DataOut data_out = Sale(Cryptography.AES.EncryptBlockDataOut(DataIn("5")));

                Assert.Equal(5M, data_out.transaction_amount);
            }
            finally
            {
                File.WriteAllText(@"C:\norrimex\GardaTro\GardaTroConfig.ini", "<GardaTroConfig><DataInMode>CTR</DataInMode></GardaTroConfig>");
                new Config().Read();
            }
        }

        [Fact]
        public async Task QuitWhileTheSaleWaitsOnTheTerminalAbortsTheSaleAndTheWorkerServesTheNextSale()
        {
            NorrimexPipe.Program.Send(Cryptography.AES.EncryptStreamDataOut(DataIn("20.00")), "QUIT");
            Task<DataOut> next = Task.Run(() => Sale(Cryptography.AES.EncryptStreamDataOut(DataIn("3"))));

            string log = "";
            // Every 100 ms for up to 10 seconds, all .log files are joined and searched for the
            // abort line.
            for (Stopwatch waited = Stopwatch.StartNew(); !log.Contains("Main Thread Aborted.") && waited.ElapsedMilliseconds < 10000; Thread.Sleep(100))
            {
                log = string.Concat(Directory.GetFiles(folder, "*.log").Select(Read));
            }

            Assert.Contains("Quit message received from Norrimex.\n", log);
            Assert.Contains("Main Thread Aborted.", log);
            Assert.Same(next, await Task.WhenAny(next, Task.Delay(20000)));
            Assert.True((await next).transaction_approved);
        }

        static string Read(string path)
        {
            // FileShare.ReadWrite lets this read succeed while the worker still holds the log open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
