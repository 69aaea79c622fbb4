/*
 * Serializable record of a licence file's expiry: its path, write and expiry times in UTC, the
 * spans derived from them, and expired and valid flags. Setters are internal, so only this
 * assembly fills it in.
 */
using System;

namespace NormeVex.LicenceFile
{
   [Serializable]
   public class LicFileExpiryInformation
   {
      #region Properties

      public DateTime ExpiryDateTimeUtc { get; internal set; }

      public TimeSpan ExpiryTimeSpan { get; internal set; }

      public string FilePath { get; internal set; }

      public bool IsExpired { get; internal set; }

      public bool IsValid { get; internal set; }

      public TimeSpan LastWriteTimespanTillNow { get; internal set; }

      public DateTime LastWriteTimeUtc { get; internal set; }

      public DateTime UtcNow { get; internal set; }

      #endregion Properties
   }
}
