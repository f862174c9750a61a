using LightboxCore.Repository;
using LightboxCore.Model;

namespace LightboxCoreImpl.UnitOfWork
{
    /// <summary>
    /// Helper for LightboxCore end to commit side effects from changes done in world.
    /// </summary>
    public interface IChangesCommitHelper
    {
        /// <summary>
        /// Synchronously commits the side effects related to the change set provided
        /// </summary>
        /// <param name="strLightboxProjectId">The Lightbox specific project ID that added and removed associations are associated with</param>
        /// <param name="cs">The change set with the models added and removed</param>
        void CommitChanges(string strLightboxProjectId, ChangeSet cs);
    }
}
