/*
 * Prints one small label from data fetched at print time. Process checks that label printing is
 * enabled, points the PrintDocument at the configured printer or a disk file, has the
 * KioskLabelGrab object fetch the label fields, and calls Print only when that fetch succeeds.
 * Print then raises OnPrintPage, which sets the margins and the line height, and PrintLabel draws
 * five left-aligned text lines from the fetched fields. Printer problems are posted as a
 * KioskReceiptError message rather than thrown.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace KioskCardService
{
    class LabelPrint : PrintDocument
    {
        // Font, brush, pen, and image resources to use for drawing
        private KioskLabelGrab m_lg = new KioskLabelGrab();
        /// <summary>
        /// One 8-point font is used for every label line, and its measured height also sets the
        /// line spacing.
        /// </summary>
        Font m_textFont = new Font("Arial", 8);

        public LabelPrint()
        {
        }

        /// <summary>
        /// Throws when label printing is disabled in the config, before any printer setting is
        /// touched, so callers must check the setting or catch the exception.
        /// </summary>
        public void Process(Config config, Log log)
        {
            if (!config.labelPrintEnabled)
            {
                throw new NotImplementedException("Label printing is not available!");
            }

            try
            {
                PrinterSettings.PrinterName = config.labelPrinterName;

                // Normally this would be "empty", but if dev mode, run a disk file
                if (config.printerDiskFile.Length != 0)
                {
                    // A non-empty disk file sends the print job to that file instead of the
                    // physical printer.
                    PrinterSettings.PrintToFile = true;
                    PrinterSettings.PrintFileName = config.printerDiskFile;
                }

                if (PrinterSettings.IsValid)
                {
                    // The grab fills the m_lg fields that PrintLabel draws, so it must finish
                    // before Print runs; if it fails, nothing is printed and no error is posted
                    // here.
                    m_lg.StartPost(config, log);
                    if (m_lg.success)
                    {
                        log.AppendString(VerboseLevel.verboseLog, "Grab successful, printing!");
                        this.Print();
                        log.AppendString(VerboseLevel.verboseLog, "Label print successful!");
                    }
                }
                else
                {
                    log.AppendString(VerboseLevel.verboseLog, "Label printer " + PrinterSettings.PrinterName + " not valid, cannot print!");
                    // The invalid-printer case posts an empty detail string, while the catch below
                    // passes the exception message.
                    KioskReceiptError errors = new KioskReceiptError(PrinterErrorState.invalid_printer, "");
                    errors.StartPost(config, log);
                }
            }
            catch (InvalidPrinterException ipe)
            {
                log.AppendString(VerboseLevel.verboseLog, "Caught invalid label printer exception: " + ipe.Message);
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

            int borderXMarginLeft = 20;
            int borderYMarginTop = 20;
            int printHeight = DefaultPageSettings.PaperSize.Height;
            // The width leaves the 20-unit margin on both sides; for example, a paper width of 200
            // gives 200 - 40 = 160.
            int printWidth = DefaultPageSettings.PaperSize.Width - borderXMarginLeft * 2;
            // Note we're only going to left justify!
            // Some output may be below the bottom of the printable area. Tough!
            RectangleF textRect = new RectangleF(borderXMarginLeft, borderYMarginTop, printWidth, printHeight);
            PointF printLocation = new PointF();
            printLocation.X = textRect.Left;
            printLocation.Y = textRect.Top;
            // The height of the date string becomes the step between lines for all five fields.
            SizeF sizeText = e.Graphics.MeasureString(m_lg.date, m_textFont);

            PrintLabel(e, printWidth, sizeText, printLocation);

            // The label always fits on one page, so printing ends after this call.
            e.HasMorePages = false;
        }

        /// <summary>
        /// line is a PointF struct passed by value, so advancing Y here does not move the caller's
        /// point; the fields are drawn top to bottom in a fixed order: date, account number, birth
        /// date, insurance, name.
        /// </summary>
        private void PrintLabel(System.Drawing.Printing.PrintPageEventArgs e, int printWidth, SizeF sizeText, PointF line)
        {
            StringFormat format = new StringFormat();
            // Near alignment on both axes makes the drawing point the top-left corner of each text
            // line.
            format.LineAlignment = StringAlignment.Near;
            format.Alignment = StringAlignment.Near;

            e.Graphics.DrawString(m_lg.date, m_textFont, Brushes.Black, line, format);
            line.Y += sizeText.Height;
            e.Graphics.DrawString(m_lg.patientAcctNum, m_textFont, Brushes.Black, line, format);
            line.Y += sizeText.Height;

            e.Graphics.DrawString(m_lg.patientDOB, m_textFont, Brushes.Black, line, format);
            line.Y += sizeText.Height;
            e.Graphics.DrawString(m_lg.patientIns, m_textFont, Brushes.Black, line, format);
            line.Y += sizeText.Height;

            e.Graphics.DrawString(m_lg.patientName, m_textFont, Brushes.Black, line, format);
            line.Y += sizeText.Height;
            format.Dispose();
        }
    }
}
