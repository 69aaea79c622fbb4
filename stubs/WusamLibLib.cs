// Stand-in for WusamLibLib, the COM library of the USB licence key (a device that is not here).
// Licence rule: it finds no key, and the decryptor always refuses. Under Mono the program's COM
// activation by CLSID already fails before this code is reached; that refusal is the result.
namespace WusamLibLib
{
    public class UsbDrives_Lib
    {
        /// <summary>
        /// The number of USB licence keys found: none.
        /// </summary>
        public int Load(int mode)
        {
            return 0;
        }

        public UsbDrive_Lib this[int index]
        {
            get { throw new System.ArgumentOutOfRangeException(nameof(index), "No USB licence key is present."); }
        }
    }

    public class UsbDrive_Lib
    {
        public string DriveLetter { get; } = string.Empty;

        public string SerialNumber { get; } = string.Empty;
    }

    public class WusamFile_Lib
    {
        public string ErrorDescription { get; private set; } = string.Empty;

        /// <summary>
        /// Refuses to decrypt: returns 0 and says why in ErrorDescription.
        /// </summary>
        public int ReCreateAccessFile(string serialNumber, string licenceFile, string targetFile)
        {
            ErrorDescription = "No USB licence key with serial number '" + serialNumber + "' is present to decrypt the licence file.";
            return 0;
        }
    }
}
