/*
 * Response object that is serialized to JSON, encrypted and written back on the pipe. The main
 * loop copies the request identifiers in, and CreditSale fills in the transaction result.
 */
namespace GardaTroService
{
	public class DataOut
	{
		public int tracker_id { get; set; }
		public int patient_id { get; set; }
		public int encounter_id { get; set; }
		public int payment_field { get; set; }
		public bool manual_entry { get; set; }
		public bool save_card_on_file { get; set; }
		public string gardatro_account { get; set; }
		public string gardatro_token { get; set; }
		/// <summary>
		/// Set to -1 before each sale and overwritten only when a device message arrives, so -1
		/// means no result was reported.
		/// </summary>
		public int event_type { get; set; }
		public int error_code { get; set; }
		public string error_message { get; set; }
		public string response_message { get; set; }
		public bool transaction_approved { get; set; }
		public int transaction_entry_type { get; set; }
		public int transaction_id { get; set; }
		public string transaction_code { get; set; }
		public decimal transaction_amount { get; set; }
		public int consent_id { get; set; }
		public string card_number { get; set; }
		public string card_type { get; set; }
		public string first_name { get; set; }
		public string last_name { get; set; }
		public string service_message { get; set; }
		/// <summary>
		/// Holds the whole log text for this request, UTF-8 encoded and then Base64.
		/// </summary>
		public string service_log { get; set; }
	}
}
