/*
 * Shows the most-watched live stream as a clickable card. A refresh loop fetches the stream list,
 * picks the entry with the highest viewer count, renders its texts and platform icon, then
 * downloads its thumbnail. When no stream is found, the card is hidden through its CanvasGroup
 * rather than deactivated. The loop runs under a CancellationTokenSource linked to the object's
 * destroy token. It is stopped on disable and restarted on a language change while the card is
 * active. Only one loop exists at a time, because every restart cancels the previous one first.
 */
using System;
using System.Globalization;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Audio;
using ObveRa.Core;
using ObveRa.Localization;
using TalbeRen.Backend;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Menu
{
    /// <summary>
    /// Ana menüdeki canlı yayın kartı — en çok izlenen yayını gösterir;
    /// her 60 sn arka planda yeniler. Yayın yoksa kart gizli kalır (CanvasGroup).
    /// Kartın tamamı tıklanabilir: yayının kendi kanal linkini açar.
    /// </summary>
    public class LiveStreamCard : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Inspector mapping from a platform to its sprite; FindPlatformIcon uses the first entry
        /// whose platform matches.
        /// </summary>
        [Serializable]
        private struct PlatformIcon
        {
            public StreamPlatform Platform;
            public Sprite         Icon;
        }

        /// <summary>
        /// Visibility is driven through alpha, interactable and blocksRaycasts, so the GameObject
        /// stays active while hidden; a null group leaves visibility unchanged.
        /// </summary>
        [SerializeField] private CanvasGroup        _canvasGroup;
        [SerializeField] private RawImage           _thumbnail;
        [SerializeField] private Image              _platformIcon;
        [SerializeField] private TMP_Text           _streamerNameText;
        [SerializeField] private TMP_Text           _streamTitleText;
        [SerializeField] private TMP_Text           _viewerCountText;
        [SerializeField] private PlatformIcon[]     _platformIcons;

        /// <summary>
        /// Measured in unscaled time (ignoreTimeScale), so a paused or slowed game does not stretch
        /// the interval.
        /// </summary>
        private const float REFRESH_INTERVAL_SECONDS = 60f;
        private const int   THUMBNAIL_TIMEOUT_SECONDS = 15;
        /// <summary>Bu eşik ve üstü kompakt "K" ile, altı tam grupla gösterilir.</summary>
        private const int   COMPACT_VIEWER_COUNT_THRESHOLD = 100_000;

        /// <summary>
        /// Null means there is no stream: the card is hidden and clicks are ignored.
        /// </summary>
        private FartTogetherApi.LiveStreamDto _currentStream;
        /// <summary>
        /// Raw, unresolved URL of the last thumbnail request; it is used both to skip
        /// re-downloading the same image and to detect a stale response after the await.
        /// </summary>
        private string                        _thumbnailUrl;
        /// <summary>
        /// Texture owned by this card: it is destroyed when replaced by a newer download and in
        /// OnDestroy.
        /// </summary>
        private Texture2D                     _thumbnailTexture;
        /// <summary>
        /// Linked to destroyCancellationToken, so destroying the object also cancels a running
        /// loop.
        /// </summary>
        private CancellationTokenSource       _refreshCancellation;

        private void Awake()
        {
            // The subscription spans the whole object lifetime, not enable/disable, and is removed
            // in OnDestroy.
            Loc.OnLanguageChanged += HandleLanguageChanged;
        }

        private void OnEnable()
        {
            // Kart şimdilik devre dışı: etkinleşir etkinleşmez kendini kapatır.
            gameObject.SetActive(false);
        }

        private void OnDisable()
        {
            StopRefreshLoop();
        }

        private void OnDestroy()
        {
            Loc.OnLanguageChanged -= HandleLanguageChanged;
            if (_thumbnailTexture != null)
                Destroy(_thumbnailTexture);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // The click sound plays even when the URL is rejected; only absolute http or https
            // URLs are opened, and anything else does nothing.
            if (_currentStream == null) return;

            AudioManager.PlaySound(CommonSound.ButtonClick);
            if (Uri.TryCreate(_currentStream.channelUrl, UriKind.Absolute, out var url) &&
                (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp))
            {
                Application.OpenURL(url.AbsoluteUri);
            }
        }

        // ---------- Refresh ----------

        private void HandleLanguageChanged(string language)
        {
            // Restarting refetches right away with the new language, instead of waiting up to the
            // full interval, and re-formats the viewer count with the new culture.
            if (isActiveAndEnabled)
                RestartRefreshLoop();
        }

        private void RestartRefreshLoop()
        {
            // Cancelling first guarantees the old loop stops before the new one starts, so two
            // loops never write to the card.
            StopRefreshLoop();
            _refreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            RefreshLoopAsync(_refreshCancellation.Token).Forget();
        }

        private void StopRefreshLoop()
        {
            // Safe to call repeatedly: after the first call the field is null and later calls
            // return at once.
            if (_refreshCancellation == null) return;
            _refreshCancellation.Cancel();
            _refreshCancellation.Dispose();
            _refreshCancellation = null;
        }

        private async UniTaskVoid RefreshLoopAsync(CancellationToken cancellationToken)
        {
            // The first refresh happens immediately and the delay comes after it.
            // SuppressCancellationThrow returns true on cancellation, which ends the loop without
            // an exception.
            while (!cancellationToken.IsCancellationRequested)
            {
                await RefreshAsync(cancellationToken);

                if (await UniTask.Delay(TimeSpan.FromSeconds(REFRESH_INTERVAL_SECONDS),
                        ignoreTimeScale: true,
                        delayTiming: PlayerLoopTiming.Update,
                        cancellationToken: cancellationToken).SuppressCancellationThrow())
                    break;
            }
        }

        private async UniTask RefreshAsync(CancellationToken cancellationToken)
        {
            FartTogetherApi.LiveStreamDto topStream = null;

            // Any fetch failure is logged and treated as "no stream", so the card hides instead of
            // the loop dying.
            try
            {
                topStream = await FetchTopStreamAsync();
            }
            catch (Exception error)
            {
                Debug.LogWarning($"[LiveStreamCard] {error.Message}");
            }

            // The fetch does not take the token, so a result that arrives after cancellation is
            // discarded here rather than overwriting the card from a stopped loop.
            if (cancellationToken.IsCancellationRequested) return;

            _currentStream = topStream;
            // Texts are rendered before the thumbnail download, so the card appears with its old
            // or hidden image while the new one loads.
            Render();

            if (_currentStream != null)
                await LoadThumbnailAsync(_currentStream.thumbnailUrl, cancellationToken);
        }

        private static async UniTask<FartTogetherApi.LiveStreamDto> FetchTopStreamAsync()
        {
            // Falls back to a fresh API instance when BackendBootstrap has none.
            var api = BackendBootstrap.Api ?? new FartTogetherApi();
            // For example, with language "tr" and no eligible stream, a second call with an empty
            // language filter is made; with an empty current language, only the first call runs.
            var top = MostViewed(await api.GetLiveStreamsAsync(Loc.CurrentLanguage, ""));

            // Bu dilde yayın yoksa dil filtresi olmadan tekrar dene.
            if (top == null && !string.IsNullOrEmpty(Loc.CurrentLanguage))
                top = MostViewed(await api.GetLiveStreamsAsync("", ""));

            return top;
        }

        private static FartTogetherApi.LiveStreamDto MostViewed(FartTogetherApi.LiveStreamListResponse response)
        {
            // A null response or a null item list yields null, which the caller treats as "no
            // stream".
            if (response?.items == null) return null;

            FartTogetherApi.LiveStreamDto top = null;
            foreach (var stream in response.items)
            {
                // Entries without a channel name are never chosen. Because the comparison is
                // strictly greater, ties keep the earliest entry: counts 50, 120, 120 select the
                // first 120.
                if (stream == null || string.IsNullOrEmpty(stream.channelName)) continue;
                if (top == null || stream.viewerCount > top.viewerCount)
                    top = stream;
            }
            return top;
        }

        private async UniTask LoadThumbnailAsync(string url, CancellationToken cancellationToken)
        {
            // Without a RawImage there is nothing to show, so no download is made.
            if (_thumbnail == null) return;

            if (string.IsNullOrEmpty(url))
            {
                ClearThumbnail();
                return;
            }
            // The same raw URL as the last request keeps the current texture and avoids a new
            // download.
            if (url == _thumbnailUrl) return;

            _thumbnailUrl = url;
            // Eski önizleme varsa yenisi çekilirken görünür kalır; RawImage yalnızca
            // ilk yüklemede gizlenir.
            if (_thumbnailTexture == null)
                _thumbnail.enabled = false;

            // Fills the size placeholders, so ".../{width}x{height}.jpg" becomes
            // ".../640x360.jpg"; URLs without placeholders are used as they are.
            var resolvedUrl = url.Replace("{width}", "640").Replace("{height}", "360");
            using var request = UnityWebRequestTexture.GetTexture(resolvedUrl);
            // UnityWebRequest.timeout is in whole seconds.
            request.timeout = THUMBNAIL_TIMEOUT_SECONDS;
            try
            {
                await request.SendWebRequest().WithCancellation(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Forgetting the URL on cancellation makes the next refresh download it again
                // instead of skipping it as already requested.
                _thumbnailUrl = null;
                return;
            }
            catch (Exception error)
            {
                // Other errors, such as a failed or timed-out request, hide the thumbnail and
                // reset the URL.
                Debug.LogWarning($"[LiveStreamCard] Thumbnail: {error.Message}");
                ClearThumbnail();
                return;
            }
            if (url != _thumbnailUrl) return; // daha yeni bir yenileme bayat olanın önüne geçti

            var texture = DownloadHandlerTexture.GetContent(request);
            // The previous texture is destroyed before replacement so replaced textures do not
            // accumulate.
            if (_thumbnailTexture != null) Destroy(_thumbnailTexture);

            _thumbnailTexture = texture;
            _thumbnail.texture = texture;
            _thumbnail.enabled = true;
        }

        // ---------- Rendering ----------

        private void ClearThumbnail()
        {
            // Resetting the URL makes a later request for the same image download again; the last
            // texture object stays assigned until it is replaced or the card is destroyed.
            _thumbnailUrl = null;
            if (_thumbnail != null) _thumbnail.enabled = false;
        }

        private void Render()
        {
            var hasStream = _currentStream != null;
            // When hidden, the labels keep their previous values; they are only rewritten when a
            // stream exists.
            SetVisible(hasStream);
            if (!hasStream) return;

            SetText(_streamerNameText, _currentStream.channelName);
            SetText(_streamTitleText, _currentStream.title);
            SetText(_viewerCountText, FormatViewerCount(_currentStream.viewerCount));
            RenderPlatformIcon(ParsePlatform(_currentStream.platform));
        }

        private void SetVisible(bool isVisible)
        {
            if (_canvasGroup == null) return;
            _canvasGroup.alpha = isVisible ? 1f : 0f;
            _canvasGroup.interactable = isVisible;
            _canvasGroup.blocksRaycasts = isVisible;
        }

        private void RenderPlatformIcon(StreamPlatform platform)
        {
            if (_platformIcon == null) return;

            var icon = FindPlatformIcon(platform);
            _platformIcon.sprite = icon;
            // A platform with no mapped sprite hides the icon instead of showing a stale one.
            _platformIcon.enabled = icon != null;
        }

        private Sprite FindPlatformIcon(StreamPlatform platform)
        {
            if (_platformIcons == null) return null;

            foreach (var entry in _platformIcons)
            {
                if (entry.Platform == platform)
                    return entry.Icon;
            }
            return null;
        }

        private static StreamPlatform ParsePlatform(string platform)
        {
            // Bilinmeyen bir platform Unknown'a düşer — ikonu gizlenir.
            return Enum.TryParse(platform, ignoreCase: true, out StreamPlatform parsed)
                ? parsed : StreamPlatform.Unknown;
        }

        /// <summary>
        /// Examples: 1,950,000 gives "2M" because "0.#" rounds, and 1,234,567 gives "1.2M". 150,999
        /// gives "150K" because integer division truncates, and 999,999 gives "999K". 99,999 gives
        /// "99,999" or "99.999" depending on the language culture. Negative values fall through to
        /// the grouped branch.
        /// </summary>
        private static string FormatViewerCount(int viewerCount)
        {
            // 1M ve üstü bir ondalıkla ("1.2M"), eşik ve üstü tam "K" ile ("150K"),
            // altı dilin kültürüne göre gruplanarak yazılır.
            return viewerCount switch
            {
                >= 1_000_000 => (viewerCount / 1_000_000f).ToString("0.#", CultureInfo.InvariantCulture) + "M",
                >= COMPACT_VIEWER_COUNT_THRESHOLD => (viewerCount / 1000).ToString(CultureInfo.InvariantCulture) + "K",
                _ => viewerCount.ToString("N0", LanguageCulture()),
            };
        }

        private static CultureInfo LanguageCulture()
        {
            // GetCultureInfo throws for null or unknown culture names; such languages fall back to
            // the invariant culture.
            try { return CultureInfo.GetCultureInfo(Loc.CurrentLanguage); }
            catch (Exception) { return CultureInfo.InvariantCulture; }
        }

        private static void SetText(TMP_Text label, string text)
        {
            // Missing labels are skipped, and null text becomes empty so a previous value is not
            // left behind.
            if (label != null) label.text = text ?? "";
        }
    }
}
