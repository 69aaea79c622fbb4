/*
 * Outcome-only web API response: the LicenceStatus enum name, serialized as the JSON field status.
 */
using EmbedIO.WebApi;
using Swan.Formatters;

namespace NormeVex.WebServer.Controller
{
    public class ActionResult
   {
      internal ActionResult(LicenceStatus status)
      {
         Status = status.ToString();
      }

      [JsonProperty("status")]
      public string Status { get; }
   }
}
