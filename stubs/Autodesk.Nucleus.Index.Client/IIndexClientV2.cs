// Stand-in for the client interface of Autodesk's index client package: the calls Lightbox makes.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Nucleus.Index.Entities.V2;

namespace Autodesk.Nucleus.Index.Client.V2
{
    public interface IIndexClientV2
    {
        Task<IndexJobStatusBatch> PostIndexJobV2Async(Guid projectId, IndexVersionsQueryRequest request, TimeSpan timeout);
        Task<IndexJobStatusBatch> QueryIndexJobV2Async(string href, TimeSpan timeout);
        Task<IndexManifestDef> GetIndexManifestAsync(Guid projectId, string indexId);
        Task<DiffJobStatusBatch> PostDiffJobsBatchStatusAsync(bool useCache, DiffVersionsQueryRequest request, Guid projectId);
        Task<DiffIndexDef> GetDiffPropertiesAsync(Guid projectId, string diffId);
        Task<List<FieldsDef>> GetDiffFieldsAsync(Guid projectId, string diffId);
    }
}
