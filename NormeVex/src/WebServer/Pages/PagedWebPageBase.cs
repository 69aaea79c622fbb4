/*
 * Base for web pages that split their items into pages. It keeps the requested page number per
 * thread and reads the items-per-page setting from the licence server parameters. Each request
 * resets the page number to 1 before the base class handles it.
 */
using System;
using System.Threading;

using DotLiquid;
using EmbedIO;
using log4net;
using WuLiTools;

namespace NormeVex.WebServer.Pages
{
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

      /// <summary>
      /// Starts at 1 on each thread that has not set it yet.
      /// </summary>
      private readonly ThreadLocal<int> m_pageNum = new ThreadLocal<int>(() => 1);

      public Func<LicServerParams> LicServerParamsAccessor { get; }

      /// <summary>
      /// Invokes the accessor on every read, so a saved change to items per page applies to the
      /// next read.
      /// </summary>
      protected int ItemsPerPage
         => LicServerParamsAccessor.Invoke().WebUiItemsPerPage;

      /// <summary>
      /// One per thread, as one page object serves concurrent requests; a request sets and reads
      /// it on its own thread before its first await.
      /// </summary>
      protected int PageNum { get => m_pageNum.Value; set => m_pageNum.Value = value; }

      #endregion Properties

      #region Overrides

      protected override void InitalizeOnRequest()
      {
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
