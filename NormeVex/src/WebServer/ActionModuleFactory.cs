/*
 * Builds an EmbedIO ActionModule from a construction-parameter object, passing its base route,
 * HTTP verb and request handler straight through in that order.
 */
namespace NormeVex.WebServer
{
    public static class ActionModuleFactory
    {
        public static EmbedIO.Actions.ActionModule Create(IActionModuleConstructionParams actionModuleConstructionParams)
        {
            return new EmbedIO.Actions.ActionModule(actionModuleConstructionParams.BaseRoute,
                                                 actionModuleConstructionParams.Verb,
                                                 actionModuleConstructionParams.RequestHandler);
        }
    }
}
