using System;

namespace LightboxCore.Repository
{
    /// <summary>
    /// An entity of a repository before and after its update
    /// </summary>
    public class RepositoryEntityModifiedArgs<T> : EventArgs
    {
        public T Old { get; }
        public T New { get; }

        public RepositoryEntityModifiedArgs(T oldEntity, T newEntity)
        {
            Old = oldEntity;
            New = newEntity;
        }
    }
}
