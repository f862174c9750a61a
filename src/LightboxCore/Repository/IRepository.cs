using System;
using System.Collections.Generic;

namespace LightboxCore.Repository
{
    /// <summary>
    /// A repository of entities, telling its listeners what is added, removed and modified
    /// </summary>
    public interface IRepository<T> : IEnumerable<T>, IDisposable
    {
        event EventHandler<RepositoryModifiedEventArgs<T>> EntitiesAdded;
        event EventHandler<RepositoryModifiedEventArgs<T>> EntitiesRemoved;
        event EventHandler<RepositoryEntityModifiedArgs<T>> EntitiesModified;

        /// <summary>
        /// Adds an entity; returns the added one, or null when it was not added
        /// </summary>
        T Add(T entity);

        /// <summary>
        /// Adds entities
        /// </summary>
        void AddRange(IEnumerable<T> entities);

        /// <summary>
        /// Removes an entity; returns whether it was removed
        /// </summary>
        bool Remove(T entity);

        /// <summary>
        /// Removes entities
        /// </summary>
        void RemoveRange(IEnumerable<T> entities);

        /// <summary>
        /// Replaces the stored entity; returns whether it was replaced
        /// </summary>
        bool Update(T entity);
    }
}
