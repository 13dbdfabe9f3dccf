/*
 * Client end of a local named pipe used to exchange framed data with another process. After
 * Connect, a caller can poll PeekForMessage for four-byte control words such as GOOD, DATA or
 * QUIT, or poll PeekForMore for a length prefix, and then read a block with ReadBlockDataIn.
 * WriteBlockDataOut sends data in the same layout of a four-byte length followed by the payload,
 * while WriteBlockMessageOut writes bytes unframed. Exceptions are logged through the supplied Log
 * and turned into None, false or empty results rather than rethrown.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace GardaTroService
{
	public class NamedPipe
	{
		public enum enumPipeMessage
		{
			None,
			Data,
			Good,
			Quit,
			Lock,
			Stop,
			Plug,
		}

		public NamedPipe(Log log)
		{
			log_ = log;
		}

		/// <summary>
		/// Only exact four-character upper-case words match. Anything else, including a length
		/// prefix, yields None.
		/// </summary>
		public enumPipeMessage GetPipeMessage(string sMessage)
		{
			switch (sMessage)
			{
				case "GOOD": return enumPipeMessage.Good;
				case "DATA": return enumPipeMessage.Data;
				case "QUIT": return enumPipeMessage.Quit;
				case "LOCK": return enumPipeMessage.Lock;
				case "STOP": return enumPipeMessage.Stop;
				case "PLUG": return enumPipeMessage.Plug;
				default: return enumPipeMessage.None;
			}
		}

		private Log log_;

		/// <summary>
		/// Name of the server pipe; the client constructor that takes only a name connects on the
		/// local machine.
		/// </summary>
		private const string GARDATRO_SERVICE_PIPE = @"NorrimexGardaTroServicePipe";

		private NamedPipeClientStream SwipePipeClient;

		private StreamReader SwipePipeReader;

		private StreamWriter SwipePipeWriter;

		private byte[] SwipePipeDataIn = new byte[0];

		private byte[] SwipePipeDataOut = new byte[0];

		/// <summary>
		/// Set only by a successful Connect and cleared by Disconnect. Both peek methods skip the
		/// pipe while it is false.
		/// </summary>
		private bool bSwipePipeActive;

 		public byte[] swipePipeDataIn { get { return SwipePipeDataIn; } }

 		public byte[] swipePipeDataOut { get { return SwipePipeDataOut; } }

		/// <summary>
		/// Blocking mode waits indefinitely for the server; otherwise it waits 1000 ms, and a
		/// TimeoutException becomes a plain false with no log entry.
		/// </summary>
		public bool Connect(bool bBlocking)
		{
			try
			{
				SwipePipeClient = new NamedPipeClientStream(NamedPipe.GARDATRO_SERVICE_PIPE);

				if (bBlocking == true)
				{
					SwipePipeClient.Connect();
				}
				else
				{
					SwipePipeClient.Connect(1000);
				}

				if (SwipePipeClient.IsConnected)
				{
					bSwipePipeActive = true;
					return true;
				}
				else
				{
					return false;
				}
			}
			catch (TimeoutException)
			{
				return false;
			}
			catch (Exception e)
			{
				log_.Write("Pipe Client Connect Exception:\n" + e.Message);
				return false;
			}
		}

		public void Disconnect()
		{
			try
			{
				bSwipePipeActive = false;

				// Flush runs only on a live connection, but Close runs either way, and any
				// exception is logged.
				if (SwipePipeClient.IsConnected)
				{
					SwipePipeClient.Flush();
				}

				SwipePipeClient.Close();

			}
			catch (Exception e)
			{
				log_.Write("Pipe Client Disconnect Exception:\n" + e.Message);
			}
		}

		public bool Connected()
		{
			return (SwipePipeClient.IsConnected);
		}

		public bool Active()
		{
			return (bSwipePipeActive);
		}

		public enumPipeMessage PeekForMessage()
		{
			try
			{
				if (Active())
				{
					// Peeks at the first four bytes without removing them, so a control word can
					// be told apart from a length prefix before anything is consumed.
					uint nBufferSize = 4;

					byte[] aBuffer = new byte[4];

					UInt32 nBytesRead = 0;

					UInt32 nBytesAvail = 0;

					UInt32 nBytesLeft = 0;

 					bool bPeek = NativeWin32.PeekNamedPipe(SwipePipeClient.SafePipeHandle, aBuffer, nBufferSize, ref nBytesRead, ref nBytesAvail, ref nBytesLeft);

					if (bPeek)
					{
 						// The number of bytes actually peeked is not checked. If fewer than four
 						// are waiting, the trailing buffer bytes stay zero and the text matches no
 						// word.
 						string sMessage = System.Text.Encoding.UTF8.GetString(aBuffer, 0, aBuffer.Length);

 						enumPipeMessage ePipeMessageIn = GetPipeMessage(sMessage);

 						if (ePipeMessageIn != enumPipeMessage.None)
						{
 							// Consumes the four peeked bytes so that the next read starts after
 							// the control word.
 							SwipePipeClient.Read(aBuffer, 0, 4);

							return ePipeMessageIn;
						}
					}
				}

				return enumPipeMessage.None;
			}
			catch (Exception e)
			{
				log_.Write("Pipe Peek For Quit Exception:\n" + e.Message);
				return enumPipeMessage.None;
 			}
		}

		public bool PeekForMore()
		{
			try
			{
				if (Active())
				{
					uint nBufferSize = 4;

					byte[] aBuffer = new byte[4];

					UInt32 nBytesRead = 0;

					UInt32 nBytesAvail = 0;

					UInt32 nBytesLeft = 0;

					bool bPeek = NativeWin32.PeekNamedPipe(SwipePipeClient.SafePipeHandle, aBuffer, nBufferSize, ref nBytesRead, ref nBytesAvail, ref nBytesLeft);

					if (bPeek)
					{
						string sMessage = System.Text.Encoding.UTF8.GetString(aBuffer, 0, aBuffer.Length);

						enumPipeMessage ePipeMessage = GetPipeMessage(sMessage);

						if (ePipeMessage == enumPipeMessage.None)
						{
							// Not a control word, so the bytes are read as a length in machine
							// byte order. For example, bytes 10 00 00 00 (hex) give 16 and return
							// true; a size of zero or less returns false.
							int nSize = BitConverter.ToInt32(aBuffer, 0);

							if (nSize > 0)
							{
								return true;
							}
						}
					}
				}

				return false;
			}
			catch (Exception e)
			{
				log_.Write("Pipe Peek For More Exception:\n" + e.Message);
				return false;
 			}
		}

		public string ReadStreamDataIn()
		{
			try
			{
 				// ReadToEnd returns only at end of stream, so this waits until the server closes
 				// its end. Text is decoded with the StreamReader default, UTF-8.
 				SwipePipeReader = new System.IO.StreamReader(SwipePipeClient);

 				return SwipePipeReader.ReadToEnd();
			}
			catch (Exception e)
			{
				log_.Write("Pipe Read Stream Data In Exception:\n" + e.Message);
				return "";
			}
		}

		public byte[] ReadBlockDataIn()
		{
			try
			{
 				byte[] aiBuffer = new byte[4];

 				// Length prefix in machine byte order, matching what WriteBlockDataOut writes.
 				SwipePipeClient.Read(aiBuffer, 0, 4);

 				int nSize = BitConverter.ToInt32(aiBuffer, 0);

 				if (nSize < 0)
 				{
 					throw new InvalidDataException("Invalid block size " + nSize);
 				}

 				using (MemoryStream msDataIn = new MemoryStream())
 				{
 					// Data is read in chunks of at most 4096 bytes. For example, nSize 10000 reads
 					// 4096, 4096 and then 1808 bytes when each Read fills its request. A size of
 					// zero skips the loop and yields an empty array.
 					byte[] aChunk = new byte[Math.Min(nSize, 4096)];

 					int nRemaining = nSize;

 					while (nRemaining > 0)
 					{
 						int nRead = SwipePipeClient.Read(aChunk, 0, Math.Min(aChunk.Length, nRemaining));

 						// A Read returning zero means the pipe closed. The bytes received so far
 						// are kept, so the result can be shorter than nSize.
 						if (nRead <= 0)
 						{
 							break;
 						}

 						msDataIn.Write(aChunk, 0, nRead);

 						nRemaining -= nRead;
 					}

 					// The last block read is also exposed through swipePipeDataIn.
 					SwipePipeDataIn = msDataIn.ToArray();
 				}

 				return SwipePipeDataIn;
			}
			catch (Exception e)
			{
				log_.Write("Pipe Read Block Data In Exception:\n" + e.Message);
				return new byte[0];
			}
		}

		public void WriteStreamDataOut(string sDataOut)
		{
			try
			{
 				SwipePipeWriter = new System.IO.StreamWriter(SwipePipeClient);

 				SwipePipeWriter.Write(sDataOut);
			}
			catch (Exception e)
			{
				log_.Write("Pipe Write Stream Data Out Exception:\n" + e.Message);
			}
		}

		public void WriteBlockDataOut(byte[] sDataOut)
		{
			try
			{
 				// The frame is the length prefix followed by the payload. For example, 3 payload
 				// bytes give a 7-byte frame whose first four bytes hold 3, sent in a single Write.
 				SwipePipeDataOut = new byte[sDataOut.Length + 4];

 				Buffer.BlockCopy(BitConverter.GetBytes(sDataOut.Length), 0, SwipePipeDataOut, 0, 4);

 				Buffer.BlockCopy(sDataOut, 0, SwipePipeDataOut, 4, sDataOut.Length);

 				SwipePipeClient.Write(SwipePipeDataOut, 0, SwipePipeDataOut.Length);
			}
			catch (Exception e)
			{
				log_.Write("Pipe Write Block Data Out Exception:\n" + e.Message);
			}
		}

		public void WriteBlockMessageOut(byte[] sMessageOut)
		{
			try
			{
				SwipePipeClient.Write(sMessageOut, 0, sMessageOut.Length);
			}
			catch (Exception e)
			{
				log_.Write("Pipe Write Block Message Out Exception:\n" + e.Message);
			}
		}
	}

	public class NativeWin32
	{
        /// <summary>
        /// Imports kernel32 PeekNamedPipe, which copies waiting pipe data into the buffer without
        /// removing it and reports the byte counts through the ref arguments.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]

        public static extern bool PeekNamedPipe(
            System.Runtime.InteropServices.SafeHandle handle,

            byte[] buffer, uint nBufferSize, ref uint bytesRead,

            ref uint bytesAvail, ref uint BytesLeftThisMessage
            );
	}

}
