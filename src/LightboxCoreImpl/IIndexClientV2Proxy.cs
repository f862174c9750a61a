/*
 * Declares a client contract around a settable IIndexClientV2 instance. The diff and index lookups
 * are keyed by a Guid project ID and return raw strings. The model-version queries take a string
 * project ID and a version URN instead.
 */
using System;
using System.Collections.Generic;

using System.Threading.Tasks;

using LightboxCore.Model;

using Autodesk.Nucleus.Index.Client.V2;

namespace LightboxCoreImpl
{
    public interface IIndexClientV2Proxy
    {
        IIndexClientV2 IndexingServiceClient { get; set; }

        Task<string> GetDiffFieldsAsync(Guid projectId, string diffId);
        Task<string> GetDiffPropertiesAsync(Guid projectId, string diffId, string queryId);
        Task<string> GetDiffManifestAsync(Guid projectId, string diffId);

        Task<string> GetIndexManifestAsync(Guid projectId, string indexId);
        Task<string> GetIndexQueryPropertiesAsync(Guid projectId, string indexId, string queryId);

        /// <summary>
        /// modelViewName defaults to null in these three queries, so callers may omit it.
        /// </summary>
        Task<(List<string>, string)> GetModelVersionCategoriesAsync(string lightboxProjectId, string versionUrn, string modelViewName = null);
        Task<Dictionary<string, HashSet<string>>> GetModelVersionObjectsByCategoryAsync(string lightboxProjectId, string versionUrn, string modelViewName = null);
        Task<List<string>> GetModelVersionExternalIdsForCategoryAsync(string lightboxProjectId, string versionUrn, string categoryInternalName, string categoryValue, string modelViewName = null);
    }
}
