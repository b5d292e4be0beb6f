// Stand-in for Unity Playables (UnityEngine.Playables, UnityEngine.Animations): a graph plays one clip onto an Animator's object, sampled each frame (or on Evaluate in manual mode).
using System;
using System.Collections.Generic;
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    /// <summary>
    /// DSPClock is advanced by game time in this stub, not by the audio clock that Unity uses.
    /// </summary>
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }
    public enum PlayState { Paused, Playing }

    // The shared state behind the graph and playable handles.
    internal sealed class Graph
    {
        static readonly List<Graph> s_playing = new List<Graph>();
        internal string name;
        internal bool valid = true, playing;
        internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal readonly List<ClipState> clips = new List<ClipState>();
        internal readonly List<(Animator animator, ClipState source)> outputs = new List<(Animator, ClipState)>();

        static Graph()
        {
            StandInPlayer.OnUpdate += () =>
            {
                foreach (var g in s_playing.ToArray())
                    if (g.valid && g.playing && g.mode != DirectorUpdateMode.Manual)
                        g.Evaluate(g.mode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledDeltaTime : Time.deltaTime);
            };
            StandInPlayer.OnReset += () => s_playing.Clear();
        }

        internal void Play() { playing = true; if (!s_playing.Contains(this)) s_playing.Add(this); }
        internal void Stop() { playing = false; s_playing.Remove(this); }
        internal void Destroy() { Stop(); valid = false; }

        internal void Evaluate(float deltaTime)
        {
            foreach (var c in clips) if (c.playing) c.time += deltaTime * c.speed;
            foreach (var (animator, source) in outputs)
                if (animator != null && source != null && source.clip != null)
                    source.clip.SampleAnimation(animator.gameObject, (float)source.time);
        }
    }

    internal sealed class ClipState
    {
        internal AnimationClip clip;
        internal double time;
        internal double speed = 1;
        internal bool playing = true;
        /// <summary>
        /// Stored but never read, so SetApplyFootIK has no effect on sampling in this stub.
        /// </summary>
        internal bool footIK = true;
    }

    public struct PlayableGraph
    {
        internal Graph graph;

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { graph = new Graph { name = name } };

        public bool IsValid() => graph != null && graph.valid;
        public bool IsPlaying() => IsValid() && graph.playing;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => graph.mode = value;
        public void Play() => graph.Play();
        public void Stop() => graph.Stop();
        public void Destroy() => graph?.Destroy();
        public void Evaluate() => Evaluate(0f);
        public void Evaluate(float deltaTime) => graph.Evaluate(deltaTime);
    }

    public static class AnimationPlayableUtilities
    {
        // Plays the clip on the animator's object with a new graph that advances with game time.
        public static AnimationClipPlayable PlayClip(Animator animator, AnimationClip clip, out PlayableGraph graph)
        {
            graph = PlayableGraph.Create();
            var playable = AnimationClipPlayable.Create(graph, clip);
            AnimationPlayableOutput.Create(graph, "AnimationClip", animator).SetSourcePlayable(playable);
            graph.Play();
            return playable;
        }
    }

    public interface IPlayable { }
    public interface IPlayableOutput { }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        internal ClipState state;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var s = new ClipState { clip = clip };
            graph.graph.clips.Add(s);
            return new AnimationClipPlayable { state = s };
        }

        public bool IsValid() => state != null;
        public void SetTime(double value) => state.time = value;
        public void Play() => state.playing = true;
        public void Pause() => state.playing = false;
        public void SetApplyFootIK(bool value) => state.footIK = value;
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        Graph _graph;
        int _index;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            graph.graph.outputs.Add((target, null));
            return new AnimationPlayableOutput { _graph = graph.graph, _index = graph.graph.outputs.Count - 1 };
        }

        public void SetSourcePlayable(AnimationClipPlayable value) =>
            _graph.outputs[_index] = (_graph.outputs[_index].animator, value.state);
    }
}
