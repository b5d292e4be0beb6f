/*
 * Keeps a stack of inactive instances of one prefab under a parent transform, so they can be
 * reused instead of instantiated each time. The constructor prewarms the stack. Get pops a free
 * instance or creates one, then places and activates it, and Return deactivates it and pushes it
 * back. A live count rises on each creation and falls when a destroyed instance turns up on the
 * stack, and it is checked against the cap; a cap of zero or less means no limit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    public sealed class ObstaclePool<T> where T : Component
    {
        private readonly T _prefab;
        private readonly Transform _parent;
        private readonly int _maxCap;
        private readonly Stack<T> _free = new();
        private int _liveCount;
        /// <summary>
        /// Set on the first refusal at the cap and never cleared, so the cap warning is logged once
        /// per pool.
        /// </summary>
        private bool _warnedAtCap;

        public ObstaclePool(T prefab, Transform parent, int prewarmCount, int maxCap)
        {
            _prefab = prefab;
            _parent = parent;
            _maxCap = maxCap;

            // A null prefab leaves the pool empty; Prewarm and Get both check it again and then do
            // nothing or return null.
            if (_prefab == null)
            {
                Debug.LogWarning($"[ObstaclePool<{typeof(T).Name}>] Prefab null — havuz devre dışı, tüm Get() null döner.");
                return;
            }

            Prewarm(prewarmCount);
        }

        public void Prewarm(int n)
        {
            if (_prefab == null)
            {
                return;
            }

            for (int i = 0; i < n; i++)
            {
                // Stops early at the cap, so prewarming 5 with a cap of 3 leaves 3 free instances.
                if (_maxCap > 0 && _liveCount >= _maxCap)
                {
                    break;
                }

                T instance = CreateInstance();
                if (instance == null)
                {
                    break;
                }

                instance.gameObject.SetActive(false);
                _free.Push(instance);
            }
        }

        public T Get(Vector3 pos, Quaternion rot)
        {
            if (_prefab == null)
            {
                return null;
            }

            T instance = null;
            while (_free.Count > 0)
            {
                T candidate = _free.Pop();
                if (candidate != null)
                {
                    instance = candidate;
                    break;
                }

                // Destroyed from outside — treat as already-gone.
                _liveCount--;
            }

            if (instance == null)
            {
                // Only reached with an empty stack; a destroyed entry popped above has already
                // lowered the count, which lets a replacement be created here.
                if (_maxCap > 0 && _liveCount >= _maxCap)
                {
                    if (!_warnedAtCap)
                    {
                        _warnedAtCap = true;
                        Debug.LogWarning($"[ObstaclePool<{typeof(T).Name}>] Havuz kapasitesi doldu ({_maxCap}) — Get() null döndü.");
                    }

                    return null;
                }

                instance = CreateInstance();
                if (instance == null)
                {
                    return null;
                }
            }

            instance.transform.SetPositionAndRotation(pos, rot);
            instance.gameObject.SetActive(true);
            return instance;
        }

        public void Return(T instance)
        {
            // A returned instance is inactive, so returning the same one twice pushes it only
            // once; an instance deactivated by other code is also never taken back.
            if (instance == null || !instance.gameObject.activeSelf)
            {
                return;
            }

            instance.gameObject.SetActive(false);
            _free.Push(instance);
        }

        private T CreateInstance()
        {
            T instance = Object.Instantiate(_prefab, _parent);
            _liveCount++;
            return instance;
        }
    }
}
