/*
 * Serves the client list at "/" and its "/page/N" variant. ProcessContext takes the page number
 * from the path before the base class handles the request. GetContent filters clients by the
 * clientsearch query value, cuts out that page and renders the 'Index' include with previous and
 * next links that carry the query string along.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System; 
using System.Linq;
using System.Text;
using EmbedIO;
using NormeVex.Resources;
using NormeVex.WebServer.Drops;
using HttpVerbs = EmbedIO.HttpVerbs;

namespace NormeVex.WebServer.Pages
{
    internal class IndexWebPage : PagedWebPageBase
    {
        public IndexWebPage(ApplicationInfoDrop applicationInfoDrop, 
                   Func<string, IList<ClientInfoDrop>> clientInfoDropListGenerator,
                   Func<LicServerParams> licServerParamsAccessor)
            : base("/", HttpVerbs.Get, licServerParamsAccessor)
        {
            ApplicationInfoDrop = applicationInfoDrop ?? throw new ArgumentNullException(nameof(applicationInfoDrop));
            ClientInfoDropListGenerator = clientInfoDropListGenerator ?? throw new ArgumentNullException(nameof(clientInfoDropListGenerator));
        }

        public ApplicationInfoDrop ApplicationInfoDrop { get; }

        public Func<string, IList<ClientInfoDrop>> ClientInfoDropListGenerator { get; }

        public override string Title => GlobalStrings.LicenceManager;

        protected override string GetContent(IHttpContext context)
        {
            NameValueCollection queryStringData = context.Request.QueryString;
            // Values are URL-encoded (keys are not) so the rebuilt string can be appended to the
            // paging links, keeping the search filter across pages.
            string queryString = String.Join("&", queryStringData.AllKeys.Select(x => x + "=" + System.Web.HttpUtility.UrlEncode(queryStringData[x])));

            // clientsearch is null when absent from the query; the generator receives it
            // unchanged.
            IList<ClientInfoDrop> list = ClientInfoDropListGenerator.Invoke(queryStringData["clientsearch"]);

            // Ceiling of Count / ItemsPerPage with at least one page: 25 items at 10 per page give
            // 24/10+1 = 3, and 0 items give -1/10+1 = 1 since integer division truncates toward
            // zero.
            int numberOfPages = (list.Count - 1) / ItemsPerPage + 1;
            // Page 3 at 10 per page skips 20 and takes items 21 to 25.
            var filteredClients = list.Skip((PageNum - 1) * ItemsPerPage).Take(ItemsPerPage);

            var template = DotLiquid.Template.Parse(new StringBuilder().Append("{% include 'Index' %}").ToString());

            string content = template.Render(DotLiquid.Hash.FromAnonymousObject(
                new { 
                    appInfo = ApplicationInfoDrop, 
                    clients = filteredClients, 
                    isPreviousPageLinkToBeDisplayed = PageNum > 1,
                    previousPageLink = $"/page/{PageNum-1}{(string.IsNullOrEmpty(queryString) ? string.Empty : "?"+queryString  )}", 
                    isNextPageLinkToBeDisplayed = PageNum < numberOfPages,
                    nextPageLink = $"/page/{PageNum+1}{(string.IsNullOrEmpty(queryString) ? string.Empty : "?" + queryString  )}",
                    listViewModel = AccessRules.SoftwareAccessRuleListViewModel.Create()
                }));

            return content;
        }

        protected override void ProcessContext(IHttpContext context)
        {
            if (context.RequestedPath.StartsWith("/page/"))
            {
                try
                {
                    // Splitting "/page/4" with empties removed gives ["page","4"], so index 1 is
                    // the number; a missing or non-numeric part throws and is only logged, leaving
                    // PageNum as it was.
                    PageNum = Convert.ToInt32(context.RequestedPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                catch (Exception x)
                {
                    Trace.TraceWarning(string.Format("An unexpected exception occured while parsing the page number: {0}", x));
                }
            }

            base.ProcessContext(context);
        }
    }
}
