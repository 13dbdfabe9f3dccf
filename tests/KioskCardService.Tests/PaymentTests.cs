/*
 * These tests run each payment platform end to end against the recording portal from KioskTest.
 * Grab queues a payment-query answer that names the platform, reference id and paperless flag,
 * runs the grab, and returns it for one platform class. Assertions read the pages posted in order
 * and the bodies sent to the result, success and failure pages. They also check the JSON result
 * taken from those bodies and the shared log file. AfterASale gives a config that still holds
 * values from an earlier sale, to show a new sale does not reuse them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GardaTroService;
using KioskCardService.OpenEdge;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace KioskCardService.Tests
{
    /// <summary>
    /// The payment as OnFileAlarm runs it: the grab, then the platform its environment names.
    /// </summary>
    public class PaymentTests : KioskTest
    {
        /// <summary>
        /// Page names as the portal records them, the last URL segment of each request.
        /// </summary>
        const string Success = "kiosk_payment_success.php";
        const string Failure = "kiosk_payment_failure.php";
        const string Result = "kiosk_payment_result.php";

        KioskEPGrab Grab(Config config, string environment, string refId, string paperless = "-1")
        {
            // The redirects are sent percent-encoded, and the first test expects the grab to keep
            // them that way. The address needs &amp; because a bare ampersand would make the
            // answer invalid XML.
            Portal.Answer("kiosk_payment_query.php", "<KioskPaymentQuery><KioskPaymentQueryResult>SUCCESS</KioskPaymentQueryResult><KioskGardaTroEnvironment>" + environment
                + "</KioskGardaTroEnvironment><KioskGardaTroAccount>ACC</KioskGardaTroAccount><KioskGardaTroToken>TOK</KioskGardaTroToken><KioskGardaTroMerchant>123</KioskGardaTroMerchant><KioskGardaTroRefId>" + refId
                + "</KioskGardaTroRefId><KioskGardaTroFirstName>Stan</KioskGardaTroFirstName><KioskGardaTroLastName>Marsh</KioskGardaTroLastName><KioskGardaTroAddress1>1 Main St &amp; 2nd Ave</KioskGardaTroAddress1><KioskGardaTroAmount>12.50</KioskGardaTroAmount><KioskGardaTroSessionKey>OpenEdge1</KioskGardaTroSessionKey><KioskGardaTroPaperless>" + paperless + "</KioskGardaTroPaperless>"
                + "<KioskGardaTroSuccessRedirect>http%3A%2F%2F127.0.0.1%3A8370%2Fportal%2Fkiosk_payment_success.php%3Fpaid%3D1</KioskGardaTroSuccessRedirect><KioskGardaTroFailRedirect>http%3A%2F%2F127.0.0.1%3A8370%2Fportal%2Fkiosk_payment_failure.php%3Fpaid%3D0</KioskGardaTroFailRedirect></KioskPaymentQuery>");
            KioskEPGrab grab = new KioskEPGrab();
            grab.StartPost(config, log);
            return grab;
        }

        /// <summary>
        /// A config that an earlier sale has left with its failure address and result parameters.
        /// </summary>
        static Config AfterASale()
        {
            Config config = Settings();
            // Neither this failure address nor "tracker_id=55" may reach a later sale's posts.
            config.postURIEPFailure = "http://127.0.0.1:8370/portal/kiosk_payment_failure.php?paid=0";
            config.postAdditionalParams = "&tracker_id=55&ep_result=earlier";
            return config;
        }

        static DataOut EpResult(string page)
        {
            string body = Portal.Body(page);
            // The result JSON follows the 11-character marker "&ep_result=" to the end of the
            // body. It is percent-encoded, so it is unescaped before parsing.
            return JsonConvert.DeserializeObject<DataOut>(Uri.UnescapeDataString(body.Substring(body.IndexOf("&ep_result=") + 11)));
        }

        static string Decoded(string page)
        {
            return Uri.UnescapeDataString(Portal.Body(page));
        }

        [Fact]
        public void GrabIsParsedAndTheSdkSaleIsApprovedOnTheTerminal()
        {
            Config config = Settings();
            // For this platform the reference "1234T56" must post tracker_id 56; plain "1234"
            // posts 0.
            KioskEPGrab grab = Grab(config, "GARDATRO SDK TEST", "1234T56");

            new GardaTroSDK(grab, config, log).Launch();

            Assert.True(grab.success);
            Assert.Equal("GARDATRO SDK TEST", grab.environment);
            Assert.Equal("1234T56", grab.refId);
            Assert.Equal("http%3A%2F%2F127.0.0.1%3A8370%2Fportal%2Fkiosk_payment_success.php%3Fpaid%3D1", grab.successRedirect);
            // The order is part of the check: query first, then the result page, then the success
            // redirect.
            Assert.Equal(new[] { "kiosk_payment_query.php", Result, Success }, Portal.Pages());
            Assert.Equal("kiosk_scanner_id=kiosk1", Portal.Body(Result));
            Assert.StartsWith("paid=1&tracker_id=56&ep_result=", Portal.Body(Success));
            DataOut result = EpResult(Success);
            Assert.True(result.transaction_approved);
            Assert.Equal(12.50M, result.transaction_amount);
            Assert.Equal("Stan", result.first_name);
            // The log is set to include PHI, yet the token must still be masked as "****".
            Assert.Contains("\"gardatro_token\":\"****\"", LogText());
            Assert.DoesNotContain("\"gardatro_token\":\"TOK\"", LogText());
        }

        [Fact]
        public void SdkSaleWithoutTrackerIdRunsAndPostsNoneOfAnEarlierSalesParameters()
        {
            Config config = AfterASale();

            new GardaTroSDK(Grab(config, "GARDATRO SDK", "1234"), config, log).Launch();

            // The earlier sale's extra parameters must not be appended to the result post.
            Assert.Equal("kiosk_scanner_id=kiosk1", Portal.Body(Result));
            Assert.StartsWith("paid=1&tracker_id=0&ep_result=", Portal.Body(Success));
        }

        [Fact]
        public void MeetInTheCloudSaleIsApprovedByTheCloudApi()
        {
            Config config = Settings();

            Assert.True(new MeetInTheCloud(Grab(config, "OPENEDGE MEETINTHECLOUD", "77"), config, log).DoTransaction());

            Assert.Equal(new[] { "kiosk_payment_query.php", Result, Success }, Portal.Pages());
            // The success post carries the cloud request and the cloud's JSON response, both
            // percent-encoded.
            Assert.StartsWith("paid=1&tracker_id=77&cloud_request=", Decoded(Success));
            Assert.Contains("&cloud_response={\"reference_id\":\"77\",\"amount\":\"12.50\",\"status\":\"APPROVED\"}", Decoded(Success));
        }

        [Fact]
        public void EdgeExpressTestSaleSetsTestModeAndIsApprovedByTheLocalRcmOnItsPort()
        {
            Config config = Settings();
            // The local RCM port comes from this settings file, so 21114 must appear in the logged
            // Initialize URL. Deleting the registry key first makes the "Test" value checked below
            // come from this sale.
            File.WriteAllText(@"C:\programdata\xpresslink2\sharedusersettings.xml", "<SharedUserSettings><Software><OpenEdge><RCM><CurrentUserPort>21114</CurrentUserPort></RCM></OpenEdge></Software></SharedUserSettings>");
            Registry.CurrentUser.DeleteSubKey("Software\\XLCloud", false);

            Assert.True(new EdgeExpress(Grab(config, "OPENEDGE", "78", "0"), config, log).DoTransaction());

            Assert.Equal(new[] { "kiosk_payment_query.php", Result, Success }, Portal.Pages());
            Assert.Contains("&edge_response=jsonpResponse({\"ORDERID\":\"78\",\"APPROVEDAMOUNT\":\"12.50\",\"RESULTMSG\":\"APPROVED\"})", Decoded(Success));
            Assert.Contains("https://localsystem.paygateway.com:21114/RcmService.svc/Initialize", LogText());
            Assert.Equal("Test", Registry.CurrentUser.OpenSubKey("Software\\XLCloud").GetValue("TestMode"));
        }

        [Fact]
        public void DirectSaleIsApprovedOnTheTerminalService()
        {
            Config config = Settings();

            new GardaTroAjax(Grab(config, "GARDATRO DIRECT", "1234T56"), config, log).Launch();

            Assert.DoesNotContain(Failure, Portal.Pages());
            // Unlike the SDK sale, this result post adds a 32-hex-digit session key.
            Assert.Matches("^kiosk_scanner_id=kiosk1&session_key=[0-9a-f]{32}$", Portal.Body(Result));
            Assert.StartsWith("paid=1&tracker_id=56&ep_result=", Portal.Body(Success));
            DataOut result = EpResult(Success);
            Assert.Equal(7, result.event_type);
            // The posted transaction id must also appear in a TxID element in the log.
            Assert.Contains("<TxID>" + result.transaction_id + "</TxID>", LogText());
            Assert.Equal(12.50M, result.transaction_amount);
            Assert.DoesNotContain("\"gardatro_token\":\"TOK\"", LogText());

            // A second sale with the same config must post tracker_id 0 rather than keep 56 from
            // the first.
            new GardaTroAjax(Grab(config, "GARDATRO DIRECT", "1234"), config, log).Launch();

            Assert.Matches("^kiosk_scanner_id=kiosk1&session_key=[0-9a-f]{32}$", Portal.Body(Result));
            Assert.StartsWith("paid=1&tracker_id=0&ep_result=", Portal.Body(Success));
        }

        [Fact]
        public void CancelEndsTheSdkSaleWaitingOnTheTerminal()
        {
            Config config = Settings();
            GardaTroSDK sdk = new GardaTroSDK(Grab(config, "GARDATRO SDK TEST", "1234T56"), config, log);
            sdk.Cancel();
            // Launch runs on its own thread so the test can cancel while the sale waits on the
            // terminal.
            Thread sale = new Thread(sdk.Launch);
            sale.Start();

            // Waits up to 10 seconds for the result post, then 300 ms more before cancelling.
            // SpinUntil's return is ignored, so the Join and failure post below catch a sale that
            // never got there.
            SpinWait.SpinUntil(() => Portal.Pages().Contains(Result), 10000);
            Thread.Sleep(300);
            sdk.Cancel();

            // The cancel must end Launch within 10 seconds, and the sale must post a refusal to
            // the failure page.
            Assert.True(sale.Join(10000));
            DataOut result = EpResult(Failure);
            Assert.False(result.transaction_approved);
            Assert.Equal("Transaction cancelled", result.error_message);
        }

        [Fact]
        public async Task CancelOfTheOtherPlatforms()
        {
            Config config = Settings();

            // Only logs its reset and unlock responses, which are checked below.
            new GardaTroVerifone(log).Process();
            MeetInTheCloud cloud = new MeetInTheCloud(Grab(config, "OPENEDGE MEETINTHECLOUD", "79"), config, log);
            cloud.Cancel();
            cloud.DoTransaction();
            // This Cancel is awaited and must return true. The log must show CancelTransaction
            // sent for session 1.
            bool edge = await new EdgeExpress(Grab(config, "OPENEDGE", "80"), config, log).Cancel();

            Assert.Contains("Verifone Reset response: 1|Emv Reader Locked", LogText());
            Assert.Contains("Verifone Unlock response: 1|Lock Removed", LogText());
            // The failure page is expected to record an HTTP request ended by cancellation.
            Assert.Contains("&edge_response=Exception OpenEdge::HttpRequest(): System.Threading.Tasks.TaskCanceledException", Decoded(Failure));
            Assert.True(edge);
            Assert.Contains("/RcmService.svc/Update?updateParameters=/CancelTransaction%20/SessionId:1", LogText());
        }
    }
}
