using System;
using System.Globalization;
using System.Threading.Tasks;
using TalbeRen.Backend.Auth;
using TalbeRen.Cosmetics;
using UnityEngine;

namespace TalbeRen.Backend
{
    /// <summary>
    /// Oyun açılışında tek instance: API client'ı kurar, platform kimliğiyle login olur,
    /// profili çekip CurrencyStore/CosmeticStore'u hidrate eder. Inventory UI ve ödül
    /// ekranları bu statik alanları dinler (<see cref="CurrencyStore.OnChanged"/>,
    /// <see cref="CosmeticStore.OnChanged"/>, <see cref="Online"/>).
    ///
    /// Sahnede sadece bir kez olmalı. Instance varsa ikincisi kendini yok eder,
    /// hidrasyon ikinci kez tetiklenmez.
    /// </summary>
    [DisallowMultipleComponent]
    public class BackendBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake only; a later copy destroys itself before touching Api or
        /// starting another InitAsync.
        /// </summary>
        public static BackendBootstrap Instance { get; private set; }
        /// <summary>
        /// RegisterAsync and LoginAsync create this on demand if Awake has not run yet. Awake
        /// always replaces it with a fresh client, so a token held by an earlier instance is
        /// dropped.
        /// </summary>
        public static FartTogetherApi Api { get; private set; }

        /// <summary>Maç başına tek UUID.</summary>
        public static string CurrentMatchId { get; private set; } = Guid.NewGuid().ToString();

        private static bool _online;
        /// <summary>
        /// Filled by ImportSession from the settings load and read back by ExportSession when
        /// settings are saved.
        /// </summary>
        private static Save.SessionData _session;

        public static bool Online
        {
            get => _online;
            private set
            {
                _online = value;
                // Oturum düşünce eski ismin UI'da kalmasını önle.
                if (!value) DisplayName = null;
            }
        }
        /// <summary>Sunucudaki player.displayName.</summary>
        public static string DisplayName { get; private set; }
        /// <summary>
        /// Never null; "" means no known user.
        /// </summary>
        public static string Username { get; private set; } = "";

        /// <summary>Yeni oyun turu için UUID üret.</summary>
        public static void BeginNewMatch() => CurrentMatchId = Guid.NewGuid().ToString();

        /// <summary>
        /// Kullanıcı adı + parola ile kayıt. Sadece API'ye gider — oturum
        /// açmaz; kayıt sonrası ayrı olarak <see cref="LoginAsync"/> çağrılmalı.
        /// Başarı → null; aksi halde yerelleştirilmiş hata metni.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> RegisterAsync(string username, string password)
        {
            if (Api == null) Api = new FartTogetherApi();
            var r = await Api.RegisterAsync(username, password);
            // A null result means a transport or parse failure, or an empty body. LastError is set
            // in the first two cases and stays null for an empty body.
            if (r == null)
                return Api.LastError != null
                    ? ObveRa.Localization.Loc.Get("auth.error.server", ("error", Api.LastError))
                    : ObveRa.Localization.Loc.Get("backend.error.register_failed");
            // The server answered but refused the registration; its message is shown when present.
            if (!r.succeeded)
                return string.IsNullOrEmpty(r.message)
                    ? ObveRa.Localization.Loc.Get("backend.error.register_failed")
                    : ObveRa.Localization.Loc.Get("auth.error.server", ("error", r.message));
            return null;
        }

        /// <summary>
        /// Kullanıcı adı + parola ile login ve profil hidrasyonu. Oturumu
        /// kaydeder (<see cref="SaveSession"/>); sonraki açılışta
        /// <see cref="InitAsync"/> aynı oturumu geri alır.
        /// Başarı → null; aksi halde yerelleştirilmiş hata metni.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> LoginAsync(string username, string password)
        {
            if (Api == null) Api = new FartTogetherApi();
            var resp = await Api.LoginUsernameAsync(username, password);
            // A reply without an access token leaves Token untouched, so the reply's own token is
            // checked; an earlier Token cannot count.
            if (resp == null || resp.token == null || string.IsNullOrEmpty(resp.token.accessToken))
                return Api.LastError != null
                    ? ObveRa.Localization.Loc.Get("auth.error.server", ("error", Api.LastError))
                    : ObveRa.Localization.Loc.Get("backend.error.login_failed");

            var profile = await Api.GetProfileAsync();
            if (profile == null)
            {
                // The token is dropped so a failed profile fetch does not leave a token behind
                // while Online is still false.
                Api.ClearToken();
                return Api.LastError != null
                    ? ObveRa.Localization.Loc.Get("auth.error.server", ("error", Api.LastError))
                    : ObveRa.Localization.Loc.Get("backend.error.profile_fetch_failed");
            }

            // Online is set after hydration because setting it to false would wipe the DisplayName
            // that HydrateStores has just set.
            HydrateStores(profile);
            Online = true;
            Username = username;
            _session = new Save.SessionData
            {
                token = Api.Token,
                expiration = resp.token != null ? resp.token.expiration : "",
                username = username
            };
            // This only queues a "session" save; the data written is whatever ExportSession
            // returns at that point.
            SaveSession();
            return null;
        }

