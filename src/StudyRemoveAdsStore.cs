/*
 * Manages ad removal and donations. It reads a signed license cached in PlayerPrefs and refreshes
 * it from the billing backend through StudyFrontEnd.BillingRequest. Purchases go through Unity IAP
 * on iOS and Android, or through a Pix checkout polled on WebGL. Every path ends with a server
 * response whose license envelope goes through Apply, which checks an RSA-SHA256 signature and the
 * account before setting NoAds and the donation total. Each coroutine captures accountGeneration,
 * which AccountChanged bumps, and drops its result if the account changed meanwhile. Changed fires
 * whenever status, price or license state changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;

/// <summary>
/// Loja de suporte. Valores e identificadores vêm da App Store Connect e da
/// Google Play Console, carregados em tempo de execução pela loja oficial.
/// </summary>
public sealed class StudyRemoveAdsStore : MonoBehaviour
{
    /// <summary>
    /// Apply accepts a license only if its productId equals this value, whichever support product
    /// was actually bought.
    /// </summary>
    public const string ProductId = "com.symerex.remove_ads";
    public const string MinimumPrice = "R$ 4,99";
    public const string MinimumLabel = "Valor mínimo: R$ 4,99.";

    /// <summary>
    /// Backing field only; the NoAds getter also reports true on platforms where donations are
    /// disabled.
    /// </summary>
    private bool noAds;

    private readonly Dictionary<string, string> prices = new Dictionary<string, string>();
    private StoreController store;
    private bool ready;
    private bool storeConfigured;
    private bool buyAfterLogin;
    /// <summary>
    /// Incremented on every account switch; coroutines compare their captured copy against it after
    /// each await and stop on mismatch.
    /// </summary>
    private int accountGeneration;
    private bool webConfigured;
    /// <summary>
    /// Kept across retries: a second Pix for the same amount sends the same request id. A new id is
    /// made only when there is none or the amount changed.
    /// </summary>
    private string pixRequestId;
    private int pixRequestAmount;
    /// <summary>
    /// Each PollWebOrder takes a fresh value, so starting a new poll or switching account ends any
    /// older polling loop.
    /// </summary>
    private int webPollVersion;
    /// <summary>
    /// Starts far in the past so the first Buy sees more than 60 seconds since verification and
    /// re-checks the account first.
    /// </summary>
    private float lastVerifiedSession = -999f;

    public static StudyRemoveAdsStore Instance { get; private set; }
    public static event Action Changed;

    public static readonly string[] SupportProducts =
    {
        "com.symerex.donation_499",
        "com.symerex.donation_10",
        "com.symerex.donation_20"
    };
    public static readonly string[] LegacyProducts =
    {
        "com.symerex.remove_ads",
        "com.symerex.support_10",
        "com.symerex.support_20"
    };
    /// <summary>
    /// Used both to fetch products and to pick which orders to validate, so orders for the legacy
    /// ids are validated too.
    /// </summary>
    static readonly string[] AllProducts = SupportProducts.Concat(LegacyProducts).ToArray();
    /// <summary>
    /// Indexed in parallel with SupportProducts and shown until the store reports a localized price
    /// for that product.
    /// </summary>
    public static readonly string[] SuggestedPrices = { MinimumPrice, "R$ 10,00", "R$ 20,00" };
    /// <summary>
    /// Support products are consumable and can be bought repeatedly; the legacy ids are treated as
    /// non-consumable.
    /// </summary>
    public static ProductType ProductKind(string id) => SupportProducts.Contains(id)
        ? ProductType.Consumable
        : ProductType.NonConsumable;
    public int SelectedSupport { get; private set; }
    string selectedProduct => SupportProducts[SelectedSupport];
    /// <summary>
    /// The index must be 0 to 2 to match both arrays. The store's localized price wins over the
    /// suggested one.
    /// </summary>
    public string SupportPrice(int index)
    {
        return prices.TryGetValue(SupportProducts[index], out string price)
            ? price
            : SuggestedPrices[index];
    }
    /// <summary>
    /// Ignored while Busy so the selection cannot change mid-purchase. The index is clamped, e.g. 5
    /// becomes 2 and -1 becomes 0.
    /// </summary>
    public void SelectSupport(int index)
    {
        if (Busy)
        {
            return;
        }
        SelectedSupport = Mathf.Clamp(index, 0, SupportProducts.Length - 1);
        Price = SupportPrice(SelectedSupport);
        Status = "";
        Changed?.Invoke();
    }
    public static bool DonationsEnabledFor(RuntimePlatform platform)
        => platform != RuntimePlatform.IPhonePlayer;
    public static bool DonationsAvailable => DonationsEnabledFor(Application.platform);
    /// <summary>
    /// On iPhone DonationsAvailable is false, so this is always true there regardless of any
    /// license.
    /// </summary>
    public bool NoAds
    {
        get => noAds || !DonationsAvailable;
        private set => noAds = value;
    }
    public long DonationTotalCents { get; private set; }
    public string DonationLabel { get; private set; } = "";
    public string Price { get; private set; } = MinimumPrice;
    public string Status { get; private set; } = "";
    public bool Busy { get; private set; }
    static bool Apple => Application.platform == RuntimePlatform.IPhonePlayer;
    static bool NativeStore => Apple || Application.platform == RuntimePlatform.Android;
    /// <summary>
    /// AddComponent runs Awake immediately, which sets Instance, so the returned value is the new
    /// component. The holder survives scene loads.
    /// </summary>
    public static StudyRemoveAdsStore Ensure()
    {
        if (!Instance)
        {
            var holder = new GameObject("Compra sem anuncios");
            DontDestroyOnLoad(holder);
            holder.AddComponent<StudyRemoveAdsStore>();
        }
        return Instance;
    }
    void Awake()
    {
        Instance = this;
        ReadCachedLicense();
    }
    /// <summary>
    /// Licenses are matched against this id; the front end's billing account wins, otherwise the
    /// last account saved in PlayerPrefs is used.
    /// </summary>
    string Account => StudyFrontEnd.Instance
        ? StudyFrontEnd.Instance.BillingAccountId
        : PlayerPrefs.GetString("Study.Auth.LastAccount", "");
    /// <summary>
    /// Clears every per-account flag, stops pending Pix polling through the version bump, and then
    /// re-reads the cache. A cached license is only applied if its accountId matches the new
    /// Account.
    /// </summary>
    public void AccountChanged()
    {
        accountGeneration++;
        webPollVersion++;
        pixRequestId = null;
        StudyPixCheckout.HideForAccountChange();
        Busy = false;
        Status = "";
        lastVerifiedSession = -999f;
        ready = false;
        NoAds = false;
        DonationTotalCents = 0;
        DonationLabel = "";
        ReadCachedLicense();
        StartCoroutine(RefreshEntitlement(accountGeneration));
    }
    /// <summary>
    /// Passes persist=false because the envelope came from PlayerPrefs already. Any parse failure
    /// leaves ads enabled.
    /// </summary>
    void ReadCachedLicense()
    {
        string saved = PlayerPrefs.GetString("Study.Billing.License", "");
        if (string.IsNullOrEmpty(saved))
        {
            return;
        }
        try
        {
            Apply(JsonUtility.FromJson<Envelope>(saved), false);
        }
        catch { NoAds = false; }
    }
    /// <summary>
    /// Returns true only when the envelope parses, its signature verifies against the public key,
    /// and the license belongs to the current account and ProductId. Any exception counts as
    /// rejection and leaves state untouched.
    /// </summary>
    public bool Apply(Envelope envelope, bool persist = true)
    {
        try
        {
            if (envelope == null)
            {
                return false;
            }
            var key = Resources.Load<TextAsset>("Billing/EntitlementPublicKey");
            if (!key)
            {
                return false;
            }
            var publicKey = JsonUtility.FromJson<PublicKey>(key.text);
            var config = StudyWebConfiguration.Current;
            // Key values from the web configuration, when present, replace the ones bundled in
            // Resources.
            if (config != null)
            {
                publicKey.modulus = config.billingModulus;
                publicKey.exponent = config.billingExponent;
            }
            byte[] payload = Convert.FromBase64String(envelope.payload);
            byte[] signature = Convert.FromBase64String(envelope.signature);
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(publicKey.modulus),
                    Exponent = Convert.FromBase64String(publicKey.exponent)
                });
                // PKCS#1 v1.5 over SHA-256 of the raw payload bytes; nothing from the payload is
                // read before this passes.
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return false;
                }
            }
            var license = JsonUtility.FromJson<License>(Encoding.UTF8.GetString(payload));
            // Rejects licenses issued for another account or product, and negative totals.
            if (license == null || license.accountId != Account || license.productId != ProductId
                || license.donationTotalCents < 0)
            {
                return false;
            }
            NoAds = license.noAds;
            // The donation total is only kept when the license grants no-ads; otherwise it is
            // zeroed and the label becomes empty.
            DonationTotalCents = NoAds ? license.donationTotalCents : 0;
            DonationLabel = FormatDonation(DonationTotalCents);
            if (persist)
            {
                PlayerPrefs.SetString("Study.Billing.License", JsonUtility.ToJson(envelope));
                PlayerPrefs.Save();
            }
            Changed?.Invoke();
            return true;
        }
        catch { return false; }
    }
    [Serializable] public class Envelope { public string payload; public string signature; }
    [Serializable] class License
    {
        public string accountId; public string productId;
        public bool noAds; public long issuedAt;
        public long donationTotalCents;
    }
    [Serializable] class PublicKey { public string modulus; public string exponent; }
    [Serializable] class Response
    {
        public bool ok; public bool storeReady; public bool webStoreReady;
        public bool appleStoreReady; public Envelope license; public string detail;
    }
    [Serializable] class Receipt { public string productId; public string purchaseToken; }
    [Serializable] class AppleReceipt { public string productId; public string transactionId; }
    /// <summary>
    /// Asks the backend for the account's license and store flags, applies the license, and starts
    /// the native store or resumes a saved Pix order. It also finishes a purchase deferred by
    /// login, even when the request failed.
    /// </summary>
    IEnumerator RefreshEntitlement(int generation)
    {
        var menu = StudyFrontEnd.Instance;
        if (!menu)
        {
            yield break;
        }
        Response result = null;
        yield return menu.BillingRequest("/billing/status", "{}", raw =>
        {
            try { result = JsonUtility.FromJson<Response>(raw); }
            catch { /* nulo cai no tratamento abaixo */ }
        });
        // A result for an account that has since been replaced is discarded here.
        if (generation != accountGeneration) { yield break; }
        if (result != null && result.ok)
        {
            lastVerifiedSession = Time.unscaledTime;
            // iOS relies on its own Apple readiness flag; other platforms use storeReady.
            storeConfigured = Apple ? result.appleStoreReady : result.storeReady;
            webConfigured = result.webStoreReady;
            Apply(result.license);
            if (NativeStore && storeConfigured)
            {
                InitializeStore();
            }
            if (Application.platform == RuntimePlatform.WebGLPlayer && webConfigured)
            {
                StartCoroutine(ResumeWebOrder(generation));
            }
        }
        // buyAfterLogin is set when Buy had to send the user to log in; the purchase resumes here
        // if the user can now buy.
        if (buyAfterLogin)
        {
            buyAfterLogin = false;
            if (menu.BillingCanBuy) { Buy(); }
            else { SetStatus("Você pode remover os anúncios quando entrar na sua conta.", false); }
        }
    }
    void SetStatus(string text, bool busy = false)
    {
        Status = text;
        Busy = busy;
        Changed?.Invoke();
    }
    /// <summary>
    /// Checks in order: not busy, platform, store configured, logged in, session verified within 60
    /// seconds, products loaded. Each failing check sets a status or starts the step that is
    /// missing, so the user taps Buy again, or it resumes itself.
    /// </summary>
    public void Buy()
    {
        if (Busy)
        {
            return;
        }
        if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            BuyWeb();
            return;
        }
        if (!NativeStore)
        {
            SetStatus("A loja está disponível nas versões para celular e web.", false);
            return;
        }
        if (!storeConfigured)
        {
            SetStatus("A loja ainda não está disponível nesta versão.", false);
            return;
        }
        var menu = StudyFrontEnd.Instance;
        if (!menu || !menu.BillingCanBuy)
        {
            buyAfterLogin = true;
            StudySupportAds.Ensure().CloseForLogin();
            if (menu) { menu.OpenBillingLogin(); }
            return;
        }
        // Example: verified at 100 s and now 170 s gives 70 > 60, so CheckBeforePurchase
        // re-verifies and then calls Buy again.
        if (Time.unscaledTime - lastVerifiedSession > 60f)
        {
            StartCoroutine(CheckBeforePurchase());
            return;
        }
        // A price entry exists only for support products the store reported as purchasable.
        if (!ready || !prices.ContainsKey(selectedProduct))
        {
            SetStatus("Conectando à loja. Tente novamente em instantes.", false);
            InitializeStore();
            return;
        }
        SetStatus(Apple ? "Confirme a compra na App Store." : "Confirme a compra na Google Play.", true);
        if (Apple)
        {
            // Ties the store order to the account: Apple gets the account id parsed as a Guid,
            // Google gets its SHA-256 hex.
            store.AppleStoreExtendedService?.SetAppAccountToken(Guid.Parse(menu.BillingAccountId));
        }
        else
        {
            store.GooglePlayStoreExtendedService?.SetObfuscatedAccountId(Hash(menu.BillingAccountId));
        }
        store.PurchaseProduct(selectedProduct);
    }
    /// <summary>
    /// Busy is cleared before calling Buy because Buy returns at once while Busy. A successful
    /// refresh has just reset lastVerifiedSession, so the retry passes the 60-second check;
    /// otherwise the user is sent to log in.
    /// </summary>
    IEnumerator CheckBeforePurchase()
    {
        SetStatus("Verificando sua conta...", true);
        yield return RefreshEntitlement(accountGeneration);
        Busy = false;
        if (Time.unscaledTime - lastVerifiedSession < 60f)
        {
            Buy();
        }
        else
        {
            buyAfterLogin = true;
            StudySupportAds.Ensure().CloseForLogin();
            StudyFrontEnd.Instance.OpenBillingLogin();
        }
    }
    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters with the dashes
    /// stripped.
    /// </summary>
    static string Hash(string value)
    {
        using (var sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value)))
                .Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// The first call builds the controller, wires its events, connects and fetches products. Later
    /// calls reuse it and only re-fetch purchases. Exceptions from Connect surface in the catch
    /// because they are awaited inside the try.
    /// </summary>
    async void InitializeStore()
    {
        if (!DonationsAvailable)
        {
            return;
        }
        if (store != null)
        {
            ready = true;
            store.FetchPurchases();
            return;
        }
        try
        {
            store = UnityIAPServices.StoreController();
            store.OnStoreDisconnected += _ => { ready = false; SetStatus("Não foi possível conectar à loja.", false); };
            // Records localized prices only for purchasable support products. ready is true if at
            // least one of them is available.
            store.OnProductsFetched += products =>
            {
                foreach (var p in products)
                {
                    if (SupportProducts.Contains(p.definition.id) && p.availableToPurchase)
                    {
                        prices[p.definition.id] = p.metadata.localizedPriceString;
                    }
                }
                ready = products.Any(p => SupportProducts.Contains(p.definition.id) && p.availableToPurchase);
                Price = SupportPrice(SelectedSupport);
                Changed?.Invoke();
                store.FetchPurchases();
            };
            store.OnProductsFetchFailed += _ => SetStatus("O produto ainda não está disponível na loja.", false);
            // New purchases are validated as pending, so the order is confirmed only after the
            // server accepts it.
            store.OnPurchasePending += order => StartCoroutine(Validate(order, true, accountGeneration));
            store.OnPurchaseFailed += _ => SetStatus("Doação não concluída.", false);
            store.OnPurchaseDeferred += _ => SetStatus("A doação está aguardando confirmação.", false);
            store.OnPurchasesFetchFailed += _ => SetStatus("Não foi possível verificar suas compras. Tente novamente.", false);
            // Confirmed orders are re-validated silently to restore the license; pending ones are
            // validated and confirmed with status messages.
            store.OnPurchasesFetched += orders =>
            {
                bool found = false;
                foreach (var order in orders.ConfirmedOrders)
                {
                    if (order.CartOrdered.Items().Any(item => AllProducts.Contains(item.Product.definition.id)))
                    {
                        found = true;
                        StartCoroutine(Validate(order, false, accountGeneration));
                    }
                }
                foreach (var order in orders.PendingOrders)
                {
                    if (order.CartOrdered.Items().Any(item => AllProducts.Contains(item.Product.definition.id)))
                    {
                        found = true;
                        StartCoroutine(Validate(order, true, accountGeneration));
                    }
                }
                // Clears a leftover status when there is nothing to validate, unless another
                // operation is in progress.
                if (!found && !Busy) { SetStatus("", false); }
            };
            await store.Connect();
            store.FetchProducts(AllProducts
                .Select(id => new ProductDefinition(id, ProductKind(id)))
                .ToList());
        }
        catch
        {
            ready = false;
            SetStatus("A loja está indisponível no momento.", false);
        }
    }
    /// <summary>
    /// Sends the order's transaction id (Apple) or purchase token (Google) to the backend for
    /// verification and applies the returned license. Orders lacking these are skipped silently.
    /// </summary>
    IEnumerator Validate(Order order, bool pending, int generation)
    {
        if (Apple
            ? order.Info.Apple == null || string.IsNullOrEmpty(order.Info.TransactionID)
            : order.Info.Google == null || string.IsNullOrEmpty(order.Info.Google.PurchaseToken))
        {
            yield break;
        }
        if (pending) { SetStatus("Confirmando sua doação...", true); }
        Response result = null;
        // Uses the first item in the cart that matches a known product id.
        string product = order.CartOrdered.Items()
            .First(item => AllProducts.Contains(item.Product.definition.id))
            .Product.definition.id;
        string body = Apple
            ? JsonUtility.ToJson(new AppleReceipt { productId = product, transactionId = order.Info.TransactionID })
            : JsonUtility.ToJson(new Receipt
            {
                productId = product,
                purchaseToken = order.Info.Google.PurchaseToken
            });
        yield return StudyFrontEnd.Instance.BillingRequest(Apple ? "/billing/verify-apple" : "/billing/verify-google", body, raw =>
        {
            try { result = JsonUtility.FromJson<Response>(raw); }
            catch { /* nulo cai no tratamento abaixo */ }
        });
        if (generation != accountGeneration) { yield break; }
        // The store purchase is confirmed only after the signed license is applied and grants
        // no-ads; otherwise a pending order stays unconfirmed.
        if (result != null && result.ok && Apply(result.license) && NoAds)
        {
            if (pending && order is PendingOrder pendingOrder)
            {
                store.ConfirmPurchase(pendingOrder);
            }
            if (pending) { SetStatus("Obrigado pela doação!", false); }
        }
        else if (pending)
        {
            SetStatus("A doação ainda não foi confirmada. Tente novamente em instantes.", false);
        }
    }
    /// <summary>
    /// Formats cents as Brazilian reais with "." grouping: 123456 gives "R$ 1.234,56" and 5 gives
    /// "R$ 0,05". Zero or negative gives "".
    /// </summary>
    public static string FormatDonation(long cents)
    {
        if (cents <= 0)
        {
            return "";
        }
        var info = new System.Globalization.NumberFormatInfo
        {
            NumberGroupSeparator = ".",
            NumberDecimalSeparator = ","
        };
        return "R$ " + (cents / 100).ToString("N0", info) + ","
            + (cents % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Refused while busy or where the native store is not set up. If the controller does not exist
    /// yet, only initialization starts and the user must retry.
    /// </summary>
    public void RestorePurchases()
    {
        if (!NativeStore || !storeConfigured || Busy)
        {
            SetStatus("A loja ainda não está disponível.", false);
            return;
        }
        if (store == null)
        {
            InitializeStore();
            SetStatus("Conectando à loja. Tente novamente em instantes.", false);
            return;
        }
        SetStatus("Verificando suas compras...", true);
        // On success, purchases are re-fetched so orders are validated, and the entitlement is
        // refreshed from the backend.
        store.RestoreTransactions((ok, message) =>
        {
            Busy = false;
            if (ok)
            {
                store.FetchPurchases();
                StartCoroutine(RefreshEntitlement(accountGeneration));
                SetStatus("Compras verificadas nesta conta.", false);
            }
            else
            {
                SetStatus("Não foi possível restaurar agora.", false);
            }
        });
    }
    void OnDestroy() { if (Instance == this) { Instance = null; } }
    /// <summary>
    /// WebGL counterpart of Buy: requires login, resuming after it via buyAfterLogin, and a web
    /// store reported ready by the last status refresh.
    /// </summary>
    void BuyWeb()
    {
        var menu = StudyFrontEnd.Instance;
        if (!menu || !menu.BillingCanBuy)
        {
            buyAfterLogin = true;
            StudySupportAds.Ensure().CloseForLogin();
            if (menu) { menu.OpenBillingLogin(); }
            return;
        }
        if (!webConfigured)
        {
            SetStatus("O pagamento ainda nao esta disponivel. Tente novamente em instantes.", false);
            return;
        }
        StartCoroutine(CreateWebCheckout(accountGeneration));
    }
    [Serializable] class WebCheckoutRequest { public string requestId; public int amountCents; }
    [Serializable] class WebOrderRequest { public string orderId; }
    [Serializable] class WebCheckoutReply
    {
        public bool ok;
        public bool paid;
        public bool sandbox;
        public string orderId;
        public string detail;
        public string qrCode;
        public string qrCodeBase64;
        public string paymentStatus;
        public int amountCents;
        public long expiresAt;
        public Envelope license;
    }
    /// <summary>
    /// Requests a Pix charge for the selected amount, saves its order id per account, shows the QR
    /// code, and then polls for payment.
    /// </summary>
    IEnumerator CreateWebCheckout(int generation)
    {
        SetStatus("Gerando Pix...", true);
        // Cents in the same order as SupportProducts; selection 1 sends 1000.
        int[] values = { 499, 1000, 2000 };
        WebCheckoutReply reply = null;
        if (string.IsNullOrEmpty(pixRequestId) || pixRequestAmount != values[SelectedSupport])
        {
            pixRequestId = Guid.NewGuid().ToString();
            pixRequestAmount = values[SelectedSupport];
        }
        yield return StudyFrontEnd.Instance.BillingRequest("/billing/web/pix",
            JsonUtility.ToJson(new WebCheckoutRequest { requestId = pixRequestId, amountCents = pixRequestAmount }),
            raw =>
        {
            try { reply = JsonUtility.FromJson<WebCheckoutReply>(raw); }
            catch { /* nulo cai no tratamento abaixo */ }
        });
        if (generation != accountGeneration) { yield break; }
        if (reply == null || !reply.ok)
        {
            SetStatus("Nao foi possivel gerar o Pix. Tente novamente.", false);
            yield break;
        }
        // Saving the order id per account lets ResumeWebOrder pick the payment up again after a
        // reload.
        PlayerPrefs.SetString("Study.Billing.WebOrder." + Account, reply.orderId);
        PlayerPrefs.Save();
        bool shown = true;
        try { ShowPix(reply); }
        catch { shown = false; }
        if (!shown)
        {
            SetStatus("Nao foi possivel exibir o QR Code.", false);
            yield break;
        }
        // Busy is false while waiting, so the user can change the selection or start another Pix.
        SetStatus("Aguardando confirmacao do Pix...", false);
        yield return PollWebOrder(reply.orderId, generation);
    }
    /// <summary>
    /// Restores the QR code for a saved order when details come back. It polls the saved order even
    /// if the details request failed.
    /// </summary>
    IEnumerator ResumeWebOrder(int generation)
    {
        string pending = PlayerPrefs.GetString("Study.Billing.WebOrder." + Account, "");
        if (string.IsNullOrEmpty(pending)
            || !StudyFrontEnd.Instance
            || !StudyFrontEnd.Instance.BillingCanBuy)
        {
            yield break;
        }
        WebCheckoutReply reply = null;
        yield return StudyFrontEnd.Instance.BillingRequest(
            "/billing/web/pix/details",
            JsonUtility.ToJson(new WebOrderRequest { orderId = pending }),
            raw =>
        {
            try { reply = JsonUtility.FromJson<WebCheckoutReply>(raw); }
            catch { /* nao confirma sem resposta valida */ }
        });
        if (generation != accountGeneration)
        {
            yield break;
        }
        if (reply != null && reply.ok)
        {
            try { ShowPix(reply); }
            catch { SetStatus("Nao foi possivel restaurar o QR Code.", false); }
        }
        yield return PollWebOrder(pending, generation);
    }
    /// <summary>
    /// Checks every 10 seconds for up to 1800 seconds, about 180 requests. It stops on payment, on
    /// a rejected status, on an account change or when a newer poll starts.
    /// </summary>
    IEnumerator PollWebOrder(string orderId, int generation)
    {
        int version = ++webPollVersion;
        float until = Time.realtimeSinceStartup + 1800;
        while (generation == accountGeneration && version == webPollVersion
            && Time.realtimeSinceStartup < until)
        {
            yield return new WaitForSecondsRealtime(10);
            WebCheckoutReply result = null;
            yield return StudyFrontEnd.Instance.BillingRequest("/billing/web/status",
                JsonUtility.ToJson(new WebOrderRequest { orderId = orderId }), raw =>
            {
                try { result = JsonUtility.FromJson<WebCheckoutReply>(raw); }
                catch { /* verifica novamente depois */ }
            });
            if (generation != accountGeneration || version != webPollVersion) { yield break; }
            if (result != null && result.ok)
            {
                // Any returned license is applied even when unpaid, so entitlement stays in sync
                // with the server.
                bool applied = Apply(result.license);
                // After a confirmed payment the saved order is removed and the request id cleared,
                // so the next Pix gets a new id.
                if (result.paid && applied && NoAds)
                {
                    PlayerPrefs.DeleteKey("Study.Billing.WebOrder." + Account);
                    PlayerPrefs.Save();
                    pixRequestId = null;
                    StudyPixCheckout.Ensure().SetStatus("Pagamento confirmado. Beneficios liberados!");
                    SetStatus("Doacao confirmada. Obrigado!", false);
                    yield break;
                }
                if (result.paymentStatus == "cancelled"
                    || result.paymentStatus == "rejected"
                    || result.paymentStatus == "refunded")
                {
                    StudyPixCheckout.Ensure().SetStatus("Pagamento nao confirmado. Gere outro Pix se quiser tentar novamente.");
                    SetStatus("Pagamento nao confirmado.", false);
                    yield break;
                }
            }
        }
        // Reached when the 30-minute window runs out; the order id stays saved, so a later status
        // refresh resumes polling.
        if (generation == accountGeneration)
        {
            SetStatus("Aguardando aprovacao. Beneficios sao liberados apos a confirmacao.", false);
        }
    }
    /// <summary>
    /// The checkout screen's callback clears the request id and calls BuyWeb, so the new Pix is
    /// requested under a new id.
    /// </summary>
    void ShowPix(WebCheckoutReply reply)
    {
        StudyPixCheckout.Ensure().Show(
            reply.qrCodeBase64, reply.qrCode, reply.amountCents, reply.expiresAt,
            reply.sandbox, () =>
            {
                pixRequestId = null;
                BuyWeb();
            });
    }
}
