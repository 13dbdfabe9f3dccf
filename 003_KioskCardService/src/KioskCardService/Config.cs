/*
 * Holds the service's settings, loaded from an XML file whose root element is ocr_info. The
 * constructor only parses the file. Read then copies each recognised child element into a private
 * field, and ValidateConfig throws on the first required value still empty and fills in a default
 * maintenance URI. Callers must construct, call Read, then call ValidateConfig, because validation
 * before Read sees only the empty defaults. Most values are read-only after Read, but
 * verboseLevel, postURIEPSuccess, postURIEPFailure and postAdditionalParams have setters, and
 * GardaTroSDK rewrites the last three for each sale before each post it hands this object to.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace KioskCardService
{
    public class Config
    {
        /// <summary>
        /// Parsed in the constructor and kept for Read; no field takes a value from it until Read
        /// runs.
        /// </summary>
        private XmlDocument m_info;
        /// <summary>
        /// Required by ValidateConfig; it stays empty unless a kioskId element is present.
        /// </summary>
        private string m_kioskId = "";
        /// <summary>
        /// Stays at the enum's zero value when there is no logVerboseLevel element; the setter lets
        /// other code change it after Read.
        /// </summary>
        private VerboseLevel m_logVerboseLevel;
        /// <summary>
        /// Each tick default below holds unless its element is present; values go through
        /// Double.Parse, so fractional numbers are accepted.
        /// </summary>
        private double m_autoScanTick = 2000;
        private double m_fileAlarmTick = 2000;
        private double m_scanResetTick = 5000;
        private double m_noNetworkTick = 10000;
        private double m_updateCheckTick = 15000;
        private bool m_cleanupEnabled = true;
        /// <summary>
        /// Bit flags read by simulatorModeKiosk (bit 0) and simulatorModeScanner (bit 1); the
        /// default 0 turns both off.
        /// </summary>
        private int m_simulatorMode = 0;
        private string m_simScanPath = "";
        private string m_postURIScanQuery = "";
        private string m_postURIScanPost = "";
        private string m_postURIScanPoke = "";
        private string m_postURIError = "";
        private string m_postURIEPGrab = "";
        private string m_postURIEPResult = "";
        private string m_postURIEPError = "";
        /// <summary>
        /// No XML element sets these two; they start empty and change only through their setters,
        /// once per sale.
        /// </summary>
        private string m_postURIEPSuccess = "";
        private string m_postURIEPFailure = "";
        private string m_postURIReceiptGrab = "";
        private string m_postURIReceiptError = "";
        private string m_postURIUpdateStatus = "";
        private string m_postURIMaint = "";
        private string m_postURILabelGrab = "";
        /// <summary>
        /// Also never read from the XML; it starts empty and is written only through its setter.
        /// </summary>
        private string m_postAdditionalParams = "";
        private string m_infoURIVersionFile = "";
        /// <summary>
        /// Keeps TimeSpan's default of zero when updateCheckTime is absent.
        /// </summary>
        private TimeSpan m_updateTime;
        private string m_infoURIServicePackage = "";
        private string m_infoURIKioskAppPackage = "";
        private string m_pathAppVersionFile = "";
        /// <summary>
        /// Parsed with Boolean.Parse, so only true or false, in any letter case, is accepted.
        /// </summary>
        private bool m_testUpdatePath = false;
        private string m_infoURITestServicePackage = "";
        /// <summary>
        /// Read from epPath, and the cancel file from epCancelPath; ValidateConfig requires both.
        /// </summary>
        private string m_gardaTroFile = "";
        private string m_gardaTroCancelFile = "";
        private string m_gardaTroMode = "";
        private string m_gardaTroE2E = "";
        /// <summary>
        /// Read from the cloudId element.
        /// </summary>
        private string m_openEdgeCloudId = "";
        private string m_receiptFile = "";
        private string m_labelFile = "";
        private string m_printerName = "";
        private string m_printerDiskFile = "";
        private string m_labelPrinterName = "";
        /// <summary>
        /// Read ends every log path, default or configured, with a backslash.
        /// </summary>
        private string m_logPath = @"C:\norrimex\ocr_service\";
        /// <summary>
        /// Only an encoderQuality from 0 to 100 replaces this default; 150 or -1 leaves 75 in
        /// place.
        /// </summary>
        private long m_encoderQuality = 75;
        /// <summary>
        /// Both DPI values are Int16, so a configured value above 32767 makes Read throw.
        /// </summary>
        private short m_licenseDpi = 600;
        private short m_inscardDpi = 300;
        /// <summary>
        /// XmlDocument.Load throws if the file is missing or not well-formed XML, and then no
        /// Config is built.
        /// </summary>
        public Config(string xmlFileName)
        {
            m_info = new XmlDocument();
            m_info.Load(xmlFileName);
        }
        /// <summary>
        /// Returns true or throws ArgumentOutOfRangeException, so it never returns false. The
        /// checks run in a fixed order and stop at the first empty value, so each call reports only
        /// one missing tag. The label, update-status, app-package and test-package values are not
        /// required here.
        /// </summary>
        public bool ValidateConfig()
        {
            if (m_kioskId.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Kiosk Id Empty (use tag: kioskId)!");
            }
            if (m_postURIScanQuery.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Scan Query URI Empty (use tag: postURIScanQuery)!");
            }
            if (m_postURIScanPost.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Scan Post URI Empty (use tag: postURIScanPost)!");
            }
            if (m_postURIScanPoke.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Scan Poke URI Empty (use tag: postURIScanPoke)!");
            }
            if (m_postURIError.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Error URI Empty (use tag: postURIError)!");
            }
            if (m_postURIEPGrab.Length == 0)
            {
                throw new ArgumentOutOfRangeException("GardaTro Grab URI Empty (use tag: postURIEPGrab)!");
            }
            if (m_postURIEPResult.Length == 0)
            {
                throw new ArgumentOutOfRangeException("GardaTro Result URI Empty (use tag: postURIEPResult)!");
            }
            if (m_postURIEPError.Length == 0)
            {
                throw new ArgumentOutOfRangeException("GardaTro Error URI Empty (use tag: postURIEPError)!");
            }
            if (m_postURIReceiptGrab.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Receipt Grab URI Empty (use tag: postReceiptGrab)!");
            }
            if (m_postURIReceiptError.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Receipt Error URI Empty (use tag: postReceiptError)!");
            }
            if (m_gardaTroFile.Length == 0)
            {
                throw new ArgumentOutOfRangeException("GardaTro File Path Empty (use tag: epPath)!");
            }
            if (m_gardaTroCancelFile.Length == 0)
            {
                throw new ArgumentOutOfRangeException("GardaTro Cancel File Path Empty (use tag: epCancelPath)!");
            }
            if (m_receiptFile.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Receipt File Path Empty (use tag: receiptPath)!");
            }
            if (m_printerName.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Printer Name Empty (use tag: printerName)!");
            }
            if (m_infoURIVersionFile.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Version URI Empty (use tag: infoURIVersionFile)!");
            }
            if (m_infoURIServicePackage.Length == 0)
            {
                throw new ArgumentOutOfRangeException("Service Package URI Empty (use tag: infoURIServicePackage)!");
            }
            // Only the maintenance URI gets a default here; because this runs after Read, a
            // postMaint element takes precedence.
            if (m_postURIMaint.Length == 0)
            {
                m_postURIMaint = "https://www.portal.example/portal/kiosk_maintenance_onoff.php?";
            }
            return true;
        }
        public string kioskId { get { return m_kioskId; } }
        public VerboseLevel verboseLevel { get { return m_logVerboseLevel; } set { m_logVerboseLevel = value; } }
        /// <summary>
        /// Returns the value read from the autoScanTick element, despite the different name.
        /// </summary>
        public double masterTick { get { return m_autoScanTick; } }
        public double fileAlarmTick { get { return m_fileAlarmTick; } }
        public double scanResetTick { get { return m_scanResetTick; } }
        public double noNetworkTick { get { return m_noNetworkTick; } }
        public double updateCheckTick { get { return m_updateCheckTick; } }
        public string postURIScanQuery { get { return m_postURIScanQuery; } }
        public string postURIScanPost { get { return m_postURIScanPost; } }
        public string postURIScanPoke { get { return m_postURIScanPoke; } }
        public string postURIError { get { return m_postURIError; } }
        public string postURIEPGrab { get { return m_postURIEPGrab; } }
        public string postURIEPResult { get { return m_postURIEPResult; } }
        public string postURIEPError { get { return m_postURIEPError; } }
        public string postURIEPSuccess { get { return m_postURIEPSuccess; } set { m_postURIEPSuccess = value; } }
        public string postURIEPFailure { get { return m_postURIEPFailure; } set { m_postURIEPFailure = value; } }
        public string postURIReceiptGrab { get { return m_postURIReceiptGrab; } }
        public string postURIReceiptError { get { return m_postURIReceiptError; } }
        public string postURIUpdateStatus { get { return m_postURIUpdateStatus; } }
        public string postURIMaint { get { return m_postURIMaint; } }
        public string postURILabelGrab { get { return m_postURILabelGrab; } }
        public string postAdditionalParams { get { return m_postAdditionalParams; } set { m_postAdditionalParams = value; } }
        public string infoURIVersionFile {  get { return m_infoURIVersionFile;} }
        public TimeSpan updateCheckTime { get { return m_updateTime; } }
        public string infoURIServicePackage {  get { return m_infoURIServicePackage; } }
        public bool testUpdatePath { get { return m_testUpdatePath; } }
        public string infoURITestServicePackage { get { return m_infoURITestServicePackage; } }
        public string infoURIKioskAppPackage { get { return m_infoURIKioskAppPackage; } }
        public string pathAppVersionFile { get { return m_pathAppVersionFile; } }
        public string gardaTroFile { get { return m_gardaTroFile; }}
        public string gardaTroCancelFile { get { return m_gardaTroCancelFile; }}
        public string gardaTroMode { get { return m_gardaTroMode; } }
        public string gardaTroE2E { get { return m_gardaTroE2E; } }
        public string openEdgeCloudId { get { return m_openEdgeCloudId; } }
        public string receiptFile { get { return m_receiptFile; } }
        public string labelFile { get { return m_labelFile; } }
        /// <summary>
        /// Label printing counts as on only when labelPath, postLabelGrab and labelPrinterName are
        /// all non-empty; a label file alone is not enough.
        /// </summary>
        public bool labelPrintEnabled { get { return (m_labelFile.Length > 0 && m_postURILabelGrab.Length > 0 && m_labelPrinterName.Length>0); } }
        public bool cleanupEnabled { get { return m_cleanupEnabled; } }
        /// <summary>
        /// For simulatorMode 1 this is true and simulatorModeScanner is false; for 3 both are true,
        /// for 2 only the scanner flag is set, and higher bits are ignored.
        /// </summary>
        public bool simulatorModeKiosk { get { return ((m_simulatorMode & 0x00000001) == 0x00000001); } }
        public bool simulatorModeScanner { get { return ((m_simulatorMode & 0x00000002) == 0x00000002); } }
        public string simScanPath { get { return m_simScanPath; } }
        public string logPath { get { return m_logPath; } }
        public long encoderQuality { get { return m_encoderQuality; } }
        public short licenseDpi { get { return m_licenseDpi; } }
        public short inscardDpi { get { return m_inscardDpi; } }
        public string printerName { get { return m_printerName; } }
        public string labelPrinterName { get { return m_labelPrinterName; } }
        public string printerDiskFile { get { return m_printerDiskFile; } }
        /// <summary>
        /// Walks every child node of the root and matches each element name exactly and
        /// case-sensitively; names no branch matches, and text or comment nodes, are skipped. When
        /// an element repeats, the last one wins. A parse error throws out of the loop and leaves
        /// the fields assigned so far in place. If the root is not ocr_info, the XPath matches
        /// nothing and every default stays.
        /// </summary>
        public void Read()
        {
            // The XPath is absolute, so it is resolved from the document root whichever node it is
            // called on.
            foreach (XmlNode node in m_info.DocumentElement.SelectNodes("/ocr_info/child::node()"))
                {
                if  (node.Name == "kioskId")
                {
                    m_kioskId = node.InnerText;
                }
                else if (node.Name == "logVerboseLevel")
                {
                    // Any integer is cast, including one with no matching VerboseLevel member.
                    m_logVerboseLevel = (VerboseLevel)Int32.Parse(node.InnerText);
                }
                else if (node.Name == "autoScanTick")
                {
                    m_autoScanTick = Double.Parse(node.InnerText);
                }
                else if (node.Name == "fileAlarmTick")
                {
                    m_fileAlarmTick = Double.Parse(node.InnerText);
                }
                else if (node.Name == "noNetworkTick")
                {
                    m_noNetworkTick = Double.Parse(node.InnerText);
                }
                else if (node.Name == "scanResetTick")
                {
                    m_scanResetTick = Double.Parse(node.InnerText);
                }
                else if (node.Name == "updateCheckTick")
                {
                    m_updateCheckTick = Double.Parse(node.InnerText);
                }
                else if (node.Name == "postURIScanQuery")
                {
                    m_postURIScanQuery = node.InnerText;
                }
                else if (node.Name == "postURIScanPost")
                {
                    m_postURIScanPost = node.InnerText;
                }
                else if (node.Name == "postURIScanPoke")
                {
                    m_postURIScanPoke = node.InnerText;
                }
                else if (node.Name == "postURIError")
                {
                    m_postURIError = node.InnerText;
                }
                else if (node.Name == "postURIEPGrab")
                {
                    m_postURIEPGrab = node.InnerText;
                }

                else if (node.Name == "postURIEPResult")
                {
                    m_postURIEPResult = node.InnerText;
                }
                else if (node.Name == "postUpdateStatus")
                {
                    // Tag names do not always match field names: postUpdateStatus, postMaint,
                    // postReceiptGrab, postReceiptError, postLabelGrab, appVersionFilePath,
                    // epPath, epMode, epE2E, cloudId, receiptPath and labelPath all fill fields
                    // named differently.
                    m_postURIUpdateStatus = node.InnerText;
                }
                else if (node.Name == "postMaint")
                {
                    m_postURIMaint = node.InnerText;
                }
                else if (node.Name == "infoURIVersionFile")
                {
                    m_infoURIVersionFile = node.InnerText;
                }
                else if (node.Name == "infoURIServicePackage")
                {
                    m_infoURIServicePackage = node.InnerText;
                }
                else if (node.Name == "infoURITestServicePackage")
                {
                    m_infoURITestServicePackage = node.InnerText;
                }
                else if (node.Name == "testUpdatePath")
                {
                    m_testUpdatePath = Boolean.Parse(node.InnerText);
                }
                else if (node.Name == "infoURIKioskAppPackage")
                {
                    m_infoURIKioskAppPackage = node.InnerText;
                }
                else if (node.Name == "appVersionFilePath")
                {
                    m_pathAppVersionFile = node.InnerText;
                }
                else if (node.Name == "updateCheckTime")
                {
                    // TimeSpan.Parse takes forms such as 02:30:00 for two and a half hours.
                    m_updateTime = TimeSpan.Parse(node.InnerText);
                }
                else if (node.Name == "postURIEPError")
                {
                    m_postURIEPError = node.InnerText;
                }
                else if (node.Name == "postReceiptGrab")
                {
                    m_postURIReceiptGrab = node.InnerText;
                }
                else if (node.Name == "postReceiptError")
                {
                    m_postURIReceiptError = node.InnerText;
                }
                else if (node.Name == "postLabelGrab")
                {
                    m_postURILabelGrab = node.InnerText;
                }else if (node.Name == "epPath")
                {
                    m_gardaTroFile = node.InnerText;
                }
                else if (node.Name == "epCancelPath")
                {
                    m_gardaTroCancelFile = node.InnerText;
                }
                else if (node.Name == "epMode")
                {
                    m_gardaTroMode = node.InnerText;
                }
                else if (node.Name == "epE2E")
                {
                    m_gardaTroE2E = node.InnerText;
                }
                else if (node.Name == "cloudId")
                {
                    m_openEdgeCloudId = node.InnerText;
                }
                else if (node.Name == "printerName")
                {
                    m_printerName = node.InnerText;
                }
                else if (node.Name == "labelPrinterName")
                {
                    m_labelPrinterName = node.InnerText;
                }
                else if (node.Name == "printerDiskFile")
                {
                    m_printerDiskFile = node.InnerText;
                }
                else if (node.Name == "receiptPath")
                {
                    m_receiptFile = node.InnerText;
                }
                else if (node.Name == "labelPath")
                {
                    m_labelFile = node.InnerText;
                }
                else if (node.Name == "cleanupEnabled")
                {
                    m_cleanupEnabled = Boolean.Parse(node.InnerText);
                }
                else if (node.Name == "simulatorMode")
                {
                    // Int32.Parse takes a decimal integer, so the flags are written as 1, 2 or 3,
                    // not in hex.
                    m_simulatorMode = Int32.Parse(node.InnerText);
                }
                else if (node.Name == "simScanPath")
                {
                    m_simScanPath = node.InnerText;
                }
                else if (node.Name == "logPath")
                {
                    m_logPath = node.InnerText;
                }
                else if (node.Name == "encoderQuality")
                {
                    // An out-of-range number is dropped silently, but text that is not a number
                    // still throws.
                    long encoderValue = Int64.Parse(node.InnerText);
                    if( (encoderValue >= 0 ) && (encoderValue <= 100 ) )
                    {
                        m_encoderQuality = encoderValue;
                    }
                }
                else if (node.Name == "licenseDpi")
                {
                    m_licenseDpi = Int16.Parse(node.InnerText);
                }
                else if (node.Name == "inscardDpi")
                {
                    m_inscardDpi = Int16.Parse(node.InnerText);
                }
            }
            // Last comes from System.Linq; a logPath of C:\logs becomes C:\logs\, and one that
            // already ends in a backslash is left as it is.
            if (m_logPath.Last() != '\\') { m_logPath += '\\'; } //< force a final '\' in case we need to concatenate
        }
    }
}
