/*
 * Keeps Association records in memory under two indexes that share the same stored instances: one
 * by LocalId and one by a composite key of ReferenceId and ExternalId. Add, Remove and Update must
 * keep both indexes in step. The rule they keep is that one LocalId never holds two associations
 * with the same ReferenceId. Add and Update store copies of the caller's entity and the Find
 * methods hand out copies, while InternalAdd stores the caller's object as given and keeps the id
 * counter ahead of every id it loads. The Range methods hold _bSkipEvents true while they call the
 * single-item methods, then raise one batched event.
 */
using LightboxCore.Model;
using LightboxCore.Repository;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LightboxCoreImpl.MemoryRepositoryImpl
{
    internal class AssociationsRepo : IAssociationsRepository, IInternalRepoSetup<Association>
    {
        /// <summary>
        /// Next id handed out by Add; starts at 1 and is pushed past every id seen by InternalAdd,
        /// so ids from Add come after every loaded id.
        /// </summary>
        private int _nNextId = 1;
        /// <summary>
        /// Lists keyed by LocalId; each list holds at most one association per ReferenceId, and its
        /// objects are the same instances held in AssociationsByExtId.
        /// </summary>
        private Dictionary<string, List<Association>> AssociationsByLocalId = new Dictionary<string, List<Association>>();
        /// <summary>
        /// Lists keyed by GetExtKey, so every entry in one list shares both ReferenceId and
        /// ExternalId; Remove drops a list once it is empty.
        /// </summary>
        private Dictionary<string, List<Association>> AssociationsByExtId = new Dictionary<string, List<Association>>();

        /// <summary>
        /// When true, the single-item methods raise no events; the Range methods set it while
        /// looping so that only their batched event goes out.
        /// </summary>
        bool _bSkipEvents;

        public event EventHandler<RepositoryModifiedEventArgs<Association>> EntitiesAdded;
        public event EventHandler<RepositoryModifiedEventArgs<Association>> EntitiesRemoved;
        public event EventHandler<RepositoryEntityModifiedArgs<Association>> EntitiesModified;

        private static string GetExtKey(Association assoc)
        {
            return GetExtKey(assoc.ReferenceId, assoc.ExternalId);
        }

        /// <summary>
        /// Builds the composite key as ReferenceId, a dot, then ExternalId; for example ReferenceId
        /// 3 and ExternalId "A7" give "3.A7".
        /// </summary>
        private static string GetExtKey(int nReferenceId, string strExternalId)
        {
            return string.Format("{0}.{1}", nReferenceId, strExternalId);
        }

        /// <summary>
        /// Loads an entity without copying it, without assigning an id and without raising events.
        /// It needs an Id of 0 or more and a non-null LocalId, because LocalId is a dictionary key
        /// and a null key makes TryGetValue throw. Returns false when the LocalId already has this
        /// ReferenceId or the external key already holds this LocalId.
        /// </summary>
        public bool InternalAdd(Association entity)
        {
            bool bResult = false;

            if (null != entity)
            {
                // Negative ids are refused up front; the later checks only run while bResult stays
                // true.
                bResult = entity.Id > -1;
                string strExtKey = GetExtKey(entity);

                List<Association> lstByLocalId = null;
                List<Association> lstByExtId = null;

                if(bResult)
                {
                    // lstByLocalId stays null when the LocalId is new, which tells the add step
                    // below to create the list.
                    AssociationsByLocalId.TryGetValue(entity.LocalId, out lstByLocalId);
                    if (null != lstByLocalId && lstByLocalId.Any())
                    {
                        foreach (var u in lstByLocalId)
                        {
                            if (u.ReferenceId == entity.ReferenceId)
                            {
                                bResult = false; // Existing entity, don't add it
                                break;
                            }
                        }
                    }
                }

                if (bResult)
                {
                    AssociationsByExtId.TryGetValue(strExtKey, out lstByExtId);
                    if (null != lstByExtId && lstByExtId.Any())
                    {
                        foreach (var u in lstByExtId)
                        {
                            if (u.LocalId == entity.LocalId)
                            {
                                bResult = false; // Existing entity, don't add it
                                break;
                            }
                        }
                    }
                }

                if (bResult)
                { 
                    // Item not found, add it
                    if (null == lstByLocalId)
                    {
                        lstByLocalId = new List<Association>() { entity };
                        AssociationsByLocalId[entity.LocalId] = lstByLocalId;
                    }
                    else
                    {
                        lstByLocalId.Add(entity);
                    }

                    if (null == lstByExtId)
                    {
                        lstByExtId = new List<Association>() { entity };
                        AssociationsByExtId[strExtKey] = lstByExtId;
                    }
                    else
                    {
                        lstByExtId.Add(entity);
                    }

                    // Keeps the counter past the largest loaded id: with _nNextId at 1, loading Id
                    // 7 moves it to 8, while a later Id 3 leaves it at 8.
                    if (_nNextId <= entity.Id)
                    {
                        _nNextId = entity.Id + 1;
                    }
                }
            }
            return bResult;
        }

        #region IRepository Methods
        /// <summary>
        /// Stores a copy of the caller's entity under a new id and returns a second copy, so
        /// neither the caller's object nor the returned one is the stored instance. Returns null
        /// when the entity is null, has no LocalId, or its LocalId already holds the same
        /// ReferenceId.
        /// </summary>
        public Association Add(Association entity)
        {
            Association newEntity = null;
            if (null != entity && !string.IsNullOrEmpty(entity.LocalId))
            {
                newEntity = new Association(entity);
                newEntity.Id = _nNextId++;
                                
                List<Association> lstByLocalId = null;
                AssociationsByLocalId.TryGetValue(newEntity.LocalId, out lstByLocalId);
                if (null == lstByLocalId)
                {
                    lstByLocalId = new List<Association>() { newEntity };
                    AssociationsByLocalId[newEntity.LocalId] = lstByLocalId;
                }
                else
                {
                    // Item already added if already added for same local id and have the same reference id.
                    bool bAlreadyInCollection = false;
                    foreach(var assoc in lstByLocalId)
                    {
                        if(assoc.ReferenceId == newEntity.ReferenceId)
                        {
                            bAlreadyInCollection = true;
                            break;
                        }
                    }

                    if (!bAlreadyInCollection)
                    {
                        lstByLocalId.Add(newEntity);
                    }
                    else
                    {
                        // Clearing newEntity is what skips the external index below and makes the
                        // method return null with no event.
                        newEntity = null;
                    }
                }

                if(null != newEntity)
                {
                    // No separate duplicate check is needed on the external list: every entry
                    // there has this ReferenceId, so a matching LocalId would already have failed
                    // the check above.
                    List<Association> lstByExtId = null;
                    string strExtKey = GetExtKey(newEntity);
                    AssociationsByExtId.TryGetValue(strExtKey, out lstByExtId);
                    if (null == lstByExtId)
                    {
                        lstByExtId = new List<Association>() { newEntity };
                        AssociationsByExtId[strExtKey] = lstByExtId;
                    }
                    else
                    {
                        lstByExtId.Add(newEntity);
                    }
                }
            }

            if (null != newEntity)
            {
                // Returns and reports a fresh copy so that callers and event handlers cannot
                // change the stored instance.
                newEntity = new Association(newEntity);
                if (EntitiesAdded != null && !_bSkipEvents)
                {
                    EntitiesAdded(this, new RepositoryModifiedEventArgs<Association>(new List<Association>() { newEntity }));
                }
            }

            return newEntity;
        }

        /// <summary>
        /// Adds each entity through Add with events held off, then raises one EntitiesAdded event
        /// listing the copies that were actually added. Duplicates and invalid entries are left
        /// out, and nothing is raised if none were added.
        /// </summary>
        public void AddRange(IEnumerable<Association> entities)
        {
            if (entities != null)
            {
                List<Association> lstAdded = new List<Association>();

               using(new ScopedSetter<bool>(() => _bSkipEvents, value => _bSkipEvents = value, true))
               {
                    foreach (var entity in entities)
                    {
                        Association newEntity = Add(entity);
                        if (null != newEntity)  // Only add if added (did not already exist)
                        {
                            lstAdded.Add(newEntity);
                        }
                    }
                }

                // The flag is tested again after the scope, so the batched event is raised only
                // when events are not being skipped at that point.
                if (EntitiesAdded != null && null != lstAdded && lstAdded.Any() && !_bSkipEvents)
                {
                    EntitiesAdded(this, new RepositoryModifiedEventArgs<Association>(lstAdded));
                }
            }
        }

        /// <summary>
        /// Finds the stored entry by the entity's ReferenceId, ExternalId and LocalId, using only
        /// those fields, and removes that stored instance from both indexes. Returns false when no
        /// such entry exists.
        /// </summary>
        public bool Remove(Association entity)
        {
            bool bResult = false;
            if (null != entity)
            {
                string strExtKey = GetExtKey(entity);
                List<Association> lstByExtId = null;
                AssociationsByExtId.TryGetValue(strExtKey, out lstByExtId);

                if (null != lstByExtId && lstByExtId.Any())
                {
                    Association removedEntity = lstByExtId.Find(x => x.LocalId == entity.LocalId);
                    if (null != removedEntity)
                    {
                        bResult = true;
                        lstByExtId.Remove(removedEntity);

                        // Empty lists are dropped so the external index never keeps a key with no
                        // entries.
                        if (lstByExtId.Count < 1)
                        {
                            AssociationsByExtId.Remove(strExtKey);
                        }

                        List<Association> lstByLocalId = null;
                        AssociationsByLocalId.TryGetValue(entity.LocalId, out lstByLocalId);
                        if (null != lstByLocalId)
                        {
                            // With fewer than two entries the whole key is dropped instead of
                            // removing the item from its list; with two or more, only the stored
                            // instance is removed.
                            if (2 > lstByLocalId.Count)
                            {
                                AssociationsByLocalId.Remove(removedEntity.LocalId);
                            }
                            else
                            {
                                lstByLocalId.Remove(removedEntity);
                            }
                        }

                        if (EntitiesRemoved != null && !_bSkipEvents)
                        {
                            // The event carries the stored instance that was removed, not the
                            // caller's object.
                            EntitiesRemoved(this, new RepositoryModifiedEventArgs<Association>(new List<Association>() { removedEntity }));
                        }
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Removes each entity with per-item events held off, then raises one EntitiesRemoved
        /// event. Unlike Remove, the batch lists the caller's objects rather than the stored
        /// instances.
        /// </summary>
        public void RemoveRange(IEnumerable<Association> entities)
        {
            if (entities != null)
            {
                List<Association> lstRemoved = new List<Association>();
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
                    EntitiesRemoved(this, new RepositoryModifiedEventArgs<Association>(lstRemoved));
                }
            }
        }

        /// <summary>
        /// Replaces the stored association that has the same LocalId, ReferenceId and ExternalId
        /// with a copy of the entity that keeps the old id. Returns false if any of those key
        /// fields is missing or negative, or if no such association exists; it never moves an
        /// association to a different key.
        /// </summary>
        public bool Update(Association entity)
        {
            bool bResult = false;
            if (null != entity 
                && !string.IsNullOrEmpty(entity.LocalId)
                && entity.ReferenceId > -1
                && !string.IsNullOrEmpty(entity.ExternalId))
            {
                string strExtKey = GetExtKey(entity);

                List<Association> lstByExt;
                // Look up existing entity
                AssociationsByExtId.TryGetValue(strExtKey, out lstByExt);
                if(null != lstByExt && lstByExt.Any())
                {
                    bool bFoundByExt = false;
                    List<Association> lstNewLocal;
                    List<Association> lstNewExt = new List<Association>();

                    // Search the by local verision for an item with matching reference id that is also in the previous list of items with the same external id.

                    AssociationsByLocalId.TryGetValue(entity.LocalId, out lstNewLocal);
                    Association oldAssocByExt = null;
                    if (null != lstNewLocal)
                    {
                        foreach (var u in lstNewLocal)
                        {
                            // The match uses == against the external list, so it finds the
                            // instance shared by both indexes. Entries under one LocalId have
                            // distinct ReferenceIds and every external-list entry has this
                            // ReferenceId, so at most one entry matches.
                            Association match = lstByExt.Find(x => u == x);
                            if (null != match)
                            {
                                oldAssocByExt = match;
                                bFoundByExt = true;
                            }
                            else
                            {
                                // Every other entry of the LocalId list is kept, so lstNewExt ends
                                // up as the replacement LocalId list, not an external list.
                                lstNewExt.Add(u);
                            }
                        }
                    }

                    if (bFoundByExt) // Existing entry by external Id, replace it.
                    {
                        Association newEntity = new Association(entity);
                        newEntity.Id = oldAssocByExt.Id;

                        lstNewExt.Add(newEntity);
                        // The LocalId key gets a new list object with the copy at the end, so the
                        // replaced entry moves to the last position in both indexes.
                        AssociationsByLocalId[newEntity.LocalId] = lstNewExt;

                        lstByExt.Remove(oldAssocByExt);
                        lstByExt.Add(newEntity);
                        AssociationsByExtId[strExtKey] = lstByExt;

                        bResult = true;
                        if (EntitiesModified != null && !_bSkipEvents)
                        {
                            // The event pairs the old stored instance with the caller's object
                            // rather than the stored copy, so the new side carries the caller's
                            // Id, which may differ from the kept id.
                            EntitiesModified(this, new RepositoryEntityModifiedArgs<Association>(oldAssocByExt, entity));
                        }   
                    }
                }
            }

            return bResult;
        }        
        #endregion

        #region IEnumerable Methods
        /// <summary>
        /// Flattens every external-key list into a new list, so later changes to the repository do
        /// not disturb the enumeration. The items are the stored instances themselves, not copies
        /// like those the Find methods return.
        /// </summary>
        public IEnumerator<Association> GetEnumerator()
        {
            var lists =  AssociationsByExtId.Values;
            List<Association> lstAssoc = new List<Association>();
            foreach (var lst in lists)
            {
                lstAssoc.AddRange(lst);
            }
            return lstAssoc.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        public void Dispose()
        {
        }

        #region IAssociationsRepository implementation
        /// <summary>
        /// Returns copies of the LocalId's associations, or null rather than an empty sequence when
        /// there are none. A null localId makes the dictionary lookup throw.
        /// </summary>
        public IEnumerable<Association> FindByLocalId(string localId)
        {
            List<Association> lstResults = null;

            AssociationsByLocalId.TryGetValue(localId, out lstResults);
            if (null != lstResults && lstResults.Any())
            {
                List<Association> lstClones = new List<Association>();
                foreach (Association a in lstResults)
                {
                    lstClones.Add(new Association(a));
                }
                return lstClones;
            }
            return null;
        }

        /// <summary>
        /// Looks up one external-key bucket directly; like FindByLocalId, it returns copies or
        /// null.
        /// </summary>
        public IEnumerable<Association> FindByExternalId(int nReferenceId, string strExternalId)
        {
            List<Association> lstResults = null;
            string strExtKey = GetExtKey(nReferenceId, strExternalId);
            
            AssociationsByExtId.TryGetValue(strExtKey, out lstResults);
            if (null != lstResults && lstResults.Any())
            {
                List<Association> lstClones = new List<Association>();
                foreach (Association a in lstResults)
                {
                    lstClones.Add(new Association(a));
                }
                return lstClones;
            }
            return null;
        }

        /// <summary>
        /// Scans every external-key list because there is no index by RulesSetId. The result list
        /// is created on the first match, so no match returns null.
        /// </summary>
        public IEnumerable<Association> FindByRulesSetId(int nRulesSetId)
        {
            List<Association> lstResults = null;

            foreach (var lstByExtId in AssociationsByExtId.Values)
            {
                IEnumerable<Association> sameRulesSet = lstByExtId.Where(u => u.RulesSetId == nRulesSetId);
                if(null != sameRulesSet && sameRulesSet.Any())
                {
                    if(null == lstResults)
                    {
                        lstResults = new List<Association>();
                    }
                    foreach(Association a in sameRulesSet)
                    {
                        lstResults.Add(new Association(a));
                    }
                }
            }
            return lstResults;
        }
        
        /// <summary>
        /// Scans all lists even though keys start with the ReferenceId, because the dictionary is
        /// keyed by the whole composite text. Returns copies, or null when none match.
        /// </summary>
        public IEnumerable<Association> FindByExternalReferenceId(int nReferenceId)
        {
            List<Association> lstResults = null;

            foreach (var lstByExtId in AssociationsByExtId.Values)
            {
                IEnumerable<Association> sameReferenceId = lstByExtId.Where(u => u.ReferenceId == nReferenceId);
                if(null != sameReferenceId && sameReferenceId.Any())
                {
                    if(null == lstResults)
                    {
                        lstResults = new List<Association>();
                    }
                    foreach(Association a in sameReferenceId)
                    {
                        lstResults.Add(new Association(a));
                    }
                }
            }
            return lstResults;
        }
        #endregion
    }
}
