using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using System.IO;
using LightboxCore.Derivatives;
using LightboxCore.Model;

namespace LightboxCoreImpl
{
    public interface IDerivativesApiProxy
    {
        Task<Manifest> GetVersionManifest(string versionUrn, string region = "");
        Task<ModelMetadata> GetModelMetadata(string versionUrn, string region = "");
        Task<(int, List<Tree<ModelViewObjectData>>)> GetModelViewMetadata(string versionUrn, string viewName, string region = "");
        Task<(int, List<ModelViewObjectProperties>)> GetModelViewObjectProperties(string versionUrn, string viewName, string region = "");
        Task<MemoryStream> GetDerivativeStream(string versionUrn, string derivativeUrn, string region = "");
    }
}
