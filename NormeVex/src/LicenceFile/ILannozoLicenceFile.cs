using WuLiTools;

namespace NormeVex.LicenceFile
{
    /// <summary>
    /// A source of the licence file: the USB licence key or the web licence server.
    /// </summary>
    public interface ILannozoLicenceFile
    {
        string SerialNumber { get; }

        void GetLicenceFile();

        void RemoveLicence();

        void Repair(IniFile ini);
    }
}
