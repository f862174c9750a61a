using Autodesk.Nucleus.Index.Client.V2;
using Autodesk.Nucleus.Index.Entities.V2;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LightboxCoreImpl
{
    static class Utils
    {
        /// <summary>
        /// Replace removes every "b." in the string, not only a prefix. A blank or unparseable id
        /// gives Guid.Empty.
        /// </summary>
        public static Guid GetGUIDFromProjectId(string strProjectId)
        {
            Guid projectGuidFromString = Guid.Empty;
            if (!string.IsNullOrWhiteSpace(strProjectId))
            {
                Guid.TryParse(strProjectId.Replace("b.", string.Empty), out projectGuidFromString);
            }
            return projectGuidFromString;
        }

        /// <summary>
        /// Maximum number of index job queries we will send before giving up
        /// </summary>
        public static int MaxNumberOfJobStateQueries => 20;

        /// <summary>
        /// How many seconds to wait for a job (only valid if use PostIndexJobAndWait)
        /// </summary>
        public static double DefaultJobQueryTimeout => 20.0;


        /// <summary>
        /// Sends the specified index job to index, and waits for the job to complete
        /// </summary>
        /// <param name="indexClient">The endpoint interface</param>
        /// <param name="projUid">Index project ID</param>
        /// <param name="req">The index job parameters</param>
        /// <param name="timeoutSecs">How many seconds to wait before giving up</param>
        /// <returns>Resulting index jobs</returns>
        public static async Task<List<IndexJobStatus>> PostIndexJobAndWait(
            IIndexClientV2 indexClient,
            Guid projUid,
            IndexVersionsQueryRequest req,
            double timeoutSecs)
        {
            // assume we have a version index entities v2
            List<IndexJobStatus> output = null;
            // Holds the last batch fetched, which is what the status check after the loop uses.
            IndexJobStatusBatch jobsBatch = null;
            // if we went to the index, check on the completion of the jobs
            if (req != null)
            {
                // call index
                var jobsStatus = await Utils.CallIndexClientAPIWithRetry(indexClient.PostIndexJobV2Async, projUid, req, ForgeEndpointsProxy.IndexClientRequestTimeout).ConfigureAwait(true) as IndexJobStatusBatch;

                // wait until all jobs have completed
                int numCounter = Utils.MaxNumberOfJobStateQueries;
                // Polls while any job is Active or Loading, for at most MaxNumberOfJobStateQueries
                // (20) queries. With timeoutSecs of 20 that is up to 20 × 20 = 400 s of delay
                // before the last status is used.
                while ((jobsBatch = jobsStatus) != null && jobsBatch!.Data!.Any(x => x.State == JobState.Active || x.State == JobState.Loading) && numCounter-- > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(timeoutSecs)).ConfigureAwait(true);

                    // Query to check if the job is finished
                    jobsStatus = await indexClient.QueryIndexJobV2Async(jobsBatch!.Links!.Job!.Href, ForgeEndpointsProxy.IndexClientRequestTimeout).ConfigureAwait(true);
                }

                // check the status of the jobs 
                // we assume all jobs failed first then search for a successful job
                if (jobsBatch?.Data?.All(x => x.State == JobState.Failed) == false)
                {
                    // Only Success jobs are returned. Jobs still active after the last poll are
                    // left out, so the list can be empty.
                    output = jobsBatch!.Data!.Where(x => x.State == JobState.Success).ToList();
                }
            }

            return output;
        }

        /// <summary>
        /// Invokes the delegate and awaits it if it returns a Task, retrying only on IndexException
        /// with status 429. If MaxQueryRetries is 0 or less, nothing is called and null is
        /// returned.
        /// </summary>
        public static async Task<object> CallIndexClientAPIWithRetry(Delegate indexApiFunc, params object[] args)
        {
            object ret = null;
            // if a 429 error is received, retry after the delay has expired
            // max number of retries is MaxRetries before we abort the call.
            for (int i = 0; i < ForgeEndpointsProxy.MaxQueryRetries; i++)
            {
                try
                {
                    // DynamicInvoke wraps an exception thrown synchronously by the delegate in
                    // TargetInvocationException, so the IndexException catch only sees failures
                    // from the awaited task.
                    ret = indexApiFunc.DynamicInvoke(args);
                    // If the method () returns C#'s System.Task object, wait for its return
                    var retTask = ret as Task;
                    if (retTask != null)
                    {
                        ret = await (dynamic)retTask;
                    }

                    break;
                }
                catch (IndexException ex)
                {
                    // catch an exception.  If it is a rate limit error, retry.
                    // Otherwise, rethrow.
                    // if it's anything but a rate limit exception
                    // or we've tried enough times give up.
                    if (ex.StatusCode != 429 || (i >= ForgeEndpointsProxy.MaxQueryRetries - 1))
                    {
                        throw new Exception($"Error while calling {indexApiFunc.Method.Name} : {ex.Message} : headers : " + $"{string.Join(",", ex.Headers.Select(kv => kv.Key + "=" + string.Join(", ", kv.Value)).ToArray())}");
                    }
                    else
                    {
                        // in this retry-able case...
                        // How long to wait in seconds
                        // The ex.Headers returns a dictionary of string messages and IEnumerables
                        // so you have to find out which item in the dictionary is relevant 
                        int waitTimeInSecs = 0;
                        ex.Headers.TryGetValue("Retry-After", out var waitTime);
                        if (waitTime != null && waitTime.Any())
                        {
                            // Retry-After is read as whole seconds. A non-numeric value, or no
                            // header at all, falls back to MinRetryWaitTime, and anything below
                            // that minimum is raised to it.
                            waitTimeInSecs = Int32.TryParse(waitTime.First(), out waitTimeInSecs) ? waitTimeInSecs : ForgeEndpointsProxy.MinRetryWaitTime;
                        }
                        if (waitTimeInSecs < ForgeEndpointsProxy.MinRetryWaitTime)
                        {
                            waitTimeInSecs = ForgeEndpointsProxy.MinRetryWaitTime;
                        }

                        // wait as long as instructed
                        // and then proceed with the for() loop back around
                        await Task.Delay(new TimeSpan(0, 0, waitTimeInSecs));
                    }
                }
            }
            return ret;
        }

        public static SqlBinaryExpression GetSqlBinaryExpression(string query)
        {
            SqlBinaryExpression sqlBinaryExpression = null;
            // JObject.Parse throws on invalid JSON or on a top level that is not an object, so
            // null is never returned for those inputs.
            if (JObject.Parse(query) is JObject queryJson)
            {
                var additionalProp = new Dictionary<string, object>();
                // property may be of type parameter, string, array, or sql operation
                // here we will just assumm string
                foreach (var prop in queryJson.Properties())
                {
                    // Values are stored as JToken, whatever their JSON kind.
                    additionalProp[prop.Name] = prop.Value;
                }
                sqlBinaryExpression = new SqlBinaryExpression()
                {
                    AdditionalProperties = additionalProp
                };
            }
            return sqlBinaryExpression;
        }

        /// <summary>
        /// Maps view id to viewable name for the 3D views of the first seed file only. A repeated
        /// id keeps the last name. The result is empty, never null, when there is nothing to
        /// collect.
        /// </summary>
        public static Dictionary<string, string> Get3DViewablesInIndex(IndexManifestDef manifest)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            if (manifest != null)
            {
                // we have a manifest
                var seedFiles = manifest.SeedFiles;
                if (seedFiles != null && seedFiles.Count > 0)
                {
                    // only the first seed file in the manifest is used
                    var seedFile = seedFiles[0];
                    if (seedFile != null)
                    {
                        // we have a seed file
                        // collect its 3d views
                        foreach (var view in seedFile.Views)
                        {
                            if (view.Is3d)
                            {
                                // found a 3d view.
                                ret[view.Id] = view.ViewableName;
                            }
                        }
                    }
                }
            }
            return ret;
        }
    }
}
