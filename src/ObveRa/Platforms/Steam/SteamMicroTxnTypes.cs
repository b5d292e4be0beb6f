using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// How a SteamMicroTxnSystem purchase ended.
    /// </summary>
    public enum SteamPurchaseStatus
    {
        /// <summary>The player authorized the charge and the finalize step came back.</summary>
        Completed,

        /// <summary>The player did not authorize the charge.</summary>
        Canceled,

        /// <summary>Steam is not running or the overlay is disabled, so no purchase could start.</summary>
        Unavailable,

        /// <summary>The server could not open the order.</summary>
        OrderFailed,

        /// <summary>No answer arrived within the wait.</summary>
        TimedOut,

        /// <summary>
        /// The player authorized, but the finalize request did not come back.
        ///
        /// Do not unlock in this state. Keep the orderId and finish it later.
        /// </summary>
        DidNotComplete,
    }

    /// <summary>
    /// The authorization request SteamMicroTxnSystem hands to its order service.
    /// </summary>
    public readonly struct SteamPurchaseRequest
    {
        /// <summary>64-bit Steam ID of the buyer.</summary>
        public readonly ulong SteamId;

        /// <summary>The game's App ID.</summary>
        public readonly uint AppId;

        /// <summary>ISO 639-1 code, e.g. "en".</summary>
        public readonly string LanguageCode;

        /// <summary>The country Steam reports for the player's IP, e.g. "US"; empty when unknown.</summary>
        public readonly string Country;

        /// <summary>
        /// CreateRequest fills this with ToIsoLanguage output and a country that is never null.
        /// </summary>
        public SteamPurchaseRequest(ulong steamId, uint appId, string languageCode, string country)
        {
            SteamId = steamId;
            AppId = appId;
            LanguageCode = languageCode;
            Country = country;
        }
    }

    /// <summary>What PurchaseAsync returns.</summary>
    public readonly struct SteamPurchaseResult<T>
    {
        /// <summary>
        /// Only Completed means the order was finalized. Canceled, TimedOut and DidNotComplete
        /// still carry the order id.
        /// </summary>
        public readonly SteamPurchaseStatus Status;

        /// <summary>The Steam order id, or 0 when no order was opened.</summary>
        public readonly ulong OrderId;

        /// <summary>
        /// What the finalize step returned. Only meaningful when IsCompleted.
        /// </summary>
        public readonly T Value;

        /// <summary>
        /// This is false for DidNotComplete, so anything unlocked on IsCompleted waits for the
        /// finalize step to return.
        /// </summary>
        public bool IsCompleted => Status == SteamPurchaseStatus.Completed;

        /// <summary>
        /// Unavailable and OrderFailed keep the order id at 0. Value stays default(T) for every
        /// status except Completed.
        /// </summary>
        public SteamPurchaseResult(SteamPurchaseStatus status, ulong orderId = 0UL, T value = default)
        {
            Status = status;
            OrderId = orderId;
            Value = value;
        }
    }
}
