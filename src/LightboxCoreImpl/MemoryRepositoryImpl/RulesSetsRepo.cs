/*
 * Keeps RulesSet entities in memory in a dictionary keyed by integer ID. A set's identity for
 * adding and removing is its ordered Rules sequence of Guids, so Add and InternalAdd refuse a
 * second set with an equal sequence. Add assigns IDs from a counter, while InternalAdd keeps the
 * caller's ID and moves the counter past it. Entities are wrapped in new RulesSet instances on the
 * way in and out. The range methods set _bSkipEvents while they loop, so per-item events are
 * suppressed and one batched event is raised afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LightboxCore.Model;
using LightboxCore.Repository;

namespace LightboxCoreImpl.MemoryRepositoryImpl
{
    /// <summary>
    /// Implement IRulesSetsRepository using in-memory lists of rules set entities
    /// </summary>
    class RulesSetsRepo : IRulesSetsRepository, IInternalRepoSetup<RulesSet>
    {

        /// <summary>
        /// Seeds a set with its existing ID and raises no event. Null entities, negative IDs and
        /// duplicate rule sequences are rejected; an ID of 0 is accepted. Dictionary.Add throws if
        /// the ID is already stored. The counter only grows: with _nNextId at 1, adding Id 5 makes
        /// it 6, and a later Id 3 leaves it at 6.
        /// </summary>
        public bool InternalAdd(RulesSet entity)
        {
            bool bRetVal = false;
            if (null != entity && -1 < entity.Id)
            {
                if (FindRulesSetId(entity.Rules) < 0)
                {
                    bRetVal = true;
                    RulesSetById.Add(entity.Id, entity);
                    if (_nNextId <= entity.Id)
                    {
                        _nNextId = entity.Id + 1;
                    }
                }
            }
            return bRetVal;
        }

        // events
        public event EventHandler<RepositoryModifiedEventArgs<RulesSet>> EntitiesAdded;
        public event EventHandler<RepositoryModifiedEventArgs<RulesSet>> EntitiesRemoved;
        public event EventHandler<RepositoryEntityModifiedArgs<RulesSet>> EntitiesModified;

        /// <summary>
        /// The incoming Id is ignored and the next counter value is used. The result is null for
        /// null input or a duplicate rule sequence.
        /// </summary>
        public RulesSet Add(RulesSet entity)
        {
            RulesSet newEntity = null;

            if (null != entity)
            {
                if (FindRulesSetId(entity.Rules) < 0)
                {
                    // create new entity
                    newEntity = new RulesSet(entity);
                    newEntity.Id = _nNextId++;
                    RulesSetById[newEntity.Id] = newEntity;
                }
            }

            if (null != newEntity)
            {
                // create a clone to return
                newEntity = new RulesSet(newEntity);

                // While AddRange is looping, _bSkipEvents is true and this single-item event is
                // not raised.
                if (EntitiesAdded != null && !_bSkipEvents)
                {
                    List<RulesSet> entities = new List<RulesSet>();
                    entities.Add(newEntity);
                    EntitiesAdded(this, new RepositoryModifiedEventArgs<RulesSet>(entities));
                }
            }

            return newEntity;
        }

        public void AddRange(IEnumerable<RulesSet> entities)
        {
            if (entities != null)
            {
                List<RulesSet> addedEntities = new List<RulesSet>();
                // make sure we don't send events for each individual add that we do in the next block
                using (var scopedSkipBegin = new ScopedSetter<bool>(() => _bSkipEvents, (value) => _bSkipEvents = value, true))
                {
                    foreach (RulesSet entry in entities)
                    {
                        RulesSet newEntity = Add(entry);
                        if (null != newEntity)
                        {
                            addedEntities.Add(newEntity);
                        }
                    }
                } // end of using scopedSkipBegin var block

                // send an added entities event with all of the added rules sets
                if (EntitiesAdded != null && addedEntities != null && addedEntities.Any() && !_bSkipEvents)
                {
                    EntitiesAdded(this, new RepositoryModifiedEventArgs<RulesSet>(addedEntities));
                }
            } // end of if (entities != null)
        } // end of AddRange()

        public bool Remove(RulesSet entity)
        {
            bool bRetVal = false;
            RulesSet RemovedItem = null;

            if (null != entity)
            {
                // Matching uses the Rules sequence, not Id, so an argument with any Id removes the
                // stored set whose rules are equal.
                int RemoveId = FindRulesSetId(entity.Rules);
                if (RemoveId > -1)
                {
                    RulesSetById.TryGetValue(RemoveId, out RemovedItem);
                    if (null != RemovedItem)
                    {
                        bRetVal = RulesSetById.Remove(RemoveId);
                    }
                }
            }

            if (EntitiesRemoved != null && bRetVal && !_bSkipEvents)
            {
                List<RulesSet> removedEntities = new List<RulesSet>();
                removedEntities.Add(RemovedItem);
                // The event carries the stored item rather than the argument.
                EntitiesRemoved(this, new RepositoryModifiedEventArgs<RulesSet>(removedEntities));
            }

            return bRetVal;
        }

        public void RemoveRange(IEnumerable<RulesSet> entities)
        {
            if (entities != null)
            {
                List<RulesSet> removedEntities = new List<RulesSet>();
                // make sure we don't send events for each individual remove that we do in the next block
                using (var scopedSkipBegin = new ScopedSetter<bool>(() => _bSkipEvents, (value) => _bSkipEvents = value, true))
                {
                    foreach (RulesSet entry in entities)
                    {
                        // remove the entry
                        bool removeRet = Remove(entry);
                        if (removeRet)
                        {
                            // Unlike Remove's own event, the batched list holds the caller's
                            // entries, not the stored items.
                            removedEntities.Add(entry);
                        }
                    }
                } // end of using scopedSkipBegin var block

                // send a removed entities event with all of the removed rules sets
                if (EntitiesRemoved != null && removedEntities != null && removedEntities.Any() && !_bSkipEvents)
                {
                    EntitiesRemoved(this, new RepositoryModifiedEventArgs<RulesSet>(removedEntities));
                }
            } // end of if (entities != null)
        } // end of RemoveRange()

        /// <summary>
        /// The lookup is by Id only, and false is returned when no set has that Id. The event
        /// receives the previous stored instance and the caller's entity.
        /// </summary>
        public bool Update(RulesSet entity)
        {
            bool bRetVal = false;
            // inputs are good?
            if (null != entity)
            {
                RulesSet Original = null;
                RulesSetById.TryGetValue(entity.Id, out Original);
                if (null != Original)
                {
                    //update existing item
                    RulesSetById[entity.Id] = new RulesSet(entity);
                    bRetVal = true;
                    if (null != EntitiesModified && (null != entity) && !_bSkipEvents)
                    {
                        EntitiesModified(this, new RepositoryEntityModifiedArgs<RulesSet>(Original, entity));
                    }
                }
            }

            return bRetVal;
        }

        public void Dispose()
        {
        }

        public IEnumerator<RulesSet> GetEnumerator()
        {
            return RulesSetById.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return RulesSetById.Values.GetEnumerator();
        }

        public RulesSet FindById(int id)
        {
            RulesSet retVal = null;
            RulesSet Item = null;
            RulesSetById.TryGetValue(id, out Item);
            if (null != Item)
            {
                retVal = new RulesSet(Item);
            }

            return retVal;
        }

        /// <summary>
        /// A linear scan with an order-sensitive comparison, so rules {a,b} do not match {b,a}. It
        /// returns -1 when no stored set matches. Enumerable.SequenceEqual throws on a null
        /// rulesCollection.
        /// </summary>
        public int FindRulesSetId(IEnumerable<Guid> rulesCollection)
        {
            int RetVal = -1;
            foreach (KeyValuePair<int, RulesSet> item in RulesSetById)
            {
                if (Enumerable.SequenceEqual(item.Value.Rules, rulesCollection))
                {
                    RetVal = item.Key;
                    break;
                }
            }
            return RetVal;
        }

        // Internal Variables
        private int _nNextId = 1;
        private bool _bSkipEvents;
        private Dictionary<int, RulesSet> RulesSetById = new Dictionary<int, RulesSet>();
    }
}
