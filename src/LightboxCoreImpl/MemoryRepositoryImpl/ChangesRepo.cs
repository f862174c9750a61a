/*
 * Holds ChangeInfo records in memory, one per ReferenceId and ExternalId pair, in a dictionary
 * keyed by GetKey. Add merges a change into the stored record when the pair already exists and
 * inserts a copy otherwise, while Update replaces the stored record outright. InternalAdd loads
 * records as given without events. Removal works by single key, by a whole ReferenceId, or by
 * batch. The Find methods return copies, but enumeration yields the stored records.
 */
using LightboxCore.Model;
using LightboxCore.Repository;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LightboxCoreImpl.MemoryRepositoryImpl
{
    internal class ChangesRepo : IChangesRepository, IInternalRepoSetup<ChangeInfo>
    {
        /// <summary>
        /// Keyed by GetKey text such as "5.B2" for ReferenceId 5 and ExternalId "B2"; each value is
        /// the stored instance that Add merges into.
        /// </summary>
        Dictionary<string, ChangeInfo> _changes = new Dictionary<string, ChangeInfo>();

        /// <summary>
        /// Set by RemoveRange while it loops so that only its batched event is raised.
        /// </summary>
        bool _bSkipEvents;

        public event EventHandler<RepositoryModifiedEventArgs<ChangeInfo>> EntitiesAdded;
        public event EventHandler<RepositoryModifiedEventArgs<ChangeInfo>> EntitiesRemoved;
        public event EventHandler<RepositoryEntityModifiedArgs<ChangeInfo>> EntitiesModified;

        private string GetKey(ChangeInfo ci)
        {
            return GetKey(ci.ReferenceId, ci.ExternalId);
        }

        private string GetKey(int nRefId, string strExtId)
        {
            return string.Format("{0}.{1}", nRefId, strExtId);
        }

        /// <summary>
        /// Stores the caller's object as given, with no copy and no event. Returns false for a null
        /// entity, a negative ReferenceId, a blank ExternalId or a key already present.
        /// </summary>
        public bool InternalAdd(ChangeInfo entity)
        {
            bool bResult = false;
            if (null != entity && entity.ReferenceId > -1 && !string.IsNullOrWhiteSpace(entity.ExternalId))
            {
                string strKey = GetKey(entity);
                ChangeInfo existingEntity = null;
                _changes.TryGetValue(strKey, out existingEntity);
                if (null == existingEntity)
                {
                    _changes.Add(strKey, entity);
                    bResult = true;
                }
            }
            return bResult;
        }

        #region IRepository Methods
        public ChangeInfo Add(ChangeInfo entity)
        {
            ChangeInfo newEntity = null;
            ChangeInfo oldEntity = null;
            bool bEntityModified = false;
            if (null != entity && entity.ReferenceId > -1 && !string.IsNullOrWhiteSpace(entity.ExternalId))
            {
                newEntity = new ChangeInfo(entity);
                string strKey = GetKey(entity);
                ChangeInfo existingEntity = null;
                _changes.TryGetValue(strKey, out existingEntity);
                if (null == existingEntity)
                {
                    _changes.Add(strKey, newEntity);
                }
                else
                {
                    // The snapshot is taken before Merge so the EntitiesModified event can show
                    // the record as it was.
                    oldEntity = new ChangeInfo(existingEntity);
                    // Merge operation ensures that modifications continue to be worked into the same entity, and the Id does not change
                    existingEntity.Merge(newEntity);
                    newEntity = existingEntity;
                    bEntityModified = true;
                }
            }

            if (null != newEntity)
            {
                // The return value is a copy, so callers cannot change the stored record, whether
                // it was just inserted or merged.
                newEntity = new ChangeInfo(newEntity);
            }

            // A merge reports EntitiesModified with before and after copies, and a fresh insert
            // reports EntitiesAdded. An invalid entity leaves newEntity null and raises nothing.
            if (bEntityModified)
            {
                if (EntitiesModified != null && !_bSkipEvents)
                {
                    EntitiesModified(this, new RepositoryEntityModifiedArgs<ChangeInfo>(oldEntity, newEntity));
                }
            }
            else
            {
                if (EntitiesAdded != null && null != newEntity && !_bSkipEvents)
                {
                    EntitiesAdded(this, new RepositoryModifiedEventArgs<ChangeInfo>(new List<ChangeInfo>() { newEntity }));
                }
            }

            return newEntity;
        }

        /// <summary>
        /// Calls Add for each entity without holding events off, so every item raises its own Added
        /// or Modified event and no batched event follows.
        /// </summary>
        public void AddRange(IEnumerable<ChangeInfo> entities)
        {
            if (entities != null)
            {
                List<ChangeInfo> lstAdded = new List<ChangeInfo>();
                foreach (var entity in entities)
                {
                    ChangeInfo newEntity = Add(entity);
                    if (null != newEntity)  // Only add if added (did not already exist)
                    {
                        lstAdded.Add(newEntity);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the dictionary without the records of this ReferenceId, swaps it in, and
        /// returns true when the count shrank. For example, from three records of which two have
        /// ReferenceId 4, one record is left and the event lists the two removed stored instances.
        /// </summary>
        public bool RemoveByReference(int nReferenceId)
        {
            bool bResult = false;
            Dictionary<string, ChangeInfo> newChanges = new Dictionary<string, ChangeInfo>();
            Dictionary<string, ChangeInfo> removedChanges = new Dictionary<string, ChangeInfo>();

            foreach(ChangeInfo ci in _changes.Values)
            {
                if(ci.ReferenceId != nReferenceId)
                {
                    newChanges.Add(GetKey(ci), ci);
                }
                else
                {
                    removedChanges.Add(GetKey(ci), ci);
                }
            }

            if(newChanges.Count < _changes.Count)
            {
                bResult = true;
            }

            _changes = newChanges;


            if (bResult && removedChanges.Any() && EntitiesRemoved != null && !_bSkipEvents)
            {
                EntitiesRemoved(this, new RepositoryModifiedEventArgs<ChangeInfo>(removedChanges.Values));
            }

            return bResult;
        }

        /// <summary>
        /// The stored record is read before removal so the event reports it rather than the
        /// caller's object; Dictionary.Remove returns false when the key is absent.
        /// </summary>
        public bool Remove(ChangeInfo entity)
        {
            bool bResult = false;
            if (null != entity && entity.ReferenceId > -1 && !string.IsNullOrWhiteSpace(entity.ExternalId))
            {
                string strKey = GetKey(entity);
                ChangeInfo existingEntity = null;
                _changes.TryGetValue(strKey, out existingEntity);

                bResult = _changes.Remove(strKey);
                if (bResult && EntitiesRemoved != null && !_bSkipEvents)
                {
                    EntitiesRemoved(this, new RepositoryModifiedEventArgs<ChangeInfo>(new List<ChangeInfo>() { existingEntity }));
                }
            }
            return bResult;
        }

        /// <summary>
        /// Batch remove with per-item events held off. The single EntitiesRemoved event lists the
        /// caller's objects for the entries that were removed.
        /// </summary>
        public void RemoveRange(IEnumerable<ChangeInfo> entities)
        {
            if (entities != null)
            {
                List<ChangeInfo> lstRemoved = new List<ChangeInfo>();
                using(new ScopedSetter<bool>(() => _bSkipEvents, value => _bSkipEvents = value, true))
                {
                    foreach (var u in entities)
                    {
                        if (Remove(u))
                        {
                            lstRemoved.Add(u);
                        }
                    }
                }
                if (EntitiesRemoved != null && null != lstRemoved && lstRemoved.Any() && !_bSkipEvents)
                {
                    EntitiesRemoved(this, new RepositoryModifiedEventArgs<ChangeInfo>(lstRemoved));
                }
            }
        }

        /// <summary>
        /// Replaces the stored record with a copy of the entity, without the Merge that Add
        /// performs, and only when the key already exists; a missing key returns false. The event
        /// pairs the old stored record with the caller's object.
        /// </summary>
        public bool Update(ChangeInfo entity)
        {
            bool bResult = false;
            if (null != entity && entity.ReferenceId > -1 && !string.IsNullOrWhiteSpace(entity.ExternalId))
            {
                string strKey = GetKey(entity);
                ChangeInfo existingEntity = null;
                _changes.TryGetValue(strKey, out existingEntity);
                if (null != existingEntity)
                {
                    ChangeInfo newEntity = new ChangeInfo(entity);
                    _changes[strKey] = newEntity;
                    bResult = true;
                    if (null != EntitiesModified && null != entity && !_bSkipEvents)
                    {
                        EntitiesModified(this, new RepositoryEntityModifiedArgs<ChangeInfo>(existingEntity, entity));
                    }
                }
            }

            return bResult;
        }
        #endregion

        #region IEnumerable Methods
        /// <summary>
        /// Yields the live stored records; changing the repository while enumerating makes the
        /// dictionary enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerator<ChangeInfo> GetEnumerator()
        {
            return _changes.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _changes.Values.GetEnumerator();
        }
        #endregion

        public void Dispose()
        {
        }

        /// <summary>
        /// Scans all values for the ReferenceId and returns copies, or null instead of an empty
        /// list when none match.
        /// </summary>
        public IEnumerable<ChangeInfo> Find(int nReferenceId)
        {
            List<ChangeInfo> lstResults = null;
            IEnumerable<ChangeInfo> query = _changes.Values.Where(u => u.ReferenceId == nReferenceId);
            if (null != query && query.Any())
            {
                lstResults = new List<ChangeInfo>();
                foreach (ChangeInfo ci in query)
                {
                    lstResults.Add(new ChangeInfo(ci));
                }
            }
            return lstResults;
        }

        /// <summary>
        /// Direct key lookup; returns a copy, or null when no record has this pair.
        /// </summary>
        public ChangeInfo Find(int nReferenceId, string strExternalElementId)
        {
            ChangeInfo result = null;
            ChangeInfo ci = null;
            string strKey = GetKey(nReferenceId, strExternalElementId);

            _changes.TryGetValue(strKey, out ci);
            if (null != ci)
            {
                result = new ChangeInfo(ci);
            }

            return result;
        }
    }
}
