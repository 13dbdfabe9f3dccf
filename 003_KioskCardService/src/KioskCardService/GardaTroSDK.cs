/*
 * Runs one card sale through the GardaTroService library for a grab received by the service, then
 * posts the outcome. The constructor stores the grab, the shared Config and the service log, and
 * creates the library's own log and the DataIn/DataOut pair. Launch copies the grab into DataIn,
 * seeds DataOut, posts a start result, lets CreditSale initialise and take an EMV payment, then
 * serialises DataOut and posts it as a success or a failure. The URLs and query parameters for
 * each sale travel through setters on the shared Config, written before each post that receives
 * it. Any exception in Launch ends in PostError, and Cancel forwards to the sale in progress.
 */
using System;
using System.IO;
using System.Text;


using GardaTroService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KioskCardService
{
    class GardaTroSDK
    {
        /// <summary>
        /// Launch reads the sale's fields and redirect URLs from it, and does nothing unless its
        /// success flag is true.
        /// </summary>
        private KioskEPGrab grab_;
        private Config config_;
        private Log kcs_log_;

        /// <summary>
        /// The library's own log, separate from kcs_log_; its text is attached to the result before
        /// Remove or New is called on it.
        /// </summary>
        private GardaTroService.Log eps_log_;
        private GardaTroService.DataIn data_in_;
        private GardaTroService.DataOut data_out_;
        /// <summary>
        /// Stays null until Launch reaches the transaction; Cancel checks it.
        /// </summary>
        private GardaTroService.CreditSale credit_sale_;

        public GardaTroSDK(KioskEPGrab grab, Config config, Log log)
        {
            grab_ = grab;
            config_ = config;
            kcs_log_ = log;

            kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroSDK::Launch(): Initialized");

            eps_log_ = new GardaTroService.Log();
            eps_log_.Write("Initialize Main.");

            eps_log_.Write("Initialize Data In/Out.");
            // Created once per instance, so a second Launch reuses both objects and overwrites
            // only the fields it assigns.
            data_in_ = new GardaTroService.DataIn();
            data_out_ = new GardaTroService.DataOut();
        }
        public void Launch()
        {
            kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroSDK::Launch(): Grab Start Post");
            
            // When the grab did not succeed, Launch returns without making any post.
            if (grab_.success)
            {
                try
                {
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroSDK::Launch(): Set Data In/Out");

                    // Until the result is known, a failure goes to this sale's failure address
                    // with none of an earlier sale's parameters.
                    config_.postURIEPFailure = UrlEncoder.DecodeUrlString(grab_.failRedirect);
                    config_.postAdditionalParams = "";

                    string data_ref_id = grab_.refId;
                    string data_tracker_id = "";
                    // A refId of 1234T56 gives ref 1234 and tracker 56; with several T's, as in
                    // 1T2T3, only the first two pieces are used.
                    if(data_ref_id.IndexOf("T") >= 0)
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
                    // Contains is case-sensitive, so TEST matches but test does not; this flag
                    // also chooses between Remove and New at the end.
                    data_in_.test_mode = grab_.environment.Contains("TEST");
                    // Without a 'T' in refId the tracker id is empty and stays 0.
                    int tracker_id;
                    Int32.TryParse(data_tracker_id, out tracker_id);
                    data_in_.tracker_id = tracker_id;

                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Environment : " + data_in_.environment);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Account     : " + data_in_.account_code);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Token       : " + (String.IsNullOrEmpty(data_in_.token) ? "" : "****"));
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Merchant ID : " + data_in_.merchant_id);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "REF ID      : " + data_in_.ref_id);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "First Name  : " + data_in_.first_name);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Last Name   : " + data_in_.last_name);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Address 1   : " + data_in_.address_1);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Address 2   : " + data_in_.address_2);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "City        : " + data_in_.city);
                    kcs_log_.AppendString(VerboseLevel.verboseLog, "Amount      : " + data_in_.amount);

                    // Launch does not set encounter_id, patient_id or payment_field, so they carry
                    // whatever the DataIn object already holds.
                    data_out_.tracker_id = data_in_.tracker_id;
                    data_out_.encounter_id = data_in_.encounter_id;
                    data_out_.patient_id = data_in_.patient_id;
                    data_out_.payment_field = data_in_.payment_field;
                    data_out_.manual_entry = data_in_.manual_entry;
                    data_out_.save_card_on_file = data_in_.save_card_on_file;

                    data_out_.gardatro_account = data_in_.account_code;
                    data_out_.gardatro_token = data_in_.token;

                    // The sale starts as a timeout; unless CreditSale changes this to
                    // evtTransAppr, the failure branch below runs, including when Initialize
                    // fails.
                    data_out_.event_type = (int)EventType.evtTimeout;

                    /***** Insert File Path Postfix *****/
                    KioskEPResult ep_result = new KioskEPResult();
                    // Posted before the transaction, while config_ holds the failure URL and the
                    // empty parameters set above.
                    ep_result.StartPost(config_, kcs_log_);
                    /************************************/

                    kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTro SDK Ready!");
                    eps_log_.Write("Do Transaction.");

                    credit_sale_ = new CreditSale(eps_log_, data_in_, data_out_);

                    if (credit_sale_.Initialize())
                    {
                        // manual_entry was set to false above, so this path takes EmvPayment.
                        if (data_in_.manual_entry)
                        {
                            credit_sale_.ManualPayment();
                        }
                        else
                        {
                            credit_sale_.EmvPayment();
                        }
                    }

                    eps_log_.Write("Retrieve Log.");

                    // Log
                    data_out_.service_log = Convert.ToBase64String(Encoding.UTF8.GetBytes(eps_log_.Read()));

                    eps_log_.Write("Serialize Data Out.");
                    // json_txt keeps the real token and is what goes into ep_result below; only
                    // logged_txt is masked.
                    string json_txt = JsonConvert.SerializeObject(data_out_);
                    // The logs get the result with the token masked.
                    JObject logged_result = JObject.FromObject(data_out_);
                    logged_result["gardatro_token"] = String.IsNullOrEmpty(data_out_.gardatro_token) ? "" : "****";
                    string logged_txt = logged_result.ToString(Formatting.None);
                    eps_log_.Write(logged_txt);

                    kcs_log_.AppendString(VerboseLevel.verboseLog, "POST Result Data:");
                    kcs_log_.AppendString(VerboseLevel.verboseLog, logged_txt);

                    // The success and failure URLs come per sale from the grab's redirects. Plain
                    // assignment to postAdditionalParams drops what the start post carried.
                    config_.postURIEPSuccess = UrlEncoder.DecodeUrlString(grab_.successRedirect);
                    config_.postURIEPFailure = UrlEncoder.DecodeUrlString(grab_.failRedirect);
                    // With tracker 56 this yields &tracker_id=56&ep_result= followed by the
                    // URL-encoded JSON.
                    config_.postAdditionalParams = "&tracker_id="+ data_out_.tracker_id;
                    config_.postAdditionalParams += ("&ep_result=" + UrlEncoder.EncodeUrlString(json_txt));

                    eps_log_.Write("POST Success/Failure.");
                    if (data_out_.event_type == (int)EventType.evtTransAppr)
                    {
                        kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroSDK::Launch(): Transaction Approved!");
                        KioskEPSuccess ep_success = new KioskEPSuccess();
                        ep_success.StartPost(config_, kcs_log_);

                        if (ep_success.PostSuccess())
                        {
                            kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroSDK::Launch(): Result POST Successfully!");
                        }
                        else
                        {
                            kcs_log_.AppendString(VerboseLevel.alwaysLog, "GardaTroSDK::Launch(): Result POST Failure!");
                        }
                    }
                    else
                    {
                        kcs_log_.AppendString(VerboseLevel.alwaysLog, "GardaTroSDK::Launch(): Transaction Failure!");
                        KioskEPFailure ep_failure = new KioskEPFailure();
                        ep_failure.StartPost(config_, kcs_log_);

                        if (ep_failure.PostSuccess())
                        {
                            kcs_log_.AppendString(VerboseLevel.verboseLog, "GardaTroSDK::Launch(): Result POST Successfully!");
                        }
                        else
                        {
                            kcs_log_.AppendString(VerboseLevel.alwaysLog, "GardaTroSDK::Launch(): Result POST Failure!");
                        }
                    }

                    eps_log_.Write("Process Complete.");

                    // test_mode was set from whether the environment contains TEST.
                    if (data_in_.test_mode == false)
                    {
                        eps_log_.Remove();
                    }
                    else
                    {
                        eps_log_.New();
                    }

                }
                catch (System.Exception ex)
                {
                    // Any exception in the try, from the mapping, the library or a post, ends
                    // here. PostError then appends to postAdditionalParams as it stands: empty if
                    // the throw came before the result parameters were set, or holding them if
                    // after.
                    PostError("Exception GardaTroSDK::Launch(): " + ex.ToString());
                }
            }
 
           
        }

        /// <summary>
        /// Appends to postAdditionalParams rather than replacing it, so the failure post carries
        /// this sale's parameters set so far. The result of this post is not checked.
        /// </summary>
        public void PostError(string message)
        {
            kcs_log_.AppendString(VerboseLevel.alwaysLog, message);
            config_.postAdditionalParams += ("&sdk_response=" + UrlEncoder.EncodeUrlString(message));
            KioskEPFailure ep_failure = new KioskEPFailure();
            ep_failure.StartPost(config_, kcs_log_);
        }

        /// <summary>
        /// Before Launch has created a sale, this only logs.
        /// </summary>
        public void Cancel()
        {
            kcs_log_.AppendString(VerboseLevel.alwaysLog, "GardaTroSDK::Cancel()");
            if (credit_sale_ != null)
            {
                credit_sale_.Cancel();
            }
        }

    }

}
