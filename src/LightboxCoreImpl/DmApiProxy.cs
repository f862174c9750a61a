/*
 * Maps Data Management and project hub lookups onto relative REST paths and sends each through one
 * private GetAsync helper. GetAsync prefixes the environment's base path, fetches the response
 * text through ForgeEndpointsProxy, and deserializes it into the requested type. Every ID is
 * escaped with Uri.EscapeDataString before it is placed in a path, so reserved characters cannot
 * split or alter a segment. No status code is returned, and these requests pass no region.
 */
using System;

using System.Threading.Tasks;
using System.Net.Http;

using LightboxCore;
using LightboxCore.DM;
using Newtonsoft.Json;

namespace LightboxCoreImpl
{
    public interface IDMApiProxy
    {
        Task<Versions> GetItemVersionsAsync(string projectId, string itemId);
        Task<LightboxCore.DM.Version> GetVersionAsync(string projectId, string versionId);
        Task<Account> GetAccountAsync(string accountId);
        Task<Projects> GetProjectsAsync(string accountId);
        Task<Project> GetProjectAsync(string accountId, string projectId);
        Task<Item> GetItemAsync(string projectId, string itemId, bool includePathInProject);
    }

    /// <summary>
    /// Calls Forge's Data Management service
    /// </summary>
    public class DMApiProxy : IDMApiProxy
    {
        private readonly ForgeEndpointsProxy _endpointsProxy = new ForgeEndpointsProxy();
        /// <summary>
        /// Fixed at construction from the chosen ServiceEnvironment. All requests from this
        /// instance go to that one environment.
        /// </summary>
        private readonly string _basePath;

        /// <summary>
        /// DMApiProxy Constructor
        /// </summary>
        /// <param name="env">The Forge environment to call</param>
        public DMApiProxy(ServiceEnvironment env)
        {
            _basePath = new ForgeApiEndpoints(env).BasePath;
        }

        public Task<Versions> GetItemVersionsAsync(string projectId, string itemId)
        {
            return GetAsync<Versions>($"/data/v1/projects/{Uri.EscapeDataString(projectId)}/items/{Uri.EscapeDataString(itemId)}/versions");
        }

        public Task<LightboxCore.DM.Version> GetVersionAsync(string projectId, string versionId)
        {
            return GetAsync<LightboxCore.DM.Version>($"/data/v1/projects/{Uri.EscapeDataString(projectId)}/versions/{Uri.EscapeDataString(versionId)}");
        }

        public Task<Account> GetAccountAsync(string accountId)
        {
            // The account ID is used as the hub ID in the route.
            return GetAsync<Account>($"/project/v1/hubs/{Uri.EscapeDataString(accountId)}");
        }

        public Task<Projects> GetProjectsAsync(string accountId)
        {
            return GetAsync<Projects>($"/project/v1/hubs/{Uri.EscapeDataString(accountId)}/projects");
        }

        public Task<Project> GetProjectAsync(string accountId, string projectId)
        {
            return GetAsync<Project>($"/project/v1/hubs/{Uri.EscapeDataString(accountId)}/projects/{Uri.EscapeDataString(projectId)}");
        }

        public Task<Item> GetItemAsync(string projectId, string itemId, bool includePathInProject)
        {
            // bool.ToString() yields "True" or "False", so ToLower turns it into the "true" or
            // "false" the query string gets.
            return GetAsync<Item>($"/data/v1/projects/{Uri.EscapeDataString(projectId)}/items/{Uri.EscapeDataString(itemId)}?includePathInProject={includePathInProject.ToString().ToLower()}");
        }

        /// <summary>
        /// strPath must begin with "/", since it is joined to _basePath by plain concatenation, for
        /// example BasePath + "/project/v1/hubs/x".
        /// </summary>
        private async Task<T> GetAsync<T>(string strPath)
        {
            return JsonConvert.DeserializeObject<T>(await _endpointsProxy.GetApiResponse(_basePath + strPath));
        }
    }
}
