using System.Net.Http;
using System.Threading.Tasks;
using Servers;
using Xunit;

namespace Game.Tests
{
    /// <summary>The game's own client code against the stand-in servers, started here on a free port.</summary>
    public class ServersTests : EngineTest
    {
        [Fact]
        public void ShippedRevisionManifestVerifiesWithTheShippedKey()
        {
            using var servers = new StandInServers("http://127.0.0.1:0");
            using var http = new HttpClient();
            string url = servers.Addresses[0] + "/updates/v1/manifest?platform=" + StudyContentUpdates.Platform;
            string envelope = Task.Run(() => http.GetStringAsync(url)).GetAwaiter().GetResult();

            Assert.True(StudyContentUpdates.Verify(envelope, out StudyContentUpdates.Release release));
            Assert.Equal(StudyContentUpdates.Settings.bundledRevision, release.revision);
            Assert.Empty(release.bundles);
        }
    }
}
