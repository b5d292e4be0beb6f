// Stand-in for the game's own servers: one program on 127.0.0.1 with the update API, accounts, billing and the rooms relay.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Servers
{
    /// <summary>
    /// Every path is served on every address it listens on: the update API, accounts and billing
    /// (http), the rooms relay (a WebSocket at "/") and its player directory.
    /// </summary>
    public sealed class StandInServers : IDisposable
    {
        public readonly Updates Updates;
        public readonly Accounts Accounts;
        public readonly Relay Relay;
        readonly WebApplication app;

        /// <summary>The addresses really bound, in http form ("http://127.0.0.1:0" gives a free port).</summary>
        public IReadOnlyList<string> Addresses => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.ToList();

        public StandInServers(params string[] urls)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(urls);
            app = builder.Build();
            app.UseWebSockets();
            Updates = new Updates(Settings("Client.json"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ServerSettings", "update_key.pem")));
            Accounts = new Accounts();
            Relay = new Relay(Accounts);
            Updates.Map(app);
            Accounts.Map(app);
            Relay.Map(app);
            // Off the caller's synchronisation context, which may be a game loop that is not running.
            Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
        }

        public static JsonElement Settings(string file) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ServerSettings", file))).RootElement;

        public void Dispose() => Task.Run(() => app.StopAsync()).GetAwaiter().GetResult();

        /// <summary>
        /// Listens where the game's settings point (the update API, the accounts server and the
        /// relay). "--bundle FILE RESOURCE=ASSET[,RESOURCE=ASSET...]" publishes a bundle file (in
        /// the asset-bundle stand-in's format: a zip of images named by asset) as the next revision.
        /// </summary>
        public static void Main(string[] args)
        {
            JsonElement endpoints = Settings("Endpoints.json");
            var urls = new[] { Settings("Client.json").GetProperty("api").GetString(), endpoints.GetProperty("accounts").GetString(), endpoints.GetProperty("rooms").GetString() }
                .Select(value => new UriBuilder(value) { Scheme = value.StartsWith("wss") ? "https" : value.StartsWith("ws") ? "http" : new Uri(value).Scheme, Path = "" }.Uri.GetLeftPart(UriPartial.Authority))
                .Distinct().ToArray();
            using var servers = new StandInServers(urls);
            for (int i = 0; i + 2 < args.Length && args[i] == "--bundle"; i += 3)
                Console.WriteLine("Published revision " + servers.Updates.Publish(File.ReadAllBytes(args[i + 1]),
                    args[i + 2].Split(',').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => pair[1])));
            Console.WriteLine("Stand-in servers listening on " + string.Join(", ", servers.Addresses) + " (Ctrl+C stops)");
            servers.app.WaitForShutdown();
        }
    }
}
