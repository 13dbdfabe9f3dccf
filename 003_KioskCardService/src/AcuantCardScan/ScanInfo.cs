/*
 * Holds the result of one card scan: a status, error details, per-card scan resolutions, image
 * data carried as strings, text fields read from a license or an insurance card, and a list of
 * addresses built from ScanAddr. Every string field except errorMessage starts as an empty string,
 * so readers see "" rather than null for anything that was never filled in. The class only stores
 * values; it does no parsing, formatting or checks, and whatever the producer assigns is returned
 * unchanged.
 */
using System;
using System.Collections.Generic;

namespace AcuantCardScan
{
    /// <summary>
    /// One postal address; each part starts empty, so a partly filled address still yields non-null
    /// strings.
    /// </summary>
    public class ScanAddr
    {
        private string m_street = "";
        public string street
        {
            get { return m_street; }
            set { m_street = value; }
        }

        private string m_street2 = "";
        public string street2
        {
            get { return m_street2; }
            set { m_street2 = value; }
        }

        private string m_city = "";
        public string city
        {
            get { return m_city; }
            set { m_city = value; }
        }

        private string m_state = "";
        public string state
        {
            get { return m_state; }
            set { m_state = value; }
        }

        private string m_zip = "";
        public string zip
        {
            get { return m_zip; }
            set { m_zip = value; }
        }
    }

    public class ScanInfo
    {
        /// <summary>
        /// errorMessage has no initializer, so it reads null, and errorCode reads 0, until a caller
        /// assigns them.
        /// </summary>
        string m_errorMessage;
        int m_errorCode;
        ScanType m_type;
        /// <summary>
        /// Resolutions are kept separately per card kind as 16-bit values and read 0 until set.
        /// </summary>
        Int16 m_licenseDpi;
        Int16 m_inscardDpi;

        /// <summary>
        /// Plain pass-through properties: the setters store any value, including zero or negative
        /// resolutions.
        /// </summary>
        public Int16 licenseDpi { get { return m_licenseDpi; } set { m_licenseDpi = value; } }
        public Int16 inscardDpi { get { return m_inscardDpi; } set { m_inscardDpi = value; } }
        public ScanType type { get { return m_type; } set { m_type = value; } }

        /// <summary>
        /// Defaults to failure, so a result that is never explicitly marked otherwise reads as
        /// failed.
        /// </summary>
        private ScanStatus m_status = ScanStatus.failure;
        public ScanStatus status { get { return m_status; } set { m_status = value; } }
        public string errorMessage { get { return m_errorMessage; } set { m_errorMessage = value; } }
        public int errorCode { get { return m_errorCode; } set { m_errorCode = value; } }

		// common
		private string m_image = "";
		/// <summary>
		/// Images are held as strings; no conversion happens on get or set.
		/// </summary>
		public string image { get { return m_image; } set { m_image = value; } }

		private string m_imageFace = "";
		public string imageFace { get { return m_imageFace; } set { m_imageFace = value; } }

		private string m_lname = "";
        public string lname { get { return m_lname; } set { m_lname = value; } }

        private string m_fname = "";
        public string fname { get { return m_fname; } set { m_fname = value; } }

        private string m_mi = "";
        public string mi { get { return m_mi; } set { m_mi = value; } }

        private string m_addr = "";
        public string addr { get { return m_addr; } set { m_addr = value; } }

        private string m_addrTwo = "";
        public string addrTwo { get { return m_addrTwo; } set { m_addrTwo = value; } }

        private string m_city = "";
        public string city { get { return m_city; } set { m_city = value; } }

        private string m_state = "";
        public string state { get { return m_state; } set { m_state = value; } }

        private string m_zip = "";
        public string zip { get { return m_zip; } set { m_zip = value; } }

        private string m_dob = "";
        public string dob { get { return m_dob; } set { m_dob = value; } }

        private string m_sex = "";
        public string sex { get { return m_sex; } set { m_sex = value; } }

        private string m_licExpireDate = "";
        /// <summary>
        /// Dates such as birth and expiry are kept as strings, so their format is whatever the
        /// producer wrote.
        /// </summary>
        public string licExpireDate { get { return m_licExpireDate; } set { m_licExpireDate = value; } }

        // Driver's License
        private string m_lname2D = "";
        /// <summary>
        /// This second set of name, address, date and sex fields is stored apart from the common
        /// set above; nothing here copies values between the two.
        /// </summary>
        public string lname2D { get { return m_lname2D; } set { m_lname2D = value; } }

        private string m_fname2D = "";
        public string fname2D { get { return m_fname2D; } set { m_fname2D = value; } }

        private string m_mi2D = "";
        public string mi2D { get { return m_mi2D; } set { m_mi2D = value; } }

        private string m_addr2D = "";
        public string addr2D { get { return m_addr2D; } set { m_addr2D = value; } }

        private string m_addrTwo2D = "";
        public string addrTwo2D { get { return m_addrTwo2D; } set { m_addrTwo2D = value; } }

        private string m_city2D = "";
        public string city2D { get { return m_city2D; } set { m_city2D = value; } }

        private string m_state2D = "";
        public string state2D { get { return m_state2D; } set { m_state2D = value; } }

        private string m_zip2D = "";
        public string zip2D { get { return m_zip2D; } set { m_zip2D = value; } }

        private string m_dob2D = "";
        public string dob2D { get { return m_dob2D; } set { m_dob2D = value; } }

        private string m_sex2D = "";
        public string sex2D { get { return m_sex2D; } set { m_sex2D = value; } }

        private string m_licExpireDate2D = "";
        public string licExpireDate2D { get { return m_licExpireDate2D; } set { m_licExpireDate2D = value; } }

        // Insurance
        private string m_memberID = "";
        /// <summary>
        /// Insurance fields are plain strings too, including dates and copay amounts, so no format
        /// or range is enforced here.
        /// </summary>
        public string memberID { get { return m_memberID; } set { m_memberID = value; } }

        private string m_employer = "";
        public string employer { get { return m_employer; } set { m_employer = value; } }

        private string m_insExpireDate = "";
        public string insExpireDate { get { return m_insExpireDate; } set { m_insExpireDate = value; } }

        private string m_insEffectiveDate = "";
        public string insEffectiveDate { get { return m_insEffectiveDate; } set { m_insEffectiveDate = value; } }

        private string m_copaySP = "";
        public string copaySP { get { return m_copaySP; } set { m_copaySP = value; } }

        private string m_copayOV = "";
        public string copayOV { get { return m_copayOV; } set { m_copayOV = value; } }

        private string m_groupNumber = "";
        public string groupNumber { get { return m_groupNumber; } set { m_groupNumber = value; } }

        private string m_rxBin = "";
        public string rxBin { get { return m_rxBin; } set { m_rxBin = value; } }

        private string m_rxPCN = "";
        public string rxPCN { get { return m_rxPCN; } set { m_rxPCN = value; } }

        private string m_rxGroup = "";
        public string rxGroup { get { return m_rxGroup; } set { m_rxGroup = value; } }

        /// <summary>
        /// The list starts empty rather than null, so callers can add to it directly; the setter
        /// replaces the whole list and accepts null.
        /// </summary>
        private List<ScanAddr> m_insAddr = new List<ScanAddr>();
        public List<ScanAddr> insAddr { get { return m_insAddr; } set { m_insAddr = value; } }

        private string m_payerId = "";
        public string payerId { get { return m_payerId; } set { m_payerId = value; } }

    }
}
