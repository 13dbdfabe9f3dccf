/*
 * Runs one card sale on an EMV device object: it checks the amount, sets up the shared Config for
 * the result posts, converts the amount to whole cents, loads the device's sale fields and runs
 * the sale on a worker task while the caller blocks. Cancel voids the transaction by its reference
 * and posts failure; PostError is the common failure path.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace KioskCardService.OpenEdge
{
    class PaymentConnect
    {
        private KioskEPGrab grab_;
        private Config config_;
        private Log log_;
        private GardaTroService.GardaTroService emv_;

        public PaymentConnect(GardaTroService.GardaTroService emv, KioskEPGrab grab, Config config, Log log)
        {
            emv_ = emv;
            grab_ = grab;
            config_ = config;
            log_ = log;


        }

        public bool DoTransaction()
        {
            log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::PaymentConnect Grab Start Post");

            if (grab_.success)
            {
                try {
                    // check mandatory inputs, otherwise cancel
                    if (grab_.amount.Length == 0)
                    {
                        // An empty amount stops the sale with a failure post; a null amount throws
                        // and is handled by the catch.
                        PostError("OpenEdge::PaymentConnect Amount Not Setup!");
                        return false;
                    }

                    // send post result to redirect popup page
                    config_.postAdditionalParams = "&tracker_id=" + grab_.refId;
                    config_.postURIEPSuccess = UrlEncoder.DecodeUrlString(grab_.successRedirect);
                    config_.postURIEPFailure = UrlEncoder.DecodeUrlString(grab_.failRedirect);

                    var post_task = new KioskEPResult();
                    post_task.StartPost(config_, log_);

                    log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::PaymentConnect Ready!");

                    // format amount here, opendEdge is non decimal eg "10.21" needs to be "1021"
                    string strAmount = string.Format("{0}", Convert.ToInt32(float.Parse(grab_.amount) * 100));
                    string strRefId  = string.Format("{0}", grab_.refId);

                    // Clearing first keeps values from an earlier sale out of this one; refId
                    // serves as both invoice and merchant reference.
                    emv_.clearSale();
                    emv_.invoiceNumber = strRefId;
                    emv_.tranAmount = strAmount;
                    emv_.merchantRefNumber = strRefId;

                    log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::PaymentConnect Conduct Request");

                    // The sale runs on a pool task but t.Result blocks at once, so the call is
                    // synchronous in effect; only a return of 1 from sale counts as success.
                    var t = Task.Factory.StartNew(() => {
                        return emv_.sale(strRefId, true) == 1 ? true : false;
                    });

                    return (t.Result);
                }
                catch (System.Exception ex)
                {
                    PostError("Exception OpenEdge::PaymentConnect(): " + ex.ToString());
                }
            }
            return false;
        }

        public void Cancel()
        {
            log_.AppendString(VerboseLevel.alwaysLog, "OpenEdge::Cancel()");

            // refId must parse as a 64-bit integer, otherwise Int64.Parse throws out of Cancel
            // before the failure post.
            emv_.voidTranByTransactionRef(Int64.Parse(grab_.refId));

            var task = new KioskEPFailure();
            task.StartPost(config_, log_);
        }


        public void PostError(string message)
        {
            log_.AppendString(VerboseLevel.alwaysLog, message);

            // append error message to post-additioanl-params
            config_.postAdditionalParams += "&edge_response=" + UrlEncoder.EncodeUrlString(message);

            var task = new KioskEPFailure();
            task.StartPost(config_, log_);
        }
    }
}
