// Stand-in for the Forge cloud that Lightbox calls: Data Management, Model Derivative and Construction Index.
// Not Autodesk's service: it answers the routes Lightbox uses, computing each answer from a JSON data file
// (accounts and projects, items with their versions and objects, the property fields).
// Start: dotnet run --project stubs/ForgeStandIn -- --urls http://127.0.0.1:5080 stubs/ForgeStandIn/sample.json
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace ForgeStandIn
{
    public static class StandIn
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Builds the app from the command line: ASP.NET Core options (--urls), and the data file (the .json argument)
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args.Where(a => !a.EndsWith(".json")).ToArray());
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            ForgeModel model = new ForgeModel(JsonNode.Parse(File.ReadAllText(args.Last(a => a.EndsWith(".json")))).AsObject());
            app.Run(model.HandleAsync);
            return app;
        }
    }

    /// <summary>
    /// The data file, and the answers the routes compute from it
    /// </summary>
    public class ForgeModel
    {
        private readonly JsonObject _data;
        private readonly ConcurrentDictionary<string, JsonObject> _queries = new ConcurrentDictionary<string, JsonObject>();
        private readonly ConcurrentDictionary<string, string> _jobs = new ConcurrentDictionary<string, string>();
        private int _nNextId;

        public ForgeModel(JsonObject data)
        {
            _data = data;
        }

        public async Task HandleAsync(HttpContext ctx)
        {
            (int status, string body) answer;
            string strAuth = ctx.Request.Headers.Authorization.ToString();
            // This stub accepts any request whose Authorization header is "Bearer " followed by
            // any non-blank text. The real Forge services check the token itself and answer 401
            // when it is invalid or expired.
            if (!strAuth.StartsWith("Bearer ") || string.IsNullOrWhiteSpace(strAuth.Substring(7)))
            {
                answer = (401, Error("The request has no bearer token"));
            }
            else
            {
                string[] seg = ctx.Request.Path.Value.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                JsonObject body = HttpMethods.IsPost(ctx.Request.Method) ? (await JsonNode.ParseAsync(ctx.Request.Body)).AsObject() : null;
                string strBase = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
                try
                {
                    answer = Route(seg, ctx.Request.Query, body, strBase);
                }
                catch (KeyNotFoundException e)
                {
                    answer = (404, Error(e.Message));
                }
            }
            ctx.Response.StatusCode = answer.status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(answer.body);
        }

        private (int, string) Route(string[] seg, IQueryCollection query, JsonObject body, string strBase)
        {
            string[] a;
            // Data Management
            if (Match(seg, "project/v1/hubs/*", out a))
                return Ok(new JsonObject { ["data"] = Resource("hubs", Account(a[0]), "name") });
            // Here the whole list comes back in one answer with no paging links. The real Data
            // Management API pages long lists of projects and versions and gives a link to the
            // next page.
            if (Match(seg, "project/v1/hubs/*/projects", out a))
                return Ok(new JsonObject { ["data"] = new JsonArray(Account(a[0])["projects"].AsArray().Select(p => (JsonNode)Resource("projects", p, "name")).ToArray()) });
            if (Match(seg, "project/v1/hubs/*/projects/*", out a))
                return Ok(new JsonObject { ["data"] = Resource("projects", Find(Account(a[0])["projects"], "id", a[1]), "name") });
            if (Match(seg, "data/v1/projects/*/items/*/versions", out a))
                return Ok(new JsonObject { ["data"] = new JsonArray(Item(a[0], a[1])["versions"].AsArray().Select(v => (JsonNode)VersionResource(v)).ToArray()) });
            if (Match(seg, "data/v1/projects/*/versions/*", out a))
                return Ok(new JsonObject { ["data"] = VersionResource(Version(a[1], a[0])) });
            if (Match(seg, "data/v1/projects/*/items/*", out a))
            {
                JsonObject item = Item(a[0], a[1]);
                JsonObject attributes = new JsonObject { ["displayName"] = Str(item, "name") };
                if ("true" == query["includePathInProject"])
                {
                    attributes["pathInProject"] = Str(item, "path");
                }
                return Ok(new JsonObject { ["data"] = new JsonObject { ["type"] = "items", ["id"] = Str(item, "id"), ["attributes"] = attributes } });
            }
            // Model Derivative
            if (Match(seg, "modelderivative/v2/designdata/*/manifest", out a))
                return Ok(new JsonObject { ["urn"] = a[0], ["status"] = Str(Derivative(a[0]), "status") });
            if (Match(seg, "modelderivative/v2/designdata/*/manifest/*", out a))
                return (200, Str(Derivative(a[0])["derivatives"], a[1]) ?? throw new KeyNotFoundException("Unknown derivative " + a[1]));
            if (Match(seg, "modelderivative/v2/designdata/*/metadata", out a))
            {
                JsonArray views = new JsonArray(Derivative(a[0])["views"].AsArray().Select(v => (JsonNode)new JsonObject { ["name"] = Str(v, "name"), ["role"] = Str(v, "role"), ["guid"] = Str(v, "id") }).ToArray());
                return Ok(new JsonObject { ["data"] = new JsonObject { ["type"] = "metadata", ["metadata"] = views } });
            }
            if (Match(seg, "modelderivative/v2/designdata/*/metadata/*", out a))
                return InProgress(a[0]) ?? Ok(new JsonObject { ["data"] = new JsonObject { ["type"] = "objects", ["objects"] = ObjectTree(ViewObjects(Derivative(a[0]), a[1]), null) } });
            if (Match(seg, "modelderivative/v2/designdata/*/metadata/*/properties", out a))
                return InProgress(a[0]) ?? Ok(new JsonObject { ["data"] = new JsonObject { ["type"] = "properties", ["collection"] = new JsonArray(ViewObjects(Derivative(a[0]), a[1]).Select(o => (JsonNode)ObjectProperties(o)).ToArray()) } });
            // Construction Index
            if (Match(seg, "construction/index/v2/projects/*/indexes:batch-status", out a))
                return Ok(IndexJobs(a[0], body, strBase));
            if (Match(seg, "construction/index/v2/jobs/*", out a))
                return (200, _jobs.TryGetValue(a[0], out string strJob) ? strJob : throw new KeyNotFoundException("Unknown job " + a[0]));
            if (Match(seg, "construction/index/v2/projects/*/indexes/*/manifest", out a))
                return Ok(Manifest(Version(FromBase64Url(a[1]))));
            if (Match(seg, "construction/index/v2/projects/*/indexes/*/queries/*/properties", out a))
                return (200, Lines(Objects(Version(FromBase64Url(a[1]))).Where(o => Selects(a[2], o)).Select(o => Columns(a[2], o))));
            if (Match(seg, "construction/index/v2/projects/*/diffs:batch-status", out a))
                return Ok(new JsonObject { ["diffs"] = new JsonArray(body["diffs"].AsArray().Select(d => (JsonNode)DiffJob(d.AsObject())).ToArray()) });
            if (Match(seg, "construction/index/v2/projects/*/diffs/*/fields", out a))
                return (200, Lines(_data["fields"].AsArray().Select(f => f.DeepClone().AsObject())));
            if (Match(seg, "construction/index/v2/projects/*/diffs/*/manifest", out a))
                return Ok(Manifest(Version(FromBase64Url(a[1].Split('.')[0]))));
            if (Match(seg, "construction/index/v2/projects/*/diffs/*/properties", out a))
                return (200, Lines(Diff(a[1])));
            if (Match(seg, "construction/index/v2/projects/*/diffs/*/queries/*/properties", out a))
                return (200, Lines(Diff(a[1]).Where(line => Selects(a[2], line))));
            throw new KeyNotFoundException("No route " + string.Join("/", seg));
        }

        #region Data Management and Model Derivative
        private JsonObject Account(string strId)
        {
            return Find(_data["accounts"], "id", strId);
        }

        private JsonObject Item(string strProjectId, string strItemId)
        {
            JsonObject item = Find(_data["items"], "id", strItemId);
            return Str(item, "project") == strProjectId ? item : throw new KeyNotFoundException("Unknown item " + strItemId);
        }

        private JsonObject Version(string strUrn, string strProjectId = null)
        {
            JsonObject version = _data["items"].AsArray()
                .Where(i => null == strProjectId || Str(i, "project") == strProjectId)
                .SelectMany(i => i["versions"].AsArray())
                .FirstOrDefault(v => Str(v, "urn") == strUrn)?.AsObject();
            return version ?? throw new KeyNotFoundException("Unknown version " + strUrn);
        }

        private JsonObject Derivative(string strBase64Urn)
        {
            return Version(FromBase64Url(strBase64Urn));
        }

        private (int, string)? InProgress(string strBase64Urn)
        {
            return "inprogress" == Str(Derivative(strBase64Urn), "status") ? (202, "{\"result\":\"success\"}") : null;
        }

        private static JsonObject Resource(string strType, JsonNode entity, string strNameAttribute)
        {
            return new JsonObject { ["type"] = strType, ["id"] = Str(entity, "id"), ["attributes"] = new JsonObject { [strNameAttribute] = Str(entity, "name") } };
        }

        private static JsonObject VersionResource(JsonNode version)
        {
            string strUrn = Str(version, "urn");
            return new JsonObject
            {
                ["type"] = "versions",
                ["id"] = strUrn,
                ["attributes"] = new JsonObject { ["versionNumber"] = (int)version["number"] },
                ["relationships"] = new JsonObject { ["derivatives"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "derivatives", ["id"] = ToBase64Url(strUrn) } } }
            };
        }

        /// <summary>
        /// The objects of a view, and the objects without views (the tree's inner nodes)
        /// </summary>
        private static List<JsonObject> ViewObjects(JsonObject version, string strViewId)
        {
            return Objects(version).Where(o => null == o["views"] || o["views"].AsArray().Any(v => (string)v == strViewId)).ToList();
        }

        private static JsonArray ObjectTree(List<JsonObject> objects, int? nParent)
        {
            return new JsonArray(objects.Where(o => (int?)o["parent"] == nParent).Select(o =>
            {
                JsonObject node = new JsonObject { ["objectid"] = (int)o["objectId"], ["name"] = Str(o, "name") };
                JsonArray children = ObjectTree(objects, (int)o["objectId"]);
                if (children.Count > 0)
                {
                    node["objects"] = children;
                }
                return (JsonNode)node;
            }).ToArray());
        }

        private JsonObject ObjectProperties(JsonObject obj)
        {
            JsonObject properties = new JsonObject();
            foreach (KeyValuePair<string, JsonNode> prop in (obj["props"] as JsonObject) ?? new JsonObject())
            {
                JsonObject field = Find(_data["fields"], "key", prop.Key);
                string strCategory = Str(field, "category");
                if (null == properties[strCategory])
                {
                    properties[strCategory] = new JsonObject();
                }
                properties[strCategory][Str(field, "name")] = prop.Value.ToString();
            }
            return new JsonObject { ["objectid"] = (int)obj["objectId"], ["name"] = Str(obj, "name"), ["externalId"] = Str(obj, "externalId"), ["properties"] = properties };
        }
        #endregion

        #region Construction Index
        private JsonObject IndexJobs(string strProjectId, JsonObject request, string strBase)
        {
            JsonArray jobs = new JsonArray();
            foreach (JsonNode req in request["versions"].AsArray())
            {
                string strUrn = Str(req, "versionUrn");
                JsonObject job = new JsonObject { ["projectId"] = strProjectId, ["versionUrns"] = new JsonArray(strUrn) };
                try
                {
                    Version(strUrn);
                    // In this stub an index job is finished within the request that starts it, and
                    // the job link returns the same stored answer. The real Construction Index
                    // service builds indexes asynchronously, so a job can still be running and
                    // must be polled.
                    job["state"] = "Completed";
                    job["indexId"] = ToBase64Url(strUrn);
                    if (null != req["query"] || null != req["columns"])
                    {
                        job["queryId"] = StoreQuery(req["query"], req["columns"]);
                    }
                }
                catch (KeyNotFoundException e)
                {
                    job["state"] = "Failed";
                    job["errors"] = new JsonArray(new JsonObject { ["title"] = "Indexing failed", ["detail"] = e.Message });
                }
                jobs.Add(job);
            }
            string strJobId = "job" + Interlocked.Increment(ref _nNextId);
            JsonObject batch = new JsonObject { ["data"] = jobs, ["links"] = new JsonObject { ["job"] = new JsonObject { ["href"] = $"{strBase}/construction/index/v2/jobs/{strJobId}" } } };
            _jobs[strJobId] = batch.ToJsonString();
            return batch;
        }

        private string StoreQuery(JsonNode query, JsonNode columns)
        {
            string strQueryId = "query" + Interlocked.Increment(ref _nNextId);
            _queries[strQueryId] = new JsonObject { ["query"] = query?.DeepClone(), ["columns"] = columns?.DeepClone() };
            return strQueryId;
        }

        private static JsonObject Manifest(JsonObject version)
        {
            JsonArray views = new JsonArray(version["views"].AsArray().Select(v => (JsonNode)new JsonObject { ["id"] = Str(v, "id"), ["is3d"] = "3d" == Str(v, "role"), ["viewableName"] = Str(v, "name") }).ToArray());
            return new JsonObject { ["seedFiles"] = new JsonArray(new JsonObject { ["isInputFileSupported"] = (bool)version["supported"], ["views"] = views }) };
        }

        private static IEnumerable<JsonObject> Objects(JsonObject version)
        {
            return version["objects"].AsArray().Select(o => o.AsObject());
        }

        private JsonObject Columns(string strQueryId, JsonObject obj)
        {
            JsonObject line = new JsonObject();
            foreach (KeyValuePair<string, JsonNode> column in (_queries[strQueryId]["columns"] as JsonObject) ?? new JsonObject())
            {
                JsonNode value = Lookup(obj, column.Key);
                if (null != value)
                {
                    line[column.Key.Split('.').Last()] = value.DeepClone();
                }
            }
            return line;
        }

        private JsonObject DiffJob(JsonObject request)
        {
            string strCurUrn = Str(request, "curVersionUrn");
            string strPrevUrn = Str(request, "prevVersionUrn");
            JsonObject job = new JsonObject();
            try
            {
                string strDiffId = ToBase64Url(strCurUrn) + "." + ToBase64Url(strPrevUrn);
                List<JsonObject> lines = Diff(strDiffId);
                // A diff is likewise computed at once here, whereas the real service runs diff
                // jobs asynchronously.
                job["state"] = "Completed";
                job["diffId"] = strDiffId;
                job["queryId"] = StoreQuery(request["query"], null);
                job["stats"] = new JsonObject
                {
                    ["added"] = lines.Count(l => "added" == Str(l, "type")),
                    ["removed"] = lines.Count(l => "removed" == Str(l, "type")),
                    ["modified"] = lines.Count(l => "modified" == Str(l, "type"))
                };
            }
            catch (KeyNotFoundException e)
            {
                job["state"] = "Failed";
                job["errors"] = new JsonArray(new JsonObject { ["title"] = "Diff failed", ["detail"] = e.Message });
            }
            return job;
        }

        /// <summary>
        /// The elements added, removed or modified from the previous version to the current one, matched by externalId
        /// </summary>
        private List<JsonObject> Diff(string strDiffId)
        {
            string[] urns = strDiffId.Split('.');
            Dictionary<string, JsonObject> current = Objects(Version(FromBase64Url(urns[0]))).Where(o => null != o["externalId"]).ToDictionary(o => Str(o, "externalId"));
            Dictionary<string, JsonObject> previous = Objects(Version(FromBase64Url(urns[1]))).Where(o => null != o["externalId"]).ToDictionary(o => Str(o, "externalId"));
            List<JsonObject> lines = new List<JsonObject>();
            foreach (string strExternalId in current.Keys.Union(previous.Keys))
            {
                current.TryGetValue(strExternalId, out JsonObject cur);
                previous.TryGetValue(strExternalId, out JsonObject prev);
                JsonObject line = null == cur ? new JsonObject { ["externalId"] = strExternalId } : DiffValues(cur);
                JsonObject prevValues = null == prev ? null : DiffValues(prev);
                if (null != cur && null != prev && JsonNode.DeepEquals(line, prevValues))
                {
                    continue;
                }
                line["type"] = null == prev ? "added" : null == cur ? "removed" : "modified";
                if (null != prevValues)
                {
                    line["prev"] = prevValues;
                }
                lines.Add(line);
            }
            return lines;
        }

        private static JsonObject DiffValues(JsonObject obj)
        {
            JsonArray box = obj["bbox"]?.AsArray();
            return new JsonObject
            {
                ["externalId"] = Str(obj, "externalId"),
                ["otgId"] = (int)obj["objectId"],
                ["lmvId"] = (int)obj["objectId"],
                ["views"] = obj["views"]?.DeepClone(),
                ["props"] = obj["props"]?.DeepClone(),
                ["geomHash"] = obj["geomHash"]?.DeepClone(),
                ["bboxMin"] = null == box ? null : new JsonObject { ["x"] = box[0].DeepClone(), ["y"] = box[1].DeepClone(), ["z"] = box[2].DeepClone() },
                ["bboxMax"] = null == box ? null : new JsonObject { ["x"] = box[3].DeepClone(), ["y"] = box[4].DeepClone(), ["z"] = box[5].DeepClone() }
            };
        }
        #endregion

        #region Queries
        private bool Selects(string strQueryId, JsonObject row)
        {
            JsonNode query = _queries.TryGetValue(strQueryId, out JsonObject stored) ? stored["query"] : throw new KeyNotFoundException("Unknown query " + strQueryId);
            return null == query || IsTrue(Evaluate(query, row));
        }

        /// <summary>
        /// Evaluates a query the code sends: operators $and, $or, $notnull, $contains, $gt, $count, $coalesce;
        /// any other key is a path equal to its value; 'x' is a literal, s.X, s.props.K and s.prev.X are paths
        /// </summary>
        private static JsonNode Evaluate(JsonNode query, JsonObject row)
        {
            if (query is JsonObject expression)
            {
                bool bResult = true;
                foreach (KeyValuePair<string, JsonNode> term in expression)
                {
                    JsonArray args = term.Value as JsonArray;
                    switch (term.Key)
                    {
                        case "$count":
                            return (Evaluate(term.Value, row) as JsonArray)?.Count ?? 0;
                        case "$coalesce":
                            return args.Select(x => Evaluate(x, row)).FirstOrDefault(x => null != x);
                        case "$and":
                            bResult &= args.All(x => IsTrue(Evaluate(x, row)));
                            break;
                        case "$or":
                            bResult &= args.Any(x => IsTrue(Evaluate(x, row)));
                            break;
                        case "$notnull":
                            bResult &= null != Evaluate(term.Value, row);
                            break;
                        case "$contains":
                            JsonNode item = Evaluate(args[1], row);
                            bResult &= Evaluate(args[0], row) is JsonArray list && list.Any(x => JsonNode.DeepEquals(x, item));
                            break;
                        case "$gt":
                            bResult &= double.Parse(Evaluate(args[0], row).ToJsonString()) > double.Parse(Evaluate(args[1], row).ToJsonString());
                            break;
                        default:
                            bResult &= JsonNode.DeepEquals(Lookup(row, term.Key), Evaluate(term.Value, row));
                            break;
                    }
                }
                return bResult;
            }
            if (query is JsonValue value && value.TryGetValue(out string strValue))
            {
                if (strValue.StartsWith("'") && strValue.EndsWith("'") && strValue.Length > 1)
                {
                    return strValue.Substring(1, strValue.Length - 2).Replace("''", "'");
                }
                if (strValue.StartsWith("s."))
                {
                    return Lookup(row, strValue);
                }
            }
            return query;
        }

        private static bool IsTrue(JsonNode node)
        {
            return node is JsonValue value && value.TryGetValue(out bool bValue) && bValue;
        }

        private static JsonNode Lookup(JsonObject row, string strPath)
        {
            JsonNode node = row;
            foreach (string strKey in strPath.Substring(2).Split('.'))
            {
                node = (node as JsonObject)?[strKey];
            }
            return node;
        }
        #endregion

        #region Helpers
        private static bool Match(string[] seg, string strPattern, out string[] args)
        {
            string[] pattern = strPattern.Split('/');
            args = seg.Where((s, i) => i < pattern.Length && "*" == pattern[i]).ToArray();
            return seg.Length == pattern.Length && pattern.Select((p, i) => "*" == p || p == seg[i]).All(x => x);
        }

        private static JsonObject Find(JsonNode array, string strKey, string strValue)
        {
            return array.AsArray().FirstOrDefault(x => Str(x, strKey) == strValue)?.AsObject() ?? throw new KeyNotFoundException($"Unknown {strKey} {strValue}");
        }

        private static string Str(JsonNode node, string strKey)
        {
            return node[strKey]?.ToString();
        }

        private static (int, string) Ok(JsonObject body)
        {
            return (200, body.ToJsonString());
        }

        private static string Lines(IEnumerable<JsonObject> lines)
        {
            return string.Join("\n", lines.Select(l => l.ToJsonString()));
        }

        private static string Error(string strMessage)
        {
            return new JsonObject { ["developerMessage"] = strMessage }.ToJsonString();
        }

        private static string ToBase64Url(string strValue)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(strValue)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string FromBase64Url(string strValue)
        {
            string strBase64 = strValue.Replace('_', '/').Replace('-', '+');
            return Encoding.UTF8.GetString(Convert.FromBase64String(strBase64.PadRight(strBase64.Length + (4 - strBase64.Length % 4) % 4, '=')));
        }
        #endregion
    }
}
