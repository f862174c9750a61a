using System.Threading.Tasks;
using LightboxCore.Model;

namespace LightboxCore.Services
{
    /// <summary>
    /// Tracks the changes of the references' elements between versions
    /// </summary>
    public interface IChangesTracker
    {
        /// <summary>
        /// Takes in the changes from the reference's last known version to the target (or latest) version and gives those not acknowledged
        /// </summary>
        Task<ChangesStatus> GetChangesStatusAsync(string strLBProjectId, int nReferenceId, IChangesFilter filterChanges = null, int targetVer = 0);

        /// <summary>
        /// Gets the changes between two versions of a reference
        /// </summary>
        Task<Changes> GetChangesBetweenVersionsAsync(string lightboxProjectId, int nReferenceId, VersionInfo referenceVersion, VersionInfo previousVersion, string modelViewName = null, IChangesFilter filterChanges = null);

        /// <summary>
        /// Acknowledges an element's change
        /// </summary>
        bool AcknowledgeObjectChanges(string strLBProjectId, int nReferenceId, string externalId);
    }
}
