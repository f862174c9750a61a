/*
 * Runs the Forge gateway, the data-management and index proxies and NucleusChangesTrackingService
 * end to end against the local HTTP server that StandInFixture starts, so the expected names, ids
 * and values below are checked against what that server returns for forge-data.json. The tracker
 * tests read and write the in-memory repositories that Engine gives out per project name. Each of
 * them uses its own project name and calls CloseProject at the end. The token test changes the
 * shared Engine.Client configuration; the assembly runs its tests one at a time
 * (CollectionBehavior in MemoryRepositoriesTests), and the finally block restores the token.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LightboxCore;
using LightboxCore.DM;
using LightboxCore.Model;
using LightboxCore.Repository;
using LightboxCore.Services;
using LightboxCoreImpl;
using Xunit;
using static Lightbox.Tests.StandInFixture;

namespace Lightbox.Tests
{
    public class ForgeTests : IClassFixture<StandInFixture>
    {
        /// <summary>
        /// Change filter that lets through only ChangeTypeCreated entries; it is passed to
        /// GetChangesBetweenVersionsAsync to check that the filter applies on top of the optional
        /// view.
        /// </summary>
        private class CreatedOnly : IChangesFilter
        {
            public bool Passes(ChangeInfo change)
            {
                return ChangeTypeEnum.ChangeTypeCreated == change.ChangeType;
            }
        }

        /// <summary>
        /// Flattens a change into one comparable string: each property change as "Name old&gt;new"
        /// joined by commas, then the Max.X of the old and new boxes, then the views in ordinal
        /// order so that set order cannot vary. A change with no properties, no boxes and the views
        /// {3D} and Level 1 3D gives " | box &gt; | Level 1 3D, {3D}", because null boxes print as
        /// empty and 'L' sorts before '{' in ordinal order.
        /// </summary>
        private static string Change(ChangeInfo change)
        {
            return string.Join(", ", change.PropertyChanges.Select(x => $"{x.Name} {x.OldValue}>{x.NewValue}"))
                + $" | box {change.GeomChange.Key?.Max.X}>{change.GeomChange.Value?.Max.X} | {string.Join(", ", change.Views.OrderBy(x => x, System.StringComparer.Ordinal))}";
        }

        [Fact]
        public async Task GatewayGivesManifestObjectTreePropertiesDerivativeAndRegion()
        {
            ForgeAPIGateway gateway = new ForgeAPIGateway();
            // The gateway takes the version urn in its base64url form, the same form that the
            // derivative urn below embeds.
            string strVersion = Base64Url(VersionUrn(3));
            Assert.Equal("success", (await gateway.GetVersionManifest(strVersion)).Status);

            // The hierarchy of the named view comes back as one tree per root; only the first
            // root, Model, has Windows below it, and the second holds a single wall instance.
            var trees = await gateway.GetModelViewObjectsHierarchy(strVersion, "Level 1 3D");
            Assert.Equal(new[] { "Model", "Walls", "Doors" }, trees.Select(x => x.Root.Data.Name));
            Assert.Equal(new[] { "Windows" }, trees[0].Root.Children.Select(x => x.Data.Name));
            Assert.Equal(new[] { "Basic Wall [101]" }, trees[1].Root.Children.Select(x => x.Data.Name));

            // Properties are indexed first by category and then by property name; the wall's
            // Length of 14 is the version 3 value that the tracker test sees as 10>14.
            var properties = await gateway.GetModelViewObjectsProperties(strVersion, "{3D}");
            Assert.Equal("14", properties.Single(x => "wall-101" == x.externalId).properties["Dimensions"]["Length"]);

            using (MemoryStream stream = await gateway.GetDerivativeStream(strVersion, $"urn:adsk.viewing:fs.file:{strVersion}/output/Resource/model.sdb"))
            {
                Assert.Equal("Tower.rvt version 3 property database", new StreamReader(stream).ReadToEnd());
            }

            // GetRegionOf is expected to take the region from the encoded urn: wipprod gives US,
            // wipprodemea gives EMEA and wipprodanz gives APAC.
            Assert.Equal(ForgeAPIGateway.Regions.US, ForgeAPIGateway.GetRegionOf(strVersion));
            Assert.Equal(ForgeAPIGateway.Regions.EMEA, ForgeAPIGateway.GetRegionOf(Base64Url("urn:adsk.wipprodemea:fs.file:vf.x?version=1")));
            Assert.Equal(ForgeAPIGateway.Regions.APAC, ForgeAPIGateway.GetRegionOf(Base64Url("urn:adsk.wipprodanz:fs.file:vf.x?version=1")));
        }

        [Fact]
        public async Task DataManagementProxyGivesVersionsAccountProjectsAndItem()
        {
            DMApiProxy dm = new DMApiProxy(ServiceEnvironment.Production);
            Versions versions = await dm.GetItemVersionsAsync(ProjectId, Lineage);
            // Versions are expected oldest first, and the derivative relationship id of each
            // version is the base64url form of that version's urn.
            Assert.Equal(new int?[] { 1, 2, 3 }, versions.Data.Select(x => x.Attributes.VersionNumber));
            Assert.Equal(Base64Url(VersionUrn(1)), versions.Data[0].Relationships.Derivatives.Data.Id);
            Assert.Equal(2, (await dm.GetVersionAsync(ProjectId, VersionUrn(2))).Data.Attributes.VersionNumber);
            Assert.Equal("Lightbox Sample Hub", (await dm.GetAccountAsync(Hub)).Data.Attributes.Name);
            Assert.Equal(ProjectId, (await dm.GetProjectsAsync(Hub)).Data.Single().Id);
            Assert.Equal("Sample Tower", (await dm.GetProjectAsync(Hub, ProjectId)).Data.Attributes.Name);
            // The third argument decides whether the item's path in the project is filled: true
            // gives the folder path, and false leaves PathInProject null.
            Item item = await dm.GetItemAsync(ProjectId, Lineage, true);
            Assert.Equal("Tower.rvt", item.Data.Attributes.DisplayName);
            Assert.Equal("/Project Files/Tower.rvt", item.Data.Attributes.PathInProject);
            Assert.Null((await dm.GetItemAsync(ProjectId, Lineage, false)).Data.Attributes.PathInProject);
        }

        [Fact]
        public async Task IndexProxyGivesCategoriesAndObjectsOfAVersionOrOfOneView()
        {
            IndexClientV2Proxy proxy = new IndexClientV2Proxy(() => Token, () => ServiceEnvironment.Production);
            // Categories come back in name order together with the key of the index field that
            // holds the category; the per-category lookup below needs that key as input.
            var (categories, strField) = await proxy.GetModelVersionCategoriesAsync(ProjectId, VersionUrn(3));
            Assert.Equal(new[] { "Revit Doors", "Revit Walls", "Revit Windows" }, categories);
            Assert.Equal("p20d8441e", strField);
            // Passing a view narrows the result to that view's objects, so Revit Windows drops out
            // for Level 1 3D.
            Assert.Equal(new[] { "Revit Doors", "Revit Walls" }, (await proxy.GetModelVersionCategoriesAsync(ProjectId, VersionUrn(3), "Level 1 3D")).Item1);

            // Objects are grouped into sets of external ids per category.
            Dictionary<string, HashSet<string>> objects = await proxy.GetModelVersionObjectsByCategoryAsync(ProjectId, VersionUrn(2));
            Assert.True(objects["Revit Walls"].SetEquals(new[] { "wall-101", "wall-102" }));
            Assert.True(objects["Revit Doors"].SetEquals(new[] { "door-201", "door-202" }));
            // Only one of the two version 2 walls is in Level 1 3D.
            Assert.Single((await proxy.GetModelVersionObjectsByCategoryAsync(ProjectId, VersionUrn(2), "Level 1 3D"))["Revit Walls"]);

            // The field key from the category query is handed back here to pick one category's
            // external ids inside one view.
            Assert.Equal(new[] { "door-202" }, await proxy.GetModelVersionExternalIdsForCategoryAsync(ProjectId, VersionUrn(2), strField, "Revit Doors", "Level 1 3D"));
        }

        [Fact]
        public async Task TrackerRecordsMergesFiltersAndAcknowledgesChanges()
        {
            string strLightboxProject = "tracker-project";
            IReferencesRepository refs = Engine.GetReferencesRepository(strLightboxProject);
            IChangesRepository changes = Engine.GetChangesRepository(strLightboxProject);
            // The reference starts at version 1, so the first status call diffs version 1 against
            // the requested version.
            int nReferenceId = refs.Add(new Reference { ProjectId = ProjectId, LineageId = Lineage, LastKnownVersion = 1 }).Id;
            NucleusChangesTrackingService tracker = new NucleusChangesTrackingService();

            // Asking for version 2 explicitly records the 1 to 2 diff as changes and moves
            // LastKnownVersion to 2.
            ChangesStatus status = await tracker.GetChangesStatusAsync(strLightboxProject, nReferenceId, null, 2);
            Assert.Equal(2, refs.FindById(nReferenceId).LastKnownVersion);
            Assert.Equal(new[] { "door-201", "door-202", "wall-101" }, status.Changes.Select(x => x.ExternalId).OrderBy(x => x));
            Assert.Equal("Length 10>12 | box 10>12 | Level 1 3D, {3D}", Change(changes.Find(nReferenceId, "wall-101")));
            // door-201 carries no property or box change, only the views it appears in.
            Assert.Equal(" | box > | Level 1 3D, {3D}", Change(changes.Find(nReferenceId, "door-201")));
            Assert.Equal(ChangeTypeEnum.ChangeTypeCreated, changes.Find(nReferenceId, "door-202").ChangeType);

            // Without a target version the tracker goes to the latest version, 3, and merges the 2
            // to 3 diff into the stored changes: wall-101 keeps its first old value and takes the
            // new one, giving 10>14.
            status = await tracker.GetChangesStatusAsync(strLightboxProject, nReferenceId);
            Assert.Equal(3, refs.FindById(nReferenceId).LastKnownVersion);
            Assert.Equal(new[] { "door-201", "door-202", "wall-101", "wall-102", "window-301" }, status.Changes.Select(x => x.ExternalId).OrderBy(x => x));
            Assert.Equal("Length 10>14 | box 10>14 | Level 1 3D, {3D}", Change(changes.Find(nReferenceId, "wall-101")));
            // door-202 gains a Mark change but stays ChangeTypeCreated, so a merged change keeps
            // the type of its first entry.
            Assert.Equal("Mark D2>D2b | box > | Level 1 3D, {3D}", Change(changes.Find(nReferenceId, "door-202")));
            Assert.Equal(ChangeTypeEnum.ChangeTypeCreated, changes.Find(nReferenceId, "door-202").ChangeType);

            // Versions are given newest first; the view and the CreatedOnly filter together leave
            // only door-202.
            Changes between = await tracker.GetChangesBetweenVersionsAsync(strLightboxProject, nReferenceId, new VersionInfo { VersionNumber = 3 }, new VersionInfo { VersionNumber = 1 }, "Level 1 3D", new CreatedOnly());
            Assert.Equal(new[] { "door-202" }, between.ElementChanges.Select(x => x.ExternalId));
            // Without the view, window-301 is also reported.
            between = await tracker.GetChangesBetweenVersionsAsync(strLightboxProject, nReferenceId, new VersionInfo { VersionNumber = 3 }, new VersionInfo { VersionNumber = 1 }, null, new CreatedOnly());
            Assert.Equal(new[] { "door-202", "window-301" }, between.ElementChanges.Select(x => x.ExternalId).OrderBy(x => x));

            // Acknowledging a change takes it out of the changes repository and returns true.
            Assert.True(tracker.AcknowledgeObjectChanges(strLightboxProject, nReferenceId, "door-202"));
            IAssociationsRepository assocs = Engine.GetAssociationsRepository(strLightboxProject);
            // An association pinned to version 1 of wall-101 shows that acknowledging also moves
            // matching associations to the reference's LastKnownVersion, here 3.
            assocs.Add(new Association { LocalId = "local-wall", ReferenceId = nReferenceId, ExternalId = "wall-101", Version = 1 });
            Assert.True(tracker.AcknowledgeObjectChanges(strLightboxProject, nReferenceId, "wall-101"));
            Assert.Equal(3, assocs.FindByLocalId("local-wall").Single().Version);
            // Only the two acknowledged entries are gone; the others stay pending.
            Assert.Equal(new[] { "door-201", "wall-102", "window-301" }, changes.Find(nReferenceId).Select(x => x.ExternalId).OrderBy(x => x));
            // Closing drops this project's in-memory data before other tests run.
            Engine.DataEngine.CloseProject(strLightboxProject);
        }

        [Fact]
        public async Task TrackerErrorsOnBadReferenceMissingUrnUnknownUnsupportedOrInProgressVersions()
        {
            string strLightboxProject = "tracker-errors-project";
            IReferencesRepository refs = Engine.GetReferencesRepository(strLightboxProject);
            int nReferenceId = refs.Add(new Reference { ProjectId = ProjectId, LineageId = Lineage, LastKnownVersion = 1 }).Id;
            NucleusChangesTrackingService tracker = new NucleusChangesTrackingService();

            // A reference id that is not in the repository is refused with ArgumentException, and
            // so is a target version that the lineage does not have.
            await Assert.ThrowsAsync<System.ArgumentException>(() => tracker.GetChangesStatusAsync(strLightboxProject, nReferenceId + 100));
            await Assert.ThrowsAsync<System.ArgumentException>(() => tracker.GetChangesStatusAsync(strLightboxProject, nReferenceId, null, 9));
            // Given an explicit urn of a version that does not exist, the error surfaces as
            // InternalServerException rather than ArgumentException.
            await Assert.ThrowsAsync<InternalServerException>(() => tracker.GetChangesBetweenVersionsAsync(strLightboxProject, nReferenceId,
                new VersionInfo { VersionUrn = VersionUrn(9), VersionNumber = 9 }, new VersionInfo { VersionUrn = VersionUrn(1), VersionNumber = 1 }));

            // The job for this lineage is expected to fail, and the exception carries
            // UnsupportedFormat as its reason.
            int nUnsupportedId = refs.Add(new Reference { ProjectId = ProjectId, LineageId = "urn:adsk.wipprod:dm.lineage:unsupported", LastKnownVersion = 1 }).Id;
            JobFailedException failed = await Assert.ThrowsAsync<JobFailedException>(() => tracker.GetChangesStatusAsync(strLightboxProject, nUnsupportedId));
            Assert.Equal(JobFailedException.FailureReason.UnsupportedFormat, failed.Reason);

            // A job that is still running surfaces as JobInProgressException.
            int nInProgressId = refs.Add(new Reference { ProjectId = ProjectId, LineageId = "urn:adsk.wipprod:dm.lineage:inprogress", LastKnownVersion = 1 }).Id;
            await Assert.ThrowsAsync<JobInProgressException>(() => tracker.GetChangesBetweenVersionsAsync(strLightboxProject, nInProgressId,
                new VersionInfo { VersionNumber = 2 }, new VersionInfo { VersionNumber = 1 }));
            Engine.DataEngine.CloseProject(strLightboxProject);
        }

        [Fact]
        public async Task ARequestWithoutTokenIsRefusedAsApiRequestException()
        {
            // The access token lives on the shared Engine.Client configuration, so clearing it
            // affects every later request until the finally block puts it back.
            Engine.Client.ForgeAPIConfiguration.AccessToken = null;
            try
            {
                // Without a token the server answers 401, and the proxy is expected to raise this
                // as ApiRequestException with that status code.
                ApiRequestException e = await Assert.ThrowsAsync<ApiRequestException>(() => new DMApiProxy(ServiceEnvironment.Production).GetAccountAsync(Hub));
                Assert.Equal(401, e.StatusCode);
            }
            finally
            {
                Engine.Client.ForgeAPIConfiguration.AccessToken = Token;
            }
        }
    }
}
