namespace LightboxCoreImpl.MemoryRepositoryImpl
{
    /// <summary>
    /// Lets a repository be seeded with entities that already carry their IDs
    /// </summary>
    public interface IInternalRepoSetup<T>
    {
        /// <summary>
        /// Seeds one entity that already carries its ID; returns a success flag.
        /// </summary>
        bool InternalAdd(T entity);
    }
}
