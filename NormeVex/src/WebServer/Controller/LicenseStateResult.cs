/*
 * Response body of GET /licence/state. It flattens a LicManagerCurrentState (serial number, port,
 * logged-in client count, licence file expiry and state) into JSON fields, together with the
 * overall LicenceStatus and the service start time. All values are read once in the constructor,
 * so the object is a fixed snapshot.
 */
using System;

using Swan.Formatters;

namespace NormeVex.WebServer.Controller
{
   public class LicenseStateResult
   {
      #region Construction

      internal LicenseStateResult(LicenceStatus licenceStatus, LicManagerCurrentState licenceManagerCurrentState)
      {
         LicenceStatus = licenceStatus.ToString();

         // The error path passes null. Then only the status and service start time are filled, and
         // every other field keeps its default: 0, false, null or DateTime.MinValue.
         if (licenceManagerCurrentState == null)
         {
            ServiceStartDateTimeUTC = WuLiTools.Application.ApplicationContext.ServiceStartupTimestampUtc;
            return;
         }

         LicenceSerialNumber = licenceManagerCurrentState.SerialNumber;
         PortNr = licenceManagerCurrentState.PortNr;
         ClientsLoggedIn = licenceManagerCurrentState.ClientsLoggedIn;
         LicenceFileExpiryDateTimeUtc = licenceManagerCurrentState.LicFileExpiryInformation.ExpiryDateTimeUtc;
         LicenceFileIsExpired = licenceManagerCurrentState.LicFileExpiryInformation.IsExpired;
         LicenceFileIsValid = licenceManagerCurrentState.LicFileExpiryInformation.IsValid;
         LicenceFileSource = licenceManagerCurrentState.LicFileState.Source.ToString();
         LicenceFileState = licenceManagerCurrentState.LicFileState.State.ToString();
         ServiceStartDateTimeUTC = WuLiTools.Application.ApplicationContext.ServiceStartupTimestampUtc;
      }

      #endregion Construction

      #region Properties

      [JsonProperty("clientsLoggedIn")]
      public int ClientsLoggedIn { get; }

      [JsonProperty("licenceFileExpiryDateTimeUtc")]
      public DateTime LicenceFileExpiryDateTimeUtc { get; }

      [JsonProperty("licenceFileIsExpired")]
      public bool LicenceFileIsExpired { get; }

      [JsonProperty("licenceFileIsValid")]
      public bool LicenceFileIsValid { get; }

      [JsonProperty("licenceFileSource")]
      public string LicenceFileSource { get; }

      [JsonProperty("licenceFileState")]
      public string LicenceFileState { get; }

      [JsonProperty("licenceSerialNumber")]
      public string LicenceSerialNumber { get; }

      [JsonProperty("licenceStatus")]
      public string LicenceStatus { get; }

      [JsonProperty("portNr")]
      public int PortNr { get; }

      /// <summary>
      /// The property name ends in UTC, but clients see the JSON field spelled
      /// serviceStartDateTimeUtc.
      /// </summary>
      [JsonProperty("serviceStartDateTimeUtc")]
      public DateTime ServiceStartDateTimeUTC { get; }

      #endregion Properties
   }
}
