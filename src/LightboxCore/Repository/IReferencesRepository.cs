using LightboxCore.Model;

namespace LightboxCore.Repository
{
    /// <summary>
    /// The references of a project
    /// </summary>
    public interface IReferencesRepository : IRepository<Reference>, IRepositoryFindSingleById<int, Reference>
    {
        /// <summary>
        /// Gets the id of the reference of a project and lineage, or -1
        /// </summary>
        int FindReferenceId(string RefProjectId, string RefLineageId);

        /// <summary>
        /// Gets the id of the local reference (no project, no lineage), or -1
        /// </summary>
        int GetLocalReferenceId();
    }
}