        /// <summary>
        /// Çıkış: token'ı temizle, Online false'a çek, hem CurrencyStore hem CosmeticStore
        /// offline default'lara dön ve kayıtlı oturumu sil.
        /// </summary>
        public static void Logout()
        {
            Api?.ClearToken();
            Online = false;
            Username = "";
            CurrencyStore.SetOffline();
            // Unlike GoOffline, logout also resets the offline currency placeholder.
            CurrencyStore.ResetOfflinePlaceholder();
            CosmeticStore.SetOffline();
            // With _session null, ExportSession returns null on the next save, so no session is
            // kept.
            _session = null;
            SaveSession();
        }

        // Oturum Settings.json'da tutulur — PlayerPrefs'in eski pp_auth_* anahtarları
        // yalnız tek seferlik taşıma girdisi.

        // Kayıtlı token'ın süresi dolmuşsa sunucuya gitmeden bilinir; 1 dk marj bırakılır.
        private static bool IsSavedTokenExpired()
        {
            // An empty or unparsable expiration returns false, and the server decides instead.
            // Times without an offset are taken as UTC. For example, with an expiry of 12:00 UTC
            // the token counts as expired from 11:59.
            var expiration = _session?.expiration;
            if (string.IsNullOrEmpty(expiration)) return false;
            return DateTime.TryParse(expiration, CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var exp)
                   && DateTime.UtcNow >= exp.AddMinutes(-1);
        }

        /// <summary>
        /// Clears only the token and expiration. The username stays, so ExportSession still keeps
        /// the session for it.
        /// </summary>
        private static void ClearSavedSession()
        {
            Api?.ClearToken();
            if (_session != null)
            {
                _session.token = null;
                _session.expiration = null;
                SaveSession();
            }
        }

        private static void SaveSession()
        {
            TalbeRen.Settings.SettingsSaveScheduler.Request("session");
        }

        /// <summary>Kaydedilecek oturum; token da kullanıcı adı da yoksa null.</summary>
        internal static Save.SessionData ExportSession()
        {
            // A session holding only a username is still exported, so the name survives a cleared
            // token.
            return (_session != null && (!string.IsNullOrEmpty(_session.token) || !string.IsNullOrEmpty(_session.username)))
                ? _session
                : null;
        }

        /// <summary>Yüklenen oturumu uygular; null = kayıt yok.</summary>
        internal static void ImportSession(Save.SessionData d)
        {
            _session = d;
            Username = string.IsNullOrEmpty(d?.username) ? "" : d.username;
        }

        /// <summary>Tek seferlik göç: PlayerPrefs'te bekleyen eski oturum verisini döndürür ve kaynakta siler.</summary>
        internal static Save.SessionData TakeLegacyPlayerPrefs()
        {
            // Only the token or user key triggers migration; an expiration key on its own is
            // ignored and left in place.
            if (!PlayerPrefs.HasKey(TokenKey) && !PlayerPrefs.HasKey(UserKey)) return null;
            var kayit = new Save.SessionData
            {
                token = PlayerPrefs.GetString(TokenKey, ""),
                expiration = PlayerPrefs.GetString(ExpKey, ""),
                username = PlayerPrefs.GetString(UserKey, "")
            };
            // The keys are deleted before returning, so migration runs at most once. The caller
            // must store the returned data or it is lost.
            PlayerPrefs.DeleteKey(TokenKey);
            PlayerPrefs.DeleteKey(ExpKey);
            PlayerPrefs.DeleteKey(UserKey);
            PlayerPrefs.Save();
            return kayit;
        }

        /// <summary>
        /// async void lets InitAsync run across frames after Awake returns. Exceptions that escape
        /// InitAsync are not observed by any caller.
        /// </summary>
        private async void Awake()
        {
            if (Instance != null) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Api = new FartTogetherApi();
            await InitAsync();
        }

        private const string TokenKey = "pp_auth_token";
        private const string UserKey = "pp_auth_user";
        private const string ExpKey = "pp_auth_exp";
        // Ayarların (kayıtlı oturum dahil) yüklenmesi için en fazla bu kadar beklenir.
        private const float SessionWaitSeconds = 15f;

