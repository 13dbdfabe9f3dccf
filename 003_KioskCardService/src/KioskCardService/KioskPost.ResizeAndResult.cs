using System;
using System.Text;

namespace KioskCardService
{
    internal partial class KioskPost : KioskMessage
    {
        /// <summary>
        /// Resize image using more advanced graphics library
        /// </summary>
        private void ResizeImage(Config config, Log log)
        {
            //logging for some fairly low level stuff
            System.Drawing.Image img = null;
            System.Drawing.Bitmap destImage = null;
            try 
            { 
                img = System.Drawing.Image.FromFile(m_image);

                //width and height of the new image, currently shrink just to provide smaller file, tried 500, 640
                int newWidth = 500;
                int newHeight = 640;

                //define the sizing and quality rectangle and set the resolution
                System.Drawing.Rectangle destRect = new System.Drawing.Rectangle(0, 0, newWidth, newHeight);
                destImage = new System.Drawing.Bitmap(newWidth, newHeight);
                destImage.SetResolution(img.HorizontalResolution, img.VerticalResolution);

                //start rendering pipeline - doubt this makes any difference do to the small size with regards to this algorithm
                using (var graphics = System.Drawing.Graphics.FromImage(destImage))
                {
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                    {
                        //advance pipeline config option
                        wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);

                        //we basically through away the original when we are done.
                        graphics.DrawImage(img, destRect, 0, 0, img.Width, img.Height, System.Drawing.GraphicsUnit.Pixel, wrapMode);
                    }
                }
                
                //clean up the original image stuff
                img.Dispose();

                //create the file and save
                System.Drawing.Imaging.ImageCodecInfo myImageCodecInfo;
                System.Drawing.Imaging.Encoder myEncoder;
                System.Drawing.Imaging.EncoderParameter myEncoderParameter;
                System.Drawing.Imaging.EncoderParameters myEncoderParameters;

                myImageCodecInfo = GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg);
                myEncoder = System.Drawing.Imaging.Encoder.Quality;
                myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);

                myEncoderParameter = new System.Drawing.Imaging.EncoderParameter(myEncoder, config.encoderQuality);
                myEncoderParameters.Param[0] = myEncoderParameter;
                destImage.Save(m_image, myImageCodecInfo, myEncoderParameters);

            }
            catch(Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "Unable to resize, error: " + e.Message);
            }
            finally
            {
                img?.Dispose();
                destImage?.Dispose();
            }
        }

        /// <summary>
        /// Return the image codec matching the given format
        /// </summary>
        /// <param name="format"></param>
        /// <returns name="ImageCodecInfo"></returns>
        private System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {

            System.Drawing.Imaging.ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();

            foreach (System.Drawing.Imaging.ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }        
            }
            return null;
        }
        protected override void Process(Log log)
        {
            try
            {
                //lets find it
                string postResult = m_htmlResult.Substring(m_htmlResult.IndexOf("<KioskScanPost>"));

                //you know it's one of those, so just grab the body and hope it works - parse the XML
                System.Xml.XmlDocument destXmlDoc = new System.Xml.XmlDocument();
                destXmlDoc.LoadXml(postResult);
                m_result = "";

                //read the post result
                if (destXmlDoc != null)
                {
                    foreach (System.Xml.XmlNode xmlNode in destXmlDoc.DocumentElement.SelectNodes("/KioskScanPost/child::node()"))
                    {
                        if (xmlNode.Name == "KioskScanPostResult")
                        {
                            m_result = xmlNode.InnerText;
                        }
                    }
                }
            }
            catch(ArgumentOutOfRangeException e)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Caught argument out of range exception parsing post response: " + e.Message);
                m_result = "";
            }
        }
    }
}
