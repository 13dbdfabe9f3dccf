using System;
using System.Net;
using System.Text;

/// <summary>
/// Tell the server about whether or not an update succeeded.
/// </summary>
namespace KioskCardService
{
    /// <summary>
    /// Sends one update result to the server. Replies are never processed, so only the Post path is
    /// meaningful for this message.
    /// </summary>
    public class KioskUpdateStatus : KioskMessage
    {
        private int m_fromVersion;
        private int m_toVersion;
        private bool m_success;
        private string m_name = "";

        /// <summary>
        /// c'tor
        /// </summary>
        /// <param name="name">name of update item (e.g. CardService)</param>
        /// <param name="fromVersion">old version before update</param>
        /// <param name="toVersion">new version    after successful update</param>
        /// <param name="success">true if update successful</param>
        public KioskUpdateStatus(string name, int fromVersion, int toVersion, bool success)
        {
            m_name = name;
            m_fromVersion = fromVersion;
            m_toVersion = toVersion;
            m_success = success;
        }

        /// <summary>
        /// Builds a form-encoded body. Each value is URL-encoded so that a name containing '&amp;'
        /// or '=' cannot split into extra fields. bool.ToString gives "True" or "False", so a
        /// success sends "&amp;success=True".
        /// </summary>
        private string BuildParameters(Config config)
        {
            StringBuilder   parameters = new StringBuilder();

            parameters.Append("kiosk_scanner_id="   + WebUtility.UrlEncode(config.kioskId));
            parameters.Append("&item_name="         + WebUtility.UrlEncode(m_name));
            parameters.Append("&from_version="      + WebUtility.UrlEncode(m_fromVersion.ToString()));
            parameters.Append("&to_version="        + WebUtility.UrlEncode(m_toVersion.ToString()));
            parameters.Append("&success="           + WebUtility.UrlEncode(m_success.ToString()));

            return parameters.ToString();
        }

        /// <summary>
        /// POST the update status result.
        /// </summary>
        protected override void Post(Config config, Log log)
        {
            // An empty URI is rejected before the simulator check, so a missing setting fails even
            // in simulator mode.
            if (config.postURIUpdateStatus.Length == 0)
            {
                throw new ArgumentNullException("postURIUpdateStatus");
            }

            // In simulator mode nothing is sent and no result is logged.
            if (config.simulatorModeKiosk)
            {
                log.AppendString(VerboseLevel.verboseLog, "Simulator would have posted update status, but skipped!");
            }
            else
            {
                string      parameters;

                parameters = BuildParameters(config);

                log.AppendString(VerboseLevel.verboseLog, "Posting update status...");
                PerformPost(config.postURIUpdateStatus, parameters, log);
                log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
            }
        }

        /// <summary>
        /// This message type has no processing step, and calling Process always throws.
        /// </summary>
        protected override void Process(Log log)
        {
            throw new NotImplementedException(); // This class does not "process"
        }
    }
}
