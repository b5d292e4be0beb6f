/*
 * Runs a Steam microtransaction purchase end to end. It builds a request from the Steam session
 * and lets the caller's server open an order. It then waits for Steam's authorization callback for
 * that order id, and lets the server finalize the order once authorized. OnAuthorization routes
 * each answer to a waiting completion source in _waiting, stashes it in _early while any purchase
 * is in flight, or raises OnLateAuthorization. PurchaseAsync flushes the stash when the last
 * in-flight purchase ends. Initialize must run before any answer can arrive, and Shutdown cancels
 * waiters and drops subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// In-game purchases through Steamworks MicroTxn.
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamMicroTxnSystem : IGameSystem, IShutdownSystem
    {
        /// <summary>
        /// Ten minutes; a value of zero or less passed to AwaitAuthorizationAsync disables the
        /// timeout and leaves only the caller's token.
        /// </summary>
        public const float DefaultAuthorizationTimeoutSeconds = 600f;

        private readonly SteamSystem _steam;

        public string SystemId => "SteamMicroTxnSystem";
        /// <summary>
        /// Both are required because the authorization dialog opens in the overlay; PurchaseAsync
        /// checks this before opening any order.
        /// </summary>
        public bool IsAvailable => _steam.IsAvailable && _steam.IsOverlayEnabled;

        private Callback<MicroTxnAuthorizationResponse_t> _authCallback;

        /// <summary>Orders that someone is currently waiting on in AwaitAuthorizationAsync.</summary>
        private readonly Dictionary<ulong, UniTaskCompletionSource<bool>> _waiting = new Dictionary<ulong, UniTaskCompletionSource<bool>>();
        /// <summary>
        /// Answers that arrived while a purchase was in flight but before anyone called
        /// AwaitAuthorizationAsync for them.
        /// </summary>
        private readonly Dictionary<ulong, bool> _early = new Dictionary<ulong, bool>();
        /// <summary>
        /// Decides whether an unmatched answer is stashed in _early or raised at once as late.
        /// </summary>
        private int _purchasesInFlight;

        /// <summary>
        /// Receives the order id and whether it was authorized, for answers nobody awaited, either
        /// straight from the callback or deferred until in-flight purchases finish.
        /// </summary>
        public event Action<ulong, bool> OnLateAuthorization;

        public SteamMicroTxnSystem(SteamSystem steam) { _steam = steam; }

        public async UniTask Initialize()
        {
            // Without Steam no callback is registered; PurchaseAsync returns Unavailable in that
            // state.
            if (!_steam.IsAvailable) return;
            _authCallback = Callback<MicroTxnAuthorizationResponse_t>.Create(OnAuthorization);
            await UniTask.CompletedTask;
        }

        public async UniTask Shutdown()
        {
            _authCallback?.Dispose();
            _authCallback = null;
            // A cancelled waiter's catch filter sees the caller's token uncancelled, so it returns
            // null and the purchase reports TimedOut.
            foreach (var tcs in _waiting.Values) tcs.TrySetCanceled();
            _waiting.Clear();
            _early.Clear();
            OnLateAuthorization = null;
            await UniTask.CompletedTask;
        }

        /// <summary>The request the system sends the server, for custom order pipelines.</summary>
        public SteamPurchaseRequest CreateRequest()
        {
            string country = string.Empty;
            if (_steam.IsAvailable)
            {
                // A null country from Steam becomes empty, matching the unavailable case.
                country = SteamUtils.GetIPCountry() ?? string.Empty;
            }
            return new SteamPurchaseRequest(_steam.SteamId, _steam.AppId, ToIsoLanguage(_steam.GameLanguage), country);
        }

        /// <summary>
        /// Runs a whole purchase.
        ///
        /// openOrder asks the server to open the order and returns its order id, or 0 when it
        /// could not be opened.
        ///
        /// finalizeOrder asks the server to complete the order once the player has authorized it,
        /// and its result is handed back in the purchase result.
        /// </summary>
        public async UniTask<SteamPurchaseResult<T>> PurchaseAsync<T>(
            Func<SteamPurchaseRequest, CancellationToken, UniTask<ulong>> openOrder,
            Func<ulong, CancellationToken, UniTask<T>> finalizeOrder,
            CancellationToken ct = default,
            float authorizationTimeoutSeconds = DefaultAuthorizationTimeoutSeconds)
        {
            if (openOrder == null) throw new ArgumentNullException(nameof(openOrder));
            if (finalizeOrder == null) throw new ArgumentNullException(nameof(finalizeOrder));
            if (!IsAvailable)
            {
                GameLogger.Warning(_steam.IsAvailable
                    ? "The Steam overlay is disabled for this game, so the purchase dialog cannot open."
                    : "Steam is not running; no purchase can start.", SystemId);
                return new SteamPurchaseResult<T>(SteamPurchaseStatus.Unavailable);
            }

            // Counted before the order opens, so an answer that arrives while openOrder is still
            // awaiting the server lands in _early instead of being raised as late.
            _purchasesInFlight++;
            try
            {
                ulong orderId;
                try
                {
                    orderId = await openOrder(CreateRequest(), ct);
                }
                catch (OperationCanceledException)
                {
                    // Caller cancellation propagates instead of becoming OrderFailed; the finally
                    // still decrements the count.
                    throw;
                }
                catch (Exception e)
                {
                    GameLogger.Error("The server could not open the Steam order.", e, SystemId);
                    return new SteamPurchaseResult<T>(SteamPurchaseStatus.OrderFailed);
                }
                // The order id 0 means the server did not open the order; the result's OrderId
                // stays 0.
                if (orderId == 0ul)
                {
                    return new SteamPurchaseResult<T>(SteamPurchaseStatus.OrderFailed);
                }

                // A null result becomes TimedOut and false becomes Canceled; cancellation of ct
                // throws out of PurchaseAsync.
                var authorized = await AwaitAuthorizationAsync(orderId, ct, authorizationTimeoutSeconds);
                if (authorized == null) return new SteamPurchaseResult<T>(SteamPurchaseStatus.TimedOut, orderId);
                if (!authorized.Value) return new SteamPurchaseResult<T>(SteamPurchaseStatus.Canceled, orderId);

                // Cancellation is ignored from here on: the player has already authorized the order.
                try
                {
                    var value = await finalizeOrder(orderId, CancellationToken.None);
                    return new SteamPurchaseResult<T>(SteamPurchaseStatus.Completed, orderId, value);
                }
                catch (Exception e)
                {
                    GameLogger.Error($"Order {orderId} was authorized but the server could not finalize it.", e, SystemId);
                    // The order id is kept in the result so the caller can retry finalizing later.
                    return new SteamPurchaseResult<T>(SteamPurchaseStatus.DidNotComplete, orderId);
                }
            }
            finally
            {
                _purchasesInFlight--;

                // Deliver answers that came during purchases but were never waited for.
                if (_purchasesInFlight == 0 && _early.Count > 0)
                {
                    // Copied and cleared before invoking, so a handler that touches _early cannot
                    // disturb the loop or receive the same answer twice.
                    var pending = new List<KeyValuePair<ulong, bool>>(_early);
                    _early.Clear();
                    foreach (var kv in pending) OnLateAuthorization?.Invoke(kv.Key, kv.Value);
                }
            }
        }

        /// <summary>Returns true/false, or null if the authorization never arrived within the timeout.</summary>
        public async UniTask<bool?> AwaitAuthorizationAsync(ulong orderId, CancellationToken ct = default, float timeoutSeconds = DefaultAuthorizationTimeoutSeconds)
        {
            // A stashed answer is consumed once and returned at once, with no waiter registered
            // and no timeout.
            if (_early.TryGetValue(orderId, out var early)) { _early.Remove(orderId); return early; }
            // Only one waiter per order id; a second concurrent call fails here instead of
            // replacing the first source.
            if (_waiting.ContainsKey(orderId)) throw new InvalidOperationException($"Order {orderId} is already being waited on.");

            var tcs = new UniTaskCompletionSource<bool>();
            _waiting[orderId] = tcs;

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // For example, 600 cancels the linked source after ten minutes; the caller's token can
            // still end the wait earlier.
            if (timeoutSeconds > 0f) linked.CancelAfterSlim(TimeSpan.FromSeconds(timeoutSeconds));

            try
            {
                // The linked token ends the await without completing tcs, which the finally then
                // discards.
                return await tcs.Task.AttachExternalCancellation(linked.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached for timeouts and for Shutdown's cancellation; when the caller's own
                // token fired, the filter lets the exception propagate instead.
                GameLogger.Warning($"No answer for order {orderId} within {timeoutSeconds:0}s.", SystemId);
                return null;
            }
            finally
            {
                // Removing the entry lets a later answer for this id go to _early or
                // OnLateAuthorization, and lets the id be awaited again.
                _waiting.Remove(orderId);
            }
        }

        private void OnAuthorization(MicroTxnAuthorizationResponse_t cb)
        {
            // Answers for other app ids are ignored.
            if (cb.m_unAppID != _steam.AppId) return;
            var orderId = cb.m_ulOrderID;
            // The authorized flag arrives as a number; any nonzero value counts as authorized.
            var authorized = cb.m_bAuthorized != 0;
            // A registered waiter takes priority, then the stash during purchases, otherwise the
            // late event fires immediately.
            if (_waiting.TryGetValue(orderId, out var tcs)) tcs.TrySetResult(authorized);
            else if (_purchasesInFlight > 0) _early[orderId] = authorized;
            else OnLateAuthorization?.Invoke(orderId, authorized);
        }

        /// <summary>Steam's own language name to the ISO 639-1 code MicroTxn expects.</summary>
        public static string ToIsoLanguage(string steamLanguage)
        {
            // Unknown names, and null, fall back to "en"; both Chinese variants give "zh",
            // "brazilian" gives "pt" and "latam" gives "es".
            switch (steamLanguage)
            {
                case "arabic":    return "ar";
                case "bulgarian": return "bg";
                case "schinese":  return "zh";
                case "tchinese":  return "zh";
                case "czech":     return "cs";
                case "danish":    return "da";
                case "dutch":     return "nl";
                case "finnish":   return "fi";
                case "french":    return "fr";
                case "german":    return "de";
                case "greek":     return "el";
                case "hungarian": return "hu";
                case "indonesian": return "id";
                case "italian":   return "it";
                case "japanese":  return "ja";
                case "koreana":   return "ko";
                case "norwegian": return "no";
                case "polish":    return "pl";
                case "portuguese": return "pt";
                case "brazilian":  return "pt";
                case "romanian":  return "ro";
                case "russian":   return "ru";
                case "spanish":   return "es";
                case "latam":     return "es";
                case "swedish":   return "sv";
                case "thai":      return "th";
                case "turkish":   return "tr";
                case "ukrainian": return "uk";
                case "vietnamese": return "vi";
                default:          return "en";
            }
        }
    }
}
