/*
 * Records, for one project, the additions, removals and modifications made to five entity types
 * (Association, Reference, RulesSet, ChangeInfo, ElementsGroup) in their repositories, and can
 * replay or revert them. When watching is turned on, the constructor subscribes handlers to each
 * repository's events. Those handlers fold every event into a per-type RepoData keyed by
 * GetCoreHash, so repeated operations on one entity collapse to a net effect. ApplyChanges and
 * UndoChanges first detach the handlers, then walk the five types in a fixed order and, if one
 * type fails, revert the types already processed. GetInverse and the copy constructor derive new
 * sets that do not watch.
 */
using LightboxCore;
using LightboxCore.Model;
using LightboxCore.Repository;
using LightboxCoreImpl.MemoryRepositoryImpl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LightboxCoreImpl.UnitOfWork
{
	public class ChangeSet
	{
		private String LightboxProjectId { get; set; }
		/// <summary>
		/// Builds the key under which an entity is tracked by joining its identifying fields with
		/// dots; for example, an Association with LocalId 7, ReferenceId 3 and ExternalId 9 gives
		/// "7.3.9". The branch is chosen by the static type argument T, not the runtime type, and
		/// any other T yields null.
		/// </summary>
		public static String GetCoreHash<T>(T ent)
		{
			String strHash = null;
			if (typeof(T) == typeof(Association))
			{
				var assoc_ent = ent as Association;
				strHash = $"{assoc_ent.LocalId}.{assoc_ent.ReferenceId}.{assoc_ent.ExternalId}";
			}
			else if (typeof(T) == typeof(Reference))
			{
				var ref_ent = ent as Reference;
				strHash = $"{ref_ent.ProjectId}.{ref_ent.LineageId}";
			}
			else if (typeof(T) == typeof(RulesSet))
			{
				var rule_ent = ent as RulesSet;
				strHash = $"{rule_ent.Id}";
			}
			else if (typeof(T) == typeof(ChangeInfo))
			{
				var change_ent = ent as ChangeInfo;
				strHash = $"{change_ent.ReferenceId}.{change_ent.ExternalId}";
			}
			else if (typeof(T) == typeof(ElementsGroup))
			{
				var elems_ent = ent as ElementsGroup;
				strHash = $"{elems_ent.Id}";
			}
			return (strHash);
		}
		/// <summary>
		/// Maps T to the matching private RepoData field and returns null for any type outside the
		/// five tracked ones. ApplyChanges&lt;T&gt;, UndoChanges&lt;T&gt; and the event handlers
		/// all reach the tracked data through this method.
		/// </summary>
		public RepoData<T> GetRepoData<T>() where T: class
		{
			RepoData<T> repoData = null;
			if (typeof(T) == typeof(Association))
			{
				repoData = _assocData as RepoData<T>;
			}
			else if (typeof(T) == typeof(Reference))
			{
				repoData = _refData as RepoData<T>;
			}
			else if (typeof(T) == typeof(RulesSet))
			{
				repoData = _rulesData as RepoData<T>;
			}
			else if (typeof(T) == typeof(ChangeInfo))
			{
				repoData = _chgData as RepoData<T>;
			}
			else if (typeof(T) == typeof(ElementsGroup))
			{
				repoData = _elemGroupsData as RepoData<T>;
			}
			return (repoData);
		}
		/// <summary>
		/// The tracking constructor sets this to a fresh Guid and the copy constructor carries it
		/// over, so GetInverse, which uses the tracking constructor, gets a new one.
		/// </summary>
		private Guid Id = Guid.Empty;
		private RepoData<Association> _assocData = new RepoData<Association>();
		private RepoData<ChangeInfo> _chgData = new RepoData<ChangeInfo>();
		private RepoData<Reference> _refData = new RepoData<Reference>();
		private RepoData<RulesSet> _rulesData = new RepoData<RulesSet>();
		private RepoData<ElementsGroup> _elemGroupsData = new RepoData<ElementsGroup>();
		/// <summary>
		/// Copies the Id and project and builds each RepoData through its copy constructor from the
		/// other set's data. No repository events are subscribed, so the copy does not keep
		/// recording.
		/// </summary>
		public ChangeSet(ChangeSet other)
		{
			Id = other.Id;
			LightboxProjectId = other.LightboxProjectId;
			_assocData = new RepoData<Association>(other._assocData);
			_chgData = new RepoData<ChangeInfo>(other._chgData);
			_refData = new RepoData<Reference>(other._refData);
			_rulesData = new RepoData<RulesSet>(other._rulesData);
			_elemGroupsData = new RepoData<ElementsGroup>(other._elemGroupsData);
		}

		/// <summary>
		/// When bAutoWatchForChanges is true, subscribes the three generic handlers for each type
		/// to that type's repository for the project. A type whose repository Engine returns as
		/// null is not watched.
		/// </summary>
		public ChangeSet(String strLightboxProjectId, bool bAutoWatchForChanges)
		{
			Id = Guid.NewGuid();
			LightboxProjectId = strLightboxProjectId;
			if (bAutoWatchForChanges == true)
			{
				var assocRepo = Engine.GetRepository<Association>(LightboxProjectId);
				if (assocRepo != null)
				{
					assocRepo.EntitiesAdded += this.EntitiesAdded<Association>;
					assocRepo.EntitiesRemoved += this.EntitiesRemoved<Association>;
					assocRepo.EntitiesModified += this.EntitiesModified<Association>;
				}
				var refRepo = Engine.GetRepository<Reference>(LightboxProjectId);
				if (refRepo != null)
				{
					refRepo.EntitiesAdded += this.EntitiesAdded<Reference>;
					refRepo.EntitiesRemoved += this.EntitiesRemoved<Reference>;
					refRepo.EntitiesModified += this.EntitiesModified<Reference>;
				}
				var ruleRepo = Engine.GetRepository<RulesSet>(LightboxProjectId);
				if (ruleRepo != null)
				{
					ruleRepo.EntitiesAdded += this.EntitiesAdded<RulesSet>;
					ruleRepo.EntitiesRemoved += this.EntitiesRemoved<RulesSet>;
					ruleRepo.EntitiesModified += this.EntitiesModified<RulesSet>;
				}
				var chgRepo = Engine.GetRepository<ChangeInfo>(LightboxProjectId);
				if (chgRepo != null)
				{
					chgRepo.EntitiesAdded += this.EntitiesAdded<ChangeInfo>;
					chgRepo.EntitiesRemoved += this.EntitiesRemoved<ChangeInfo>;
					chgRepo.EntitiesModified += this.EntitiesModified<ChangeInfo>;
				}
				var elemGroupsRepo = Engine.GetRepository<ElementsGroup>(LightboxProjectId);
				if (elemGroupsRepo != null)
				{
					elemGroupsRepo.EntitiesAdded += this.EntitiesAdded<ElementsGroup>;
					elemGroupsRepo.EntitiesRemoved += this.EntitiesRemoved<ElementsGroup>;
					elemGroupsRepo.EntitiesModified += this.EntitiesModified<ElementsGroup>;
				}
			}
		}
		/// <summary>
		/// Detaches the handlers attached by the constructor, looking the repositories up again
		/// through Engine. This must run before replaying changes; otherwise the repository events
		/// raised by the replay would be recorded into this same set.
		/// </summary>
		public void StopWatching()
		{
			var assocRepo = Engine.GetRepository<Association>(LightboxProjectId);
			if (assocRepo != null)
			{
				assocRepo.EntitiesAdded -= this.EntitiesAdded<Association>;
				assocRepo.EntitiesRemoved -= this.EntitiesRemoved<Association>;
				assocRepo.EntitiesModified -= this.EntitiesModified<Association>;
			}
			var refRepo = Engine.GetRepository<Reference>(LightboxProjectId);
			if (refRepo != null)
			{
				refRepo.EntitiesAdded -= this.EntitiesAdded<Reference>;
				refRepo.EntitiesRemoved -= this.EntitiesRemoved<Reference>;
				refRepo.EntitiesModified -= this.EntitiesModified<Reference>;
			}
			var ruleRepo = Engine.GetRepository<RulesSet>(LightboxProjectId);
			if (ruleRepo != null)
			{
				ruleRepo.EntitiesAdded -= this.EntitiesAdded<RulesSet>;
				ruleRepo.EntitiesRemoved -= this.EntitiesRemoved<RulesSet>;
				ruleRepo.EntitiesModified -= this.EntitiesModified<RulesSet>;
			}
			var chgRepo = Engine.GetRepository<ChangeInfo>(LightboxProjectId);
			if (chgRepo != null)
			{
				chgRepo.EntitiesAdded -= this.EntitiesAdded<ChangeInfo>;
				chgRepo.EntitiesRemoved -= this.EntitiesRemoved<ChangeInfo>;
				chgRepo.EntitiesModified -= this.EntitiesModified<ChangeInfo>;
			}
			var elemGroupsRepo = Engine.GetRepository<ElementsGroup>(LightboxProjectId);
			if (elemGroupsRepo != null)
			{
				elemGroupsRepo.EntitiesAdded -= this.EntitiesAdded<ElementsGroup>;
				elemGroupsRepo.EntitiesRemoved -= this.EntitiesRemoved<ElementsGroup>;
				elemGroupsRepo.EntitiesModified -= this.EntitiesModified<ElementsGroup>;
			}
		}

		/// <summary>
		/// True when at least one of the five types has any tracked change.
		/// </summary>
		public bool Any()
		{
			return (_assocData.Any() || _chgData.Any() || _refData.Any() || _rulesData.Any() || _elemGroupsData.Any());
		}

		/// <summary>
		/// Replays one type: additions through InternalAdd, then updates to each modification's New
		/// value, then a single RemoveRange for removals. Results are ANDed, so every entity is
		/// still tried after a failure, and RemoveRange does not affect the result. With nothing
		/// tracked it returns true without touching the repository; a missing repository, or one
		/// that does not implement IInternalRepoSetup, gives false.
		/// </summary>
		private bool ApplyChanges<T>() where T: class
		{
			bool bRetVal = true;
			var repoData = GetRepoData<T>();
			if (repoData.Any())
			{
				var repo = Engine.GetRepository<T>(LightboxProjectId);
				if (repo != null)
				{
					var repoInternal = repo as IInternalRepoSetup<T>;
					if (repoInternal != null)
					{
						foreach (var ent in repoData.EntsAdded.Values)
						{
							bRetVal &= repoInternal.InternalAdd(ent);
						}
						foreach (var entRepl in repoData.EntsModified.Values)
						{
							bRetVal &= repo.Update(entRepl.New);
						}
						if (repoData.EntsRemoved.Any())
						{
							repo.RemoveRange(repoData.EntsRemoved.Values);
						}
					}
					else
					{
						bRetVal = false;
					}
				}
				else
				{
					bRetVal = false;
				}
			}
			return (bRetVal);
		}
		/// <summary>
		/// Reverts one type as the mirror of ApplyChanges&lt;T&gt;: it removes what was added,
		/// re-adds what was removed through InternalAdd and restores each modification's Old value,
		/// with the same return rules.
		/// </summary>
		private bool UndoChanges<T>() where T : class
		{
			bool bRetVal = true;
			var repoData = GetRepoData<T>();
			if (repoData.Any())
			{
				var repo = Engine.GetRepository<T>(LightboxProjectId);
				if (repo != null)
				{
					var repoInternal = repo as IInternalRepoSetup<T>;
					if (repoInternal != null)
					{
						if (repoData.EntsAdded.Any())
						{
							repo.RemoveRange(repoData.EntsAdded.Values);
						}
						foreach (var ent in repoData.EntsRemoved.Values)
						{
							bRetVal &= repoInternal.InternalAdd(ent);
						}
						foreach (var entRepl in repoData.EntsModified.Values)
						{
							bRetVal &= repo.Update(entRepl.Old);
						}
					}
					else
					{
						bRetVal = false;
					}
				}
				else
				{
					bRetVal = false;
				}
			}
			return (bRetVal);
		}

		/// <summary>
		/// Applies the types in the order Association, RulesSet, Reference, ChangeInfo,
		/// ElementsGroup. If a type fails, every type up to and including the failing one is
		/// undone, because the failing one may be partly applied. For example, a Reference failure
		/// reverts Association, RulesSet and Reference and returns false.
		/// </summary>
		public bool ApplyChanges()
		{
			bool bRetVal = false;
			StopWatching();
			if (ApplyChanges<Association>())
			{
				if (ApplyChanges<RulesSet>())
				{
					if (ApplyChanges<Reference>())
					{
						if (ApplyChanges<ChangeInfo>())
						{
							if (ApplyChanges<ElementsGroup>())
							{
								bRetVal = true;
							}
							else
							{
								UndoChanges<Association>();
								UndoChanges<RulesSet>();
								UndoChanges<Reference>();
								UndoChanges<ChangeInfo>();
								UndoChanges<ElementsGroup>();
							}
						}
						else
						{
							UndoChanges<Association>();
							UndoChanges<RulesSet>();
							UndoChanges<Reference>();
							UndoChanges<ChangeInfo>();
						}
					}
					else
					{
						UndoChanges<Association>();
						UndoChanges<RulesSet>();
						UndoChanges<Reference>();
					}
				}
				else
				{
					UndoChanges<Association>();
					UndoChanges<RulesSet>();
				}
			}
			else
			{
				UndoChanges<Association>();
			}
			return (bRetVal);
		}
		/// <summary>
		/// Mirrors ApplyChanges: it undoes the types in the same order and, when one fails,
		/// re-applies that type and every type before it, then returns false.
		/// </summary>
		public bool UndoChanges()
		{
			bool bRetVal = false;
			StopWatching();
			if (UndoChanges<Association>())
			{
				if (UndoChanges<RulesSet>())
				{
					if (UndoChanges<Reference>())
					{
						if (UndoChanges<ChangeInfo>())
						{
							if (UndoChanges<ElementsGroup>())
							{
								bRetVal = true;
							}
							else
							{
								ApplyChanges<Association>();
								ApplyChanges<RulesSet>();
								ApplyChanges<Reference>();
								ApplyChanges<ChangeInfo>();
								ApplyChanges<ElementsGroup>();
							}
						}
						else
						{
							ApplyChanges<Association>();
							ApplyChanges<RulesSet>();
							ApplyChanges<Reference>();
							ApplyChanges<ChangeInfo>();
						}
					}
					else
					{
						ApplyChanges<Association>();
						ApplyChanges<RulesSet>();
						ApplyChanges<Reference>();
					}
				}
				else
				{
					ApplyChanges<Association>();
					ApplyChanges<RulesSet>();
				}
			}
			else
			{
				ApplyChanges<Association>();
			}
			return (bRetVal);
		}
		/// <summary>
		/// Returns a new set for the same project that does not watch, whose per-type data is each
		/// RepoData's GetInverse result. The new set gets its own Id.
		/// </summary>
		public ChangeSet GetInverse()
		{
			ChangeSet chgset = new ChangeSet(LightboxProjectId, false)
			{
				_assocData = _assocData.GetInverse(),
				_chgData = _chgData.GetInverse(),
				_refData = _refData.GetInverse(),
				_rulesData = _rulesData.GetInverse(),
				_elemGroupsData = _elemGroupsData.GetInverse()
			};
			return (chgset);
		}
		/// <summary>
		/// Removing an entity that was added within this set cancels the addition, so neither is
		/// recorded; otherwise the entity is stored under its key as removed. A null entity list is
		/// ignored.
		/// </summary>
		private void EntitiesRemoved<T>(object sender, RepositoryModifiedEventArgs<T> e) where T: class
		{
			if (e.Entities != null)
			{
				var repoData = GetRepoData<T>();
				foreach (var ent in e.Entities)
				{
					var strHash = GetCoreHash<T>(ent);
					if (repoData.EntsAdded.Remove(strHash) == false)
					{
						repoData.EntsRemoved.Add(strHash, ent);
					}
				}
			}
		}
		/// <summary>
		/// An addition with no pending removal under the same key is recorded as an addition; one
		/// that follows a removal of the same key is treated as a replacement.
		/// </summary>
		private void EntitiesAdded<T>(object sender, RepositoryModifiedEventArgs<T> e) where T: class
		{
			if (e.Entities != null)
			{
				var repoData = GetRepoData<T>();
				foreach (var ent in e.Entities)
				{
					var strHash = GetCoreHash<T>(ent);
					// Re-adding a removed key drops the removal. If a modification was already
					// recorded, it is kept when the entity equals its New, cancelled when the
					// entity equals its Old (no net change), and otherwise its New becomes this
					// entity. With no prior modification, an entity that differs from the removed
					// one is recorded as a modification from the removed to the added; an equal
					// one leaves no trace.
					if (repoData.EntsRemoved.TryGetValue(strHash, out var entRem) == true)
					{
						repoData.EntsRemoved.Remove(strHash);
						if (repoData.EntsModified.TryGetValue(strHash, out var oldNew) == true)
						{
							if (oldNew.New.Equals(ent) == false)
							{
								if (oldNew.Old.Equals(ent))
								{
									repoData.EntsModified.Remove(strHash);
								}
								else
								{
									oldNew.New = ent;
								}
							}
						}
						else if (entRem.Equals(ent) == false)
						{
							repoData.EntsModified.Add(strHash, new OldNew<T> { Old = entRem, New = ent });
						}
					}
					else
					{
						repoData.EntsAdded.Add(strHash, ent);
					}
				}
			}
		}
		/// <summary>
		/// Only modifications that keep the key are tracked. A change to any key field makes the
		/// old and new keys differ, and such an event is ignored, as is one with a null side.
		/// </summary>
		private void EntitiesModified<T>(object sender, RepositoryEntityModifiedArgs<T> e) where T: class
		{
			if ((e.Old != null) && (e.New != null))
			{
				var repoData = GetRepoData<T>();
				var strOldHash = GetCoreHash<T>(e.Old);
				var strNewHash = GetCoreHash<T>(e.New);
				if (strOldHash.Equals(strNewHash))
				{
					// For an entity added within this set, the pending addition is simply replaced
					// by the new value. Otherwise the first modification records Old and later
					// ones only move New, so Old keeps the value from the first recorded
					// modification.
					var bInAddedList = repoData.EntsAdded.ContainsKey(strOldHash);
					if (bInAddedList == false)
					{
						if (repoData.EntsModified.TryGetValue(strOldHash, out var modEntPair) == true)
						{
							modEntPair.New = e.New;
						}
						else
						{
							repoData.EntsModified[strOldHash] = new OldNew<T> { Old = e.Old, New = e.New };
						}
					}
					else
					{
						repoData.EntsAdded[strOldHash] = e.New;
					}
				}
			}
		}


	}

}
