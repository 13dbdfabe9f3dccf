/*
 * Carries a scan event kind and an optional text message to event handlers; the one-argument
 * constructor leaves the message null, so handlers must allow for that.
 */
using System;

namespace AcuantCardScan
{
    public class CardScanEventArgs : EventArgs
    {
        private CardScanEventType m_eventType;
        private string m_msg;

        public CardScanEventArgs(CardScanEventType type)
        {
            m_eventType = type;
        }

        public CardScanEventArgs(CardScanEventType type, string message)
        {
            m_eventType = type;
            m_msg = message;
        }

        public CardScanEventType eventType { get { return m_eventType; } }

        public string message { get { return m_msg; } }
    }
}
