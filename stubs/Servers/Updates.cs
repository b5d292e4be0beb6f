// Stand-in for the game's update API: signs the manifest of the current revision and serves the bundle files published to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public sealed class Updates
    {
        static readonly string[] Platforms = { "editor", "android", "ios", "webgl", "windows" };
        readonly object gate = new object();
        readonly RSA key = RSA.Create();
        readonly int clientBuild;
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly List<Bundle> bundles = new List<Bundle>();

        sealed class Bundle { public string sha256; public long bytes; public object[] assets; }
        int revision;

        /// <param name="settings">the game's own Updates/Client settings: the shipped revision and client build</param>
        /// <param name="privateKey">the PEM private key whose public half the game ships (a key pair made for this stand-in)</param>
        public Updates(JsonElement settings, string privateKey)
        {
            key.ImportFromPem(privateKey);
            revision = settings.GetProperty("bundledRevision").GetInt32();
            clientBuild = settings.GetProperty("clientBuild").GetInt32();
        }

        /// <summary>Adds a bundle file to every platform's manifest as a new revision; returns it.</summary>
        public int Publish(byte[] bundle, IDictionary<string, string> assets)
        {
            string sha = Convert.ToHexString(SHA256.HashData(bundle)).ToLowerInvariant();
            lock (gate)
            {
                files[sha] = bundle;
                bundles.Add(new Bundle { sha256 = sha, bytes = bundle.Length, assets = assets.Select(pair => (object)new { resource = pair.Key, asset = pair.Value }).ToArray() });
                return ++revision;
            }
        }

        /// <summary>The signed envelope {payload, signature} of the current release for a platform.</summary>
        public string Envelope(string platform)
        {
            object release;
            lock (gate) release = new
            {
                schema = 1, revision, minClientBuild = clientBuild, platform,
                bundles = bundles.Select(pack => new { pack.sha256, url = "/updates/v1/files/" + platform + "/" + pack.sha256 + ".bundle", pack.bytes, pack.assets }).ToArray()
            };
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(release);
            byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/updates/v1/manifest", context =>
            {
                string platform = context.Request.Query["platform"];
                if (!Platforms.Contains(platform)) { context.Response.StatusCode = 404; return Task.CompletedTask; }
                string envelope = Envelope(platform);
                // The tag is the quoted hex SHA-256 of the envelope text, as the client computes it
                // from its cached copy.
                string tag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(envelope))).ToLowerInvariant() + "\"";
                context.Response.Headers.ETag = tag;
                if (context.Request.Headers.IfNoneMatch.ToString() == tag) { context.Response.StatusCode = 304; return Task.CompletedTask; }
                context.Response.ContentType = "application/json";
                return context.Response.WriteAsync(envelope);
            });
            app.MapGet("/updates/v1/files/{platform}/{name}", context =>
            {
                string platform = (string)context.Request.RouteValues["platform"], name = (string)context.Request.RouteValues["name"];
                byte[] bundle = null;
                lock (gate) if (Platforms.Contains(platform) && name.EndsWith(".bundle")) files.TryGetValue(name[..^7], out bundle);
                if (bundle == null) { context.Response.StatusCode = 404; return Task.CompletedTask; }
                context.Response.ContentType = "application/octet-stream";
                return context.Response.Body.WriteAsync(bundle, 0, bundle.Length);
            });
        }
    }
}
