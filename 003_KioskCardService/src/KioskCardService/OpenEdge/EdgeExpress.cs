/*
 * Runs one card sale through a payment service reached at a fixed host and a port read from
 * configuration: it builds an XML request from the grabbed order data, sends it URL-encoded in an
 * HTTP GET, and reports the outcome through success or failure posts. DoTransaction drives the
 * flow: it records tracker and redirect data in the shared Config, may write a test-mode registry
 * value as the kiosk user, reads the port from a settings file, starts a result post, then sends
 * the request. Config.postAdditionalParams gathers request, response and error text across these
 * steps, each appending to what earlier ones wrote. Cancel signals the request's token and asks
 * the service to cancel the session.
 */
using System;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using System.Xml;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;

namespace KioskCardService.OpenEdge
{
    class EdgeExpress
    {
        private KioskEPGrab grab_;
        private Config config_;
        private Log log_;

        /// <summary>
        /// The request URL is host + port + path + encoded XML; port_ starts at this default and is
        /// replaced by GetRcmPort or GetRcmPortXml.
        /// </summary>
        private string host_ = "https://localsystem.paygateway.com:";
        private string port_ = "21113";
        private string uri_initialize_ = "/RcmService.svc/Initialize?callback=jsonpResponse&xl2Parameters=";
        private string uri_update_  = "/RcmService.svc/Update?updateParameters=";

        public EdgeExpress(KioskEPGrab grab, Config config, Log log)
        {
            grab_ = grab;
            config_ = config;
            log_ = log;

            // The document and the cancellation source live as long as the instance, so Cancel
            // acts on the same token that DoTransaction's request uses.
            xml_request = new XmlDocument();

            cancel_token_ = new CancellationTokenSource();
        }

        /// <summary>
        /// Creates the REQUEST element as the document root and adds one child per field in a fixed
        /// order, taking account fields from the grab and OTK from session_id_; returns the
        /// document's XML text.
        /// </summary>
        public string GenerateXml()
        {
            root = xml_request.CreateElement("REQUEST");
            xml_request.AppendChild(root);

            AddXmlData("TRANSACTIONTYPE", "CREDITSALE");
            AddXmlData("XWEBAUTHKEY", grab_.token);
            AddXmlData("XWEBID", grab_.account);
            AddXmlData("XWEBTERMINALID", grab_.merchant);

            AddXmlData("SUPPRESSUI", "True");
            AddXmlData("SUPPRESSUIPROMPTS", "True");
            AddXmlData("PROMPTBATTERYSTATUS", "False");
            AddXmlData("DISABLEDEVICEMANUALENTRY", "False");
            AddXmlData("APIVERSION", "1");
            AddXmlData("RECEIPTFORMAT", "TEXT_AND_XML");
            AddXmlData("ALLOWDUPLICATES", "True");

            AddXmlData("ADDRESS", grab_.addr1);
            AddXmlData("ZIP", grab_.zip);
            AddXmlData("AMOUNT", grab_.amount);
            AddXmlData("ORDERID", grab_.refId);
            AddXmlData("OTK", session_id_);

            AddXmlData("CLERK", "Kiosk");

            return xml_request.OuterXml;
        }

        /// <summary>
        /// Appends one child under root with the value as inner text, so the document escapes XML
        /// special characters; root must already exist, so GenerateXml creates it first.
        /// </summary>
        private void AddXmlData(string xml_tag, string xml_data)
        {
            XmlNode element;

            element = xml_request.CreateElement(xml_tag);
            element.InnerText = xml_data;
            root.AppendChild(element);
        }

        private XmlDocument xml_request;
        private XmlNode root;
        private CancellationTokenSource cancel_token_;


