/*
 * DotLiquid drop exposing application details to the web UI templates. Title, version and instance
 * name are fixed values set when DropFactory builds the drop. The other properties are computed on
 * every read by calling the injected generators, so a template sees current data, and each read
 * calls the state generator anew.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using DotLiquid;
using DotLiquid.NamingConventions;
using NormeVex.LicenceFile;
using NormeVex.Resources;

namespace NormeVex.WebServer.Drops
{
    class ApplicationInfoDrop
       : Drop
    {
        #region Construction

        internal ApplicationInfoDrop(
           Func<LicManagerCurrentState> currentStateGenerator,
           Func<string> serviceLifetimeTextGenerator)
        {
            CurrentStateGenerator = currentStateGenerator ?? throw new ArgumentNullException(nameof(currentStateGenerator));
            ServiceLifetimeTextGenerator = serviceLifetimeTextGenerator ?? throw new ArgumentNullException(nameof(serviceLifetimeTextGenerator));
        }

      #endregion Construction

      #region LiquidProperties

      public string AssemblyTitle { get; internal set; }

        public int ClientsLoggedInCount
           => CurrentStateGenerator.Invoke().ClientsLoggedIn;

        public Func<LicManagerCurrentState> CurrentStateGenerator { get; }

        public string InstanceName { get; internal set; }

        public string LicenceSource
           => CurrentStateGenerator.Invoke().LicFileState.Source.ToString();

        /// <summary>
        /// Returns the localized expired text when the licence file is expired. Otherwise it
        /// formats the remaining ExpiryTimeSpan as days, hours and minutes, each with at least two
        /// digits: 3 days 5 hours 7 minutes gives 03, 05 and 07 for the localized pattern.
        /// </summary>
        public string LicenseLifetime
        {
            get
            {
                var expiryInfos = CurrentStateGenerator.Invoke().LicFileExpiryInformation;
                if (expiryInfos.IsExpired)
                {
                    return GlobalStrings.Expired;
                }

                var expiryTimeSpan = expiryInfos.ExpiryTimeSpan;
                return string.Format(GlobalStrings.XDaysYHoursZMinutes,
                   expiryTimeSpan.ToString("dd"),
                   expiryTimeSpan.ToString("hh"),
                   expiryTimeSpan.ToString("mm"));
            }
        }

        public string SerialNumber
           => CurrentStateGenerator.Invoke().SerialNumber;

        public string ServiceLifetime
           => ServiceLifetimeTextGenerator.Invoke();

        public Func<string> ServiceLifetimeTextGenerator { get; }

        public string TcpIpPortNumber
           => CurrentStateGenerator.Invoke().PortNr.ToString();

        public string VersionInfoString { get; internal set; }

        #endregion LiquidProperties
    }
}
