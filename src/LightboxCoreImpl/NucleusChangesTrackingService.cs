/*
 * Computes element-level changes between two versions of a referenced item by asking an indexing
 * service to index both version URNs, diffing them with a JSON query, and turning the streamed
 * diff records into ChangeInfo objects with view, property and bounding-box details.
 * GetChangesStatusAsync and GetChangesBetweenVersionsAsync resolve the reference, rebuild the HTTP
 * proxies if the configured environment changed, and resolve version URNs through the items API.
 * Both then call GetChangesAsync, which polls the index and diff jobs until they finish, fail or
 * run out of queries. The index proxy, items proxy, environment, timeout and the mutable JsonQuery
 * are instance state shared by every call.
 */
using Autodesk.Nucleus.Index.Client.V2;
using Autodesk.Nucleus.Index.Entities.V2;
using LightboxCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LightboxCoreImpl
{
   /// <summary>
   /// Implements IChangesTracker; an instance holds the service proxies it builds in
   /// InitializeTracker or receives from the internal constructor, and every public query goes
   /// through them.
   /// </summary>
   public class NucleusChangesTrackingService : LightboxCore.Services.IChangesTracker
   {
		/// <summary>
		/// Items API proxy used to list all versions of a lineage; replaced whenever
		/// InitializeTracker runs with a usable configuration.
		/// </summary>
		private IDMApiProxy _itemsApiClient = null;

		/// <summary>
		/// Environment the current proxies were built for; public methods compare it with the
		/// engine configuration and rebuild the proxies when it differs.
		/// </summary>
		private ServiceEnvironment SvcEnvironment { get; set; } = ServiceEnvironment.Production;

		/// <summary>
		/// Version numbers and URNs of the two versions to diff; GetVersionsAsync(rf, targetVer)
		/// uses -1 in nLatestVersion to mean no latest version was found, and a null URN means that
		/// version number was absent from the list.
		/// </summary>
		public struct ItemVersions
      {
			public int nPrevVersion;
			public int nLatestVersion;
			public string strPrevVersionUrn;
			public string strLatestVersionUrn;
		}

      /// <summary>
      /// Keeps diff rows where the coalesce of s.geomHash and s.prev.geomHash is not null and where
      /// s.prev.views or s.views has a count above zero, so only objects with geometry that sit in
      /// at least one view are compared.
      /// </summary>
      const string DefaultJsonQuery = 
         @"
         {
            ""$and"":
            [
               {
                  ""$notnull"":
                  {
                     ""$coalesce"": [""s.geomHash"", ""s.prev.geomHash""]
                  }
               },
               {
                  ""$or"":
                  [
                     {
                        ""$gt"": [{""$count"": ""s.prev.views""}, 0]
                     },
                     {
                        ""$gt"": [{""$count"": ""s.views""}, 0]
                     }
                  ]
               }
            ]
         }";

      /// <summary>
      /// Wraps the indexing service client; GetChangesAsync uses it both for job polling and for
      /// the raw manifest, fields and properties streams.
      /// </summary>
      internal IIndexClientV2Proxy IndexSvcClientProxy { get; set; }

      /// <summary>
      /// Query that GetChangesAsync turns into the diff filter; it is temporarily replaced by
      /// SetViewFilterQueryString and restored right after the expression is built.
      /// </summary>
      public string JsonQuery { get; set; } = DefaultJsonQuery;

      /// <summary>
      /// Rewrites JsonQuery to match only objects whose previous views contain prevViewId or whose
      /// current views contain viewId; each id is wrapped in single quotes inside the JSON string.
      /// </summary>
      private void SetViewFilterQueryString(string prevViewId, string viewId)
      {
         JsonQuery = 
            @"
         {
            ""$and"":
            [
               {
                  ""$notnull"":
                  {
                     ""$coalesce"": [""s.geomHash"", ""s.prev.geomHash""]
                  }
               },
               {
                  ""$or"":
                  [
                     {
                        ""$contains"": [""s.prev.views"",  ""'" + prevViewId + @"'""]
                     },
                     {
                        ""$contains"": [""s.views"",  ""'" + viewId + @"'""]
                     }
                  ]
               }
            ]
         }";
      }

      private double _timeout = Utils.DefaultJobQueryTimeout;

      /// <summary>
      /// Copies references to the same proxy objects, environment and timeout; JsonQuery is not
      /// copied, so the new instance starts from DefaultJsonQuery.
      /// </summary>
      public NucleusChangesTrackingService(NucleusChangesTrackingService copy) 
      {
         IndexSvcClientProxy = copy.IndexSvcClientProxy;
         _itemsApiClient = copy._itemsApiClient;
         SvcEnvironment = copy.SvcEnvironment;
         _timeout = copy._timeout;
      }

      /// <summary>
      /// Builds proxies from the engine's client configuration and takes its timeout when
      /// available; otherwise the timeout stays at Utils.DefaultJobQueryTimeout.
      /// </summary>
      public NucleusChangesTrackingService()
      {
         InitializeTracker();

         if (LightboxCore.Engine.Client != null && LightboxCore.Engine.Client.ForgeAPIConfiguration != null)
         {                    
            _timeout = LightboxCore.Engine.Client.ForgeAPIConfiguration.Timeout;
         }
      }

		/// <summary>
		/// Uses the given proxies without calling InitializeTracker, so SvcEnvironment stays
		/// Production; a later public call under a different configured environment rebuilds and
		/// replaces these proxies.
		/// </summary>
		internal NucleusChangesTrackingService(IIndexClientV2Proxy indexingServiceProxy, IDMApiProxy itemsApiClient, double jobTimeoutSecs)
		{
			IndexSvcClientProxy = indexingServiceProxy;
			_timeout = jobTimeoutSecs;
			_itemsApiClient = itemsApiClient;
		}

      /// <summary>
      /// Diffs the reference's LastKnownVersion against the latest version (or targetVer when
      /// positive), merges the result into the project's change repository, then returns the status
      /// computed from that repository with the optional filter.
      /// </summary>
      public async Task<LightboxCore.Model.ChangesStatus> GetChangesStatusAsync(string strLBProjectId, int nReferenceId, LightboxCore.Model.IChangesFilter filterChanges = null, int targetVer = 0)
		{
			var changesRepo = LightboxCore.Engine.GetChangesRepository(strLBProjectId);

			if (changesRepo == null)
			{
				throw new System.InvalidOperationException("Unable to access changes repository");
			}

			var refs = LightboxCore.Engine.GetReferencesRepository(strLBProjectId);
			if (refs == null)
			{
				throw new ArgumentException("The reference id is invalid!", nameof(nReferenceId));
			}

			var rf = refs.FindById(nReferenceId);
			if (null == rf)
			{
				throw new ArgumentException("The reference id is invalid!", nameof(nReferenceId));
			}

			// Rebuilds the proxies when the configured environment no longer matches the one they
			// were built for.
			if (SvcEnvironment != LightboxCore.Engine.Client.ForgeAPIConfiguration.Environment)
			{
				InitializeTracker();
			}

			// For example LastKnownVersion 3 and latest version 5 yields nLatestVersion 5 with
			// both URNs; if no newer version exists the two numbers are equal and GetChangesAsync
			// returns null.
			var itemVersions = await GetVersionsAsync (rf, targetVer);

			// The previous version passed here is the stored LastKnownVersion, while the URNs come
			// from the resolved ItemVersions.
			var changes = await GetChangesAsync(strLBProjectId, rf.Id, itemVersions.nLatestVersion, rf.LastKnownVersion, itemVersions.strLatestVersionUrn, itemVersions.strPrevVersionUrn);

			// Null means the versions were equal, so neither the repository nor LastKnownVersion
			// is touched.
			if (changes != null)
			{
				ChangesHelper.MergeChanges(changesRepo, changes.ElementChanges);

				// Advancing LastKnownVersion after merging makes the next call diff from this
				// version onward.
				rf.LastKnownVersion = itemVersions.nLatestVersion;
				refs.Update(rf);
			}

			return ChangesHelper.GetChangesStatus(strLBProjectId, nReferenceId, filterChanges);
		}

		/// <summary>
		/// Diffs two explicit versions without touching any repository; missing URNs are resolved
		/// from version numbers, and the optional filter is applied to the returned element
		/// changes.
		/// </summary>
		public async Task<LightboxCore.Model.Changes> GetChangesBetweenVersionsAsync(string lightboxProjectId, int nReferenceId, LightboxCore.Services.VersionInfo referenceVersion, LightboxCore.Services.VersionInfo previousVersion, string modelViewName = null, LightboxCore.Model.IChangesFilter filterChanges = null)
      {
			var refs = LightboxCore.Engine.GetReferencesRepository(lightboxProjectId);
			if (refs == null)
			{
				throw new ArgumentException("The reference id is invalid!", nameof(nReferenceId));
			}

			var rf = refs.FindById(nReferenceId);
			if (null == rf)
			{
				throw new ArgumentException("The reference id is invalid!", nameof(nReferenceId));
			}

			if (SvcEnvironment != LightboxCore.Engine.Client.ForgeAPIConfiguration.Environment)
			{
				InitializeTracker();
			}

			var refVerUrn = referenceVersion.VersionUrn;
         var prevVerUrn = previousVersion.VersionUrn;

         // If either URN is missing, both are re-resolved from the version list, but only when 0 <
         // previous < reference; otherwise the given URNs pass through and GetChangesAsync rejects
         // an empty one.
         if (string.IsNullOrEmpty(refVerUrn) || string.IsNullOrEmpty(prevVerUrn))
         {
            if (previousVersion.VersionNumber > 0 && previousVersion.VersionNumber < referenceVersion.VersionNumber)
            {
               var versions = await GetVersionsAsync(rf);

               var version = versions.Data.Where(x => x.Attributes.VersionNumber == referenceVersion.VersionNumber).FirstOrDefault();

               // Tracks which version is being checked so the exception names the one that failed.
               int nCheckedVersion = referenceVersion.VersionNumber;

               // A version counts as valid only if its derivative manifest reports success; an
               // in-progress manifest throws JobInProgressException instead of returning.
               bool bIsValidVersion = await IsVersionValid(version?.Relationships?.Derivatives?.Data?.Id, rf.ProjectRegion);

               if (bIsValidVersion)
               {
                  refVerUrn = version.Id;

                  nCheckedVersion = previousVersion.VersionNumber;

                  // The previous version is validated only after the reference version passed, so
                  // at most one failure is reported.
                  version = versions.Data.Where(x => x.Attributes.VersionNumber == previousVersion.VersionNumber).FirstOrDefault();

                  bIsValidVersion = await IsVersionValid(version?.Relationships?.Derivatives?.Data?.Id, rf.ProjectRegion);

                  if (bIsValidVersion)
                  {
                     prevVerUrn = version.Id;
                  }
               }

               // Reached with false either when the reference version failed or when it passed and
               // the previous one failed.
               if (!bIsValidVersion)
               {
                  throw new JobFailedException(string.Format("Version {0} is invalid", nCheckedVersion)) { Reason = JobFailedException.FailureReason.InvalidVersion };
               }
            }
         }

			var changes = await GetChangesAsync(lightboxProjectId, rf.Id, referenceVersion.VersionNumber, previousVersion.VersionNumber, refVerUrn, prevVerUrn, modelViewName);

         // Filtering happens after the diff, so the service still computes every change and only
         // the returned list is reduced.
         if(filterChanges != null && changes != null && changes.ElementChanges != null)
         {
            var changesPostFilter = new List<LightboxCore.Model.ChangeInfo>();

            foreach(var change in changes.ElementChanges)
            {
               if(filterChanges.Passes(change))
               {
                  changesPostFilter.Add(change);
               }
            }

            changes.ElementChanges = changesPostFilter;
         }

         return changes;
		}
      
		/// <summary>
		/// Lists all versions of the lineage and picks the latest as targetVer when positive,
		/// otherwise the highest VersionNumber; the previous URN is looked up only when a latest
		/// number was found and LastKnownVersion does not exceed it.
		/// </summary>
		public virtual async Task<ItemVersions> GetVersionsAsync(LightboxCore.Model.Reference rf,  int targetVer)
		{
         ItemVersions itemVersions = new ItemVersions();
			itemVersions.nPrevVersion = rf.LastKnownVersion ; 
         itemVersions.nLatestVersion = -1;
         itemVersions.strPrevVersionUrn = null;
			itemVersions.strLatestVersionUrn = null;

         var versions = await _itemsApiClient.GetItemVersionsAsync(rf.ProjectId, rf.LineageId);
         if (versions != null)
         {
				LightboxCore.DM.VersionData latestVersion = null;

				if (targetVer > 0)
				{
					itemVersions.nLatestVersion = targetVer;
					// The URN stays null if targetVer is not in the list, while nLatestVersion
					// still reports targetVer.
					itemVersions.strLatestVersionUrn = versions.Data.Where(x => x.Attributes.VersionNumber == itemVersions.nLatestVersion).Select(x => x.Id).FirstOrDefault();
				}
				else
				{
					// Keeps the element with the larger VersionNumber pairwise; on a tie the
					// second element wins because the comparison is strict.
					latestVersion = versions.Data.Aggregate((x, y) => x.Attributes.VersionNumber > y.Attributes.VersionNumber ? x : y);

					if (latestVersion != null)
					{
						if (latestVersion.Attributes.VersionNumber.HasValue)
						{
							itemVersions.nLatestVersion = latestVersion.Attributes.VersionNumber.Value;
							itemVersions.strLatestVersionUrn = latestVersion.Id;
						}
					}
				}

				// With LastKnownVersion 7 and latest 5 the previous URN stays null, so
				// GetChangesAsync later throws for the empty previous URN.
				if (-1 < itemVersions.nLatestVersion && rf.LastKnownVersion <= itemVersions.nLatestVersion)
				{
					itemVersions.strPrevVersionUrn = versions.Data.Where(x => x.Attributes.VersionNumber == rf.LastKnownVersion).Select(x => x.Id).FirstOrDefault();
				}
			}

         return itemVersions;
      }

      /// <summary>
      /// Returns the raw version list of the reference's lineage for callers that need more than
      /// two URNs.
      /// </summary>
      public virtual async Task<LightboxCore.DM.Versions> GetVersionsAsync(LightboxCore.Model.Reference rf)
      {
         return await _itemsApiClient.GetItemVersionsAsync(rf.ProjectId, rf.LineageId);
      }

      /// <summary>
      /// Fills numbers and URNs only when 0 &lt; previousVer &lt; currentVer; for any other pair it
      /// returns the default struct with zeros and null URNs.
      /// </summary>
      public virtual async Task<ItemVersions> GetVersionsAsync(LightboxCore.Model.Reference rf, int currentVer, int previousVer)
        {
            ItemVersions itemVersions = new ItemVersions();
            if (previousVer > 0 && previousVer < currentVer)
            {
                itemVersions.nPrevVersion = previousVer;
                itemVersions.nLatestVersion = currentVer;
                itemVersions.strPrevVersionUrn = null;
                itemVersions.strLatestVersionUrn = null;
                
                var versions = await _itemsApiClient.GetItemVersionsAsync(rf.ProjectId, rf.LineageId);
                if (versions != null && versions.Data != null)
                {
                    itemVersions.strLatestVersionUrn = versions.Data.Where(x => x.Attributes.VersionNumber == itemVersions.nLatestVersion).Select(x => x.Id).FirstOrDefault();
                    itemVersions.strPrevVersionUrn = versions.Data.Where(x => x.Attributes.VersionNumber == itemVersions.nPrevVersion).Select(x => x.Id).FirstOrDefault();
                }
            }

            return itemVersions;
        }

		/// <summary>
		/// Returns null for equal version numbers; otherwise indexes both URNs, checks the index
		/// jobs, diffs them with JsonQuery and fills ElementChanges only when the diff reports
		/// added, modified or removed objects.
		/// </summary>
		public virtual async Task<LightboxCore.Model.Changes> GetChangesAsync(string lightboxProjectId, int nReferenceId, int nCurrVersion, int nPrevVersion, string currVerUrn, string prevVerUrn, string modelViewName = null)
		{
			if (nCurrVersion == nPrevVersion)
			{
				return null;
			}
			var refs = LightboxCore.Engine.GetReferencesRepository(lightboxProjectId);
			if (refs == null)
			{
				throw new ArgumentException("The reference id is invalid!", nameof(nReferenceId));
			}

			var rf = refs.FindById(nReferenceId);
			if (null == rf)
			{
				throw new ArgumentException("The reference id is invalid!", nameof(nReferenceId));
			}

			var changes = new LightboxCore.Model.Changes(nReferenceId, nCurrVersion, nPrevVersion);

			// The project id must convert to a non-empty GUID, since every indexing call is scoped
			// by it.
			Guid projectUid = Utils.GetGUIDFromProjectId(rf.ProjectId);
			if (projectUid == Guid.Empty)
			{
				throw new ArgumentException("Incorrect reference information. The project guid should not be empty !", nameof(nReferenceId));
			}

			if (string.IsNullOrEmpty(rf.LineageId))
			{
				throw new ArgumentException("Incorrect reference information. The lineage id should not be empty !", nameof(nReferenceId));
			}

			if (string.IsNullOrEmpty(currVerUrn))
			{
				throw new ArgumentException("The current version urn should not be empty !", nameof(currVerUrn));
			}

			if (string.IsNullOrEmpty(prevVerUrn))
			{
				throw new ArgumentException("The previous version urn should not be empty !", nameof(prevVerUrn));
			}

         // The current URN is listed first and the previous second; the view lookup below treats
         // the first manifest as current and the second as previous.
         var req = new IndexVersionsQueryRequest()
         {
            Versions = new List<Versions>() { 
               new Versions() { VersionUrn =  currVerUrn }, 
               new Versions() { VersionUrn =  prevVerUrn }
            }
         };


         var indexingJobs = new List<IndexJobStatus>();

			Exception indexException = null;
			try
			{
				indexingJobs = await PostIndexJobAndWait(projectUid, req, _timeout);
			}
			catch (IndexException e)
			{
				indexException = e;
			}

			// Exactly two job statuses are expected, one per requested version; anything else is
			// reported as a server error.
			if (indexException != null || indexingJobs == null || indexingJobs.Count != 2)
			{
				throw new InternalServerException("Internal server error when creating indexes !", indexException);
			}

			indexingJobs.ForEach(x =>
			{
				string jobErrMsg = "Indexing job not finished !";

				// Extracts the version=N part of the first URN so the message names the version,
				// for example "Indexing job not finished for version=4 !".
				var reg = Regex.Match(x.VersionUrns.FirstOrDefault(), @"version=(\d+)");

				if (reg.Success)
				{
					jobErrMsg = string.Format("Indexing job not finished for {0} !", reg.Value);
				}

				// Throws for jobs still in progress or failed; completed jobs pass without effect.
				CheckJobStatusAndThrowException(jobErrMsg, x.State, x.Errors, indexException);
			});

         // chech if seed files are supported
         int jobsCompletedCount = indexingJobs.Count(x => x.State == JobState.Completed);

         // If either job is in neither the completed, in-progress nor failed state, this block is
         // skipped and changes returns with no element changes.
         if (jobsCompletedCount == 2)
         {
            var indexManifests = new List<IndexManifestDef>();

            foreach (var indexJob in indexingJobs)
            {
               var indexManifest = await IndexSvcClientProxy.IndexingServiceClient.GetIndexManifestAsync(indexJob.ProjectId, indexJob.IndexId);
               indexManifests.Add(indexManifest);
            }

            bool bSupportedByNucleus = IsSupportedFile(indexManifests);

            if (!bSupportedByNucleus)
            {
               throw new JobFailedException("Unsupported file format (unstable ids between versions)") { Reason = JobFailedException.FailureReason.UnsupportedFormat };
            }

            // Saves the current query so a view-specific filter affects only this call.
            string strQuery = JsonQuery;
            if (!string.IsNullOrEmpty(modelViewName))
            {
               // View ids differ between versions, so the named view is looked up separately in
               // each version's 3D viewables.
               string viewId = Utils.Get3DViewablesInIndex(indexManifests[0]).Where(x => x.Value == modelViewName).FirstOrDefault().Key;
               string prevViewId = Utils.Get3DViewablesInIndex(indexManifests[1]).Where(x => x.Value == modelViewName).FirstOrDefault().Key;
               SetViewFilterQueryString(prevViewId, viewId);
            }

				var sqlBinaryExpr = Utils.GetSqlBinaryExpression(JsonQuery);
				// Restores the saved query after the expression was built from the possibly
				// view-filtered one.
				JsonQuery = strQuery;

            var diffReq = new DiffVersionsQueryRequest();
				diffReq.Diffs = new List<Diffs>()
				{
					new Diffs()
					{
						CurVersionUrn = currVerUrn,
						PrevVersionUrn = prevVerUrn,
						Query = sqlBinaryExpr
					}
				};

				//make diff job query
				var diffJobs = new List<DiffJobStatus>();

				try
				{
					diffJobs = await PostDiffJobAndWait(projectUid, diffReq, _timeout);
				}
				catch (IndexException e)
				{
					indexException = e;
				}

				// An exception from posting the diff job or an empty status list is reported as a
				// server error wrapping the original exception.
				if (indexException != null || diffJobs.Count == 0)
				{
					throw new InternalServerException("Internal server error when creating difference job !", indexException);
				}

				diffJobs.ForEach(x =>
				{
					CheckJobStatusAndThrowException("Diff job not finished !", x.State, x.Errors, indexException);
				});

				// check if diff job is success
				int diffJobsCompleted = diffJobs.Count(x => x.State == JobState.Completed);

				// Only one diff is requested, so one completed job means the diff finished.
				if (diffJobsCompleted == 1)
				{
					var diffJob = diffJobs.First();
					string diffId = diffJob.DiffId;
					string queryId = diffJob.QueryId;

					// Element details are fetched only when the stats show at least one added,
					// modified or removed object, which avoids three extra service calls for
					// identical versions.
					if (diffJob.Stats.Modified > 0 || diffJob.Stats.Added > 0 || diffJob.Stats.Removed > 0)
					{
                 List<LightboxCore.Model.ChangeInfo> elementChanges = await CollectChangesForModifiedObjectsManually(projectUid, nReferenceId, diffId, queryId);
                 changes.ElementChanges = elementChanges;
               }
				}
			}
			return changes;
		}

		#region private methods

		/// <summary>
		/// Uses the engine's gateway when set, else creates a new gateway on each call.
		/// </summary>
		private LightboxCore.Services.IForgeAPIGateway ForgeGateway()
		{
			return LightboxCore.Engine.ForgeGateway ?? new ForgeAPIGateway();
		}

		/// <summary>
		/// Returns true only for a manifest whose status equals "success" ignoring case; an empty
		/// id, a null manifest or any other status gives false, and "inprogress" throws
		/// JobInProgressException.
		/// </summary>
		private async Task<bool> IsVersionValid(string base64VersionId, string projectRegion = "")
		{
			bool ret = false;
			if (!string.IsNullOrEmpty(base64VersionId))
			{
				var manifest = await ForgeGateway().GetVersionManifest(base64VersionId, projectRegion);
				if (manifest != null)
				{

					if (string.Compare(manifest.Status, "success", true) == 0)
					{
						ret = true;
					}
					else if (string.Compare(manifest.Status, "inprogress", true) == 0)
					{
						throw new JobInProgressException(string.Format("Version {0} validity check still in progress", base64VersionId));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// True only if the list is non-empty and every manifest has at least one seed file whose
		/// first entry has IsInputFileSupported set to true; a null manifest also counts as
		/// unsupported.
		/// </summary>
		private bool IsSupportedFile(List<IndexManifestDef> indexManifests)
		{
			bool bIndexSourcesAreOk = indexManifests.Count > 0;
			foreach (var manifest in indexManifests)
			{
				if (!(manifest?.SeedFiles?.Count > 0) || manifest.SeedFiles[0].IsInputFileSupported != true)
				{
					bIndexSourcesAreOk = false;
				}
			}
			return bIndexSourcesAreOk;
		}

		/// <summary>
		/// Does nothing when the engine client or its API configuration is missing, leaving the
		/// current proxies in place.
		/// </summary>
		void InitializeTracker()
		{
			if (LightboxCore.Engine.Client != null && LightboxCore.Engine.Client.ForgeAPIConfiguration != null)
			{
				SvcEnvironment = LightboxCore.Engine.Client.ForgeAPIConfiguration.Environment;

				bool enableHandlerLogger = true;

				// The access token is supplied through a lambda reading the engine configuration,
				// not as a fixed string taken at this point.
				var httpClient = new HttpClient(
					new ForgeClientDelegatingHandler(() => LightboxCore.Engine.Client.ForgeAPIConfiguration.AccessToken, enableHandlerLogger)
				);

				var mainEndpoints = new ForgeApiEndpoints(SvcEnvironment);

				// The index proxy's HTTP client is rooted at the construction index base path for
				// the chosen environment.
				httpClient.BaseAddress = mainEndpoints.ConstructionIndexBasePath;

				IndexSvcClientProxy = new IndexClientV2Proxy(httpClient);

				_itemsApiClient = new DMApiProxy(SvcEnvironment);
		  }
		}

		/// <summary>
		/// Polls the diff batch status until no job is in progress, any job failed, or the query
		/// budget runs out, waiting timeoutSecs / MaxNumberOfJobStateQueries between polls; with a
		/// 60 s timeout and a budget of 30 each wait is 2 s.
		/// </summary>
		private async Task<List<DiffJobStatus>> PostDiffJobAndWait(Guid projUid, DiffVersionsQueryRequest req, double timeoutSecs)
		{
			bool failures = false;
			// A timeout of zero or less gives a budget of 0, so the do-while still polls once and
			// then stops after nCount drops to -1.
			int nCount = timeoutSecs > 0 ? Utils.MaxNumberOfJobStateQueries : 0;
			var diffJobs = new List<DiffJobStatus>();

			DiffJobStatusBatch jobStatusBatch = null;

			int numJobsInProgress = 0;

			do
			{
				jobStatusBatch = await IndexSvcClientProxy.IndexingServiceClient.PostDiffJobsBatchStatusAsync(false, req, projUid);

				numJobsInProgress = jobStatusBatch.Diffs.Where(x => x.State == JobState.InProgress).Count();

				failures = jobStatusBatch.Diffs.Where(x => x.State == JobState.Failed).Count() > 0;

				// No delay after a failure or when nothing is in progress, so the loop exits
				// immediately.
				if (!failures && numJobsInProgress > 0)
				{
					await Task.Delay(TimeSpan.FromSeconds(timeoutSecs / Utils.MaxNumberOfJobStateQueries));
				}

				nCount--;

			} while (!failures && numJobsInProgress > 0 && nCount > 0);

			// Returns the last polled statuses, which may still show jobs in progress when the
			// budget ran out.
			if (jobStatusBatch != null)
			{
				diffJobs = jobStatusBatch.Diffs;
			}

			return diffJobs;
		}

		private async Task<string> CollectChangesForModifiedObjects(Guid projUid, string diffJobId)
		{
			string ret = string.Empty;

			var diffDef = await IndexSvcClientProxy.IndexingServiceClient.GetDiffPropertiesAsync(projUid, diffJobId);

			if (diffDef != null)
			{
				var prev = diffDef.Prev;
				// Get fields
				var fields = await IndexSvcClientProxy.IndexingServiceClient.GetDiffFieldsAsync(projUid, diffJobId);
			}

			return ret;
		}

		/// <summary>
		/// Maps Added to created, Unchanged to untouched and Modified to modified; any other
		/// DiffType stays ChangeTypeUnknown.
		/// </summary>
		private LightboxCore.Model.ChangeTypeEnum GetChangeTypeFromDiffType(DiffType diffType)
		{
			LightboxCore.Model.ChangeTypeEnum eChangeType = LightboxCore.Model.ChangeTypeEnum.ChangeTypeUnknown;

			switch (diffType)
			{
				case DiffType.Added:
					eChangeType = LightboxCore.Model.ChangeTypeEnum.ChangeTypeCreated;
					break;
				case DiffType.Unchanged:
					eChangeType = LightboxCore.Model.ChangeTypeEnum.ChangeTypeUntouched;
					break;
				case DiffType.Modified:
					eChangeType = LightboxCore.Model.ChangeTypeEnum.ChangeTypeModified;
					break;
			}

			return eChangeType;
		}

		/// <summary>
		/// Builds one ChangeInfo per diff record with an external id, adding view names, changed
		/// properties and a geometry bounding-box pair; it needs the field map and the 3D viewables
		/// fetched first.
		/// </summary>
		private async Task<List<LightboxCore.Model.ChangeInfo>> CollectChangesForModifiedObjectsManually(Guid projUid, int nReferenceId, string diffJobId, string queryId)
		{
			var changesDetails = new List<LightboxCore.Model.ChangeInfo>();

			var fieldPropKey2PropCategoryAndName = await GetAllPropertiesFields(projUid, diffJobId);

			Dictionary<string, string> all3DViewables = await Get3DViewablesInDiff(projUid, diffJobId);

			var diffPropsStr = await IndexSvcClientProxy.GetDiffPropertiesAsync(projUid, diffJobId, queryId);

			// The properties response is a sequence of JSON objects, so multiple-content mode lets
			// the reader move from one record to the next.
			using (JsonTextReader reader = new JsonTextReader(new StringReader(diffPropsStr)))
			{
				reader.SupportMultipleContent = true;

				var serializer = new JsonSerializer();

				// Read advances to the next object start, then Deserialize consumes that whole
				// object.
				while (reader.Read())
				{
					var diffDef = serializer.Deserialize<DiffIndexDef>(reader);

					// Records without an external id are skipped and produce no ChangeInfo.
					if (diffDef.ExternalId != null)
					{
						var eChangeType = GetChangeTypeFromDiffType(diffDef.Type);

						var changeInfoDetail = new LightboxCore.Model.ChangeInfo(nReferenceId,  diffDef.OtgId,  diffDef.ExternalId,  diffDef.LmvId, diffDef.Prev?.LmvId,  eChangeType);

						if (all3DViewables != null)
						{
							// We need to get both curr and prev views as it can be that in one version the object was inside one view, while in other 
							// not.
							// For example if object was added or removed. Now if curr version contains the object - it was added, else it was deleted
							// We add the view present in the curr version.
							// If the view was changed, we add both curr and prev one
							var currViewsIds = diffDef.Views;

							var prevViewsIds = diffDef.Prev?.Views;

							HashSet<string> viewNames = new HashSet<string>();

							if (currViewsIds != null)
							{
								foreach (var viewId in currViewsIds)
								{
									if (all3DViewables.TryGetValue(viewId, out string viewableName))
									{
										viewNames.Add(viewableName);
									}
								}
							}

							// Previous views are added only for modified objects; added objects
							// keep just their current views.
							if (prevViewsIds != null && eChangeType == LightboxCore.Model.ChangeTypeEnum.ChangeTypeModified)
							{
								foreach (var viewId in prevViewsIds)
								{
										if (all3DViewables.TryGetValue(viewId, out string viewableName))
										{
											viewNames.Add(viewableName);
										}
								}
							}

							if (viewNames.Count > 0)
							{
								changeInfoDetail.SetViews(viewNames);
							}
						}

						// Property and geometry comparison needs both sides of the record, so only
						// unchanged and modified objects get it.
						if (diffDef.Type == DiffType.Unchanged || diffDef.Type == DiffType.Modified)
						{
							var prevProps = diffDef.Prev.Props as System.Collections.Generic.IDictionary<string, Newtonsoft.Json.Linq.JToken>;
							var currProps = diffDef.Props as System.Collections.Generic.IDictionary<string, Newtonsoft.Json.Linq.JToken>;
							if (prevProps != null)
							{
								// Only previous-side keys are walked, so a property present only
								// in the current version is not reported; a key missing on the
								// current side compares as an empty string, for example "10"
								// against "".
								foreach (var prevProp in prevProps)
								{
									var fieldKey = prevProp.Key;
									// Keys without a field definition are ignored, since no
									// category or name could be reported for them.
									if (fieldPropKey2PropCategoryAndName.TryGetValue(fieldKey, out var propKeyAndName))
									{
										var propCategory = propKeyAndName.Key;
										var propName = propKeyAndName.Value;
										var prevValStr = prevProp.Value != null ? prevProp.Value.ToString() : string.Empty;

										Newtonsoft.Json.Linq.JToken currPropValue = null;

										if (currProps != null)
										{
											currProps.TryGetValue(fieldKey, out currPropValue);
										}

										string currValStr = currPropValue != null ? currPropValue.ToString() : string.Empty;
										if (prevValStr != currValStr)
										{
											changeInfoDetail.AddPropertyChange(propCategory, propName, prevValStr, currValStr);
										}
									}
								}
							}

							// Geometry changes are detected by hash, and the bounding boxes only
							// describe the before and after extents.
							if (diffDef.GeomHash != diffDef.Prev.GeomHash)
							{
								LightboxCore.Model.BoundingBox bbPrev = null;
								LightboxCore.Model.BoundingBox bbCurr = null;

								if (diffDef.Prev.BboxMin != null && diffDef.Prev.BboxMax != null)
									bbPrev = new LightboxCore.Model.BoundingBox(new LightboxCore.Model.BoundingBox.Point(diffDef.Prev.BboxMin.X, diffDef.Prev.BboxMin.Y, diffDef.Prev.BboxMin.Z), new LightboxCore.Model.BoundingBox.Point(diffDef.Prev.BboxMax.X, diffDef.Prev.BboxMax.Y, diffDef.Prev.BboxMax.Z));
								if (diffDef.BboxMin != null && diffDef.BboxMax != null)
									bbCurr = new LightboxCore.Model.BoundingBox(new LightboxCore.Model.BoundingBox.Point(diffDef.BboxMin.X, diffDef.BboxMin.Y, diffDef.BboxMin.Z), new LightboxCore.Model.BoundingBox.Point(diffDef.BboxMax.X, diffDef.BboxMax.Y, diffDef.BboxMax.Z));

								// The geometry change is recorded only when the previous box
								// exists; the current box may still be null.
								if (bbPrev != null)
									changeInfoDetail.GeomChange = new KeyValuePair<LightboxCore.Model.BoundingBox, LightboxCore.Model.BoundingBox>(bbPrev, bbCurr);
							}
						}

						if (null != changeInfoDetail)
						{
							changesDetails.Add(changeInfoDetail);
						}
					}
				}
			}

			return changesDetails;
		}

		/// <summary>
		/// Maps each field key to its category and property name from the streamed fields
		/// definitions; a repeated key makes Dictionary.Add throw ArgumentException.
		/// </summary>
		private async Task<Dictionary<string, KeyValuePair<string, string>>> GetAllPropertiesFields(Guid projUid, string diffJobId)
		{
			Dictionary<string, KeyValuePair<string, string>> fieldsDef = new Dictionary<string, KeyValuePair<string, string>>();

			var diffFields = await IndexSvcClientProxy.GetDiffFieldsAsync(projUid, diffJobId);

			using (JsonTextReader reader = new JsonTextReader(new StringReader(diffFields)))
			{
				reader.SupportMultipleContent = true;

				var serializer = new JsonSerializer();

				while (reader.Read())
				{
					FieldsDef fieldDef = serializer.Deserialize<FieldsDef>(reader);
					fieldsDef.Add(fieldDef.Key, new KeyValuePair<string, string>(fieldDef.Category, fieldDef.Name));
				}

			}
			return fieldsDef;
		}

		/// <summary>
		/// Appends any error titles and details to the message, then throws JobInProgressException
		/// for in-progress and JobFailedException for failed states; other states return without
		/// throwing.
		/// </summary>
		private void CheckJobStatusAndThrowException(string errMsg, JobState state, List<ResourceError> errors=null, Exception innerException=null)
      {
         var errBuilder = new System.Text.StringBuilder(errMsg);

         if (errors != null)
         {
            errBuilder.AppendLine(System.Environment.NewLine + "Additional error information");
            foreach (var err in errors)
            {
               errBuilder.AppendLine("Title :" + err.Title + System.Environment.NewLine + "Details: " + err.Detail);
            }
         }

         System.Exception exception = null;

         switch (state)
         {
            case JobState.InProgress:
               exception = new JobInProgressException(errBuilder.ToString(), innerException);
               break;

            case JobState.Failed:
               string strEx = errBuilder.ToString();
               exception = new JobFailedException(strEx, innerException);
					// A failure text containing "NotSupportedFormat" marks the exception with the
					// UnsupportedFormat reason so callers can distinguish it from other failures.
					if (strEx.Contains("NotSupportedFormat"))
					{
						(exception as JobFailedException).Reason = JobFailedException.FailureReason.UnsupportedFormat;
					}
               break;

            default:
               break;
         }

         if (exception != null)
         {
            throw exception;
         }
		}

		/// <summary>
		/// Removes the stored change for the reference and external id, then raises the matching
		/// association's Version to the reference's LastKnownVersion if it is lower; the return
		/// value reports only the removal.
		/// </summary>
		public bool AcknowledgeObjectChanges(string strLBProjectId, int nReferenceId, string externalId)
		{
			var changesRepo = LightboxCore.Engine.GetChangesRepository(strLBProjectId);
			if (changesRepo == null)
			{
				throw new System.InvalidOperationException("Unable to access changes repository");
			}

			var bSuccessfullyRemoved = changesRepo.Remove(new LightboxCore.Model.ChangeInfo() { ReferenceId = nReferenceId, ExternalId = externalId });

			var assocsRepo = LightboxCore.Engine.GetAssociationsRepository(strLBProjectId);

			if (assocsRepo == null)
			{
				throw new System.InvalidOperationException("Unable to access associations repository");
			}

			// External ids are matched ignoring case, and only the first matching association is
			// updated.
			var assoc = assocsRepo.FindByExternalReferenceId(nReferenceId)?.Where(x => string.Compare(x.ExternalId, externalId, true) == 0).FirstOrDefault();

			if (assoc != null)
			{
				var refs = LightboxCore.Engine.GetReferencesRepository(strLBProjectId);

				if (refs == null)
				{
					throw new System.InvalidOperationException("Unable to access references repository");
				}

				var refItem = refs.FindById(nReferenceId);

				if (refItem != null)
				{
					if (assoc.Version < refItem.LastKnownVersion)
					{
						assoc.Version = refItem.LastKnownVersion;
					}
				}

				// The association is saved even when its version was already current or the
				// reference was not found.
				assocsRepo.Update(assoc);
			}

			return bSuccessfullyRemoved;
		}

		/// <summary>
		/// Maps 3D view ids to viewable names from the first seed file of each streamed manifest
		/// record; an empty manifest gives an empty dictionary, and a repeated id keeps the last
		/// name read.
		/// </summary>
		private async Task<Dictionary<string, string>> Get3DViewablesInDiff (Guid projUid, string diffJobId)
      {
         Dictionary<string, string> viewables3D = new Dictionary<string, string>();
         var diffManifest = await IndexSvcClientProxy.GetDiffManifestAsync(projUid, diffJobId);

         if(!string.IsNullOrEmpty(diffManifest))
         {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(diffManifest)))
            {
               reader.SupportMultipleContent = true;

               var serializer = new JsonSerializer();
               while (reader.Read())
               {
                  var manifestDef = serializer.Deserialize<DiffManifestDef>(reader);
                  if(manifestDef != null)
                  {
                     var seedFiles = manifestDef.SeedFiles;
                     if (seedFiles != null && seedFiles.Count > 0)
                     {
                        var seedFile = seedFiles[0];
						if (seedFile != null)
						{
							foreach (var view in seedFile.Views)
							{
								if (view.Is3d)
								{
									viewables3D[view.Id] = view.ViewableName;
								}
							}
						}
                     }
                  }
               }
            }
         }

         return viewables3D;
		}

		/// <summary>
		/// Delegates polling of the index jobs to Utils with the same client, project and timeout.
		/// </summary>
		private async Task<List<IndexJobStatus>> PostIndexJobAndWait(Guid projUid, IndexVersionsQueryRequest req, double timeoutSecs)
		{
			return await Utils.PostIndexJobAndWait(IndexSvcClientProxy.IndexingServiceClient, projUid, req, timeoutSecs);
		}
		#endregion
	}
}
