// Stand-in for the entities of Autodesk's index client package (Autodesk.Nucleus.Index.Entities.V2),
// written from Lightbox's callers: only the members Lightbox reads and writes.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Nucleus.Index.Entities.V2
{
    public class IndexVersionsQueryRequest
    {
        public List<Versions> Versions { get; set; }
    }

    public class Versions
    {
        public string VersionUrn { get; set; }
        public SqlBinaryExpression Query { get; set; }
        public SqlColumnsExpression Columns { get; set; }
        public IndexContents Contents { get; set; }
    }

    public class IndexContents
    {
        public bool IncludeNonVisibleObjects { get; set; }
    }

    /// <summary>A query: its operators and paths are the object's own keys</summary>
    public class SqlBinaryExpression
    {
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>The columns a query returns: each path is a key of the object</summary>
    public class SqlColumnsExpression
    {
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
    }

    public class IndexJobStatusBatch
    {
        public List<IndexJobStatus> Data { get; set; }
        public JobLinks Links { get; set; }
    }

    public class JobLinks
    {
        public Link Job { get; set; }
    }

    public class Link
    {
        public string Href { get; set; }
    }

    public class IndexJobStatus
    {
        public JobState State { get; set; }
        public Guid ProjectId { get; set; }
        public string IndexId { get; set; }
        public string QueryId { get; set; }
        public List<string> VersionUrns { get; set; }
        public List<ResourceError> Errors { get; set; }
    }

    public class ResourceError
    {
        public string Title { get; set; }
        public string Detail { get; set; }
    }

    public class IndexManifestDef
    {
        public List<SeedFileDef> SeedFiles { get; set; }
    }

    public class DiffManifestDef
    {
        public List<SeedFileDef> SeedFiles { get; set; }
    }

    public class SeedFileDef
    {
        public bool? IsInputFileSupported { get; set; }
        public List<ViewDef> Views { get; set; } = new List<ViewDef>();
    }

    public class ViewDef
    {
        public string Id { get; set; }
        public bool Is3d { get; set; }
        public string ViewableName { get; set; }
    }

    public class DiffVersionsQueryRequest
    {
        public List<Diffs> Diffs { get; set; }
    }

    public class Diffs
    {
        public string CurVersionUrn { get; set; }
        public string PrevVersionUrn { get; set; }
        public SqlBinaryExpression Query { get; set; }
    }

    public class DiffJobStatusBatch
    {
        public List<DiffJobStatus> Diffs { get; set; }
    }

    public class DiffJobStatus
    {
        public JobState State { get; set; }
        public string DiffId { get; set; }
        public string QueryId { get; set; }
        public DiffStats Stats { get; set; }
        public List<ResourceError> Errors { get; set; }
    }

    public class DiffStats
    {
        public int Added { get; set; }
        public int Removed { get; set; }
        public int Modified { get; set; }
    }

    public enum DiffType
    {
        Added,
        Removed,
        Modified,
        Unchanged
    }

    /// <summary>One element of a diff: its current values, and the previous ones in Prev</summary>
    public class DiffIndexDef
    {
        public DiffType Type { get; set; }
        public string ExternalId { get; set; }
        public int OtgId { get; set; }
        public int LmvId { get; set; }
        public List<string> Views { get; set; }
        public JObject Props { get; set; }
        public string GeomHash { get; set; }
        public PointDef BboxMin { get; set; }
        public PointDef BboxMax { get; set; }
        public DiffIndexDef Prev { get; set; }
    }

    public class PointDef
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class FieldsDef
    {
        public string Key { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The state of an index or diff job. Callers name the finished state Success, Completed or COMPLETE,
    /// and the running one Active, Loading or InProgress: the names of one state share its value.
    /// </summary>
    public enum JobState
    {
        InProgress,
        Active = InProgress,
        Loading = InProgress,
        Completed,
        Success = Completed,
        COMPLETE = Completed,
        Failed
    }
}
