/*
 * Initialize loads each settings key from the store that PuffSaveKeys.IsLocal selects. Where a key
 * has no saved data, it reads legacy PlayerPrefs instead and hands the results to the static
 * owners. Only after everything is loaded does it discard requests queued so far, install Write as
 * the scheduler's writer and flush the migrated keys. Completion is signalled through a static
 * gate that WaitUntilLoadedAsync awaits. Pause, quit and shutdown flush pending writes, and
 * shutdown also detaches the writer.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Save;
using ObveRa.Utils;
using TalbeRen.Backend;
using TalbeRen.Juice;
using TalbeRen.Settings;
using UnityEngine;

namespace TalbeRen.Save
{
    /// <summary>
    /// Loads all settings/data from the save system into their static owners, migrating legacy
    /// PlayerPrefs entries where no saved data exists, and owns the <see cref="SettingsSaveScheduler"/>
    /// write target.
    /// </summary>
    [RequireSystem(typeof(ISaveSystem))]
    public sealed class SettingsPersistenceSystem : IGameSystem, IQuittableSystem, IPausableSystem, IShutdownSystem
    {
        /// <summary>
        /// One-shot gate: TrySetResult ignores repeat completion, and ResetStatics replaces the
        /// gate for each play session.
        /// </summary>
        static UniTaskCompletionSource<bool> s_loaded = new();

        readonly ISaveSystem _save;

        public string SystemId => "SettingsPersistenceSystem";
        public SettingsPersistenceSystem(ISaveSystem save) => _save = save;

        // Reset the one-shot load gate on every play session start.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => s_loaded = new();

        /// <summary>Resolves true once <see cref="Initialize"/> has completed, false if it hasn't before
        /// the timeout elapses. Lets consumers that read settings on enable wait for the async load
        /// instead of applying defaults.</summary>
        public static async UniTask<bool> WaitUntilLoadedAsync(float timeoutSeconds)
        {
            // completed is true only if the load gate finished first. The delay ignores time
            // scale, so a paused game does not stretch it; for example, a 2-second timeout with
            // the load done at 0.5 s gives true.
            var (completed, _) = await UniTask.WhenAny(
                s_loaded.Task,
                UniTask.Delay(TimeSpan.FromSeconds(timeoutSeconds), ignoreTimeScale: true));
            return completed;
        }

        /// <summary>Loads every settings key, then installs the write target and saves any migrated copies.</summary>
        public async UniTask Initialize()
        {
            // Collects keys whose data came from legacy PlayerPrefs, so they can be written to the
            // new store after loading.
            var migrated = new List<string>();
            await LoadGameSettingsAsync(migrated);
            await LoadKeyBindingsAsync(migrated);
            await LoadLanguageAsync(migrated);
            await LoadHapticsAsync(migrated);
            await LoadSessionAsync(migrated);
            // Audio and graphics are applied only after both settings records have been imported.
            GameSettings.ApplyAudio();
            GameSettings.ApplyGraphicsQuality();

            // Drop keys queued before this loader took over.
            SettingsSaveScheduler.DiscardPending();
            // Until this point, Request only collected keys without scheduling a write.
            SettingsSaveScheduler.Writer = Write;
            foreach (var key in migrated) SettingsSaveScheduler.Request(key);
            // The flush writes the migrated keys immediately instead of waiting out the save
            // delay.
            SettingsSaveScheduler.Flush();              // lands the migrated copies
            // If any load throws, this line is never reached and waiters time out with false.
            s_loaded.TrySetResult(true);
        }

        async UniTask LoadGameSettingsAsync(List<string> migrated)
        {
            var settings = await StoreFor(PuffSaveKeys.Settings).LoadAsync<SettingsData>(PuffSaveKeys.Settings);
            var device = await StoreFor(PuffSaveKeys.DeviceSettings).LoadAsync<DeviceSettingsData>(PuffSaveKeys.DeviceSettings);
            if (settings == null || device == null)
            {
                if (GameSettings.HasLegacyPlayerPrefs())
                {
                    GameSettings.ImportLegacyPlayerPrefs();  // loads from legacy PlayerPrefs into the singletons
                    // Only the key whose record is missing is queued for migration, even though
                    // the legacy import covers both.
                    if (settings == null) migrated.Add(PuffSaveKeys.Settings);
                    if (device == null) migrated.Add(PuffSaveKeys.DeviceSettings);
                }
            }
            GameSettings.ImportSettings(settings);
            GameSettings.ImportDevice(device);
        }

        async UniTask LoadKeyBindingsAsync(List<string> migrated)
        {
            var kb = await StoreFor(PuffSaveKeys.KeyBindings).LoadAsync<KeyBindingsData>(PuffSaveKeys.KeyBindings);
            // The legacy import replaces Import only when nothing was saved and legacy keys exist;
            // otherwise Import runs, with null when nothing was saved.
            if (kb == null && KeyBindings.HasLegacyPlayerPrefs())
            {
                KeyBindings.ImportLegacyPlayerPrefs();
                migrated.Add(PuffSaveKeys.KeyBindings);
            }
            else KeyBindings.Import(kb);
        }

        async UniTask LoadLanguageAsync(List<string> migrated)
        {
            var lang = await StoreFor(PuffSaveKeys.Language).LoadAsync<LanguageData>(PuffSaveKeys.Language);
            // The assignment inside the condition keeps the legacy record, so it is both imported
            // and queued; if neither source exists, null is imported.
            if (lang == null && (lang = LanguagePreference.ReadLegacyPlayerPrefs()) != null) migrated.Add(PuffSaveKeys.Language);
            LanguagePreference.Import(lang);
        }

        async UniTask LoadHapticsAsync(List<string> migrated)
        {
            var haptics = await StoreFor(PuffSaveKeys.Haptics).LoadAsync<HapticsData>(PuffSaveKeys.Haptics);
            if (haptics == null && (haptics = HapticManager.ReadLegacyPlayerPrefs()) != null) migrated.Add(PuffSaveKeys.Haptics);
            HapticManager.Import(haptics);
        }

        async UniTask LoadSessionAsync(List<string> migrated)
        {
            var session = await StoreFor(PuffSaveKeys.Session).LoadAsync<SessionData>(PuffSaveKeys.Session);
            if (session == null && (session = BackendBootstrap.TakeLegacyPlayerPrefs()) != null) migrated.Add(PuffSaveKeys.Session);
            BackendBootstrap.ImportSession(session);
        }

        /// <summary>
        /// Loading, saving and deleting all route through this, so a key is read from the same
        /// store it is written to.
        /// </summary>
        ISaveSystem StoreFor(string key) => PuffSaveKeys.IsLocal(key) ? _save.Local : _save;

        /// <summary>Persists each flushed key to its store.</summary>
        void Write(IReadOnlyCollection<string> keys)
        {
            // Each key exports its owner's state at flush time, so several requests for one key
            // produce a single write of the latest values.
            foreach (var key in keys)
            {
                switch (key)
                {
                    case PuffSaveKeys.Settings: Save(key, GameSettings.ExportSettings()); break;
                    case PuffSaveKeys.DeviceSettings: Save(key, GameSettings.ExportDevice()); break;
                    case PuffSaveKeys.KeyBindings: Save(key, TalbeRen.Settings.KeyBindings.Export()); break;
                    case PuffSaveKeys.Haptics: Save(key, HapticManager.Export()); break;
                    case PuffSaveKeys.Language:
                        var lang = LanguagePreference.Export();
                        if (lang != null) Save(key, lang);       // null export = nothing to persist (no player choice yet)
                        break;
                    case PuffSaveKeys.Session:
                        var session = BackendBootstrap.ExportSession();
                        if (session != null) Save(key, session);
                        else StoreFor(key).DeleteAsync(key).Forget();  // logout: delete stale token
                        break;
                    default:
                        // An unknown key is logged and skipped, and the rest of the batch is still
                        // written.
                        GameLogger.Warning($"No writer for save key '{key}' — change not saved.", SystemId); break;
                }
            }
        }

        /// <summary>
        /// Not awaited, and the scheduler has already cleared the key, so a failed write is not
        /// retried.
        /// </summary>
        void Save<T>(string key, T data) => StoreFor(key).SaveAsync(key, data).Forget();

        /// <summary>
        /// Flushing skips the save delay, so pending changes are written before the app pauses or
        /// quits.
        /// </summary>
        public void OnApplicationQuitting() => SettingsSaveScheduler.Flush();
        public void OnPause() => SettingsSaveScheduler.Flush();
        public void OnResume() { }

        public UniTask Shutdown()
        {
            // Flushes first; clearing the writer then unschedules any pending flush, so later
            // requests only collect keys.
            SettingsSaveScheduler.Flush();
            SettingsSaveScheduler.Writer = null;
            return UniTask.CompletedTask;
        }
    }
}
