/*
 * Runs one card sale or card-save on the payment device for a single request. Initialize opens and
 * configures the device and builds the payment parameters from DataIn. EmvPayment or ManualPayment
 * then starts the transaction and blocks the calling thread until the device callbacks signal
 * completion. The callbacks OnDeviceMsg and OnCardRemoved copy the outcome into the shared DataOut
 * and set the two reset events that release the waiting payment method. Initialize must return
 * true before either payment method or Cancel is called, because it creates the device object and
 * the parameters they use. Failures along the way are reported through DataOut.service_message and
 * the log.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Serialization;
using EP.Enterprise.Vx820Lib;

namespace GardaTroService
{
	public class CreditSale
	{
		Log log_;
		DataIn data_in_;
		DataOut data_out_;
		EP_Verifone_Mod EPVerifone;
		EP_CardInfo CardInfo;
		EmvParams Params;
		/// <summary>
		/// Set by OnDeviceMsg once a transaction result has been copied into data_out_. It is never
		/// reset, so each instance serves one transaction.
		/// </summary>
		ManualResetEventSlim event_wait_device_msg;
		/// <summary>
		/// Set by OnCardRemoved after the port is soft-closed. EmvPayment's wait ends on whichever
		/// of the two events is set first.
		/// </summary>
		ManualResetEventSlim event_wait_card_removed;

		/// <summary>
		/// Stores the shared log and the request and response objects. Nothing touches the device
		/// until Initialize runs.
		/// </summary>
		public CreditSale(Log log, DataIn data_in, DataOut data_out)
		{
			log_ = log;
			data_in_ = data_in;
			data_out_ = data_out;
			event_wait_device_msg = new ManualResetEventSlim(false);
			event_wait_card_removed = new ManualResetEventSlim(false);
		}

		public bool Initialize()
		{
			EPVerifone = new EP_Verifone_Mod();

			// Both callbacks are attached before the port is opened, and each handler detaches
			// itself from the device when it runs.
			EPVerifone.OnDeviceMsg += new EP_Verifone_Mod.TxHandler(OnDeviceMsg);
			EPVerifone.OnCardRemoved += new EP_Verifone_Mod.CardRemovedHandler(OnCardRemoved);

			//Step 1
			if (EPVerifone.InitComPort() == false)
			{
				data_out_.service_message = EPVerifone.Err.SafeMessage;
				log_.Write(EPVerifone.Err.SafeMessage);
				return false;
			}

			//Step 2
			if (EPVerifone.DeviceIsBusy == true)
			{
				// A busy device refuses the new request outright, with no retry.
				data_out_.service_message = "Please wait for previous Transaction to complete";
				log_.Write("Please wait for previous Transaction to complete.");
				return false;
			}

			//Step 3
			if (EPVerifone.OpenPort() == false)
			{
				// When the first open fails and the middleware Windows service is running, the
				// request stops without retrying.
				bool middleware_running = false;

				using (ServiceController service_controller = new ServiceController("EPverifoneMiddleWare1_0"))
				{
					try
					{
						// Status throws InvalidOperationException when no service of that name
						// exists. The flag then stays false and the retries go ahead.
						middleware_running = service_controller.Status == ServiceControllerStatus.Running;
					}
					catch (InvalidOperationException)
					{
						// The middleware service is not installed.
					}
				}

				if (middleware_running)
				{
					data_out_.service_message = "GardaTro Middleware Service is Running, cannot use SDK Service";
					log_.Write("GardaTro Middleware Service is Running, cannot use SDK Service.");
					return false;
				}

				bool open_port = false;

				// Up to three more attempts follow, each after a 3-second pause, so a port that
				// never opens costs about 9 seconds before returning false. service_message is
				// left holding the last attempt's error.
				int retries = 1;

				while (!open_port && retries <= 3)
				{
					log_.Write("Retry " + retries.ToString() + " of 3, OpenPort in 3 seconds...");

					Thread.Sleep(3000);

					if (EPVerifone.OpenPort() == false)
					{
						data_out_.service_message = EPVerifone.Err.SafeMessage;
						log_.Write(EPVerifone.Err.SafeMessage);
						retries++;
					}
					else
					{
						log_.Write("Retry " + retries.ToString() + " of 3, OpenPort Success.");
						open_port = true;
					}
				}

				if (open_port == false)
				{
					return false;
				}
			}

			//Step 4
			EPVerifone.Url = "https://gardatro5.com/APIcardProcNorrimexR200/CardProcAPI.svc";

			log_.Write("URL: " + EPVerifone.Url);

			// Credentials come from the request, and the token is masked in the log.
			EPVerifone.Credentials.AccountCode = data_in_.account_code;
			EPVerifone.Credentials.Token = data_in_.token;

			log_.Write("Account: " + EPVerifone.Credentials.AccountCode);
			log_.Write("Token: ********");

			//Step 5
			if (EPVerifone.InitMod() == false)
			{
				data_out_.service_message = EPVerifone.Err.SafeMessage;
				log_.Write(EPVerifone.Err.SafeMessage);
				return false;
			}

			//Step 6
			Params = new EmvParams();

			// Card-save requests carry zero base, tax and total and skip amount parsing entirely,
			// so data_in_.amount is not read for them.
			if (data_in_.save_card_on_file == true)
			{
				Params.QuickSaveCard = true;

				Params.Amounts = new EP_Amounts1(0, 0, 0);

				Params.TxAmount = Params.Amounts.TotalAmt;

				data_out_.service_message = "Save Card on File";
				log_.Write("Save Card on File");
			}
			else
			{
				// The amount is parsed twice. This first pass strips dollar signs, spaces and
				// commas only to reject unparseable text and anything below one cent. For example,
				// "$0.004" parses to 0.004 and fails with Zero Amount.
				string converted_amount = data_in_.amount.Replace("$", "").Replace(" ", "").Replace(",", "");

				decimal converted_decimal = 0;

				bool continue_next = decimal.TryParse(converted_amount, out converted_decimal);

				if (continue_next == false)
				{
					data_out_.service_message = "Invalid Amount";
					log_.Write("Invalid Amount");
					return false;
				}

				if (converted_decimal < 0.01M)
				{
					data_out_.service_message = "Zero Amount";
					log_.Write("Zero Amount");
					return false;
				}

				decimal base_amt = 0M;
				decimal tax_amt = 0M;
				decimal tot_amt = 0M;

				// This second pass produces the amount actually charged. It is rounded to cents
				// with halves away from zero, so "$1,234.565" becomes 1234.57, and with tax fixed
				// at zero the total equals the base.
				continue_next = decimal.TryParse(data_in_.amount.Trim().Replace("$", "").Replace(",", ""), out base_amt);

				if (continue_next == false)
				{
					data_out_.service_message = "Invalid Amount";
					log_.Write("Invalid Amount");
					return false;
				}

				base_amt = decimal.Round(base_amt, 2, MidpointRounding.AwayFromZero);

				tot_amt = base_amt + tax_amt;

				Params.Amounts = new EP_Amounts1(base_amt, tax_amt, tot_amt);

				Params.TxAmount = Params.Amounts.TotalAmt;
			}

			int merchant_id;

			// merchant_id arrives as text and must parse as an int. Otherwise the sale stops
			// before anything is sent to the device.
			if (int.TryParse(data_in_.merchant_id, out merchant_id) == false)
			{
				data_out_.service_message = "Invalid Merchant ID";
				log_.Write("Invalid Merchant ID");
				return false;
			}

			Params.MerchID = merchant_id;

			// The account holder and the end customer get the same name and billing address from
			// the request.
			Params.AcctHolder = new EP_Person();
			Params.AcctHolder.Firstname = data_in_.first_name;
			Params.AcctHolder.Lastname = data_in_.last_name;
			Params.AcctHolder.BillIngAdress = new EP_Address();
			Params.AcctHolder.BillIngAdress.Address1 = data_in_.address_1;
			Params.AcctHolder.BillIngAdress.Address2 = data_in_.address_2;
			Params.AcctHolder.BillIngAdress.City = data_in_.city;
			Params.AcctHolder.BillIngAdress.State = data_in_.state;
			Params.AcctHolder.BillIngAdress.ZIP = data_in_.zip;
			Params.AcctHolder.Email = "";

			Params.EndCustomer = new EP_Person();
			Params.EndCustomer.Firstname = data_in_.first_name;
			Params.EndCustomer.Lastname = data_in_.last_name;
			Params.EndCustomer.BillIngAdress = new EP_Address();
			Params.EndCustomer.BillIngAdress.Address1 = data_in_.address_1;
			Params.EndCustomer.BillIngAdress.Address2 = data_in_.address_2;
			Params.EndCustomer.BillIngAdress.City = data_in_.city;
			Params.EndCustomer.BillIngAdress.State = data_in_.state;
			Params.EndCustomer.BillIngAdress.ZIP = data_in_.zip;

			Params.RefID = data_in_.ref_id;
			Params.RPGUID = "";
			Params.ServiceDesc = "";

			return true;
		}

		/// <summary>
		/// Starts a chip-card transaction and blocks until a callback signals. The loop alternates
		/// 5-second waits on the card-removed and device-message events, so a signal is noticed
		/// within about 5 seconds of whichever comes first. It returns only after one of them is
		/// set. If initiation fails, the error is only logged and data_out_ keeps what Initialize
		/// put there.
		/// </summary>
		public void EmvPayment()
		{
			if (EPVerifone.InitiateEmvPayment(Params) == true)
			{
				log_.Write("Transaction Initiated.");

				bool wait = true;

				while (wait == true)
				{
					if (event_wait_card_removed.Wait(5000))
					{
						wait = false;
						break;
					}

					if (event_wait_device_msg.Wait(5000))
					{
						wait = false;
						break;
					}
				}

				log_.Write("Transaction Complete.");
			}
			else
			{
				log_.Write(EPVerifone.Err.SafeMessage);
			}
		}

		/// <summary>
		/// Starts a keyed-entry transaction and waits with no time limit on the device-message
		/// event only. Card removal plays no part in this path.
		/// </summary>
		public void ManualPayment()
		{
			if (EPVerifone.InitiateManualPayment(Params))
			{
				log_.Write("Transaction Initiated.");

				event_wait_device_msg.Wait();

				log_.Write("Transaction Complete.");
			}
			else
			{
				log_.Write(EPVerifone.Err.SafeMessage);
			}
		}

		/// <summary>
		/// Returns the object as XML text, using an XmlSerializer built for the object's runtime
		/// type.
		/// </summary>
		string Serialize(object data)
		{
			using (StringWriter sw = new StringWriter())
			{
				XmlSerializer xs = new XmlSerializer(data.GetType());
				xs.Serialize(sw, data);

				return sw.ToString();
			}
		}

		/// <summary>
		/// Handles the transaction result. It logs the event and history fields with card number,
		/// names and expiry masked, copies the result fields into data_out_, then releases the
		/// waiting payment thread. The consent ID is copied only when consent was both requested
		/// and created; otherwise consent_id keeps its default of 0.
		/// </summary>
		void OnDeviceMsg(object event_object, TxArgs tx_args)
		{
			log_.Write("Transaction Event.");

			Serialize(tx_args);

			log_.Write("Event Type: " + tx_args.TxEventType.ToString());
			log_.Write("Is Partial Approval: " + tx_args.IsPartialApproval.ToString());
			log_.Write("Approved Amount: " + tx_args.ApprovedAmt.ToString("c"));
			log_.Write("Response Message: " + tx_args.RespMsg);
			log_.Write("Transaction ID: " + tx_args.TxID.ToString());
			log_.Write("Transaction Code: " + tx_args.TxnCode);
			log_.Write("Error Code: " + tx_args.ErrCode.ToString());
			log_.Write("Error Message: " + tx_args.ErrMsg);

			data_out_.event_type = (int)tx_args.TxEventType;
			data_out_.error_code = tx_args.ErrCode;
			data_out_.error_message = tx_args.ErrMsg;
			data_out_.response_message = tx_args.RespMsg;

			ConsentResults consent_results = tx_args.ConsentResult;

			log_.Write("Consent Requested: " + consent_results.ConsentRequested.ToString());
			log_.Write("Consent Created: " + consent_results.ConsentCreated.ToString());
			log_.Write("Consent ID: " + consent_results.ConsentID.ToString());
			log_.Write("Card Last Four: " + consent_results.CardLast4);
			log_.Write("Expiration Date: " + (string.IsNullOrEmpty(consent_results.ExpDate) ? "" : "****"));
			log_.Write("Error Code: " + consent_results.ErrCode.ToString());
			log_.Write("Error Message: " + consent_results.ErrMsg);

			if (consent_results.ConsentRequested == true && consent_results.ConsentCreated == true)
			{
				data_out_.consent_id = consent_results.ConsentID;
			}

			// Card and approval details come from the device's last transaction record rather than
			// from the event arguments.
			TxHist transaction = EPVerifone.LastTransaction;

			log_.Write("Aspen OK: " + transaction.AspenFunctionOK.ToString());
			log_.Write("Aspen Disconnected: " + transaction.AspenDisconnected.ToString());
			log_.Write("Aspen Response Message: " + transaction.AspenRspMsg);
			log_.Write("Aspen Error Message: " + transaction.AspenErrMsg);
			log_.Write("Transaction Approved: " + transaction.TxApproved.ToString());
			log_.Write("Transaction Entry Type: " + transaction.TxEntryTyp.ToString());
			log_.Write("Transaction ID: " + transaction.TxID.ToString());
			log_.Write("Transaction Code: " + transaction.TxnCode);
			log_.Write("Card Number: " + (string.IsNullOrEmpty(transaction.CardNum) ? "" : "********"));
			log_.Write("Card Type: " + transaction.CardType);
			log_.Write("First Name: " + (string.IsNullOrEmpty(transaction.FirstName) ? "" : "********"));
			log_.Write("Last Name: " + (string.IsNullOrEmpty(transaction.LastName) ? "" : "********"));

			data_out_.transaction_approved = transaction.TxApproved;
			data_out_.transaction_entry_type = (int)transaction.TxEntryTyp;
			data_out_.transaction_id = transaction.TxID;
			data_out_.transaction_code = transaction.TxnCode;
			data_out_.transaction_amount = transaction.Amt;
			data_out_.card_number = transaction.CardNum;
			data_out_.card_type = transaction.CardType;
			data_out_.first_name = transaction.FirstName;
			data_out_.last_name = transaction.LastName;

			// event_card_data marks results where this handler must finish the card-removed path
			// itself. These are swipe, contactless and proximity entries here, and time-out and
			// pre-sale device-code events below. For any other entry type the port is soft-closed
			// now and the card-removed signal is left to the device's callback.
			bool event_card_data = false;

			if (transaction.TxEntryTyp == TxEntryTypes.EntryTypSwipe || transaction.TxEntryTyp == TxEntryTypes.EntryTypContactless || transaction.TxEntryTyp == TxEntryTypes.EntryTypPrx)
			{
				log_.Write("Card Swiped or Contactless.");
				event_card_data = true;
			}
			else
			{
				EPVerifone.ClosePortSoft();
			}

			// CardInfo is filled only for approved or declined results; other event types leave it
			// empty.
			CardInfo = new EP_CardInfo();

			if (tx_args.TxEventType == TxEventType.EventSuccess)
			{
				log_.Write("Transaction Approved.");
				CardInfo.AccountNumber = transaction.CardNum;
				CardInfo.CardType = transaction.CardType;
				CardInfo.FirstName = transaction.FirstName;
				CardInfo.LastName = transaction.LastName;
			}
			else if (tx_args.TxEventType == TxEventType.EventDecline)
			{
				log_.Write("Transaction Declined.");
				CardInfo.AccountNumber = transaction.CardNum;
				CardInfo.CardType = transaction.CardType;
				CardInfo.FirstName = transaction.FirstName;
				CardInfo.LastName = transaction.LastName;
			}
			else if (tx_args.TxEventType == TxEventType.EventReverse)
			{
				log_.Write("Transaction Reversed.");
			}
			else if (tx_args.TxEventType == TxEventType.TxEventTimeOut)
			{
				log_.Write("Transaction Time Out.");
				event_card_data = true;
			}
			else if (tx_args.TxEventType == TxEventType.EventPreSale_DeviceCode)
			{
				log_.Write("Transaction PreSale Device Code.");
				event_card_data = true;
			}
			else if (tx_args.TxEventType == TxEventType.EventPostSale_DeviceCode)
			{
				log_.Write("Transaction PostSale Device Code.");
			}
			else
			{
				log_.Write("Transaction Error.");
			}

			log_.Write("Resume Thread.");
			// Detaching first keeps a later device message from running this handler again. The
			// event is then set so the payment method can continue.
			EPVerifone.OnDeviceMsg -= new EP_Verifone_Mod.TxHandler(OnDeviceMsg);
			event_wait_device_msg.Set();

			if (event_card_data == true)
			{
				// Calling OnCardRemoved directly closes the port and sets the card-removed event,
				// which also ends EmvPayment's wait.
				OnCardRemoved(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Soft-closes the port, detaches itself from the device's card-removed event and sets the
		/// matching reset event. It is reached either from the device or directly from OnDeviceMsg.
		/// </summary>
		void OnCardRemoved(object event_object, EventArgs event_args)
		{
			log_.Write("Card Removed Event.");

			EPVerifone.ClosePortSoft();

			log_.Write("Resume Thread.");
			EPVerifone.OnCardRemoved -= new EP_Verifone_Mod.CardRemovedHandler(OnCardRemoved);
			event_wait_card_removed.Set();
		}

		/// <summary>
		/// Asks the device to unlock and reset. A non-empty error string afterwards is logged as
		/// the failure.
		/// </summary>
		public void Cancel()
		{
			string error = string.Empty;

			log_.Write("Cancel Transaction.");
			EPVerifone.UnLockAndReset(ref error);

			if (error.Length > 0)
			{
				log_.Write("Verifone Unlock and Reset Error: " + error);
			}
			else
			{
				log_.Write("Verifone Unlock and Reset.");
			}
		}
	}
}
