/*
 * Keeps element groups in memory under three indexes that each mutating method updates together:
 * by numeric Id, by a composite key of reference id and sorted element ids, and by each element id
 * within a reference. Add takes ids from a running counter, while InternalAdd loads entities that
 * already carry ids and pushes the counter past them. The Find methods hand back new ElementsGroup
 * objects built from the stored ones. Mutations raise the Added, Removed or Modified events unless
 * AddRange or RemoveRange have silenced them to send one batched event instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LightboxCore.Repository;
using LightboxCore.Model;

namespace LightboxCoreImpl.MemoryRepositoryImpl
{
	internal class ElementsGroupsRepo : IElementsGroupsRepository, IInternalRepoSetup<ElementsGroup>
	{
		public event EventHandler<RepositoryModifiedEventArgs<ElementsGroup>> EntitiesAdded;
		public event EventHandler<RepositoryModifiedEventArgs<ElementsGroup>> EntitiesRemoved;
		public event EventHandler<RepositoryEntityModifiedArgs<ElementsGroup>> EntitiesModified;

		private static string GetKey(ElementsGroup elemsGroup)
		{
			return (GetKey(elemsGroup.ReferenceId, elemsGroup.ElementIds));
		}

		/// <summary>
		/// Builds the composite key from the reference id, the element count and then each element
		/// id in the set's sorted order, all joined by dots; e.g. reference 3 with {"b","a"} gives
		/// "3.2.a.b".
		/// </summary>
		private static string GetKey(int nReferenceId, SortedSet<string> elemIds)
		{
			string strKey = $"{nReferenceId}.{elemIds.Count}";
			for (int n = 0; n < elemIds.Count; n++)
				strKey += "." + elemIds.ElementAt(n);

			return (strKey);
		}

		/// <summary>
		/// Key for the per-element index: element id first, then reference id; e.g. element "a" in
		/// reference 3 gives "a.3".
		/// </summary>
		private static string GetElemKey(string elemId, int nReferenceId)
		{
			return (string.Format("{0}.{1}", elemId, nReferenceId));
		}

		public ElementsGroup Add(ElementsGroup entity)
		{
			ElementsGroup addedEntity = null;
			// A null entity, a null id set or an empty id set is rejected and Add returns null.
			if (null != entity && null != entity.ElementIds && entity.ElementIds.Any())
			{
				string strKey = GetKey(entity);
				// A group already stored under the same key makes Add return null rather than the
				// stored group, so callers cannot tell a duplicate from invalid input.
				if (ElementsGroupByKey.TryGetValue(strKey, out addedEntity))
				{
					addedEntity = null;
				}
				else
				{
					// Also rejects the entity when the list for any of its elements already
					// contains it by List.Contains, which uses ElementsGroup's equality.
					bool bFound = false;
					foreach (string elemId in entity.ElementIds)
					{
						string strElemKey = GetElemKey(elemId, entity.ReferenceId);
						List<ElementsGroup> lstElemsGrps = null;
						if (ElementsGroupByElemIdInRef.TryGetValue(strElemKey, out lstElemsGrps) &&
							lstElemsGrps.Contains(entity))
						{
							bFound = true;
							addedEntity = null;
							break;
						}
					}

					if (!bFound)
					{
						// The indexed object is a new ElementsGroup built from the argument, not
						// the caller's instance; its Id comes from the counter, e.g. 5, after
						// which the counter stands at 6.
						addedEntity = new ElementsGroup(entity);
						addedEntity.Id = _nNextId++;

						ElementsGroupsById.Add(addedEntity.Id, addedEntity);
						ElementsGroupByKey.Add(strKey, addedEntity);
						// Registers the group under each of its elements, creating that element's
						// list on first use.
						foreach (string elemId in addedEntity.ElementIds)
						{
							string strElemKey = GetElemKey(elemId, addedEntity.ReferenceId);
							List<ElementsGroup> lstElemsGrps = null;
							if (!ElementsGroupByElemIdInRef.TryGetValue(strElemKey, out lstElemsGrps))
							{
								lstElemsGrps = new List<ElementsGroup>();
								ElementsGroupByElemIdInRef[strElemKey] = lstElemsGrps;
							}

							lstElemsGrps.Add(addedEntity);
						}
						// Returns a separate object built from the indexed one, not the indexed
						// instance itself.
						addedEntity = new ElementsGroup(addedEntity);

						// No event fires while _bSkipEvents is set; AddRange reports the whole
						// batch itself.
						if (null != EntitiesAdded && !_bSkipEvents)
							EntitiesAdded(this, new RepositoryModifiedEventArgs<ElementsGroup>(new List<ElementsGroup> { addedEntity }));
					}
				}
			}
			return addedEntity;
		}

		public void AddRange(IEnumerable<ElementsGroup> entities)
		{
			if (null != entities)
			{ 
				List<ElementsGroup> addedEntities = new List<ElementsGroup>();
				// Inside this scope the flag is true, so each Add raises no event of its own.
				using (new ScopedSetter<bool>(() => _bSkipEvents, value => _bSkipEvents = value, true))
				{
					foreach (ElementsGroup addEntity in entities)
					{
						ElementsGroup added = Add(addEntity);
						if (null != added)
							addedEntities.Add(added);
					}
				}
				// Only groups that Add accepted are listed; when nothing was added, no event is
				// raised.
				if (null != EntitiesAdded && null != addedEntities && addedEntities.Any() && !_bSkipEvents)
					EntitiesAdded(this, new RepositoryModifiedEventArgs<ElementsGroup>(addedEntities));
			}
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Returns null rather than an empty sequence when the index is empty or the element has no
		/// groups in that reference; otherwise returns new objects built from the stored groups and
		/// skips null entries.
		/// </summary>
		public IEnumerable<ElementsGroup> FindByElemIdAndRefId(string elemId, int referenceId)
		{
			if (ElementsGroupByElemIdInRef.Count == 0)
				return null;

			List<ElementsGroup> foundGroups = null;
			string strElemKey = GetElemKey(elemId, referenceId);
			if (ElementsGroupByElemIdInRef.TryGetValue(strElemKey, out foundGroups) &&
				null != foundGroups &&
				foundGroups.Any())
			{
				List<ElementsGroup> retGroups = new List<ElementsGroup>(foundGroups.Count);
				foreach (ElementsGroup foundGroup in foundGroups)
				{
					if (null != foundGroup)
						retGroups.Add(new ElementsGroup(foundGroup));
				}

				return retGroups;
			}

			return null;
		}

		/// <summary>
		/// Null when no group has that Id.
		/// </summary>
		public ElementsGroup FindByGroupId(int groupId)
		{
			ElementsGroup foundGroup = null;
			if (ElementsGroupsById.TryGetValue(groupId, out foundGroup) &&
				null != foundGroup)
				foundGroup = new ElementsGroup(foundGroup);
			
			return foundGroup;
		}

		/// <summary>
		/// Uses the same composite key as Add, so only an exact element set in that reference is
		/// found.
		/// </summary>
		public ElementsGroup Find(int referenceId, SortedSet<string> elemIds)
		{
			ElementsGroup group = null;
			string strKey = GetKey(referenceId, elemIds);
			if (ElementsGroupByKey.TryGetValue(strKey, out group) &&
				null != group)
				group = new ElementsGroup(group);

			return group;
		}

		/// <summary>
		/// Yields the stored instances themselves, not objects built from them as the Find methods
		/// return.
		/// </summary>
		public IEnumerator<ElementsGroup> GetEnumerator()
		{
			return ElementsGroupsById.Values.GetEnumerator();
		}

		public bool InternalAdd(ElementsGroup entity)
		{
			bool bAdded = false;
			// Id 0 is accepted; -1 and lower are refused.
			if (null != entity && 
				entity.Id > -1 && 
				null != entity.ElementIds && 
				entity.ElementIds.Any())
			{
				ElementsGroup elemGroup = null;

				// The entity is skipped if its Id or its composite key is already present, or,
				// below, if any group in one of its element lists has the same reference and the
				// same element set.
				ElementsGroupsById.TryGetValue(entity.Id, out elemGroup);
				if (null == elemGroup)
				{
					string strKey = GetKey(entity);
					ElementsGroupByKey.TryGetValue(strKey, out elemGroup);
				}

				if (null == elemGroup)
				{
					foreach (string elemId in entity.ElementIds)
					{
						string strElemKey = GetElemKey(elemId, entity.ReferenceId);
						List<ElementsGroup> lstElemsGrps = null;
						if (ElementsGroupByElemIdInRef.TryGetValue(strElemKey, out lstElemsGrps))
						{
							elemGroup = lstElemsGrps.Find(x => (x.ReferenceId == entity.ReferenceId &&
															   x.ElementIds.SetEquals(entity.ElementIds)));
							if (null != elemGroup)
								break;
						}
					}

					if (null == elemGroup)
					{
						// The argument instance is indexed as-is, unlike Add, and no event is
						// raised.
						ElementsGroupsById.Add(entity.Id, entity);
						ElementsGroupByKey.Add(GetKey(entity), entity);
						foreach (string elemId in entity.ElementIds)
						{
							string strElemKey = GetElemKey(elemId, entity.ReferenceId);
							List<ElementsGroup> lstElemsGrps = null;
							if (!ElementsGroupByElemIdInRef.TryGetValue(strElemKey, out lstElemsGrps))
							{
								lstElemsGrps = new List<ElementsGroup>();
								ElementsGroupByElemIdInRef[strElemKey] = lstElemsGrps;
							}

							lstElemsGrps.Add(entity);
						}
						bAdded = true;

						// Keeps later Add calls from reusing loaded ids; e.g. loading Id 7 while
						// the counter is 3 moves the counter to 8.
						if (_nNextId <= entity.Id)
							_nNextId = entity.Id + 1;
					}
				}
			}
			return bAdded;
		}

		public bool Remove(ElementsGroup entity)
		{
			bool bRemoved = false;
			if (null != entity)
			{
				// Lookup is by composite key, so the argument only needs the same reference and
				// element ids; the stored group's Id is used for the Id index.
				string strKey = GetKey(entity);
				ElementsGroup existingEntity = null;
				ElementsGroupByKey.TryGetValue(strKey, out existingEntity);
				if (null != existingEntity)
				{
					bRemoved = ElementsGroupByKey.Remove(strKey);
					if (bRemoved)
					{
						ElementsGroupsById.Remove(existingEntity.Id);

						// Detaches the stored group from each element list; a list left empty is
						// dropped, so FindByElemIdAndRefId then returns null for that element.
						foreach (string elemId in entity.ElementIds)
						{
							string strElemKey = GetElemKey(elemId, entity.ReferenceId);
							List<ElementsGroup> lstElemsGrps = null;
							if (ElementsGroupByElemIdInRef.TryGetValue(strElemKey, out lstElemsGrps))
							{
								lstElemsGrps.Remove(existingEntity);
								if (lstElemsGrps.Count < 1)
									ElementsGroupByElemIdInRef.Remove(strElemKey);
							}
						}
					}

					// The event carries the stored instance, not the argument.
					if (bRemoved && null != EntitiesRemoved && !_bSkipEvents)
						EntitiesRemoved(this, new RepositoryModifiedEventArgs<ElementsGroup>(new List<ElementsGroup>{ existingEntity }));
				}
			}
			return bRemoved;
		}

		public void RemoveRange(IEnumerable<ElementsGroup> entities)
		{
			if (null != entities)
			{
				List<ElementsGroup> removedEntities = new List<ElementsGroup>();
				using (new ScopedSetter<bool>(() => _bSkipEvents, value => _bSkipEvents = value, true))
				{
					foreach (ElementsGroup removeEntity in entities)
					{
						// The batch event lists the argument objects that were removed, not the
						// stored instances.
						if (Remove(removeEntity))
							removedEntities.Add(removeEntity);
					}
				}
				if (null != EntitiesRemoved && null != removedEntities && removedEntities.Any() && !_bSkipEvents)
					EntitiesRemoved(this, new RepositoryModifiedEventArgs<ElementsGroup>(removedEntities));
			}			
		}

		public bool Update(ElementsGroup entity)
		{
			bool bUpdated = false;
			if (null != entity && entity.Id > -1 && null != entity.ElementIds && entity.ElementIds.Any())
			{
				string strKey = GetKey(entity);
				ElementsGroup oldElemsGroupByKey = null;
				ElementsGroupByKey.TryGetValue(strKey, out oldElemsGroupByKey);
				ElementsGroup oldElemsGroupById = null;
				ElementsGroupsById.TryGetValue(entity.Id, out oldElemsGroupById);
				// Update succeeds only when the group under the entity's composite key is the very
				// object stored under its Id. Because of that, Update cannot change a group's
				// reference or element set, and an unknown Id or a different set returns false.
				if (null != oldElemsGroupByKey && oldElemsGroupByKey == oldElemsGroupById)
				{
					bUpdated = true;
				}

				if (bUpdated)
				{
					// The Id index and the key index both get a new object built from the
					// argument.
					ElementsGroup updElemGroup = new ElementsGroup(entity);
					ElementsGroupsById[updElemGroup.Id] = updElemGroup;
					ElementsGroupByKey[strKey] = updElemGroup;

					foreach (string elemId in updElemGroup.ElementIds)
					{
						string strElemKey = GetElemKey(elemId, updElemGroup.ReferenceId);
						List<ElementsGroup> lstElemsGrps = null;
						List<ElementsGroup> lstElemsGrpsWithoutOld = null;
						if (ElementsGroupByElemIdInRef.TryGetValue(strElemKey, out lstElemsGrps))
						{
							// Each element's list is rebuilt without the old instance, the new one
							// is appended, and the rebuilt list replaces the previous list object
							// in the index.
							lstElemsGrpsWithoutOld = lstElemsGrps.Where(x => x != oldElemsGroupByKey).ToList();
						}
						if (null == lstElemsGrpsWithoutOld)
							lstElemsGrpsWithoutOld = new List<ElementsGroup>();

						lstElemsGrpsWithoutOld.Add(updElemGroup);
						ElementsGroupByElemIdInRef[strElemKey] = lstElemsGrpsWithoutOld;
					}

					// The Modified event carries the newly stored object and the caller's
					// argument.
					if (null != EntitiesModified && !_bSkipEvents)
						EntitiesModified(this, new RepositoryEntityModifiedArgs<ElementsGroup>(updElemGroup, entity));
				}
			}

			return bUpdated;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ElementsGroupsById.Values.GetEnumerator();
		}

		/// <summary>
		/// Next Id handed out by Add; it starts at 1 and InternalAdd raises it past any loaded Id.
		/// </summary>
		private int _nNextId = 1;
		private Dictionary<int, ElementsGroup> ElementsGroupsById = new Dictionary<int, ElementsGroup>();
		/// <summary>
		/// Key is element id plus reference id; the value lists each group in that reference that
		/// contains the element.
		/// </summary>
		private Dictionary<string, List<ElementsGroup>> ElementsGroupByElemIdInRef = new Dictionary<string, List<ElementsGroup>>();
		/// <summary>
		/// Keyed by the composite key from GetKey, so one group exists per reference and element
		/// set.
		/// </summary>
		private Dictionary<string, ElementsGroup> ElementsGroupByKey = new Dictionary<string, ElementsGroup>();

		/// <summary>
		/// Set to true during AddRange and RemoveRange to silence per-entity events.
		/// </summary>
		private bool _bSkipEvents = false;
	}
}
