/*
 * Carries the decrypted request. Newtonsoft.Json fills these properties from JSON keys matching
 * their names, and CreditSale reads the amount, credentials, merchant and billing fields from it.
 */
namespace GardaTroService
{
	public class DataIn
	{
		public bool test_mode { get; set; }
		public int tracker_id { get; set; }
		public int patient_id { get; set; }
		public int encounter_id { get; set; }
		public int payment_field { get; set; }
		public bool manual_entry { get; set; }
		public bool save_card_on_file { get; set; }
		public string environment { get; set; }
		public string account_code { get; set; }
		public string token { get; set; }
		/// <summary>
		/// Parsed to an int by CreditSale; non-numeric text stops the sale.
		/// </summary>
		public string merchant_id { get; set; }
		public string ref_id { get; set; }
		/// <summary>
		/// Text that may include dollar signs, commas and spaces, which CreditSale strips before
		/// parsing. It is not parsed at all for card-save requests.
		/// </summary>
		public string amount { get; set; }
		public string first_name { get; set; }
		public string last_name { get; set; }
		public string address_1 { get; set; }
		public string address_2 { get; set; }
		public string city { get; set; }
		public string state { get; set; }
		public string zip { get; set; }
		public string practice_name { get; set; }
		public string practice_address_1 { get; set; }
		public string practice_address_2 { get; set; }
		public string practice_phone { get; set; }
	}
}
