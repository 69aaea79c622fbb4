using System.Threading.Tasks;
using EmbedIO;

namespace NormeVex.WebServer
{
    /// <summary>
    /// What ActionModuleFactory needs to build a module: the route, the verb and the handler.
    /// </summary>
    public interface IActionModuleConstructionParams
    {
        string BaseRoute { get; }

        HttpVerbs Verb { get; }

        Task RequestHandler(IHttpContext context);
    }
}
