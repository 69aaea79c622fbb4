/*
 * Base for the server-rendered web UI pages. RequestHandler runs the per-request hooks, sets the
 * UI culture from the saved web UI language, and writes the page content wrapped in the shared
 * Header and Footer templates. Subclasses supply the route, verb and title, and render their own
 * body in GetContent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using DotLiquid;
using EmbedIO;
using log4net;
using WuLiTools.Application;

namespace NormeVex.WebServer.Pages
{
   internal abstract class WebPageBase
      : IActionModuleConstructionParams
   {
      #region Logging

      private static readonly ILog m_log =
            LogManager
               .GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      #endregion Logging

      #region Construction

      protected WebPageBase(string baseRoute, HttpVerbs verb)
      {
         BaseRoute = baseRoute;
         Verb = verb;
      }

      #endregion Construction

      #region Abstracts

      protected abstract string GetContent(IHttpContext context);

      #endregion Abstracts

      #region Properties

      public string BaseRoute { get; }

      public abstract string Title { get; }

      public HttpVerbs Verb { get; }

      #endregion Properties

      #region Methods

      /// <summary>
      /// InitalizeOnRequest and the culture come before ProcessContext and rendering, so hooks
      /// start from reset state and the localized Title and content use the chosen language.
      /// </summary>
      public async Task RequestHandler(IHttpContext context)
      {
         InitalizeOnRequest();

         try
         {
            // Parameters are loaded with LicServerParams.Load on each request. If loading fails or
            // the language code is not a valid culture name, the error is logged and the thread
            // keeps its current UI culture.
            var licServerParams = LicServerParams.Load();
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(licServerParams.WebUiLanguageIsoCode);
         }
         catch (Exception e)
         {
            m_log.Error($"An unexpected exception occured while detecting the web ui culture.", e);
         }

         ProcessContext(context);

         using TextWriter writer =
            context.OpenResponseText(null, false, true);

         // The subclass's content is already rendered, so it goes in as a variable and is not
         // parsed as Liquid again.
         var template =
            Template.Parse(
               new StringBuilder()
                  .Append(@"{% include 'Header' %}")
                  .Append(@"{{ Content }}")
                  .Append(@"{% include 'Footer' %}").ToString());

         // GetContent is called here, after the response writer is open. DebugMode passes the
         // verbose launch flag to the templates.
         var renderResult =
            template.Render(Hash.FromAnonymousObject(new
            {
               DebugMode = ApplicationContext.ApplicationLaunchArgs.Verbose,
               TitleString = Title,
               Content = GetContent(context),
            }));

         await
            writer.WriteAsync(renderResult)
                  .ConfigureAwait(false);
      }

      #endregion Methods

      #region Virtuals

      protected virtual void InitalizeOnRequest()
      {
      }

      protected virtual void ProcessContext(IHttpContext context)
      {
      }

      #endregion Virtuals
   }
}
