/*
 * Holds the service's shared fixed values and one date helper. The values are the version number,
 * the tag and attribute names for configuration, scan, payment, receipt, label and version data,
 * fixed file and folder paths, a maintenance password, a default maintenance URI and one timer
 * interval. Everything except ConvertDate is a const, so each value is fixed when the assembly is
 * built and is copied into any code that refers to it; a changed value reaches that code only once
 * it is rebuilt. ConvertDate uses none of the constants and keeps no state.
 */
using System;
using System.Linq;

namespace KioskCardService
{
	/// <summary>
	/// Static, so it cannot be instantiated or inherited; its members are reached through the class
	/// name.
	/// </summary>
	public static class KioskConstants
	{
		//	SW Version Constants (defined in KioskConstants.cs)
		public const Int32 SERVICE_VERSION		= 239020;
        /// <summary>
        /// SERVICE_VERSION equals MAJOR_VERSION * 1000 + MINOR_VERSION, that is 239 * 1000 + 20 =
        /// 239020. Nothing in the code derives one from the others, so changing the major or minor
        /// number means editing SERVICE_VERSION by hand to keep them in step. A minor number of
        /// 1000 or more would spill into the major part.
        /// </summary>
        private const Int16 MAJOR_VERSION		= 239;
        private const Int16 MINOR_VERSION		= 20;

		//	Initial Configuration Settings Loaded From File

        // Recognized tags from configuration file
        public const String tagOCRInfo				= "ocr_info";
        public const String tagKioskId				= "kioskId";
		public const String tagLogVerboseLevel		= "logVerboseLevel";

        /// <summary>
        /// These five tick tags share one naming pattern and differ only in their prefix; the code
        /// here records just the key strings, not any interval values or units.
        /// </summary>
        public const String tagFileAlarmTick		= "fileAlarmTick";
        public const String tagAutoScanTick			= "autoScanTick";
        public const String tagScanResetTick		= "scanResetTick";
		public const String tagNoNetworkTick		= "noNetworkTick";
		public const String tagUpdateCheckTick		= "updateCheckTick";

		public const String tagCleanupEnabled		= "cleanupEnabled";
        public const String tagSimulatorMode		= "simulatorMode";
        public const String tagLogPath				= "logPath";

        /// <summary>
        /// The identifier and the stored string differ in casing ("Uri" against "URI"), so a search
        /// for the literal key has to use the string's spelling.
        /// </summary>
        public const String tagPostUriScanQuery		= "postURIScanQuery";	//	Location of card reader web service app
        public const String tagPostUriScanPost		= "postURIScanPost";	//	Location to send rescan requests
        public const String tagPostUriScanPoke		= "postURIScanPoke";	//	Location to ping CardReader back on return from kiosk session
        public const String tagPostUriError			= "postURIError";
        public const String tagPostUriEPGrab		= "postURIEPGrab";
        public const String tagPostUriEPResult		= "postURIEPResult";
		public const String tagPostUriEPError		= "postURIEPError";
        /// <summary>
        /// From here down the strings drop the "URI" part that the identifiers keep, so
        /// "postReceiptGrab" is the key for tagPostUriReceiptGrab. Look up the string, not the
        /// constant name, when matching entries by hand.
        /// </summary>
        public const String tagPostUriReceiptGrab	= "postReceiptGrab";
		public const String tagPostUriReceiptError	= "postReceiptError";
		public const String tagPostUriUpdateStatus	= "postUpdateStatus";
		public const String tagPostUriMaint			= "postMaint";
		public const String tagPostUriLabelGrab 	= "postLabelGrab";

        public const String tagEPPath				= "epPath";
        public const String tagEPCancelPath			= "epCancelPath";
        public const String tagEPMode				= "epMode";
        public const String tagEPE2E				= "epE2E";

		/// <summary>
		/// The identifier says OpenEdgeCloudId but the key is only "cloudId".
		/// </summary>
		public const String tagOpenEdgeCloudId		= "cloudId";
		public const String tagReceiptPath			= "receiptPath";
		public const String tagSimScanPath			= "simScanPath";
		public const String tagLabelPath			= "labelPath";