        private async Task InitAsync()
        {
            // Local study mode skips the settings wait and every network call.
            if (StudyLocalMode.Enabled)
            {
                GoOffline();
                return;
            }

            // Sets Online to false up front, which also clears any DisplayName before login
            // starts.
            Online = false;
            // CanLogin only checks that CustomerId is non-empty.
            if (!BackendConfig.CanLogin)
            {
                Debug.Log("[Backend] customerId ayarlı değil — OFFLINE (yerel PlayerPrefs).");
                GoOffline();
                return;
            }

            // Oturum kaydı SettingsPersistenceSystem üzerinden gelir; _session buna göre dolar.
            if (!await Save.SettingsPersistenceSystem.WaitUntilLoadedAsync(SessionWaitSeconds))
                Debug.LogWarning($"[Backend] Settings did not load within {SessionWaitSeconds:0}s — starting without the saved session.");

            // If settings did not load in time, _session may still be null and this is "".
            var savedToken = _session?.token ?? "";

            // Ölmüş bir token'ı boşuna gönderme — aşağıdaki platform-login denemesine geç.
            if (!string.IsNullOrEmpty(savedToken) && IsSavedTokenExpired())
            {
                Debug.Log("[Backend] saklı token süresi dolmuş — sunucuya gidilmeden temizlendi.");
                ClearSavedSession();
                savedToken = "";
            }

            if (!string.IsNullOrEmpty(savedToken))
            {
                Api.SetToken(savedToken);
                var restored = await Api.GetProfileAsync();
                if (restored != null)
                {
                    HydrateStores(restored);
                    Online = true;
                    // On this path Username comes from the saved session, not from the server
                    // profile.
                    Username = _session?.username ?? "";
                    Debug.Log($"[Backend] ONLINE (saklı oturum: {Username}). coins={restored.wallet?.coins ?? 0}");
                    return;
                }
                // Token eski/geçersiz — temizle, platform login ile denemeye devam et.
                ClearSavedSession();
            }

            IPlatformAuth auth = PlatformAuthFactory.Create();

            bool ok = false;
            // An exception from platform auth is treated the same as a false result.
            try { ok = await auth.AuthenticateAsync(Api); }
            catch (Exception e) { Debug.LogWarning("[Backend] login exception: " + e.Message); }

            if (!ok || !Api.HasToken)
            {
                Debug.LogWarning("[Backend] " + auth.Name + " login başarısız — OFFLINE. " + Api.LastError);
                GoOffline();
                return;
            }

            // On the platform path Username is left as loaded from the saved session.
            var profile = await Api.GetProfileAsync();
            if (profile == null)
            {
                Debug.LogWarning("[Backend] /profile/me başarısız — OFFLINE. " + Api.LastError);
                GoOffline();
                return;
            }

            HydrateStores(profile);
            Online = true;
            Debug.Log($"[Backend] ONLINE ({auth.Name}). coins={profile.wallet?.coins ?? 0}");
        }

        /// <summary>Her iki store'u da offline default'lara çek.</summary>
        private static void GoOffline()
        {
            // The offline currency placeholder is kept here; only Logout resets it.
            Online = false;
            CurrencyStore.SetOffline();
            CosmeticStore.SetOffline();
        }

        /// <summary>
        /// Profile/me gövdesini CurrencyStore + CosmeticStore'a uygular.
        /// </summary>
        private static void HydrateStores(FartTogetherApi.ProfileResponse profile)
        {
            DisplayName = profile.player?.displayName;
            // A missing wallet hydrates as 0 coins and 0 diamonds.
            CurrencyStore.Hydrate(profile.wallet?.coins ?? 0, profile.wallet?.diamonds ?? 0);

            // Each entry is a (slot, itemId) pair. A null inventory gives an empty list, which
            // still hydrates the store.
            var inv = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>();
            if (profile.inventory != null)
                foreach (var it in profile.inventory)
                    inv.Add(new System.Collections.Generic.KeyValuePair<int, int>(it.slot, it.itemId));

            var loadout = LoadoutToArray(profile.loadout);
            CosmeticStore.Hydrate(inv, loadout);
        }

        private static int[] LoadoutToArray(FartTogetherApi.LoadoutResponse l)
        {
            // Always 11 entries in this fixed index order. Reordering changes which slot each id
            // lands in. A null loadout gives all zeros.
            var a = new int[11];
            if (l == null) return a;
            a[0] = l.hatId;
            a[1] = l.robeId;
            a[2] = l.boatSkinId;
            a[3] = l.characterId;
            a[4] = l.characterSkinId;
            a[5] = l.characterPaletteId;
            a[6] = l.clothingId;
            a[7] = l.profileIconId;
            a[8] = l.boatTypeId;
            a[9] = l.boatPaletteId;
            a[10] = l.boatAccessoryId;
            return a;
        }
    }
}
