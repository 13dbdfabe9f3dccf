/*
 * Runs the service loop. A background worker waits for a named-pipe client, reads and decrypts one
 * request, runs a single CreditSale, and writes back an encrypted response before disconnecting. A
 * watchdog thread started for each connection polls the pipe. On loss of the connection or a Quit
 * or Lock message, it aborts the worker, disconnects and starts a fresh worker. Both threads share
 * the log, the pipe and thread_main_, and the cipher mode for each direction comes from Config.
 */
using System;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace GardaTroService
{
	class GardaTroMain
	{
		Log log_;
		Config config_;
		NamedPipe pipe_;
		DataIn data_in_;
		DataOut data_out_;
		Thread thread_main_;
		Thread thread_pipe_;

		public GardaTroMain()
		{
			log_ = new Log();
			log_.Write("Initialize Main.");

			config_ = new Config();
			// Config is read only here, once per service instance.
			config_.Read();
			log_.Write("Service Version " + config_.ServiceVersion + ".");
		}

		public void StartThread()
		{
			log_.Write("Start Tread.");

			thread_main_ = new Thread(new ParameterizedThreadStart(MainThread));
			thread_main_.IsBackground = true;
			thread_main_.Start(this);
		}

		/// <summary>
		/// Each pass of the loop handles one connection. Read or decode failures skip to the next
		/// Connect without sending any reply.
		/// </summary>
		public void MainThread(object gardatro_main)
		{
			log_.Write("Initialize Pipe.");
			// A new NamedPipe is created each time this thread starts, including restarts by the
			// watchdog.
			pipe_ = new NamedPipe(log_);

			while (true)
			{
				log_.Write("Wait for Pipe Connection...");

				if (pipe_.Connect(true))
				{
					log_.Write("Pipe Connected.");

					// The watchdog starts before the request is read, so losing the client during
					// a sale aborts this thread even while it is blocked in a payment wait.
					thread_pipe_ = new Thread(new ParameterizedThreadStart(PipeThread));
					thread_pipe_.IsBackground = true;
					thread_pipe_.Start(this);

					log_.Write("Initialize Data In/Out.");
					data_in_ = new DataIn();
					data_out_ = new DataOut();

					// An empty read drops the connection and stops the watchdog before waiting for
					// the next client.
					if (pipe_.ReadBlockDataIn().Length == 0)
					{
						log_.Write("Pipe Disconnect.");
						pipe_.Disconnect();

						thread_pipe_.Abort();
						continue;
					}

					string data;

					try
					{
						if (config_.CypherModeIn == Config.CypherMode.CBC)
						{
							data = Cryptography.AES.DecryptBlockDataIn(pipe_.swipePipeDataIn);
						}
						else
						{
							// Stream mode cuts the decrypted text at the first closing brace,
							// which ends the DataIn JSON since it has no nested objects.
							data = Cryptography.AES.DecryptStreamDataIn(pipe_.swipePipeDataIn, "}");
						}

						log_.Write("Read Data In:");
						log_.Write(data.Length.ToString() + " characters.");

						data_in_ = JsonConvert.DeserializeObject<DataIn>(data);
					}
					catch (Exception e)
					{
						log_.Write("Read Data In Exception:\n" + e.Message);
						// Null marks any decrypt or parse failure. DeserializeObject can also
						// return null by itself, and both cases lead to the same drop below.
						data_in_ = null;
					}

					if (data_in_ == null)
					{
						log_.Write("Pipe Disconnect.");
						pipe_.Disconnect();

						thread_pipe_.Abort();
						continue;
					}

					log_.Write("Patient ID: " + data_in_.patient_id.ToString());
					log_.Write("Encounter ID: " + data_in_.encounter_id.ToString());

					data_out_.tracker_id = data_in_.tracker_id;
					data_out_.patient_id = data_in_.patient_id;
					data_out_.encounter_id = data_in_.encounter_id;
					data_out_.payment_field = data_in_.payment_field;
					data_out_.manual_entry = data_in_.manual_entry;
					data_out_.save_card_on_file = data_in_.save_card_on_file;
					data_out_.gardatro_account = data_in_.account_code;
					data_out_.gardatro_token = data_in_.token;

					//Default
					data_out_.event_type = -1;

					log_.Write("Do Transaction.");
					CreditSale credit_sale = new CreditSale(log_, data_in_, data_out_);

					// A failed Initialize skips the payment but still sends a response carrying
					// its service_message.
					if (credit_sale.Initialize())
					{
						if (data_in_.manual_entry)
						{
							credit_sale.ManualPayment();
						}
						else
						{
							credit_sale.EmvPayment();
						}
					}

					log_.Write("Retrieve Log.");
					// The log written so far is read into the response before the file is deleted
					// or rotated below.
					data_out_.service_log = Convert.ToBase64String(Encoding.UTF8.GetBytes(log_.Read()));

					log_.Write("Serialize Data Out.");
					string data_out = JsonConvert.SerializeObject(data_out_);

					log_.Write("Encrypt Data Out.");

					byte[] encrypted_data;

					if (config_.CypherModeOut == Config.CypherMode.CBC)
					{
						encrypted_data = Cryptography.AES.EncryptBlockDataOut(data_out);
					}
					else
					{
						encrypted_data = Cryptography.AES.EncryptStreamDataOut(data_out);
					}

					log_.Write("Write Data Out:");
					log_.Write(data_out.Length.ToString() + " characters.");

					pipe_.WriteBlockDataOut(encrypted_data);

					log_.Write("Pipe Disconnect.");
					pipe_.Disconnect();

					thread_pipe_.Abort();

					log_.Write("Process Complete.");

					// Outside test mode the request's log file is deleted. In test mode it is
					// kept, and a new file begins either way.
					if (!data_in_.test_mode)
					{
						log_.Remove();
						log_.New();
					}
					else
					{
						log_.New();
					}
				}
			}
		}

		/// <summary>
		/// Polls every 100 ms. Any stop condition ends the loop and aborts the worker, whose
		/// unfinished sale gets no response. The pipe is then disconnected, and StartThread
		/// launches a replacement worker with its own new pipe.
		/// </summary>
		public void PipeThread(object gardatro_main)
		{
			bool thread_run = true;
			bool abort_main_thread = false;

			while (thread_run)
			{
				if (pipe_.Active() == true)
				{
					if (pipe_.Connected() == false)
					{
						log_.Write("Pipe Not Connected.");
						thread_run = false;
						abort_main_thread = true;
					}

					// Messages are still peeked on the pass that finds the pipe disconnected; the
					// result is the same abort either way.
					NamedPipe.enumPipeMessage pipe_message = pipe_.PeekForMessage();

					if (pipe_message != NamedPipe.enumPipeMessage.None)
					{
						if (pipe_message == NamedPipe.enumPipeMessage.Quit)
						{
							log_.Write("Quit message received from Norrimex.");
							thread_run = false;
							abort_main_thread = true;
						}

						if (pipe_message == NamedPipe.enumPipeMessage.Lock)
						{
							log_.Write("Lock message received from Norrimex.");
							thread_run = false;
							abort_main_thread = true;
						}
					}
				}
				else
				{
					log_.Write("Pipe Not Active.");
					thread_run = false;
					abort_main_thread = true;
				}

				Thread.Sleep(100);
			}

			if (abort_main_thread == true)
			{
				log_.Write("Main Thread Aborted.");
				thread_main_.Abort();

				// The aborted sale's connection is closed and a new worker waits for the next one.
				pipe_.Disconnect();
				StartThread();
			}
		}
	}
}
