using System;
using Xunit;

namespace KioskCardService.Tests
{
    public class PrintTests : KioskTest
    {
        [Fact]
        public void ReceiptGrabParsesThePortalsReceipt()
        {
            Config config = Settings();
            Portal.Answer("kiosk_receipt_query.php", "<KioskReceiptQuery><KioskReceiptQueryResult>SUCCESS</KioskReceiptQueryResult><KioskReceiptPracticeName>South Park Pediatrics</KioskReceiptPracticeName><KioskReceiptTotal>$35.00</KioskReceiptTotal><KioskReceiptCardNumber>Card ending with 5992</KioskReceiptCardNumber><KioskReceiptAID>A0000000031010</KioskReceiptAID><KioskReceiptVerbiage>I agree to pay</KioskReceiptVerbiage></KioskReceiptQuery>");
            KioskReceiptGrab receipt = new KioskReceiptGrab();
            receipt.StartPost(config, log);

            Portal.Answer("kiosk_receipt_query.php", "<KioskReceiptQuery><KioskReceiptQueryResult>SUCCESS</KioskReceiptQueryResult></KioskReceiptQuery> trailing");
            KioskReceiptGrab broken = new KioskReceiptGrab();
            broken.StartPost(config, log);

            Assert.True(receipt.success);
            Assert.Equal("South Park Pediatrics", receipt.practiceName);
            Assert.Equal("$35.00", receipt.receiptTotal);
            Assert.Equal("A0000000031010", receipt.emvApplicationId);
            Assert.Equal("I agree to pay", receipt.emvReceiptVerbiage);
            Assert.Equal("kiosk_scanner_id=kiosk1", Portal.Body("kiosk_receipt_query.php"));
            Assert.False(broken.success);
        }

        [Fact]
        public void LabelGrabParsesThePortalsLabel()
        {
            Config config = Settings("postLabelGrab", "http://127.0.0.1:8370/portal/kiosk_label_query.php");
            Portal.Answer("kiosk_label_query.php", "<KioskLabelQuery><KioskLabelQueryResult>SUCCESS</KioskLabelQueryResult><KioskLabelTodaysDate>12/13/2026</KioskLabelTodaysDate><KioskLabelAccountNumber>1234</KioskLabelAccountNumber><KioskLabelDob>04/12/68</KioskLabelDob><KioskLabelInsurance>BCBS CNY</KioskLabelInsurance><KioskLabelPatientName>Stan Marsh</KioskLabelPatientName></KioskLabelQuery>");
            KioskLabelGrab label = new KioskLabelGrab();

            label.StartPost(config, log);

            Assert.True(label.success);
            Assert.Equal("Stan Marsh", label.patientName);
            Assert.Equal("1234", label.patientAcctNum);
            Assert.Equal("BCBS CNY", label.patientIns);
        }

        [Fact]
        public void PrintingWithoutAValidPrinterPostsTheReceiptError()
        {
            // Mono's printing throws for a printer name CUPS doesn't know; an empty name is simply
            // not valid.
            Config config = Settings("printerName", "");

            new ReceiptPrint().Process(config, log);

            Assert.Equal(new[] { "kiosk_receipt_error.php" }, Portal.Pages());
            Assert.Equal("kiosk_scanner_id=kiosk1&printer_error=invalid_printer&message=\"%22", Portal.Body("kiosk_receipt_error.php"));
            Assert.Throws<NotImplementedException>(() => new LabelPrint().Process(config, log));
        }
    }
}
