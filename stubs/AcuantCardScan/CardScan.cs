// Stand-in for CardScan, which drives the ID scanner through its maker's SDK; neither the SDK nor the
// device can be had here. Its tray is a folder "tray" beside the front image path. A card is an
// image file there (*.jpg) with a text file of the same name (*.txt) holding ScanInfo field=value
// lines, such as "fname=Eric". Only the members the card service calls are here.
using System;
using System.IO;
using System.Linq;

namespace AcuantCardScan
{
	public class CardScan
	{
		private string m_frontPath;
		private string m_trayPath;
		private string m_cardText = "";

		public event CardScanEventHandler PokeEvent;
		public event CardScanEventHandler LogEvent;

		public CardScan(string frontPath, string backPath, string returnPath)
		{
			m_frontPath = frontPath;
			m_trayPath = Path.Combine(Path.GetDirectoryName(frontPath), "tray");
		}

		/// <summary>
		/// Nonzero while the tray folder exists.
		/// </summary>
		public short IsScannerValid { get { return (short)(Directory.Exists(m_trayPath) ? 1 : 0); } }

		/// <summary>
		/// Nonzero while a card waits in the tray.
		/// </summary>
		public short PaperInTray { get { return (short)(WaitingCard() != null ? 1 : 0); } }

		public void CreateSDKObjects()
		{
			Log("Scanner tray: " + m_trayPath);
		}

		public bool InitSDKObjects()
		{
			return IsScannerValid != 0;
		}

		/// <summary>
		/// Moves the waiting card's image to the front image path and sets info.image.
		/// </summary>
		public void StartScan(ref ScanInfo info, bool duplex)
		{
			string card = WaitingCard();

			if (card == null)
			{
				Fail(info, -1, "No card in tray");
				return;
			}

			File.Delete(m_frontPath);
			File.Move(card, m_frontPath);
			m_cardText = Path.ChangeExtension(card, ".txt");
			info.image = m_frontPath;
			Log("Scanned " + card + " to " + m_frontPath);

			PokeEvent?.Invoke(this, new CardScanEventArgs(CardScanEventType.poke));
		}

		public void ProcessLicenseScan(ref ScanInfo info)
		{
			ProcessScan(info);
		}

		public void ProcessInsCardScan(ref ScanInfo info)
		{
			ProcessScan(info);
		}

		public void Cleanup()
		{
			Log("Scanner released");
		}

		/// <summary>
		/// Fills the ScanInfo from the scanned card's text; an unknown field fails the scan.
		/// </summary>
		private void ProcessScan(ScanInfo info)
		{
			if (!File.Exists(m_cardText))
			{
				Fail(info, -2, "No card data");
				return;
			}

			foreach (string line in File.ReadAllLines(m_cardText).Where(l => l.Contains("=")))
			{
				string field = line.Substring(0, line.IndexOf('='));
				System.Reflection.PropertyInfo property = typeof(ScanInfo).GetProperty(field);

				if (property == null || property.PropertyType != typeof(string))
				{
					Fail(info, -3, "Unknown card field " + field);
					return;
				}
				property.SetValue(info, line.Substring(field.Length + 1));
			}

			File.Delete(m_cardText);
			info.status = ScanStatus.success;
			info.errorCode = 0;
			Log("Processed " + info.type.ToString() + " scan");
		}

		private string WaitingCard()
		{
			return Directory.Exists(m_trayPath) ? Directory.GetFiles(m_trayPath, "*.jpg").FirstOrDefault() : null;
		}

		private void Fail(ScanInfo info, int errorCode, string message)
		{
			info.status = ScanStatus.failure;
			info.errorCode = errorCode;
			info.errorMessage = message;
			Log(message);
		}

		private void Log(string message)
		{
			LogEvent?.Invoke(this, new CardScanEventArgs(CardScanEventType.log, message));
		}
	}
}
