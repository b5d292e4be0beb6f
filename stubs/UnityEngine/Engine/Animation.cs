// Stand-in for UnityEngine animation: clips keep their length and events, the Animator keeps its parameters and settings; with no animation assets there are no curves to play.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2, Fixed = 1 }

    public class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
    }

    public class Motion : Object { }

    public class AnimationClip : Motion
    {
        [SerializeField] float m_Length;
        [SerializeField] float m_FrameRate = 60f;
        [SerializeField] bool m_Legacy;
        [SerializeField] List<AnimationEvent> m_Events = new List<AnimationEvent>();

        public float length => m_Length;
        public bool legacy { get => m_Legacy; set => m_Legacy = value; }
        public AnimationEvent[] events { get => m_Events.ToArray(); set => m_Events = new List<AnimationEvent>(value ?? new AnimationEvent[0]); }

        // A clip here carries no curves, so sampling leaves the objects as they are.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Avatar : Object
    {
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly HashSet<int> triggers = new HashSet<int>();

        [SerializeField] RuntimeAnimatorController m_Controller;
        [SerializeField] Avatar m_Avatar;

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }
        public Avatar avatar { get => m_Avatar; set => m_Avatar = value; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool fireEvents { get; set; } = true;

        // Unity's parameter hash: the CRC-32 of the name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return unchecked((int)(crc ^ 0xFFFFFFFF));
        }

        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        /// <summary>
        /// The damped overload stores the target value at once and ignores dampTime and deltaTime,
        /// while Unity moves the parameter towards the value over several calls.
        /// </summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);

        /// <summary>
        /// Play does nothing in this stub, while Unity switches the layer to the named state.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void Rebind() { }
        // With no state machine the consumed triggers simply clear.
        public void Update(float deltaTime) => triggers.Clear();
    }
}
