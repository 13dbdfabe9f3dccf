/*
 * Writes a timestamped text log for each request into a fixed directory, with each file named
 * after the second it was opened. Every method is synchronized on the instance, so lines from the
 * worker and watchdog threads do not interleave, and the writer swaps in Read, Remove and New
 * happen under the same lock as writes.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace GardaTroService
{
	public class Log
	{
		StreamWriter writer_;
		string directory_;
		string file_name_;

		public Log()
		{
			directory_ = @"C:\norrimex\GardaTro\";
			file_name_ = "GardaTroService_" + DateTime.Now.ToString(@"yyyyMMddHHmmss") + ".log";

			Directory.CreateDirectory(directory_);

			// Opening without append truncates any existing file of the same name.
			writer_ = new StreamWriter(directory_ + file_name_);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void New()
		{
			writer_.Close();

			// The name has one-second resolution, so a New in the same second as the previous file
			// reuses and truncates that file.
			file_name_ = "GardaTroService_" + DateTime.Now.ToString(@"yyyyMMddHHmmss") + ".log";

			writer_ = new StreamWriter(directory_ + file_name_);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Write(string message)
		{
			writer_.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + message);
			writer_.Flush();
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public string Read()
		{
			// The writer is closed so the file can be read whole, then reopened in append mode so
			// later lines extend the same file.
			writer_.Close();

			string log = File.ReadAllText(directory_ + file_name_);

			writer_=new StreamWriter(directory_ + file_name_, true);

			return log;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Remove()
		{
			// Leaves writer_ closed, so New must run before the next Write.
			writer_.Close();

			File.Delete(directory_ + file_name_);
		}
	}
}
