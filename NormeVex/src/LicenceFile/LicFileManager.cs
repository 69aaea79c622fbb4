/*
 * Obtains the program's licence file from either a key device or a web licence server, decrypts it
 * and passes its contents to ClientBouncer and to subscribers of the main-section event.
 * CheckLicence picks a source-specific manager and hands it to UpdateLicenceFileFromSource, which
 * fetches the file and then loads it. If fetching fails, the existing local copy is still used
 * while its last-write time is under 7200 minutes old. ClientBouncer is locked on construction,
 * before each load and on any failure, and is configured only after a file decrypts. The file's
 * write time marks the last successful fetch, and its attributes are cleared around each write.
 */
using System;
using System.IO;
using Appccelerate.EventBroker;
using log4net;
using WuLiTools;
using WuLiTools.Application;
using WuLiSrvcClient;
using NormeVex.Resources;
using System.Diagnostics;
using WusamLibLib;
using System.Runtime.InteropServices;

namespace NormeVex.LicenceFile {
    public class LicFileManager : IDisposable {
        private static readonly ILog m_log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised from LoadLocalLicenceFile after each successful decryption; the constructor's
        /// broker registration links it to subscribers of this topic.
        /// </summary>
        [EventPublication("topic://IniFileMainSectionChanged")]
        public event EventHandler<IniFileMainSectionChangedEventArgs> IniFileMainSectionChanged;

        private bool m_disposed = false;

        public LicFileManager(WulimaSettings wulimaSettings) {
            ApplicationContext.ApplicationEventBroker.Register(this);
            WulimaSettings = wulimaSettings;
            // Access stays locked until a licence file has been loaded and has configured the
            // bouncer.
            ClientBouncer.Instance.LockUp();

            string fileName = ApplicationContext.ApplicationFileNameBuilder.GetFileName("wulima", "lic");
            string tokenFileName = ApplicationContext.ApplicationFileNameBuilder.GetFileName("wulima", "token");

            // The licence file and token file both sit in the all-users application data folder
            // and are named by the application's file name builder.
            LocalLicenceFileName = Path.Combine(LannozoFolders.Instance.AllUsersLannozoAppApplicationData, fileName);
            LocalTokenFileName = Path.Combine(LannozoFolders.Instance.AllUsersLannozoAppApplicationData, tokenFileName);
            LannozoLicenceServiceKeyContainerStore = new LannozoLicenceServiceKeyContainerStore(LocalTokenFileName);
        }
        /// <summary>
        /// Finalizer path passes false, so the event broker is not touched during finalization.
        /// </summary>
        ~LicFileManager() {
            Dispose(false);
        }

        public string LocalLicenceFileName { get; private set; }

        public string LocalTokenFileName { get; private set; }

        /// <summary>
        /// Read through to the current settings object, so it changes whenever WulimaSettings or
        /// its serial changes.
        /// </summary>
        public string SerialNumber => WulimaSettings.SerialNumber;

        public WulimaSettings WulimaSettings { get; set; }

        public LannozoLicenceServiceKeyContainerStore LannozoLicenceServiceKeyContainerStore { get; } = null;

        /// <summary>
        /// Test switches; this one only takes effect when the application runs with the verbose
        /// launch argument.
        /// </summary>
        internal bool ThrowsCheckLicenceException { get; set; } = false;
        internal bool ThrowsLannozoWebLicenceManagerLannozoLicenceServiceGeneralException { get; set; } = false;
        internal bool ThrowsLannozoWebLicenceManagerLannozoLicenceServiceLicenceExpiredException { get; set; } = false;

