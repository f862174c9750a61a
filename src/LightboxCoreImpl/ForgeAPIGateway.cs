/*
 * Fetches model derivative data (manifests, view object trees, view object properties and raw
 * derivative streams) by delegating to an IDerivativesApiProxy, and polls calls that report work
 * still in progress. Each public instance method first compares the shared static environment with
 * the one configured on Engine.Client and re-runs Initialize on a mismatch, so the static
 * _svcEnvironment and ClientBasePath follow configuration changes. Polling waits _delaySec between
 * attempts, for up to _triesNo attempts derived from the configured timeout. Static helpers pick a
 * region from the decoded version id and turn a model view metadata response into a list of trees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using LightboxCore;
using LightboxCore.Derivatives;
using LightboxCore.Model;
using LightboxCore.Services;
using Newtonsoft.Json;

namespace LightboxCoreImpl
{
    public class ForgeAPIGateway : IForgeAPIGateway
    {
        private IDerivativesApiProxy _derivativesApiClient;
        /// <summary>
        /// Per-instance endpoints built from the shared static environment; Initialize and the
        /// internal constructor rebuild them together with the static ClientBasePath.
        /// </summary>
        private ForgeApiEndpoints _forgeEndpoints = new ForgeApiEndpoints(_svcEnvironment);
        
        public ForgeAPIGateway(IDerivativesApiProxy derivativesApiClient = null)
        {
            _derivativesApiClient = derivativesApiClient ?? new DerivativesApiProxy();
            // Takes the environment from Engine.Client when one is configured; otherwise the
            // static environment and base path keep whatever values they already hold.
            Initialize();
        }

        internal ForgeAPIGateway(IDerivativesApiProxy derivativesApiClient, ServiceEnvironment serviceEnv)
        {
            _derivativesApiClient = derivativesApiClient ?? new DerivativesApiProxy();
            // Writes the static environment, so the override applies to every gateway instance,
            // not only this one.
            _svcEnvironment = serviceEnv;
            _forgeEndpoints = new ForgeApiEndpoints(_svcEnvironment);
            ClientBasePath = _forgeEndpoints.BasePath;
        }

        /// <summary>
        /// Gateway Copy Constructor
        /// </summary>
        /// <param name="copy">Object to copy</param>
        public ForgeAPIGateway(ForgeAPIGateway copy)
        {
            // The copy shares the same proxy and endpoints objects with the source rather than
            // building new ones.
            _derivativesApiClient = copy._derivativesApiClient;
            _forgeEndpoints = copy._forgeEndpoints;
        }

        /// <summary>
        /// Initializes the ForgeAPIGateway object
        /// </summary>
        private void Initialize()
        {
            if (Engine.Client != null && Engine.Client.ForgeAPIConfiguration != null)
            {
                _svcEnvironment = Engine.Client.ForgeAPIConfiguration.Environment;
                _forgeEndpoints = new ForgeApiEndpoints(_svcEnvironment);
                ClientBasePath = _forgeEndpoints.BasePath;
            }
        }

        /// <summary>
        /// Gets the version's manifest
        /// </summary>
        /// <param name="base64VersionId">Version id</param>
        /// <returns>Manifest</returns>
        public async Task<Manifest> GetVersionManifest(string base64VersionId, string region = "")
        {
            // refresh endpoints if Environment is changed dynamically
            if (_svcEnvironment != Engine.Client.ForgeAPIConfiguration.Environment)
            {
                Initialize();
            }

            // _triesNo is recomputed from the current timeout on every call; a 30 s timeout with
            // the 5 s delay gives 6 attempts.
            var tryNo = _triesNo;
            Manifest manifest;
            do
            {
                manifest = await _derivativesApiClient?.GetVersionManifest(base64VersionId, region);
                // The comparison ignores case; a null manifest or null status compares as non-zero
                // and ends the loop like any finished status.
                if (string.Compare(manifest?.Status, "inprogress", true) == 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(_delaySec));
                    tryNo--;
                }
                else
                {
                    tryNo = 0;
                }
            } while (tryNo > 0);

            // If the attempts run out, the last manifest is returned still marked in progress,
            // without the exception the two view methods throw.
            return manifest;
        }

        /// <summary>
        /// Gets the model view object hierarchy from the Forge service - based on views 
        /// </summary>
        /// <param name="base64VersionId">Version id</param>
        /// <returns>Model object hierarchy</returns>
        public async Task<List<Tree<ModelViewObjectData>>> GetModelViewObjectsHierarchy(string base64VersionId, string viewName, string region = "")
        {
            List<Tree<ModelViewObjectData>> objTrees = null;

            // refresh endpoints if Environment is changed dynamically
            if (_svcEnvironment != Engine.Client.ForgeAPIConfiguration.Environment)
            {
                Initialize();
            }

            // The view's GUID is looked up by name in the model metadata first; null metadata or
            // an unknown view name returns null rather than throwing.
            var metadata = await _derivativesApiClient?.GetModelMetadata(base64VersionId, region);
            if (metadata != null)
            {
                var viewGuid = metadata.GetViewGuid(viewName);
                if (!string.IsNullOrEmpty(viewGuid))
                {
                    int status = 0;
                    var tryNo = _triesNo;
                    do
                    {
                        var result = await _derivativesApiClient?.GetModelViewMetadata(base64VersionId, viewGuid, region);
                        status = result.status;
                        objTrees = result.data;
                        // 202 means the service is still preparing the data; any other status ends
                        // the loop and its data is returned as is.
                        if (status == 202)
                        {
                            // wait and try this endpoint again
                            await Task.Delay(TimeSpan.FromSeconds(_delaySec));
                            tryNo--;
                        }
                    } while (status == 202 && tryNo > 0);

                    // Reached with 202 only after every attempt was spent waiting.
                    if (status == 202)
                    {
                        throw new ApiRequestException("Timeout waiting for model view metadata");
                    }
                }
            }

            return objTrees;
        }

        /// <summary>
        /// Gets the derivative binary object
        /// </summary>
        /// <param name="base64VersionId">Version id</param>
        /// <returns>Derivative binary data</returns>
        public async Task<MemoryStream> GetDerivativeStream(string base64VersionId, string derivativeUrn, string region = "")
        {
            // refresh endpoints if Environment is changed dynamically
            if (_svcEnvironment != Engine.Client.ForgeAPIConfiguration.Environment)
            {
                Initialize();
            }

            // No polling here; the call returns the proxy's stream directly.
            return await _derivativesApiClient?.GetDerivativeStream(base64VersionId, derivativeUrn, region);
        }

        /// <summary>
        /// Gets the AutoDesk environment api region based on the version id.
        /// </summary>
        /// <param name="base64StrId">Version id</param>
        /// <returns>environment api region</returns>
        public static string GetRegionOf(string base64StrId)
        {
            var decodedUrn = GetDecodedUrn(base64StrId);
            // Substring checks run on the decoded id, EMEA markers first and then ANZ markers,
            // which map to APAC; an id matching neither falls through to US.
            if (decodedUrn.IndexOf("wipprodemea") > -1 ||
                decodedUrn.IndexOf("wipstgemea") > -1 ||
                decodedUrn.IndexOf("wipemea") > -1 ||
                decodedUrn.IndexOf("wip.dm.emea") > -1)
            {
                return Regions.EMEA;
            }
            else if (decodedUrn.IndexOf("wipprodanz") > -1 ||
                     decodedUrn.IndexOf("wipstganz") > -1 ||
                     decodedUrn.IndexOf("wipanz") > -1 ||
                     decodedUrn.IndexOf("wip.dm.anz") > -1)
            {
                return Regions.APAC;
            }
            else
            {
                return Regions.US;
            }
        }

        private static string GetDecodedUrn(string strId)
        {
            var decodedUrn = strId;

            // Simple check to see if the value is already a URN
            if (decodedUrn != null && !decodedUrn.StartsWith("urn:", System.StringComparison.OrdinalIgnoreCase))
            {
                // Maps the URL-safe base64 alphabet back to the standard one so
                // Convert.FromBase64String accepts it.
                decodedUrn = decodedUrn.Replace('_', '/').Replace('-', '+');

                // Restores stripped padding: a 22-character id has remainder 2 and gets "==", a
                // 23-character id gets "=", and a multiple of 4 needs none.
                switch (strId.Length % 4)
                {
                    case 2:
                        decodedUrn += "==";
                        break;

                    case 3:
                        decodedUrn += "=";
                        break;
                }

                decodedUrn = Encoding.UTF8.GetString(Convert.FromBase64String(decodedUrn)); 
            }
            return decodedUrn;
        }

        public static List<Tree<ModelViewObjectData>> CreateObjectsHierarchy(ModelViewMetadataResponse mvmr)
        {
            List<Tree<ModelViewObjectData>> objHierarchy = new List<Tree<ModelViewObjectData>>();
            List<ModelViewMetadataResponse.ModelViewObject> objs = mvmr?.Data?.Objects;
            if (objs != null)
            {
                Tree<ModelViewObjectData> root = new Tree<ModelViewObjectData>();
                // A single top-level object is treated as a container: it becomes the shared root
                // without its children copied (createDeepHierarchy false), and its children are
                // walked in its place.
                if (objs.Count == 1 && objs[0] != null)
                {
                    root.Root = CreateObjectNode(objs[0], false);
                    if (objs[0].Objects != null)
                    {
                        objs = objs[0].Objects;
                    }
                    else
                    {
                        objs = new List<ModelViewMetadataResponse.ModelViewObject>();
                    }
                }

                // add root
                foreach (var obj in objs)
                {
                    if (obj != null)
                    {
                        TreeNode<ModelViewObjectData> node = CreateObjectNode(obj);
                        // Example: a container with child A, which has children, and leaf B yields
                        // [root{B}, tree(A)]. With several top-level objects root.Root stays null,
                        // so every object becomes its own tree.
                        if (node.Children.Count > 0 || root.Root == null)
                        {
                            Tree<ModelViewObjectData> tree = new Tree<ModelViewObjectData>(node);
                            objHierarchy.Add(tree);
                        }
                        else
                        {
                            root.Root.Children.Add(node);
                        }
                    }
                }

                // add root to list
                if (root.Root?.Children != null)
                {
                    // The root tree goes first in the list; when root.Root is null the
                    // null-conditional check skips it.
                    objHierarchy.Insert(0, root);
                }
            }
            return objHierarchy;
        }

        private static TreeNode<ModelViewObjectData> CreateObjectNode(ModelViewMetadataResponse.ModelViewObject obj, bool createDeepHierarchy = true)
        {
            ModelViewObjectData objData = new ModelViewObjectData()
            {
                InternalId = obj.ObjectId,
                Name = obj.Name
            };

            // depth-first: create child hierarchy
            TreeNode<ModelViewObjectData> node = new TreeNode<ModelViewObjectData>(objData);
            // Recurses once per nesting level; null children are skipped, so node counts can be
            // lower than the raw object counts.
            if (createDeepHierarchy && obj.Objects != null)
            {
                foreach (var childObj in obj.Objects)
                {
                    if (childObj != null)
                    {
                        TreeNode<ModelViewObjectData> childNode = CreateObjectNode(childObj);
                        node.Children.Add(childNode);
                    }
                }
            }

            return node;
        }

        public async Task<List<ModelViewObjectProperties>> GetModelViewObjectsProperties(string base64VersionId, string viewName, string region = "")
        {
            // Follows the same metadata lookup and 202 polling flow as
            // GetModelViewObjectsHierarchy, against the properties endpoint instead.
            List<ModelViewObjectProperties> objProperties = null;

            // refresh endpoints if Environment is changed dynamically
            if (_svcEnvironment != Engine.Client.ForgeAPIConfiguration.Environment)
            {
                Initialize();
            }

            var metadata = await _derivativesApiClient?.GetModelMetadata(base64VersionId, region);
            if (metadata != null)
            {
                var viewGuid = metadata.GetViewGuid(viewName);
                if (!string.IsNullOrEmpty(viewGuid))
                {
                    int status = 0;
                    var tryNo = _triesNo;
                    do
                    {
                        var result = await _derivativesApiClient?.GetModelViewObjectProperties(base64VersionId, viewGuid, region);
                        status = result.status;
                        objProperties = result.data;
                        if (status == 202)
                        {
                            // wait and try this endpoint again
                            await Task.Delay(TimeSpan.FromSeconds(_delaySec));
                            tryNo--;
                        }
                    } while (status == 202 && tryNo > 0);

                    if (status == 202)
                    {
                        throw new ApiRequestException("Timeout waiting for model view properties");
                    }
                }
            }

            return objProperties;
        }

        #region Properties

        /// <summary>
        /// The region strings GetRegionOf returns.
        /// </summary>
        public static class Regions
        {
            public static readonly string US = "US";
            public static readonly string EMEA = "EMEA";
            public static readonly string APAC = "APAC";
        }

        /// <summary>
        /// Static, so one environment is shared by all gateway instances and every Initialize call
        /// overwrites it.
        /// </summary>
        private static ServiceEnvironment _svcEnvironment { get; set; } = ServiceEnvironment.Production;
        public static string ClientBasePath { get; set; } = new ForgeApiEndpoints(_svcEnvironment).BasePath;
        /// <summary>
        /// Evaluates to 0 when no client or configuration exists; _triesNo is then 0, but the
        /// do-while loops still make one attempt.
        /// </summary>
        private static double _timeoutSec => Engine.Client?.ForgeAPIConfiguration?.Timeout ?? 0;
        private static double _delaySec = 5;
        /// <summary>
        /// Convert.ToInt32 rounds to nearest with ties to even: a 32 s timeout gives 6.4, so 6
        /// attempts, and a 12.5 s timeout gives 2.5, so 2 attempts.
        /// </summary>
        private static int _triesNo => Convert.ToInt32(_timeoutSec / _delaySec);

        #endregion Properties
    }
}
