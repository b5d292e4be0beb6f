using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using ObveRa.Utils;
using UnityEngine;

namespace ObveRa.UI
{
    /// <summary>
    /// Plays a UI "burst" animation: a number of visual items scatter out from an
    /// origin point, hold for a moment, then fly toward a target. The splitting
    /// rules, visual counts, and timing values are fully driven by
    /// <see cref="UIBurstConfig"/>.
    /// 
    /// Splitting Rules:
    ///   visualCount = min(maxCount, floor(totalValue))   // at least 1
    ///   itemValue[i] = floor(totalValue / visualCount)
    ///   lastItemValue = totalValue - floor(totalValue / visualCount) * (visualCount - 1)
    /// 
    /// Example (e-coin reward at quest complete):
    ///   new UIBurstConfig(prefab, slot.IconRoot, targetWorldPos)
    ///       .SetValue(totalByEcoin)
    ///       .SetScatter()
    ///       .SetFly()
    ///       .OnItemArrived((i, v) => quest.AddEcoin(v))
    ///       .OnComplete(() => onFavoriteArcadeCompleted?.Invoke(slot));
    /// </summary>
    public static class UIBurst
    {
        /// <summary>
        /// Runs the whole sequence to the end. On cancellation or any other exception, the items
        /// spawned so far are released and the exception is rethrown. CompleteCallback runs only on
        /// success.
        /// </summary>
        public static async UniTask Play(UIBurstConfig config,
            System.Threading.CancellationToken ct = default)
        {
            ValidateConfig(config);

            // Always at least 1, because MaxCount is never below 1.
            int visualCount = config.CalculateVisualCount();
            var items = new List<GameObject>(visualCount);

            try
            {
                // 1) Spawn visual items at the origin, then scatter (concurrent per item).
                for (int i = 0; i < visualCount; i++)
                {
                    // Checked before each spawn, so a cancellation during the stagger stops
                    // further items from appearing.
                    ct.ThrowIfCancellationRequested();

                    var item = SpawnItem(config);
                    items.Add(item);

                    // Each item's scatter runs concurrently (fire-and-forget via DOTween).
                    ScatterItem(config, item);

                    // Fires after this item's scatter tween has started, not after it finishes.
                    config.SpawnCallback?.Invoke(i);

                    // Stagger the spawn slightly for a more "burst" feel.
                    if (i < visualCount - 1 && config.SpawnStagger > 0f)
                        await UniTask.Delay(TimeSpan.FromSeconds(config.SpawnStagger), cancellationToken: ct);
                }

                // Let the scatter finish.
                if (config.ScatterDuration > 0f)
                    await UniTask.Delay(TimeSpan.FromSeconds(config.ScatterDuration), cancellationToken: ct);

                // 2) Hold briefly before flying out.
                if (config.HoldDuration > 0f)
                    await UniTask.Delay(TimeSpan.FromSeconds(config.HoldDuration), cancellationToken: ct);

                // 3) Fly each item to the target (stagger slightly between launches).
                var flyTasks = new List<UniTask>(visualCount);
                // Launches are not awaited one by one, so items overlap in flight. They leave in
                // spawn order, spaced by FlyStagger.
                for (int i = 0; i < visualCount; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    // Every item gets the same floored share except the last one, which takes the
                    // remainder.
                    float value = config.GetItemValue(i, visualCount);
                    int index = i;
                    flyTasks.Add(FlyToTarget(config, items[i], i, value, ct)
                        .ContinueWith(() => { if (index < items.Count) items[index] = null; }));

                    if (i < visualCount - 1 && config.FlyStagger > 0f)
                        await UniTask.Delay(TimeSpan.FromSeconds(config.FlyStagger), cancellationToken: ct);
                }

                await UniTask.WhenAll(flyTasks);
                // By now FlyToTarget has released every item. Clearing the list keeps a throwing
                // CompleteCallback from releasing them a second time in the catch below.
                items.Clear();

                config.CompleteCallback?.Invoke();
            }
            catch (OperationCanceledException)
            {
                CleanupItems(config, items);
                throw;
            }
            catch (System.Exception ex)
            {
                GameLogger.Error($"Animation failed: {ex.Message}", "UIBurst");
                CleanupItems(config, items);
                throw;
            }
        }

        // ------------------------------------------------------------------ helpers

