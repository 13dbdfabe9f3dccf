/*
 * These tests follow a card scan through the portal. A scan query returns the card type, GUID and
 * session id, a poke follows, and a post sends the scan's XML and image back under that session.
 * SimulatedScan runs that sequence with simulator values, while the license test drives the
 * scanner class on files it places in a tray folder. Other tests cover the error post, answers
 * refused for content after the root, a simulator mode that reads a local file instead of the
 * portal, and the error report.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using Xunit;

namespace KioskCardService.Tests
{
    /// <summary>
    /// The simulated scan as the service's StartScan runs it: query, poke, then the simulator's post.
    /// </summary>
    public class ScanTests : KioskTest
    {
        /// <summary>
        /// The post is built from the query so it carries the query's session id and GUID;
        /// FillSimulatorValues supplies the card data.
        /// </summary>
        KioskQuery SimulatedScan(Config config)
        {
            KioskQuery query = new KioskQuery();
            query.StartPost(config, log);
            new KioskPoke().StartPost(config, log);
            KioskPost post = new KioskPost(query);
            post.FillSimulatorValues();
            post.StartPost(config, log);
            return query;
        }

        [Fact]
        public void ScannerSimulatorPostsItsCardToThePortal()
        {
            // In mode 2 all three pages are still posted to the portal, unlike mode 3 further
            // down.
            Config config = Settings("simulatorMode", "2");
            // Scan type 1 must map to the insurance card type; 0 maps to a license.
            Portal.Answer("kiosk_scan_query.php", "<KioskScanQuery><KioskScanQueryResult>SUCCESS</KioskScanQueryResult><KioskScanType>1</KioskScanType><KioskScanGUID>guid-7</KioskScanGUID><KioskScanSessionId>session-7</KioskScanSessionId></KioskScanQuery>");
            Portal.Answer("kiosk_scan_post.php", "<KioskScanPost><KioskScanPostResult>SUCCESS</KioskScanPostResult></KioskScanPost>");

            KioskQuery query = SimulatedScan(config);

            Assert.True(query.success);
            Assert.Equal(AcuantCardScan.ScanType.insCard, query.type);
            Assert.Equal(new[] { "kiosk_scan_query.php", "kiosk_scan_poke.php", "kiosk_scan_post.php" }, Portal.Pages());
            Assert.Equal("kiosk_scanner_id=kiosk1", Portal.Body("kiosk_scan_poke.php"));
            // The body is URL-encoded; decoding it exposes the XML, whose image is Base64 text.
            string body = WebUtility.UrlDecode(Portal.Body("kiosk_scan_post.php"));
            Assert.StartsWith("kiosk_scanner_id=kiosk1&kiosk_scan_session_id=session-7&kiosk_scan_guid=guid-7&kiosk_scan_data=<KioskScanPost><Image>/9j/", body);
            Assert.Contains("<FirstName>Eric</FirstName><LastName>Cartman</LastName>", body);
            Assert.Contains("<ExpireDate>20301231</ExpireDate><EffectiveDate>20200101</EffectiveDate>", body);
            Assert.Contains("<ins_addr><street>PO Box 4000</street><street2 /><city>Denver</city><state>CO</state><zip>80202</zip></ins_addr>", body);
            Assert.DoesNotContain("kiosk_scan_error", body);
            Assert.Contains("KioskScanPost transaction successful.", LogText());
        }

        [Fact]
        public void ScannedLicenseIsPostedWithItsFieldsAndTheImageResized()
        {
            Config config = Settings();
            Portal.Answer("kiosk_scan_query.php", "<KioskScanQuery><KioskScanQueryResult>SUCCESS</KioskScanQueryResult><KioskScanType>0</KioskScanType><KioskScanGUID>guid-9</KioskScanGUID><KioskScanSessionId>session-9</KioskScanSessionId></KioskScanQuery>");
            Directory.CreateDirectory("tray");
            // A blank 1000 by 640 card; after the scan ocr.jpg must be 500 by 640.
            using (Bitmap card = new Bitmap(1000, 640))
            {
                card.Save(Path.Combine("tray", "card.jpg"), ImageFormat.Png);
            }
            // Of the two birth dates, the post must carry dob2D, 05/26/1981, as 19810526.
            File.WriteAllLines(Path.Combine("tray", "card.txt"), new[] { "fname=Kyle", "lname=Broflovski", "dob=01/01/1900", "dob2D=05/26/1981", "zip=80440" });
            AcuantCardScan.CardScan scanner = new AcuantCardScan.CardScan(@"C:\norrimex\ocr\ocr.jpg", @"C:\norrimex\ocr\ocr-back.jpg", @"C:\norrimex\ocr\ocr-return.jpg");
            // Each poke the scanner raises is posted to the portal, which puts the poke between
            // the query and the post.
            scanner.PokeEvent += (sender, e) => new KioskPoke().StartPost(config, log);

            KioskQuery query = new KioskQuery();
            query.StartPost(config, log);
            AcuantCardScan.ScanInfo info = new AcuantCardScan.ScanInfo();
            info.type = query.type;
            // StartScan and ProcessLicenseScan fill info by reference before it is handed to the
            // post.
            scanner.StartScan(ref info, false);
            scanner.ProcessLicenseScan(ref info);
            KioskPost post = new KioskPost(query);
            post.SetScanInfo(info);
            post.DumpToLog(config, log);
            post.StartPost(config, log);

            Assert.Equal(0, scanner.PaperInTray);
            Assert.Equal(new[] { "kiosk_scan_query.php", "kiosk_scan_poke.php", "kiosk_scan_post.php" }, Portal.Pages());
            Assert.Equal("kiosk_scanner_id=kiosk1&kiosk_scan_session_id=session-9&kiosk_scan_guid=guid-9&kiosk_scan_data=<KioskScanPost><FirstName>Kyle</FirstName><LastName>Broflovski</LastName><Dob>19810526</Dob><Zip>80440</Zip><ExpireDate /></KioskScanPost>", WebUtility.UrlDecode(Portal.Body("kiosk_scan_post.php")));
            using (Image image = Image.FromFile(@"C:\norrimex\ocr\ocr.jpg"))
            {
                Assert.Equal(new Size(500, 640), image.Size);
            }
        }

        [Fact]
        public void InsuranceCardWhoseImageCantBeReadIsPostedWithTheScanError()
        {
            Config config = Settings();
            Portal.Answer("kiosk_scan_query.php", "<KioskScanQuery><KioskScanQueryResult>SUCCESS</KioskScanQueryResult><KioskScanType>1</KioskScanType><KioskScanGUID>guid-5</KioskScanGUID><KioskScanSessionId>session-5</KioskScanSessionId></KioskScanQuery>");
            KioskQuery query = new KioskQuery();
            query.StartPost(config, log);
            KioskPost post = new KioskPost(query);
            // With an error message set, the post sends kiosk_scan_error instead of
            // kiosk_scan_data.
            post.SetScanInfo(new AcuantCardScan.ScanInfo { image = @"C:\norrimex\ocr\ocr.jpg", errorMessage = "No card" });

            post.StartPost(config, log);

            Assert.StartsWith("kiosk_scanner_id=kiosk1&kiosk_scan_session_id=session-5&kiosk_scan_guid=guid-5&kiosk_scan_error=", Portal.Body("kiosk_scan_post.php"));
        }

        [Fact]
        public void PortalAnswersWithContentAfterTheirRootStartNoScanAndNoSale()
        {
            Config config = Settings();
            // Content after the root must fail both the scan query and the payment grab.
            Portal.Answer("kiosk_scan_query.php", "<KioskScanQuery><KioskScanQueryResult>SUCCESS</KioskScanQueryResult></KioskScanQuery><br/>");
            Portal.Answer("kiosk_payment_query.php", "<KioskPaymentQuery><KioskPaymentQueryResult>SUCCESS</KioskPaymentQueryResult></KioskPaymentQuery><br/>");
            KioskQuery query = new KioskQuery();
            KioskEPGrab grab = new KioskEPGrab();

            query.StartPost(config, log);
            grab.StartPost(config, log);

            Assert.False(query.success);
            Assert.False(grab.success);
        }

        [Fact]
        public void KioskSimulatorQueriesServiceSimTxtAndWritesImagetestHtml()
        {
            // In mode 3, before service_sim.txt exists, the query fails. Once it is written, its
            // three lines give the type, GUID and session id, and no portal page is requested.
            Config config = Settings("simulatorMode", "3");
            KioskQuery missing = new KioskQuery();
            missing.StartPost(config, log);
            File.WriteAllLines(@"C:\norrimex\ocr_service\service_sim.txt", new[] { "0", "guid-8", "session-8" });

            KioskQuery query = SimulatedScan(config);

            Assert.False(missing.success);
            Assert.True(query.success);
            Assert.Equal(AcuantCardScan.ScanType.license, query.type);
            Assert.Equal("session-8", query.sessionId);
            Assert.Empty(Portal.Pages());
            // The image goes into imagetest.html as a data URI instead of to the portal.
            Assert.StartsWith("<html><body><img src=\"data:image/jpeg;base64,/9j/", File.ReadAllText(@"C:\norrimex\ocr_service\imagetest.html"));
        }

        [Fact]
        public void ScannerErrorIsPostedOnceAndCleared()
        {
            Config config = Settings();

            // Each report is one post carrying the state's name as kiosk_error; no_error clears
            // it.
            new KioskError(OCRErrorState.scanner_disconnected).StartPost(config, log);
            Assert.Equal("kiosk_scanner_id=kiosk1&kiosk_error=scanner_disconnected", Portal.Body("kiosk_error.php"));

            new KioskError(OCRErrorState.no_error).StartPost(config, log);
            Assert.Equal("kiosk_scanner_id=kiosk1&kiosk_error=no_error", Portal.Body("kiosk_error.php"));
        }
    }
}
