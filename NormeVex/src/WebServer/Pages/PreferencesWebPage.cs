/*
 * Page at GET /preferences. It renders the Preferences template with the three web UI settings
 * held by the licence server parameters: language code, items per page and the UTC flag, the same
 * settings that ServiceController's POST /preferences action writes. WebPageBase wraps the result
 * in the header and footer.
 */
using System;

using DotLiquid;
using NormeVex.Resources;

namespace NormeVex.WebServer.Pages
{
   internal class PreferencesWebPage
      : WebPageBase
   {
      #region Construction

      public PreferencesWebPage(Func<LicServerParams> licServerParamsAccessor)
         : base("/preferences", EmbedIO.HttpVerbs.Get)
      {
         LicServerParamsAccessor = licServerParamsAccessor ?? throw new ArgumentNullException(nameof(licServerParamsAccessor));
      }

      #endregion Construction

      #region Properties

      public Func<LicServerParams> LicServerParamsAccessor { get; }

      public override string Title => GlobalStrings.Preferences;

      #endregion Properties

      #region Overrides

      protected override string GetContent(EmbedIO.IHttpContext context)
      {
         var template =
            Template.Parse(
               new System.Text.StringBuilder()
                  .Append(@"{% include 'Preferences' %}").ToString());

         var licServerParams = LicServerParamsAccessor.Invoke();

         // The template sees the language code under the name WebUiLanguage, not
         // WebUiLanguageIsoCode.
         return template.Render(Hash.FromAnonymousObject(new
         {
            WebUiLanguage = licServerParams.WebUiLanguageIsoCode,
            WebUiItemsPerPage = licServerParams.WebUiItemsPerPage,
            WebUiShowUtcTime = licServerParams.WebUiShowUtcTime,
         }));
      }

      #endregion Overrides
   }
}