        /// <summary>
        /// Builds a fresh source-specific manager on every call and delegates fetching and loading
        /// to UpdateLicenceFileFromSource; exceptions thrown before that hand-off reach the caller.
        /// </summary>
        public LicFileState CheckLicence(Action<Exception> exceptionHandler) {
            if (ApplicationContext.ApplicationLaunchArgs.Verbose && ThrowsCheckLicenceException) {
                throw new InvalidOperationException("This exception is thrown for testing purposes.");
            }

            ILannozoLicenceFile licenceManager = null;
            switch (WulimaSettings.LicenceSource) {
                case LicFileSource.LannozoKey: {
                        licenceManager = new LannozoKeyManager(LocalLicenceFileName, WulimaSettings.SerialNumber);

                        break;
                    }
                case LicFileSource.LannozoWebLicenceServer: {
                        // The two test flags go in as lambdas, so the manager sees their value at
                        // the time it checks them, not at construction.
                        licenceManager = new LannozoWebLicenceManager(
                            LocalLicenceFileName,
                            WulimaSettings,
                            LannozoLicenceServiceKeyContainerStore,
                            () => ThrowsLannozoWebLicenceManagerLannozoLicenceServiceLicenceExpiredException,
                            () => ThrowsLannozoWebLicenceManagerLannozoLicenceServiceGeneralException);

                        break;
                    }
                default:
                    // Any LicenceSource other than the two handled values ends here; UpdateLicence
                    // turns this into LicFileState.Error.
                    throw new Exception("Invalid licence source.");
            }

            return UpdateLicenceFileFromSource(licenceManager, exceptionHandler);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the raw encrypted file as Base64, or an empty string if the file cannot be
        /// opened or read in full; failures are only logged at debug level.
        /// </summary>
        public string GetLicenceFileBase64() {
            string result = String.Empty;

            try {
                int sizeOfLicFile = 0;
                int licFileBytesRead = 0;

                FileStream fs = new FileStream(LocalLicenceFileName, FileMode.Open, FileAccess.Read);
                sizeOfLicFile = (int)fs.Length;
                byte[] bytes = new byte[sizeOfLicFile];
                licFileBytesRead = fs.Read(bytes, 0, sizeOfLicFile);
                fs.Close();

                if (licFileBytesRead == sizeOfLicFile) {
                    result = Convert.ToBase64String(bytes);
                }
            }
            catch (Exception ex) {
                m_log.Debug(ex);
            }

            return result;
        }

        /// <summary>
        /// Validity is judged only from the file's last write time plus a fixed window. For a
        /// missing file, File.GetLastWriteTimeUtc returns a very early fixed time, so the result
        /// reports expired.
        /// </summary>
        public LicFileExpiryInformation GetLicenceFileExpiryInformation() {
            DateTime utcNow = DateTime.UtcNow;
            // 7200 minutes is five days.
            TimeSpan maxExpiryTimeSpan = TimeSpan.FromMinutes(7200);
            DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(LocalLicenceFileName);

            TimeSpan lastWriteTimeSpanTillNow = utcNow - lastWriteTimeUtc;

            // Positive once expired. Example: written two days ago gives 2d - 5d = -3d, and expiry
            // is write time + 5d, still in the future, so IsValid is true.
            TimeSpan expiryTimeSpan = lastWriteTimeSpanTillNow.Add(-maxExpiryTimeSpan);
            DateTime expiryDateTimeUtc = lastWriteTimeUtc.Add(maxExpiryTimeSpan);

            bool isValid = (expiryDateTimeUtc > utcNow);

            LicFileExpiryInformation licFileExpiryInfo = new LicFileExpiryInformation() {
                UtcNow = utcNow,
                FilePath = LocalLicenceFileName,
                LastWriteTimeUtc = lastWriteTimeUtc,
                LastWriteTimespanTillNow = lastWriteTimeSpanTillNow,
                ExpiryTimeSpan = expiryTimeSpan,
                ExpiryDateTimeUtc = expiryDateTimeUtc,
                IsValid = isValid,
                IsExpired = !isValid
            };

            return licFileExpiryInfo;
        }

        /// <summary>
        /// Wrapper that never throws: any exception from CheckLicence is logged, passed to the
        /// handler and mapped to LicFileState.Error.
        /// </summary>
        public LicFileState UpdateLicence(Action<Exception> exceptionHandler) {
            LicFileState state = LicFileState.Unknown;

            try {
                state = CheckLicence(exceptionHandler);
            }
            catch (Exception ex) {
                m_log.Debug(ex);

                state = LicFileState.Error;

                if (exceptionHandler != null) {
                    exceptionHandler(ex);
                }
            }

            return state;
        }

        /// <summary>
        /// Uses the same source switch as CheckLicence, but throws straight to the caller rather
        /// than returning a state.
        /// </summary>
        internal void RemoveLicence() {
            ILannozoLicenceFile licenceManager = null;
            switch (WulimaSettings.LicenceSource) {
                case LicFileSource.LannozoKey: {
                        licenceManager = new LannozoKeyManager(LocalLicenceFileName, WulimaSettings.SerialNumber);

                        break;
                    }
                case LicFileSource.LannozoWebLicenceServer: {
                        licenceManager = new LannozoWebLicenceManager(
                            LocalLicenceFileName,
                            WulimaSettings,
                            LannozoLicenceServiceKeyContainerStore,
                            () => ThrowsLannozoWebLicenceManagerLannozoLicenceServiceLicenceExpiredException,
                            () => ThrowsLannozoWebLicenceManagerLannozoLicenceServiceGeneralException);

                        break;
                    }
                default:
                    throw new Exception("Invalid licence source");
            }

            // Archive alone clears ReadOnly and Hidden so the manager can remove the file.
            SetLicenceFileAttributes(FileAttributes.Archive);
            licenceManager.RemoveLicence();
            // Settings are reset only after the manager's removal has returned without throwing.
            WulimaSettings.SetDefaultValues();
        }

        /// <summary>
        /// Standard dispose pattern; m_disposed makes repeat calls no-ops, and the broker is
        /// unregistered only on explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!m_disposed) {
                if (disposing) {
                    ApplicationContext.ApplicationEventBroker.Unregister(this);
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// False when the file is missing or older than the expiry window; an expired file also
        /// writes a warning with the last good access time to the service event log.
        /// </summary>
        private bool CheckLicenceFileDate() {
            bool isLicValid = false;

            if (File.Exists(LocalLicenceFileName)) {
                LicFileExpiryInformation licFileExpiryInfo = GetLicenceFileExpiryInformation();

                if (licFileExpiryInfo.IsExpired) {
                    ServiceEventLog.Instance.WriteEntry($"Letzter gültiger Zugriff auf Lizenzquelle am {licFileExpiryInfo.LastWriteTimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")}", EventLogEntryType.Warning);
                    m_log.Info($"Letzter gültiger Zugriff auf Lizenzquelle am {licFileExpiryInfo.LastWriteTimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm")}");

                    isLicValid = false;
                }
                else {
                    isLicValid = true;
                }
            }

            return isLicValid;
        }

