using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Tek-atım tekne VFX örnekleri için küçük havuz (ör. <see cref="BoatSplashFx"/>).
    ///
    /// Boşta bekleyen örnekler yeniden konumlanıp içlerindeki tüm partikül sistemleri
    /// <see cref="ParticleSystem.Clear"/> + <see cref="ParticleSystem.Play"/> ile baştan oynatılır.
    /// Havuz doluysa havuz dışı bir örnek Instantiate edilip süre sonunda Destroy edilir.
    /// Süresi dolan örnekler <see cref="Tick"/> ile pasife alınır.
    /// </summary>
    internal sealed class BoatVfxPool
    {
        private const int MinCapacity = 1;
        private const float NoScale = 0f;

        private readonly GameObject _prefab;
        private readonly Vector3 _prefabScale;
        private readonly int _max;
        private readonly Transform _container;

        private readonly GameObject[] _go;
        private readonly ParticleSystem[][] _systems;
        private readonly float[] _returnAt;
        private readonly bool[] _active;
        /// <summary>
        /// Slots 0 to _count-1 have been created. _count only grows, up to _max, until Dispose
        /// resets it.
        /// </summary>
        private int _count;

        public BoatVfxPool(GameObject prefab, int max, string containerName)
        {
            _prefab = prefab;
            _prefabScale = prefab != null ? prefab.transform.localScale : Vector3.one;
            // There is at least one slot, even when max is 0 or negative.
            _max = Mathf.Max(MinCapacity, max);

            _go = new GameObject[_max];
            _systems = new ParticleSystem[_max][];
            _returnAt = new float[_max];
            _active = new bool[_max];

            _container = new GameObject(string.IsNullOrEmpty(containerName) ? "BoatVfxPool" : containerName).transform;
            // The container sits at the origin with unit scale, so a pooled instance's local scale
            // is also its world scale.
            _container.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        /// Verilen konumda bir örnek gösterir ve `lifetime` saniye sonra havuza geri alınmak üzere işaretler.
        /// `uniformScale <= 0` prefab'ın kendi ölçeğini korur.
        public void Spawn(Vector3 position, Quaternion rotation, float uniformScale, float lifetime)
        {
            if (_prefab == null) return;

            // Expiry uses Time.time, so it follows scaled game time.
            float now = Time.time;

            // 1) Boşta bekleyen bir örnek varsa yeniden kullan.
            for (int i = 0; i < _count; i++)
            {
                // The first inactive slot is reused before any new instance is made.
                if (_active[i]) continue;
                if (_go[i] == null) continue;        // dışarıdan silinmiş
                Reactivate(i, position, rotation, uniformScale, now + lifetime);
                return;
            }

            // 2) Havuzda yer varsa yeni örnek oluştur.
            if (_count < _max)
            {
                int idx = _count++;
                GameObject go = Object.Instantiate(_prefab, position, rotation, _container);
                go.transform.localScale = ResolveScale(uniformScale);
                _go[idx] = go;
                _systems[idx] = go.GetComponentsInChildren<ParticleSystem>(true);
                _active[idx] = true;
                _returnAt[idx] = now + lifetime;
                return;
            }

            // 3) Havuz dolu: havuz dışı örnek, süre sonunda silinir.
            GameObject extra = Object.Instantiate(_prefab, position, rotation);
            extra.transform.localScale = ResolveScale(uniformScale);
            // The overflow copy is not under the container and not tracked. Its delayed Destroy
            // removes it after lifetime seconds, whether or not Dispose runs.
            Object.Destroy(extra, lifetime);
        }

        /// Süresi dolan örnekleri pasife alır; kullanan bileşen her frame çağırır.
        public void Tick()
        {
            float now = Time.time;
            for (int i = 0; i < _count; i++)
            {
                if (!_active[i]) continue;
                // An instance destroyed from outside releases its active flag here.
                if (_go[i] == null) { _active[i] = false; continue; }
                if (now < _returnAt[i]) continue;

                // Süresi doldu — pasife al, yeniden kullanılmayı beklesin.
                _active[i] = false;
                // The instance is kept as an inactive child for reuse, not destroyed.
                _go[i].SetActive(false);
            }
        }

        /// Havuzdaki tüm örnekleri ve container'ı yok eder.
        public void Dispose()
        {
            for (int i = 0; i < _count; i++)
            {
                if (_go[i] != null) Object.Destroy(_go[i]);
            }

            if (_container != null) Object.Destroy(_container.gameObject);
            // Destroy is deferred to the end of the frame. Resetting _count leaves Tick with no
            // slots to visit.
            _count = 0;
        }

        private Vector3 ResolveScale(float uniformScale)
        {
            // A value of 0 or less keeps the prefab scale captured at construction. A value of 1.5
            // gives (1.5, 1.5, 1.5).
            return uniformScale > NoScale ? Vector3.one * uniformScale : _prefabScale;
        }

        private void Reactivate(int i, Vector3 position, Quaternion rotation, float uniformScale, float returnAt)
        {
            GameObject go = _go[i];
            var t = go.transform;
            t.SetPositionAndRotation(position, rotation);
            t.localScale = ResolveScale(uniformScale);

            _active[i] = true;
            _returnAt[i] = returnAt;
            // The object is activated before Play, because particle systems on an inactive object
            // do not play.
            if (!go.activeSelf) go.SetActive(true);

            // Eski partikülleri temizleyip baştan oynat.
            var systems = _systems[i];
            if (systems == null) return;
            for (int s = 0; s < systems.Length; s++)
            {
                var ps = systems[s];
                if (ps == null) continue;
                // Clear drops particles left from the previous use, so the effect starts fresh.
                ps.Clear();
                ps.Play();
            }
        }
    }
}
