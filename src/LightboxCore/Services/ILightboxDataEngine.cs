using LightboxCore.Repository;

namespace LightboxCore.Services
{
    /// <summary>
    /// Holds the repositories of each project
    /// </summary>
    public interface ILightboxDataEngine
    {
        /// <summary>
        /// Gets the repository of entities T of a project
        /// </summary>
        IRepository<T> GetRepository<T>(string strLightboxProjectId);

        /// <summary>
        /// Drops a project's data
        /// </summary>
        void CloseProject(string strLightboxProjectId);
    }
}
