/*
 * A KioskMessage subclass that posts a fixed test query to a fixed URI, logs before and after with
 * the response text, and does nothing in Process.
 */
namespace KioskCardService
{
    class KioskTestMessage : KioskMessage
    {
        public KioskTestMessage()
        {
        }

        protected override void Post(Config config, Log log)
        {
            log.AppendString(VerboseLevel.verboseLog, "Posting test message...");
            PerformPost("https://www.portaltest.example/portal/test.php?", "derp=derpy", log);
            log.AppendString(VerboseLevel.verboseLog, "...done: " + m_htmlResult);
        }

        protected override void Process(Log log)
        {
        }
    }
}
