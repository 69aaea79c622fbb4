/*
 * JSON body of POST /preferences: web UI language code, items per page and the UTC-time flag,
 * copied onto LicServerParams and saved.
 */
using Swan.Formatters;

namespace NormeVex.WebServer.Controller
{
   public class PreferencesData
   {
      #region Properties

      [JsonProperty("webUiItemsPerPage")]
      public int WebUiItemsPerPage { get; set; }

      [JsonProperty("webUiLanguageIsoCode")]
      public string WebUiLanguageIsoCode { get; set; }

      [JsonProperty("webUiShowUtcTime")]
      public bool WebUiShowUtcTime { get; set; }

      #endregion Properties
   }
}
