using System;

using DotLiquid;
using EmbedIO;
using log4net;
using WuLiTools;

namespace NormeVex.WebServer.Pages
{
   /// <summary>
   /// Base for pages whose lists are split into pages. The page size is read from the current
   /// server parameters on every access, so a changed preference applies on the next request.
   /// </summary>
   internal abstract class PagedWebPageBase
      : WebPageBase
   {
      #region Construction

      protected PagedWebPageBase(string baseRoute, HttpVerbs verb, Func<LicServerParams> licServerParamsAccessor)
         : base(baseRoute, verb)
      {
         LicServerParamsAccessor = licServerParamsAccessor ?? throw new ArgumentNullException(nameof(licServerParamsAccessor));
      }

      #endregion Construction

      #region Properties

      public Func<LicServerParams> LicServerParamsAccessor { get; }

      protected int ItemsPerPage
         => LicServerParamsAccessor.Invoke().WebUiItemsPerPage;

      protected int PageNum { get; set; } = 1;

      #endregion Properties

      #region Overrides

      protected override void InitalizeOnRequest()
      {
         // Pages are reused across requests, so the page number is reset to 1 before each request
         // is handled.
         PageNum = 1;
         base.InitalizeOnRequest();
      }

      protected override void ProcessContext(IHttpContext context)
      {
         base.ProcessContext(context);
      }

      #endregion Overrides
   }
}
