// Stand-in for EP.Enterprise.Vx820Lib, the Verifone Vx820 terminal SDK, which no registry serves.
// It is a plain terminal: the port opens, the device is not busy, and a payment completes on
// another thread a moment after it starts, as a card read would, with its answer computed from the
// EmvParams it was given. Only the types and members that CreditSale calls are here.
using System;
using System.Threading;

namespace EP.Enterprise.Vx820Lib
{
	public enum TxEventType
	{
		TxEventTimeOut = 1,
		EventDecline = 2,
		EventReverse = 3,
		EventPreSale_DeviceCode = 4,
		EventPostSale_DeviceCode = 5,
		EventError = 6,
		EventSuccess = 7,
	}

	public enum TxEntryTypes
	{
		EntryTypManual,
		EntryTypEmv,
		EntryTypSwipe,
		EntryTypContactless,
		EntryTypPrx,
	}

	public class EP_Error
	{
		public string SafeMessage { get; set; } = "";
	}

	public class EP_Credentials
	{
		public string AccountCode { get; set; }
		public string Token { get; set; }
	}

	public class EP_Address
	{
		public string Address1 { get; set; }
		public string Address2 { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string ZIP { get; set; }
	}

	public class EP_Person
	{
		public string Firstname { get; set; }
		public string Lastname { get; set; }
		public EP_Address BillIngAdress { get; set; }
		public string Email { get; set; }
	}

	public class EP_Amounts1
	{
		public EP_Amounts1(decimal base_amt, decimal tax_amt, decimal total_amt)
		{
			TotalAmt = total_amt;
		}

		public decimal TotalAmt { get; set; }
	}

	public class EmvParams
	{
		public bool QuickSaveCard { get; set; }
		public EP_Amounts1 Amounts { get; set; }
		public decimal TxAmount { get; set; }
		public int MerchID { get; set; }
		public EP_Person AcctHolder { get; set; }
		public EP_Person EndCustomer { get; set; }
		public string RefID { get; set; }
		public string RPGUID { get; set; }
		public string ServiceDesc { get; set; }
	}

	public class EP_CardInfo
	{
		public string AccountNumber { get; set; }
		public string CardType { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
	}

	public class ConsentResults
	{
		public bool ConsentRequested { get; set; }
		public bool ConsentCreated { get; set; }
		public int ConsentID { get; set; }
		public string CardLast4 { get; set; }
		public string ExpDate { get; set; }
		public int ErrCode { get; set; }
		public string ErrMsg { get; set; }
	}

	public class TxArgs
	{
		public TxEventType TxEventType { get; set; }
		public bool IsPartialApproval { get; set; }
		public decimal ApprovedAmt { get; set; }
		public string RespMsg { get; set; }
		public int TxID { get; set; }
		public string TxnCode { get; set; }
		public int ErrCode { get; set; }
		public string ErrMsg { get; set; }
		public ConsentResults ConsentResult { get; set; }
	}

	public class TxHist
	{
		public bool AspenFunctionOK { get; set; }
		public bool AspenDisconnected { get; set; }
		public string AspenRspMsg { get; set; }
		public string AspenErrMsg { get; set; }
		public bool TxApproved { get; set; }
		public TxEntryTypes TxEntryTyp { get; set; }
		public int TxID { get; set; }
		public string TxnCode { get; set; }
		public string CardNum { get; set; }
		public string CardType { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public decimal Amt { get; set; }
	}

	public class EP_Verifone_Mod
	{
		public delegate void TxHandler(object sender, TxArgs tx_args);
		public delegate void CardRemovedHandler(object sender, EventArgs event_args);

		public event TxHandler OnDeviceMsg;
		public event CardRemovedHandler OnCardRemoved;

		// The card the terminal reads; a card read takes this long.
		const string CARD_NUMBER = "4111111111111111";
		const string CARD_TYPE = "VISA";
		const string CARD_EXPIRY = "1230";
		const int CARD_READ_MS = 1000;

		static int next_id_ = 1000;

		readonly object lock_ = new object();
		EmvParams pending_;

