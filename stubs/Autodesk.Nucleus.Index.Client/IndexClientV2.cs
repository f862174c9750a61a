// Stand-in for the client of Autodesk's index client package: the index service's routes, called over HTTP
// on the HttpClient's BaseAddress (Lightbox gives it the Construction Index base path).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Nucleus.Index.Entities.V2;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Autodesk.Nucleus.Index.Client.V2
{
    public class IndexClientV2 : IIndexClientV2
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly HttpClient _client;

        public IndexClientV2(HttpClient client)
        {
            _client = client;
        }

        public async Task<IndexJobStatusBatch> PostIndexJobV2Async(Guid projectId, IndexVersionsQueryRequest request, TimeSpan timeout)
        {
            return JsonConvert.DeserializeObject<IndexJobStatusBatch>(await SendAsync(HttpMethod.Post, $"v2/projects/{projectId}/indexes:batch-status", request, timeout));
        }

        public async Task<IndexJobStatusBatch> QueryIndexJobV2Async(string href, TimeSpan timeout)
        {
            return JsonConvert.DeserializeObject<IndexJobStatusBatch>(await SendAsync(HttpMethod.Get, href, null, timeout));
        }

        public async Task<IndexManifestDef> GetIndexManifestAsync(Guid projectId, string indexId)
        {
            return JsonConvert.DeserializeObject<IndexManifestDef>(await SendAsync(HttpMethod.Get, $"v2/projects/{projectId}/indexes/{indexId}/manifest", null, _client.Timeout));
        }

        public async Task<DiffJobStatusBatch> PostDiffJobsBatchStatusAsync(bool useCache, DiffVersionsQueryRequest request, Guid projectId)
        {
            return JsonConvert.DeserializeObject<DiffJobStatusBatch>(await SendAsync(HttpMethod.Post, $"v2/projects/{projectId}/diffs:batch-status", request, _client.Timeout));
        }

        public async Task<DiffIndexDef> GetDiffPropertiesAsync(Guid projectId, string diffId)
        {
            return ReadLines<DiffIndexDef>(await SendAsync(HttpMethod.Get, $"v2/projects/{projectId}/diffs/{diffId}/properties", null, _client.Timeout)).FirstOrDefault();
        }

        public async Task<List<FieldsDef>> GetDiffFieldsAsync(Guid projectId, string diffId)
        {
            return ReadLines<FieldsDef>(await SendAsync(HttpMethod.Get, $"v2/projects/{projectId}/diffs/{diffId}/fields", null, _client.Timeout));
        }

        private static List<T> ReadLines<T>(string strBody)
        {
            List<T> lstItems = new List<T>();
            using (JsonTextReader reader = new JsonTextReader(new StringReader(strBody)) { SupportMultipleContent = true })
            {
                JsonSerializer serializer = new JsonSerializer();
                while (reader.Read())
                {
                    lstItems.Add(serializer.Deserialize<T>(reader));
                }
            }
            return lstItems;
        }

        private async Task<string> SendAsync(HttpMethod method, string strPath, object body, TimeSpan timeout)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, new Uri(_client.BaseAddress, strPath));
            if (null != body)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body, _settings), Encoding.UTF8, "application/json");
            }
            using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
            {
                HttpResponseMessage response = await _client.SendAsync(request, cts.Token);
                string strBody = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    Dictionary<string, IEnumerable<string>> headers = response.Headers.ToDictionary(h => h.Key, h => h.Value);
                    throw new IndexException($"{(int)response.StatusCode} {response.ReasonPhrase}: {strBody}", (int)response.StatusCode, headers);
                }
                return strBody;
            }
        }
    }
}
