namespace KioskCardService
{
	/// <summary>
	/// Log levels, in the order Log compares them: an entry is written when its level is at or below
	/// the log's setting. The config gives the setting as an integer.
	/// </summary>
	public enum VerboseLevel
	{
		alwaysLog,
		verboseLog,
		verboseLogWithPHI
	}

	/// <summary>
	/// Scanner state posted to the server by KioskError, as its name.
	/// </summary>
	public enum OCRErrorState
	{
		no_error,
		scanner_disconnected
	}

	/// <summary>
	/// Printer state posted to the server by KioskReceiptError, as its name.
	/// </summary>
	public enum PrinterErrorState
	{
		invalid_printer,
		invalid_printer_exception
	}

	/// <summary>
	/// What an update replaced; updateHistory.xml stores it by name.
	/// </summary>
	public enum UpdateItemType
	{
		Invalid,
		App,
		Service
	}

	/// <summary>
	/// The job a trigger file starts.
	/// </summary>
	public enum FileAlarmType
	{
		simscan,
		gardatro,
		gardatro_cancel,
		receipt,
		label
	}

	/// <summary>
	/// Sale outcomes as DataOut.event_type carries them: CreditSale copies the terminal's event type
	/// there, and the terminal reports an approval as 7 and a time-out as 1.
	/// </summary>
	public enum EventType
	{
		evtTimeout = 1,
		evtTransAppr = 7
	}
}