		public EP_Error Err { get; } = new EP_Error();
		public EP_Credentials Credentials { get; } = new EP_Credentials();
		public string Url { get; set; }
		public bool DeviceIsBusy { get { lock (lock_) { return pending_ != null; } } }
		public TxHist LastTransaction { get; private set; }

		public bool InitComPort() { return true; }
		public bool OpenPort() { return true; }
		public bool InitMod() { return true; }
		public void ClosePortSoft() { }

		public bool InitiateEmvPayment(EmvParams emv_params)
		{
			return Initiate(emv_params, TxEntryTypes.EntryTypEmv);
		}

		public bool InitiateManualPayment(EmvParams emv_params)
		{
			return Initiate(emv_params, TxEntryTypes.EntryTypManual);
		}

		/// <summary>
		/// Ends a payment still waiting for its card; it completes at once as an error.
		/// </summary>
		public void UnLockAndReset(ref string error)
		{
			EmvParams cancelled;

			lock (lock_)
			{
				cancelled = pending_;
				pending_ = null;
			}

			if (cancelled != null)
			{
				Complete(cancelled, TxEntryTypes.EntryTypEmv, TxEventType.EventError, "Transaction cancelled");
			}
		}

		bool Initiate(EmvParams emv_params, TxEntryTypes entry_type)
		{
			lock (lock_)
			{
				pending_ = emv_params;
			}

			ThreadPool.QueueUserWorkItem(delegate
			{
				Thread.Sleep(CARD_READ_MS);

				lock (lock_)
				{
					if (pending_ != emv_params)
					{
						return;
					}

					pending_ = null;
				}

				Complete(emv_params, entry_type, TxEventType.EventSuccess, "");
			});

			return true;
		}

		void Complete(EmvParams emv_params, TxEntryTypes entry_type, TxEventType event_type, string error)
		{
			bool approved = event_type == TxEventType.EventSuccess;
			int tx_id = Interlocked.Increment(ref next_id_);
			string masked = new string('X', CARD_NUMBER.Length - 4) + CARD_NUMBER.Substring(CARD_NUMBER.Length - 4);

			ConsentResults consent = new ConsentResults();
			consent.ConsentRequested = emv_params.QuickSaveCard;
			consent.ConsentCreated = emv_params.QuickSaveCard && approved;
			consent.ConsentID = consent.ConsentCreated ? tx_id : 0;
			consent.CardLast4 = consent.ConsentCreated ? CARD_NUMBER.Substring(CARD_NUMBER.Length - 4) : "";
			consent.ExpDate = consent.ConsentCreated ? CARD_EXPIRY : "";
			consent.ErrMsg = "";

			TxArgs tx_args = new TxArgs();
			tx_args.TxEventType = event_type;
			tx_args.ApprovedAmt = approved ? emv_params.TxAmount : 0M;
			tx_args.RespMsg = approved ? "APPROVED " + emv_params.RefID : error;
			tx_args.TxID = tx_id;
			tx_args.TxnCode = approved ? tx_id.ToString("D6") : "";
			tx_args.ErrCode = approved ? 0 : (int)event_type;
			tx_args.ErrMsg = error;
			tx_args.ConsentResult = consent;

			TxHist transaction = new TxHist();
			transaction.AspenFunctionOK = true;
			transaction.AspenRspMsg = tx_args.RespMsg;
			transaction.AspenErrMsg = error;
			transaction.TxApproved = approved;
			transaction.TxEntryTyp = entry_type;
			transaction.TxID = tx_id;
			transaction.TxnCode = tx_args.TxnCode;
			transaction.CardNum = masked;
			transaction.CardType = CARD_TYPE;
			transaction.FirstName = emv_params.AcctHolder.Firstname;
			transaction.LastName = emv_params.AcctHolder.Lastname;
			transaction.Amt = tx_args.ApprovedAmt;
			LastTransaction = transaction;

			OnDeviceMsg?.Invoke(this, tx_args);
			OnCardRemoved?.Invoke(this, EventArgs.Empty);
		}
	}
}
