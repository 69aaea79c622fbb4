/*
 * DotLiquid drop for one client in the web UI. DropFactory fills every property from a
 * LicenceUser, with the login and logout times already turned into text in UTC or local time.
 */
using System;

using DotLiquid;

namespace NormeVex.WebServer.Drops
{
   internal class ClientInfoDrop
      : Drop
   {
      #region Construction

      internal ClientInfoDrop()
      {
      }

      #endregion Construction

      #region LiquidProperties

      public string DisconnectedReasonString { get; internal set; }

      public string InternalClientIdString { get; internal set; }

      public string IP { get; internal set; }

      public DateTime? LastReceivedProtocolTimestamp { get; internal set; }

      public string LogInTime { get; internal set; }

      /// <summary>
      /// Null when the user has not logged out.
      /// </summary>
      public string LogOutTime { get; internal set; }

      public string Name { get; internal set; }

      public int PortNr { get; internal set; }

      #endregion LiquidProperties
   }
}
