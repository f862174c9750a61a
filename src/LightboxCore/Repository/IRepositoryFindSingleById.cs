namespace LightboxCore.Repository
{
    /// <summary>
    /// A repository that finds an entity by its id
    /// </summary>
    public interface IRepositoryFindSingleById<TKey, T>
    {
        /// <summary>
        /// Gets a copy of the entity of that id, or null
        /// </summary>
        T FindById(TKey id);
    }
}
