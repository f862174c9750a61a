/*
 * Checks the in-memory repositories that Engine gives out per project name: adding, finding,
 * updating and removing entities, refusing duplicates, merging a second change of the same element
 * into the first, and removing changes by reference. Each test uses its own project name and ends
 * with CloseProject, which drops that project's data. The assembly attribute below turns off
 * parallel test runs for the whole test assembly, because Engine.Client and the repositories are
 * static state shared by all test classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LightboxCore;
using LightboxCore.Model;
using LightboxCore.Repository;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lightbox.Tests
{
    public class MemoryRepositoriesTests
    {
        [Fact]
        public void ProjectDataIsAddedFoundUpdatedRemovedAndDroppedOnClose()
        {
            string strProject = "memory-project";
            IReferencesRepository refs = Engine.GetReferencesRepository(strProject);
            // Add returns the stored entity with its Id assigned, and FindReferenceId finds it
            // again by project id and lineage.
            Reference rf = refs.Add(new Reference { ProjectId = "b.p", LineageId = "lineage", LastKnownVersion = 1 });
            Assert.Equal(rf.Id, refs.FindReferenceId("b.p", "lineage"));
            // The entity is changed in place and then passed to Update, which returns true;
            // FindById then shows the new version.
            rf.LastKnownVersion = 2;
            Assert.True(refs.Update(rf));
            Assert.Equal(2, refs.FindById(rf.Id).LastKnownVersion);

            IAssociationsRepository assocs = Engine.GetAssociationsRepository(strProject);
            // RulesSetId 7 only has to match the FindByRulesSetId lookup below.
            Association assoc = assocs.Add(new Association { LocalId = "local", ReferenceId = rf.Id, ExternalId = "ext", RulesSetId = 7 });
            assoc.Version = 2;
            Assert.True(assocs.Update(assoc));
            Assert.Equal(2, assocs.FindByExternalId(rf.Id, "ext").Single().Version);
            Assert.Equal(assoc.Id, assocs.FindByRulesSetId(7).Single().Id);

            // GetRepository<T> returns the generic interface, so a cast is needed to reach lookups
            // specific to rules sets, such as FindRulesSetId.
            var rules = (IRulesSetsRepository)Engine.GetRepository<RulesSet>(strProject);
            Guid rule = Guid.NewGuid();
            RulesSet rulesSet = rules.Add(new RulesSet { Rules = { rule } });
            // A rules set is found by the ids of the rules it holds.
            Assert.Equal(rulesSet.Id, rules.FindRulesSetId(new[] { rule }));

            var groups = (IElementsGroupsRepository)Engine.GetRepository<ElementsGroup>(strProject);
            ElementsGroup group = groups.Add(new ElementsGroup { ReferenceId = rf.Id, ElementIds = { "e1", "e2" } });
            // A group is found by any one of its element ids together with its reference.
            Assert.Equal(group.Id, groups.FindByElemIdAndRefId("e2", rf.Id).Single().Id);

            IChangesRepository changes = Engine.GetChangesRepository(strProject);
            // The second constructor argument is the LmvId, as the merge test reads it back; the
            // change is looked up by reference id and external id.
            changes.Add(new ChangeInfo(rf.Id, 1, "ext", 1, null, ChangeTypeEnum.ChangeTypeModified));
            Assert.Equal(ChangeTypeEnum.ChangeTypeModified, changes.Find(rf.Id, "ext").ChangeType);

            // Removing an association whose LocalId differs from the stored one finds nothing and
            // returns false.
            Assert.False(assocs.Remove(new Association { LocalId = "other", ReferenceId = rf.Id, ExternalId = "ext" }));
            Assert.True(assocs.Remove(assoc));
            // FindByLocalId returns null, not an empty sequence, once nothing matches.
            Assert.Null(assocs.FindByLocalId("local"));
            Assert.True(rules.Remove(rulesSet));
            Assert.True(groups.Remove(group));
            // Only ReferenceId and ExternalId are set here, and that is enough for Remove to find
            // the change.
            Assert.True(changes.Remove(new ChangeInfo { ReferenceId = rf.Id, ExternalId = "ext" }));
            Assert.True(refs.Remove(rf));
            Assert.Null(refs.FindById(rf.Id));

            // An entity is left in the repository on purpose so that the close has something to
            // drop; the repository fetched afterwards under the same name is empty.
            refs.Add(new Reference { ProjectId = "b.p", LineageId = "lineage" });
            Engine.DataEngine.CloseProject(strProject);
            Assert.Empty(Engine.GetReferencesRepository(strProject));
        }

        [Fact]
        public void DuplicatesAreRefused()
        {
            string strProject = "duplicates-project";
            IReferencesRepository refs = Engine.GetReferencesRepository(strProject);
            Assert.NotNull(refs.Add(new Reference { ProjectId = "b.p", LineageId = "lineage" }));
            // Add signals a duplicate by returning null; two references are duplicates when their
            // project id and lineage match.
            Assert.Null(refs.Add(new Reference { ProjectId = "b.p", LineageId = "lineage" }));

            IAssociationsRepository assocs = Engine.GetAssociationsRepository(strProject);
            Assert.NotNull(assocs.Add(new Association { LocalId = "local", ReferenceId = 1, ExternalId = "a" }));
            // For associations, LocalId and ReferenceId decide together: a second ExternalId for
            // the same pair is refused, while the same LocalId under another reference is
            // accepted.
            Assert.Null(assocs.Add(new Association { LocalId = "local", ReferenceId = 1, ExternalId = "b" }));
            Assert.NotNull(assocs.Add(new Association { LocalId = "local", ReferenceId = 2, ExternalId = "a" }));

            IRepository<RulesSet> rules = Engine.GetRepository<RulesSet>(strProject);
            Guid rule = Guid.NewGuid();
            Assert.NotNull(rules.Add(new RulesSet { Rules = { rule } }));
            // Rules sets that hold the same rule ids count as duplicates.
            Assert.Null(rules.Add(new RulesSet { Rules = { rule } }));

            IRepository<ElementsGroup> groups = Engine.GetRepository<ElementsGroup>(strProject);
            Assert.NotNull(groups.Add(new ElementsGroup { ReferenceId = 1, ElementIds = { "e1", "e2" } }));
            // Element order does not matter: e2, e1 under the same reference duplicates e1, e2.
            Assert.Null(groups.Add(new ElementsGroup { ReferenceId = 1, ElementIds = { "e2", "e1" } }));
            Engine.DataEngine.CloseProject(strProject);
        }

        [Fact]
        public void ASecondChangeOfAnElementIsMergedIntoTheFirst()
        {
            string strProject = "merge-project";
            IChangesRepository changes = Engine.GetChangesRepository(strProject);
            var box1 = new BoundingBox(new BoundingBox.Point(0, 0, 0), new BoundingBox.Point(1, 1, 1));
            var box2 = new BoundingBox(new BoundingBox.Point(0, 0, 0), new BoundingBox.Point(2, 2, 2));
            var box3 = new BoundingBox(new BoundingBox.Point(0, 0, 0), new BoundingBox.Point(3, 3, 3));

            // First change: the box grows from Max.X 1 to 2, Length goes from 1 to 2, and the
            // element is seen in {3D}.
            var first = new ChangeInfo(1, 10, "wall", 10, 10, ChangeTypeEnum.ChangeTypeModified) { GeomChange = new KeyValuePair<BoundingBox, BoundingBox>(box1, box2) };
            first.AddPropertyChange("Dimensions", "Length", "1", "2");
            first.SetViews(new HashSet<string> { "{3D}" });
            changes.Add(first);

            // Second change of the same element under the same reference: the box goes from 2 to
            // 3, Length from 2 to 3, Mark changes for the first time, the view is Level 1 and the
            // LmvId is 11.
            var second = new ChangeInfo(1, 11, "wall", 11, 10, ChangeTypeEnum.ChangeTypeModified) { GeomChange = new KeyValuePair<BoundingBox, BoundingBox>(box2, box3) };
            second.AddPropertyChange("Dimensions", "Length", "2", "3");
            second.AddPropertyChange("Identity", "Mark", "A", "B");
            second.SetViews(new HashSet<string> { "Level 1" });
            changes.Add(second);

            // Adding the second change did not add a row. The merged entry keeps each property's
            // first old value and takes the latest new value (Length 1>3), appends Mark A>B, joins
            // the views and spans the box from the first old Max.X (1) to the last new one (3).
            ChangeInfo merged = changes.Find(1, "wall");
            Assert.Single(changes);
            Assert.Equal(new[] { "1>3", "A>B" }, merged.PropertyChanges.Select(x => x.OldValue + ">" + x.NewValue));
            Assert.True(merged.Views.SetEquals(new[] { "Level 1", "{3D}" }));
            Assert.Equal(1, merged.GeomChange.Key.Max.X);
            Assert.Equal(3, merged.GeomChange.Value.Max.X);
            // The LmvId comes from the later change.
            Assert.Equal(11, merged.LmvId);
            Engine.DataEngine.CloseProject(strProject);
        }

        [Fact]
        public void RemoveByReferenceRemovesOnlyThatReferencesChanges()
        {
            string strProject = "remove-by-reference-project";
            IChangesRepository changes = Engine.GetChangesRepository(strProject);
            // Two changes under reference 1 and one under reference 2, with external id a in both
            // references.
            changes.AddRange(new[]
            {
                new ChangeInfo(1, 1, "a", 1, null, ChangeTypeEnum.ChangeTypeCreated),
                new ChangeInfo(1, 2, "b", 2, null, ChangeTypeEnum.ChangeTypeCreated),
                new ChangeInfo(2, 1, "a", 1, null, ChangeTypeEnum.ChangeTypeCreated)
            });
            // RemoveByReference returns true when it removed something; Find for that reference
            // then gives null rather than an empty list, and reference 2 keeps its change.
            Assert.True(changes.RemoveByReference(1));
            Assert.Null(changes.Find(1));
            Assert.Single(changes.Find(2));
            // A second call finds nothing left and returns false.
            Assert.False(changes.RemoveByReference(1));
            Engine.DataEngine.CloseProject(strProject);
        }
    }
}
