// Stand-in for the Norrimex desktop program's end of the pipe NorrimexGardaTroServicePipe, which is
// not in this repository. Usage: mono NorrimexPipe.exe <datain.json> [QUIT|LOCK]
// It creates the pipe, waits for GardaTroService, sends the DataIn JSON encrypted (CTR, IV first)
// after its four-byte length, then prints the decrypted (CBC) DataOut block; with a control word it
// sends that word right after the data instead, while the sale waits on the terminal.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using GardaTroService;

namespace NorrimexPipe
{
	public static class Program
	{
		static void Main(string[] args)
		{
			byte[] data_in = Cryptography.AES.EncryptStreamDataOut(File.ReadAllText(args[0]));

			Console.WriteLine(Send(data_in, args.Length > 1 ? args[1] : null));
		}

		/// <summary>
		/// Returns the decrypted DataOut JSON, or null when a control word was sent.
		/// </summary>
		public static string Send(byte[] data_in, string control_word)
		{
			using (NamedPipeServerStream pipe = new NamedPipeServerStream("NorrimexGardaTroServicePipe", PipeDirection.InOut))
			{
				pipe.WaitForConnection();
				pipe.Write(BitConverter.GetBytes(data_in.Length), 0, 4);
				pipe.Write(data_in, 0, data_in.Length);

				if (control_word != null)
				{
					pipe.Write(Encoding.ASCII.GetBytes(control_word), 0, 4);
					// The pipe stays open a moment, so the service reads the word before it closes.
					Thread.Sleep(1000);
					return null;
				}

				int size = BitConverter.ToInt32(Read(pipe, 4), 0);

				return Cryptography.AES.DecryptBlockDataIn(Read(pipe, size));
			}
		}

		static byte[] Read(Stream pipe, int count)
		{
			byte[] buffer = new byte[count];

			for (int done = 0, read; done < count; done += read)
			{
				read = pipe.Read(buffer, done, count - done);

				if (read <= 0)
				{
					throw new EndOfStreamException();
				}
			}

			return buffer;
		}
	}
}
