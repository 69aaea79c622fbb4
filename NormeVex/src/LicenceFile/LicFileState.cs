/*
 * Four states of a licence file; Unknown is the default value.
 */
namespace NormeVex.LicenceFile
{
    public enum LicFileState
    {
        Unknown,
        Ok,
        Outdated,
        Error
    }
}
