/*
 * Opens a door once any boat reaches its press trigger, and keeps it open. Awake builds the model:
 * it spawns the door and button models under their anchors, disables animators, and finds the pad
 * node. It also groups nodes by leaf prefix into hidden collider carriers and rotating leaves,
 * each with its own open rotation. Each tick, DoorId sorts all enabled doors by hierarchy path to
 * pick an index into RaceState.DoorPressTick. The host writes the press tick there, and every
 * machine turns it into a local start time. Pose then blends the hinge, the leaves and the pad
 * with a smoothstep.
 */
using System.Collections.Generic;
using ObveRa.Audio;
using ObveRa.Core;
using ObveRa.TalbeRen;
using TalbeRen.Audio;
using TalbeRen.Boats;
using TalbeRen.CameraRig;
using TalbeRen.Juice;
using TalbeRen.Networking;
using TalbeRen.Systems;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Buton-kapı: tuşa BİR tekne girince kapı açılır ve açık kalır; tüm tekneler geçebilir. Basış tick'i
    /// RaceState.DoorPressTick'te replike tutulur (host kaydeder), her makine aynı zamanlamayla animasyonu
    /// oynatır. Kapı kimliği sahnedeki yol sırasından türetilir — tüm istemcilerde aynı.
    ///
    /// FBX modu: kanat düğümleri ad önekiyle bulunur; adında "Col" geçen düğümlerin renderer'ı kapatılıp
    /// mesh sınırlarından BoxCollider eklenir. Animator'lar kapatılır, açılış kod yolundan yapılır; kanadın
    /// açılma yönü görünür mesh merkezinin tuştan uzağa süpürüldüğü işaretten seçilir.
    /// </summary>
    public sealed class ButtonDoorObstacle : PhysicsObstacleBase
    {
        /// <summary>
        /// Holds one rotating node with the closed and open local rotations captured during setup.
        /// Pose slerps between them.
        /// </summary>
        private sealed class Leaf
        {
            public Transform T;
            public Quaternion Closed;
            public Quaternion Open;
        }

        /// <summary>
        /// The hinge and pad below are used when they are assigned. SetupModel may replace the pad
        /// with a node found inside the model.
        /// </summary>
        [Header("Yer tutucu modu")]
        [SerializeField] private Transform _doorHinge;        // kapı dönüş ekseni
        [SerializeField] private Transform _buttonPad;        // basılan tuş

        [Header("Ortak")]
        [SerializeField, Min(0.05f)] private float _animDuration = 0.7f;
        /// <summary>
        /// Opening angle in degrees around Y. The hinge always uses it as given, while FBX leaves
        /// apply it with the sign chosen by OpenSign.
        /// </summary>
        [SerializeField] private float _openAngleY = 90f;
        /// <summary>
        /// At full pose the pad moves this far down in its local space.
        /// </summary>
        [SerializeField] private float _buttonSink = 0.22f;

        /// <summary>Tuş trigger'ı — boşsa tuş hiç basılmaz.</summary>
        [SerializeField] private Collider _pressTrigger;

        [Tooltip("Tuşa basılınca kameranın kapıya baktığı süre (sn; giriş/çıkış geçişleri hariç). Kapı animasyonunu (~0.7 sn) kapsamalı.")]
        [SerializeField, Min(0f)] private float _cameraHoldSeconds = 1.4f;
        [Tooltip("Kapı odağında kameranın kapıya uzaklığı (m). ~12 m: 8 m'lik kapı açıklığı ekrana sığar.")]
        [SerializeField, Min(3f)] private float _cameraDistance = 12f;

        [Header("FBX modeli (boş bırakılırsa yer tutucu modu)")]
        [SerializeField] private GameObject _doorModel;
        [SerializeField] private GameObject _buttonModel;
        [Tooltip("Kanat düğümlerinin ad önekleri (kanat + '_Col...' collider düğümü aynı önekle bulunur).")]
        [SerializeField] private string[] _leafPrefixes = { "GM_3D_Obstacle_Door_L", "GM_3D_Obstacle_Door_R" };
        [Tooltip("Basılan tuş düğümünün TAM adı ('_Part' taban düğümü değil).")]
        [SerializeField] private string _buttonPadNodeName = "GM_3D_Obstacle_Door_Button";
        [Tooltip("Kapı modelinin doğacağı nokta. FBX kapının açıklığı kendi Z ekseninde; prefab'ın geçiş yönüne göre bu noktayı döndürün (ButtonDoor: Y=90). Boşsa bu obje.")]
        [SerializeField] private Transform _doorAnchor;
        [Tooltip("Tuş modelinin doğacağı nokta (PressTrigger bunun üstünde durmalı).")]
        [SerializeField] private Transform _buttonAnchor;

        private readonly List<Leaf> _leaves = new List<Leaf>();

        private Quaternion _doorClosed, _doorOpen;
        private Vector3 _buttonUp, _buttonDown;

        /// <summary>
        /// A value of -1 means not pressed. Otherwise it holds the local time the opening animation
        /// counts from, which may be set in the past for late presses.
        /// </summary>
        private float _pressTime = -1f;
        private int _doorId = -1;
        /// <summary>
        /// Registry count at the time this id was last computed. -1 forces a recompute.
        /// </summary>
        private int _idCount = -1;
        private const float DoorFocusHeight = 2.1f;

        /// <summary>
        /// Shared by all instances. Ids are indices into this list once it is sorted by path.
        /// </summary>
        private static readonly List<ButtonDoorObstacle> Registry = new List<ButtonDoorObstacle>();

        protected override void Awake()
        {
            base.Awake();
            // Runs before the pad caching below because it may reassign the pad, so the up and
            // down positions belong to the node that is actually animated.
            SetupModel();
            if (_doorHinge != null)
            {
                _doorClosed = _doorHinge.localRotation;
                // Multiplying on the left turns the hinge around its parent's Y axis.
                _doorOpen = Quaternion.Euler(0f, _openAngleY, 0f) * _doorClosed;
            }
            if (_buttonPad != null)
            {
                _buttonUp = _buttonPad.localPosition;
                _buttonDown = _buttonUp + Vector3.down * _buttonSink;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!Registry.Contains(this)) Registry.Add(this);
            // Forces this door to rebuild the id ordering on its next DoorId call.
            _idCount = -1; // sıra InstanceID'den bağımsız: path-sıralı
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            Registry.Remove(this);
        }

        private static string PathKey(Transform t)
        {
            var sb = new System.Text.StringBuilder();
            // Walks from the node up to the root and prepends zero-padded sibling indices. A root
            // at index 2, child 0, grandchild 3 gives "00002/00000/00003/", so an ordinal compare
            // follows hierarchy order.
            for (; t != null; t = t.parent) sb.Insert(0, t.GetSiblingIndex().ToString("D5") + "/");
            return sb.ToString();
        }

        private int DoorId()
        {
            // Kayıt sayısı değişince sıra path-sırasından yeniden türetilir — tüm istemcilerde aynı ID'ler.
            if (_idCount != Registry.Count)
            {
                // Sorts a copy of the registry and writes an id and the current count into every
                // door, not only this one. Keys "00001/", "00000/00004/" and "00000/00002/"
                // receive ids 2, 1 and 0.
                var sorted = new List<ButtonDoorObstacle>(Registry);
                sorted.Sort((a, b) => string.CompareOrdinal(PathKey(a.transform), PathKey(b.transform)));
                for (int i = 0; i < sorted.Count; i++) { sorted[i]._doorId = i; sorted[i]._idCount = Registry.Count; }
            }
            return _doorId;
        }

        private void SetupModel()
        {
            // Restores the default prefixes and pad name when the serialized values are empty.
            if (_leafPrefixes == null || _leafPrefixes.Length == 0)
                _leafPrefixes = new[] { "GM_3D_Obstacle_Door_L", "GM_3D_Obstacle_Door_R" };
            if (string.IsNullOrEmpty(_buttonPadNodeName)) _buttonPadNodeName = "GM_3D_Obstacle_Door_Button";

            Transform doorRoot = _doorAnchor != null ? _doorAnchor : transform;
            // A model is spawned only if the anchor has no child with the same name, so an already
            // present model is not duplicated.
            if (_doorModel != null && doorRoot.Find(_doorModel.name) == null)
            {
                var m = Instantiate(_doorModel, doorRoot);
                m.name = _doorModel.name;
                m.transform.localPosition = Vector3.zero;
                m.transform.localRotation = Quaternion.identity;
            }
            if (_buttonModel != null)
            {
                Transform btnRoot = _buttonAnchor != null ? _buttonAnchor : transform;
                if (btnRoot.Find(_buttonModel.name) == null)
                {
                    var m = Instantiate(_buttonModel, btnRoot);
                    m.name = _buttonModel.name;
                    m.transform.localPosition = Vector3.zero;
                    m.transform.localRotation = Quaternion.identity;
                }
            }

            // Kapılar kod yolundan açılır, Animator kapalı.
            foreach (var anim in GetComponentsInChildren<Animator>(true)) anim.enabled = false;

            // Includes inactive children. The first node whose name matches exactly becomes the
            // pad, and if none matches the serialized pad is kept.
            var nodes = GetComponentsInChildren<Transform>(true);
            foreach (var n in nodes)
                if (n.name == _buttonPadNodeName) { _buttonPad = n; break; }

            // Her önek için: adında "Col" geçen düğümler collider olur, diğeri animasyonlu kanattır;
            // aynı önekli tüm düğümler birlikte döner.
            Vector3 away = AwayFromButton();
            foreach (var pre in _leafPrefixes)
            {
                Transform anim = null;
                var carriers = new List<Transform>();
                foreach (var n in nodes)
                {
                    if (!n.name.StartsWith(pre)) continue;
                    // Every node with the prefix is a carrier, collider nodes included, so the
                    // invisible collider rotates together with the visible leaf.
                    carriers.Add(n);
                    if (n.name.IndexOf("Col", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        MakeColliderNode(n);               // görünmez ama katı
                    else
                        anim = n;                          // animasyon kendi düğümünde
                }
                // Without a visible leaf the prefix adds no leaves, although its collider nodes
                // have already been hidden and given colliders.
                if (anim == null) continue;
                // The sign comes from the visible leaf alone and is applied to all of that
                // prefix's carriers.
                float sign = OpenSign(anim, away);
                Quaternion openDelta = Quaternion.Euler(0f, sign * _openAngleY, 0f);
                foreach (var c in carriers)
                    _leaves.Add(new Leaf { T = c, Closed = c.localRotation, Open = openDelta * c.localRotation });
            }
            Debug.Log($"[ButtonDoor] '{name}' setup: leaves={_leaves.Count} pad={_buttonPad != null} " +
                      $"doorModel={_doorModel != null} nodes={nodes.Length}");
        }

        /// <summary>Collider düğümü: renderer gizlenir; collider yoksa mesh sınırlarından bir BoxCollider eklenir.</summary>
        private static void MakeColliderNode(Transform t)
        {
            var r = t.GetComponent<Renderer>();
            if (r != null) r.enabled = false;
            var mf = t.GetComponent<MeshFilter>();
            // Without a mesh the renderer stays hidden but no collider is added, and an existing
            // collider is kept as it is.
            if (mf == null || mf.sharedMesh == null) return;
            if (t.GetComponent<Collider>() != null) return;
            var bc = t.gameObject.AddComponent<BoxCollider>();
            // Mesh bounds are in the node's local space, which matches BoxCollider center and
            // size.
            bc.center = mf.sharedMesh.bounds.center;
            bc.size = mf.sharedMesh.bounds.size;
        }

        private Vector3 AwayFromButton()
        {
            if (_pressTrigger == null) return Vector3.left;
            // The trigger position is flattened onto this object's horizontal plane and negated. A
            // trigger at local (3, 0, 0) gives (-1, 0, 0).
            Vector3 local = transform.InverseTransformPoint(_pressTrigger.transform.position);
            local.y = 0f;
            // Falls back to left when the trigger sits over the center and no direction exists.
            return local.sqrMagnitude < 0.0001f ? Vector3.left : -local.normalized;
        }

        /// <summary>±Y açılışının hangi işaretinin kanadı tuşun tersine süpürdüğü (iki aday karşılaştırılır).</summary>
        private float OpenSign(Transform leaf, Vector3 away)
        {
            // Kanadın görünür merkezi (renderer bounds), pivota göre yatay düzlemde.
            var r = leaf.GetComponent<Renderer>();
            Vector3 pivot = transform.InverseTransformPoint(leaf.position);
            Vector3 center = transform.InverseTransformPoint(r != null ? r.bounds.center : leaf.position) - pivot;
            center.y = 0f;
            // With a 90° angle, a leaf center offset of (0, 0, 2) and away (-1, 0, 0): +90 gives
            // (2, 0, 0) with a dot of -2, and -90 gives (-2, 0, 0) with a dot of 2, so the sign is
            // -1. A tie picks +1.
            float dPos = Vector3.Dot(Quaternion.Euler(0f, _openAngleY, 0f) * center, away);
            float dNeg = Vector3.Dot(Quaternion.Euler(0f, -_openAngleY, 0f) * center, away);
            return dPos >= dNeg ? 1f : -1f;
        }

        protected override void OnTick(int tick, float dt, float time)
        {
            var rs = RaceState.Instance;
            int id = DoorId();
            // The replicated path is used only when the race state exists and the id fits the
            // list. Otherwise the local fallback below runs.
            if (rs != null && id >= 0 && id < rs.DoorPressTick.Count)
            {
                // Only the server writes, and only while the slot is still 0, so the first
                // recorded press tick stays.
                if (rs.IsServerInitialized && rs.DoorPressTick[id] == 0 && IsBoatInTrigger())
                    rs.PressDoor(id, tick); // host kaydeder (replike), 0 → basılan tick
                int pressed = rs.DoorPressTick[id];
                // If the replicated value returns to 0 after a press, the door snaps closed and
                // waits for a new press.
                if (pressed == 0) { if (_pressTime >= 0f) ResetPose(); return; }
                if (_pressTime < 0f)
                {
                    // Basış animasyon süresinden (+0.5 sn) eskiyse (geç bağlanan) animasyon atlanır,
                    // kapı doğrudan açık pozda başlar; değilse animasyon baştan oynar.
                    bool late = time - pressed * dt > _animDuration + 0.5f;
                    // A live press starts from local time, not from the replicated tick.
                    _pressTime = late ? time - _animDuration : time;
                    Debug.Log($"[ButtonDoor] '{name}' id={id} press tick={pressed} (now {tick}) late={late} host={rs.IsServerInitialized}");
                    // Ses/sarsıntı/titreşim yalnız canlı basışta (geç bağlanan eski basışa tekrar ses çalmasın).
                    if (!late) OnPressedFeedback();
                }
            }
            else
            {
                // This local press is never reset.
                if (_pressTime < 0f && IsBoatInTrigger()) { _pressTime = time; OnPressedFeedback(); } // yedek: replike durum yokken yerel
            }
            if (_pressTime < 0f) return;
            float raw = _animDuration <= 0f ? 1f : Mathf.Clamp01((time - _pressTime) / _animDuration);
            // Smoothstep easing: a raw value of 0.25 gives 0.15625 and 0.5 gives 0.5.
            float u = raw * raw * (3f - 2f * raw);
            Pose(u);
        }

        private void OnPressedFeedback()
        {
            // Without a pad the click plays at the obstacle's own position.
            Vector3 padPos = _buttonPad != null ? _buttonPad.position : transform.position;
            Vector3 doorPos = (_doorAnchor != null ? _doorAnchor : transform).position + Vector3.up * DoorFocusHeight;
            Sfx3D.Play(CommonSound.ButtonClick, padPos);
            Sfx3D.Play(CommonSound.DoorCreak, doorPos);
            BoatCameraRig.Shake(0.25f);
            HapticManager.Medium();
            // The camera aims 2.1 m above the door anchor, using the configured hold time and
            // distance.
            BoatCameraRig.FocusOn(doorPos, _cameraHoldSeconds, _cameraDistance);
            var cs = CoreSystemHandler.Instance != null ? CoreSystemHandler.Instance.GetSystem<ConnectionSystem>() : null;
            // The toast is skipped when no core handler or connection system is present.
            cs?.RaiseToast("Kapı açıldı!");
        }

        private void Pose(float u)
        {
            // A u of 0 is closed and 1 is open. The placeholder hinge, the FBX leaves and the pad
            // all follow the same value.
            if (_doorHinge != null) _doorHinge.localRotation = Quaternion.Slerp(_doorClosed, _doorOpen, u);
            for (int i = 0; i < _leaves.Count; i++)
                _leaves[i].T.localRotation = Quaternion.Slerp(_leaves[i].Closed, _leaves[i].Open, u);
            if (_buttonPad != null) _buttonPad.localPosition = Vector3.Lerp(_buttonUp, _buttonDown, u);
        }

        private void ResetPose() { _pressTime = -1f; Pose(0f); }

        private bool IsBoatInTrigger()
        {
            if (_pressTrigger == null) return false;
            // Checks every replicated boat with no host filter, so any machine can detect a press.
            var boats = NetworkBoat.All;
            for (int i = 0; i < boats.Count; i++)
            {
                var b = boats[i];
                if (b == null) continue;
                Vector3 p = b.transform.position;
                // BoxCollider için yerel kutu testi; yüksekliği en az ±2 m'ye genişletilir ki
                // tuşun üstünde yüzen tekne de sayılsın.
                if (_pressTrigger is BoxCollider bc)
                {
                    Vector3 local = _pressTrigger.transform.InverseTransformPoint(p) - bc.center;
                    Vector3 h = bc.size * 0.5f;
                    // A box of size (4, 0.5, 4) has a half height of 0.25, which this raises to 2.
                    h.y = Mathf.Max(h.y, 2f);
                    if (Mathf.Abs(local.x) <= h.x && Mathf.Abs(local.y) <= h.y && Mathf.Abs(local.z) <= h.z) return true;
                }
                else if ((_pressTrigger.ClosestPoint(p) - p).sqrMagnitude < 0.0001f) return true;
            }
            return false;
        }
    }
}
