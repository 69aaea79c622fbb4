/*
 * Serves a paged list of licence-file state entries at /licence/states. ProcessContext reads the
 * page number from the raw URL, and GetContent fetches all entries, takes the slice for PageNum
 * and renders the 'LicenceHistory' include with previous and next links. Unlike the index page,
 * these links carry no query string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using EmbedIO;
using NormeVex.Resources;
using NormeVex.WebServer.Drops;
using HttpVerbs = EmbedIO.HttpVerbs;

namespace NormeVex.WebServer.Pages
{
    internal class LicenceStatesWebPage: PagedWebPageBase
    {
        public LicenceStatesWebPage(Func<IReadOnlyCollection<LicFileStateContainerDrop>> licFileStateContainerDropsGenerator, Func<LicServerParams> licServerParamsAccessor)
            : base("/licence/states", HttpVerbs.Get, licServerParamsAccessor)
        {
            LicFileStateContainerDropsGenerator = licFileStateContainerDropsGenerator ?? throw new ArgumentNullException(nameof(licFileStateContainerDropsGenerator));
        }

        public Func<IReadOnlyCollection<LicFileStateContainerDrop>> LicFileStateContainerDropsGenerator { get; }

        public override string Title { get => GlobalStrings.LicenceStates; }

        protected override string GetContent(IHttpContext context)
        {
            IReadOnlyCollection<LicFileStateContainerDrop> list = LicFileStateContainerDropsGenerator.Invoke();

            // Always at least one page: 0 entries give (0-1)/n+1 = 1.
            int numberOfPages = (list.Count - 1) / ItemsPerPage + 1;
            var filteredList = list.Skip((PageNum - 1) * ItemsPerPage).Take(ItemsPerPage);

            string content = DotLiquid.Template.Parse(new StringBuilder().Append("{% include 'LicenceHistory' %}").ToString()).Render(DotLiquid.Hash.FromAnonymousObject(new { entries = filteredList, isPreviousPageLinkToBeDisplayed = PageNum > 1, previousPageLink = $"/licence/states/page/{PageNum - 1}", isNextPageLinkToBeDisplayed = PageNum < numberOfPages, nextPageLink = $"/licence/states/page/{PageNum + 1}" }));

            return content;
        }

        protected override void ProcessContext(IHttpContext context)
        {
            if (context.Request.RawUrl.StartsWith("/licence/states/page/"))
            {
                try
                {
                    // "/licence/states/page/4" splits into ["licence","states","page","4"], so
                    // index 3 is the number; RawUrl keeps any query string, so "4?x=1" fails to
                    // convert and is only logged, keeping the previous PageNum.
                    PageNum = Convert.ToInt32(context.Request.RawUrl.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries)[3]);
                }
                catch (Exception x)
                {
                    Trace.TraceWarning($"An unexpected exception occured while parsing the page number: {x}");
                }
            }

            base.ProcessContext(context);
        }
    }
}
