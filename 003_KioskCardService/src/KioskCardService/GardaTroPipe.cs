/*
 * Runs the server end of a local named pipe and builds and parses the XML messages sent over it. A
 * pipe object is created with a log, and Connect blocks until a client attaches. After that,
 * binary blocks travel as a 4-byte length followed by the payload, text can be written or read as
 * a plain stream, and PeekForReady and Wait poll the pipe once a second without consuming ordinary
 * data. One class turns its public string fields into an outgoing XML document, and another fills
 * its fields from an incoming one. Most methods log errors and return empty or false results
 * instead of throwing.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Text;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Threading.Tasks;

namespace KioskCardService
{
    /// <summary>
    /// Holds one server stream, created in Connect; Disconnect, Connected, the read and write
    /// methods, and the peek loops all dereference it, so Connect has to run first.
    /// </summary>
    class GardaTroPipe
    {
        private const string GARDATRO_SWIPE_PIPE = "NorrimexGardaTroSwipeInterface";  // Pipe name to call into main Norrimex program

        NamedPipeServerStream SwipePipeServer;
        StreamReader SwipePipeReader;
        StreamWriter SwipePipeWriter;

        /// <summary>
        /// Set only after a client has connected, and cleared at the start of Disconnect so it
        /// reads false even if closing fails.
        /// </summary>
        bool bSwipePipeActive = false;
        Log log;
        /// <summary>
        /// Last framed block sent, including its 4-byte length prefix; starts empty.
        /// </summary>
        byte[] DataToSwipe = new byte[0];
        /// <summary>
        /// Last complete payload received, without its prefix; reset to empty at the start of every
        /// block read.
        /// </summary>
        byte[] DataFromSwipe = new byte[0];
        public GardaTroPipe(Log logInit)
        {
            log = logInit;
        }

        public byte[] swipePipeDataIn
        {
            get { return DataFromSwipe; }
        }

        /// <summary>
        /// Returns the whole framed buffer, so its length is always the payload length plus four.
        /// </summary>
        public byte[] swipePipeDataOut
        {
            get { return DataToSwipe; }
        }
        public bool Connect()
        {
            // This routine is called by the KioskSwipe to open the GARDATRO SWIPE PIPE
            // Wait for a connection
            // main kiosk program will see this program open a connection on this pipe and that is what this pipe is called for
            try
            {
                // Built-in Users may read and write the pipe, while the running account and SYSTEM
                // get full control.
                var ps = new PipeSecurity();
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                ps.AddAccessRule(new PipeAccessRule("SYSTEM", PipeAccessRights.FullControl, AccessControlType.Allow));

                // MaxAllowedServerInstances lets more than one server instance use this name at
                // once; both buffers are 1024 bytes.
                SwipePipeServer = new NamedPipeServerStream(GARDATRO_SWIPE_PIPE, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                   PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, ps);

                // Blocks the calling thread until a client opens the pipe; the flag is set only
                // after this returns.
                SwipePipeServer.WaitForConnection();
                bSwipePipeActive = true;
                return true;
            }
            catch (TimeoutException)
            {
                // A timeout returns false without writing to the log, unlike other failures.
                return false;
            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe Connect Error:" + e.Message);
                return false;
            }
        }
        public void Disconnect()
        {
            try
            {
                bSwipePipeActive = false;
                // Flush runs only while a client is still attached, then the stream is closed in
                // either case.
                if (SwipePipeServer.IsConnected)
                {
                    SwipePipeServer.Flush();
                }
                SwipePipeServer.Close();
            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe Disconnect Error:" + e.Message);
            }
        }
        public bool Connected()
        {
            return SwipePipeServer.IsConnected;
        }
        public bool Active()
        {
            return bSwipePipeActive;
        }
        /// <summary>
        /// Sends text with no length prefix, so the receiver must know where it ends by other
        /// means.
        /// </summary>
        public void WriteStreamDataOut(string sDataOut)
        {
            try
            {
                // A new writer wraps the pipe on each call and is not disposed, because disposing
                // it would also close the pipe. Flush is what pushes the buffered text into the
                // pipe.
                SwipePipeWriter = new StreamWriter(SwipePipeServer);
                SwipePipeWriter.Write(sDataOut);
                SwipePipeWriter.Flush();
            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe WriteStreamDataOut Error:" + e.Message);
            }
        }
        public void WriteBlockDataOut(byte[] sDataOut)
        {
            try
            {
                // Example: a 300-byte payload gives a 304-byte buffer whose first four bytes hold
                // 300 in the machine's byte order (2C 01 00 00 on little-endian Windows).
                DataToSwipe = new byte[sDataOut.Length + 4];
                // First 4 bytes are the packet size of the outbuffer so we know how many bytes to read on the other end.
                Buffer.BlockCopy(BitConverter.GetBytes(sDataOut.Length), 0, DataToSwipe, 0, 4);
                Buffer.BlockCopy(sDataOut, 0, DataToSwipe, 4, sDataOut.Length);
                // Written in one call; an exception is logged and the block is dropped, while
                // DataToSwipe keeps the framed buffer.
                SwipePipeServer.Write(DataToSwipe, 0, DataToSwipe.Length);
            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe WriteBlockDataOut Error:" + e.Message);
            }
        }
        public string ReadStreamDataIn()
        {
            try
            {
                // ReadToEnd returns only when the client closes its end, so this suits one-shot
                // text messages; an error gives an empty string.
                SwipePipeReader = new StreamReader(SwipePipeServer);
                return SwipePipeReader.ReadToEnd();
            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe ReadStreamDataIn Error:" + e.Message);
                return "";
            }
        }
        public byte[] ReadBlockDataIn()
        {
            try
            {
                // Nothing read leaves no data, not the previous block.
                DataFromSwipe = new byte[0];
                byte[] bSize = new byte[4];
                int iDataSize = 0;
                // Reads the 4-byte length on a pool thread and blocks until it finishes. If no
                // client is connected, the size stays 0 and an empty array is returned.
                Task.Run(() =>
                {
                    if (SwipePipeServer.IsConnected)
                    {
                        SwipePipeServer.Read(bSize, 0, 4);
                        iDataSize = BitConverter.ToInt32(bSize, 0);
                    }
                }).Wait();
                log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe ReadBlockDataIn Data Size " + iDataSize.ToString());
                // A size of zero or a negative value skips the payload read and returns the empty
                // array.
                if ((iDataSize > 0) && (SwipePipeServer.IsConnected))
                {
                    byte[] aData = new byte[iDataSize];
                    // A block can take more than one read; a pipe that ends early leaves no data.
                    for (int iRead = 0, iCount; iRead < iDataSize; iRead += iCount)
                    {
                        // Example: a prefix of 16 with a first read of 10 bytes leaves the loop
                        // asking for the remaining 6 at offset 10.
                        if ((iCount = SwipePipeServer.Read(aData, iRead, iDataSize - iRead)) <= 0)
                        {
                            throw new EndOfStreamException();
                        }
                    }
                    // Stored only once the whole block has arrived, so the catch below returns an
                    // empty array rather than a partial one.
                    DataFromSwipe = aData;
                }
                    return DataFromSwipe;
            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe ReadBlockDataIn Error:" + e.Message);
                return DataFromSwipe;
            }
        }
        /// <summary>
        /// Waits for a 5-byte status word from the client. It returns true for READY and false for
        /// ERROR, either word in any letter case. It also returns false when some other 5-byte word
        /// is waiting, or when the peek fails.
        /// </summary>
        public bool PeekForReady()
        {
            bool bDataAvailable = true;
            bool bReturnCode = false;

            while (bDataAvailable)
            {
                // A fresh zeroed buffer is used on each pass, so fewer than five bytes decode to a
                // string that matches neither word. The loop then polls again.
                byte[] availableBytes = new byte[5];
                uint nBytesRead = 0, nBytesAvail = 0, nBytesLeft = 0;

                if (NativeWin32.PeekNamedPipe(SwipePipeServer.SafePipeHandle, availableBytes, 5, ref nBytesRead, ref nBytesAvail, ref nBytesLeft)) 
                {
                    // All five bytes are decoded whatever nBytesRead says. That is why a short
                    // arrival cannot match.
                    string sPeekStr = UTF8Encoding.UTF8.GetString(availableBytes, 0, availableBytes.Length);
                    if (sPeekStr.ToUpper().Equals("READY"))
                    {
                        // Only a recognised word is consumed from the pipe; any other bytes stay
                        // for the next reader.
                        SwipePipeServer.Read(availableBytes,0,5);
                        bReturnCode = true;
                        bDataAvailable = false; 
                    }
                    else if (sPeekStr.ToUpper().Equals("ERROR"))
                    {
                        SwipePipeServer.Read(availableBytes, 0, 5);
                        bReturnCode = false;
                        bDataAvailable = false;
                    }
                    else if (nBytesRead == 5)
                    {
                        // Any other word is no answer.
                        bDataAvailable = false;
                    }
                }
                else
                {
                    // The client has closed the pipe.
                    bDataAvailable = false;
                }
                // Sleeps after every pass, including the last, so each call takes at least one
                // second.
                Thread.Sleep(1000);
            }
            return bReturnCode;
        }
        /// <summary>
        /// Blocks until at least one byte is waiting, checking once a second; the peek leaves the
        /// data in the pipe for a later read.
        /// </summary>
        public void Wait()
        {
            // Poll for information from Pipe
            bool bDataAvailable = false;

            while (!bDataAvailable)
            {
                byte[] availableBytes = new byte[4];
                uint nBytesRead = 0, nBytesAvail = 0, nBytesLeft = 0;
                // A failed peek counts the same as an empty pipe, so the loop keeps polling.
                bDataAvailable = NativeWin32.PeekNamedPipe(SwipePipeServer.SafePipeHandle, availableBytes, 4, ref nBytesRead, ref nBytesAvail, ref nBytesLeft) && nBytesAvail > 0;
                Thread.Sleep(1000);
            }
        }
        public void Quit()
        {
            try
            {
                if (SwipePipeServer.IsConnected)
                {
                    // Sends the four ASCII bytes of QUIT raw, with no length prefix, and then
                    // closes the pipe.
                    Byte[] data = Encoding.UTF8.GetBytes("QUIT");
                    SwipePipeServer.Write(data, 0, data.Length);
                    log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe Quit Sent!");
                    Disconnect();
                }
                else
                    log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe Not Connected!");
            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "GardaTro Pipe Quit Error:" + e.Message);
            }
        }

    }
    /// <summary>
    /// Collects outgoing fields as strings; every field starts empty and is set directly by the
    /// caller before GenerateXml.
    /// </summary>
    class GardaTroDataToSwipe
    {
        private const string SWIPE_DATA_OUT = "GardaTroDataToBrowser";
        private const string ACCOUNT_CODE = "AccountCode";
        private const string TOKEN = "Token";
        private const string SESSION_KEY = "SessionKey";
        private const string MERCHANT_ID = "MerchantId";
        private const string REF_ID = "RefId";
        private const string AMOUNT = "Amount";
        private const string FIRST_NAME = "FirstName";
        private const string LAST_NAME = "LastName";
        private const string ADDRESS_1 = "Address1";
        private const string ADDRESS_2 = "Address2";
        private const string CITY = "City";
        private const string STATE = "State";
        private const string ZIP_CODE = "ZipCode";
        private const string REDIRECT_URL = "RedirectUrl";
        Log log;
        public string sAccountCode = "";
        public string sToken = "";
        public string sSessionKey = "";
        public string sMerchantId = "";
        public string sRefId = "";
        public string sAmount = "";
        public string sFirstName = "";
        public string sLastName = "";
        public string sAddress1 = "";
        public string sAddress2 = "";
        public string sCity = "";
        public string sState = "";
        public string sZipCode = "";
        public string sRedirectUrl = "";
        public GardaTroDataToSwipe(Log logInit)
        {
            log = logInit;
        }
        /// <summary>
        /// Builds a root element with 14 children in a fixed order, one per field, empty fields
        /// included. InnerText escapes markup, so an amount of 5&amp;6 is written as 5&amp;amp;6.
        /// OuterXml carries no XML declaration. Any exception is logged and yields an empty string.
        /// </summary>
        public string GenerateXml()
        {
            try
            {
                System.Xml.XmlDocument xmlDataToSwipe = new System.Xml.XmlDocument();
                System.Xml.XmlNode nodeSwipeDataOutRoot = xmlDataToSwipe.CreateElement(SWIPE_DATA_OUT);
                xmlDataToSwipe.AppendChild(nodeSwipeDataOutRoot);
                // AccountCode
                System.Xml.XmlNode nodeAccountCode = xmlDataToSwipe.CreateElement(ACCOUNT_CODE);
                nodeAccountCode.InnerText = sAccountCode;
                nodeSwipeDataOutRoot.AppendChild(nodeAccountCode);

                // Token
                System.Xml.XmlNode nodeToken = xmlDataToSwipe.CreateElement(TOKEN);
                nodeToken.InnerText = sToken;
                nodeSwipeDataOutRoot.AppendChild(nodeToken);
                // SessionKey
                System.Xml.XmlNode nodeSessionKey = xmlDataToSwipe.CreateElement(SESSION_KEY);
                nodeSessionKey.InnerText = sSessionKey;
                nodeSwipeDataOutRoot.AppendChild(nodeSessionKey);

                // MerchantId
                System.Xml.XmlNode nodeMerchantId = xmlDataToSwipe.CreateElement(MERCHANT_ID);
                nodeMerchantId.InnerText = sMerchantId;
                nodeSwipeDataOutRoot.AppendChild(nodeMerchantId);

                // RefId
                System.Xml.XmlNode nodeRefId = xmlDataToSwipe.CreateElement(REF_ID);
                nodeRefId.InnerText = sRefId;
                nodeSwipeDataOutRoot.AppendChild(nodeRefId);

                // Amount
                System.Xml.XmlNode nodeAmount = xmlDataToSwipe.CreateElement(AMOUNT);
                nodeAmount.InnerText = sAmount;
                nodeSwipeDataOutRoot.AppendChild(nodeAmount);

                // FirstName
                System.Xml.XmlNode nodeFirstName = xmlDataToSwipe.CreateElement(FIRST_NAME);
                nodeFirstName.InnerText = sFirstName;
                nodeSwipeDataOutRoot.AppendChild(nodeFirstName);

                // LastName
                System.Xml.XmlNode nodeLastName = xmlDataToSwipe.CreateElement(LAST_NAME);
                nodeLastName.InnerText = sLastName;
                nodeSwipeDataOutRoot.AppendChild(nodeLastName);

                // Address1
                System.Xml.XmlNode nodeAddress1 = xmlDataToSwipe.CreateElement(ADDRESS_1);
                nodeAddress1.InnerText = sAddress1;
                nodeSwipeDataOutRoot.AppendChild(nodeAddress1);

                // Address2
                System.Xml.XmlNode nodeAddress2 = xmlDataToSwipe.CreateElement(ADDRESS_2);
                nodeAddress2.InnerText = sAddress2;
                nodeSwipeDataOutRoot.AppendChild(nodeAddress2);

                // City
                System.Xml.XmlNode nodeCity = xmlDataToSwipe.CreateElement(CITY);
                nodeCity.InnerText = sCity;
                nodeSwipeDataOutRoot.AppendChild(nodeCity);

                // State
                System.Xml.XmlNode nodeState = xmlDataToSwipe.CreateElement(STATE);
                nodeState.InnerText = sState;
                nodeSwipeDataOutRoot.AppendChild(nodeState);

                // ZipCode
                System.Xml.XmlNode nodeZipCode = xmlDataToSwipe.CreateElement(ZIP_CODE);
                nodeZipCode.InnerText = sZipCode;
                nodeSwipeDataOutRoot.AppendChild(nodeZipCode);

                // RedirectUrl
                System.Xml.XmlNode nodeRedirectUrl = xmlDataToSwipe.CreateElement(REDIRECT_URL);
                nodeRedirectUrl.InnerText = sRedirectUrl;
                nodeSwipeDataOutRoot.AppendChild(nodeRedirectUrl);

                return xmlDataToSwipe.OuterXml;
            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "GardaTroDataToSwipe:"+ e.Message);
                return "";
            }
        }
    }
    /// <summary>
    /// Holds values from the last parsed reply. A field keeps its earlier value when a later reply
    /// lacks the matching element, so reuse across replies can mix results.
    /// </summary>
    class GardaTroDataFromSwipe
    {
        private const string SWIPE_DATA_IN = "GardaTroDataFromBrowser";
        private const string NEW_SESSION_KEY = "NewSessionKey";
        private const string CONSENT_ID = "ConsentId";
        private const string TRANSACTION_RESULT = "TransactionResult";
        private const string TRANSACTION_EVENT_TYPE = "TransactionEventType";
        private const string TRANSACTION_CODE = "TransactionCode";
        private const string TRANSACTION_ID = "TransactionId";
        private const string TRANSACTION_AMOUNT = "TransactionAmount";
        private const string TRANSACTION_DATE = "TransactionDate";
        private const string CREDIT_CARD_TYPE = "CreditCardType";
        private const string CREDIT_CARD_NUMBER = "CardNumber";
        private const string RESPONSE_MESSAGE = "ResponseMessage";
        private const string RESPONSE_ERROR = "ResponseError";
        private const string RESPONSE_ERROR_CODE = "ResponseErrorCode";
        private const string ERROR_CODE = "ErrorCode";
        private const string ERROR_MESSAGE = "ErrorMessage";
        private const string RAW_RESULTS = "RawResults";
        private const string WEB_API_URI_CALLS = "WebApiUriCalls";
        Log log;
        public string sSessionKey = "";
        public string sConsentId = "";
        public string sTransactionResult = "";
        public string sTransactionEventType = "";
        public string sTransactionCode = "";
        public string sTransactionId = "";
        public string sTransactionAmount = "";
        public string sTransactionDate = "";
        public string sCreditCardType = "";
        public string sCreditCardNumber = "";
        public string sResponseMessage = "";
        public string sResponseError = "";
        public string sResponseErrorCode = "";
        public string sWidgetErrorMessage = "";
        public string sRawResults = "";
        public string sWebApiWebCalls = "";
        public GardaTroDataFromSwipe(Log logInit)
        {
            log = logInit;
        }
        /// <summary>
        /// Copies the text of each recognised direct child of the root into its field.
        /// NewSessionKey fills sSessionKey and ErrorMessage fills sWidgetErrorMessage. Names match
        /// exactly and with case, and a repeated element leaves the last value.
        /// </summary>
        public void ProcessXml(string sXmlDataIn)
        {
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // Malformed or empty input throws here before any field changes, and the error is
                // only logged.
                xmlDoc.LoadXml(sXmlDataIn);

                // The absolute path requires the root to be named GardaTroDataFromBrowser; any
                // other root yields no nodes and leaves every field as it was. Text or comment
                // children have names such as #text that match no field.
                foreach (System.Xml.XmlNode node in xmlDoc.DocumentElement.SelectNodes("/GardaTroDataFromBrowser/child::node()"))
                {
                    if (node.Name == NEW_SESSION_KEY)
                        sSessionKey = node.InnerText;
                    
                    if (node.Name == CONSENT_ID)
                        sConsentId = node.InnerText;

                    if (node.Name == TRANSACTION_RESULT)
                        sTransactionResult = node.InnerText;
                    
                    if (node.Name == TRANSACTION_EVENT_TYPE)
                        sTransactionEventType = node.InnerText;

                    if (node.Name == TRANSACTION_CODE)
                        sTransactionCode = node.InnerText;
                    
                    if (node.Name == TRANSACTION_ID)
                        sTransactionId = node.InnerText;

                    if (node.Name == TRANSACTION_AMOUNT)
                        sTransactionAmount = node.InnerText;

                    if (node.Name == TRANSACTION_DATE)
                        sTransactionDate = node.InnerText;

                    if (node.Name == CREDIT_CARD_TYPE)
                        sCreditCardType = node.InnerText;

                    if (node.Name == CREDIT_CARD_NUMBER)
                        sCreditCardNumber = node.InnerText;

                    if (node.Name == RESPONSE_MESSAGE)
                        sResponseMessage = node.InnerText;

                    if (node.Name == RESPONSE_ERROR)
                        sResponseError = node.InnerText;

                    if (node.Name == RESPONSE_ERROR_CODE)
                        sResponseErrorCode = node.InnerText;

                    if (node.Name == ERROR_MESSAGE)
                        sWidgetErrorMessage = node.InnerText;

                    if (node.Name == RAW_RESULTS)
                        sRawResults = node.InnerText;
                    
                    if (node.Name == WEB_API_URI_CALLS)
                        sWebApiWebCalls = node.InnerText;
                }

            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.verboseLog, "GardaTroDataFromSwipe:" + e.Message);
            }
        }
    }
    /// <summary>
    /// PeekNamedPipe copies waiting bytes into the buffer without removing them and reports how
    /// many were copied and how many are available. It returns false on failure, and SetLastError
    /// makes the error code readable through Marshal.GetLastWin32Error.
    /// </summary>
    public class NativeWin32
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool PeekNamedPipe(SafeHandle handle,
        byte[] buffer, uint nBufferSize, ref uint bytesRead, ref uint bytesAvail, ref uint BytesLeftThisMessage);
    }

}
