using System;

namespace LightboxCore
{
    /// <summary>
    /// The base paths of the Forge services of an environment.
    /// The environment variable LIGHTBOX_FORGE_BASE_PATH, when set, replaces the environment's host.
    /// </summary>
    public class ForgeApiEndpoints
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="env">The Forge environment</param>
        public ForgeApiEndpoints(ServiceEnvironment env)
        {
            string strBasePath = Environment.GetEnvironmentVariable("LIGHTBOX_FORGE_BASE_PATH");
            if (string.IsNullOrEmpty(strBasePath))
            {
                strBasePath = (ServiceEnvironment.Staging == env) ? "https://developer-stg.api.autodesk.com" : "https://developer.api.autodesk.com";
            }
            BasePath = strBasePath.TrimEnd('/');
            ConstructionIndexBasePath = new Uri(BasePath + "/construction/index/");
        }

        /// <summary>
        /// The Forge base path, without a trailing slash
        /// </summary>
        public string BasePath { get; }

        /// <summary>
        /// The base path of the Construction Index service
        /// </summary>
        public Uri ConstructionIndexBasePath { get; }
    }
}