        public const String tagPrinterName			= "printerName";
        public const String tagPrinterDiskFile		= "printerDiskFile";
        public const String tagLabelPrinterName		= "labelPrinterName";
        public const String tagEncoderQuality		= "encoderQuality";
        public const String tagLicenseDPI			= "licenseDpi";
        public const String tagInscardDPI			= "inscardDpi";

        public const String tagInfoUriVersionFile	= "infoURIVersionFile";
        public const String tagInfoUriServicePackage= "infoURIServicePackage";
        public const String tagInfoUriKioskAppPackage="infoURIKioskAppPackage";
        public const String tagUpdateCheckTime		= "updateCheckTime";
        public const String tagKioskAppVersionFilePath = "appVersionFilePath";
		public const String tagTestUpdatePath		= "testUpdatePath";
		public const String tagInfoUriTestServicePackage = "infoURITestServicePackage";

		//	KioskScanQuery - POST Scan Query
		//	request a new ocr retrieval for this machine from the server
		//	occurs when the service can't read a document
		public const String tagKioskScanQuery				= "KioskScanQuery";
        public const String tagKioskScanQueryResult			= "KioskScanQueryResult";	//	result of this request
        public const String tagKioskScanType				= "KioskScanType";
		public const String tagKioskScanGUID				= "KioskScanGUID";		//	to etag the ocr message and cache current request ID temporarily
        public const String tagKioskScanSessionId			= "KioskScanSessionId";	//	server response for this transaction

		//	KioskPaymentQuery - POST Payment Query
		public const String tagKioskPaymentQuery				= "KioskPaymentQuery";
        public const String tagKioskPaymentQueryResult			= "KioskPaymentQueryResult";	//	result of this request
        public const String tagKioskPaymentGUID					= "KioskPaymentGUID";		//	to etag the message and cache current request ID temporarily
        public const String tagKioskPaymentSessionId			= "KioskPaymentSessionId";	//	server response for this transaction


		// Kiosk GardaTro Credentials
		public const String tagKioskGardaTroEnvironment			= "KioskGardaTroEnvironment";
		public const String tagKioskGardaTroAccount				= "KioskGardaTroAccount";
		public const String tagKioskGardaTroToken				= "KioskGardaTroToken";

		// Client GardaTro Credentials
		public const String tagKioskGardaTroMerchant				= "KioskGardaTroMerchant";
		public const String tagKioskGardaTroSessionKey			= "KioskGardaTroSessionKey";
		public const String tagKioskGardaTroRefId				= "KioskGardaTroRefId";

		// Client GardaTro Transaction Parameters
		public const String tagKioskGardaTroFirstName			= "KioskGardaTroFirstName";
		public const String tagKioskGardaTroLastName				= "KioskGardaTroLastName";
		public const String tagKioskGardaTroAmount				= "KioskGardaTroAmount";
		public const String tagKioskGardaTroCity					= "KioskGardaTroCity";
		public const String tagKioskGardaTroState				= "KioskGardaTroState";
		public const String tagKioskGardaTroZip					= "KioskGardaTroZip";
		public const String tagKioskGardaTroAddress1				= "KioskGardaTroAddress1";
		public const String tagKioskGardaTroAddress2				= "KioskGardaTroAddress2";
		public const String tagKioskGardaTroPaperless			= "KioskGardaTroPaperless";
		public const String tagKioskGardaTroSuccessRedirect		= "KioskGardaTroSuccessRedirect";
		public const String tagKioskGardaTroFailRedirect			= "KioskGardaTroFailRedirect";

		//	KioskReceiptQuery - POST Payment Receipt Query
		//	occurs when the gardatro makes a payment
		public const String tagKioskReceiptQuery					= "KioskReceiptQuery";
        /// <summary>
        /// Every receipt tag uses the "KioskReceipt" prefix followed by the field name, so each key
        /// matches its identifier without the leading "tag".
        /// </summary>
        public const String tagKioskReceiptQueryResult				= "KioskReceiptQueryResult";
        public const String tagKioskReceiptPracticeName			= "KioskReceiptPracticeName";
        public const String tagKioskReceiptPracticeAddress1			= "KioskReceiptPracticeAddress1";
        public const String tagKioskReceiptPracticeAddress2			= "KioskReceiptPracticeAddress2";
        public const String tagKioskReceiptPracticeAddress3			= "KioskReceiptPracticeAddress3";
        public const String tagKioskReceiptPracticePhone			= "KioskReceiptPracticePhone";
        public const String tagKioskReceiptTransactionDateTime		= "KioskReceiptTransactionDateTime";
        public const String tagKioskReceiptTotal					= "KioskReceiptTotal";

