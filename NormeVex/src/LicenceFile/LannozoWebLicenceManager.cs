/*
 * Obtains, releases and stores licences through a licence service client, keeping the service's
 * key container in a store between calls. GetLicenceFile asks the service for a licence using the
 * serial number and licence key from the settings object and the previous container, then saves
 * the returned container if it changed. RemoveLicence logs the stored container out and clears
 * local state. Each call creates and disposes its own service instance and passes along the two
 * callbacks given to the constructor.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using NormeVex.Resources;
using WuLiSrvcClient;
using WuLiTools;

namespace NormeVex.LicenceFile
{
    public class LannozoWebLicenceManager : ILannozoLicenceFile
    {
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        readonly WulimaSettings m_wulimaSettings;

        /// <exception cref="ArgumentNullException">
        /// keyContainerStore
        /// or
        /// throwsLannozoLicenceServiceGeneralExceptionGenerator
        /// or
        /// throwsLannozoLicenceServiceLicenceExpiredExceptionGenerator
        /// </exception>
        public LannozoWebLicenceManager(string localLicFileName, WulimaSettings wulimaSettings, LannozoLicenceServiceKeyContainerStore keyContainerStore, Func<bool> throwsLannozoLicenceServiceLicenceExpiredExceptionGenerator, Func<bool> throwsLannozoLicenceServiceGeneralExceptionGenerator)
        {
            m_wulimaSettings = wulimaSettings;
            LocalLicenceFileName = localLicFileName;
            // The store and both callbacks are required; a null for any of them throws
            // ArgumentNullException at construction.
            KeyContainerStore = keyContainerStore ?? throw new ArgumentNullException(nameof(keyContainerStore));
            ThrowsLannozoLicenceServiceGeneralExceptionGenerator = throwsLannozoLicenceServiceGeneralExceptionGenerator ?? throw new ArgumentNullException(nameof(throwsLannozoLicenceServiceGeneralExceptionGenerator));
            ThrowsLannozoLicenceServiceLicenceExpiredExceptionGenerator = throwsLannozoLicenceServiceLicenceExpiredExceptionGenerator ?? throw new ArgumentNullException(nameof(throwsLannozoLicenceServiceLicenceExpiredExceptionGenerator));
        }

        public LannozoLicenceServiceKeyContainerStore KeyContainerStore { get; }
        public string LocalLicenceFileName { get; set; }

        /// <summary>
        /// Reads and writes go straight to the settings object, so a value set here is what the
        /// next GetLicenceFile sends to the service.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return m_wulimaSettings.SerialNumber;
            }
            set
            {
                m_wulimaSettings.SerialNumber = value;
            }
        }

        Func<bool> ThrowsLannozoLicenceServiceGeneralExceptionGenerator { get; }

        Func<bool> ThrowsLannozoLicenceServiceLicenceExpiredExceptionGenerator { get; }

        public void GetLicenceFile()
        {
            try
            {
                using (var service = new LannozoLicenceService(
                    ThrowsLannozoLicenceServiceLicenceExpiredExceptionGenerator, ThrowsLannozoLicenceServiceGeneralExceptionGenerator))
                {
                    var oldKeyContainer = KeyContainerStore.KeyContainer;

                    var newKeyContainer = service.GetLicence(
                        m_wulimaSettings.SerialNumber, m_wulimaSettings.LicenceKey, LocalLicenceFileName, oldKeyContainer);

                    // The store is written only when the service returns a container that differs
                    // by Equals from the old one.
                    if (!newKeyContainer.Equals(oldKeyContainer))
                    {
                        KeyContainerStore.Save(newKeyContainer);
                    }
                }
            }
            catch (LannozoLicenceServiceLicenceExpiredException expiredEx)
            {
                // An expired licence clears both the local file and the stored container, then
                // throws a localized message; an exception thrown inside this catch is not handled
                // by the sibling catch below.
                DeleteLicenceFile();
                KeyContainerStore.Delete();
                throw new Exception(CultureSpecificResourcesAccessor.GetString(
                    LicServerParams.LastLoadedInstance.WebUiCulture,
                    typeof(GlobalStrings), nameof(GlobalStrings.TheLicenseHasExpired)), expiredEx);
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the store, is wrapped in a localized
                // message with the original as the inner exception.
                throw new Exception(CultureSpecificResourcesAccessor
                    .GetString(LicServerParams.LastLoadedInstance.WebUiCulture,
                    typeof(GlobalStrings), nameof(GlobalStrings.NoLicenseCouldBeObtainedFromTheLicenseServer)), ex);
            }
        }

        public void RemoveLicence()
        {
            try
            {
                var keyContainer = KeyContainerStore.KeyContainer;

                using (var service = new LannozoLicenceService(
                    ThrowsLannozoLicenceServiceLicenceExpiredExceptionGenerator, ThrowsLannozoLicenceServiceGeneralExceptionGenerator))
                {
                    var result = service.LogOutLicence(keyContainer);

                    // The local file is removed only after a successful logout, but the stored
                    // container is deleted in both cases.
                    if (!result.IsSuccess)
                    {
                        m_log.Warn(result.Message);
                    }
                    else
                    {
                        DeleteLicenceFile();

                        m_log.Info(result.Message);
                    }

                    KeyContainerStore.Delete();
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so service and store exceptions reach the caller as they
                // are.
                throw;
            }
        }

        /// <summary>
        /// Anpassung der INIDATEI
        /// </summary>
        /// <param name="ini">Ini-Datei</param>
        public void Repair(IniFile ini)
        {
        }

        /// <summary>
        /// Deletion errors are logged, not thrown, so the expiry path still goes on to delete the
        /// stored container and throw its own message.
        /// </summary>
        void DeleteLicenceFile()
        {
            try
            {
                File.Delete(LocalLicenceFileName);
            }
            catch (Exception ex)
            {
                m_log.Error(ex);
            }
        }
    }
}
