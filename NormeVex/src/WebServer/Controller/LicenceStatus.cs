/*
 * Status of a licence: Ok, Pending or Error, with Ok as the default value.
 */
namespace NormeVex.WebServer.Controller
{
    public enum LicenceStatus
    {
        Ok,
        Pending,
        Error
    }
}
