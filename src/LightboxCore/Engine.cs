using LightboxCore.Model;
using LightboxCore.Repository;
using LightboxCore.Services;
using LightboxCoreImpl.MemoryRepositoryImpl;

namespace LightboxCore
{
    /// <summary>
    /// Entry point of the Lightbox core: the host's client settings, the data engine holding each project's repositories, and the Forge gateway
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// The host's client settings; set it before using a Forge class
        /// </summary>
        public static LightboxClient Client { get; set; }

        /// <summary>
        /// The engine holding the projects' repositories, in memory unless the host sets another
        /// </summary>
        public static ILightboxDataEngine DataEngine { get; set; } = new MemoryLBDataEngine();

        /// <summary>
        /// The Forge gateway a host hands in; null to use the default one
        /// </summary>
        public static IForgeAPIGateway ForgeGateway { get; set; }

        /// <summary>
        /// Gets the repository of entities T of a project
        /// </summary>
        public static IRepository<T> GetRepository<T>(string strLightboxProjectId)
        {
            return DataEngine.GetRepository<T>(strLightboxProjectId);
        }

        /// <summary>
        /// Gets the changes repository of a project
        /// </summary>
        public static IChangesRepository GetChangesRepository(string strLightboxProjectId)
        {
            return GetRepository<ChangeInfo>(strLightboxProjectId) as IChangesRepository;
        }

        /// <summary>
        /// Gets the references repository of a project
        /// </summary>
        public static IReferencesRepository GetReferencesRepository(string strLightboxProjectId)
        {
            return GetRepository<Reference>(strLightboxProjectId) as IReferencesRepository;
        }

        /// <summary>
        /// Gets the associations repository of a project
        /// </summary>
        public static IAssociationsRepository GetAssociationsRepository(string strLightboxProjectId)
        {
            return GetRepository<Association>(strLightboxProjectId) as IAssociationsRepository;
        }
    }
}
