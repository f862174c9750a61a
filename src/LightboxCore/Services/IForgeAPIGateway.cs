using System.Threading.Tasks;
using LightboxCore.Derivatives;

namespace LightboxCore.Services
{
    /// <summary>
    /// Lightbox's way to Forge's Model Derivative service
    /// </summary>
    public interface IForgeAPIGateway
    {
        /// <summary>
        /// Gets a version's manifest
        /// </summary>
        Task<Manifest> GetVersionManifest(string base64VersionId, string region = "");
    }
}
