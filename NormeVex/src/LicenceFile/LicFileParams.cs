using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using WuLiTools;

namespace NormeVex.LicenceFile
{

    /// <summary>
    /// LicFileParams
    /// </summary>
    [Serializable()]
    public class LicFileParams
	{

		/// <summary>
		/// Gets/sets CheckSumm. 
		/// </summary>
		/// <returns></returns>
		public string CheckSumm{get;set;}
		/// <summary>
		/// Gets/sets LicenceCount. 
		/// </summary>
		/// <returns></returns>
		public int LicenceCount{get;set;}
		/// <summary>
		/// Gets/sets SerialNumber. 
		/// </summary>
		/// <returns></returns>
		public string SerialNumber{get;set;}

        /// <summary>
        /// Standardkonstruktor
        /// </summary>
        public LicFileParams() 
        {
            this.LicenceCount = 0;
            this.SerialNumber = string.Empty;
            this.CheckSumm = string.Empty;
        }
        /// <summary>
        /// Part-Konstruktor
        /// </summary>
        /// <param name="cnLic">Lizenzanzahl</param>
        /// <param name="sSerNr">Seriennummer</param>
        public LicFileParams(int cnLic, string sSerNr)
        {
            this.LicenceCount = cnLic;
            this.SerialNumber = sSerNr;

            this.GenerateChkSum();
        }
        /// <summary>
        /// Erzeugt aus einer gegebenen Lizenzdatei die Lizenzparameter
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns>Lizenzparameter</returns>
        public static LicFileParams Load(string sFileName)
        {
            LicFileParams Params = null;
            try
            {
                var serializer = new XmlSerializer(typeof(LicFileParams));
                var fOpen      = new FileStream(sFileName, FileMode.Open);
                using (var reader = XmlReader.Create(fOpen, new XmlReaderSettings() { XmlResolver = null }))
                {
                    Params = (LicFileParams)serializer.Deserialize(reader);
                    fOpen.Close();
                }
            }
            catch ( Exception ) {}
            return Params;
        }	


		/// <summary>
		/// Speichert die Lizenzparameter in eine Datei
		/// </summary>
		/// <param name="sFileName">Dateiname</param>
		/// <returns>1: Success, 0: False</returns>
		public int Save(string sFileName)
		{
			int iRet = 0;
			try
			{
				XmlSerializer Serializer = new XmlSerializer(typeof(LicFileParams));
				FileStream Stream = new FileStream(sFileName, FileMode.Create);
				Serializer.Serialize(Stream,this);
				Stream.Close();
				iRet = 1;
			}
			catch ( Exception ) {}
			return iRet;
		}

        /// <summary>
        /// Uberpruefen Lizenzparameter
        /// </summary>
        /// <returns>true: Prüfung ok, false: wurde manipuliert?</returns>
        public Boolean VerifyChkSum() 
        {
            return MD5Cryptor.VerifyHashKey(this.SerialNumber + ";Lannozo-Key;" + this.LicenceCount.ToString(), this.CheckSumm);
        }

        /// <summary>
        /// Erzeugt die Summe fuer die Lizenzdatei
        /// </summary>
        private void GenerateChkSum()
        {
            this.CheckSumm = MD5Cryptor.GenerateHashKey(this.SerialNumber + ";Lannozo-Key;" + this.LicenceCount.ToString());
        }


    }
}
