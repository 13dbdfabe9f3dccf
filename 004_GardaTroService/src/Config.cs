/*
 * Loads the service's cipher-direction settings and its version string from two fixed XML files,
 * keeping the current values when a file is missing. Read runs ReadConfig and then ReadVersion.
 * ReadConfig stores the raw DataInMode and DataOutMode texts, then calls the CypherModeIn and
 * CypherModeOut setters, which turn those texts into enum values. The mode fields are static, so
 * every Config instance sees the last values read.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Security.Cryptography;

namespace GardaTroService
{
	class Config
	{
		public enum CypherMode
		{
			CBC,
			CTR
		}

		public bool DebugMode { get { return Debugger.IsAttached; } }

		/// <summary>
		/// Raw mode text as read from the file. Only "CBC" and "CTR" are mapped to modes; any other
		/// text leaves the current mode unchanged.
		/// </summary>
		private static string cypher_data_in_ = "CTR";
		private static string cypher_data_out_ = "CBC";
		private static CypherMode cypher_mode_in_ = CypherMode.CTR;
		private static CypherMode cypher_mode_out_ = CypherMode.CBC;

		public Config() { }

		/// <summary>
		/// The setter does not use the assigned value and takes the mode from cypher_data_in_
		/// instead. For example, the text "CBC" gives CypherMode.CBC, while "cbc" matches no case
		/// and the mode is kept.
		/// </summary>
		public CypherMode CypherModeIn { get { return cypher_mode_in_; } set { switch (cypher_data_in_) { case "CBC": cypher_mode_in_ = CypherMode.CBC; break; case "CTR": cypher_mode_in_ = CypherMode.CTR; break; } } }
		public CypherMode CypherModeOut { get { return cypher_mode_out_; } set { switch (cypher_data_out_) { case "CBC": cypher_mode_out_ = CypherMode.CBC; break; case "CTR": cypher_mode_out_ = CypherMode.CTR; break; } } }

		private const string GARDATRO_CONFIG_FILE = @"C:\norrimex\GardaTro\GardaTroConfig.ini";
        private const string XML_GARDATRO_CONFIG = @"GardaTroConfig";
		private const string XML_DATA_IN_MODE = @"DataInMode";
		private const string XML_DATA_OUT_MODE = @"DataOutMode";

		public void ReadConfig()
		{
			if (File.Exists(GARDATRO_CONFIG_FILE))
			{
				XmlDocument xdoc = new XmlDocument();
				// With a null resolver, external resources referenced by the file are not fetched
				// during Load.
				xdoc.XmlResolver = null;

				xdoc.Load(GARDATRO_CONFIG_FILE);

				// Only direct children of the GardaTroConfig root are read; if the file is absent
				// the defaults CTR in and CBC out remain.
				XmlNodeList xnl = xdoc.DocumentElement.SelectNodes("/" + XML_GARDATRO_CONFIG + "/child::node()");

				foreach (XmlNode xn in xnl)
				{
					switch (xn.Name)
					{
 						case XML_DATA_IN_MODE: cypher_data_in_ = xn.InnerText; break;
 						case XML_DATA_OUT_MODE: cypher_data_out_ = xn.InnerText; break;
					}
				}

				// These self-assignments only trigger the setters, which convert the stored text
				// into mode values. They must come after the loop so that the newly read text is
				// used.
				CypherModeIn = cypher_mode_in_;
				CypherModeOut = cypher_mode_out_;
			}
		}

		private const string GARDATRO_VERSION_FILE = @"C:\norrimex\GardaTro\GardaTroService\ServiceVersion.xml";
		private const string XML_GARDATRO_SERVICE = @"GardaTroService";
		private const string XML_GARDATRO_VERSION = @"Version";

		private string service_version_ = "";

		public void ReadVersion()
		{
			if (File.Exists(GARDATRO_VERSION_FILE))
			{
				XmlDocument xdoc = new XmlDocument();
				xdoc.XmlResolver = null;

				xdoc.Load(GARDATRO_VERSION_FILE);

				XmlNodeList xnl = xdoc.DocumentElement.SelectNodes("/" + XML_GARDATRO_SERVICE + "/child::node()");

				foreach (XmlNode xn in xnl)
				{
 					// If there are several Version children, the last one wins; with none,
 					// ServiceVersion stays empty.
 					if (xn.Name == XML_GARDATRO_VERSION)
					{
 						service_version_ = xn.InnerText;
					}
				}
			}
		}

		public string ServiceVersion { get { return service_version_; } }

		public void Read()
		{
			ReadConfig();
			ReadVersion();
		}
	}
}
