// Stand-in for the game's rooms relay: private rooms by code, a matchmaking queue, seat-to-seat frames and the player directory, all in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public sealed class Relay
    {
        /// <summary>Seconds a queued player waits for others before the match starts with whoever is there.</summary>
        public static int SearchSeconds = 15;
        const int RoomSeats = 4;
        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        sealed class Client
        {
            public WebSocket Socket;
            public readonly Channel<(byte[] data, WebSocketMessageType type)> Outgoing = Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();
            public string Identity = "", Name = "";
            public Accounts.Account Account;
            public Room Room;
            public Match Match;
            public int Slot;
            public int Mode, Map;
            public DateTime Queued;
            public void Send(object message) => Outgoing.Writer.TryWrite((JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text));
        }

        sealed class Room
        {
            public string Code;
            public Client Host;
            public readonly List<Client> Members = new List<Client>();
            public int Mode, Map;
        }

        sealed class Match
        {
            public readonly List<Client> Seats = new List<Client>();
            public bool HostReady;
            public readonly List<Client> Waiting = new List<Client>();
        }

        sealed class Listing { public string Name; public int Skin; }

        readonly Accounts accounts;
        readonly object gate = new object();
        readonly List<Client> clients = new List<Client>();
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        readonly List<Client> queue = new List<Client>();
        readonly Dictionary<string, Listing> directory = new Dictionary<string, Listing>();

        public Relay(Accounts accounts) { this.accounts = accounts; }

        static int Seats(int mode) => mode == 3 ? 50 : mode == 1 ? 16 : 4;

        static string Text(JsonElement body, string name) =>
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : "";
        static int Number(JsonElement body, string name) =>
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number) ? number : 0;

        CancellationToken stopping;

        public void Map(WebApplication app)
        {
            // Stopping the program ends every socket and the matchmaking clock.
            stopping = app.Lifetime.ApplicationStopping;
            app.Map("/", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
                using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
                await Serve(new Client { Socket = socket });
            });
            app.MapPost("/directory/register", async context => await context.Response.WriteAsJsonAsync(Register(await Body(context))));
            app.MapPost("/directory/search", async context => await context.Response.WriteAsJsonAsync(Search(await Body(context))));
            _ = Task.Run(Tick);
        }

        static async Task<JsonElement> Body(HttpContext context)
        {
            try { return (await JsonDocument.ParseAsync(context.Request.Body)).RootElement; }
            catch (JsonException) { return default; }
        }

        // Directory ---------------------------------------------------------------------------

        /// <summary>A signed-in account claims a name, 3 to 18 characters, unique regardless of case.</summary>
        object Register(JsonElement body)
        {
            Accounts.Account account = accounts.Session(Text(body, "token"));
            if (account == null) return new { ok = false, error = "unauthorized" };
            string name = Text(body, "name").Trim();
            if (name.Length < 3 || name.Length > 18) return new { ok = false, error = "invalid_name" };
            lock (gate)
            {
                if (directory.Any(pair => pair.Key != account.Id && string.Equals(pair.Value.Name, name, StringComparison.OrdinalIgnoreCase)))
                    return new { ok = false, error = "name_taken" };
                directory[account.Id] = new Listing { Name = name, Skin = Number(body, "skin") };
                return new { ok = true, name };
            }
        }

        object Search(JsonElement body)
        {
            Accounts.Account account = accounts.Session(Text(body, "token"));
            if (account == null) return new { ok = false, error = "unauthorized" };
            string query = Text(body, "query").Trim();
            lock (gate)
            {
                var players = directory.Where(pair => pair.Key != account.Id && pair.Value.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Take(5).Select(pair =>
                    {
                        Client live = clients.FirstOrDefault(client => client.Account?.Id == pair.Key);
                        return new { name = pair.Value.Name, roomCode = live?.Room?.Code ?? "", skin = pair.Value.Skin, online = live != null };
                    }).ToArray();
                return new { ok = true, players };
            }
        }

        // Connections -------------------------------------------------------------------------

        async Task Serve(Client client)
        {
            lock (gate) clients.Add(client);
            Task sending = SendLoop(client);
            var buffer = new byte[64 * 1024];
            try
            {
                while (client.Socket.State == WebSocketState.Open)
                {
                    int count = 0; WebSocketReceiveResult result;
                    do
                    {
                        result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), stopping);
                        count += result.Count;
                    } while (!result.EndOfMessage && count < buffer.Length);
                    if (result.MessageType == WebSocketMessageType.Close || !result.EndOfMessage) break;
                    lock (gate)
                    {
                        if (result.MessageType == WebSocketMessageType.Binary) Forward(client, buffer, count);
                        else Control(client, Encoding.UTF8.GetString(buffer, 0, count));
                    }
                }
            }
            catch (WebSocketException) { }
            catch (OperationCanceledException) { }
            lock (gate) Leave(client);
            client.Outgoing.Writer.TryComplete();
            await sending;
        }

        async Task SendLoop(Client client)
        {
            try
            {
                await foreach (var (data, type) in client.Outgoing.Reader.ReadAllAsync(stopping))
                    await client.Socket.SendAsync(data, type, true, stopping);
            }
            catch (WebSocketException) { }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }

        void Control(Client client, string text)
        {
            JsonElement message;
            try { message = JsonDocument.Parse(text).RootElement; }
            catch (JsonException) { return; }
            string type = Text(message, "type");
            if (type == "ping") { client.Send(new { type = "pong", sequence = Number(message, "sequence") }); return; }
            if (type == "queue" || type == "create_private" || type == "join_private") { Join(client, type, message); return; }
            if (type == "configure_private" || type == "queue_private")
            {
                Room room = client.Room;
                if (room == null) { client.Send(new { type = "error", message = "room_not_found" }); return; }
                if (room.Host != client) { client.Send(new { type = "error", message = "host_only" }); return; }
                if (type == "configure_private") { room.Mode = Number(message, "mode"); room.Map = Number(message, "map"); Announce(room); }
                else { rooms.Remove(room.Code); foreach (Client member in room.Members) member.Room = null; Start(room.Members, room.Mode, room.Map); }
                return;
            }
            if (type == "host_ready" && client.Match != null && client.Slot == 0)
            {
                client.Match.HostReady = true;
                Console.WriteLine("[relay] host ready: " + client.Name);
                foreach (Client guest in client.Match.Seats.Skip(1)) guest.Send(new { type = "host_ready" });
                foreach (Client guest in client.Match.Waiting) Connect(guest);
                client.Match.Waiting.Clear();
            }
            if (type == "connect" && client.Match != null && client.Slot != 0)
            {
                if (client.Match.HostReady) Connect(client); else client.Match.Waiting.Add(client);
            }
        }

        static void Connect(Client guest)
        {
            Console.WriteLine("[relay] seat " + guest.Slot + " connected: " + guest.Name);
            Client host = guest.Match.Seats[0];
            if (host != null) host.Send(new { type = "peer_connect", slot = guest.Slot });
            guest.Send(new { type = "connected", slot = guest.Slot });
        }

        void Join(Client client, string type, JsonElement message, bool retried = false)
        {
            if (client.Room != null || client.Match != null || queue.Contains(client)) return;
            client.Identity = Text(message, "identity");
            client.Account = accounts.Session(Text(message, "accessToken"));
            client.Name = Text(message, "playerName");
            if (client.Identity != "" && clients.Any(other => other != client && other.Identity == client.Identity && (other.Room != null || other.Match != null || queue.Contains(other))))
            {
                // A player who leaves one room for another closes its old connection as it opens the new one: the
                // join waits a moment for the old one to go before it is refused.
                if (!retried) _ = Task.Delay(500, stopping).ContinueWith(_ => { lock (gate) if (clients.Contains(client)) Join(client, type, message.Clone(), true); }, TaskContinuationOptions.OnlyOnRanToCompletion);
                else client.Send(new { type = "error", message = "identity_in_use" });
                return;
            }
            client.Mode = Number(message, "mode"); client.Map = Number(message, "map");
            if (type == "queue") { client.Queued = DateTime.UtcNow; queue.Add(client); Searching(client.Mode); return; }
            // Friend rooms are for players registered in the directory, under their registered name.
            if (client.Account == null || !directory.TryGetValue(client.Account.Id, out Listing listing))
            { client.Send(new { type = "error", message = "register_first" }); return; }
            client.Name = listing.Name;
            Room room;
            if (type == "create_private")
            {
                string code;
                do code = new string(Enumerable.Range(0, 6).Select(_ => CodeLetters[RandomNumberGenerator.GetInt32(CodeLetters.Length)]).ToArray());
                while (rooms.ContainsKey(code));
                room = new Room { Code = code, Host = client, Mode = client.Mode, Map = client.Map };
                rooms[code] = room;
            }
            else
            {
                string code = Text(message, "roomCode").Replace("-", "").Replace(" ", "").ToUpperInvariant();
                if (!rooms.TryGetValue(code, out room)) { client.Send(new { type = "error", message = "room_not_found" }); return; }
                if (room.Members.Count >= RoomSeats) { client.Send(new { type = "error", message = "room_full" }); return; }
            }
            room.Members.Add(client);
            client.Room = room;
            Console.WriteLine("[relay] " + client.Name + (type == "create_private" ? " opened room " : " joined room ") + room.Code);
            Announce(room);
        }

        static void Announce(Room room)
        {
            string[] players = room.Members.Select(member => member.Name).ToArray();
            foreach (Client member in room.Members)
                member.Send(new { type = "private_room", roomCode = room.Code, isHost = member == room.Host, players, humanCount = players.Length, mode = room.Mode, map = room.Map });
        }

        /// <summary>Seats the players in order, the first as host (slot 0); bots fill the rest in the game.</summary>
        static void Start(List<Client> players, int mode, int map)
        {
            Console.WriteLine("[relay] match: " + string.Join(", ", players.Select(player => player.Name)) + " (mode " + mode + ", map " + map + ")");
            var match = new Match();
            match.Seats.AddRange(players);
            int[] humans = Enumerable.Range(0, players.Count).ToArray();
            for (int slot = 0; slot < players.Count; slot++)
            {
                players[slot].Match = match; players[slot].Slot = slot;
                // No supporter seats: the stand-in grants no licence.
                players[slot].Send(new { type = "match", slot, humanCount = players.Count, humanSlots = humans, supporterSlots = new int[0], mode, map, tickRate = 64, protocol = 2 });
            }
        }

        void Searching(int mode)
        {
            List<Client> waiting = queue.Where(client => client.Mode == mode).ToList();
            if (waiting.Count == 0) return;
            double remaining = SearchSeconds - (DateTime.UtcNow - waiting[0].Queued).TotalSeconds;
            if (waiting.Count >= Seats(mode) || remaining <= 0)
            {
                List<Client> players = waiting.Take(Seats(mode)).ToList();
                queue.RemoveAll(players.Contains);
                Start(players, mode, players[0].Map);
                return;
            }
            foreach (Client client in waiting) client.Send(new { type = "searching", humans = waiting.Count, secondsRemaining = remaining });
        }

        async Task Tick()
        {
            while (!stopping.IsCancellationRequested)
            {
                try { await Task.Delay(1000, stopping); }
                catch (OperationCanceledException) { return; }
                lock (gate) foreach (int mode in queue.Select(client => client.Mode).Distinct().ToList()) Searching(mode);
            }
        }

        /// <summary>
        /// A frame names its target seat in bytes 1-2; the target receives it with the sender's
        /// seat there instead.
        /// </summary>
        static void Forward(Client client, byte[] buffer, int count)
        {
            Match match = client.Match;
            if (match == null || count < 3) return;
            int target = buffer[1] | buffer[2] << 8;
            if (target >= match.Seats.Count || match.Seats[target] == null || target == client.Slot) return;
            var frame = new byte[count];
            Buffer.BlockCopy(buffer, 0, frame, 0, count);
            frame[1] = (byte)client.Slot; frame[2] = (byte)(client.Slot >> 8);
            match.Seats[target].Outgoing.Writer.TryWrite((frame, WebSocketMessageType.Binary));
        }

        void Leave(Client client)
        {
            if (client.Name != "") Console.WriteLine("[relay] left: " + client.Name);
            clients.Remove(client);
            queue.Remove(client);
            Room room = client.Room;
            if (room != null)
            {
                room.Members.Remove(client);
                if (room.Host == client)
                {
                    rooms.Remove(room.Code);
                    foreach (Client member in room.Members) { member.Room = null; member.Send(new { type = "host_left", message = "O anfitrião saiu da sala." }); }
                }
                else Announce(room);
            }
            Match match = client.Match;
            if (match != null)
            {
                match.Seats[client.Slot] = null;
                match.Waiting.Remove(client);
                if (client.Slot == 0)
                    foreach (Client guest in match.Seats.Where(seat => seat != null)) { guest.Match = null; guest.Send(new { type = "host_left", message = "O anfitrião saiu da sala." }); }
                else if (match.Seats[0] != null) match.Seats[0].Send(new { type = "peer_left", slot = client.Slot });
            }
        }
    }
}
