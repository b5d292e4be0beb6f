using FishNet.Managing;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;

namespace TalbeRen.Net
{
    /// <summary>
    /// Which connection method the host uses: a local transport or Steam, both routed through Multipass.
    /// </summary>
    public static class NetTransportSelector
    {
        /// <summary>
        /// Passed to Multipass.StartConnection as the index of the transport the server starts on;
        /// SteamIndex for Steam, LocalIndex for the local transport.
        /// </summary>
        public const int SteamIndex = 0;
        public const int LocalIndex = 1;
        public const ushort LocalPort = 7770;

        static bool _clientTransportSet;

        /// <summary>Whether the local transport should be used instead of Steam.</summary>
        public static bool UseLocalTransport(bool steamAvailable) => !steamAvailable;

        /// <summary>The Multipass transport that wraps every other transport.</summary>
        static Multipass Mp(NetworkManager nm)
        {
            // Every start path sets this flag, so StopAll also stops the client connection once
            // any of them has run.
            _clientTransportSet = true;
            return nm.TransportManager.GetTransport<Multipass>();
        }

        /// Host: the local transport or Steam, then the host's own client connection.
        public static bool StartHost(NetworkManager nm, bool local, int maxPlayers)
        {
            // The remaining seats — the host is a player of its own in the same room capacity, not an extra.
            int cap = System.Math.Max(1, maxPlayers - 1);
            // For example, maxPlayers 4 gives 3 remote seats, and a maxPlayers of 1 or less still
            // leaves 1.
            var mp = Mp(nm);
            if (local)
            {
                var t = nm.TransportManager.GetTransport<StudyMemoryTransport>();
                t.SetServerBindAddress("127.0.0.1", IPAddressType.IPv4);
                t.SetPort(LocalPort);
                t.SetMaximumClients(cap);
                t.SetClientAddress("127.0.0.1");
                // The host's own client uses the same transport the server listens on, so the
                // ClientManager connection at the end reaches this server.
                mp.SetClientTransport(t);
                if (!mp.StartConnection(asServer: true, LocalIndex)) return false;
            }
            else
            {
                var fishy = nm.TransportManager.GetTransport<FishySteamworks.FishySteamworks>();
                fishy.SetMaximumClients(cap);
                mp.SetClientTransport(fishy);
                if (!mp.StartConnection(asServer: true, SteamIndex)) return false;
            }
            // Runs only after the server side started; a false from either step is returned as
            // false.
            return nm.ClientManager.StartConnection();
        }

        public static bool StartClientSteam(NetworkManager nm, ulong hostSteamId)
        {
            var fishy = nm.TransportManager.GetTransport<FishySteamworks.FishySteamworks>();
            // The Steam transport takes the host's SteamID as a decimal string for its client
            // address.
            fishy.SetClientAddress(hostSteamId.ToString());
            Mp(nm).SetClientTransport(fishy);
            return nm.ClientManager.StartConnection();
        }

        public static bool StartClientLocal(NetworkManager nm)
        {
            var t = nm.TransportManager.GetTransport<StudyMemoryTransport>();
            t.SetClientAddress("127.0.0.1");
            t.SetPort(LocalPort);
            Mp(nm).SetClientTransport(t);
            return nm.ClientManager.StartConnection();
        }

        public static void StopAll(NetworkManager nm)
        {
            if (nm == null) return;
            // Without a recorded client transport, only the server is stopped.
            if (_clientTransportSet) nm.ClientManager.StopConnection();
            nm.ServerManager.StopConnection(true);
        }
    }
}
