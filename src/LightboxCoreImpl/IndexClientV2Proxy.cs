/*
 * Wraps an indexing service client so callers can fetch diff and index data as raw JSON text and
 * get the categories and external ids of a model version. Category queries first build a filter (a
 * plain geometry filter, or a view filter found through an extra index job and its manifest), then
 * post an index job, wait up to QueryTimeout, and read the finished query's properties as one JSON
 * object per row. The category lookups try five property keys in a fixed order and use the first
 * key that yields any value. Job posting and manifest reads go through IndexingServiceClient,
 * while the raw GET calls use the HttpClient given at construction.
 */
namespace LightboxCoreImpl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;

    using Autodesk.Nucleus.Index.Client.V2;
    using Autodesk.Nucleus.Index.Entities.V2;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using LightboxCore;

    public partial class IndexClientV2Proxy : IIndexClientV2Proxy
    {
        /// <summary>
        /// Does the raw GET calls on the HttpClient set at construction; swapping
        /// IndexingServiceClient later does not change which client these calls use.
        /// </summary>
        private readonly ForgeEndpointsProxy _endpointsProxy;

        /// <summary>
        /// Posts index jobs and reads manifests; replaceable through IndexingServiceClient.
        /// </summary>
        private IIndexClientV2 _indexingServiceV2Client;
        /// <summary>
        /// Endpoint strings append "v2/..." straight after this value, so it has to end with a
        /// slash for the URLs to come out right.
        /// </summary>
        private Uri _baseAddress;

        #region constructors
        /// <summary>
        /// The given client is shared by both inner clients, so its BaseAddress and handlers apply
        /// to every request.
        /// </summary>
        public IndexClientV2Proxy(HttpClient client)
        {
            _baseAddress = client.BaseAddress;
            _endpointsProxy = new ForgeEndpointsProxy(client);
            _indexingServiceV2Client = new IndexClientV2(client);
        }

        /// <summary>
        /// The token function goes to the handler, which calls it when it needs a token; the
        /// environment function is called only here, once.
        /// </summary>
        public IndexClientV2Proxy(Func<string> getBearerToken, Func<ServiceEnvironment> getServiceEnvironment)
        {
            ServiceEnvironment env = getServiceEnvironment.Invoke();
            HttpClient httpClient = new HttpClient(new ForgeClientDelegatingHandler(
                () => getBearerToken.Invoke(),
                true));

            // The base address comes from the environment's endpoints and is set on the client
            // before the inner clients are built from it.
            ForgeApiEndpoints endpoints = new ForgeApiEndpoints(env);
            _baseAddress = endpoints.ConstructionIndexBasePath;
            httpClient.BaseAddress = _baseAddress;

            _endpointsProxy = new ForgeEndpointsProxy(httpClient);
            _indexingServiceV2Client = new IndexClientV2(httpClient);
        }
        #endregion constructors

        /// <summary>
        /// Replacing this changes job posting and manifest reads but not the raw GET calls.
        /// </summary>
        public IIndexClientV2 IndexingServiceClient
        {
            get => _indexingServiceV2Client;
            set => _indexingServiceV2Client = value;
        }

        public async Task<string> GetDiffFieldsAsync(Guid projectId, string diffId)
        {
            //{{indexingUrl}}/v2/projects/{{projectId}}/diffs/{{diffId}}/fields

            string endPoint = $"{_baseAddress}v2/projects/{projectId}/diffs/{diffId}/fields";
            return await _endpointsProxy.GetApiResponse(endPoint);            
        }

        /// <summary>
        /// With an empty queryId the "/queries/{queryId}" part is dropped, so "d1" with no query
        /// becomes ".../diffs/d1/properties".
        /// </summary>
        public async Task<string> GetDiffPropertiesAsync(Guid projectId, string diffId, string queryId)
        {
            //v2/projects/{projectId}/diffs/{diffId}/queries/{queryId}/properties
            string queryIdExp = string.IsNullOrEmpty(queryId) ? string.Empty : "/queries/" + queryId;
            string endPoint = $"{_baseAddress}v2/projects/{projectId}/diffs/{diffId}{queryIdExp}/properties";
            return await _endpointsProxy.GetApiResponse(endPoint);
        }

        public async Task<string> GetDiffManifestAsync(Guid projectId, string diffId)
        {
            // v2/projects/{projectId}/diffs/{diffId}/manifest
            string endPoint = $"{_baseAddress}v2/projects/{projectId}/diffs/{diffId}/manifest";
            return await _endpointsProxy.GetApiResponse(endPoint);
        }

        public async Task<string> GetIndexManifestAsync(Guid projectId, string indexId)
        {
            // /v2/projects/{projectId}/indexes/{indexId}/manifest
            string endPoint = $"{_baseAddress}v2/projects/{projectId}/indexes/{indexId}/manifest";
            return await _endpointsProxy.GetApiResponse(endPoint);
        }

        /// <summary>
        /// Virtual, so an override also changes what the list-reading helper below parses.
        /// </summary>
        public virtual async Task<string> GetIndexQueryPropertiesAsync(Guid projectId, string indexId, string queryId)
        {
            //GET / v2 / projects / { projectId}/indexes/ {indexId}/queries/{queryId} /properties
            string endPoint = $"{_baseAddress}v2/projects/{projectId}/indexes/{indexId}/queries/{queryId}/properties";
            return await _endpointsProxy.GetApiResponse(endPoint);
        }

        /// <summary>
        /// Returns the sorted distinct values of the first category key that has any, plus that key
        /// so it can be passed back as categoryInternalName; e.g. rows with no Revit category but
        /// IFC classes "IfcWall" and "IfcSlab" give (["IfcSlab","IfcWall"], IFCClass).
        /// </summary>
        public async Task<(List<string>, string)> GetModelVersionCategoriesAsync(string lightboxProjectId, string versionUrn, string modelViewName = null)
        {
            List<string> categories = new List<string>();
            HashSet<string> categoriesSet = new HashSet<string>();
            Guid projectId = Utils.GetGUIDFromProjectId(lightboxProjectId);
            // Either the default geometry filter or one narrowed to the named view; an unknown
            // view name falls back to the default.
            string viewFilterQuery = await getModelViewFilterQueryAsync(projectId, versionUrn, modelViewName);
            IndexVersionsQueryRequest queryRequest = new IndexVersionsQueryRequest
            {
                Versions = new List<Versions>
                {
                    new Versions
                    {
                        VersionUrn = versionUrn,
                        Query = Utils.GetSqlBinaryExpression(viewFilterQuery),
                        Columns = new SqlColumnsExpression
                        {
                            AdditionalProperties = new Dictionary<string, object>
                            {
                                { $"s.props.{InternalCategoryKey.RevitCategory}", true },
                                { $"s.props.{InternalCategoryKey.IFCClass}", true },
                                { $"s.props.{InternalCategoryKey.IFCClass_v4}", true },
                                { $"s.props.{InternalCategoryKey.DWGLayer}", true },
                                { $"s.props.{InternalCategoryKey.NWCCategory}", true }
                            }
                        },
                        Contents = new IndexContents
                        {
                            IncludeNonVisibleObjects = false
                        }
                    }
                }
            };
            List<JsonCategoryResponse> jsonCategoryResponses =
                await GetIndexQueryPropertiesAsListOfObjectsAsync<JsonCategoryResponse>(projectId, queryRequest);
            // Keeps the RevitCategory key if the query returns no rows, even though the list is
            // then empty.
            string categoryInternalName = InternalCategoryKey.RevitCategory; // Define which Categories we should use
            // Each fallback below runs only when every key before it gave no value.
            if (jsonCategoryResponses.Any())
            {
                jsonCategoryResponses.Where(x => !string.IsNullOrEmpty(x.RevitCategory))
                    .ToList()
                    .ForEach(x => {
                        categoriesSet.Add(x.RevitCategory);
                    });

                if (categoriesSet.Count() == 0)
                {
                    categoryInternalName = InternalCategoryKey.IFCClass;
                    jsonCategoryResponses.Where(x => !string.IsNullOrEmpty(x.IfcClass))
                        .ToList()
                        .ForEach(x => {
                            categoriesSet.Add(x.IfcClass);
                        });
                    if (categoriesSet.Count() == 0)
                    {
                        categoryInternalName = InternalCategoryKey.IFCClass_v4;
                        jsonCategoryResponses.Where(x => x.IfcClass_v4 != null && x.IfcClass_v4.Any())
                            .ToList()
                            .ForEach(x => {
                                // Only the first entry of an IFC v4 array counts, so
                                // ["IfcWall","IfcWallStandardCase"] adds just "IfcWall".
                                categoriesSet.Add(x.IfcClass_v4.First());
                            });
                        if (categoriesSet.Count() == 0)
                        {
                            categoryInternalName = InternalCategoryKey.DWGLayer;
                            jsonCategoryResponses.Where(x => !string.IsNullOrEmpty(x.DWGLayer))
                                .ToList()
                                .ForEach(x => {
                                    categoriesSet.Add(x.DWGLayer);
                                });
                            if (categoriesSet.Count() == 0)
                            {
                                categoryInternalName = InternalCategoryKey.NWCCategory;
                                jsonCategoryResponses.Where(x => !string.IsNullOrEmpty(x.NWCCategory))
                                    .ToList()
                                    .ForEach(x => {
                                        categoriesSet.Add(x.NWCCategory);
                                    });
                            }
                            // Reached only once the DWG and NWC keys also gave nothing; the empty
                            // key tells callers no category property was found.
                            if (categoriesSet.Count() == 0)
                            {
                                categoryInternalName = string.Empty;
                            }
                        }
                    }
                }
                // The set removes duplicates before sorting, so each category appears once.
                categories = categoriesSet.ToList();
                categories.Sort();
            }

            return (categories, categoryInternalName);
        }

        /// <summary>
        /// Filters on one category key and value on top of the view filter and returns the external
        /// id of each matching row, in the order they come back.
        /// </summary>
        public async Task<List<string>> GetModelVersionExternalIdsForCategoryAsync(
            string lightboxProjectId, string versionUrn, string categoryInternalName, string categoryValue, string modelViewName = null)
        {
            string viewFilterQuery = await getModelViewFilterQueryAsync(Utils.GetGUIDFromProjectId(lightboxProjectId), versionUrn, modelViewName);
            SqlBinaryExpression queryExpression = Utils.GetSqlBinaryExpression(viewFilterQuery);

            // The value is wrapped in single quotes with inner quotes doubled, so "O'Brien"
            // becomes "'O''Brien'".
            queryExpression.AdditionalProperties.Add($"s.props.{categoryInternalName}", QuoteLiteral(categoryValue));
            IndexVersionsQueryRequest queryRequest = new IndexVersionsQueryRequest
            {
                Versions = new List<Versions>
                {
                    new Versions
                    {
                        VersionUrn = versionUrn,
                        Query = queryExpression,
                        Columns = new SqlColumnsExpression
                        {
                            AdditionalProperties = new Dictionary<string, object>
                            {
                                { "s.externalId", true }
                            }
                        },
                        Contents = new IndexContents
                        {
                            IncludeNonVisibleObjects = false
                        }
                    }
                }
            };
            List<JsonExternalIdResponse> jsonObjects = await GetIndexQueryPropertiesAsListOfObjectsAsync<JsonExternalIdResponse>(Utils.GetGUIDFromProjectId(lightboxProjectId), queryRequest);
            // Duplicate or null ids are kept as returned.
            return jsonObjects.Select(x => x.externalId).ToList();
        }

       
        /// <summary>
        /// Returns an empty list when the job status is not COMPLETE or lacks an index or query id,
        /// and throws if a row fails to deserialize.
        /// </summary>
        private async Task<List<T>> GetIndexQueryPropertiesAsListOfObjectsAsync<T>(Guid projectId, IndexVersionsQueryRequest verQueryReq)
        {
            List<T> jsonObjects = new List<T>();
            // Only the first job status is used, since each request here holds a single version.
            IndexJobStatus jobStatus = (await Utils.PostIndexJobAndWait(_indexingServiceV2Client, projectId, verQueryReq, QueryTimeout)).First();
            if (jobStatus != null && jobStatus.State == JobState.COMPLETE)
            {
                string indexId = jobStatus.IndexId;
                string queryId = jobStatus.QueryId;

                if (!string.IsNullOrEmpty(indexId) && !string.IsNullOrEmpty(queryId))
                {
                    var queryResults = await GetIndexQueryPropertiesAsync(projectId, indexId, queryId);
                    // The properties body is a run of JSON objects, not one array, so the reader
                    // has to allow several top-level values.
                    JsonTextReader reader = new JsonTextReader(new StringReader(queryResults));
                    reader.SupportMultipleContent = true; // read all instead of first object
                    var serializer = new JsonSerializer();
                    try
                    {
                        // Each Read moves to the next object's start and Deserialize then reads
                        // that whole object, so one loop pass gives one row.
                        while (reader.Read())
                        {
                            jsonObjects.Add(serializer.Deserialize<T>(reader));
                        }
                    }
                    catch (System.Exception e)
                    {
                        // The error is logged and rethrown, so callers never receive a partial
                        // list.
                        Console.WriteLine("Lightbox : GetIndexQueryPropertiesAsListOfObjectsAsync : Error deserializing json object: " + e.Message);
                        throw;
                    }
                }
            }
            return jsonObjects;
        }

        /// <summary>
        /// Builds a map from each category value to the external ids carrying it, using the same
        /// key fallback order as the category list but without returning which key was used.
        /// </summary>
        public async Task<Dictionary<string, HashSet<string>>> GetModelVersionObjectsByCategoryAsync(
            string lightboxProjectId, string versionUrn, string modelViewName = null)
        {
            Dictionary<string, HashSet<string>> mapCategory2ExtIds = new Dictionary<string, HashSet<string>>();
            Guid projectId = Utils.GetGUIDFromProjectId(lightboxProjectId);
            string viewFilterQuery = await getModelViewFilterQueryAsync(projectId, versionUrn, modelViewName);

            IndexVersionsQueryRequest queryRequest = new IndexVersionsQueryRequest
            {
                Versions = new List<Versions>
                {
                    new Versions
                    {
                        VersionUrn = versionUrn,
                        Query = Utils.GetSqlBinaryExpression(viewFilterQuery),
                        Columns = new SqlColumnsExpression
                        {
                            AdditionalProperties = new Dictionary<string, object>
                            {
                                { "s.externalId", true },
                                { $"s.props.{InternalCategoryKey.RevitCategory}", true },
                                { $"s.props.{InternalCategoryKey.IFCClass}", true },
                                { $"s.props.{InternalCategoryKey.IFCClass_v4}", true },
                                { $"s.props.{InternalCategoryKey.DWGLayer}", true },
                                { $"s.props.{InternalCategoryKey.NWCCategory}", true }
                            }
                        },
                        Contents = new IndexContents
                        {
                            IncludeNonVisibleObjects = false
                        }
                    }
                }
            };
            List<JsonCategoryResponse> jsonCategoryResponses =
                await GetIndexQueryPropertiesAsListOfObjectsAsync<JsonCategoryResponse>(projectId, queryRequest);
            if (jsonCategoryResponses.Any())
            {
                // A whitespace-only category passes this filter but the helper skips it, so rows
                // whose Revit category is all spaces leave the map empty and the IFC key is tried
                // next.
                jsonCategoryResponses.Where(x => !string.IsNullOrEmpty(x.RevitCategory))
                    .ToList()
                    .ForEach(x => {
                        MapCategoryToExternalId(mapCategory2ExtIds, x.RevitCategory, x.externalId);
                    });

                if (mapCategory2ExtIds.Count == 0)
                {
                    jsonCategoryResponses.Where(x => !string.IsNullOrEmpty(x.IfcClass))
                        .ToList()
                        .ForEach(x => {
                            MapCategoryToExternalId(mapCategory2ExtIds, x.IfcClass, x.externalId);
                        });
                    if (mapCategory2ExtIds.Count == 0)
                    {
                        jsonCategoryResponses.Where(x => x.IfcClass_v4 != null && x.IfcClass_v4.Any())
                            .ToList()
                            .ForEach(x => {
                                MapCategoryToExternalId(mapCategory2ExtIds, x.IfcClass_v4.First(), x.externalId);
                            });
                        if (mapCategory2ExtIds.Count() == 0)
                        {
                            jsonCategoryResponses.Where(x => !string.IsNullOrEmpty(x.DWGLayer))
                                .ToList()
                                .ForEach(x => {
                                    MapCategoryToExternalId(mapCategory2ExtIds, x.DWGLayer, x.externalId);
                                });
                            if (mapCategory2ExtIds.Count() == 0)
                            {
                                jsonCategoryResponses.Where(x => !string.IsNullOrEmpty(x.NWCCategory))
                                    .ToList()
                                    .ForEach(x => {
                                        MapCategoryToExternalId(mapCategory2ExtIds, x.NWCCategory, x.externalId);
                                    });
                            }
                        }
                    }
                }
            }
            return mapCategory2ExtIds;
        }
        #region private
        /// <summary>
        /// Adds the category with an empty set even when the id is blank, so a category can appear
        /// with no ids; repeated ids merge in the set.
        /// </summary>
        private void MapCategoryToExternalId(Dictionary<string, HashSet<string>> mapCateg2ExtIds, string category, string extId)
        {
            if (!string.IsNullOrWhiteSpace(category))
            {
                if (mapCateg2ExtIds.ContainsKey(category))
                {
                    if (!string.IsNullOrWhiteSpace(extId))
                    {
                        mapCateg2ExtIds[category].Add(extId);
                    }
                }
                else
                {
                    mapCateg2ExtIds[category] = new HashSet<string>();
                    if (!string.IsNullOrWhiteSpace(extId))
                    {
                        mapCateg2ExtIds[category].Add(extId);
                    }
                }
            }
        }

        /// <summary>
        /// With no view name no request is made and the default filter is returned.
        /// </summary>
        private async Task<string> getModelViewFilterQueryAsync(Guid projectId, string versionUrn, string modelViewName)
        {
            string viewFilterQuery = DefaultJsonQuery;
            if (!string.IsNullOrEmpty(modelViewName))
            {
                IndexVersionsQueryRequest indexRequest = new IndexVersionsQueryRequest
                {
                    Versions = new List<Versions> { new Versions { VersionUrn = versionUrn } }
                };
                // A plain index job with no query is posted only so its manifest can be read to
                // find the view.
                IndexJobStatus jobStatus = (await Utils.PostIndexJobAndWait(_indexingServiceV2Client, projectId, indexRequest, QueryTimeout))?.FirstOrDefault();
                if (null != jobStatus)
                {
                    IndexManifestDef manifest = await _indexingServiceV2Client.GetIndexManifestAsync(projectId, jobStatus.IndexId);
                    // The view name is matched exactly; when no viewable has that name the pair is
                    // the default and its null Key keeps the default filter.
                    string viewId = Utils.Get3DViewablesInIndex(manifest).FirstOrDefault(x => x.Value == modelViewName).Key;
                    if (null != viewId)
                    {
                        viewFilterQuery = GetViewFilterQueryString(viewId);
                    }
                }
            }
            return viewFilterQuery;
        }

        /// <summary>
        /// Builds an "$and" of the geometry check and a "$contains" on s.views; the id is quoted,
        /// then JSON-encoded, so "a'b" appears in the JSON as "'a''b'".
        /// </summary>
        private string GetViewFilterQueryString(string viewId)
        {
            return // Exclude geometry hash we do not want to include null and look for the particular view id
                    @"
         {
            ""$and"":
            [
               {
                  ""$notnull"": ""s.geomHash""
               },
               {
                  ""$contains"": [""s.views"",  " + JsonConvert.ToString(QuoteLiteral(viewId)) + @"]
               }
            ]
         }";
        }

        /// <summary>
        /// Null becomes "''".
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Field names come from the InternalCategoryKey values, so the selected columns and these
        /// properties must use the same keys; externalId is read only by
        /// GetModelVersionObjectsByCategoryAsync, the one caller of the two that also selects
        /// s.externalId.
        /// </summary>
        private class JsonCategoryResponse
        {
            // deserialized from json with fields
            [JsonProperty(PropertyName = InternalCategoryKey.RevitCategory)]
            public String RevitCategory { get; set; }

            [JsonProperty(PropertyName = InternalCategoryKey.IFCClass)]
            public String IfcClass { get; set; }

            /// <summary>
            /// The service may send this value as an array or as a single value, so the converter
            /// turns both into a list.
            /// </summary>
            [JsonConverter(typeof(IfcClassv4ArrayConverter))]
            [JsonProperty(PropertyName = InternalCategoryKey.IFCClass_v4)]
            public List<String> IfcClass_v4 { get; set; }

            [JsonProperty(PropertyName = InternalCategoryKey.DWGLayer)]
            public String DWGLayer { get; set; }
            [JsonProperty(PropertyName = InternalCategoryKey.NWCCategory)]
            public String NWCCategory { get; set; }

            public string externalId { get; set; }
        }

        private class IfcClassv4ArrayConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(List<string>);
            }

            public override object ReadJson(JsonReader jsonReader, Type objectType, object value, JsonSerializer jsonSerializer)
            {
                // The whole token is loaded first so its type can be checked before it is
                // converted.
                var token = JToken.Load(jsonReader);
                if (token.Type == JTokenType.Array)
                {
                    return token.ToObject<List<string>>();
                }
                else
                {
                    if (token.Type == JTokenType.Null)
                    {
                        return null;
                    }
                    else
                    {
                        // A single value becomes a one-item list, e.g. "IfcWall" gives
                        // ["IfcWall"].
                        return new List<string> { token.ToObject<string>() };
                    }
                }
            }

            /// <summary>
            /// Reading only; with CanWrite false the serializer never calls WriteJson.
            /// </summary>
            public override bool CanWrite
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        private class JsonExternalIdResponse
        {
            public string externalId { get; set; }
        }

        #endregion private

        /// <summary>
        /// Passed to every job wait in this class, including the view lookup job.
        /// </summary>
        public double QueryTimeout { get; set; } = Utils.DefaultJobQueryTimeout;

        /// <summary>
        /// Each key forms both the "s.props.{key}" column path and the JSON property name of the
        /// returned rows.
        /// </summary>
        private static class InternalCategoryKey
        {
            public const string RevitCategory = "p20d8441e";
            public const string IFCClass = "p5526d105";
            public const string IFCClass_v4 = "p3eaa2124";
            public const string DWGLayer = "p22bd5046";
            public const string NWCCategory = "p65060e7e";
        }

        /// <summary>
        /// Used when no view filter applies; it keeps only objects whose geometry hash is not null.
        /// </summary>
        private const string DefaultJsonQuery = @"
         {
            ""$notnull"": ""s.geomHash""
         }";
    }
}
