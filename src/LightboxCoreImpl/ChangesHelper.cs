using System.Collections.Generic;
using System.Linq;

using LightboxCore;
using LightboxCore.Model;
using LightboxCore.Repository;

namespace LightboxCoreImpl
{
    /// <summary>
    /// Keeps the changes repository up to date with the changes found
    /// </summary>
    public static class ChangesHelper
    {
        /// <summary>
        /// Adds each change to the repository, which merges the change of a known element into it
        /// </summary>
        public static void MergeChanges(IChangesRepository changesRepo, IEnumerable<ChangeInfo> changes)
        {
            if (null != changes)
            {
                foreach (ChangeInfo ci in changes)
                {
                    changesRepo.Add(ci);
                }
            }
        }

        /// <summary>
        /// Gets the changes of a reference in the changes repository that pass the filter
        /// </summary>
        public static ChangesStatus GetChangesStatus(string strLightboxProjectId, int nReferenceId, IChangesFilter filterChanges)
        {
            IEnumerable<ChangeInfo> changes = Engine.GetChangesRepository(strLightboxProjectId)?.Find(nReferenceId) ?? new List<ChangeInfo>();
            return new ChangesStatus
            {
                ReferenceId = nReferenceId,
                Changes = changes.Where(x => null == filterChanges || filterChanges.Passes(x)).ToList()
            };
        }
    }
}