        public bool DoTransaction()
        {
            log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::EdgeExpress Grab Start Post");
            if (grab_.success) {
                try {
                    log_.AppendString(VerboseLevel.verboseLog, "Tracker ID:" + grab_.refId);

                    // This first URL is built only so it can be URL-encoded into edge_request for
                    // the posts; the URL actually sent is rebuilt below once the port has been
                    // read.
                    http_request_ = this.host_ + this.port_ + this.uri_initialize_ + UrlEncoder.EncodeUrlString(GenerateXml());

                    // Assignment, not append, resets the additional parameters for this
                    // transaction before later steps append to them.
                    config_.postAdditionalParams = "&tracker_id=" + grab_.refId;
                    config_.postAdditionalParams += "&edge_request=" + UrlEncoder.EncodeUrlString(http_request_);

                    config_.postURIEPSuccess = UrlEncoder.DecodeUrlString(grab_.successRedirect);
                    config_.postURIEPFailure = UrlEncoder.DecodeUrlString(grab_.failRedirect);

                    // SetTestMode writes either "Test" or an empty string depending on sessionKey,
                    // so whenever this branch runs it also clears an earlier test-mode value for
                    // sessions that don't match.
                    if (!grab_.paperless.Contains("-1"))
                    {
                        SetTestModeAsKioskUser();
                    }

                    // A missing settings file rethrows into the catch below, which posts failure;
                    // otherwise the URL is rebuilt with the port just read.
                    GetRcmPortXml();
                    http_request_ = this.host_ + this.port_ + this.uri_initialize_ + UrlEncoder.EncodeUrlString(xml_request.OuterXml);

                    var ep_result = new KioskEPResult();
                    // The result post starts before the account check and the request, so it runs
                    // even when the transaction later fails.
                    ep_result.StartPost(config_, log_);

                    log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::EdgeExpress Ready!");

                    // check account set, otherwise cancel
                    if (grab_.token.Length == 0 || grab_.account.Length == 0 || grab_.merchant.Length == 0)
                    {
                        // An empty token, account or merchant stops here with a failure post; a
                        // null one throws instead and reaches the catch.
                        PostError("OpenEdge::EdgeExpress Account Not Setup!");
                        return false;
                    }

                    log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::EdgeExpress Perform Request");
                    // Logged through MaskToken so the auth key appears neither plain nor
                    // URL-encoded in the log.
                    log_.AppendString(VerboseLevel.verboseLog, MaskToken(http_request_));

                    // DoTransaction blocks on the async request and returns its result;
                    // HttpRequest handles its own errors and returns false for them.
                    var task = HttpRequest(http_request_, cancel_token_.Token);
                    task.Wait();
                    return task.Result;
                }
                catch (System.Exception ex)
                {
                    PostError("Exception OpenEdge::EdgeExpress(): " + ex.ToString());
                }
            }
            return false;
        }

