/*
 * Prints a payment receipt on the configured receipt printer. Process fetches the receipt data
 * through KioskReceiptGrab and, only when that succeeds, calls Print, which raises OnPrintPage.
 * OnPrintPage works out the print width and line height, then runs four section printers in order:
 * header, payment details, EMV details and signature block. Each section takes the current pen
 * position and returns it moved down, so the next section starts below it. Rows whose optional
 * values are empty are skipped, and printer problems are posted as KioskReceiptError messages
 * rather than thrown.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace KioskCardService
{
    class ReceiptPrint : PrintDocument
    {
        /// <summary>
        /// Gap between the label and value columns, as a fraction of the label width; a 100-unit
        /// label gives a 15-unit gap.
        /// </summary>
        const double m_transSpacer = 0.15;
        /// <summary>
        /// Space after the practice name, in multiples of the text line height; 1.75 lines at a
        /// 16-unit line height gives 28.
        /// </summary>
        const double m_headerAddrSpacer = 1.75;
        /// <summary>
        /// Space between the header block and the payment details, also in line heights.
        /// </summary>
        const double m_headerPaymentSpacer = 2.00;
        /// <summary>
        /// A printer whose name contains this text gets half the paper width as its print width in
        /// OnPrintPage.
        /// </summary>
        const string STAR_TSP_PRINTER_NAME = "TSP800II";
 
        // Font, brush, pen, and image resources to use for drawing
        private KioskReceiptGrab m_rg = new KioskReceiptGrab();
        /// <summary>
        /// Header sizes run from 16 down to 8 points; MeasureHeadFont picks the largest size that
        /// fits the practice name.
        /// </summary>
        Font m_headFont16 = new Font("Arial", 16);
        Font m_headFont14 = new Font("Arial", 14);
        Font m_headFont12 = new Font("Arial", 12);
        Font m_headFont10 = new Font("Arial", 10);
        Font m_headFont8 = new Font("Arial", 8 );
        Font m_textFont = new Font("Arial", 8 );

        public ReceiptPrint()
        {
        }

        /// <summary>
        /// There is no enabled check here: the configured receipt printer is always tried.
        /// </summary>
        public void Process(Config config, Log log)
        {
            try
            {
                PrinterSettings.PrinterName = config.printerName;

                // Normally this would be "empty", but if dev mode, run a disk file
                if (config.printerDiskFile.Length != 0)
                {
                    // A non-empty disk file sends the print job to that file instead of the
                    // physical printer.
                    PrinterSettings.PrintToFile = true;
                    PrinterSettings.PrintFileName = config.printerDiskFile;
                }

                if ( PrinterSettings.IsValid )
                {
                    // The grab fills the m_rg fields that OnPrintPage reads during Print, so it
                    // has to run first; on a failed grab nothing is printed and no error is posted
                    // here.
                    m_rg.StartPost(config, log);
                    if (m_rg.success)
                    {
                        log.AppendString(VerboseLevel.verboseLog, "Receipt grab successful, printing!");
                        this.Print();
                        log.AppendString(VerboseLevel.verboseLog, "Receipt print successful!");
                    }
                }
                else
                {
                    log.AppendString(VerboseLevel.verboseLog, "Receipt printer " + PrinterSettings.PrinterName + " not valid, cannot print!");
                    // The invalid-printer case posts an empty detail string, while the catch below
                    // passes the exception message.
                    KioskReceiptError errors = new KioskReceiptError(PrinterErrorState.invalid_printer, "");
                    errors.StartPost(config, log);
                }
            }
            catch (InvalidPrinterException ipe)
            {
                // Only InvalidPrinterException is caught here; any other exception from the grab
                // or from printing reaches the caller.
                log.AppendString(VerboseLevel.verboseLog, "Caught invalid printer exception: " + ipe.Message);
                KioskReceiptError errors = new KioskReceiptError(PrinterErrorState.invalid_printer_exception, ipe.Message);
                errors.StartPost(config, log);
            }
        }

        protected override void OnBeginPrint(System.Drawing.Printing.PrintEventArgs e)
        {
            base.OnBeginPrint(e);
        }

        protected override void OnPrintPage(System.Drawing.Printing.PrintPageEventArgs e)
        {
            base.OnPrintPage(e);

            int       borderXMarginLeft = 10;
            int       borderYMarginTop = 15;
            int       printHeight = DefaultPageSettings.PaperSize.Height;
            int       printWidth;

            // string.Contains is ordinal and case sensitive, so the printer name must include the
            // text exactly as written.
            if ( PrinterSettings.PrinterName.Contains(STAR_TSP_PRINTER_NAME) )
            {
                // For these printers, half the paper width minus both margins is used; for
                // example, a paper width of 300 gives 150 - 20 = 130.
                printWidth = DefaultPageSettings.PaperSize.Width/2 - borderXMarginLeft*2;
            }
            else
            {
                printWidth = DefaultPageSettings.PaperSize.Width - borderXMarginLeft * 2;
            }

            // Some output may be below the bottom of the printable area. Tough!

            RectangleF textRect = new RectangleF(borderXMarginLeft, borderYMarginTop, printWidth, printHeight);

            PointF printLocation = new PointF();
            // Header lines are drawn centre-aligned, so X is the horizontal centre of the print
            // width rather than a left edge; the integer division truncates, so 131 / 2 gives 65.
            printLocation.X = printWidth/2;
            printLocation.Y = textRect.Top;

            // The height of the first address line is used as the line height in every section.
            SizeF sizeText = e.Graphics.MeasureString(m_rg.practiceAddress1, m_textFont);

            // PointF is a struct, so each section's new position reaches the next section only
            // through its return value.
            printLocation = PrintPracAddr(e, printWidth, sizeText, printLocation);
            printLocation = PrintPaymentInfo(e, printWidth, sizeText, printLocation);
            printLocation = PrintEmvInfo(e, printWidth, sizeText, printLocation);
            printLocation = PrintSignatureInfo(e, printWidth, sizeText, printLocation);

            // Moves three line heights past the last section and draws a lone dot there as the
            // final mark on the page.
            printLocation.Y += sizeText.Height*3;
            e.Graphics.DrawString(".", m_textFont, Brushes.Black, printLocation);

            // The receipt is always a single page.
            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws L at the top-left, R one character width short of printWidth, and M one character
        /// width left of the middle, marking where the edges and centre fall.
        /// </summary>
        private void TestPrintBounds(System.Drawing.Printing.PrintPageEventArgs e, int printWidth)
        {
            // This is printTest code, show the arguments
            PointF printpoint = new PointF();

            printpoint.X = 0;
            printpoint.Y = 0;
            e.Graphics.DrawString("L", m_textFont, Brushes.Black, printpoint);
            SizeF sizeText = e.Graphics.MeasureString("X", m_textFont);
            printpoint.X = printWidth - sizeText.Width;
            e.Graphics.DrawString("R", m_textFont, Brushes.Black, printpoint);
            printpoint.X = printWidth / 2 - sizeText.Width;
            e.Graphics.DrawString("M", m_textFont, Brushes.Black, printpoint);
        }

        /// <summary>
        /// Draws the centred practice header: the name in the largest font that fits, then the
        /// address lines and phone in the text font. It returns the position two line heights below
        /// the phone.
        /// </summary>
        private PointF PrintPracAddr(System.Drawing.Printing.PrintPageEventArgs e, int printWidth, SizeF sizeText, PointF line)
        {
            StringFormat format = new StringFormat();
            // Centre alignment on both axes makes the drawing point the centre of each line, so
            // the text is centred vertically on Y instead of hanging below it.
            format.LineAlignment = StringAlignment.Center;
            format.Alignment = StringAlignment.Center;

            Font measuredFont = MeasureHeadFont(e, printWidth);

            e.Graphics.DrawString(m_rg.practiceName, measuredFont, Brushes.Black, line, format);
            // The (int) cast truncates the spacing; with a line height of 13, the gap of 13 * 1.75
            // = 22.75 becomes 22.
            line.Y = line.Y + (int)(sizeText.Height* m_headerAddrSpacer);
            e.Graphics.DrawString(m_rg.practiceAddress1, m_textFont, Brushes.Black, line, format);
            line.Y = line.Y + sizeText.Height;
            e.Graphics.DrawString(m_rg.practiceAddress2, m_textFont, Brushes.Black, line, format);
            // The third address line is optional; when it is empty it is skipped without leaving a
            // blank row.
            if (m_rg.practiceAddress3.Length != 0)
            {
                line.Y = line.Y + sizeText.Height;
                e.Graphics.DrawString(m_rg.practiceAddress3, m_textFont, Brushes.Black, line, format);
            }
            line.Y = line.Y + sizeText.Height;
            e.Graphics.DrawString(m_rg.practicePhone, m_textFont, Brushes.Black, line, format);

            line.Y = line.Y + (int)(sizeText.Height*m_headerPaymentSpacer); 

            format.Dispose();
            return line;
        }

        /// <summary>
        /// Tries 16, 14, 12 and 10 point in turn and returns the first size whose measured name
        /// width is strictly less than printWidth. For example, a name measuring 150 at 14 point
        /// and 130 at 12 point, with printWidth 140, returns 12 point.
        /// </summary>
        private Font MeasureHeadFont(System.Drawing.Printing.PrintPageEventArgs e, int printWidth)
        {
            if ( e.Graphics.MeasureString(m_rg.practiceName, m_headFont16).Width < printWidth)
            {
                return m_headFont16;
            }

            if ( e.Graphics.MeasureString(m_rg.practiceName, m_headFont14).Width < printWidth)
            {
                return m_headFont14;
            }

            if ( e.Graphics.MeasureString(m_rg.practiceName, m_headFont12).Width < printWidth)
            {
                return m_headFont12;
            }

            if ( e.Graphics.MeasureString(m_rg.practiceName, m_headFont10).Width < printWidth)
            {
                return m_headFont10;
            }

            // The 8-point font is returned without being measured, so a very long name can still
            // be wider than the print width.
            return m_headFont8;  // If nothing else...
        }

        /// <summary>
        /// Draws the payment rows as a two-column table centred on the print width. The column
        /// positions come only from measuring the "Transaction Date:" label and the transaction
        /// date value, so longer labels or values in other rows can run past those bounds.
        /// </summary>
        private PointF PrintPaymentInfo(System.Drawing.Printing.PrintPageEventArgs e, int printWidth, SizeF sizeText, PointF line)
        {
            SizeF measureTransDate = e.Graphics.MeasureString("Transaction Date:", m_textFont);
            SizeF measureTransVal = e.Graphics.MeasureString(m_rg.transactionDateTime, m_textFont);

            // Example: a label width of 100 and a value width of 80 give 100 + 80 + 15 = 195; with
            // printWidth 260, the label column starts at (260 - 195) / 2 = 32 and the value column
            // at 32 + 100 + 15 = 147.
            int widthPaymentInfo = (int)(measureTransDate.Width + measureTransVal.Width + measureTransDate.Width * m_transSpacer);
            int labelTransValLeftX =  (printWidth - widthPaymentInfo) / 2;
            int measureTransValLeftX =( int)(labelTransValLeftX +measureTransDate.Width + measureTransDate.Width*m_transSpacer);

            // Each row sets X for the label, then X for the value, and only then moves Y down one
            // line height.
            line.X = (float)labelTransValLeftX;
            e.Graphics.DrawString("Transaction Date:", m_textFont, Brushes.Black, line);
            line.X = (float)measureTransValLeftX;
            e.Graphics.DrawString(m_rg.transactionDateTime, m_textFont, Brushes.Black, line);
            line.Y = line.Y + sizeText.Height;

            line.X = (float)labelTransValLeftX;
            e.Graphics.DrawString("Total:", m_textFont, Brushes.Black, line);
            line.X = (float)measureTransValLeftX;
            e.Graphics.DrawString(m_rg.receiptTotal, m_textFont, Brushes.Black, line);
            line.Y = line.Y + sizeText.Height;

            line.X = (float)labelTransValLeftX;
            e.Graphics.DrawString("Card Type:", m_textFont, Brushes.Black, line);
            line.X = (float)measureTransValLeftX;
            e.Graphics.DrawString(m_rg.cardType, m_textFont, Brushes.Black, line);
            line.Y = line.Y + sizeText.Height;

           
             // A non-empty EMV merchant ID selects a layout with only a Cardholder Name row, which
             // falls back to the patient name when the cardholder name is empty. Otherwise both
             // Patient Name and Cardholder Name rows are printed, even when the cardholder name is
             // empty.
             if (m_rg.emvMerchantId.Length > 0)
            {
                if (m_rg.cardholderName.Length > 0)
                {
                    line.X = (float)labelTransValLeftX;
                    e.Graphics.DrawString("Cardholder Name:", m_textFont, Brushes.Black, line);
                    line.X = (float)measureTransValLeftX;
                    e.Graphics.DrawString(m_rg.cardholderName, m_textFont, Brushes.Black, line);
                    line.Y = line.Y + sizeText.Height;
                }
                else
                {
                    line.X = (float)labelTransValLeftX;
                    e.Graphics.DrawString("Cardholder Name:", m_textFont, Brushes.Black, line);
                    line.X = (float)measureTransValLeftX;
                    e.Graphics.DrawString(m_rg.patientName, m_textFont, Brushes.Black, line);
                    line.Y = line.Y + sizeText.Height;
                }
            }
            else
            {
                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Patient Name:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.patientName, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Cardholder Name:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.cardholderName, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            }

                // These three rows print in both layouts.
                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Card Number:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.cardNumber, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Transaction ID:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.transactionId, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Approval Code:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.approvalCode, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            

            // Each of the remaining rows is printed only when its value is non-empty, so the
            // height of this block varies.
            if (m_rg.emvMerchantId.Length > 0)
            {
                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Merchant ID:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.emvMerchantId, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

            }
            if (m_rg.emvPaymentType.Length > 0)
            {
                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Payment Type:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.emvPaymentType, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            }

            if (m_rg.emvTransactionType.Length > 0)
            {
                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Transaction Type:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.emvTransactionType, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            }

            if (m_rg.emvTerminalId.Length > 0)
            {
                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Terminal ID:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.emvTerminalId, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            }

            if (m_rg.emvEntryLegend.Length > 0)
            {
                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Entry Legend:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.emvEntryLegend, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            }
            if (m_rg.emvEntryMethod.Length > 0)
            {
                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("Entry Method:", m_textFont, Brushes.Black, line);
                line.X = (float)measureTransValLeftX;
                e.Graphics.DrawString(m_rg.emvEntryMethod, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            }

            return line;
        }

        /// <summary>
        /// Draws the EMV detail rows as a two-column block centred like the payment rows, starting
        /// one blank line below the current position. The label column width is measured from "AID
        /// Name:" when an application name exists, because that longer label is printed in this
        /// block, and from "AID:" otherwise. The value column is sized from the application ID
        /// only.
        /// </summary>
        private PointF PrintEmvInfo(System.Drawing.Printing.PrintPageEventArgs e, int printWidth, SizeF sizeText, PointF line)
        {

            String aidLabelText = "AID:";

                if (m_rg.emvApplicationName.Length > 0)
                {
                    aidLabelText = "AID Name:";
                }

            SizeF measureLabelText = e.Graphics.MeasureString(aidLabelText, m_textFont);
            SizeF measureValText = e.Graphics.MeasureString(m_rg.emvApplicationId, m_textFont);

            int widthAidInfo = (int)(measureLabelText.Width + measureValText.Width + measureLabelText.Width * m_transSpacer);
            int labelAidLeftX = (printWidth - widthAidInfo) / 2;
            int measureValLeftX = (int)(labelAidLeftX + measureLabelText.Width + measureLabelText.Width * m_transSpacer);

            // A blank line separates this block from the payment rows.
            line.Y = line.Y + sizeText.Height;
            
            line.X = (float)labelAidLeftX;
            e.Graphics.DrawString("AID:", m_textFont, Brushes.Black, line);
            line.X = (float)measureValLeftX;
            e.Graphics.DrawString(m_rg.emvApplicationId, m_textFont, Brushes.Black, line);

            line.Y = line.Y + sizeText.Height;
            line.X = (float)labelAidLeftX;
            e.Graphics.DrawString("TVR:", m_textFont, Brushes.Black, line);
            line.X = (float)measureValLeftX;
            e.Graphics.DrawString(m_rg.emvTerminalVerification, m_textFont, Brushes.Black, line);

            line.Y = line.Y + sizeText.Height;
            line.X = (float)labelAidLeftX;
            e.Graphics.DrawString("TSI:", m_textFont, Brushes.Black, line);
            line.X = (float)measureValLeftX;
            e.Graphics.DrawString(m_rg.emvTerminalStatusId, m_textFont, Brushes.Black, line);

            line.Y = line.Y + sizeText.Height;
            line.X = (float)labelAidLeftX;
            e.Graphics.DrawString("AC:", m_textFont, Brushes.Black, line);
            line.X = (float)measureValLeftX;
            e.Graphics.DrawString(m_rg.emvApplicationCrypto, m_textFont, Brushes.Black, line);

            line.Y = line.Y + sizeText.Height;
            line.X = (float)labelAidLeftX;
            e.Graphics.DrawString("ARC:", m_textFont, Brushes.Black, line);
            line.X = (float)measureValLeftX;
            e.Graphics.DrawString(m_rg.emvAuthResponseCode, m_textFont, Brushes.Black, line);
            // After the fixed ARC row, Y moves down so the optional rows below start on a fresh
            // line.
            line.Y = line.Y + sizeText.Height;

            // The application name, transaction counter and validation code rows are each printed
            // only when their value is non-empty.
            if (m_rg.emvApplicationName.Length > 0)
            {
                line.X = (float)labelAidLeftX;
                e.Graphics.DrawString("AID Name:", m_textFont, Brushes.Black, line);
                line.X = (float)measureValLeftX;
                e.Graphics.DrawString(m_rg.emvApplicationName, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            }

            if (m_rg.emvTransactionCounter.Length > 0)
            {
                line.X = (float)labelAidLeftX;
                e.Graphics.DrawString("ATC:", m_textFont, Brushes.Black, line);
                line.X = (float)measureValLeftX;
                e.Graphics.DrawString(m_rg.emvTransactionCounter, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            }

            if (m_rg.emvValidationCode.Length > 0)
            {
                line.X = (float)labelAidLeftX;
                e.Graphics.DrawString("VAL Code:", m_textFont, Brushes.Black, line);
                line.X = (float)measureValLeftX;
                e.Graphics.DrawString(m_rg.emvValidationCode, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;
            }

            return line;
        }

        /// <summary>
        /// Prints the signature block only for EMV transactions, meaning a non-empty merchant ID;
        /// otherwise it only adds one blank line. Centred lines use X = printWidth / 2 with centre
        /// alignment, matching the header, while the agreement text and the signature line start at
        /// the left edge of the payment table.
        /// </summary>
        private PointF PrintSignatureInfo(System.Drawing.Printing.PrintPageEventArgs e, int printWidth, SizeF sizeText, PointF line)
        {
            StringFormat format = new StringFormat();
            format.LineAlignment = StringAlignment.Center;
            format.Alignment = StringAlignment.Center;

            SizeF measureTransDate = e.Graphics.MeasureString("Transaction Date:", m_textFont);
            SizeF measureTransVal = e.Graphics.MeasureString(m_rg.transactionDateTime, m_textFont);

            int widthPaymentInfo = (int)(measureTransDate.Width + measureTransVal.Width + measureTransDate.Width * m_transSpacer);
            // This is the same arithmetic as in PrintPaymentInfo, so the agreement text lines up
            // with the payment labels above it.
            int labelTransValLeftX = (printWidth - widthPaymentInfo) / 2;

            // On entry line.X is the value column X set by the previous section. The centered
            // lines here are centered about the page center, as the header is.
            float labelsignatureLeftX = printWidth / 2;
            line.Y = line.Y + sizeText.Height;

            if (m_rg.emvMerchantId.Length > 0)
            {
                line.X = labelsignatureLeftX;
                // The receipt verbiage from the grab is drawn centred about the page centre.
                e.Graphics.DrawString(m_rg.emvReceiptVerbiage, m_textFont, Brushes.Black, line, format);
                line.Y = line.Y + sizeText.Height;

                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("I agree to pay above total amount according to", m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("card issuer agreement (merchant agreement if", m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("credit voucher).", m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

                line.X = (float)labelTransValLeftX;
                // Drawing an empty string puts nothing on the page; this row only adds a line of
                // vertical space.
                e.Graphics.DrawString("", m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

                line.X = (float)labelTransValLeftX;
                // The cardholder name is appended directly after the underline, on the same line.
                e.Graphics.DrawString("Signature:____________________________________" + m_rg.cardholderName, m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

                line.X = (float)labelTransValLeftX;
                e.Graphics.DrawString("", m_textFont, Brushes.Black, line);
                line.Y = line.Y + sizeText.Height;

                line.X = labelsignatureLeftX;
                e.Graphics.DrawString("Cardholder Copy", m_textFont, Brushes.Black, line, format);
                line.Y = line.Y + sizeText.Height;

                line.X = labelsignatureLeftX;
                e.Graphics.DrawString("Retain this copy for statement verification.", m_textFont, Brushes.Black, line, format);
                line.Y = line.Y + sizeText.Height;
            }

            // The StringFormat is disposed here, after the last centred draw in this method.
            format.Dispose();
            return line;
        }
    }
}
