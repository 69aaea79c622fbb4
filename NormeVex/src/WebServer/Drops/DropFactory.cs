/*
 * Builds the DotLiquid drops the web pages render: the application info drop, a single client drop
 * or a searchable list of them from LicenceUserList, and drops for the non-cached licence file
 * states. All client drops come from one mapping delegate, which converts times to local time
 * unless the parameters ask for UTC and turns the disconnect reason into localized text. Display
 * settings are read from LicServerParams.LastLoadedInstance when each drop is built, so a changed
 * preference applies to drops built afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using DotLiquid;
using log4net;
using NormeVex.LicenceFile;
using NormeVex.Resources;
using WuLiTools.Application;
using WuLiTools.Extensions;

namespace NormeVex.WebServer.Drops
{
    static class DropFactory
   {
        #region Static Readonly Fields

        /// <summary>
        /// Users without InternalClientDetails get null for disconnect reason, client id and last
        /// protocol timestamp. Times stay as stored when WebUiShowUtcTime is set and go through
        /// ToLocalTime otherwise.
        /// </summary>
        private static readonly Func<LicServerParams, LicenceUser, ClientInfoDrop> m_licenceUserToClientInfoDropGenerator =
            (licServerParams, user) =>
            {
                var logInTime =
                    licServerParams.WebUiShowUtcTime
                    ? user.LogInTime
                    : user.LogInTime.ToLocalTime();

                var lastProtocolReceivedCompletedTimestampUtc = user.InternalClientDetails?.LastProtocol?.ProtocolReceivedCompletedTimestampUtc;

                if (lastProtocolReceivedCompletedTimestampUtc.HasValue)
                {
                    lastProtocolReceivedCompletedTimestampUtc =
                        licServerParams.WebUiShowUtcTime
                        ? lastProtocolReceivedCompletedTimestampUtc
                        : lastProtocolReceivedCompletedTimestampUtc.Value.ToLocalTime();
                }

                var disconnectedReasonAsEnum = user.InternalClientDetails?.DisconnectedReason;

                string disconnectedReason = null;

                if (disconnectedReasonAsEnum != null)
                {
                    // NotDisconnected shows as a dash, the three known reasons as localized text,
                    // and any other value as the localized unknown text.
                    disconnectedReason =
                       disconnectedReasonAsEnum switch
                       {
                           ServerClientDisconnectedReasons.NotDisconnected => "-",
                           ServerClientDisconnectedReasons.CommunicationDiscontinuation => GlobalStrings.TheCommunicationHasEnded,
                           ServerClientDisconnectedReasons.SocketSignalsNotConnected => GlobalStrings.TheConnectionHasBeenDisconnected,
                           ServerClientDisconnectedReasons.LastRequestProtocolExceedsIdleTimeout => GlobalStrings.TheConnectionWasIdleForTooLong,
                           _ => GlobalStrings.Unknown,
                       };
                }

                var retVal =
                   new ClientInfoDrop()
                   {
                       DisconnectedReasonString = disconnectedReason,
                       IP = user.IP,
                       LogInTime = logInTime.ToString(),
                   };

                // A LogOutTime of DateTime.MinValue means the user has not logged out, so the drop
                // gets null instead of a time text.
                retVal.LogOutTime =
                   user.LogOutTime == DateTime.MinValue
                   ? null
                   : licServerParams.WebUiShowUtcTime
                        ? user.LogOutTime.ToString()
                        : user.LogOutTime.ToLocalTime().ToString();

                retVal.Name = user.Name;
                retVal.PortNr = user.PortNr;
                retVal.InternalClientIdString = user.InternalClientDetails?.Id.ToString();
                retVal.LastReceivedProtocolTimestamp = lastProtocolReceivedCompletedTimestampUtc;

                return retVal;
            };

      #endregion Static Readonly Fields

      #region Methods

      internal static ApplicationInfoDrop CreateApplicationInfoDrop(Func<LicManagerCurrentState> currentStateGenerator)
        {
            // Don't remove the following line!
            _ = currentStateGenerator.Invoke().LicFileExpiryInformation;

            var assembly = Assembly.GetAssembly(typeof(LicenceManager));
            var version = assembly.GetName().Version;
            var assemblyTitle = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));

            // Computed on every call as now minus the recorded startup time, in the same days,
            // hours and minutes pattern as the licence lifetime.
            var serviceLifetimeTextGenerator = new Func<string>(
                () =>
                {
                    var serviceLifetime = DateTime.UtcNow.Subtract(ApplicationContext.ServiceStartupTimestampUtc);
                    return string.Format(GlobalStrings.XDaysYHoursZMinutes,
                       serviceLifetime.ToString("dd"),
                       serviceLifetime.ToString("hh"),
                       serviceLifetime.ToString("mm"));
                });

            var retVal =
                new ApplicationInfoDrop(currentStateGenerator, serviceLifetimeTextGenerator)
                {
                    AssemblyTitle = assemblyTitle.Title,
                    VersionInfoString = $"{version.Major}.{version.Minor}.{version.Build}",
                    InstanceName = ApplicationContext.ApplicationLaunchArgs.InstanceName,
                };

            return retVal;
        }

        /// <summary>
        /// Finds the user whose client id text equals clientId, considering only users that have
        /// client details. Returns null when none matches; SingleOrDefault throws if more than one
        /// does. The discarded read of WebUiShowUtcTime fails early if LastLoadedInstance is null.
        /// </summary>
        internal static ClientInfoDrop CreateClientInfoDrop(string clientId)
        {
            // Don't remove the following line!
            _ = LicServerParams.LastLoadedInstance.WebUiShowUtcTime;

            var licenceUser =
                LicenceUserList.Instance
                    .Where(x => x.InternalClientDetails != null)
                    .Where(x => x.InternalClientDetails.Id.ToString() == clientId)
                    .SingleOrDefault();

            if (licenceUser == null)
            {
                return null;
            }

            var retVal = m_licenceUserToClientInfoDropGenerator.Invoke(LicServerParams.LastLoadedInstance, licenceUser);
            return retVal;
        }

        /// <summary>
        /// Returns a delegate rather than a list, so each call builds a fresh list from the current
        /// users. The search is a case-sensitive substring match on the IP text or the name; a null
        /// or empty search string keeps every user. The list is sorted with LicenceUserLogOutSort
        /// before mapping, and filtering and sorting act on the list returned by Clone.
        /// </summary>
        internal static Func<string, IList<ClientInfoDrop>> CreateClientInfoDropListGenerator()
        {
            // Don't remove the following line!
            _ = LicServerParams.LastLoadedInstance.WebUiShowUtcTime;

            return new Func<string, IList<ClientInfoDrop>>(searchString =>
            {
                var clonedLicenceUserList = (List<LicenceUser>)LicenceUserList.Instance.Clone();

                var sortComparer = new LicenceUserLogOutSort();

                if (!string.IsNullOrEmpty(searchString))
                {
                    clonedLicenceUserList =
                        clonedLicenceUserList
                           .Where(x => x.IP.ToString().Contains(searchString) || x.Name.Contains(searchString))
                           .ToList();
                }

                clonedLicenceUserList.Sort(sortComparer);

                var retVal = new List<ClientInfoDrop>(clonedLicenceUserList.Count);

                foreach (var licenceUser in clonedLicenceUserList)
                {
                    retVal.Add(m_licenceUserToClientInfoDropGenerator.Invoke(LicServerParams.LastLoadedInstance, licenceUser));
                }

                return retVal;
            });
        }

        internal static IReadOnlyCollection<LicFileStateContainerDrop> CreateLicFileStateContainerDrops()
        {
            var showUtcTime = LicServerParams.LastLoadedInstance.WebUiShowUtcTime;

            // Reads the UTC flag once for the whole list. Cached licence file states are left out.
            // Each remaining state becomes a drop with its id, created time, source and state; if
            // it has an exception, its message stack is serialized as JSON, otherwise the text is
            // null.
            var retVal =
               LicFileStateContainerList.Instance
                  .Copy()
                  .Where(x => !x.IsCachedLicFileState)
                  .Select(x => new LicFileStateContainerDrop
                  {
                      Id = x.Id.ToString(),
                      CreatedTimestamp =
                        showUtcTime
                        ? x.CreatedTimestampUTC.ToString()
                        : x.CreatedTimestampUTC.ToLocalTime().ToString(),
                      Source = x.Source.ToString(),
                      State = x.State.ToString(),
                      ExceptionText =
                        x.Exception is not null
                        ? Swan.Formatters.Json.Serialize(x.Exception.GetMessageStack())
                        : null,
                  })
                  .ToList();

            return retVal;
        }

      #endregion Methods
   }
}
