// Stand-in for the game's accounts and billing servers: e-mail and guest accounts kept in memory; billing always answers unpaid.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers
{
    public sealed class Accounts
    {
        public sealed class Account
        {
            public string Id, Email, ProfileToken;
            public bool Guest;
            public byte[] Salt, Hash;
        }

        readonly object gate = new object();
        readonly Dictionary<string, Account> byEmail = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> byGuestSecret = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();

        static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100000, HashAlgorithmName.SHA256, 32);
        static bool Hex64(string value) => value != null && value.Length == 64 && Array.TrueForAll(value.ToCharArray(), Uri.IsHexDigit);

        /// <summary>The account a session token belongs to, or null.</summary>
        public Account Session(string token)
        {
            lock (gate) return token != null && sessions.TryGetValue(token, out Account account) ? account : null;
        }

        object SignedIn(Account account)
        {
            string token = Random(32);
            sessions[token] = account;
            return new { ok = true, guest = account.Guest, token, accountId = account.Id, profileToken = account.ProfileToken };
        }

        static object Refused(string detail) => new { ok = false, detail };

        static bool Valid(string email, string password) =>
            email != null && email.Contains("@") && email.Length <= 254 && password != null && password.Length >= 15 && password.Length <= 128;

        object Guest(JsonElement body)
        {
            string secret = Text(body, "secret");
            if (!Hex64(secret)) return Refused("invalid_input");
            // The same secret always comes back to the same guest account; only its hash is kept.
            string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
            lock (gate)
            {
                if (!byGuestSecret.TryGetValue(key, out Account account))
                    byGuestSecret[key] = account = new Account { Id = Guid.NewGuid().ToString(), Guest = true, ProfileToken = Random(16) };
                return SignedIn(account);
            }
        }

        object Register(JsonElement body)
        {
            string email = Text(body, "email")?.Trim().ToLowerInvariant(), password = Text(body, "password");
            if (!Valid(email, password)) return Refused("invalid_input");
            byte[] salt = RandomNumberGenerator.GetBytes(16), hash = Hash(password, salt);
            lock (gate)
            {
                if (byEmail.ContainsKey(email)) return Refused("account_unavailable");
                var account = new Account { Id = Guid.NewGuid().ToString(), Email = email, ProfileToken = Random(16), Salt = salt, Hash = hash };
                byEmail[email] = account;
                return SignedIn(account);
            }
        }

        Account Check(string email, string password)
        {
            Account account;
            lock (gate) if (email == null || !byEmail.TryGetValue(email, out account)) return null;
            return password != null && CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.Hash) ? account : null;
        }

        object Login(JsonElement body)
        {
            Account account = Check(Text(body, "email")?.Trim().ToLowerInvariant(), Text(body, "password"));
            if (account == null) return Refused("invalid_credentials");
            lock (gate) return SignedIn(account);
        }

        object Delete(Account account, JsonElement body)
        {
            if (account == null || account.Guest) return Refused("invalid_credentials");
            if (Text(body, "confirmation") != "EXCLUIR" || Check(account.Email, Text(body, "password")) != account) return Refused("invalid_credentials");
            lock (gate)
            {
                byEmail.Remove(account.Email);
                foreach (var pair in new List<KeyValuePair<string, Account>>(sessions)) if (pair.Value == account) sessions.Remove(pair.Key);
            }
            return new { ok = true };
        }

        /// <summary>Billing has no store and no licence key here: every account stays unpaid.</summary>
        static object Billing(Account account, string path)
        {
            if (account == null) return Refused("unauthorized");
            if (path == "/billing/status") return new { ok = true, storeReady = false, webStoreReady = false, appleStoreReady = false };
            if (path == "/billing/web/status" || path == "/billing/web/pix/details") return new { ok = false, paid = false, detail = "order_not_found" };
            return new { ok = false, paid = false, detail = "store_not_configured" };
        }

        static string Text(JsonElement body, string name) =>
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        static async Task<JsonElement> Body(HttpContext context)
        {
            try { return (await JsonDocument.ParseAsync(context.Request.Body)).RootElement; }
            catch (JsonException) { return default; }
        }

        Account Bearer(HttpContext context)
        {
            string header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") ? Session(header.Substring(7)) : null;
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/guest", async context => await context.Response.WriteAsJsonAsync(Guest(await Body(context))));
            app.MapPost("/register", async context => await context.Response.WriteAsJsonAsync(Register(await Body(context))));
            app.MapPost("/login", async context => await context.Response.WriteAsJsonAsync(Login(await Body(context))));
            // No Google client is set up for this stand-in.
            app.MapPost("/google/start", context => context.Response.WriteAsJsonAsync(Refused("google_not_configured")));
            app.MapPost("/google/poll", context => context.Response.WriteAsJsonAsync(Refused("google_not_configured")));
            app.MapPost("/account/delete", async context => await context.Response.WriteAsJsonAsync(Delete(Bearer(context), await Body(context))));
            foreach (string path in new[] { "/billing/status", "/billing/verify-apple", "/billing/verify-google", "/billing/web/pix", "/billing/web/pix/details", "/billing/web/status" })
                app.MapPost(path, context => context.Response.WriteAsJsonAsync(Billing(Bearer(context), path)));
        }
    }
}
