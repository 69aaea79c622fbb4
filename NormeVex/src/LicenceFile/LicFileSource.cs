/*
 * Tells which of the two sources a licence file came from.
 */
namespace NormeVex.LicenceFile
{
    public enum LicFileSource
    {
        LannozoKey,
        LannozoWebLicenceServer
    }
}
