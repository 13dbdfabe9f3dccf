/*
 * Sends form-encoded POST requests from the kiosk to server URIs taken from Config, and turns the
 * XML replies into typed string fields. Every message type derives from KioskMessage. A caller
 * runs StartPost, which calls the type's Post. Post either returns early in simulator mode, or
 * builds a body that starts with the url-encoded kiosk id, sends it through PerformPost and, in
 * most types, passes the reply to Process. The grab and query types cut the reply at their root
 * element, walk its children and copy the text of matching elements into fields; when the reply is
 * missing or malformed they set m_result to empty or "FAILED". Only the maintenance-mode message
 * retries a failed post, using a timer.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace KioskCardService
{
    /// <summary>
    /// Fetches an GardaTro payment session for this kiosk. Every field stays empty until a response
    /// parses.
    /// </summary>
    class KioskEPGrab : KioskMessage
    {
        /// <summary>
        /// Process copies each field from the KioskPaymentQuery child element of the matching name.
        /// An element missing from the reply leaves its field at the empty string it starts with. A
        /// later parse failure on the same instance does not clear values that an earlier Process
        /// set.
        /// </summary>
        String m_guid = "";
        String m_sessionId = "";
        String m_environment = "";
        String m_account = "";
        String m_token = "";
        String m_merchant = "";
        String m_sessionKey = "";
        String m_refId = "";
        String m_firstName = "";
        String m_lastName = "";
        String m_amount = "";
        String m_city = "";
        String m_state = "";
        String m_zip = "";
        String m_addr1 = "";
        String m_addr2 = "";
        String m_paperless = "";
        String m_successRedirect = "";
        String m_failRedirect = "";


        public KioskEPGrab()
        {
        }
        /// <summary>
        /// True only when a reply was received and its KioskPaymentQueryResult text is exactly
        /// SUCCESS, compared case-sensitively. In simulator mode Post returns before Process runs,
        /// so both checks fail and this stays false. A failed post empties m_htmlResult, so the
        /// length check alone rules that case out.
        /// </summary>
        public bool success { get { if (m_htmlResult.Length > 0 && m_result == "SUCCESS") return true; return false; } }
        /// <summary>
        /// Raw status text from the reply. It is empty before Process runs and after a parse
        /// failure.
        /// </summary>
        public String result { get { return m_result; } }
        public String guid { get { return m_guid; } }
        public String sessionId { get { return m_sessionId; } }
        public String environment { get { return m_environment; } }
        public String account { get { return m_account; } }
        public String token { get { return m_token; } }
        public String merchant { get { return m_merchant; } }
        public String sessionKey { get { return m_sessionKey; } }
        public String refId { get { return m_refId; } }
        public String firstName { get { return m_firstName; } }
        public String lastName { get { return m_lastName; } }
        public String amount { get { return m_amount; } }
        public String city { get { return m_city; } }
        public String state { get { return m_state; } }
        public String zip { get { return m_zip; } }
        public String addr1 { get { return m_addr1; } }
        public String addr2 { get { return m_addr2; } }
        public String paperless { get { return m_paperless; } }
        public String successRedirect { get { return m_successRedirect; } }
        public String failRedirect { get { return m_failRedirect; } }

        /// <summary>
        /// The body carries only kiosk_scanner_id. Process runs even when the post failed;
        /// m_htmlResult is then empty, so the parse fails and m_result is cleared.
        /// </summary>
        protected override void Post(Config config, Log log)
        {
            // Simulator mode skips both the network and Process, so every field stays empty.
            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted EP grab, but skipped!");
                return;
            }

            // WebUtility.UrlEncode turns spaces into '+' and reserved characters into percent
            // codes. An id such as "A 1&" goes out as "A+1%26", so it cannot break the form body
            // into extra fields.
            String fullPostParams = "kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId);

            log.AppendString(VerboseLevel.verboseLog, "Posting GardaTro Grab...");
            // The bool that PerformPost returns is ignored here. The outcome shows in
            // m_htmlResult, which is empty after a failure, and in PostSuccess.
            PerformPost(config.postURIEPGrab, fullPostParams, log);
            log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
            Process(log);
        }

        protected override void Process(Log log)
        {
            try
            {
                // IndexOf returns -1 when the root tag is absent, which includes the empty reply
                // left by a failed post. Substring(-1) then throws ArgumentOutOfRangeException,
                // which is handled below. When the tag is found, any text before it is dropped:
                // for a reply "ok\n<KioskPaymentQuery>…" the cut starts at index 3, so LoadXml
                // sees the root element first. Text after the closing root tag still makes LoadXml
                // throw XmlException.
                String workString = m_htmlResult.Substring(m_htmlResult.IndexOf("<KioskPaymentQuery>"));
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(workString);

                // child::node() returns every child node, including text and comment nodes. Those
                // have names such as #text, match no branch below and are skipped. Only direct
                // children of the root are read, and if an element appears twice, the later one
                // overwrites the earlier value.
                XmlNodeList nodes = xmlDoc.DocumentElement.SelectNodes("/KioskPaymentQuery/child::node()");
                foreach (XmlNode childNode in nodes)
                {
                    // Names are compared exactly and case-sensitively. An element with any other
                    // name is ignored, and the field it would have set keeps its previous value.
                    if (childNode.Name == "KioskPaymentQueryResult")
                        m_result = childNode.InnerText;
                    else if (childNode.Name == "KioskPaymentGUID")
                        m_guid = childNode.InnerText;
                    else if (childNode.Name == "KioskPaymentSessionId")
                        m_sessionId = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroEnvironment")
                        m_environment = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroAccount")
                        m_account = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroToken")
                        m_token = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroMerchant")
                        m_merchant = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroSessionKey")
                        m_sessionKey = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroRefId")
                        m_refId = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroFirstName")
                        m_firstName = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroLastName")
                        m_lastName = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroAmount")
                        m_amount = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroCity")
                        m_city = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroState")
                        m_state = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroZip")
                        m_zip = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroAddress1")
                        m_addr1 = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroAddress2")
                        m_addr2 = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroPaperless")
                        m_paperless = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroSuccessRedirect")
                        m_successRedirect = childNode.InnerText;
                    else if (childNode.Name == "KioskGardaTroFailRedirect")
                        m_failRedirect = childNode.InnerText;
                }
            }
            catch (ArgumentOutOfRangeException e)
            {
                // An empty m_result makes success false. Fields set by an earlier Process on this
                // instance are left unchanged.
                log.AppendString(VerboseLevel.alwaysLog, "Caught argument out of range exception parsing post response: " + e.Message);
                m_result = "";
            }
            catch (XmlException e)
            {
                // LoadXml throws before the loop starts, so no field is touched by this call.
                log.AppendString(VerboseLevel.alwaysLog, "Caught XML exception parsing post response: " + e.Message);
                m_result = "";
            }
        }
    }

    /// <summary>
    /// Posts the GardaTro result. The response is only logged; Process does nothing with it.
    /// </summary>
    class KioskEPResult : KioskMessage
    {
        public KioskEPResult()
        {
        }
        /// <summary>
        /// config.postAdditionalParams is appended exactly as stored, after the kiosk id. That
        /// string therefore has to start with its own '&amp;' separator: "&amp;a=1" gives the body
        /// "kiosk_scanner_id=K&amp;a=1".
        /// </summary>
        protected override void Post(Config config, Log log)
        {
            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted EP result, but skipped!");
                return;
            }

            String fullPostParams = "kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId);
            // An empty string adds nothing to the body.
            if (config.postAdditionalParams.Length > 0)
                fullPostParams += config.postAdditionalParams;


            log.AppendString(VerboseLevel.verboseLog, "Posting GardaTro Result...");
            PerformPost(config.postURIEPResult, fullPostParams, log);
            log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
            Process(log);
        }
        /// <summary>
        /// Left empty. Nothing in this reply is read beyond the log line written in Post.
        /// </summary>
        protected override void Process(Log log)
        {
        }
    }

    /// <summary>
    /// Posts GardaTro success using the query string of the configured URI as the form body.
    /// </summary>
    class KioskEPSuccess : KioskMessage
    {
        public KioskEPSuccess()
        {
        }
        /// <summary>
        /// When the configured URI has no '?', nothing is posted, logged or parsed, and PostSuccess
        /// stays false.
        /// </summary>
        protected override void Post(Config config, Log log)
        {
            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted EP success, but skipped!");
                return;
            }

            if(config.postURIEPSuccess.Contains("?"))
            {
                // The URI is split at '?'. For a URI of the form X?a=1&b=2, the target becomes X?
                // and the body becomes a=1&b=2 followed by postAdditionalParams, which therefore
                // needs its own leading '&'. The '?' stays at the end of the target, which leaves
                // it an empty query string.
                String[] parts = config.postURIEPSuccess.Split('?');
                String uri = parts[0] + "?";
                String postData = parts[1] + config.postAdditionalParams;

                log.AppendString(VerboseLevel.verboseLog, "Posting GardaTro Success...");
                PerformPost(uri, postData, log);
                log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
                Process(log);
            }
        }
        /// <summary>
        /// Left empty: the reply is only logged.
        /// </summary>
        protected override void Process(Log log)
        {
        }
    }

    /// <summary>
    /// Posts GardaTro failure, the twin of KioskEPSuccess, using the query string of the configured
    /// failure URI as the form body.
    /// </summary>
    class KioskEPFailure : KioskMessage
    {
        public KioskEPFailure()
        {
        }
        /// <summary>
        /// Works like KioskEPSuccess.Post but reads postURIEPFailure. A URI without '?' means no
        /// request is sent at all.
        /// </summary>
        protected override void Post(Config config, Log log)
        {
            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted EP failure, but skipped!");
                return;
            }

            if(config.postURIEPFailure.Contains("?"))
            {
                // Same split as the success message: X?a=1 posts the body a=1, followed by
                // postAdditionalParams, to X?.
                String[] parts = config.postURIEPFailure.Split('?');
                String uri = parts[0] + "?";
                String postData = parts[1] + config.postAdditionalParams;

                log.AppendString(VerboseLevel.verboseLog, "Posting GardaTro Failure...");
                PerformPost(uri, postData, log);
                log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
                Process(log);
            }
        }
        protected override void Process(Log log)
        {
        }
    }

    /// <summary>
    /// Reports a GardaTro error with a free-text message, built like the receipt error.
    /// </summary>
    class KioskEPError : KioskMessage
    {
        /// <summary>
        /// Free text from the caller. Post url-encodes it; the constructor stores it unchanged.
        /// </summary>
        String m_message;
        public KioskEPError(String message)
        {
            m_message = message;
        }

        /// <summary>
        /// The body is built before the simulator check so that a skipped request can still be
        /// logged in full. For the message jam, the message field reads: an unencoded quote, then
        /// jam, then %22. The closing quote is added to the message before UrlEncode runs, so only
        /// that quote is encoded.
        /// </summary>
        protected override void Post(Config config, Log log)
        {
            StringBuilder postParams = new StringBuilder();
            postParams.Append("kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId));
            postParams.Append("&message=\"" + WebUtility.UrlEncode((m_message + "\"")));

            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted EP error (" + postParams.ToString() + "), but skipped!");
                return;
            }
            log.AppendString(VerboseLevel.verboseLog, "Posting GardaTro Error...");
            PerformPost(config.postURIEPError, postParams.ToString(), log);
            log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
            Process(log);
        }

        protected override void Process(Log log)
        {
        }
    }

    /// <summary>
    /// Reports a scanner error state to postURIError in the kiosk_error field. The value is the
    /// name that the enum's ToString gives, or its number when the value has no named member. Post
    /// never calls Process; the reply is only logged.
    /// </summary>
    class KioskError : KioskMessage
    {
        /// <summary>
        /// Set once in the constructor and never changed, so every post of this instance sends the
        /// same state.
        /// </summary>
        private OCRErrorState m_error;
        public KioskError( OCRErrorState error)
        {
            m_error = error;
        }

        protected override void Post(Config config, Log log)
        {
            // The body is built before the simulator check so the skipped request can be logged
            // with its values.
            StringBuilder postParams = new StringBuilder();
            postParams.Append("kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId));
            postParams.Append("&kiosk_error=" + WebUtility.UrlEncode(m_error.ToString()));

            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted error (" + postParams.ToString() + "), but skipped!");
                return;
            }
            log.AppendString(VerboseLevel.verboseLog, "Posting error state...");
            PerformPost(config.postURIError, postParams.ToString(), log);
            log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
        }

        protected override void Process(Log log)
        {
        }
    }

    /// <summary>
    /// Fetches label fields (date, name, birth date, insurance, account number) from
    /// postURILabelGrab and parses a KioskLabelQuery reply into strings. In simulator mode a canned
    /// reply goes through the same Process, so callers get a successful result without a server.
    /// </summary>
    class KioskLabelGrab : KioskMessage
    {
        /// <summary>
        /// Each field starts empty and is set only by a matching element in Process.
        /// </summary>
        String m_date = "";
        String m_patientName = "";
        String m_patientDOB = "";
        String m_patientIns = "";
        String m_patientAcctNum = "";

        public KioskLabelGrab()
        {
        }
        /// <summary>
        /// Unlike KioskEPGrab.success, this checks m_result only. In simulator mode the canned
        /// reply makes it true.
        /// </summary>
        public bool success { get { if (m_result == "SUCCESS") return true; return false; } }
        public String date { get { return m_date; } }
        public String patientName { get { return m_patientName; } }
        public String patientDOB { get { return m_patientDOB; } }
        public String patientIns { get { return m_patientIns; } }
        public String patientAcctNum { get { return m_patientAcctNum; } }

        protected override void Post(Config config, Log log)
        {
            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted label grab, but skipped!");
                // A fixed reply in the same shape the parser expects. The simulator therefore runs
                // the real Process path and fills the fields with sample values.
                m_htmlResult = "<KioskLabelQuery><KioskLabelQueryResult>SUCCESS</KioskLabelQueryResult><KioskLabelTodaysDate>12/10/2018</KioskLabelTodaysDate><KioskLabelAccountNumber>1234</KioskLabelAccountNumber><KioskLabelDob>04/12/68</KioskLabelDob><KioskLabelInsurance>BCBS CNY</KioskLabelInsurance><KioskLabelPatientName>Eric Cartman</KioskLabelPatientName></KioskLabelQuery>";
                Process(log);
                return;
            }

            String fullPostParams = "kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId);
            log.AppendString(VerboseLevel.verboseLog, "Posting Label Grab...");
            PerformPost(config.postURILabelGrab, fullPostParams, log);
            log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
            // Process also runs after a failed post. The empty reply then fails at Substring and
            // sets m_result to FAILED.
            Process(log);
        }
        protected override void Process(Log log)
        {
            try
            {
                // A missing root tag gives -1 from IndexOf, and Substring then throws
                // ArgumentOutOfRangeException, which is caught below. Any text before the tag is
                // skipped.
                String workString = m_htmlResult.Substring(m_htmlResult.IndexOf("<KioskLabelQuery>"));
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(workString);

                XmlNodeList nodes = xmlDoc.DocumentElement.SelectNodes("/KioskLabelQuery/child::node()");
                foreach (XmlNode childNode in nodes)
                {
                    // Elements are matched on exact, case-sensitive names. Text nodes and any
                    // other names are skipped, and the last copy of a repeated element wins.
                    if (childNode.Name == "KioskLabelQueryResult")
                        m_result = childNode.InnerText;
                    else if (childNode.Name == "KioskLabelTodaysDate")
                        m_date = childNode.InnerText;
                    else if (childNode.Name == "KioskLabelAccountNumber")
                        m_patientAcctNum = childNode.InnerText;
                    else if (childNode.Name == "KioskLabelDob")
                        m_patientDOB = childNode.InnerText;
                    else if (childNode.Name == "KioskLabelInsurance")
                        m_patientIns = childNode.InnerText;
                    else if (childNode.Name == "KioskLabelPatientName")
                        m_patientName = childNode.InnerText;
                }
            }
            catch (XmlException e)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Caught XML exception parsing post response: " + e.Message);
                // This class uses FAILED where KioskEPGrab and KioskQuery use an empty string; in
                // all of them success becomes false.
                m_result = "FAILED";
            }
            catch (ArgumentOutOfRangeException e)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Caught argument out of range exception parsing post response: " + e.Message);
                m_result = "FAILED";
            }
        }
    }

    /// <summary>
    /// Tells the server whether the kiosk is in maintenance, because an install is running, the
    /// printer is out of paper, or both. The caller sets installOn and printerPaperOn and then
    /// calls StartPost. When a post fails, a timer calls StartPost again with the saved config and
    /// log, and keeps doing so each time a retry fails, until a post goes through.
    /// </summary>
    public class KioskMaintenanceMode : KioskMessage
    {
        /// <summary>
        /// Both flags start false, and either one being true puts the kiosk in maintenance. A retry
        /// reads the values the flags hold when the timer fires, not the values they had at the
        /// failed attempt.
        /// </summary>
        bool m_installOn = false;
        bool m_printerPaperOn = false;

        /// <summary>
        /// The newest retry timer; it is replaced each time a post fails. m_log and m_config keep
        /// the arguments of the failed Post, because the timer callback receives neither.
        /// </summary>
        System.Timers.Timer m_retryTimer;
        /// <summary>
        /// Counts retries over the whole life of the instance and only feeds the log. It is never
        /// reset: after two retries, the next failure's retry logs number 3.
        /// </summary>
        int m_retryCtr;
        Log m_log;
        Config m_config;

        public KioskMaintenanceMode()
        {

        }
        /// <summary>
        /// True when at least one of the two flags is set.
        /// </summary>
        public bool maintOn { get { if (m_printerPaperOn || m_installOn)  return true; else return false; } }
        public bool installOn { get { return m_installOn; } set { m_installOn = value;  } }
        public bool printerPaperOn { get { return m_printerPaperOn; } set { m_printerPaperOn = value; } }

        /// <summary>
        /// Builds the form body. With installOn true and printerPaperOn false it gives
        /// kiosk_scanner_id=K&amp;kiosk_maintenance_on=1&amp;kiosk_maintenance_pw=… and no paper
        /// field. With printerPaperOn true, &amp;paper_out_mode=1 is added. paper_out_mode is never
        /// sent as 0; when the printer has paper the field is left out.
        /// </summary>
        String BuildParameters(Config config)
        {
            StringBuilder postParams = new StringBuilder();
            String maintOnString = "";
            String paperOutString = "";

            if (m_installOn || m_printerPaperOn)
                maintOnString = "1";
            else
                maintOnString = "0";

            if (m_printerPaperOn)
                paperOutString = "1";
            else
                paperOutString = "0";

            postParams.Append("kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId));
            postParams.Append("&kiosk_maintenance_on=" + WebUtility.UrlEncode(maintOnString));
            // The password field is a fixed literal, url-encoded like the other values.
            postParams.Append("&kiosk_maintenance_pw=" + WebUtility.UrlEncode("MAINTENANCE_PASSWORD_PLACEHOLDER"));


            if (m_printerPaperOn)
                postParams.Append("&paper_out_mode=" + WebUtility.UrlEncode(paperOutString));
            return postParams.ToString();
        }
        protected override void Post(Config config, Log log)
        {
            // An empty URI throws ArgumentNullException, which StartPost catches and logs, so no
            // maintenance post is made. The check comes before the simulator branch, so it applies
            // in simulator mode too.
            if (config.postURIMaint.Length == 0)
                throw new ArgumentNullException("postURIMaintStart");
            if (config.simulatorModeKiosk)
            {
                // When both flags are set, the simulator log mentions only the paper-out case.
                if(maintOn)
                {
                    StringBuilder outputString = new StringBuilder();
                    outputString.Append("Simulator would have posted maintenance mode ");
                    if (m_printerPaperOn)
                        outputString.Append("out of printer paper ON, but skipped!");
                    else
                        outputString.Append("install running ON, but skipped!");
                    log.AppendString(VerboseLevel.verboseLog, outputString.ToString());
                }
                else
                    log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted maintenance mode OFF, but skipped!");
                 return;
            }

            // The body is rebuilt from the current flags on every call, including each retry.
            String postParams = BuildParameters(config);
            if(maintOn)
                log.AppendString(VerboseLevel.verboseLog, "Posting maintenance mode start...");
            else
                log.AppendString(VerboseLevel.verboseLog, "Posting maintenance mode end...");
            // PerformPost returns false on any exception, and that is the only thing that starts
            // the retry path. The reply is never parsed, because Process is empty.
            if (PerformPost(config.postURIMaint, postParams, log))
                log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
            else
            {
                //didn't post, probably not online.  Set a timer to retry in 30s.
                m_log = log;
                m_config = config;
                // The interval is KioskConstants.maintModeRetryTick, in milliseconds.
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so the retry post
                // runs off the caller's thread. AutoReset keeps its default of true, so the timer
                // would fire again and again unless OnRetryTick disabled it.
                m_retryTimer = new System.Timers.Timer(KioskConstants.maintModeRetryTick);
                m_retryTimer.Elapsed += OnRetryTick;
                m_retryTimer.Enabled = true;
                m_log.AppendString(VerboseLevel.verboseLog, "Maintenance mode post failed, see exception above! Retry timer set for " + KioskConstants.maintModeRetryTick.ToString() + " milliseconds!");
            }
        }

        private void OnRetryTick(Object source, ElapsedEventArgs e)
        {
            // Disabling the timer that fired keeps it from firing every 30 seconds, even when a later
            // failure has put a newer timer in m_retryTimer. A retry that fails again sets up its
            // own timer in Post.
            ((System.Timers.Timer)source).Enabled = false;
            // Runs on a thread-pool thread, concurrently with anything else that uses this
            // instance.
            m_retryCtr++;
            m_log.AppendString(VerboseLevel.verboseLog, "Retry time expired, retry number " + m_retryCtr.ToString() + " beginning...");
            // The retry goes through StartPost rather than Post, so an ArgumentNullException for
            // an empty URI is caught and logged there instead of escaping the timer callback.
            StartPost(m_config, m_log);
        }

        protected override void Process(Log log)
        {
        }
    }

    /// <summary>
    /// Base class for every kiosk-to-server message. A subclass implements Post to pick the URI and
    /// build the form body, and Process to read m_htmlResult into its own fields. Callers call
    /// StartPost, then read the subclass properties and PostSuccess. The protected fields hold the
    /// state of the most recent call and are not reset when the same instance is posted again.
    /// </summary>
    public abstract class KioskMessage
    {
        /// <summary>
        /// Raw reply body from the last PerformPost. It is set to empty when that post throws. The
        /// simulator paths of the label and receipt grabs also fill it directly.
        /// </summary>
        protected String m_htmlResult = "";
        /// <summary>
        /// Parsed status text, which the subclasses compare with SUCCESS.
        /// </summary>
        protected String m_result = "";
        /// <summary>
        /// Result of the last PerformPost. It stays false when no post was attempted, for example
        /// in simulator mode or when a success or failure URI has no '?'.
        /// </summary>
        protected bool m_postSuccess = false;

        protected KioskMessage()
        {
        }

        /// <summary>
        /// Reports whether the operating system sees a usable network connection. It says nothing
        /// about whether a configured server URI can be reached.
        /// </summary>
        static public bool IsNetworkReady()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        protected abstract void Post(Config config, Log log);
        /// <summary>
        /// Entry point for callers. It runs the subclass Post and catches only
        /// ArgumentNullException, which Post throws for an unconfigured URI. Any other exception
        /// thrown by Post reaches the caller. Network errors never do, because PerformPost catches
        /// them.
        /// </summary>
        public void StartPost(Config config, Log log)
        {
            try
            {
                Post(config, log);
            }
            catch(ArgumentNullException e) //if the URI is empty, no post attempted, just do nothing
            {
                log.AppendString(VerboseLevel.alwaysLog, "Caught ArgumentNullException on StartPost: \"" + e.Message + "\"");
            }
        }
        protected abstract void Process(Log log);

        /// <summary>
        /// Sends parameters as a form-encoded body with WebClient.UploadString, which posts by
        /// default, and stores the reply text. Every exception is logged and becomes a false
        /// return, with m_htmlResult empty and m_postSuccess false. Post methods can therefore call
        /// Process without checking, and let the parse fail on the empty reply.
        /// </summary>
        protected bool PerformPost(String uri, String parameters, Log log)
        {
            try
            {
                // This setting is process-wide and is assigned again on every call. It limits
                // later ServicePointManager connections in the process to TLS 1.1 or 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (WebClient client = new WebClient())
                {
                    // uri and parameters are joined with no separator, so the log shows them as
                    // one run of text.
                    log.AppendString(VerboseLevel.verboseLog, "Posted: " + uri + parameters);
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    // UploadString blocks until the whole reply has been read. An HTTP error
                    // status makes WebClient throw WebException, which is handled below.
                    m_htmlResult = client.UploadString(uri, parameters);
                }
            }
            catch (ArgumentNullException e)
            {
                // WebClient raises this when the address or data is null.
                log.AppendString(VerboseLevel.alwaysLog, "Caught ArgumentNullException on Post Call: \"" + e.Message + "\"");
                m_htmlResult = "";
                m_postSuccess = false;
                return false;
            }
            catch (WebException e)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Caught WebException on Post Call: \"" + e.Message + "\"");
                m_htmlResult = "";
                m_postSuccess = false;
                return false;
            }
            catch (Exception e)
            {
                // Any other failure gets the same cleanup, so no exception leaves this method.
                log.AppendString(VerboseLevel.alwaysLog, "Caught Exception on Post Call: \"" + e.Message + "\"");
                m_htmlResult = "";
                m_postSuccess = false;
                return false;
            }
            // Reached only when UploadString returned without throwing.
            m_postSuccess = true;
            return true;
        }
        /// <summary>
        /// True only if the most recent PerformPost on this instance completed.
        /// </summary>
        public bool PostSuccess()
        {
            return m_postSuccess;
        }
    }

    /// <summary>
    /// Sends only the kiosk id to postURIScanPoke. The reply is logged and not parsed.
    /// </summary>
    class KioskPoke : KioskMessage
    {
        public KioskPoke()
        {
        }
        protected override void Post(Config config, Log log)
        {
            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have poked, but skipped!");
                return;
            }

            String fullPostParams = "kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId);
            log.AppendString(VerboseLevel.verboseLog, "Posting scan complete poke...");
            PerformPost(config.postURIScanPoke, fullPostParams, log);
            log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
        }
        protected override void Process(Log log)
        {
        }
    }

    /// <summary>
    /// Fetches a scan type, GUID and session id for this kiosk from postURIScanQuery. In simulator
    /// mode it reads them from a local text file instead.
    /// </summary>
    public class KioskQuery : KioskMessage
    {
        /// <summary>
        /// Until set, m_type holds the enum's zero value and the two strings are null, so guid and
        /// sessionId return null when nothing was parsed.
        /// </summary>
        AcuantCardScan.ScanType m_type;
        String m_guid;
        String m_sessionId;
        public KioskQuery()
        {
        }

        protected override void Post(Config config, Log log)
        {
            if(config.simulatorModeKiosk)
            {
                if (File.Exists("C:\\norrimex\\ocr_service\\service_sim.txt"))
                {
                    String[] fileLines = File.ReadAllLines("C:\\norrimex\\ocr_service\\service_sim.txt");
                    int count = 0;
                    foreach (String line in fileLines)
                    {
                        if (count == 0)
                            m_type = (AcuantCardScan.ScanType)int.Parse(line);
                        else if (count == 1)
                            m_guid = line;
                        else if (count == 2)
                            m_sessionId = line;
                        count++;
                    }
                    log.AppendString(VerboseLevel.verboseLog, "Simulator scan started with type: " + m_type.ToString());
                    m_result = "SUCCESS";
                }
                else
                    m_result = "FAILURE";
            }
            else
            {
                String fullPostParams = "kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId);
                log.AppendString(VerboseLevel.verboseLog, "Posting scan started.");
                PerformPost(config.postURIScanQuery, fullPostParams, log);
                // The full reply is logged only at the verboseLogWithPHI level.
                log.AppendString(VerboseLevel.verboseLogWithPHI, "Scan started response: " + m_htmlResult);
                Process(log);
            }
        }

        public bool success { get { if (m_result == "SUCCESS") return true; return false; } }
        public AcuantCardScan.ScanType type { get { return m_type; } }
        public String guid { get { return m_guid; } }
        public String sessionId { get { return m_sessionId; } }

        /// <summary>
        /// Writes the current values at verboseLog. A null GUID or session id prints as empty
        /// quotes.
        /// </summary>
        public void DumpToLog(Log log)
        {
            log.AppendString(VerboseLevel.verboseLog, "Result:\"" + m_result + "\"");
            log.AppendString(VerboseLevel.verboseLog, "Type:\"" + m_type.ToString() + "\"");
            log.AppendString(VerboseLevel.verboseLog, "GUID:\"" + m_guid + "\"");
            log.AppendString(VerboseLevel.verboseLog, "SessionId:\"" + m_sessionId + "\"");
        }

        protected override void Process(Log log)
        {
            try
            {
                // A reply without the root tag, including the empty reply from a failed post,
                // makes Substring throw ArgumentOutOfRangeException, which is caught below.
                String workString = m_htmlResult.Substring(m_htmlResult.IndexOf("<KioskScanQuery>"));
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.LoadXml(workString);
                if (xmlDoc != null)
                {
                    XmlNodeList nodes = xmlDoc.DocumentElement.SelectNodes("/KioskScanQuery/child::node()");
                    foreach (XmlNode childNode in nodes)
                    {
                        // KioskScanType text goes through int.Parse, which accepts surrounding
                        // whitespace, and the number is cast to the enum as is. Non-numeric text
                        // throws FormatException, which is caught below; elements that came
                        // earlier in the reply keep the values already copied.
                        if (childNode.Name == "KioskScanQueryResult")
                            m_result = childNode.InnerText;
                        else if (childNode.Name == "KioskScanType")
                            m_type = (AcuantCardScan.ScanType)(int.Parse(childNode.InnerText));
                        else if (childNode.Name == "KioskScanGUID")
                            m_guid = childNode.InnerText;
                        else if (childNode.Name == "KioskScanSessionId")
                            m_sessionId = childNode.InnerText;
                    }
                }
            }
            catch (ArgumentOutOfRangeException e)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Caught argument out of range exception parsing query response: " + e.Message);
                m_result = "";
            }
            catch (Exception e) when (e is XmlException || e is FormatException)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Caught exception parsing query response: " + e.Message);
                m_result = "";
            }
        }
    }

    /// <summary>
    /// Reports a receipt printer error to postURIReceiptError, sending the state's name and a
    /// free-text message.
    /// </summary>
    class KioskReceiptError : KioskMessage
    {
        PrinterErrorState m_error;
        String m_message;
        public KioskReceiptError(PrinterErrorState error, String message)
        {
            m_error = error;
            m_message = message;
        }

        protected override void Post(Config config, Log log)
        {
            StringBuilder postParams = new StringBuilder();
            postParams.Append("kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId));
            // For a state named S and the message jam, the body adds printer_error=S&message=
            // followed by an unencoded quote, jam and %22, the encoded closing quote.
            postParams.Append("&printer_error=" + WebUtility.UrlEncode(m_error.ToString()));
            postParams.Append("&message=\"" + WebUtility.UrlEncode((m_message + "\"")));

            // The body is built before this check so that the skipped request can still be logged
            // in full.
            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted receipt error (" + postParams.ToString() + "), but skipped!");
                return;
            }
            log.AppendString(VerboseLevel.verboseLog, "Posting Receipt Error...");
            PerformPost(config.postURIReceiptError, postParams.ToString(), log);
            log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
            Process(log);
        }

        protected override void Process(Log log)
        {
        }
    }

    /// <summary>
    /// Fetches receipt data (practice details, total, card details and EMV fields) from
    /// postURIReceiptGrab and parses a KioskReceiptQuery reply into string properties. In simulator
    /// mode a canned reply is parsed instead.
    /// </summary>
    class KioskReceiptGrab : KioskMessage
    {
        /// <summary>
        /// Every field starts empty and is set only by the element of matching name in Process.
        /// </summary>
        String m_practiceName = "";
        String m_practiceAddress1 = "";
        String m_practiceAddress2 = "";
        String m_practiceAddress3 = "";
        String m_practicePhone = "";
        String m_transactionDateTime = "";
        String m_receiptTotal = "";
        String m_cardType = "";
        String m_patientName = "";
        String m_cardholderName = "";
        String m_cardNumber = "";
        String m_transactionId = "";
        String m_approvalCode = "";
        /// <summary>
        /// These fields come from elements with short names such as KioskReceiptAID and
        /// KioskReceiptTVR, mapped in Process. The canned simulator reply has none of these
        /// elements, so in simulator mode they stay empty.
        /// </summary>
        String m_emv_application_id = "";
        String m_emv_term_verification = "";
        String m_emv_term_status_ind = "";
        String m_emv_application_crypto = "";
        String m_emv_auth_response_code = "";
        String m_emv_merchant_id = "";
        String m_emv_payment_type = "";
        String m_emv_transaction_type = "";
        String m_emv_terminal_id = "";
        String m_emv_entry_legend = "";
        String m_emv_entry_method = "";
        String m_emv_application_name = "";
        String m_emv_app_transaction_counter = "";
        String m_emv_validation_code = "";
        String m_emv_receipt_verbiage = "";

        public KioskReceiptGrab()
        {
        }

        /// <summary>
        /// Checks m_result only. In simulator mode the canned reply makes it true.
        /// </summary>
        public bool success { get { if (m_result == "SUCCESS") return true; return false; } }
        public String practiceName { get { return m_practiceName; } }
        public String practiceAddress1 { get { return m_practiceAddress1; } }
        public String practiceAddress2 { get { return m_practiceAddress2; } }
        public String practiceAddress3 { get { return m_practiceAddress3; } }
        public String practicePhone { get { return m_practicePhone; } }
        public String transactionDateTime { get { return m_transactionDateTime; } }
        public String receiptTotal { get { return m_receiptTotal; } }
        public String cardType { get { return m_cardType; } }
        public String patientName { get { return m_patientName; } }
        public String cardholderName { get { return m_cardholderName; } }
        public String cardNumber { get { return m_cardNumber; } }
        public String transactionId { get { return m_transactionId; } }
        public String approvalCode { get { return m_approvalCode; } }
        public String emvApplicationId { get { return m_emv_application_id; } }
        public String emvTerminalVerification { get { return m_emv_term_verification; } }
        public String emvTerminalStatusId { get { return m_emv_term_status_ind; } }
        public String emvApplicationCrypto { get { return m_emv_application_crypto; } }
        public String emvAuthResponseCode { get { return m_emv_auth_response_code; } }
        public String emvMerchantId { get { return m_emv_merchant_id; } }
        public String emvPaymentType { get { return m_emv_payment_type; } }
        public String emvTransactionType { get { return m_emv_transaction_type; } }
        public String emvTerminalId { get { return m_emv_terminal_id; } }
        public String emvEntryLegend { get { return m_emv_entry_legend; } }
        public String emvEntryMethod { get { return m_emv_entry_method; } }
        public String emvApplicationName { get { return m_emv_application_name; } }
        public String emvTransactionCounter { get { return m_emv_app_transaction_counter; } }
        public String emvValidationCode { get { return m_emv_validation_code; } }
        public String emvReceiptVerbiage { get { return m_emv_receipt_verbiage; } }

        protected override void Post(Config config, Log log)
        {
            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted receipt grab, but skipped!");
                // A fixed reply in the parser's own format, so Process runs its real path and
                // fills the non-EMV fields with sample values.
                m_htmlResult = "<KioskReceiptQuery><KioskReceiptQueryResult>SUCCESS</KioskReceiptQueryResult><KioskReceiptPracticeName>South Park Pediatrics</KioskReceiptPracticeName><KioskReceiptPracticeAddress1>South Park Blvd.</KioskReceiptPracticeAddress1><KioskReceiptPracticeAddress2>South Park, Colorado 80440</KioskReceiptPracticeAddress2><KioskReceiptPracticeAddress3></KioskReceiptPracticeAddress3><KioskReceiptPracticePhone>234-867-5309</KioskReceiptPracticePhone><KioskReceiptTransactionDateTime>07/19/2017 03:34:00PM</KioskReceiptTransactionDateTime><KioskReceiptTotal>$35.00</KioskReceiptTotal><KioskReceiptCardType>American Express</KioskReceiptCardType><KioskReceiptPatientName>Cartman, Eric</KioskReceiptPatientName><KioskReceiptCardholderName>Tenorman, Jack</KioskReceiptCardholderName><KioskReceiptCardNumber>Card ending with 5992</KioskReceiptCardNumber><KioskReceiptTransactionId>5983</KioskReceiptTransactionId><KioskReceiptApprovalCode>849240</KioskReceiptApprovalCode></KioskReceiptQuery>";
                Process(log);
                return;
            }

            String fullPostParams = "kiosk_scanner_id=" + WebUtility.UrlEncode(config.kioskId);
            log.AppendString(VerboseLevel.verboseLog, "Posting Receipt Grab...");
            PerformPost(config.postURIReceiptGrab, fullPostParams, log);
            log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
            // Runs after a failed post as well. The empty reply then fails at Substring and sets
            // m_result to FAILED.
            Process(log);
        }

        protected override void Process(Log log)
        {
            try
            {
                // Without the root tag IndexOf returns -1 and Substring throws, which is caught
                // below. Any text before the tag is dropped.
                String workString = m_htmlResult.Substring(m_htmlResult.IndexOf("<KioskReceiptQuery>"));
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(workString);

                XmlNodeList nodes = xmlDoc.DocumentElement.SelectNodes("/KioskReceiptQuery/child::node()");
                foreach (XmlNode childNode in nodes)
                {
                    // Exact, case-sensitive name matches only. Text nodes and unknown elements are
                    // skipped, and a repeated element keeps its last value.
                    if (childNode.Name == "KioskReceiptQueryResult")
                        m_result = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptPracticeName")
                        m_practiceName = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptPracticeAddress1")
                        m_practiceAddress1 = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptPracticeAddress2")
                        m_practiceAddress2 = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptPracticeAddress3")
                        m_practiceAddress3 = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptPracticePhone")
                        m_practicePhone = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptTransactionDateTime")
                        m_transactionDateTime = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptTotal")
                        m_receiptTotal = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptCardType")
                        m_cardType = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptPatientName")
                        m_patientName = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptCardholderName")
                        m_cardholderName = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptCardNumber")
                        m_cardNumber = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptTransactionId")
                        m_transactionId = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptApprovalCode")
                        m_approvalCode = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptAID")
                        m_emv_application_id = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptTVR")
                        m_emv_term_verification = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptTSI")
                        m_emv_term_status_ind = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptAC")
                        m_emv_application_crypto = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptARC")
                        m_emv_auth_response_code = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptMerchantId")
                        m_emv_merchant_id = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptPaymentType")
                        m_emv_payment_type = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptTransactionType")
                        m_emv_transaction_type = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptTerminalId")
                        m_emv_terminal_id = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptEntryLegend")
                        m_emv_entry_legend = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptEntryMethod")
                        m_emv_entry_method = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptApplicationName")
                        m_emv_application_name = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptTransactionCounter")
                        m_emv_app_transaction_counter = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptValidationCode")
                        m_emv_validation_code = childNode.InnerText;
                    else if (childNode.Name == "KioskReceiptVerbiage")
                        m_emv_receipt_verbiage = childNode.InnerText;

                }
            }
            catch (XmlException e)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Caught XML exception parsing post response: " + e.Message);
                // Fields from an earlier Process on this instance keep their values. Only m_result
                // changes, to FAILED, which makes success false.
                m_result = "FAILED";
            }
            catch (ArgumentOutOfRangeException e)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Caught argument out of range exception parsing post response: " + e.Message);
                m_result = "FAILED";
            }
        }
    }
}
