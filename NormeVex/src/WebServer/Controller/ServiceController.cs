/*
 * Web API behind the licence service's web UI. It reports the licence manager's current state,
 * triggers a licence update, and stores the web UI preferences. It holds no state of its own:
 * every piece of data and every action comes through delegates passed to the internal constructor,
 * and each is invoked fresh per request. Each action catches every exception, logs it and answers
 * with an Error status, so clients get a JSON body with a status instead of a failed request.
 * Pending in a response means the pending-update delegate returned true.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;

using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using log4net;
using NormeVex.LicenceFile;

namespace NormeVex.WebServer.Controller
{
   public sealed class ServiceController
      : WebApiController
   {
      #region Logging

      private static readonly ILog m_log =
         LogManager
            .GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      #endregion Logging

      #region Construction

      /// <summary>
      /// All six delegates are required; a null one throws ArgumentNullException at construction
      /// rather than on the first request.
      /// </summary>
      internal ServiceController(Func<LicManagerCurrentState> currentLicenceManagerStateGenerator, Func<LicFileStateContainer> currentLicenceFileStateGenerator,
         Func<bool> licenceUpdatePendingGenerator, Action forceLicenceUpdateAction,
         Func<LicServerParams> licServerParamsAccessor, Func<LicFileManager> licFileManagerAccessor)
      {
         CurrentLicenceManagerStateGenerator = currentLicenceManagerStateGenerator ?? throw new ArgumentNullException(nameof(currentLicenceManagerStateGenerator));
         CurrentLicenceFileStateGenerator = currentLicenceFileStateGenerator ?? throw new ArgumentNullException(nameof(currentLicenceFileStateGenerator));
         LicenceUpdatePendingGenerator = licenceUpdatePendingGenerator ?? throw new ArgumentNullException(nameof(licenceUpdatePendingGenerator));
         ForceLicenceUpdateAction = forceLicenceUpdateAction ?? throw new ArgumentNullException(nameof(forceLicenceUpdateAction));
         LicServerParamsAccessor = licServerParamsAccessor ?? throw new ArgumentNullException(nameof(licServerParamsAccessor));
         LicFileManagerAccessor = licFileManagerAccessor ?? throw new ArgumentNullException(nameof(licFileManagerAccessor));
      }

      #endregion Construction

      #region Internal Properties

      internal Func<LicFileStateContainer> CurrentLicenceFileStateGenerator { get; }

      internal Func<LicManagerCurrentState> CurrentLicenceManagerStateGenerator { get; }

      internal Action ForceLicenceUpdateAction { get; }

      internal Func<bool> LicenceUpdatePendingGenerator { get; }

      internal Func<LicFileManager> LicFileManagerAccessor { get; }

      internal Func<LicServerParams> LicServerParamsAccessor { get; }

      #endregion Internal Properties

      #region Methods

      [Route(HttpVerbs.Get, "/licence/state")]
      public Task<LicenseStateResult> GetLicenseStateResult()
      {
         try
         {
            // The state is read before the pending check, so both the Pending and Ok answers carry
            // it. If reading it throws, the catch returns Error with a null state, which yields
            // the reduced result.
            var licenceManagerCurrentState = CurrentLicenceManagerStateGenerator.Invoke();

            if (LicenceUpdatePendingGenerator.Invoke() == true)
            {
               return Task.FromResult(new LicenseStateResult(LicenceStatus.Pending, licenceManagerCurrentState));
            }

            return Task.FromResult(new LicenseStateResult(LicenceStatus.Ok, licenceManagerCurrentState));
         }
         catch (Exception e)
         {
            m_log.Error($"An unexpected exception occured while processing the web api licence state request.", e);

            return Task.FromResult(new LicenseStateResult(LicenceStatus.Error, null));
         }
      }

      /// <summary>
      /// Despite the Get prefix, this action is bound to POST.
      /// </summary>
      [Route(HttpVerbs.Post, "/licence/update")]
      public Task<ActionResult> GetLicenseUpdateResult()
      {
         try
         {
            // While an update is pending, the force action is not invoked and the caller gets
            // Pending. Otherwise an update is forced and Ok is returned, which means only that the
            // force action returned without throwing.
            if (LicenceUpdatePendingGenerator.Invoke() == true)
            {
               return Task.FromResult(new ActionResult(LicenceStatus.Pending));
            }

            ForceLicenceUpdateAction.Invoke();

            return Task.FromResult(new ActionResult(LicenceStatus.Ok));
         }
         catch (Exception e)
         {
            m_log.Error($"An unexpected exception occured while processing the web api licence update request.", e);

            return Task.FromResult(new ActionResult(LicenceStatus.Error));
         }
      }

      [Route(HttpVerbs.Post, "/preferences")]
      public Task<ActionResult> PostPreferencesGetsResult()
      {
         try
         {
            // Result waits for the body to be parsed; a bad body throws here and leaves the
            // parameters unchanged.
            var updateTask = HttpContext.GetRequestDataAsync<PreferencesData>();

            var licServerParams = LicServerParamsAccessor.Invoke();

            licServerParams.WebUiLanguageIsoCode = updateTask.Result.WebUiLanguageIsoCode;
            licServerParams.WebUiItemsPerPage = updateTask.Result.WebUiItemsPerPage;
            licServerParams.WebUiShowUtcTime = updateTask.Result.WebUiShowUtcTime;
            // The three values are assigned before Save, so if Save throws the caller gets Error
            // even though the in-memory values have already changed.
            licServerParams.Save();

            return Task.FromResult(new ActionResult(LicenceStatus.Ok));
         }
         catch (Exception e)
         {
            m_log.Error($"An unexpected exception occured while processing the web api update preferences request.", e);
            return Task.FromResult(new ActionResult(LicenceStatus.Error));
         }
      }

      #endregion Methods
   }
}
