using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;
using UnityEngine;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Steam Timeline — game modes, tooltips, events and phases marked on the recording of the play session.
    ///
    /// There is nothing to call before using it: its calls simply belong to the session Steam is already recording.
    ///
    /// Everything here is a no-op when Steam is absent.
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamTimelineSystem : IGameSystem
    {
        /// <summary>The highest priority passed on to Steam — anything above it is clamped.</summary>
        public const uint MaxPriority = 1000;

        public string SystemId => "SteamTimelineSystem";

        public bool IsAvailable => _steam.IsAvailable;

        /// <summary>Whether a game phase is currently open; phase tags and attributes are ignored otherwise.</summary>
        public bool IsInPhase { get; private set; }

        private readonly SteamSystem _steam;

        public SteamTimelineSystem(SteamSystem steam)
        {
            _steam = steam;
        }

        public UniTask Initialize()
        {
            return UniTask.CompletedTask;
        }

        #region Modes

        /// <summary>
        /// What the player is doing right now.
        /// </summary>
        public void SetMode(SteamTimelineMode mode)
        {
            if (!IsAvailable)
                return;

            ETimelineGameMode m;
            switch (mode)
            {
                case SteamTimelineMode.Playing: m = ETimelineGameMode.k_ETimelineGameMode_Playing; break;
                case SteamTimelineMode.Staging: m = ETimelineGameMode.k_ETimelineGameMode_Staging; break;
                case SteamTimelineMode.LoadingScreen: m = ETimelineGameMode.k_ETimelineGameMode_LoadingScreen; break;
                // Menus and any other value map to Menus.
                default: m = ETimelineGameMode.k_ETimelineGameMode_Menus; break;
            }

            SteamTimeline.SetTimelineGameMode(m);
        }

        #endregion

        #region Tooltips

        /// <summary>
        /// A note placed on the timeline, which stays until cleared. Useful for noting what is currently on screen.
        /// </summary>
        public void SetTooltip(string text, float offsetSeconds = 0f)
        {
            if (IsAvailable)
                SteamTimeline.SetTimelineTooltip(text ?? string.Empty, offsetSeconds);
        }

        public void ClearTooltip(float offsetSeconds = 0f)
        {
            if (IsAvailable)
                SteamTimeline.ClearTimelineTooltip(offsetSeconds);
        }

        #endregion

        #region Instantaneous events

        /// <summary>
        /// A point in time, for something that takes no time at all — a crash, a duel won, an achievement unlocked.
        /// For something with a duration, <see cref="AddRangeEvent"/>/<see cref="StartRangeEvent"/> is the better fit.
        /// </summary>
        /// <param name="icon">One of the built-in icons, e.g. <c>"steam_marker"</c>, which is also used when none is given.</param>
        public ulong AddEvent(string title, string description, string icon, uint priority = 0,
            float offsetSeconds = 0f, SteamTimelineClip clip = SteamTimelineClip.None)
        {
            if (!IsAvailable)
                return 0;

            TimelineEventHandle_t handle = SteamTimeline.AddInstantaneousTimelineEvent(
                title ?? string.Empty, description ?? string.Empty, icon ?? "steam_marker",
                ClampPriority(priority), offsetSeconds, ToSteamClip(clip));
            return handle.m_TimelineEventHandle;
        }

        /// <summary>
        /// Something that lasted <paramref name="durationSeconds"/>, clamped to at most 600 seconds.
        /// </summary>
        /// <param name="offsetSeconds">Where the range begins, relative to now.</param>
        public ulong AddRangeEvent(string title, string description, string icon, float durationSeconds,
            uint priority = 0, float offsetSeconds = 0f, SteamTimelineClip clip = SteamTimelineClip.None)
        {
            if (!IsAvailable)
                return 0;

            TimelineEventHandle_t handle = SteamTimeline.AddRangeTimelineEvent(
                title ?? string.Empty, description ?? string.Empty, icon ?? "steam_marker",
                ClampPriority(priority), offsetSeconds, Mathf.Clamp(durationSeconds, 0f, 600f),
                ToSteamClip(clip));
            return handle.m_TimelineEventHandle;
        }

        /// <summary>
        /// A range that stays open until ended with <see cref="EndRangeEvent"/>, for an action whose length is not known up front.
        /// </summary>
        public ulong StartRangeEvent(string title, string description, string icon, uint priority = 0,
            float offsetSeconds = 0f, SteamTimelineClip clip = SteamTimelineClip.None)
        {
            if (!IsAvailable)
                return 0;

            TimelineEventHandle_t handle = SteamTimeline.StartRangeTimelineEvent(
                title ?? string.Empty, description ?? string.Empty, icon ?? "steam_marker",
                ClampPriority(priority), offsetSeconds, ToSteamClip(clip));
            return handle.m_TimelineEventHandle;
        }

        public void EndRangeEvent(ulong handle, float offsetSeconds = 0f)
        {
            if (!IsAvailable || handle == 0)
                return;
            SteamTimeline.EndRangeTimelineEvent(new TimelineEventHandle_t(handle), offsetSeconds);
        }

        /// <summary>For an event that no longer applies.</summary>
        public void RemoveEvent(ulong handle)
        {
            if (!IsAvailable || handle == 0)
                return;
            SteamTimeline.RemoveTimelineEvent(new TimelineEventHandle_t(handle));
        }

        #endregion

        #region Phases

        /// <summary>
        /// Starts a game phase, optionally with an id, closed with <see cref="EndPhase"/>.
        /// </summary>
        public void StartPhase(string phaseId = null)
        {
            if (!IsAvailable)
                return;

            SteamTimeline.StartGamePhase();
            if (!string.IsNullOrEmpty(phaseId))
                SteamTimeline.SetGamePhaseID(phaseId);

            // IsInPhase tracks only phases opened through this class; a second StartPhase opens
            // another phase and leaves the flag true.
            IsInPhase = true;
        }

        public void EndPhase()
        {
            // Without an open phase this does nothing, so ending twice does no harm.
            if (!IsAvailable || !IsInPhase)
                return;

            SteamTimeline.EndGamePhase();
            IsInPhase = false;
        }

        /// <summary>A tag on the open phase, within a group; ignored outside a phase.</summary>
        public void AddPhaseTag(string name, string icon, string group, uint priority = 0)
        {
            if (IsAvailable && IsInPhase)
                SteamTimeline.AddGamePhaseTag(name ?? string.Empty, icon ?? "steam_marker", group ?? string.Empty, ClampPriority(priority));
        }

        /// <summary>
        /// Sets the value of a named attribute on the open phase; ignored outside a phase.
        /// </summary>
        public void SetPhaseAttribute(string group, string value, uint priority = 0)
        {
            if (IsAvailable && IsInPhase)
                SteamTimeline.SetGamePhaseAttribute(group ?? string.Empty, value ?? string.Empty, ClampPriority(priority));
        }

        /// <summary>Opens the overlay at a phase by its id.</summary>
        public void OpenOverlayToPhase(string phaseId)
        {
            if (IsAvailable && !string.IsNullOrEmpty(phaseId))
                SteamTimeline.OpenOverlayToGamePhase(phaseId);
        }

        public void OpenOverlayToEvent(ulong handle)
        {
            if (IsAvailable && handle != 0)
                SteamTimeline.OpenOverlayToTimelineEvent(new TimelineEventHandle_t(handle));
        }

        static uint ClampPriority(uint priority)
        {
            // Values above the maximum are clamped, for example 5000 becomes 1000; lower ones pass
            // unchanged.
            return priority > MaxPriority ? MaxPriority : priority;
        }

        static ETimelineEventClipPriority ToSteamClip(SteamTimelineClip clip)
        {
            switch (clip)
            {
                case SteamTimelineClip.Standard: return ETimelineEventClipPriority.k_ETimelineEventClipPriority_Standard;
                case SteamTimelineClip.Featured: return ETimelineEventClipPriority.k_ETimelineEventClipPriority_Featured;
                // None and any unlisted value map to None, so by default nothing is clipped.
                default: return ETimelineEventClipPriority.k_ETimelineEventClipPriority_None;
            }
        }

        #endregion
    }
}
