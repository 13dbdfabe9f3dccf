/*
 * These tests print a receipt or label from a portal answer and read back what actually printed.
 * Printed notes the PDFs already present, runs the print, then polls for a new PDF and extracts
 * its text. Two more tests cover a grab refused for text after its root and the error post made
 * when the printer is not valid.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace KioskCardService.Tests
{
    /// <summary>
    /// The receipt and label printers are CUPS's PDF printer (cups-pdf), which leaves each print as a
    /// PDF in $HOME/PDF.
    /// </summary>
    public class PrintTests : KioskTest
    {
        /// <summary>
        /// Runs the print and returns the text of the PDF it left, once that is whole.
        /// </summary>
        static string Printed(Action print)
        {
            // The PDF folder may not exist until the first print, so the listing falls back to an
            // empty array.
            string pdfs = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            Func<string[]> files = () => Directory.Exists(pdfs) ? Directory.GetFiles(pdfs, "*.pdf") : new string[0];
            // Taken before printing so Except picks out only new files, even when earlier prints
            // left PDFs behind.
            string[] before = files();

            print();
            // Polls every 200 ms for up to 20 seconds. A PDF still being written yields no text or
            // a non-zero exit, so it is tried again on the next pass.
            for (Stopwatch waited = Stopwatch.StartNew(); waited.ElapsedMilliseconds < 20000; Thread.Sleep(200))
            {
                foreach (string pdf in files().Except(before))
                {
                    Process pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "-raw \"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
                    // Output is read to the end before WaitForExit, so a full output pipe cannot
                    // stall pdftotext.
                    string text = pdftotext.StandardOutput.ReadToEnd();
                    pdftotext.WaitForExit();

                    if (pdftotext.ExitCode == 0 && text.Trim().Length > 0)
                    {
                        return text;
                    }
                }
            }
            // On timeout the empty text makes the test's Contains assertions fail.
            return "";
        }

        [Fact]
        public void ReceiptPrintsThePortalsReceipt()
        {
            Config config = Settings();
            Portal.Answer("kiosk_receipt_query.php", "<KioskReceiptQuery><KioskReceiptQueryResult>SUCCESS</KioskReceiptQueryResult><KioskReceiptPracticeName>South Park Pediatrics</KioskReceiptPracticeName><KioskReceiptTotal>$35.00</KioskReceiptTotal><KioskReceiptCardNumber>Card ending with 5992</KioskReceiptCardNumber><KioskReceiptAID>A0000000031010</KioskReceiptAID><KioskReceiptVerbiage>I agree to pay</KioskReceiptVerbiage></KioskReceiptQuery>");

            string text = Printed(() => new ReceiptPrint().Process(config, log));

            Assert.Contains("South Park Pediatrics", text);
            Assert.Contains("$35.00", text);
            Assert.Contains("Card ending with 5992", text);
            Assert.Equal("kiosk_scanner_id=kiosk1", Portal.Body("kiosk_receipt_query.php"));
        }

        [Fact]
        public void ReceiptGrabRefusesAnAnswerWithTextAfterIt()
        {
            // Text after the closing root tag must make StartPost mark the grab as failed.
            Portal.Answer("kiosk_receipt_query.php", "<KioskReceiptQuery><KioskReceiptQueryResult>SUCCESS</KioskReceiptQueryResult></KioskReceiptQuery> trailing");
            KioskReceiptGrab broken = new KioskReceiptGrab();

            broken.StartPost(Settings(), log);

            Assert.False(broken.success);
        }

        [Fact]
        public void LabelPrintsThePortalsLabel()
        {
            // Sets the template path, grab address and printer name for this test; Settings
            // rewrites the config file on each call.
            Config config = Settings("labelPath", "label.txt", "postLabelGrab", "http://127.0.0.1:8370/portal/kiosk_label_query.php", "labelPrinterName", "LabelPrinter");
            Portal.Answer("kiosk_label_query.php", "<KioskLabelQuery><KioskLabelQueryResult>SUCCESS</KioskLabelQueryResult><KioskLabelTodaysDate>12/13/2026</KioskLabelTodaysDate><KioskLabelAccountNumber>1234</KioskLabelAccountNumber><KioskLabelDob>04/12/68</KioskLabelDob><KioskLabelInsurance>BCBS CNY</KioskLabelInsurance><KioskLabelPatientName>Stan Marsh</KioskLabelPatientName></KioskLabelQuery>");

            string text = Printed(() => new LabelPrint().Process(config, log));

            Assert.Contains("Stan Marsh", text);
            Assert.Contains("1234", text);
        }

        [Fact]
        public void PrintingWithoutAValidPrinterPostsTheReceiptError()
        {
            // An empty printer name is not valid, so no grab is made; label printing without its
            // printer is not set up at all.
            Config config = Settings("printerName", "");

            new ReceiptPrint().Process(config, log);

            Assert.Equal(new[] { "kiosk_receipt_error.php" }, Portal.Pages());
            // The exact body is pinned, including the form of the message value.
            Assert.Equal("kiosk_scanner_id=kiosk1&printer_error=invalid_printer&message=\"%22", Portal.Body("kiosk_receipt_error.php"));
            Assert.Throws<NotImplementedException>(() => new LabelPrint().Process(config, log));
        }
    }
}