        public void SetTestMode()
        {
            // "Test" is written only when sessionKey contains the marker checked here; otherwise
            // an empty string is written, which still overwrites any earlier value.
            string test = grab_.sessionKey.Contains("OpenEdge1") ? "Test" : "";

            log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::SetTestMode()");
            RegistryKey localKey = null;
            RegistryKey subKey = null;
            try
            {
                // The key is opened in the current user's hive, so the value lands under whichever
                // user the thread runs as; SetTestModeAsKioskUser relies on this to write for the
                // kiosk user.
                using (localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                {
                    subKey = localKey.OpenSubKey("Software\\XLCloud", true);

                    if (subKey == null)
                    {
                        subKey = localKey.CreateSubKey("Software\\XLCloud");
                    }

                    if (subKey != null)
                    {
                        subKey.SetValue("TestMode", test);

                        log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::SetTestMode(): TestMode: " + test);

                        subKey.Close();
                    }
                    localKey.Close();
                }
            }
            catch (Exception ex)
            {
                PostError("OpenEdge SetTestMode Exception " + ex.ToString());
            }
            finally
            {
                // Closing again in finally releases the keys when SetValue or CreateSubKey throws
                // partway.
                if (localKey != null)
                    localKey.Close();
                if (subKey != null)
                    subKey.Close();
            }
        }

        /// <summary>
        /// SetTestMode runs only when both getting the kiosk user token and impersonating succeed;
        /// otherwise nothing is written and no error is posted.
        /// </summary>
        public void SetTestModeAsKioskUser()
        {
            log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::SetTestModeAsKioskUser() Impersonate Kiosk User");

            ProcessCreation.Impersonate imp = new ProcessCreation.Impersonate(log_);
            if (imp.GetKioskUserToken())
            {
                if (imp.ImpersonateUser())
                {
                    SetTestMode();

                    log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::SetTestModeAsKioskUser() Revert To Self");

                    imp.RevertToSelf();
                }
            }
        }

        /// <summary>
        /// Reads the port from the current user's registry; if the key is missing the port keeps
        /// its value, and if the value is absent or not a string, port_ becomes null.
        /// </summary>
        public void GetRcmPort()
        {
            log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::GetRcmPort()");
            RegistryKey localKey = null;
            RegistryKey subKey = null;
            try
            {
                using (localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                {
                    subKey = localKey.OpenSubKey("Software\\OpenEdge\\RCM", false);

                    if (subKey != null)
                    {
                        port_ = subKey.GetValue("CurrentUserPort") as string;
                        log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::GetRcmPort(): CurrentUserPort: " + port_);

                        subKey.Close();
                    }
                    localKey.Close();
                }
            }
            catch (Exception ex)
            {
                PostError("OpenEdge GetRcmPort Exception " + ex.ToString());
            }
            finally
            {
                if (localKey != null)
                    localKey.Close();
                if (subKey != null)
                    subKey.Close();
            }
        }

        // Get port defined in xpresslink config XML
        // throws FileNotFoundException
        public void GetRcmPortXml()
        {
            // A missing node leaves apiNode null and the InnerText access throws; that exception
            // is not caught here and reaches the caller, as the file-not-found case does.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(@"C:\programdata\xpresslink2\sharedusersettings.xml");

                XmlNode apiNode = doc.SelectSingleNode("//SharedUserSettings/Software/OpenEdge/RCM/CurrentUserPort");
                port_ = apiNode.InnerText;

                log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::GetRcmPortXml(): CurrentUserPort: " + apiNode.InnerText);

            }
            catch(FileNotFoundException file_ex)
            {
                throw file_ex;
            }
        }

        public async Task<bool> HttpRequest(string http_request, CancellationToken token)
        {
            try
            {
                // These are process-wide settings, forcing TLS 1.2 for every later connection in
                // the process, not just this request.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (HttpClient httpclient = new HttpClient())
                {
                    HttpResponseMessage response = await httpclient.GetAsync(http_request, token);
                    Task<string> response_task = response.Content.ReadAsStringAsync();
                    log_.AppendString(VerboseLevel.verboseLog, MaskToken(response.RequestMessage.RequestUri.AbsoluteUri));
                    log_.AppendString(VerboseLevel.verboseLog, response.StatusCode.ToString());
                    log_.AppendString(VerboseLevel.verboseLog, response_task.Result);

                    // append response to post-additional-params
                    config_.postAdditionalParams += "&edge_response=" + UrlEncoder.EncodeUrlString(response_task.Result);

                    // Success needs a 2xx status and a body free of all three phrases; this is
                    // plain substring matching, so a 200 reply whose body contains "Declined by
                    // Host" counts as failure.
                    if(response.IsSuccessStatusCode &&
                    !response_task.Result.Contains("Transaction Cancelled") &&
                    !response_task.Result.Contains("Authentication Error") &&
                    !response_task.Result.Contains("Declined by Host"))
                    {
                        log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::HttpRequest Transaction Approved!");

                        var ep_success = new KioskEPSuccess();
                        ep_success.StartPost(config_, log_);
                        // An approved reply still yields false when PostSuccess fails; the details
                        // are then logged at alwaysLog level.
                        if (ep_success.PostSuccess())
                        {
                            log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::HttpRequest Result POST Successfully!");
                            return true;
                        }
                        else
                        {
                            log_.AppendString(VerboseLevel.alwaysLog, "OpenEdge::HttpRequest Result POST Failure!");
                            log_.AppendString(VerboseLevel.alwaysLog, MaskToken(response.RequestMessage.RequestUri.AbsoluteUri));
                            log_.AppendString(VerboseLevel.alwaysLog, response.StatusCode.ToString());
                            log_.AppendString(VerboseLevel.alwaysLog, response_task.Result);
                            return false;
                        }
                    }
                    else
                    {
                        log_.AppendString(VerboseLevel.alwaysLog, "OpenEdge::HttpRequest Transaction Failure!");

                        var ep_failure = new KioskEPFailure();
                        ep_failure.StartPost(config_, log_);
                        return false;
                    }
                }
            }
            catch(HttpRequestException req_ex)
            {
                // Request errors and any other exception, cancellation through the token included,
                // end in PostError and false.
                PostError("HttpRequestException OpenEdge::HttpRequest(): " + req_ex.ToString());
                return false;
            }
            catch (System.Exception ex)
            {
                PostError("Exception OpenEdge::HttpRequest(): " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Signals the token for any request in progress, then asks the service to cancel the
        /// session named by session_id_ through the update endpoint; it returns true once any
        /// response arrives, whatever its status.
        /// </summary>
        public async Task<bool> Cancel()
        {
            log_.AppendString(VerboseLevel.alwaysLog, "OpenEdge::Cancel()");

            cancel_token_.Cancel();

            using (HttpClient httpclient = new HttpClient())
            {
                var http_request = this.host_ + this.port_ + this.uri_update_ + "/CancelTransaction%20/SessionId:" + this.session_id_;
                HttpResponseMessage response = await httpclient.GetAsync(http_request);
                Task<string> response_task = response.Content.ReadAsStringAsync();

                log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::EdgeExpress Perform Request");
                log_.AppendString(VerboseLevel.verboseLog, http_request);
                log_.AppendString(VerboseLevel.verboseLog, response.StatusCode.ToString());
                log_.AppendString(VerboseLevel.verboseLog, response_task.Result);

                return true;
            }
        }

        /// <summary>
        /// Shared failure path: logs the message, appends it URL-encoded as edge_response and
        /// starts a failure post; it does not stop the caller, which must return on its own.
        /// </summary>
        public void PostError(string message)
        {
            log_.AppendString(VerboseLevel.alwaysLog, message);

            // append error message to post-additional-params
            config_.postAdditionalParams += "&edge_response=" + UrlEncoder.EncodeUrlString(message);

            var ep_failure = new KioskEPFailure();
            ep_failure.StartPost(config_, log_);
        }

        /// <summary>
        /// Replaces both the raw token and its URL-encoded form with "***"; empty text or an empty
        /// token returns the input unchanged, since Replace with an empty search string would
        /// throw.
        /// </summary>
        private string MaskToken(string text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(grab_.token))
                return text;
            return text.Replace(grab_.token, "***").Replace(UrlEncoder.EncodeUrlString(grab_.token), "***");
        }

        /// <summary>
        /// Fixed session id, sent as OTK and used by Cancel to name the session to cancel.
        /// </summary>
        private string session_id_ = "1";

        private string http_request_ = "UNKNOWN";
    }
}
