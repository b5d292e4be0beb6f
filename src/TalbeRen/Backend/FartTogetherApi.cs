/*
 * Wraps the backend's HTTP endpoints as typed async calls. Each public method builds a JSON body
 * from a serializable DTO with JsonUtility, picks the auth or game base URL from BackendConfig,
 * and hands off to SendAsync, which returns the parsed reply or null. A login reply carrying an
 * access token is stored in Token, and later calls made with useBearer attach it. LastError is
 * cleared at the start of every request and filled on a thrown exception, an HTTP failure or a
 * parse error, so callers read it right after a null result.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace TalbeRen.Backend
{
    /// <summary>
    /// FartTogether.Api için ince client.
    /// Sadece oyunun ihtiyaç duyduğu uçlar: Auth, Profile/Wallet/Inventory/Loadout, Shop, Reward, Streams.
    /// Tüm çağrılar Task tabanlıdır ve UnityWebRequest ile yürütülür.
    /// </summary>
    public class FartTogetherApi
    {
        // ---- request/response DTOs (backend camelCase gönderir) ----
        #region DTOs
        [Serializable] public class SteamLoginRequest { public string sessionTicket; }
        /// <summary>
        /// JsonUtility maps public fields by name, so each field name in these DTOs is the JSON key
        /// on the wire; renaming one changes the request, or leaves that reply field at its
        /// default.
        /// </summary>
        [Serializable] public class GoogleLoginRequest { public string idToken; }
        [Serializable] public class EpicLoginRequest { public string idToken; }
        [Serializable] public class AppleLoginRequest { public string identityToken; public string fullName; public string email; }
        [Serializable] public class SlotItemRequest { public int slot; public int itemId; }
        [Serializable] public class RewardRequest { public string matchId; public string mode; public int placement; }

        [Serializable] public class UsernameLoginRequest { public string usernameOrEmail; public string password; }
        [Serializable] public class RegisterRequest
        {
            public string nameSurname;
            public string username;
            public string email;
            public string password;
            public string passwordConfirm;
        }

        [Serializable] public class RegisterResponse
        {
            public string userId;
            public bool succeeded;
            public string message;
        }

        /// <summary>
        /// expiration stays a string here; it is saved with the session and parsed later as UTC.
        /// </summary>
        [Serializable] public class TokenDto { public string accessToken; public string expiration; public string refreshToken; }
        [Serializable] public class LoginResponse
        {
            public TokenDto token;
            public string userId;
            public string customerId;
            public bool isNewUser;
        }

        [Serializable] public class LiveStreamDto
        {
            public string platform;
            public string channelName;
            public string title;
            public string thumbnailUrl;
            public string channelUrl;
            public int viewerCount;
            public string startedAt;
            public string gameName;
        }

        [Serializable] public class LiveStreamListResponse
        {
            public LiveStreamDto[] items;
        }

        [Serializable] public class PlayerDto { public string id; public string displayName; public int matchesPlayed; public int wins; }
        [Serializable] public class WalletDto { public long coins; public long diamonds; }
        [Serializable] public class InventoryItemDto { public int slot; public int itemId; }
        /// <summary>
        /// A field absent from the JSON stays 0 after JsonUtility parsing.
        /// </summary>
        [Serializable] public class LoadoutResponse
        {
            public int hatId;
            public int robeId;
            public int boatSkinId;
            public int characterId;
            public int characterSkinId;
            public int characterPaletteId;
            public int clothingId;
            public int profileIconId;
            public int boatTypeId;
            public int boatPaletteId;
            public int boatAccessoryId;
        }
        [Serializable] public class ProfileResponse
        {
            public PlayerDto player;
            public WalletDto wallet;
            public InventoryItemDto[] inventory;
            public LoadoutResponse loadout;
            public int catalogVersion;
        }
        [Serializable] public class CatalogItemDto { public int slot; public int itemId; public long price; public int currency; }
        [Serializable] public class CatalogResponse { public CatalogItemDto[] items; public int version; }
        [Serializable] public class PurchaseResponse { public long coins; public long diamonds; public bool alreadyOwned; }
        [Serializable] public class RewardResponse { public long coins; public long balance; public bool alreadyRewarded; }
        #endregion

        /// <summary>
        /// Changed only by SetToken, ClearToken or a login reply that has a nonempty access token.
        /// </summary>
        public string Token { get; private set; }
        public bool HasToken => !string.IsNullOrEmpty(Token);

        /// <summary>Elde hazır bir JWT'yi (saklı oturum ya da dev token) set et.</summary>
        public void SetToken(string jwt) { Token = jwt; }
        public void ClearToken() { Token = null; }

        /// <summary>
        /// On an HTTP failure this reads as status code, Unity's error text, then the reply body
        /// after "::", for example a 401 gives "401 &lt;error&gt; :: &lt;body&gt;".
        /// </summary>
        public string LastError { get; private set; }

        // ===================== Auth =====================
        public Task<LoginResponse> LoginSteamAsync(string sessionTicket)
            => LoginAsync("/api/Auth/SteamLogin", JsonUtility.ToJson(new SteamLoginRequest { sessionTicket = sessionTicket }));

        public Task<LoginResponse> LoginGoogleAsync(string idToken)
            => LoginAsync("/api/Auth/GoogleLogin", JsonUtility.ToJson(new GoogleLoginRequest { idToken = idToken }));

        public Task<LoginResponse> LoginEpicAsync(string idToken)
            => LoginAsync("/api/Auth/EpicLogin", JsonUtility.ToJson(new EpicLoginRequest { idToken = idToken }));

        public Task<LoginResponse> LoginAppleAsync(string identityToken, string fullName = null, string email = null)
            => LoginAsync("/api/Auth/AppleLogin", JsonUtility.ToJson(new AppleLoginRequest { identityToken = identityToken, fullName = fullName, email = email }));

        public Task<LoginResponse> LoginUsernameAsync(string usernameOrEmail, string password)
            => LoginAsync("/api/Auth/Login", JsonUtility.ToJson(new UsernameLoginRequest { usernameOrEmail = usernameOrEmail, password = password }));

        public Task<RegisterResponse> RegisterAsync(string username, string password, string nameSurname = null, string email = null)
        {
            if (string.IsNullOrWhiteSpace(email)) email = username + "@farttogether.local";
            if (string.IsNullOrWhiteSpace(nameSurname)) nameSurname = username;
            return SendAsync<RegisterResponse>($"{BackendConfig.AuthApiBaseUrl}/api/Auth/Register", "POST",
                JsonUtility.ToJson(new RegisterRequest
                {
                    nameSurname = nameSurname,
                    username = username,
                    email = email,
                    password = password,
                    passwordConfirm = password
                }), useBearer: false, useCustomerHeader: true);
        }

        /// <summary>
        /// Shared by all login methods: posts to the auth base URL with the customer header and no
        /// bearer token.
        /// </summary>
        private async Task<LoginResponse> LoginAsync(string path, string body)
        {
            var r = await SendAsync<LoginResponse>(BackendConfig.AuthApiBaseUrl + path, "POST", body, useBearer: false, useCustomerHeader: true);
            // A failed or tokenless reply leaves any earlier Token in place, so callers must check
            // the returned token themselves.
            if (r?.token != null && !string.IsNullOrEmpty(r.token.accessToken)) Token = r.token.accessToken;
            return r;
        }

        // ===================== Game API =====================
        public Task<ProfileResponse> GetProfileAsync()
            => SendAsync<ProfileResponse>($"{BackendConfig.GameApiBaseUrl}/api/profile/me", "GET", null, useBearer: true);

        /// <summary>
        /// Game calls pass useBearer, but SendAsync adds the header only when HasToken is true, so
        /// calling these before login sends a request without Authorization instead of failing
        /// locally.
        /// </summary>
        public Task<CatalogResponse> GetCatalogAsync()
            => SendAsync<CatalogResponse>($"{BackendConfig.GameApiBaseUrl}/api/catalog", "GET", null, useBearer: true);

        public Task<PurchaseResponse> PurchaseAsync(int slot, int itemId)
            => SendAsync<PurchaseResponse>($"{BackendConfig.GameApiBaseUrl}/api/shop/purchase", "POST",
                JsonUtility.ToJson(new SlotItemRequest { slot = slot, itemId = itemId }), useBearer: true);

        /// <summary>
        /// The reply is the whole loadout after the change, not just the equipped slot.
        /// </summary>
        public Task<LoadoutResponse> EquipAsync(int slot, int itemId)
            => SendAsync<LoadoutResponse>($"{BackendConfig.GameApiBaseUrl}/api/loadout/equip", "POST",
                JsonUtility.ToJson(new SlotItemRequest { slot = slot, itemId = itemId }), useBearer: true);

        /// <summary>Maç bitimi ekonomi ödülü.</summary>
        public Task<RewardResponse> RewardAsync(string matchId, string mode, int placement)
            => SendAsync<RewardResponse>($"{BackendConfig.GameApiBaseUrl}/api/economy/reward", "POST",
                JsonUtility.ToJson(new RewardRequest { matchId = matchId, mode = mode, placement = placement }), useBearer: true);

        /// <summary>Dil ve bölgeye göre canlı yayın listesi.</summary>
        public Task<LiveStreamListResponse> GetLiveStreamsAsync(string language, string region)
        {
            // A null language or region becomes empty, so GetLiveStreamsAsync(null, "TR") requests
            // "?language=&region=TR".
            string q = "?language=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(language ?? "")
                + "&region=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(region ?? "");
            // Sent with neither a bearer token nor the customer header.
            return SendAsync<LiveStreamListResponse>(
                $"{BackendConfig.GameApiBaseUrl}/api/streams/live{q}",
                "GET", null, useBearer: false);
        }

        // ===================== HTTP (Main thread) =====================
        private async Task<T> SendAsync<T>(string url, string method, string jsonBody, bool useBearer = false, bool useCustomerHeader = false) where T : class
        {
            // Cleared first so an error from an earlier call is never reported for this one.
            LastError = null;
            // The using declaration disposes the request when the method returns, after the reply
            // text has been read.
            using var req = new UnityWebRequest(url, method);
            req.downloadHandler = new DownloadHandlerBuffer();
            // UnityWebRequest.timeout is in seconds; BackendConfig sets it to 15.
            req.timeout = BackendConfig.TimeoutSeconds;

            // GET calls pass a null body, so they get no upload handler and no Content-Type
            // header.
            if (jsonBody != null)
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
                req.SetRequestHeader("Content-Type", "application/json");
            }
            req.SetRequestHeader("Accept", "application/json");
            if (useBearer && HasToken) req.SetRequestHeader("Authorization", "Bearer " + Token);
            // Only the auth calls ask for this header, and it is skipped when CustomerId is empty.
            if (useCustomerHeader && !string.IsNullOrEmpty(BackendConfig.CustomerId))
                req.SetRequestHeader(BackendConfig.CustomerHeaderName, BackendConfig.CustomerId);

            try
            {
                // Awaited through the GetAwaiter extension; exceptions are caught here, while HTTP
                // error statuses are checked through req.result below.
                await req.SendWebRequest();
            }
            catch (Exception e) { LastError = e.Message; Debug.LogWarning($"[FartTogetherApi] {method} {url} threw: {e.Message}"); return null; }

            // Any result other than Success, including a non-2xx status, ends with null and a
            // LastError that carries the status code and reply body.
            if (req.result != UnityWebRequest.Result.Success)
            {
                LastError = $"{(int)req.responseCode} {req.error} :: {req.downloadHandler?.text}";
                Debug.LogWarning($"[FartTogetherApi] {method} {url} -> {LastError}");
                return null;
            }
            string text = req.downloadHandler.text;
            // An empty body returns null while LastError stays null, so callers that test
            // LastError fall back to their generic failure text.
            if (string.IsNullOrEmpty(text)) return null;
            // JsonUtility throws on malformed JSON; fields missing from the JSON are left at their
            // defaults instead of causing an error.
            try { return JsonUtility.FromJson<T>(text); }
            catch (Exception e) { LastError = "parse: " + e.Message; Debug.LogWarning($"[FartTogetherApi] parse {url}: {e.Message} :: {text}"); return null; }
        }
    }
}
