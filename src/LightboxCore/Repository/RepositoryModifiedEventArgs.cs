using System;
using System.Collections.Generic;

namespace LightboxCore.Repository
{
    /// <summary>
    /// The entities added to or removed from a repository
    /// </summary>
    public class RepositoryModifiedEventArgs<T> : EventArgs
    {
        public IEnumerable<T> Entities { get; }

        public RepositoryModifiedEventArgs(IEnumerable<T> entities)
        {
            Entities = entities;
        }
    }
}
