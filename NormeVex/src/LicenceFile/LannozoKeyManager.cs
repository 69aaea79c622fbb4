/*
 * Obtains a licence file from a USB key reached through a COM component, copies it to a local path
 * and records that key's serial number. It can also delete the local copy or rename old
 * licence-count keys in an ini file. GetLicenceFile drives the flow: with a serial number set,
 * SearchLannozoKeyWithSerialNumber first checks that such a key is attached, then
 * GetLicenceFromLannozoKey scans the drives and copies the file. SerialNumber is state that both
 * helpers read or overwrite, and each helper creates its own COM instance.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using WuLiTools;

namespace NormeVex.LicenceFile
{
    class LannozoKeyManager : ILannozoLicenceFile
    {
        /// <summary>
        /// File name looked for on each drive the COM component reports.
        /// </summary>
        private const string LANNOZO_KEY_LICENCE_FILE_NAME = "W_Dongle.fdg";
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public LannozoKeyManager(string localLicenceFileName) : this(localLicenceFileName, string.Empty) { }

        public LannozoKeyManager(string localLicenceFileName, string lannozoKeySerialNumber)
        {
            LocalLicenceFileName = localLicenceFileName;
            SerialNumber = lannozoKeySerialNumber;
        }

        public string LocalLicenceFileName { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets the licence file from the first wurmkey which is found on the system.
        /// If there is no Well speccified serial number for the licence file.
        /// If there is a need for a specified key then we only check for the given serialnumber.
        /// </summary>
        public void GetLicenceFile()
        {
            // A set serial number only decides whether to try; the copy still comes from the first
            // drive holding the file. A failure in that attempt is swallowed and SerialNumber
            // stays set, so the block below is skipped. If the key is absent, SerialNumber is
            // cleared and the block below retries without it, and its exceptions reach the caller.
            if (0 < SerialNumber.Length)
            {
                //Search Lannozo-Key for DriveLetter
                if (0 < SearchLannozoKeyWithSerialNumber())
                {
                    try
                    {
                        GetLicenceFromLannozoKey();
                    }
                    catch { }
                }
                else
                    SerialNumber = string.Empty;
            }
            if (SerialNumber.Length == 0)
            {
                GetLicenceFromLannozoKey();
            }
        }

        /// <summary>
        /// Löscht die Lizenz aus der lokalen Lizenzdatei
        /// </summary>
        public void RemoveLicence()
        {
            try
            {
                File.Delete(LocalLicenceFileName);
            }
            catch (Exception e)
            {
                log.Info(e);
            }
        }

        /// <summary>
        /// Anpassung der INIDATEI
        /// </summary>
        /// <param name="ini">Ini-Datei</param>
        public void Repair(IniFile ini)
        {
            int lic;

            // Moves a positive count from LC to LC_FDXP and from LC_FRIGODATA95 to LC_FD95,
            // deleting the old key; counts of zero or below are left alone. Only keys with the LC_
            // prefix are accepted by SoftwareAccessRule's ini constructor.
            lic = ini.ReadVal("Wulima", "LC");
            if (lic > 0)
            {
                ini.Write("Wulima", "LC_FDXP", Convert.ToString(lic));
                ini.DeleteSetting("Wulima", "LC");
            }
            lic = ini.ReadVal("Wulima", "LC_FRIGODATA95");
            if (lic > 0)
            {
                ini.Write("Wulima", "LC_FD95", Convert.ToString(lic));
                ini.DeleteSetting("Wulima", "LC_FRIGODATA95");
            }

        }

        /// <summary>
        /// COM-OBJECT initialisieren
        /// </summary>
        /// <returns></returns>
        void GetLicenceFromLannozoKey()
        {
            const string WURMKEY_COM_OBJECT_CLOID = "4C886E7E-B846-4298-908F-D5DDC20FCEE9";

            try
            {
                // Activation failures surface as a COMException, which is wrapped below.
                var comusb = (WusamLibLib.UsbDrives_Lib)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(WURMKEY_COM_OBJECT_CLOID)));
                var fSuccess = false;
                //Wird für die Parametrisierung der COM-Schnittstelle benötigt
                var cnDrives = comusb.Load(1);

                //Get LicenceFile
                for (var cnI = 0; cnI < cnDrives; cnI++)
                {
                    // Drives with an empty letter are skipped. The first drive whose file exists
                    // wins: the local copy is overwritten and that drive's serial number replaces
                    // SerialNumber.
                    if (0 < comusb[cnI].DriveLetter.Length)
                    {
                        FileInfo ZIELfile = new FileInfo(Path.Combine(comusb[cnI].DriveLetter + Path.VolumeSeparatorChar, LANNOZO_KEY_LICENCE_FILE_NAME));
                        if (ZIELfile.Exists)
                        {
                            ZIELfile.CopyTo(LocalLicenceFileName,true);
                            SerialNumber = comusb[cnI].SerialNumber;
                            fSuccess = true;
                            break;
                        }
                    }
                }
                // This plain Exception is none of the caught types, so it leaves unwrapped.
                if (!fSuccess)
                    throw new Exception("No Lannozo-Key with valid licence found.");
            }
            catch (System.Runtime.InteropServices.COMException Ex)
            {
                log.Fatal(Ex);
                throw new Exception("COM-Error while accessing the Lannozo-Key. See inner Exception for Details.", Ex);
            }
            catch (System.IO.FileNotFoundException Ex)
            {
                throw new Exception("FileNotFoundException while accessing the Lannozo-Key. See inner Exception for Details.", Ex);
            }
            catch (UnauthorizedAccessException Ex)
            {
                throw new Exception("UnauthorizedAccessException while accessing the Lannozo-Key. See inner Exception for Details.", Ex);
            }
        }


        /// <summary>
        /// Sucht den Lannozo-Key mit der angegebenen Seriennummer
        /// </summary>
        /// <returns>Position des Keys (1-basiert), 0 wenn nicht gefunden</returns>
        int SearchLannozoKeyWithSerialNumber()
        {
            const string WURMKEY_COM_OBJECT_CLOID = "4C886E7E-B846-4298-908F-D5DDC20FCEE9";

            // Result is 1-based so that 0 can mean not found; for example, a match at index 2
            // returns 3, which GetLicenceFile tests with 0 < result.
            var cnRet = 0;
            try
            {
                if (0 >= SerialNumber.Length)
                    throw new ArgumentException("LannozoKeySerialNumber must not be empty");
                var comusb = (WusamLibLib.UsbDrives_Lib)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(WURMKEY_COM_OBJECT_CLOID)));

                var cnDrives = comusb.Load(0);
                for (var cnI = 0; cnI < cnDrives; cnI++)
                {
                    if (SerialNumber == comusb[cnI].SerialNumber)
                    {
                        cnRet = cnI + 1;
                        break;
                    }
                }

            }
            catch (System.Runtime.InteropServices.COMException Ex)
            {
                // Logs the HRESULT in hexadecimal and rethrows the same exception, keeping its
                // stack trace.
                log.Fatal("COMEx Error 0x" + Ex.ErrorCode.ToString("X"), Ex);
                throw;
            }
            catch (System.IO.FileNotFoundException Ex)
            {
                log.Error(Ex);
                throw;
            }
            return cnRet;
        }


    }
}
