/*
 * Web API endpoint that copies three boolean flags from a posted JSON body onto the LicFileManager
 * returned by the injected accessor, but only when the application runs with verbose launch
 * arguments. The accessor is invoked per request, so the flags land on whatever instance it
 * returns at that moment. The answer is an ActionResult of Ok, or Error when verbose mode is off
 * or any step throws.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;

using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using log4net;
using NormeVex.LicenceFile;
using WuLiTools.Application;

namespace NormeVex.WebServer.Controller
{
    public sealed class DebugController
      : WebApiController
   {
      #region Logging

      private static readonly ILog m_log =
         LogManager
            .GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      #endregion Logging

      #region Construction

      public DebugController(Func<LicFileManager> licFileManagerAccessor)
      {
         LicFileManagerAccessor = licFileManagerAccessor ?? throw new ArgumentNullException(nameof(licFileManagerAccessor));
      }

      #endregion Construction

      #region Properties

      public Func<LicFileManager> LicFileManagerAccessor { get; }

      #endregion Properties

      [Route(HttpVerbs.Post, "/debug")]
      public Task<ActionResult> PostDebugGetsResult()
      {
         // Outside verbose mode the request body is not read and the manager is left untouched;
         // the caller just gets Error.
         if (ApplicationContext.ApplicationLaunchArgs.Verbose == false)
         {
            return Task.FromResult(new ActionResult(LicenceStatus.Error));
         }

         try
         {
            var updateTask = HttpContext.GetRequestDataAsync<DebugData>();

            var licFileManager = LicFileManagerAccessor.Invoke();

            // Reading Result waits for the body to be parsed; if parsing fails it throws here,
            // before any flag is set, and the catch returns Error.
            licFileManager.ThrowsCheckLicenceException = updateTask.Result.LicFileManagerThrowsCheckLicenceException;
            licFileManager.ThrowsLannozoWebLicenceManagerLannozoLicenceServiceGeneralException = updateTask.Result.LannozoWebLicenceManagerThrowsLannozoLicenceServiceGeneralException;
            licFileManager.ThrowsLannozoWebLicenceManagerLannozoLicenceServiceLicenceExpiredException = updateTask.Result.LannozoWebLicenceManagerThrowsLannozoLicenceServiceLicenceExpiredException;

            return Task.FromResult(new ActionResult(LicenceStatus.Ok));
         }
         catch (Exception e)
         {
            m_log.Error($"An unexpected exception occured while processing the web api update debug request.", e);
            return Task.FromResult(new ActionResult(LicenceStatus.Error));
         }
      }
   }
}
