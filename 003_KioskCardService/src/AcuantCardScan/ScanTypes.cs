namespace AcuantCardScan
{
	/// <summary>
	/// The card the server asks for; service_sim.txt and KioskScanType give it as an integer.
	/// </summary>
	public enum ScanType
	{
		license,
		insCard
	}

	public enum ScanStatus
	{
		failure,
		success
	}

	public enum CardScanEventType
	{
		poke,
		log
	}

	public delegate void CardScanEventHandler(object sender, CardScanEventArgs e);
}
