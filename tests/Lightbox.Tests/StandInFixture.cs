/*
 * Shared by ForgeTests through IClassFixture: InitializeAsync runs before that class's tests and
 * DisposeAsync after them. The constants name the hub, project, lineage and token that the tests
 * use, and VersionUrn and Base64Url build the urns the tests pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ForgeStandIn;
using LightboxCore;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Lightbox.Tests
{
    /// <summary>
    /// Starts the Forge stand-in on 127.0.0.1 from forge-data.json and points Lightbox at it, as a host would
    /// </summary>
    public class StandInFixture : IAsyncLifetime
    {
        public const string Hub = "b.7e1f0c2a-9d3b-4c5e-8f6a-0b1c2d3e4f5a";
        public const string ProjectId = "b.3f8a2c1e-5d4b-4e8f-9a6c-1b2d3e4f5a6b";
        public const string Lineage = "urn:adsk.wipprod:dm.lineage:Ck1x7tQ2SbGm4nJ8wRzYfA";
        public const string Token = "test-token";

        private WebApplication _app;

        public static string VersionUrn(int nVersion)
        {
            return "urn:adsk.wipprod:fs.file:vf.Ck1x7tQ2SbGm4nJ8wRzYfA?version=" + nVersion;
        }

        /// <summary>
        /// Base64url without padding: "ur" encodes to "dXI=" and becomes "dXI", and '+' and '/'
        /// turn into '-' and '_'.
        /// </summary>
        public static string Base64Url(string strUrn)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(strUrn)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public async Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port, so the real address is known only after
            // StartAsync; it is then read from Urls and exported.
            _app = StandIn.Build(new[] { "--urls", "http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "forge-data.json") });
            await _app.StartAsync();
            Environment.SetEnvironmentVariable("LIGHTBOX_FORGE_BASE_PATH", _app.Urls.First());
            Engine.Client = new LightboxClient
            {
                ForgeAPIConfiguration = new ForgeAPIConfiguration { AccessToken = Token, Environment = ServiceEnvironment.Production, Timeout = 1 }
            };
        }

        public async Task DisposeAsync()
        {
            await _app.StopAsync();
        }
    }
}
