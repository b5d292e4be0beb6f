using System;
using DG.Tweening;
using UnityEngine;

namespace ObveRa.UI
{
    /// <summary>
    /// Fluent configuration for a UI "burst" animation played by <see cref="UIBurst"/>.
    /// Values are distributed among a variable number of visual items based on the
    /// configured total value, so each prefab item represents a share of the reward.
    /// 
    /// Splitting Rules:
    ///   visualCount = min(maxCount, floor(totalValue))   // at least 1
    ///   itemValue[i] = floor(totalValue / visualCount)
    ///   lastItemValue = totalValue - floor(totalValue / visualCount) * (visualCount - 1)
    /// 
    /// Example (e-coin reward):
    ///   new UIBurstConfig(ecoinPrefab, slot.IconRoot, _ecoinText.transform)
    ///       .SetValue(totalByEcoin)
    ///       .SetScatter()
    ///       .SetFly()
    ///       .OnItemArrived((i, v) => quest.AddEcoin(v))
    ///       .OnComplete(() => onFavoriteArcadeCompleted?.Invoke(slot));
    /// </summary>
    public class UIBurstConfig
    {
        /// <summary>Visual item prefab to spawn (e.g. an e-coin icon).</summary>
        public GameObject Prefab { get; }

        /// <summary>World-space origin where the burst starts (usually the card/slot position).</summary>
        public Transform Origin { get; }

        /// <summary>World-space target the items fly toward (usually the e-coin label position).</summary>
        public Transform Target { get; }

        /// <summary>Total reward value to distribute across the burst.</summary>
        public float TotalValue { get; private set; }

        // ------------------------------------------------------------
        // Visual Count
        // ------------------------------------------------------------

        /// <summary>
        /// Maximum number of visual items to spawn. The active item count is also
        /// capped by <see cref="TotalValue"/> (see <see cref="CalculateVisualCount"/>).
        /// </summary>
        public int MaxCount { get; private set; } = 10;

        // ------------------------------------------------------------
        // Scatter Phase
        // ------------------------------------------------------------

        /// <summary>Radius of the random scatter circle around the origin.</summary>
        public float ScatterRadius { get; private set; } = 250f;

        /// <summary>Duration of each item's scatter animation.</summary>
        public float ScatterDuration { get; private set; } = 0.3f;

        public Ease ScatterEase { get; private set; } = Ease.OutBack;

        // ------------------------------------------------------------
        // Fly Phase
        // ------------------------------------------------------------

        /// <summary>Extra pause between the scatter finishing and the fly phase starting.</summary>
        public float HoldDuration { get; private set; } = 0.05f;

        /// <summary>Duration of each item's flight toward the target.</summary>
        public float FlyDuration { get; private set; } = 0.75f;

        /// <summary>Stagger between each spawned item's flight start.</summary>
        public float FlyStagger { get; private set; } = 0.05f;

        public Ease FlyEase { get; private set; } = Ease.InBack;

        /// <summary>
        /// Optional scale applied while flying. Negative value disables scaling
        /// (the item keeps its prefab scale while travelling).
        /// </summary>
        public float FlyScale { get; private set; } = -1f;

        public Ease FlyScaleEase { get; private set; } = Ease.Linear;

        // ------------------------------------------------------------
        // Spawn / Release
        // ------------------------------------------------------------

        /// <summary>Delay between spawning each visual item (strict sequential spawn).</summary>
        public float SpawnStagger { get; private set; } = 0.05f;

        /// <summary>
        /// Optional random uniform scale applied to each spawned item.
        /// Set both to the same value to disable randomization (default 1).
        /// </summary>
        public float ScaleMin { get; private set; } = 1f;
        public float ScaleMax { get; private set; } = 1f;

        /// <summary>
        /// Scale the item settles into at the target slot (default 0 — a quick "collected" flash).
        /// </summary>
        public float ArrivalScale { get; private set; } = 0f;

        /// <summary>Duration of the arrival flash/settle animation (0 disables it).</summary>
        public float ArrivalScaleDuration { get; private set; } = 0.15f;

        // ------------------------------------------------------------
        // Provider
        // ------------------------------------------------------------

        /// <summary>Parent transform for spawned items (defaults to the origin's parent).</summary>
        public Transform Parent { get; private set; }

        /// <summary>Factory used to spawn items. Defaults to Instantiate(prefab, parent).</summary>
        public Func<GameObject, Transform, GameObject> SpawnFunc { get; private set; }

        /// <summary>Returns an item to the pool/destroys it once it reaches the target.</summary>
        public Action<GameObject> ReleaseFunc { get; private set; }

        /// <summary>Invoked when an item finishes flying. (index, valuePerItem)</summary>
        public Action<int, float> ArriveCallback { get; private set; }

        /// <summary>Invoked when the entire burst finishes.</summary>
        public Action CompleteCallback { get; private set; }

        /// <summary>Invoked right after an item is spawned at the origin. (index)</summary>
        public Action<int> SpawnCallback { get; private set; }

        public UIBurstConfig(GameObject prefab, Transform origin, Transform target)
        {
            Prefab = prefab;
            Origin = origin;
            Target = target;
            // By default, items are placed under the origin's parent, so they appear beside the
            // origin on the same canvas.
            Parent = origin != null ? origin.parent : null;

            // Sensible defaults for UI burst usage; override via source-of-truth setters.
            SpawnFunc = (p, parent) => UnityEngine.Object.Instantiate(p, parent);
            // The default release destroys the item. A pooling setup must swap spawn and release
            // together through SetItemProvider.
            ReleaseFunc = instance => UnityEngine.Object.Destroy(instance);
        }

