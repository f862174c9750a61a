/*
 * Extends the generic repository with lookups of element groups by an element and a reference, by
 * group id, or by a reference and a sorted set of element ids.
 */
using System.Collections.Generic;
using LightboxCore.Model;

namespace LightboxCore.Repository
{
    /// <summary>
    /// The element groups of a project
    /// </summary>
    public interface IElementsGroupsRepository : IRepository<ElementsGroup>
    {
        IEnumerable<ElementsGroup> FindByElemIdAndRefId(string elemId, int referenceId);
        ElementsGroup FindByGroupId(int groupId);
        ElementsGroup Find(int referenceId, SortedSet<string> elemIds);
    }
}
