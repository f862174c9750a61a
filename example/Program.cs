/*
 * Walks a host through the Lightbox core against Forge production. It sets the shared Engine
 * client with the token from FORGE_ACCESS_TOKEN, registers one reference, then reports on it. The
 * reference is added and committed in a UnitOfWork first, because the tracker, the repositories
 * and the acknowledgement find it afterwards only by the project name and its id. Its changes are
 * printed, the first one is acknowledged and the remaining count is read back. Last, the item's
 * versions give the urn of the last known version, whose categories the index proxy lists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using LightboxCore;
using LightboxCore.Model;
using LightboxCoreImpl;
using LightboxCoreImpl.UnitOfWork;

namespace Lightbox.Example
{
    /// <summary>
    /// A host's part: references a model, takes in its changes, acknowledges one, and lists the categories of its latest version.
    /// Arguments: project id, lineage id, version number the host knows. The token comes from FORGE_ACCESS_TOKEN.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            string strProjectId = args[0];
            string strLineageId = args[1];
            const string strLightboxProject = "example";
            Engine.Client = new LightboxClient
            {
                ForgeAPIConfiguration = new ForgeAPIConfiguration
                {
                    AccessToken = Environment.GetEnvironmentVariable("FORGE_ACCESS_TOKEN"),
                    Environment = ServiceEnvironment.Production,
                    Timeout = 10
                }
            };

            int nReferenceId;
            using (UnitOfWork uow = new UnitOfWork(strLightboxProject))
            {
                // Fewer than three arguments throw IndexOutOfRangeException. A third argument that
                // is not an integer makes int.Parse throw FormatException before Add runs, so
                // nothing is stored.
                nReferenceId = Engine.GetReferencesRepository(strLightboxProject).Add(new Reference { ProjectId = strProjectId, LineageId = strLineageId, LastKnownVersion = int.Parse(args[2]) }).Id;
                uow.Commit();
            }

            NucleusChangesTrackingService tracker = new NucleusChangesTrackingService();
            ChangesStatus status = await tracker.GetChangesStatusAsync(strLightboxProject, nReferenceId);
            // Read back after the tracker has run, so the version printed and matched below is the
            // one the repository holds now, which need not be args[2].
            Reference rf = Engine.GetReferencesRepository(strLightboxProject).FindById(nReferenceId);
            Console.WriteLine($"Changes up to version {rf.LastKnownVersion}:");
            foreach (ChangeInfo change in status.Changes)
            {
                Console.WriteLine($"  {change.ExternalId}: {change.ChangeType}");
                foreach (ChangeInfo.PropertyChange pc in change.PropertyChanges)
                {
                    Console.WriteLine($"    {pc.Category} / {pc.Name}: {pc.OldValue} -> {pc.NewValue}");
                }
            }
            if (status.Changes.Any())
            {
                tracker.AcknowledgeObjectChanges(strLightboxProject, nReferenceId, status.Changes[0].ExternalId);
                Console.WriteLine($"Acknowledged {status.Changes[0].ExternalId}; {Engine.GetChangesRepository(strLightboxProject).Find(nReferenceId)?.Count() ?? 0} changes left");
            }

            var versions = await new DMApiProxy(ServiceEnvironment.Production).GetItemVersionsAsync(strProjectId, strLineageId);
            // First throws InvalidOperationException when no version carries that number. A
            // version whose number is null never matches.
            string strLatestUrn = versions.Data.First(x => x.Attributes.VersionNumber == rf.LastKnownVersion).Id;
            IndexClientV2Proxy indexProxy = new IndexClientV2Proxy(() => Engine.Client.ForgeAPIConfiguration.AccessToken, () => ServiceEnvironment.Production);
            var (categories, strCategoryField) = await indexProxy.GetModelVersionCategoriesAsync(strProjectId, strLatestUrn);
            Console.WriteLine($"Categories of version {rf.LastKnownVersion} (field {strCategoryField}): {string.Join(", ", categories)}");
        }
    }
}
