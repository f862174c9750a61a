/*
 * Checks that UnitOfWork tracks the changes made through a project's repositories while it is
 * open. Disposing it without Commit restores each repository as it was, and Commit keeps the
 * changes and hands a ChangeSet to the commit helper. That ChangeSet can then be inverted,
 * reapplied and undone.
 */
using System.Linq;
using LightboxCore;
using LightboxCore.Model;
using LightboxCore.Repository;
using LightboxCoreImpl.UnitOfWork;
using Xunit;

namespace Lightbox.Tests
{
    public class UnitOfWorkTests
    {
        /// <summary>
        /// Commit helper that only keeps the last ChangeSet it is handed, so that the test can
        /// replay it.
        /// </summary>
        private class RecordingCommitHelper : IChangesCommitHelper
        {
            public ChangeSet Committed;

            public void CommitChanges(string strLightboxProjectId, ChangeSet cs)
            {
                Committed = cs;
            }
        }

        [Fact]
        public void AUnitOfWorkDisposedWithoutCommitLeavesEachRepositoryAsBefore()
        {
            string strProject = "uow-cancel-project";
            IReferencesRepository refs = Engine.GetReferencesRepository(strProject);
            Reference kept = refs.Add(new Reference { ProjectId = "b.p", LineageId = "kept", LastKnownVersion = 1 });
            IAssociationsRepository assocs = Engine.GetAssociationsRepository(strProject);
            Association assoc = assocs.Add(new Association { LocalId = "local", ReferenceId = kept.Id, ExternalId = "ext" });

            // Repositories taken before the unit of work starts are still covered by it.
            using (new UnitOfWork(strProject))
            {
                refs.Add(new Reference { ProjectId = "b.p", LineageId = "added" });
                // kept is changed in place, so the rollback is checked on the stored entity
                // through FindById, which is back to version 1.
                kept.LastKnownVersion = 5;
                Assert.True(refs.Update(kept));
                Assert.True(assocs.Remove(assoc));
                Engine.GetRepository<RulesSet>(strProject).Add(new RulesSet { Rules = { System.Guid.NewGuid() } });
            }

            // FindReferenceId gives -1 for an unknown reference.
            Assert.Equal(-1, refs.FindReferenceId("b.p", "added"));
            Assert.Equal(1, refs.FindById(kept.Id).LastKnownVersion);
            Assert.Equal(assoc.Id, assocs.FindByLocalId("local").Single().Id);
            Assert.Empty(Engine.GetRepository<RulesSet>(strProject));
            Engine.DataEngine.CloseProject(strProject);
        }

        [Fact]
        public void ACommittedUnitOfWorkKeepsItsChangesAndItsChangeSetAppliesUndoesAndInverts()
        {
            string strProject = "uow-commit-project";
            IReferencesRepository refs = Engine.GetReferencesRepository(strProject);
            var helper = new RecordingCommitHelper();
            using (var uow = new UnitOfWork(strProject, helper))
            {
                Reference added = refs.Add(new Reference { ProjectId = "b.p", LineageId = "added" });
                // Update receives a copy made with the Reference copy constructor, not the added
                // instance.
                Assert.True(refs.Update(new Reference(added) { LastKnownVersion = 7 }));
                uow.Commit();
            }
            int nAddedId = refs.FindReferenceId("b.p", "added");
            Assert.NotEqual(-1, nAddedId);
            ChangeSet cs = helper.Committed;
            // Added entities are keyed by project id and lineage joined with a dot, here
            // b.p.added.
            Assert.True(cs.GetRepoData<Reference>().EntsAdded.ContainsKey("b.p.added"));

            // The inverse removes the added reference; applying the set again restores it under
            // the same id with version 7, and undoing it empties the repository.
            Assert.True(cs.GetInverse().ApplyChanges());
            Assert.Equal(-1, refs.FindReferenceId("b.p", "added"));
            Assert.True(cs.ApplyChanges());
            Assert.Equal(7, refs.FindById(nAddedId).LastKnownVersion);
            Assert.True(cs.UndoChanges());
            Assert.Empty(refs);
            Engine.DataEngine.CloseProject(strProject);
        }
    }
}