        /// <summary>
        /// Requires a serial, because the serial is the decryption key passed to
        /// ReCreateAccessFile.
        /// </summary>
        private void LoadLocalLicenceFile(ILannozoLicenceFile licenceFile) {
            if (String.IsNullOrEmpty(WulimaSettings.SerialNumber)) {
                throw new Exception("Serialnumber must not be null or empty.");
            }

            int retVal = 0;

            // Locks before decrypting, so a failure below leaves the client locked.
            ClientBouncer.Instance.LockUp();

            try {
                if (File.Exists(LocalLicenceFileName)) {
                    WusamFile_Lib licFileDecryptor = new WusamFile_Lib();

                    // Decrypted text goes to a temporary file beside the licence file, since
                    // IniFile reads from a path.
                    string fileName = ApplicationContext.ApplicationFileNameBuilder.GetFileName("lc", "tmp");
                    string decFileName = Path.Combine(LannozoFolders.Instance.AllUsersLannozoAppApplicationData, fileName);

                    retVal = licFileDecryptor.ReCreateAccessFile(WulimaSettings.SerialNumber, LocalLicenceFileName, decFileName);

                    // A positive return value counts as success; zero or negative raises an
                    // exception carrying the code and the decryptor's error text.
                    if (retVal > 0) {
                        IniFile iniFile = new IniFile(decFileName);

                        // The manager may adjust the decrypted INI contents before they are read
                        // below.
                        licenceFile.Repair(iniFile);

                        IniFileMainSection iniFileMainSection = null;
                        // A main section that cannot be parsed is only logged; subscribers then
                        // receive event args holding null.
                        try {
                            iniFileMainSection = IniFileMainSection.CreateFromIniFile(iniFile);
                        }
                        catch (Exception ex) {
                            m_log.Error(ex);
                        }

                        IniFileMainSectionChanged?.Invoke(this, new IniFileMainSectionChangedEventArgs(iniFileMainSection));

                        // Configuring the bouncer from the INI contents is the step that lifts the
                        // lock set above.
                        ClientBouncer.Instance.Configure(iniFile);

                        File.Delete(decFileName);
                    }
                    else {
                        throw new Exception($"Could not decrypt licence file. Err { retVal } / '{ licFileDecryptor.ErrorDescription }'");
                    }
                }
                else {
                    throw new Exception("No local licence file found!");
                }
            }
            catch (COMException) {
                throw;
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Does nothing when the file does not exist.
        /// </summary>
        private void SetLicenceFileAttributes(FileAttributes attributes) {
            FileInfo fileInfo = new FileInfo(LocalLicenceFileName);

            if (fileInfo.Exists) {
                fileInfo.Attributes = attributes;
            }
        }

        /// <summary>
        /// Resets the five-day window checked by CheckLicenceFileDate.
        /// </summary>
        private void UpdateLicenceFileDate() {
            if (File.Exists(LocalLicenceFileName)) {
                File.SetLastWriteTimeUtc(LocalLicenceFileName, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Fetch and load are split: a failed fetch can still fall back to the local file, but any
        /// failure to load ends in Error with the client locked.
        /// </summary>
        private LicFileState UpdateLicenceFileFromSource(ILannozoLicenceFile licenceFile, Action<Exception> exceptionHandler) {
            LicFileState state = LicFileState.Unknown;

            try {
                try {
                    // Attributes are cleared before the manager writes, because a ReadOnly file
                    // cannot be overwritten.
                    SetLicenceFileAttributes(FileAttributes.Normal);
                    licenceFile.GetLicenceFile();

                    SetLicenceFileAttributes(FileAttributes.Normal);
                    // The write time is touched only after a successful fetch, so it records the
                    // last good contact with the source.
                    UpdateLicenceFileDate();
                    SetLicenceFileAttributes(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);

                    state = LicFileState.Ok;

                    m_log.Info("(-: *** Lizenz erfolgreich aktualisiert *** :-)");
                }
                catch (Exception ex) {
                    m_log.Info(")-: *** Lizenz konnte nicht aktualisiert werden *** :-(");
                    // Outdated is what the method returns if the local file is still recent enough
                    // and loads without error.
                    state = LicFileState.Outdated;

                    if (exceptionHandler != null) {
                        exceptionHandler(ex);
                    }

                    m_log.Error(ex);
                    ServiceEventLog.Instance.WriteEntry("Keine Lizenz vom Lizenzserver erhalten.", EventLogEntryType.Error, 1, ex);

                    // With no serial, nothing can be decrypted, so the fetch error goes to the
                    // outer catch.
                    if (String.IsNullOrEmpty(licenceFile.SerialNumber)) {
                        throw;
                    }
                    else {
                        // Example: fetch fails and the file was last written six days ago, so the
                        // date check is false and the method returns Error; at four days it
                        // continues with the local copy.
                        if (!CheckLicenceFileDate()) {
                            m_log.Info(")-: *** Lizenz abgelaufen *** :-(");
                            throw;
                        }
                    }
                }

                // Whatever serial the manager reports is stored in settings before it is used for
                // decryption.
                WulimaSettings.SerialNumber = licenceFile.SerialNumber;

                LoadLocalLicenceFile(licenceFile);
            }
            catch (Exception ex) {
                // The handler can be called twice for one exception: once in the inner catch and
                // again here.
                ClientBouncer.Instance.LockUp();

                if (exceptionHandler != null) {
                    exceptionHandler(ex);
                }

                return LicFileState.Error;
            }
            finally {
                // Runs on every exit, so the file is left ReadOnly, Hidden and Archive whether or
                // not the update worked.
                SetLicenceFileAttributes(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive);
            }

            return state;
        }
    }
}