        private static GameObject SpawnItem(UIBurstConfig config)
        {
            // The item is parented first and then placed in world space, so the parent's layout
            // does not shift the start point.
            var item = config.SpawnFunc(config.Prefab, config.Parent);
            item.transform.position = config.Origin.position;

            // Random scale per item, when configured (no-op when min == max).
            if (!Mathf.Approximately(config.ScaleMin, config.ScaleMax))
            {
                float scale = UnityEngine.Random.Range(config.ScaleMin, config.ScaleMax);
                item.transform.localScale = Vector3.one * scale;
            }

            return item;
        }

        private static void ScatterItem(UIBurstConfig config, GameObject item)
        {
            // With no scatter, the item stays at the origin until it flies.
            if (config.ScatterRadius <= 0f || config.ScatterDuration <= 0f)
                return;

            // A random point within the scatter circle around the origin.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * config.ScatterRadius;
            Vector3 scatterTarget = config.Origin.position + new Vector3(offset.x, offset.y, 0f);

            // Linked so the item is released/killed if torn down mid-animation.
            item.transform.DOMove(scatterTarget, config.ScatterDuration)
                         .SetEase(config.ScatterEase)
                         .SetLink(item);
        }

        private static async UniTask FlyToTarget(UIBurstConfig config, GameObject item,
            int index, float value, System.Threading.CancellationToken ct)
        {
            // The target position is read once, here; if the target moves during the flight, the
            // item does not follow it.
            var moveTween = item.transform.DOMove(config.Target.position, config.FlyDuration)
                                          .SetEase(config.FlyEase)
                                          .SetLink(item);

            // Optionally shrink toward a target scale while flying (negative = disabled).
            if (config.FlyScale >= 0f)
            {
                // The scale tween is not awaited. It shares FlyDuration, so it ends together with
                // the move.
                item.transform.DOScale(config.FlyScale, config.FlyDuration)
                              .SetEase(config.FlyScaleEase)
                              .SetLink(item);
            }

            await AwaitTween(moveTween, ct);

            // Item reached the target slot: play the arrival flash/settle, then release.
            config.ArriveCallback?.Invoke(index, value);

            // ArriveCallback has already fired before this settle animation, so counters update
            // when the item lands, not when it vanishes. With the default ArrivalScale of 0, the
            // item shrinks to nothing in 0.15 s before release.
            if (config.ArrivalScaleDuration > 0f)
            {
                await AwaitTween(item.transform.DOScale(config.ArrivalScale, config.ArrivalScaleDuration)
                                               .SetEase(Ease.InQuad)
                                               .SetLink(item), ct);
            }

            config.ReleaseFunc?.Invoke(item);
        }

        private static UniTask AwaitTween(Tween tween, System.Threading.CancellationToken ct)
        {
            // A finished or killed tween would never fire the callbacks below, so it resolves
            // immediately.
            if (tween == null || !tween.IsActive() || tween.IsComplete())
                return UniTask.CompletedTask;

            var tcs = new UniTaskCompletionSource();
            tween.OnComplete(() => tcs.TrySetResult());
            // A kill also resolves the task. Cancelling the token kills the tween, and then this
            // task is cancelled instead of completing normally.
            tween.OnKill(() =>
            {
                if (ct.IsCancellationRequested)
                    tcs.TrySetCanceled(ct);
                else
                    tcs.TrySetResult();
            });

            if (ct.CanBeCanceled)
            {
                ct.Register(() =>
                {
                    if (tween.IsActive())
                        tween.Kill();
                });
            }

            return tcs.Task;
        }

        private static void CleanupItems(UIBurstConfig config, List<GameObject> items)
        {
            // The null check uses Unity's destroyed-object test, so items that are already
            // destroyed are skipped.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i] != null)
                {
                    // Tweens targeting the transform are killed before release, so a pooled item
                    // is not still moved by the old tweens.
                    DOTween.Kill(items[i].transform);
                    config.ReleaseFunc?.Invoke(items[i]);
                }
            }

            items.Clear();
        }

        /// <summary>
        /// SpawnFunc and ReleaseFunc need no check: the constructor sets them, and SetItemProvider
        /// rejects null.
        /// </summary>
        private static void ValidateConfig(UIBurstConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            if (config.Prefab == null)
                throw new ArgumentException("UIBurstConfig.Prefab cannot be null.");
            if (config.Origin == null)
                throw new ArgumentException("UIBurstConfig.Origin cannot be null.");
            if (config.Target == null)
                throw new ArgumentException("UIBurstConfig.Target cannot be null.");
        }
    }
}