        public const String tagKioskReceiptCardType					= "KioskReceiptCardType";
        public const String tagKioskReceiptPatientName				= "KioskReceiptPatientName";
		public const String tagKioskReceiptCardholderName			= "KioskReceiptCardholderName";
        public const String tagKioskReceiptCardNumber				= "KioskReceiptCardNumber";
        public const String tagKioskReceiptTransactionId			= "KioskReceiptTransactionId";
        public const String tagKioskReceiptApprovalCode				= "KioskReceiptApprovalCode";
        public const String tagKioskReceiptAID						= "KioskReceiptAID";
        public const String tagKioskReceiptTVR						= "KioskReceiptTVR";
        public const String tagKioskReceiptTSI						= "KioskReceiptTSI";
        public const String tagKioskReceiptAC						= "KioskReceiptAC";

        public const String tagKioskReceiptARC						= "KioskReceiptARC";
        public const String tagKioskReceiptMerchantId				= "KioskReceiptMerchantId";
        public const String tagKioskReceiptPaymentType				= "KioskReceiptPaymentType";
        public const String tagKioskReceiptTransactionType			= "KioskReceiptTransactionType";
        public const String tagKioskReceiptTerminalId				= "KioskReceiptTerminalId";
        public const String tagKioskReceiptEntryLegend				= "KioskReceiptEntryLegend";
		public const String tagKioskReceiptEntryMethod				= "KioskReceiptEntryMethod";
		public const String tagKioskReceiptApplicationName			= "KioskReceiptApplicationName";

		public const String tagKioskReceiptTransactionCounter		= "KioskReceiptTransactionCounter";
        public const String tagKioskReceiptValidationCode			= "KioskReceiptValidationCode";
        public const String tagKioskReceiptVerbiage					= "KioskReceiptVerbiage";

		//	KioskLabelQuery - POST Label Query
		public const String tagKioskLabelQuery			    = "KioskLabelQuery";
        public const String tagKioskLabelQueryResult	    = "KioskLabelQueryResult";
        public const String tagKioskLabelTodaysDate		    = "KioskLabelTodaysDate";
        public const String tagKioskLabelAccountNumber		= "KioskLabelAccountNumber";
        public const String tagKioskLabelDob				= "KioskLabelDob";
        public const String tagKioskLabelInsurance			= "KioskLabelInsurance";
        public const String tagKioskLabelPatientName		= "KioskLabelPatientName";

        //	KioskScanPost - POST Scanner Data
        public const String tagKioskScanPost				= "KioskScanPost";	//	perform a scanner data POST operation without any other ado.

		/// <summary>
		/// These card-data tags are short PascalCase words. tagZip ("Zip") and tagInsAddrZip
		/// ("zip") differ only in letter case, so they stay distinct only under a case-sensitive
		/// comparison.
		/// </summary>
		public const String tagFName	= "FirstName";
        public const String tagLName	= "LastName";
        public const String tagDOB		= "Dob";
        public const String tagZip		= "Zip";
        public const String tagImage	= "Image";

        public const String tagMemberID	= "MemberID";
        public const String tagEmployer	= "Employer";

        public const String tagExpireDate		= "ExpireDate";
		public const String tagEffectiveDate	= "EffectiveDate";
        public const String tagCopaySP			= "CopaySpecialty";
        public const String tagCopayOV			= "CopayOfficeVisit";

        public const String tagGroupNumber		= "GroupNumber";
        public const String tagRxBin			= "RxBin";
        public const String tagRxPCN			= "RxPCN";
        public const String tagRxGroup			= "RxGroup";
        /// <summary>
        /// Unlike its PascalCase neighbours this key is all lowercase ("payerid"), and the exact
        /// casing is part of the string.
        /// </summary>
        public const String tagPayerId			= "payerid";

        public const String tagInsAddr			= "ins_addr";	//	container tag
        /// <summary>
        /// The address part names are plain lowercase words. State and zip also appear elsewhere in
        /// this class with different casing or prefixes.
        /// </summary>
        public const String tagInsAddrStreet	= "street";
        public const String tagInsAddrStreet2	= "street2";
        public const String tagInsAddrCity		= "city";
        public const String tagInsAddrState		= "state";
        public const String tagInsAddrZip		= "zip";

