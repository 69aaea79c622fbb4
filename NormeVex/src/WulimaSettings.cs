/*
 * Mutable settings holder; SetDefaultValues resets key and serial number to empty, the source to
 * LannozoKey and the port to LicenceManager.DEFAULT_PORT_NR, leaving both web UI values untouched.
 */
using NormeVex.LicenceFile;

namespace NormeVex
{
    public class WulimaSettings
    {
        public string LicenceKey { get; set; }
        public LicFileSource LicenceSource { get; set; }
        public int PortNr { get; set; }
        public string SerialNumber { get; set; }
        public bool WebUIActive { get; set; }
        public int WebUIPort { get; set; }

        public void SetDefaultValues()
        {
            LicenceKey = string.Empty;
            SerialNumber = string.Empty;
            LicenceSource = LicFileSource.LannozoKey;
            PortNr = LicenceManager.DEFAULT_PORT_NR;
        }
    }
}