        // ------------------------------------------------------------
        // Fluent API / Source Of Truth
        // ------------------------------------------------------------

        public UIBurstConfig SetValue(float totalValue)
        {
            // The value is not clamped. Zero and negative totals are handled by
            // CalculateVisualCount and GetItemValue.
            TotalValue = totalValue;
            return this;
        }

        public UIBurstConfig SetMaxCount(int max)
        {
            // Clamped to at least 1, so CalculateVisualCount never returns 0 and GetItemValue
            // never divides by zero.
            MaxCount = Mathf.Max(1, max);
            return this;
        }

        public UIBurstConfig SetParent(Transform parent)
        {
            Parent = parent;
            return this;
        }

        /// <summary>
        /// The radius default here is 100, while the property default is 250, so calling
        /// SetScatter() with no arguments narrows the circle. A radius or duration of zero or below
        /// turns scatter off.
        /// </summary>
        public UIBurstConfig SetScatter(float radius = 100f, float duration = 0.3f,
            Ease ease = Ease.OutBack)
        {
            ScatterRadius = radius;
            ScatterDuration = duration;
            ScatterEase = ease;
            return this;
        }

        public UIBurstConfig SetHold(float duration)
        {
            // A negative hold is treated as no hold.
            HoldDuration = Mathf.Max(0f, duration);
            return this;
        }

        /// <summary>
        /// The duration default here is 0.5, while the property default is 0.75. A stagger of zero
        /// or below launches every item in the same frame.
        /// </summary>
        public UIBurstConfig SetFly(float duration = 0.5f, float stagger = 0.05f,
            Ease ease = Ease.InBack)
        {
            FlyDuration = duration;
            FlyStagger = stagger;
            FlyEase = ease;
            return this;
        }

        /// <summary>
        /// A negative scale keeps the spawn scale during the flight. A scale of 0 shrinks the item
        /// to nothing by the time it arrives.
        /// </summary>
        public UIBurstConfig SetFlyScale(float targetScale, Ease ease = Ease.Linear)
        {
            FlyScale = targetScale;
            FlyScaleEase = ease;
            return this;
        }

        public UIBurstConfig SetSpawnStagger(float delay)
        {
            SpawnStagger = Mathf.Max(0f, delay);
            return this;
        }

        /// <summary>
        /// With min equal to max, the prefab's own scale is kept and not overwritten.
        /// </summary>
        public UIBurstConfig SetScale(float min, float max)
        {
            ScaleMin = min;
            ScaleMax = max;
            return this;
        }

        public UIBurstConfig SetArrivalScale(float scale = 0f, float duration = 0.15f)
        {
            ArrivalScale = scale;
            // Negative durations become 0, which skips the arrival animation.
            ArrivalScaleDuration = Mathf.Max(0f, duration);
            return this;
        }

        public UIBurstConfig SetItemProvider(
            Func<GameObject, Transform, GameObject> spawn,
            Action<GameObject> release)
        {
            // Both delegates are required, so UIBurst can call SpawnFunc without a null check.
            SpawnFunc = spawn ?? throw new ArgumentNullException(nameof(spawn));
            ReleaseFunc = release ?? throw new ArgumentNullException(nameof(release));
            return this;
        }

        public UIBurstConfig OnItemSpawned(Action<int> callback)
        {
            // Callbacks are added, not replaced; calling this twice registers both.
            SpawnCallback += callback;
            return this;
        }

        public UIBurstConfig OnItemArrived(Action<int, float> callback)
        {
            ArriveCallback += callback;
            return this;
        }

        public UIBurstConfig OnComplete(Action callback)
        {
            CompleteCallback += callback;
            return this;
        }

        // ------------------------------------------------------------
        // Internal split rules
        // ------------------------------------------------------------

        /// <summary>
        /// visualCount = min(maxCount, floor(totalValue)) — always at least 1 when
        /// there is a positive total so small rewards still produce a visible burst.
        /// </summary>
        internal int CalculateVisualCount()
        {
            // A zero or negative total still spawns MaxCount items. GetItemValue then gives each
            // of them 0, so the animation plays but adds nothing.
            if (TotalValue <= 0f)
                return MaxCount;

            // Example: a total of 23.7 floors to 23 and is capped at 10 by default; a total of 0.4
            // floors to 0 and is raised to 1, giving a single item worth 0.4.
            int count = Mathf.FloorToInt(TotalValue);
            return Mathf.Clamp(count, 1, MaxCount);
        }

        /// <summary>
        /// itemValue = floor(totalValue / visualCount); the final item absorbs any
        /// remainder so the per-item values always sum back to <see cref="TotalValue"/>.
        /// </summary>
        internal float GetItemValue(int index, int visualCount)
        {
            if (TotalValue <= 0f || visualCount <= 0)
                return 0f;

            // Example: a total of 23 over 10 items gives a base of 2, and the last item gets 23 -
            // 2*9 = 5. Any fraction always goes to the last item: 7.5 over 7 items gives six items
            // of 1 and a last item of 1.5.
            float baseValue = Mathf.Floor(TotalValue / visualCount);

            if (index == visualCount - 1)
                return TotalValue - (baseValue * (visualCount - 1));

            return baseValue;
        }
    }
}