        public const String tagKioskScanPostResult = "KioskScanPostResult";
		//	detailed parameter descriptions as derived from input card data

		public const String attrValue	= "value";

		/// <summary>
		/// Three names for version data: a root name plus one entry name for the service and one
		/// for the kiosk app.
		/// </summary>
		public const String tagVersionRoot		= "KioskVersion";
		public const String tagVersionService	= "Service";
		public const String tagVersionKioskApp	= "KioskApp";

		//	Static "legacy" paths
		public const String staticLogPath		= @"c:\norrimex\ocr_service\";
		/// <summary>
		/// A bare file name with no folder. Used on its own, .NET resolves it against the process's
		/// current directory, not against staticLogPath.
		/// </summary>
		public const String startupLogPath		= "startupLog.txt";

		/// <summary>
		/// Bare file name like startupLogPath. It resolves relative to the current directory unless
		/// a folder is put in front of it.
		/// </summary>
		public const String updateHistoryLogPath	= "updateHistory.xml";

		//	service retains some system state between reboots.  This information is added to the retained file stateCachePath.
		public const String stateCachePath		= "stateCache.xml";		//	System state retention file

		/// <summary>
		/// Verbatim folder path ending in a backslash, ready for a flag file name such as
		/// sysadminFlagVerbosity to be appended.
		/// </summary>
		public const String sysadminFlagPath		= @"c:\velranex\";

		//	for now, we only use the sysadminFlagVerbosity flag for determining if verbose logging should be enabled (Log all OCR)
		public const String sysadminFlagVerbosity	= "kiosk_debug_enabled";

		//	Update history file tags
		public const String tagUpdateHistory	= "UpdateHistory";
		public const String tagUpdate			= "Update";
		/// <summary>
		/// Attribute names for each update entry. attrDownloadSuccess and attrInstallSuccess store
		/// just "download" and "install", without the "Success" in their identifiers.
		/// </summary>
		public const String attrDate			= "date";
		public const String attrItem			= "item";
		public const String attrDownloadSuccess = "download";
		public const String attrInstallSuccess	= "install";

		public const String	maintPassword		= "MAINTENANCE_PASSWORD_PLACEHOLDER";	//	this is a very low security thing to prevent users from messing with maintenance mode

		public const String tagShutdownForUpdate = "ShutdownForUpdate";

        //	Local resource path for where to find POST_MAINT_URI
        public const String postMaintURIDefault		= "https://www.medentmobile.example/portal/kiosk_maintenance_onoff.php?";

        //	Timing Constants
		public const Int16	maintModeRetryTick		= 30000;

		/// <summary>
		/// Verbatim folder path with a trailing backslash, so a file name can be concatenated
		/// directly.
		/// </summary>
		public const String bin2Directory	= @"c:\ghb\bin2\";

		/// <summary>
		/// Normalizes a date string to the fixed eight-digit yyyyMMdd form. An empty string comes
		/// back unchanged, a parseable string comes back reformatted, and an unparseable one
		/// throws. A time-of-day part in the input is parsed but dropped from the output.
		/// </summary>
		public static String ConvertDate(String date)
		{
			// Only the empty string short-circuits. A null argument fails here with a
			// NullReferenceException, because Length is read before any parse, and whitespace-only
			// input goes on to TryParse.
			if (date.Length == 0)
				return date;

			DateTime	parsedTime;

			// TryParse without a culture argument uses the current culture, so an ambiguous
			// day/month order such as "01/02" is read differently on machines with different
			// regional settings.
			if (!DateTime.TryParse(date, out parsedTime))
			{
				// Any unparseable input, including text that looks like a date but is invalid in
				// the current culture, ends up here. The given string becomes the exception's
				// parameter name, not its message.
				throw new ArgumentOutOfRangeException("Invalid date!");
			}
				

			// The format pads the month and day to two digits each after a four-digit year, so
			// month 7 and day 3 give "07" and "03". The result is always eight digits for years
			// 1000 through 9999.
			return parsedTime.ToString("yyyyMMdd");
		}


	}
}
