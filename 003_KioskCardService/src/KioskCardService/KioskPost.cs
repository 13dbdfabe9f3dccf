/*
 * Collects the outcome of one card scan (status, error text, image, and license or insurance card
 * fields) and sends it to the kiosk server as a URL-encoded form body. Values arrive through
 * SetScanInfo, FillSimulatorValues or the property setters. For the license fields, SetScanInfo
 * prefers the *2D values when they are non-empty. Post overrides the base message's hook: it calls
 * ResizeImage unless the scanner is simulated, then builds the body with BuildParameters, which
 * embeds the XML from BuildXml. It then either posts the body or, in kiosk simulator mode, writes
 * the image into a local HTML page. Finally it runs Process and logs the result found in m_result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Drawing; 
using System.IO; 
using System.Net;


namespace KioskCardService
{
    partial class KioskPost : KioskMessage
    {
        /// <summary>
        /// Sent as kiosk_scan_error only when the status is failure. It stays null until
        /// SetScanInfo, FillSimulatorValues, the setter or the failure path in Post assigns it.
        /// </summary>
        private string m_errorMessage;
        /// <summary>
        /// Starts as failure, so a post built before any scan info is set carries the error
        /// parameter.
        /// </summary>
        private AcuantCardScan.ScanStatus m_status = AcuantCardScan.ScanStatus.failure;
        /// <summary>
        /// Holds a file path when the scanner is real and base64 JPEG text in scanner simulator
        /// mode. Post and AddInsCardXml choose how to read it from config.simulatorModeScanner.
        /// </summary>
        private string m_image = "";
        private string m_lname = "";
        private string m_fname = "";
        private string m_dob = "";
        private string m_zip = "";
        private string m_licExpireDate = "";
        private string m_memberID = "";
        private string m_employer = "";
        private string m_insExpireDate = "";
        private string m_insEffectiveDate = "";
        private string m_copaySP = "";
        private string m_copayOV = "";
        private string m_groupNumber = "";
        private string m_rxBin = "";
        private string m_rxPCN = "";
        private string m_rxGroup = "";
        /// <summary>
        /// Has no initializer and no setter, so only SetScanInfo and FillSimulatorValues fill it.
        /// </summary>
        private string m_payerId;
        /// <summary>
        /// Each entry becomes one ins_addr element in AddInsCardXml and one block in DumpToLog.
        /// This class fills it only in SetScanInfo and FillSimulatorValues.
        /// </summary>
        private List<AcuantCardScan.ScanAddr> m_insAddr;
        /// <summary>
        /// Supplies the session id, guid and scan type that the post answers.
        /// </summary>
        private KioskQuery m_query;

        /// <summary>
        /// Only stores the query. Fill the scan fields through SetScanInfo, FillSimulatorValues or
        /// the setters before Post runs.
        /// </summary>
        public KioskPost(KioskQuery query)
        {
            m_query = query;
        }

        protected override void Post(Config config, Log log)
        {
            // With a real scanner m_image is a file path, so ResizeImage is called on it before it
            // is read. In simulator mode m_image is already base64 text.
            if (!config.simulatorModeScanner)
            {
                ResizeImage(config, log);
            }

            string parameters;
            try
            {
                // This first attempt includes the XML scan data, and the XML is where the image
                // file is read and the dates are converted.
                parameters = BuildParameters(config, m_query, false);
            }
            catch (Exception ex)
            {
                // A date that doesn't convert or an image file that can't be read both end here.
                // Status must be set to failure before the rebuild, because BuildParameters adds
                // kiosk_scan_error only on failure. The rebuild leaves out the XML, so the server
                // still gets the ids plus the exception message.
                m_status = AcuantCardScan.ScanStatus.failure;
                m_errorMessage = ex.Message;
                parameters = BuildParameters(config, m_query, true);
            }

            log.AppendString(VerboseLevel.verboseLog, "Starting post, parameters: " + parameters);

            // In kiosk simulator mode nothing goes to the server; the image is written to a local
            // HTML page instead.
            if (!config.simulatorModeKiosk)
            {
                // The response text is read back from m_htmlResult and logged only at the level
                // that permits PHI.
                PerformPost(config.postURIScanPost, parameters, log);
                log.AppendString(VerboseLevel.verboseLogWithPHI, "Scan post response: " + m_htmlResult);
            }
            else
            {
                // do kiosk simulation make HTML page of image
                
                StreamWriter wr = new StreamWriter(@"C:\norrimex\ocr_service\imagetest.html");
                // The page is a single html/body pair holding at most one img element whose src is
                // a data URI.
                XmlTextWriter html = new XmlTextWriter(wr);
                html.Formatting = System.Xml.Formatting.None;
                html.WriteStartElement("html");
                html.WriteStartElement("body");
                // In scanner simulator mode m_image is already base64, so it goes straight into
                // the data URI.
                if (config.simulatorModeScanner)
                {
                    html.WriteStartElement("img");
                    html.WriteAttributeString("src", "data:image/jpeg;base64," + m_image); // image is base64 string
                    html.WriteEndElement();
                }
                else
                {
                    // An unreadable image file only drops the img element and logs the message.
                    // The body and html end tags are still written and the file is closed.
                    try
                    {
                        using (Image image = Image.FromFile(m_image))
                        {
                            using (MemoryStream m = new MemoryStream())
                            {
                                // Re-saving with image.RawFormat keeps the file's own encoding
                                // before the bytes are base64-encoded.
                                image.Save(m, image.RawFormat);
                                byte[] imageBytes = m.ToArray();
                                // write it out as base 64-encoded
                                html.WriteStartElement("img");
                                html.WriteAttributeString("src", "data:image/jpeg;base64," + Convert.ToBase64String(imageBytes));
                                html.WriteEndElement();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.AppendString(VerboseLevel.verboseLog, "Caught exception processing image: " + ex.Message);
                    }
                }
                // Both end elements must be written before the flush so the page is complete when
                // the file closes.
                html.WriteEndElement(); // body
                html.WriteEndElement(); // html
                wr.Flush();
                wr.Close();
            }
            // To see results of post, need to event loop for a while.
            Process(log);

            // An empty result and "FAIL" are logged at alwaysLog so they show at any verbosity.
            // Any other value counts as success.
            if (m_result.Length == 0)
            {
                log.AppendString(VerboseLevel.alwaysLog, "KioskScanPost transaction status EMPTY (probably FAILED or simulator?)!");
            }
            else if (m_result == "FAIL")
            {
                log.AppendString(VerboseLevel.alwaysLog, "KioskScanPost transaction FAILED!");
            }
            else
            {
                log.AppendString(VerboseLevel.verboseLog, "KioskScanPost transaction successful.");
            }
        }
        /// <summary>
        /// Writes each scan field, the error and every insurance address at verboseLogWithPHI
        /// level. Values are quoted so empty strings stay visible.
        /// </summary>
        public void DumpToLog(Config config, Log log)
        {
            log.AppendString(VerboseLevel.verboseLogWithPHI, "Scan Status:\"" + m_status.ToString() + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "LName:\"" + m_lname + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "FName:\"" + m_fname + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "DOB:\"" + m_dob + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "Zip:\"" + m_zip + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "LicExpireD:\"" + m_licExpireDate + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "MemberID:\"" + m_memberID + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "Employer:\"" + m_employer + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "InsExpireD:\"" + m_insExpireDate + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "InsEffectD:\"" + m_insEffectiveDate + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "CopaySP:\"" + m_copaySP + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "CoPayOV:\"" + m_copayOV + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "GroupNum:\"" + m_groupNumber + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "RxBin:\"" + m_rxBin + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "RxPCN:\"" + m_rxPCN + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "RxGroup:\"" + m_rxGroup + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "Error:\"" + m_errorMessage + "\"");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "PayerId:\"" + m_payerId + "\"");
            // Reads m_insAddr directly, so it must already be set by SetScanInfo or
            // FillSimulatorValues.
            foreach (AcuantCardScan.ScanAddr addr in m_insAddr)
            {
                log.AppendString(VerboseLevel.verboseLogWithPHI, "Insurance Address:");
                log.AppendString(VerboseLevel.verboseLogWithPHI, "   Street 1:\"" + addr.street + "\"");
                log.AppendString(VerboseLevel.verboseLogWithPHI, "   Street 2:\"" + addr.street2 + "\"");
                log.AppendString(VerboseLevel.verboseLogWithPHI, "   State:\"" + addr.state + "\"");
                log.AppendString(VerboseLevel.verboseLogWithPHI, "   City:\"" + addr.city + "\"");
                log.AppendString(VerboseLevel.verboseLogWithPHI, "   Zip:\"" + addr.zip + "\"");
            }
        }
        /// <summary>
        /// Copies a scan result into the post. Insurance fields and the address list are taken as
        /// they are.
        /// </summary>
        public void SetScanInfo(AcuantCardScan.ScanInfo info)
        {
            m_errorMessage = info.errorMessage;
            m_status = info.status;
            m_image = info.image;
            // A non-empty 2D value wins over the plain one. For example, lname2D "SMITH" with
            // lname "SM1TH" gives "SMITH", while lname2D "" gives "SM1TH". The *2D fields are read
            // with .Length, so they must not be null.
            if (info.lname2D.Length != 0) {
                m_lname = info.lname2D;
            } else {
                m_lname = info.lname;
            }
            if (info.fname2D.Length != 0) {
                m_fname = info.fname2D;
            } else {
                m_fname = info.fname;
            }
            if (info.dob2D.Length != 0) {
                m_dob = info.dob2D;
            } else {
                m_dob = info.dob;
            }
            if (info.zip2D.Length != 0) {
                m_zip = info.zip2D;
            } else {
                m_zip = info.zip;
            }
            if (info.licExpireDate2D.Length != 0) {
                m_licExpireDate = info.licExpireDate2D;
            } else {
                m_licExpireDate = info.licExpireDate;
            }
            // Insurance card fields have no 2D alternative and are copied directly.
            m_memberID = info.memberID;
            m_employer = info.employer;
            m_insExpireDate = info.insExpireDate;
            m_insEffectiveDate = info.insEffectiveDate;
            m_copaySP = info.copaySP;
            m_copayOV = info.copayOV;
            m_groupNumber = info.groupNumber;
            m_rxBin = info.rxBin;
            m_rxPCN = info.rxPCN;
            m_rxGroup = info.rxGroup;
            m_payerId = info.payerId;
            // Only the list reference is stored, so later changes to info.insAddr are seen here as
            // well.
            m_insAddr = info.insAddr;
        }

        /// <summary>
        /// Fills the post with the scanner simulator's answer, a card that scanned well. m_image
        /// gets the image itself as base64 text, as its readers expect in scanner simulator mode.
        /// </summary>
        public void FillSimulatorValues()
        {
            // A success status means BuildParameters adds no kiosk_scan_error parameter.
            m_status = AcuantCardScan.ScanStatus.success;
            m_errorMessage = "";
            m_fname = "Eric";
            m_lname = "Cartman";
            m_dob = "07/01/1980";
            m_zip = "80440";
            m_licExpireDate = "07/01/2030";
            m_memberID = "XYZ123456789";
            m_employer = "South Park Elementary";
            m_insExpireDate = "12/31/2030";
            m_insEffectiveDate = "01/01/2020";
            m_copaySP = "$40.00";
            m_copayOV = "$20.00";
            m_groupNumber = "G1234";
            m_rxBin = "610014";
            m_rxPCN = "PCN01";
            m_rxGroup = "RXG01";
            m_payerId = "00710";
            // A single insurance address; street2 is left unset.
            AcuantCardScan.ScanAddr addr = new AcuantCardScan.ScanAddr();
            addr.street = "PO Box 4000";
            addr.city = "Denver";
            addr.state = "CO";
            addr.zip = "80202";
            m_insAddr = new List<AcuantCardScan.ScanAddr> { addr };
            // A blank 320 by 200 bitmap saved as JPEG gives m_image valid base64 image text for
            // AddInsCardXml and the simulator HTML page.
            using (Bitmap card = new Bitmap(320, 200))
            {
                using (MemoryStream m = new MemoryStream())
                {
                    card.Save(m, System.Drawing.Imaging.ImageFormat.Jpeg);
                    m_image = Convert.ToBase64String(m.ToArray());
                }
            }
        }

        /// <summary>
        /// BuildParameters reads this property, not the field, when deciding whether to add
        /// kiosk_scan_error.
        /// </summary>
        public AcuantCardScan.ScanStatus status
        {
            get { return m_status; }
            set { m_status = value; }
        }
        public string errorMessage
        {
            get { return m_errorMessage; }
            set { m_errorMessage = value; }
        }
        /// <summary>
        /// Write-only. The value leaves the object through BuildXml, the simulator page and
        /// DumpToLog.
        /// </summary>
        public string image
        {
            set { m_image = value; }
        }
        public string lname
        {
            get { return m_lname; }
            set { m_lname = value; }
        }
        public string fname
        {
            get { return m_fname; }
            set { m_fname = value; }
        }
        public string dob
        {
            get { return m_dob; }
            set { m_dob = value; }
        }
        public string zip
        {
            get { return m_zip; }
            set { m_zip = value; }
        }
        /// <summary>
        /// This setter and the insurance setters below are write-only; their values are read back
        /// through BuildXml and DumpToLog.
        /// </summary>
        public string licExpireDate
        {
            set { m_licExpireDate = value; }
        }
        public string memberID
        {
            set { m_memberID = value; }
        }
        public string employer
        {
            set { m_employer = value; }
        }
        public string insExpireDate
        {
            set { m_insExpireDate = value; }
        }
        public string insEffectiveDate
        {
            set { m_insEffectiveDate = value; }
        }
        public string copaySP
        {
            set { m_copaySP = value; }
        }
        public string copayOV
        {
            set { m_copayOV = value; }
        }
        public string groupNumber
        {
            set { m_groupNumber = value; }
        }
        public string rxBin
        {
            set { m_rxBin = value; }
        }
        public string rxPCN
        {
            set { m_rxPCN = value; }
        }
        public string rxGroup
        {
            set { m_rxGroup = value; }
        }

        /// <summary>
        /// Joins the form fields in a fixed order: scanner id, session id, guid, then the optional
        /// scan data, then the optional error. Each value is URL-encoded by WebUtility.UrlEncode,
        /// so a kioskId of "K 1" becomes "kiosk_scanner_id=K+1". Passing skipXml true leaves out
        /// kiosk_scan_data. Exceptions from BuildXml pass through to Post.
        /// </summary>
        private string BuildParameters(Config config, KioskQuery query, bool skipXml)
        {
            StringBuilder build = new StringBuilder();
            build.Append("kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId));
            build.Append("&kiosk_scan_session_id=" + WebUtility.UrlEncode(query.sessionId));
            build.Append("&kiosk_scan_guid=" + WebUtility.UrlEncode(query.guid));
            if (!skipXml)
            {
                // Errors from reading the image or converting dates surface at this call.
                build.Append("&kiosk_scan_data=" + WebUtility.UrlEncode(BuildXml(query, config)));
            }
            // A success status sends no error parameter, even when m_errorMessage holds text.
            if (status == AcuantCardScan.ScanStatus.failure)
            {
                build.Append("&kiosk_scan_error=" + WebUtility.UrlEncode(m_errorMessage));
            }
            return build.ToString();
        }

        /// <summary>
        /// Writes a KioskScanPost root with no XML declaration and fills it according to
        /// query.type. A type other than license or insCard yields the empty element
        /// "&lt;KioskScanPost /&gt;".
        /// </summary>
        private string BuildXml(KioskQuery query, Config config)
        {
            StringWriter w = new StringWriter();
            XmlTextWriter build = new XmlTextWriter(w);
            build.Formatting = System.Xml.Formatting.None;
            build.WriteStartElement("KioskScanPost");
            if (query.type == AcuantCardScan.ScanType.license)
            {
                AddLicenseXml(build, query);
            }
            else if (query.type == AcuantCardScan.ScanType.insCard)
            {
                AddInsCardXml(build, query, config);
            }
            build.WriteEndElement();
            return w.ToString();
        }
        /// <summary>
        /// Writes five elements. Only the two dates go through KioskConstants.ConvertDate; the rest
        /// are written as stored.
        /// </summary>
        private void AddLicenseXml(XmlTextWriter build, KioskQuery query)
        {
            build.WriteElementString("FirstName", m_fname);
            build.WriteElementString("LastName", m_lname);
            build.WriteElementString("Dob", KioskConstants.ConvertDate(m_dob));
            build.WriteElementString("Zip", m_zip);
            build.WriteElementString("ExpireDate", KioskConstants.ConvertDate(m_licExpireDate));
        }
        /// <summary>
        /// Writes the Image element first, then the card fields, then one ins_addr per address.
        /// </summary>
        private void AddInsCardXml(XmlTextWriter build, KioskQuery query, Config config)
        {
            // With a real scanner the file is loaded and WriteBase64 encodes the raw bytes. In
            // simulator mode m_image is already base64, so it is written as plain element text.
            if (!config.simulatorModeScanner)
            {
                using (Image image = Image.FromFile(m_image))
                {
                    using (MemoryStream m = new MemoryStream())
                    {
                        image.Save(m, image.RawFormat);
                        byte[] imageBytes = m.ToArray();
                        // write it out as base 64-encoded
                        build.WriteStartElement("Image");
                        build.WriteBase64(imageBytes, 0, imageBytes.Length);
                        build.WriteEndElement();
                    }
                }
            }
            else
            {
                build.WriteElementString("Image", m_image); // image is base64 string
            }
            build.WriteElementString("FirstName", m_fname);
            build.WriteElementString("LastName", m_lname);
            build.WriteElementString("MemberID", m_memberID);
            build.WriteElementString("Employer", m_employer);
            // Only the two insurance dates are converted here. Copays, ids and address parts are
            // written as stored.
            build.WriteElementString("ExpireDate", KioskConstants.ConvertDate(m_insExpireDate));
            build.WriteElementString("EffectiveDate", KioskConstants.ConvertDate(m_insEffectiveDate));
            build.WriteElementString("CopaySpecialty", m_copaySP);
            build.WriteElementString("CopayOfficeVisit", m_copayOV);
            build.WriteElementString("GroupNumber", m_groupNumber);
            build.WriteElementString("RxBin",m_rxBin);
            build.WriteElementString("RxPCN",m_rxPCN);
            build.WriteElementString("RxGroup", m_rxGroup);
            build.WriteElementString("payerid", m_payerId);
            // Each address yields an ins_addr element with five children in a fixed order; an
            // empty list yields none.
            foreach (AcuantCardScan.ScanAddr addr in m_insAddr)
            {
                build.WriteStartElement("ins_addr");
                build.WriteElementString("street", addr.street);
                build.WriteElementString("street2", addr.street2);
                build.WriteElementString("city", addr.city);
                build.WriteElementString("state", addr.state);
                build.WriteElementString("zip", addr.zip);
                build.WriteEndElement();
            }
        }
    }
}
