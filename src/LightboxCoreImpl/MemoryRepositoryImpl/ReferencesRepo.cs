/*
 * Stores references in memory under two indexes kept in step: by numeric Id, and by a key that
 * joins project id and lineage id with a dot, so each project and lineage pair appears once. Add
 * numbers new references from a counter, while InternalAdd loads references that already carry ids
 * and moves the counter past them. FindById returns new Reference objects built from the stored
 * ones. Add, Remove and Update raise events unless AddRange or RemoveRange have suppressed them to
 * send one batched event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LightboxCore.Repository;
using LightboxCore.Model;

namespace LightboxCoreImpl.MemoryRepositoryImpl
{
	internal class ReferencesRepo : IReferencesRepository, IRepositoryFindSingleById<int, Reference>, IInternalRepoSetup<Reference>
	{
		/// <summary>
		/// Next Id handed out by Add; InternalAdd raises it past every Id it loads.
		/// </summary>
		private int _nNextId = 1;
		Dictionary<int, Reference> ReferencesById = new Dictionary<int, Reference>();
		/// <summary>
		/// Keyed by GetKey; e.g. project "p" and lineage "l" give "p.l".
		/// </summary>
		Dictionary<string, Reference> ReferencesByHash = new Dictionary<string, Reference>();

		public event EventHandler<RepositoryModifiedEventArgs<Reference>> EntitiesAdded;
		public event EventHandler<RepositoryModifiedEventArgs<Reference>> EntitiesRemoved;
		public event EventHandler<RepositoryEntityModifiedArgs<Reference>> EntitiesModified;

		private string GetKey(Reference rf)
		{
			return (GetKey(rf.ProjectId, rf.LineageId));
		}

		private string GetKey(string strProject, string strLineage)
		{
			return (strProject + "." + strLineage);
		}

		/// <summary>
		/// Loads a reference with its own Id of 0 or more, indexes the argument itself and raises
		/// no event. A pair that is already stored returns false, and an Id already present makes
		/// Dictionary.Add throw.
		/// </summary>
		public bool InternalAdd(Reference entity)
		{
			bool bAdded = false;
			if (null != entity && -1 < entity.Id)
			{
				string strKey = GetKey(entity);
				Reference existingEntity = null;
				ReferencesByHash.TryGetValue(strKey, out existingEntity);
				if (null == existingEntity)
				{
					bAdded = true;
					ReferencesById.Add(entity.Id, entity);
					ReferencesByHash.Add(strKey, entity);
					// E.g. loading Id 4 while the counter is 2 sets the counter to 5.
					if (_nNextId <= entity.Id)
						_nNextId = entity.Id + 1;
				}
			}
			return bAdded;
		}

		/// <summary>
		/// Requires non-null project and lineage ids, and a pair already stored yields null.
		/// Otherwise a new Reference built from the argument is stored under the next Id, and the
		/// caller receives a further object built from the stored one.
		/// </summary>
		public Reference Add(Reference entity)
		{
			Reference addedEntity = null;

			if (null != entity && (null != entity.ProjectId && null != entity.LineageId))
			{
				string strKey = GetKey(entity);
				Reference existingEntity = null;
				ReferencesByHash.TryGetValue(strKey, out existingEntity);
				if (null == existingEntity)
				{
					addedEntity = new Reference(entity);
					addedEntity.Id = _nNextId++;
					ReferencesById.Add(addedEntity.Id, addedEntity);
					ReferencesByHash.Add(strKey, addedEntity);
				}
			}

			if (null != addedEntity)
			{
				addedEntity = new Reference(addedEntity);

				// No event fires while _bSkipEvents is set; AddRange reports the whole batch
				// itself.
				if (EntitiesAdded != null && !_bSkipEvents)
					EntitiesAdded(this, new RepositoryModifiedEventArgs<Reference>(new List<Reference> { addedEntity }));
			}

			return addedEntity;
		}

		public void AddRange(IEnumerable<Reference> entities)
		{
			if (null != entities)
			{ 
				List<Reference> addedEntities = new List<Reference>();
				// Inside this scope the flag is true, so each Add stays silent and one batched
				// event follows.
				using (new ScopedSetter<bool>(() => _bSkipEvents, value => _bSkipEvents = value, true))
				{
					foreach (Reference addEntity in entities)
					{
						Reference added = Add(addEntity);
						if (null != added)
							addedEntities.Add(added);
					}
				}
				if (null != EntitiesAdded && null != addedEntities && addedEntities.Any() && !_bSkipEvents)
					EntitiesAdded(this, new RepositoryModifiedEventArgs<Reference>(addedEntities));
			}
		}

		/// <summary>
		/// Matches by project and lineage and ignores the argument's Id. The Id entry is removed
		/// first, and the key entry only if that removal succeeded.
		/// </summary>
		public bool Remove(Reference entity)
		{
			bool bRemoved = false;
			Reference existingEntity = null;
			if (null != entity)
			{
				string strKey = GetKey(entity);
				ReferencesByHash.TryGetValue(strKey, out existingEntity);
				if (null != existingEntity)
				{
					bRemoved = ReferencesById.Remove(existingEntity.Id);
					if (bRemoved)
						ReferencesByHash.Remove(strKey);
				}
			}

			// The event carries the stored instance, not the argument.
			if (EntitiesRemoved != null && bRemoved && !_bSkipEvents)
				EntitiesRemoved(this, new RepositoryModifiedEventArgs<Reference>(new List<Reference> { existingEntity }));
			
			return bRemoved;
		}

		public void RemoveRange(IEnumerable<Reference> entities)
		{
			if (null != entities)
			{
				List<Reference> removedEntities = new List<Reference>();
				using (new ScopedSetter<bool>(() => _bSkipEvents, value => _bSkipEvents = value, true))
				{
					foreach (Reference removeEntity in entities)
					{
						// The batch event lists the argument objects that were removed.
						if (Remove(removeEntity))
							removedEntities.Add(removeEntity);
					}
				}
				if (null != EntitiesRemoved && null != removedEntities && removedEntities.Any() && !_bSkipEvents)
					EntitiesRemoved(this, new RepositoryModifiedEventArgs<Reference>(removedEntities));
			}
		}

		public bool Update(Reference entity)
		{
			bool bUpdated = false;

			if (null != entity && (null != entity.ProjectId && null != entity.LineageId))
			{
				string strKey = GetKey(entity);
				Reference existingEntity = null;
				ReferencesByHash.TryGetValue(strKey, out existingEntity);

				Reference origEntity = null;
				ReferencesById.TryGetValue(entity.Id, out origEntity);
				// Update succeeds only when the reference under the argument's pair is the same
				// object as the one under its Id, so the pair cannot be changed through Update.
				// When it succeeds, both indexes point to a new object built from the argument.
				if (null != existingEntity && existingEntity == origEntity)
				{
					Reference updEntity = new Reference(entity);
					ReferencesByHash[strKey] = updEntity;
					ReferencesById[updEntity.Id] = updEntity;
					bUpdated = true;
					// The event arguments are the previously stored instance and the caller's
					// argument.
					if (null != EntitiesModified && null != entity && !_bSkipEvents)
						EntitiesModified(this, new RepositoryEntityModifiedArgs<Reference>(existingEntity, entity));
				}
			}
			return bUpdated;
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Yields the stored instances themselves, not objects built from them.
		/// </summary>
		public IEnumerator<Reference> GetEnumerator()
		{
			return ReferencesById.Values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ReferencesById.Values.GetEnumerator();
		}

		/// <summary>
		/// Null for an unknown Id.
		/// </summary>
		public Reference FindById(int id)
		{
			Reference rf = null;
			ReferencesById.TryGetValue(id, out rf);
			if (null != rf)
				return new Reference(rf);
			return null; 
		}

		/// <summary>
		/// Returns -1 when the pair is not stored.
		/// </summary>
		public int FindReferenceId(string RefProjectId, string RefLineageId)
		{
			string strKey = GetKey(RefProjectId, RefLineageId);
			Reference rf = null;
			ReferencesByHash.TryGetValue(strKey, out rf);
			if (null != rf)
				return rf.Id;
			return -1;
		}

		/// <summary>
		/// Returns the Id of the reference stored under the key ".", or -1 when there is none.
		/// </summary>
		public int GetLocalReferenceId()
		{
			Reference rf = null;
			ReferencesByHash.TryGetValue(".", out rf);
			if (null != rf)
				return rf.Id;
			return -1;
		}

		private bool _bSkipEvents = false;
	}
}
