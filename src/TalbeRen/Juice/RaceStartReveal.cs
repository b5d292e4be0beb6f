/*
 * When the cloud option is on, hides boat and pirate mesh renderers as the lobby countdown starts
 * and shows them again with a puff effect. One instance creates itself after scene load and
 * survives scene changes; duplicates destroy themselves. Update polls RaceState every frame. When
 * the countdown starts, BeginReveal collects and hides the renderers, puts a cloud on each boat
 * and shows the boats at once. About one second later, RevealPirates shows the pirates. When the
 * countdown ends or RaceState disappears, ForceShowAll restores everything. The two renderer lists
 * are the state these steps share.
 */
using System.Collections.Generic;
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Players;
using UnityEngine;

namespace TalbeRen.Juice
{
    /// <summary>
    /// Geri sayim acilisini buluttan goster (isteğe bağlı). Varsayılan KAPALI:
    /// SpawnCloud prefabı ToonExplosionEmbers içerdiğinden, açılırsa
    /// "oyuna girer girmez geri sayım başında patlama" gibi görünüyordu.
    /// Açıkken botlar hemen, korsanlar ~1 sn sonra bulutla gösterilir.
    /// </summary>
    [DisallowMultipleComponent]
    public class RaceStartReveal : MonoBehaviour
    {
        [Tooltip("KAPALI (varsayılan): SpawnCloud prefabı ToonExplosionEmbers içerdiğinden geri sayım başında her botta + korsanda PATLAMA gibi görünüyordu (2 bot = 2 patlama, 'oyuna girer girmez patlama' hatası). Açılırsa bot/korsanlar geri sayımda gizlenip bulutla gösterilir.")]
        [SerializeField] private bool _useCloudFx = false;
        [Tooltip("Spawn bulut/toz efekti (AllIn1 Toon Explosion). Tek-atım; _cloudLife sonra yok edilir.")]
        [SerializeField] private GameObject _cloudFx;
        [Tooltip("Bulut efektinin ömrü (sn) — sonra Destroy.")]
        [SerializeField] private float _cloudLife = 2.5f;
        [Tooltip("Bulut ölçeği.")]
        [SerializeField] private float _cloudScale = 1.6f;
        [Tooltip("Botların üstünde bulut yüksekliği (m).")]
        [SerializeField] private float _cloudYOffset = 0.5f;

        // Korsanlar geri sayım başladıktan ~1 sn sonra gösterilir.
        private const float PirateRevealDelay = 1f;

        /// <summary>
        /// Countdown length captured when the reveal starts, never below 1 second; the 3 is
        /// replaced in BeginReveal before it is read.
        /// </summary>
        private float _total = 3f;
        private bool _counting;
        /// <summary>
        /// 3 while pirates are still hidden, 2 after they are revealed, 0 when idle; Update acts
        /// only on 3, so the pirate reveal happens once per countdown.
        /// </summary>
        private int _phase;

        private readonly List<Renderer> _boatR = new List<Renderer>(16);
        private readonly List<Renderer> _pirateR = new List<Renderer>(16);

        private static RaceStartReveal _instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // AfterSceneLoad runs after the scene objects' Awake, so an instance placed in the
            // scene has already registered itself and no second one is made.
            if (_instance != null) return;
            var go = new GameObject("~RaceStartReveal");
            go.AddComponent<RaceStartReveal>();
        }

