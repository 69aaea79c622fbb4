/*
 * JSON body of POST /debug: three booleans, each named after the LicFileManager property that
 * DebugController copies it to. A field missing from the body leaves its property at false.
 */
using Swan.Formatters;

namespace NormeVex.WebServer.Controller
{
    public class DebugData
   {
      #region Properties

      [JsonProperty("licFileManagerThrowsCheckLicenceException")]
      public bool LicFileManagerThrowsCheckLicenceException { get; set; }

      [JsonProperty("lannozoWebLicenceManagerThrowsLannozoLicenceServiceGeneralException")]
      public bool LannozoWebLicenceManagerThrowsLannozoLicenceServiceGeneralException { get; set; }

      [JsonProperty("lannozoWebLicenceManagerThrowsLannozoLicenceServiceLicenceExpiredException")]
      public bool LannozoWebLicenceManagerThrowsLannozoLicenceServiceLicenceExpiredException { get; set; }

      #endregion Properties
   }
}
