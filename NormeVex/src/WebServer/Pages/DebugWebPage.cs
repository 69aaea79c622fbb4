/*
 * Serves /debug by fetching the current LicFileManager through an accessor and rendering the
 * DotLiquid 'Debug' include with three of its exception flags.
 */
using System; 
using System.Text;
using EmbedIO;
using NormeVex.LicenceFile;
using HttpVerbs = EmbedIO.HttpVerbs;

namespace NormeVex.WebServer.Pages
{
    internal class DebugWebPage: WebPageBase
    {
        public DebugWebPage(Func<LicFileManager> licFileManagerAccessor)
            : base("/debug", HttpVerbs.Get)
        {
            LicFileManagerAccessor = licFileManagerAccessor ?? throw new ArgumentNullException(nameof(licFileManagerAccessor));
        }

        public Func<LicFileManager> LicFileManagerAccessor { get; }

        public override string Title { get => "Debug"; }

        protected override string GetContent(IHttpContext context)
        {
            // The accessor runs on each request, so the page shows the manager's flag values at
            // render time rather than at construction.
            var licFileManager = LicFileManagerAccessor.Invoke();

            var stb = new StringBuilder().Append("{% include 'Debug' %}");

            // The anonymous-object property names become the template variable names, so renaming
            // one breaks its use in the 'Debug' include.
            string htmlContent = DotLiquid.Template.Parse(stb.ToString()).Render(DotLiquid.Hash.FromAnonymousObject(new { ThrowsCheckLicenceException = licFileManager.ThrowsCheckLicenceException, ThrowsLannozoWebLicenceManagerLannozoLicenceServiceGeneralException = licFileManager.ThrowsLannozoWebLicenceManagerLannozoLicenceServiceGeneralException, ThrowsLannozoWebLicenceManagerLannozoLicenceServiceLicenceExpiredException = licFileManager.ThrowsLannozoWebLicenceManagerLannozoLicenceServiceLicenceExpiredException}));
            return htmlContent;
        }
    }
}
