/*
 * Records a set of entity changes keyed by string: added entities, removed entities, and old/new
 * pairs for modified ones. GetInverse builds the change set that undoes it by swapping added with
 * removed and swapping each pair's Old and New.
 */
using System.Collections.Generic;
using System.Linq;

namespace LightboxCoreImpl.UnitOfWork
{
    public class OldNew<T>
        where T : class
    {
        public T? Old;
        public T? New;

        public OldNew() { }

        public OldNew(OldNew<T> other)
        {
            // Looks for a public constructor of T taking one T; when found, both values are
            // rebuilt through it, otherwise the copy shares the same objects.
            var resultConstructor = typeof(T).GetConstructor(new[] { typeof(T) });
            if (null != resultConstructor)
            {
                Old = resultConstructor.Invoke(new object[] { other.Old }) as T;
                New = resultConstructor.Invoke(new object[] { other.New }) as T;
            }
            else
            {
                Old = other.Old;
                New = other.New;
            }
        }

        public OldNew<T> GetInverse()
        {
            // The inverse reuses the same Old and New objects without copying them.
            return new OldNew<T>
            {
                New = Old,
                Old = New,
            };
        }
    }

    public class RepoData<T>
        where T: class
    {
        public Dictionary<string, T> EntsAdded { get; } = new Dictionary<string, T>();
        public Dictionary<string, T> EntsRemoved { get; } = new Dictionary<string, T>();
        public Dictionary<string, OldNew<T>> EntsModified { get; } = new Dictionary<string, OldNew<T>>();

        public RepoData()
        {
        }

        public RepoData(RepoData<T> other)
        {
            EntsAdded = new Dictionary<string, T>(other.EntsAdded);
            EntsRemoved = new Dictionary<string, T>(other.EntsRemoved);
            // The dictionaries are new, but the OldNew entries inside are shared with the source.
            EntsModified = new Dictionary<string, OldNew<T>>(other.EntsModified);
        }

        public RepoData<T> GetInverse()
        {
            RepoData<T> retVal = new RepoData<T>();
            // added entities should now be removed
            foreach (var p in this.EntsAdded)
            {
                // Add cannot hit a duplicate key here, because each fresh target dictionary is
                // filled from one source dictionary whose keys are already unique.
                retVal.EntsRemoved.Add(p.Key, p.Value);
            }
            // removed entities should now be added
            foreach (var p in this.EntsRemoved)
            {
                retVal.EntsAdded.Add(p.Key, p.Value);
            }
            // modified entities should be get their values swapped
            foreach (var p in this.EntsModified)
            {
                retVal.EntsModified.Add(p.Key, p.Value.GetInverse());
            }
            return retVal;
        }

        public bool Any()
        {
            // Returns false only when all three dictionaries are empty.
            return EntsAdded.Any() || EntsRemoved.Any() || EntsModified.Any();
        }
    }
}
