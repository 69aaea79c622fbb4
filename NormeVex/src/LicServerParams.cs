/*
 * Stores the licence server's settings and persists them as XML at PathFileName. Load reads the
 * file if it exists, or otherwise builds defaults. It then repairs an empty language code or a
 * non-positive page size and caches the result in LastLoadedInstance, whose getter calls Load on
 * first access. WulimaSettings maps to and from a settings object, folding an inactive web UI into
 * a port of 0. Save writes this instance back and returns 1 on success, or 0 after logging the
 * error.
 */
using log4net;

using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

using NormeVex.LicenceFile;

namespace NormeVex
{
	[Serializable]
	public class LicServerParams
	{
		public const int DEFAULT_WEBUI_ITEMSPERPAGE = 15;

		public const string DEFAULT_WEBUI_LANGUAGEISOCODE = "DE";

		internal const int DEFAULT_PORT_NR_WEB_SRV = 4141;

		private static LicServerParams m_lastLoadedInstance;

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private string m_webUiLanguageIsoCode = DEFAULT_WEBUI_LANGUAGEISOCODE;

		public LicServerParams()
		{
			PortNr = LicenceManager.DEFAULT_PORT_NR;
			SerialNumber = string.Empty;
			LicenceSource = LicFileSource.LannozoKey;
			LicenceKey = string.Empty;
			// The field initializer sets the language code without passing through the setter, so
			// the culture is built here; otherwise WebUiCulture would stay null until the code
			// changes.
			WebUiCulture = new CultureInfo(WebUiLanguageIsoCode);
		}

		[XmlIgnore]
		public static LicServerParams LastLoadedInstance
		{
			get
			{
				if (m_lastLoadedInstance == null)
					Load();

				return m_lastLoadedInstance;
			}

			private set
			{
				m_lastLoadedInstance = value;
			}
		}

		[XmlIgnore]
		public static string PathFileName
		{
			get
			{
				string fileName = WuLiTools.Application.ApplicationContext.ApplicationFileNameBuilder.GetFileName("LicSrv", "config");

				return Path.Combine(WuLiTools.LannozoFolders.Instance.AllUsersLannozoAppApplicationData, fileName);
			}
		}

		public string LicenceKey { get; set; }

		public LicFileSource LicenceSource { get; set; }

		public int PortNr { get; set; }

		public string SerialNumber { get; set; }

		[XmlIgnore]
		public CultureInfo WebUiCulture { get; private set; }

		public string WebUiLanguageIsoCode
		{
			get
			{
				return m_webUiLanguageIsoCode;
			}
			set
			{
				// The culture is rebuilt only on a change. A name CultureInfo does not know makes
				// it throw, leaving the new code stored but the old culture in place.
				if (m_webUiLanguageIsoCode != value)
				{
					m_webUiLanguageIsoCode = value;
					WebUiCulture = new CultureInfo(m_webUiLanguageIsoCode);
				}
			}
		}

		public int WebUiItemsPerPage { get; set; } = DEFAULT_WEBUI_ITEMSPERPAGE;
		public int WebUIPort { get; set; } = DEFAULT_PORT_NR_WEB_SRV;
		public bool WebUiShowUtcTime { get; set; } = true;

		[XmlIgnore]
		public WulimaSettings WulimaSettings
		{
			get
			{
				return new WulimaSettings
				{
					SerialNumber = this.SerialNumber,
					LicenceKey = this.LicenceKey,
					LicenceSource = this.LicenceSource,
					PortNr = this.PortNr,
					WebUIActive = this.WebUIPort > 0,
					WebUIPort = this.WebUIPort
				};
			}

			set
			{
				this.SerialNumber = value.SerialNumber;
				this.LicenceKey = value.LicenceKey;
				this.LicenceSource = value.LicenceSource;
				this.PortNr = value.PortNr;

				// An inactive web UI is stored as port 0, so the getter reports it as inactive
				// again; e.g. WebUIActive false with port 4141 saves 0 and reads back as inactive,
				// port 0.
				this.WebUIPort = value.WebUIActive ? value.WebUIPort : 0;
			}
		}

		public static LicServerParams Load()
		{
			LicServerParams instance = null;

			string fileName = PathFileName;
			if (File.Exists(fileName))
			{
				XmlSerializer x = new XmlSerializer(typeof(LicServerParams));

				using (FileStream file = new FileStream(fileName, FileMode.Open))
				using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings() { XmlResolver = null }))
				{
					instance = (LicServerParams)x.Deserialize(reader);

					if (instance == null)
						instance = new LicServerParams();


					// An empty language element deserializes to "" and is reset to "DE", while a
					// missing one keeps the initializer's value. Likewise, a page size of 0 or
					// less becomes 15.
					instance.WebUiLanguageIsoCode = (!string.IsNullOrEmpty(instance.WebUiLanguageIsoCode)) ?
													 instance.WebUiLanguageIsoCode : DEFAULT_WEBUI_LANGUAGEISOCODE;

					instance.WebUiItemsPerPage = (instance.WebUiItemsPerPage > 0) ?
												  instance.WebUiItemsPerPage : DEFAULT_WEBUI_ITEMSPERPAGE;
				}
			}
			else
			{
				instance = new LicServerParams();
			}

			LastLoadedInstance = instance;

			return instance;
		}

		public int Save()
		{
			return Save(PathFileName);
		}

		private int Save(string sFileName)
		{
			int retVal = 0;

			try
			{
				XmlSerializer x = new XmlSerializer(typeof(LicServerParams));
				FileStream s = new FileStream(sFileName, FileMode.Create);
				x.Serialize(s, this);
				s.Close();

				retVal = 1;
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}

			return retVal;
		}
	}
}
