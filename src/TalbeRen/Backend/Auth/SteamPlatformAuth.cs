/*
 * Logs in to the backend with a Steam Web API ticket. It waits for the Steam auth system, requests
 * a ticket, sends the ticket's hex form to the backend's Steam login call, and reports success
 * only when a non-empty access token comes back. Unavailability, a ticket error or a rejected
 * login are logged and return false. An exception from the login call itself propagates after the
 * ticket is cancelled.
 */
using System;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Platforms.Steam;
using ObveRa.TalbeRen;
using UnityEngine;

namespace TalbeRen.Backend.Auth
{
    /// <summary>Steam auth — gerçek Steam ticket backend'in SteamLogin endpoint'ine gider.</summary>
    public class SteamPlatformAuth : IPlatformAuth
    {
        private const string BackendIdentity = null;
        /// <summary>
        /// One budget covers both waits in WaitForSteamAuthAsync, so the handler appearing and the
        /// system becoming ready must happen within 20 seconds together.
        /// </summary>
        private const float SystemWaitSeconds = 20f;

        public string Name => "Steam";

        public async Task<bool> AuthenticateAsync(FartTogetherApi api)
        {
            var auth = await WaitForSteamAuthAsync();
            // Null here means the wait timed out; a system that exists but is unavailable fails
            // the same way.
            if (auth == null || !auth.IsAvailable)
            {
                Debug.LogWarning("[Backend/Steam] Steam kullanılamıyor.");
                return false;
            }

            SteamAuthTicket ticket;
            try
            {
                ticket = await auth.GetWebApiTicketAsync();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Backend/Steam] Ticket alınamadı: {e.Message}");
                return false;
            }

            try
            {
                var res = await api.LoginSteamAsync(ticket.Hex);
                // Success needs a token object holding a non-empty access token; for example, a
                // response whose token is null fails and logs the API's last error.
                bool ok = res != null && res.token != null && !string.IsNullOrEmpty(res.token.accessToken);
                if (!ok)
                    Debug.LogWarning($"[Backend/Steam] SteamLogin başarısız: {api.LastError}");
                return ok;
            }
            finally
            {
                // Runs whether the login succeeds, fails or throws, so the ticket obtained above
                // is always passed back to Cancel.
                auth.Cancel(ticket);
            }
        }

        /// <summary>Steam auth sistemi CoreSystemHandler tarafından initiate edilir; kısa süre bekle.</summary>
        private static async UniTask<SteamAuthSystem> WaitForSteamAuthAsync()
        {
            using var timeout = new System.Threading.CancellationTokenSource(
                TimeSpan.FromSeconds(SystemWaitSeconds));

            try
            {
                await UniTask.WaitUntil(
                    () => Singleton<CoreSystemHandler>.HasInstance,
                    cancellationToken: timeout.Token);

                var tcs = new UniTaskCompletionSource<SteamAuthSystem>();
                // TrySetResult ignores any result after the first, and the completion source stays
                // pending until the system is ready.
                Singleton<CoreSystemHandler>.Instance.WhenSystemReady<SteamAuthSystem>(system => tcs.TrySetResult(system));

                // AttachExternalCancellation lets the timeout end the wait even if the readiness
                // callback never fires; that case lands in the catch below and yields null.
                return await tcs.Task.AttachExternalCancellation(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                Debug.LogWarning($"[Backend/Steam] SteamAuthSystem {SystemWaitSeconds:0}s içinde hazır olmadı.");
                return null;
            }
        }
    }
}
