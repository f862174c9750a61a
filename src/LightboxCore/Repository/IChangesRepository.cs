using System.Collections.Generic;
using LightboxCore.Model;

namespace LightboxCore.Repository
{
    /// <summary>
    /// The changes of a project's references; adding a change of a known element merges it into that element's change
    /// </summary>
    public interface IChangesRepository : IRepository<ChangeInfo>
    {
        /// <summary>
        /// Removes every change of a reference
        /// </summary>
        bool RemoveByReference(int nReferenceId);

        /// <summary>
        /// Gets the changes of a reference, or null
        /// </summary>
        IEnumerable<ChangeInfo> Find(int nReferenceId);

        /// <summary>
        /// Gets the change of an element of a reference, or null
        /// </summary>
        ChangeInfo Find(int nReferenceId, string strExternalElementId);
    }
}
