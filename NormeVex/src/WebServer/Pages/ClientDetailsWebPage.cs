/*
 * Renders the details page for one client at /client/details/{clientId}: the id from the route
 * goes to an injected generator, and its result is exposed as clientInfo to the DotLiquid
 * 'ClientDetails' include.
 */
using System;
using System.Text;
using EmbedIO;
using NormeVex.Resources;
using NormeVex.WebServer.Drops;
using HttpVerbs = EmbedIO.HttpVerbs;

namespace NormeVex.WebServer.Pages
{
    internal class ClientDetailsWebPage: WebPageBase
    {
        public ClientDetailsWebPage(Func<string, ClientInfoDrop> clientInfoDropGenerator)
            : base("/client/details/{clientId}", HttpVerbs.Get)
        {
            // A null generator is rejected at construction, so GetContent can invoke it without a
            // check.
            ClientInfoDropGenerator = clientInfoDropGenerator ?? throw new ArgumentNullException(nameof(clientInfoDropGenerator));
        }

        public Func<string, ClientInfoDrop> ClientInfoDropGenerator { get; }

        public override string Title { get => GlobalStrings.UserDetails; }

        protected override string GetContent(IHttpContext context)
        {
            // The route value is passed to the generator as is, with no parsing or validation
            // here.
            string clientId = context.Route["clientId"];

            var dataCollection = ClientInfoDropGenerator.Invoke(clientId);

            var stb = new StringBuilder().Append("{% include 'ClientDetails' %}");

            string htmlContent = DotLiquid.Template.Parse(stb.ToString()).Render(DotLiquid.Hash.FromAnonymousObject(new { clientInfo = dataCollection }));
            return htmlContent;
        }
    }
}