        private void Awake()
        {
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            // DontDestroyOnLoad only applies to root objects, so a parented instance follows its
            // parent's lifetime.
            if (transform.parent == null) DontDestroyOnLoad(gameObject);

            // If the Resources load also returns null, SpawnCloud does nothing, but renderers are
            // still hidden and shown.
            if (_cloudFx == null) _cloudFx = Resources.Load<GameObject>("Fx/SpawnCloud");

            // Sadece cloud modu aktifse Update çalışsın.
            enabled = _useCloudFx;
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private void Update()
        {
            if (!_useCloudFx) return;

            RaceState rs = RaceState.Instance;
            if (rs == null)
            {
                // If RaceState goes away mid-countdown, everything hidden is shown again so no
                // renderer stays off.
                if (_counting || _boatR.Count > 0 || _pirateR.Count > 0) ForceShowAll();
                return;
            }
            float rem = rs.CountdownRemaining;
            // Yalnızca lobideki geri sayımda bulutla göster.
            bool active = rs.InLobby && rem > 0.01f;

            // Edge-triggered: BeginReveal runs only on the frame the countdown becomes active, and
            // ForceShowAll only on the frame it stops.
            if (active && !_counting) BeginReveal(rem);
            else if (!active && _counting) ForceShowAll();

            // Example: a countdown first seen at 3 s gives _total 3, so pirates appear once rem
            // reaches 2. If it is first seen at 0.5 s, _total is 1 and the threshold 0 is never
            // met while active; the pirates then reappear through ForceShowAll, without a cloud.
            if (_counting && _phase == 3 && rem <= _total - PirateRevealDelay)
            {
                RevealPirates();
                _phase = 2;
            }
        }

        private void BeginReveal(float rem)
        {
            _counting = true;
            _total = Mathf.Max(rem, 1f);
            _phase = 3;            // pirates pending

            CollectRenderers();
            Show(_boatR, false);
            // Pirates stay hidden until RevealPirates; only the boats are switched back on below,
            // after their clouds spawn.
            Show(_pirateR, false);
            var boats = NetworkBoat.All;
            for (int i = 0; i < boats.Count; i++)
                if (boats[i] != null) SpawnCloud(boats[i].transform.position);
            // Botlar bulutla birlikte hemen görünür olsun (gizle→göster aynı karede).
            Show(_boatR, true);
        }

        private void RevealPirates()
        {
            // Searches again at reveal time, including inactive objects, so clouds use current
            // positions; only renderers collected in BeginReveal are switched back on.
            var pirates = FindObjectsByType<PiratePlayer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < pirates.Length; i++)
                if (pirates[i] != null) SpawnCloud(pirates[i].transform.position + Vector3.up * 0.2f);
            Show(_pirateR, true);
        }

        private void ForceShowAll()
        {
            Show(_boatR, true);
            Show(_pirateR, true);
            // Clearing after showing means later Show calls cannot touch these renderers again.
            _boatR.Clear();
            _pirateR.Clear();
            _counting = false;
            _phase = 0;
        }

        private void CollectRenderers()
        {
            _boatR.Clear();
            _pirateR.Clear();

            var boats = NetworkBoat.All;
            for (int i = 0; i < boats.Count; i++)
            {
                NetworkBoat boat = boats[i];
                if (boat == null) continue;
                Renderer[] all = boat.GetComponentsInChildren<Renderer>(true);
                for (int k = 0; k < all.Length; k++)
                {
                    Renderer r = all[k];
                    if (!IsBodyRenderer(r)) continue;
                    // Renderers under a PiratePlayer are left for the pirate list, so a pirate
                    // standing on a boat stays hidden with the pirates.
                    if (r.GetComponentInParent<PiratePlayer>() != null) continue;
                    _boatR.Add(r);
                }
            }

            var pirates = FindObjectsByType<PiratePlayer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < pirates.Length; i++)
            {
                if (pirates[i] == null) continue;
                Renderer[] all = pirates[i].GetComponentsInChildren<Renderer>(true);
                for (int k = 0; k < all.Length; k++)
                {
                    if (IsBodyRenderer(all[k])) _pirateR.Add(all[k]);
                }
            }
        }

        /// <summary>
        /// Keeps only enabled MeshRenderer and SkinnedMeshRenderer components. Effect renderers and
        /// objects whose name starts with "~" are left alone. Skipping disabled renderers means the
        /// later show step never turns on one that was already off.
        /// </summary>
        private static bool IsBodyRenderer(Renderer r)
        {
            if (r == null) return false;
            if (r is ParticleSystemRenderer || r is LineRenderer || r is UnityEngine.VFX.VFXRenderer) return false;
            if (r.transform.name.StartsWith("~")) return false;
            if (!r.enabled) return false;
            return r is MeshRenderer || r is SkinnedMeshRenderer;
        }

        private static void Show(List<Renderer> list, bool visible)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Destroyed renderers compare equal to null and are skipped.
                if (list[i] != null) list[i].enabled = visible;
            }
        }

        private void SpawnCloud(Vector3 pos)
        {
            if (_cloudFx == null) return;
            // RevealPirates adds 0.2 m of its own on top of this offset for pirate clouds.
            GameObject fx = Instantiate(_cloudFx, pos + Vector3.up * _cloudYOffset, Quaternion.identity);
            fx.transform.localScale *= _cloudScale;
            Destroy(fx, _cloudLife);
        }
    }
}
