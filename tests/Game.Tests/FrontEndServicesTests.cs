using Xunit;

namespace Game.Tests
{
    public class FrontEndServicesTests : EngineTest
    {
        /// <summary>
        /// An invite names its relay; joining trusts only the configured relay (from the shipped
        /// settings, on this machine) and refuses any other host.
        /// </summary>
        [Fact]
        public void InviteJoinsOnlyTheConfiguredRelay()
        {
            Assert.True(StudyFriendsInvite.Parse("FARTCAPIVARE|" + StudyServiceEndpoints.Rooms + "|abc-def", "", out string server, out string code));
            Assert.Equal("ws://127.0.0.1:8091", server);
            Assert.Equal("ABCDEF", code);
            Assert.False(StudyFriendsInvite.Parse("FARTCAPIVARE|ws://relay.example.net:8091|ABCDEF", StudyServiceEndpoints.Rooms, out _, out _));
        }
    }
}
