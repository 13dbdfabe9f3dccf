/*
 * Runs one card sale for the kiosk from the parameters in a KioskEPGrab, and posts the outcome
 * back through the Kiosk post classes. Launch fills a DataIn from the grab and mirrors its
 * identifiers into a DataOut. It then calls Authenticate to get a session key and posts a start
 * notice carrying that key. Next it runs the EMV call, reads the XML answer into DataOut,
 * serializes DataOut to JSON and posts it as either a success or a failure. Config's post fields
 * are shared state that each step rewrites before the next post, and PostError reuses whatever
 * they hold at the moment of failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using GardaTroService;

namespace KioskCardService
{
    /// <summary>
    /// One instance handles one sale, because Launch overwrites config_, data_in_ and data_out_ in
    /// place and the constructor creates the GardaTroService log that Launch finally removes or
    /// renews.
    /// </summary>
    class GardaTroAjax
    {
        /// <summary>
        /// Endpoint that Authenticate posts the JSON account_code and token body to.
        /// </summary>
        private const string AUTHENTICATE_REQUEST_URL = "https://gardatro5.com/APIcardProcREST/v1.0.0/Authenticate";

        /// <summary>
        /// Sale parameters read by Launch; nothing happens unless its success flag is true.
        /// </summary>
        private KioskEPGrab grab_;
        /// <summary>
        /// Shared post settings; Launch and PostError rewrite the redirect URIs and
        /// postAdditionalParams before each post.
        /// </summary>
        private Config config_;
        private Log kcs_log_;
        /// <summary>
        /// Service-side log; its whole text is read back into DataOut.service_log, so everything
        /// written before that read travels with the result.
        /// </summary>
        private GardaTroService.Log eps_log_;
        private GardaTroService.DataIn data_in_;
        private GardaTroService.DataOut data_out_;

	/// <summary>
	/// Each instance starts its own GardaTroService log, which is later removed or renewed depending
	/// on test mode.
	/// </summary>
	public GardaTroAjax(KioskEPGrab grab, Config config, Log log)
	{
            grab_ = grab;
            config_ = config;
            kcs_log_ = log;
            kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Launch(): Initialized");
            // The service log exists from construction, so Authenticate's failure messages land in
            // it too.
            eps_log_ = new GardaTroService.Log();
            eps_log_.Write("Initialize Main.");
            eps_log_.Write("Initialize Data In/Out.");
            data_in_ = new DataIn();
            data_out_ = new DataOut();
        }

        /// <summary>
        /// Does nothing, not even a failure post, when grab_.success is not true; otherwise every
        /// outcome inside the try ends in a result post or in PostError.
        /// </summary>
        public void Launch()
        {
            kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Launch(): Grab Start Post");
            if (grab_.success == true)
            {
                try
                {
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Launch(): Set Data In/Out");
                    // Until the result is known, a failure goes to this sale's failure address
                    // with none of an earlier sale's parameters.
                    config_.postURIEPFailure = UrlEncoder.DecodeUrlString(grab_.failRedirect);
                    config_.postAdditionalParams = "";
                    string data_ref_id = grab_.refId;
                    string data_tracker_id = "";
                    // A reference id like "1234T56" splits into ref id "1234" and tracker id "56";
                    // with "1T2T3" only "1" and "2" are used.
                    if (data_ref_id.Contains("T"))
                    {
                        string[] ref_id_split = data_ref_id.Split('T');
                        data_ref_id = ref_id_split[0];
                        data_tracker_id = ref_id_split[1];
                    }
                    data_in_.environment = grab_.environment;
                    data_in_.account_code = grab_.account;
                    data_in_.token = grab_.token;
                    data_in_.merchant_id = grab_.merchant;
                    data_in_.ref_id = data_ref_id;
                    data_in_.first_name = grab_.firstName;
                    data_in_.last_name = grab_.lastName;
                    data_in_.address_1 = grab_.addr1;
                    data_in_.address_2 = grab_.addr2;
                    data_in_.city = grab_.city;
                    data_in_.amount = grab_.amount;
                    data_in_.manual_entry = false;
                    data_in_.save_card_on_file = false;
                    // string.Contains is case-sensitive here, so "TEST" or "PRETEST" turns test
                    // mode on but "test" does not; the flag decides whether the service log is
                    // kept at the end.
                    data_in_.test_mode = grab_.environment.Contains("TEST");
                    // Without a 'T' in the reference id the tracker id stays 0.
                    int tracker_id;
                    Int32.TryParse(data_tracker_id, out tracker_id);
                    data_in_.tracker_id = tracker_id;

                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Environment : " + data_in_.environment);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Account     : " + data_in_.account_code);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Token       : " + (string.IsNullOrEmpty(data_in_.token) ? "" : "********"));
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Merchant ID : " + data_in_.merchant_id);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "REF ID      : " + data_in_.ref_id);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "First Name  : " + data_in_.first_name);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Last Name   : " + data_in_.last_name);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Address 1   : " + data_in_.address_1);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Address 2   : " + data_in_.address_2);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "City        : " + data_in_.city);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Amount      : " + data_in_.amount);

                    // The result echoes the request's identifiers and account so the receiver of
                    // ep_result can match it to the sale.
                    data_out_.tracker_id = data_in_.tracker_id;
                    data_out_.encounter_id = data_in_.encounter_id;
                    data_out_.patient_id = data_in_.patient_id;
                    data_out_.payment_field = data_in_.payment_field;
                    data_out_.manual_entry = data_in_.manual_entry;
                    data_out_.save_card_on_file = data_in_.save_card_on_file;
                    data_out_.gardatro_account = data_in_.account_code;
                    data_out_.gardatro_token = data_in_.token;
                    data_out_.event_type = -1;

                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Authenticate New Session Key...");
                    string session_key = "";
                    // A failure here posts with postAdditionalParams still empty, so the failure
                    // post carries only the sdk_response message.
                    if (!Authenticate(ref session_key))
                    {
                        PostError("GardaTroAjax::Launch(): Authentication Failure");
                        return;
                    }
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Authenticated New Session Key [" + (string.IsNullOrEmpty(session_key) ? "" : "********") + "].");
                    // Appended before the start post below so that post carries the session key.
                    config_.postAdditionalParams += "&session_key=" + session_key;

                    //Post Start Transaction
                    KioskEPResult kep_result = new KioskEPResult();
                    kep_result.StartPost(config_, kcs_log_);

                    kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTro Ajax Ready!");

                    eps_log_.Write("Do Transaction.");
                    GardaTroVerifoneEx epve = new GardaTroVerifoneEx(kcs_log_, data_in_);
                    // The session key goes to the EMV call and its answer is an XML string;
                    // LoadXml throws on malformed text, which ends in the catch below and a
                    // PostError.
                    string sdk_response = epve.EMV(session_key);

                    XmlDocument sdk_xml = new XmlDocument();

                    sdk_xml.LoadXml(sdk_response);
                    // Each WidgetArgs field is optional; a missing node leaves that DataOut field
                    // as it was, while a present but non-numeric TxID, ErrCode or ApprovedAmt
                    // makes Parse throw into the catch.
                    XmlNode nodeTxEventTyp = sdk_xml.SelectSingleNode("//WidgetArgs/TxEventTyp");
                    // Only the exact text "TxApproved" counts as approval; any other value,
                    // including different casing, sets transaction_approved to false.
                    if (nodeTxEventTyp != null) { data_out_.transaction_approved = nodeTxEventTyp.InnerText == "TxApproved"; }
                    // An approval carries the terminal's approval event type, as in the SDK sale.
                    if (data_out_.transaction_approved) { data_out_.event_type = (int)EventType.evtTransAppr; }
                    XmlNode nodeApprovedAmt = sdk_xml.SelectSingleNode("//WidgetArgs/ApprovedAmt");
                    if (nodeApprovedAmt != null) { data_out_.transaction_amount = decimal.Parse(nodeApprovedAmt.InnerText); }
                    XmlNode nodeRespMsg = sdk_xml.SelectSingleNode("//WidgetArgs/RespMsg");
                    if (nodeRespMsg != null) { data_out_.response_message = nodeRespMsg.InnerText; }
                    XmlNode nodeErrMsg = sdk_xml.SelectSingleNode("//WidgetArgs/ErrMsg");
                    if (nodeErrMsg != null) { data_out_.error_message = nodeErrMsg.InnerText; }
                    XmlNode nodeTxnCode = sdk_xml.SelectSingleNode("//WidgetArgs/TxnCode");
                    if (nodeTxnCode != null) { data_out_.transaction_code = nodeTxnCode.InnerText; }
                    XmlNode nodeTxID = sdk_xml.SelectSingleNode("//WidgetArgs/TxID");
                    if (nodeTxID != null) { data_out_.transaction_id = Int32.Parse(nodeTxID.InnerText); }
                    XmlNode nodeErrCode = sdk_xml.SelectSingleNode("//WidgetArgs/ErrCode");
                    if (nodeErrCode != null) { data_out_.error_code = Int32.Parse(nodeErrCode.InnerText); }
                    XmlNode nodeMask = sdk_xml.SelectSingleNode("//WidgetArgs/Mask");
                    if (nodeMask != null) { data_out_.card_number = nodeMask.InnerText; }
                    XmlNode nodeCardType = sdk_xml.SelectSingleNode("//WidgetArgs/cardType");
                    if (nodeCardType != null) { data_out_.card_type = nodeCardType.InnerText; }


                    eps_log_.Write("Retrieve Log.");
                    // Base64 of the UTF-8 log text lets the multi-line log sit in one JSON string
                    // field.
                    data_out_.service_log = Convert.ToBase64String(Encoding.UTF8.GetBytes(eps_log_.Read()));

                    eps_log_.Write("Serialize Data Out.");
                    // ep_result is what gets posted; the masked copy built next is only for the
                    // two logs.
                    string ep_result = JsonConvert.SerializeObject(data_out_);
                    // The logs get the result with the token masked.
                    JObject logged_result = JObject.FromObject(data_out_);
                    logged_result["gardatro_token"] = string.IsNullOrEmpty(data_out_.gardatro_token) ? "" : "********";
                    string logged_txt = logged_result.ToString(Newtonsoft.Json.Formatting.None);
                    eps_log_.Write(logged_txt);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "POST Result Data:");
                    kcs_log_.AppendString(VerboseLevel.verboseLog, logged_txt);
                    // Both redirects are refreshed from the grab right before the final post.
                    config_.postURIEPSuccess = UrlEncoder.DecodeUrlString(grab_.successRedirect);
                    config_.postURIEPFailure = UrlEncoder.DecodeUrlString(grab_.failRedirect);
                    // Plain assignment drops the earlier session_key parameter, so result posts
                    // carry only tracker_id and ep_result, for example
                    // "&tracker_id=56&ep_result=..." with the JSON URL-encoded.
                    config_.postAdditionalParams = "&tracker_id=" + data_out_.tracker_id.ToString();
                    config_.postAdditionalParams += "&ep_result=" + UrlEncoder.EncodeUrlString(ep_result);

                    eps_log_.Write("POST Success/Failure.");
                    // data_out_.event_type starts at -1 and is evtTransAppr for an approved answer;
                    // only that value takes the success post, every other value the failure post.
                    if (data_out_.event_type == (int)EventType.evtTransAppr)
                    {
                        kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Launch(): Transaction Approved!");
                        KioskEPSuccess kep_success = new KioskEPSuccess();
                        kep_success.StartPost(config_, kcs_log_);

                        // The post outcome is only logged; nothing is retried and the sale result
                        // is not changed.
                        if (kep_success.PostSuccess())
                        {
                            kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Launch(): Result POST Successfully!");
                        }
                        else
                        {
                            kcs_log_.AppendString(VerboseLevel.alwaysLog, "GardaTroAjax::Launch(): Result POST Failure!");
                        }
                    }
                    else
                    {
                        kcs_log_.AppendString(VerboseLevel.alwaysLog, "GardaTroAjax::Launch(): Transaction Failure!");
                        KioskEPFailure kep_failure = new KioskEPFailure();
                        kep_failure.StartPost(config_, kcs_log_);

                        if (kep_failure.PostSuccess())
                        {
                            kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Launch(): Result POST Successfully!");
                        }
                        else
                        {
                            kcs_log_.AppendString(VerboseLevel.alwaysLog, "GardaTroAjax::Launch(): Result POST Failure!");
                        }
                    }
                    eps_log_.Write("Process Complete.");
                    // After a live sale the log is removed; in test mode it is renewed, keeping
                    // earlier content out of the next sale's service_log.
                    if (!data_in_.test_mode)
                    {
                        // delete log since release
                        eps_log_.Remove();
                    }
                    else
                    {
                        eps_log_.New();
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the steps above, including XML or number parsing and an
                    // unexpected authentication response shape, becomes a failure post with the
                    // full exception text.
                    PostError("Exception GardaTroAjax::Launch(): " + e.ToString());
                }
            }
        }

        /// <summary>
        /// If called after the result parameters are set, the message is appended after tracker_id
        /// and ep_result rather than replacing them.
        /// </summary>
        public void PostError(string message)
        {
            kcs_log_.AppendString(VerboseLevel.alwaysLog, message);
            // Appends to whatever postAdditionalParams already holds, so a failure before the
            // result parameters are set still carries this sale's session_key parameter.
            config_.postAdditionalParams += "&sdk_response=" + UrlEncoder.EncodeUrlString(message);
            KioskEPFailure kep_failure = new KioskEPFailure();
            kep_failure.StartPost(config_, kcs_log_);
        }

	/// <summary>
	/// Only logs the request; the sale in Launch is not stopped.
	/// </summary>
	public void Cancel()
        {
            kcs_log_.AppendString(VerboseLevel.alwaysLog, "GardaTroAjax::Cancel()");
        }
        /// <summary>
        /// Returns true and fills session_key only when the HTTP call succeeds, FunctionOk is true
        /// and AuthSuccess is true; on every false return session_key keeps the caller's value.
        /// </summary>
        private bool Authenticate(ref string session_key) 
        {

            JObject post_auth = JObject.FromObject(new
            {
                account_code = data_in_.account_code,
                token = data_in_.token
            });

            // ContentLength is set from the UTF-8 byte count, which differs from the string length
            // when account or token contain non-ASCII characters.
            byte[] postBytes = Encoding.UTF8.GetBytes(post_auth.ToString());

            WebRequest auth_request = WebRequest.Create(AUTHENTICATE_REQUEST_URL);

            auth_request.Method = "POST";
            auth_request.ContentType = "application/json";
            auth_request.ContentLength = postBytes.Length;

            string response_string = null;

            try
            {
                // The body is written before GetResponse, which sends the request and throws for
                // network errors and non-success HTTP statuses, so those return false here.
                using (Stream stream = auth_request.GetRequestStream())
                {
                    stream.Write(postBytes, 0, postBytes.Length);
                }
                using (WebResponse web_response = auth_request.GetResponse())
                {
                    using (Stream streamResponse = web_response.GetResponseStream())
                    {
                        using (StreamReader readerResponse = new StreamReader(streamResponse))
                        {
                            response_string = readerResponse.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Authenticate(): Error Web Request to GardaTro Service: " + e.Message);
                eps_log_.Write("Error Web Request to GardaTro Service: " + e.Message);
                return false;
            }

            // ReadToEnd returns an empty string rather than null, so an empty body goes on to the
            // JSON parse below.
            if (response_string == null)
            {
                kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Authenticate(): Error Emtpy Response from GardaTro Service.");
                eps_log_.Write("Error Emtpy Response from GardaTro Service.");
                return false;
            }

            // parse response string

            dynamic response = JsonConvert.DeserializeObject(response_string);
            bool function_ok = response.AuthenticateResult.FunctionOk;
            int err_code = response.AuthenticateResult.ErrCode;
            string err_msg = response.AuthenticateResult.ErrMsg;
            bool auth_complete = response.AuthenticateResult.AuthSuccess;
            string auth_msg = response.AuthenticateResult.RespMsg;

            // FunctionOk is checked first, separating a service-level error (ErrCode and ErrMsg)
            // from a rejected login (RespMsg).
            if (!function_ok)
            {
                kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Authenticate(): GardaTro Service Error: " + err_code + " " + err_msg);
                eps_log_.Write("GardaTro Service Error: " + err_code + " " + err_msg);
                return false;
            }

            if (!auth_complete)
            {
                kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Authenticate(): Authentication Error: " + auth_msg);
                eps_log_.Write("Authentication Error: " + auth_msg);
                return false;
            }

            session_key = response.AuthenticateResult.SessKey;

            kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroAjax::Authenticate(): Authentication Success: [" + (string.IsNullOrEmpty(session_key) ? "" : "********") + "].");
            eps_log_.Write("Authentication Success: [" + (string.IsNullOrEmpty(session_key) ? "" : "********") + "].");
            return true;
        }

        /// <summary>
        /// Holds MockElement objects in memory keyed by id, with lookups named like browser
        /// document calls.
        /// </summary>
        public class MockDocument
        {
            private readonly Dictionary<string, MockElement> elements;

            public MockDocument()
            {
                elements = new Dictionary<string, MockElement>()
                {
                };
            }

            public void AddElement(string id, string html, string val = "")
            {
                // A second add with the same id replaces the earlier element.
                this.elements[id] = new MockElement()
                {
                    Id = id,
                    InnerHTML = html,
                    Value = val
                };
            }

            public MockElement getElementById(string id)
            {
                MockElement e;
                // An unknown id yields null instead of throwing, as with a browser's
                // getElementById.
                if (!this.elements.TryGetValue(id, out e))
                {
                    return null;
                }

                return e;
            }

            public void createElement(string name)
            {
                // Keys the new element by the given name but leaves all its properties, Id
                // included, null; an existing entry under that key is replaced.
                this.elements[name] = new MockElement()
                {
                };
            }
        }

        /// <summary>
        /// Plain settable properties; no member is set by the constructor.
        /// </summary>
        public class MockElement
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string InnerHTML { get; set; }
            public string Value { get; set; }
        }
    }
}
