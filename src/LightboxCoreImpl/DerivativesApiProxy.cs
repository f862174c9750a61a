/*
 * Wraps the Model Derivative REST endpoints for one version URN, with every route built under
 * DesignDataPath and sent through a single ForgeEndpointsProxy. The manifest and metadata calls
 * deserialize the response text straight into model types and report no status. The view-metadata
 * and view-properties calls return the HTTP status code alongside the data, and parse the body
 * only on 200. GetDerivativeStream buffers a derivative's bytes into a MemoryStream.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using LightboxCore.Derivatives;
using LightboxCore.Model;

namespace LightboxCoreImpl
{
    public interface IDerivativesApiProxy
    {
        Task<Manifest> GetVersionManifest(string versionUrn, string region = "");
        Task<ModelMetadata> GetModelMetadata(string versionUrn, string region = "");
        Task<(int status, List<Tree<ModelViewObjectData>> data)> GetModelViewMetadata(string versionUrn, string viewName, string region = "");
        Task<(int status, List<ModelViewObjectProperties> data)> GetModelViewObjectProperties(string versionUrn, string viewName, string region = "");
        Task<MemoryStream> GetDerivativeStream(string versionUrn, string derivativeUrn, string region = "");
    }

    /// <summary>
    /// Calls Forge's Model Derivative service on ForgeAPIGateway.ClientBasePath
    /// </summary>
    public class DerivativesApiProxy : IDerivativesApiProxy
    {
        private readonly ForgeEndpointsProxy _endpointsProxy = new ForgeEndpointsProxy();

        /// <summary>
        /// versionUrn is inserted as given, without escaping, unlike derivativeUrn in
        /// GetDerivativeStream.
        /// </summary>
        private static string DesignDataPath(string versionUrn)
        {
            return $"{ForgeAPIGateway.ClientBasePath}/modelderivative/v2/designdata/{versionUrn}";
        }

        public async Task<Manifest> GetVersionManifest(string versionUrn, string region = "")
        {
            return JsonConvert.DeserializeObject<Manifest>(await _endpointsProxy.GetApiResponse(DesignDataPath(versionUrn) + "/manifest", region));
        }

        public async Task<ModelMetadata> GetModelMetadata(string versionUrn, string region = "")
        {
            return JsonConvert.DeserializeObject<ModelMetadata>(await _endpointsProxy.GetApiResponse(DesignDataPath(versionUrn) + "/metadata", region));
        }

        public async Task<(int status, List<Tree<ModelViewObjectData>> data)> GetModelViewMetadata(string versionUrn, string viewName, string region = "")
        {
            var response = await _endpointsProxy.CallForgeEndpoint($"{DesignDataPath(versionUrn)}/metadata/{viewName}", region);
            List<Tree<ModelViewObjectData>> data = null;
            // A body is parsed only on 200. Any other code yields (code, null), for example (202,
            // null), so callers can tell "not ready" from "no data".
            if (HttpStatusCode.OK == response.StatusCode)
            {
                // The deserialized response is handed to ForgeAPIGateway.CreateObjectsHierarchy,
                // and the list it returns becomes the data.
                data = ForgeAPIGateway.CreateObjectsHierarchy(JsonConvert.DeserializeObject<ModelViewMetadataResponse>(await response.Content.ReadAsStringAsync()));
            }
            return ((int)response.StatusCode, data);
        }

        public async Task<(int status, List<ModelViewObjectProperties> data)> GetModelViewObjectProperties(string versionUrn, string viewName, string region = "")
        {
            var response = await _endpointsProxy.CallForgeEndpoint($"{DesignDataPath(versionUrn)}/metadata/{viewName}/properties", region);
            List<ModelViewObjectProperties> data = null;
            if (HttpStatusCode.OK == response.StatusCode)
            {
                // The properties array sits at data.collection. If that token is absent, the ?.
                // operator makes the result (200, null) instead of throwing.
                data = JObject.Parse(await response.Content.ReadAsStringAsync()).SelectToken("data.collection")?.ToObject<List<ModelViewObjectProperties>>();
            }
            return ((int)response.StatusCode, data);
        }

        public async Task<MemoryStream> GetDerivativeStream(string versionUrn, string derivativeUrn, string region = "")
        {
            // The derivative URN is escaped so any '/', ':' or other reserved characters stay
            // inside one path segment.
            var response = await _endpointsProxy.CallForgeEndpoint($"{DesignDataPath(versionUrn)}/manifest/{Uri.EscapeDataString(derivativeUrn)}", region, "", false);
            MemoryStream stream = new MemoryStream();
            // The whole body is held in memory before returning.
            await response.Content.CopyToAsync(stream);
            // The position is rewound after the copy, because otherwise the caller's first read
            // would start at the end and return nothing.
            stream.Position = 0;
            return stream;
        }
    }
}
