using System;

using System.Threading.Tasks;
using System.Net.Http;

using LightboxCore.DM;
using LightboxCore.Utils;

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
}
