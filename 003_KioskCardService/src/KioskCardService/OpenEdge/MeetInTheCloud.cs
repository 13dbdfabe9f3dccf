/*
 * Runs one card-present sale through a cloud payment API: it posts a JSON body, authorized with a
 * token from AuthTokenV2, and reports the outcome through success or failure posts. DoTransaction
 * prepares the shared Config with the tracker id and redirect targets, starts a result post,
 * checks the account fields, then blocks on HttpRequest. The request and response bodies are
 * appended to Config.postAdditionalParams so later posts carry them. Cancel only signals the token
 * a running request waits on. The nested classes give the JSON body its shape through their
 * property names.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace KioskCardService.OpenEdge
{
    class MeetInTheCloud
    {
        private KioskEPGrab grab_;
        private Config config_;
        private Log log_;

        private CancellationTokenSource cancel_token_;
        /// <summary>
        /// This URL is the default; DoTransaction replaces it when paperless lacks "-1", and the
        /// change stays for the rest of this instance.
        /// </summary>
        private string url_ = "https://api.paygateway.com/transactions/cardpresent/sales";

        public MeetInTheCloud(KioskEPGrab grab, Config config, Log log)
        {
            grab_ = grab;
            config_ = config;
            log_ = log;

            cancel_token_ = new CancellationTokenSource();
        }

        public bool DoTransaction()
        {
            log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::MeetInTheCloud Grab Start Post");
            if (grab_.success)
            {
                try
                {
                    if (!grab_.paperless.Contains("-1"))
                    {
                        url_ = "https://api.pit.paygateway.com/transactions/cardpresent/sales";
                    }

                    log_.AppendString(VerboseLevel.verboseLog, "Tracker ID:" + grab_.refId);

                    // Assignment resets the additional parameters for this transaction;
                    // HttpRequest and PostError append to them afterwards.
                    config_.postAdditionalParams = "&tracker_id=" + grab_.refId;
                    config_.postURIEPSuccess = UrlEncoder.DecodeUrlString(grab_.successRedirect);
                    config_.postURIEPFailure = UrlEncoder.DecodeUrlString(grab_.failRedirect);

                    var ep_result = new KioskEPResult();
                    // The result post starts before the account check, so it runs even when that
                    // check then fails.
                    ep_result.StartPost(config_, log_);

                    log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::MeetInTheCloud Ready!");

                    // check account set, otherwise cancel
                    if (grab_.account.Length == 0 ||
                        grab_.token.Length == 0 ||
                        grab_.merchant.Length == 0)
                    {
                        // All three fields must be non-empty; a null one throws and reaches the
                        // catch instead.
                        PostError("OpenEdge::MeetInTheCloud Account Not Setup!");
                        return false;
                    }

                    var task = HttpRequest(cancel_token_.Token);
                    // Blocks until HttpRequest completes; since HttpRequest catches its own
                    // errors, this normally just returns its bool.
                    task.Wait();
                    return task.Result;
                }
                catch (System.Exception ex)
                {
                    PostError("Exception OpenEdge::MeetInTheCloud(): " + ex.ToString());
                }
            }
            return false;

        }

        public async Task<bool> HttpRequest(CancellationToken token)
        {
            try
            {
                using (HttpClient http_client = new HttpClient())
                {
                    log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::MeetInTheCloud Perform Request");

                    log_.AppendString(VerboseLevel.verboseLog, "URL : " + url_);

                    var uri = new Uri(url_);
                    var auth_token = new AuthTokenV2(log_);
                    // The merchant value serves as the HMAC secret and the account as the
                    // credential, with region fixed to "US"; if token building fails the header
                    // value is "" and the request still goes out.
                    string encodedAuthToken = auth_token.generateEncodedAuthTokenV2(grab_.account, "US", grab_.merchant);

                    // Only whether a token was produced is logged, never the token itself.
                    log_.AppendString(VerboseLevel.verboseLog, "Auth Token : " + (string.IsNullOrEmpty(encodedAuthToken) ? "<empty>" : "<generated>"));

                    // Property names of these nested objects become the JSON field names, so
                    // renaming a property changes the wire format; refId fills both reference_id
                    // and invoice_number.
                    Request request = new Request()
                    {
                        reference_id = grab_.refId,
                        payment = new Payment()
                        {
                            amount = grab_.amount,
                            currency_code = "840",      // united states dollars
                            invoice_number = grab_.refId
                        },
                        transaction = new Transaction()
                        {
                            country_code = "840",       // united states
                            keyed_entry_mode = "allowed",
                            language = "en-US"
                        },
                        receipt = new Receipt()
                        {
                            clerk_id = "^K"
                        }
                    };

                    string http_request_string = JsonConvert.SerializeObject(request);

                    log_.AppendString(VerboseLevel.verboseLog, "HTTP Request : " + http_request_string);

                    var http_request = new HttpRequestMessage(HttpMethod.Post, uri);
                    http_request.Content = new StringContent(http_request_string,
                                                Encoding.UTF8, "application/json");
                    // Clearing CharSet leaves the Content-Type as bare application/json with no
                    // charset parameter, while the body stays UTF-8 encoded.
                    http_request.Content.Headers.ContentType.CharSet = null;

                    // Set on the client's default headers, but the client is created per call, so
                    // this affects only this request.
                    http_client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    http_request.Headers.Add("Authorization", encodedAuthToken);
                    http_request.Headers.Add("X-GP-Partner-App-Name", "Norrimex Kiosk");
                    http_request.Headers.Add("X-GP-Request-App-Version", KioskConstants.SERVICE_VERSION.ToString());
                    // The grab token travels as the API key header, separate from the signed
                    // Authorization value.
                    http_request.Headers.Add("X-GP-Api-Key", grab_.token);
                    http_request.Headers.Add("X-GP-Version", "2021-04-08");
                    // Chooses the card device by the configured cloud id; an empty id still sends
                    // the prefix alone.
                    http_request.Headers.Add("X-GP-Target-Device", "cedevice::" + config_.openEdgeCloudId);

                    log_.AppendString(VerboseLevel.verboseLog, "Cloud ID : " + config_.openEdgeCloudId);
                    log_.AppendString(VerboseLevel.verboseLog, "SendAsync");

                    HttpResponseMessage response = await http_client.SendAsync(http_request, token);

                    log_.AppendString(VerboseLevel.verboseLog, "ReadAsync");

                    Task<string> response_task = response.Content.ReadAsStringAsync();

                    // No masking is needed here because the token goes in a header, not in the
                    // URL.
                    log_.AppendString(VerboseLevel.verboseLog, response.RequestMessage.RequestUri.AbsoluteUri);
                    log_.AppendString(VerboseLevel.verboseLog, response.StatusCode.ToString());
                    log_.AppendString(VerboseLevel.verboseLog, response_task.Result);

                    // append request and response to post-additional-params
                    config_.postAdditionalParams += "&cloud_request=" + UrlEncoder.EncodeUrlString(http_request_string);
                    config_.postAdditionalParams += "&cloud_response=" + UrlEncoder.EncodeUrlString(response_task.Result);

                    // Same rule as EdgeExpress: a 2xx status and none of the three phrases in the
                    // body; anything else posts failure and returns false.
                    if(response.IsSuccessStatusCode &&
                    !response_task.Result.Contains("Transaction Cancelled") &&
                    !response_task.Result.Contains("Authentication Error") &&
                    !response_task.Result.Contains("Declined by Host"))
                    {
                        log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::HttpRequest Transaction Approved!");

                        var ep_success = new KioskEPSuccess();
                        ep_success.StartPost(config_, log_);
                        // Approval alone is not enough: true is returned only when PostSuccess
                        // also succeeds.
                        if (ep_success.PostSuccess())
                        {
                            log_.AppendString(VerboseLevel.verboseLog, "OpenEdge::HttpRequest Result POST Successfully!");
                            return true;
                        }
                        else
                        {
                            log_.AppendString(VerboseLevel.alwaysLog, "OpenEdge::HttpRequest Result POST Failure!");
                            log_.AppendString(VerboseLevel.alwaysLog, response.RequestMessage.RequestUri.AbsoluteUri);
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
                // Any exception, cancellation through Cancel's token included, goes through
                // PostError and returns false.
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
        /// Only signals the token; no cancel message is sent to the service and nothing is posted
        /// here.
        /// </summary>
        public void Cancel()
        {
            log_.AppendString(VerboseLevel.alwaysLog, "OpenEdge::Cancel()");
            cancel_token_.Cancel();
        }

        /// <summary>
        /// Logs the message, appends it as edge_response and starts a failure post; callers still
        /// return false themselves.
        /// </summary>
        public void PostError(string message)
        {
            log_.AppendString(VerboseLevel.alwaysLog, message);

            // append error message to post-additioanl-params
            config_.postAdditionalParams += "&edge_response=" + UrlEncoder.EncodeUrlString(message);

            var ep_failure = new KioskEPFailure();
            ep_failure.StartPost(config_, log_);
        }

        // define structs required for service request
        class Request
        {
            public string reference_id { get; set; }
            public Payment payment { get; set; }
            public Receipt receipt { get; set; }
            public Transaction transaction { get; set; }
        }
        class Payment
        {
            public string amount { get; set; }
            public string currency_code { get; set; }
            public string invoice_number { get; set; }
        }
        class Receipt
        {
            public string clerk_id { get; set; }
        }
        class Transaction
        {
            public string country_code { get; set; }
            public string keyed_entry_mode { get; set; }
            public string language { get; set; }
        }
        class ProcessingIndicators
        {
            public bool allow_duplicate { get; set; }
            public bool partial_approval { get; set; }
        }
    }
}
