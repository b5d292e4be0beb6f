// Stand-in for the Unity Input System: the action asset, read from and written to Unity's .inputactions JSON format
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Action maps and control schemes. The definition is kept in serialized fields with the asset file's names, so a
    /// copy made by Instantiate rebuilds its own maps (with no overrides and nothing enabled) on first use.
    /// </summary>
    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        [SerializeField, JsonProperty("maps")] internal MapData[] m_MapData = Array.Empty<MapData>();
        [SerializeField, JsonProperty("controlSchemes")] internal SchemeData[] m_SchemeData = Array.Empty<SchemeData>();

        [NonSerialized, JsonIgnore] object m_BuiltFor;
        [NonSerialized, JsonIgnore] List<InputActionMap> m_Maps;
        [NonSerialized, JsonIgnore] List<InputControlScheme> m_Schemes;
        [NonSerialized, JsonIgnore] ReadOnlyArray<InputDevice>? m_Devices;
        [NonSerialized, JsonIgnore] InputBinding? m_BindingMask;

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(Maps.ToArray());

        public ReadOnlyArray<InputControlScheme> controlSchemes
        {
            get { EnsureBuilt(); return new ReadOnlyArray<InputControlScheme>(m_Schemes.ToArray()); }
        }

        /// <summary>The devices the actions read from; null means every device.</summary>
        public ReadOnlyArray<InputDevice>? devices
        {
            get { EnsureBuilt(); return m_Devices; }
            set { EnsureBuilt(); m_Devices = value; InputState.version++; }
        }

        /// <summary>Only bindings matching the mask are used; null means all.</summary>
        public InputBinding? bindingMask
        {
            get { EnsureBuilt(); return m_BindingMask; }
            set { EnsureBuilt(); m_BindingMask = value; InputState.version++; }
        }

        public bool enabled => Maps.Exists(m => m.enabled);

        public void Enable() { foreach (InputActionMap map in Maps) map.Enable(); }
        public void Disable() { foreach (InputActionMap map in Maps) map.Disable(); }

        /// <summary>Finds "Map/Action", a bare action name (first map that has it) or an action id.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            // A null or empty argument gives null here, or an ArgumentException when
            // throwIfNotFound is set; the Input System throws ArgumentNullException for a null
            // argument.
            if (!string.IsNullOrEmpty(actionNameOrId))
            {
                int slash = actionNameOrId.IndexOf('/');
                if (slash > 0)
                    found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
                else
                    foreach (InputActionMap map in Maps)
                        if ((found = map.FindAction(actionNameOrId)) != null) break;
            }
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'.", nameof(actionNameOrId));
            return found;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // A null nameOrId is not rejected here and can match a map whose name is null; the
            // Input System throws ArgumentNullException for a null nameOrId.
            foreach (InputActionMap map in Maps)
                if (string.Equals(map.name, nameOrId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(map.id.ToString(), nameOrId?.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                    return map;
            if (throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}' in '{name}'.", nameof(nameOrId));
            return null;
        }

        public InputControlScheme? FindControlScheme(string name)
        {
            EnsureBuilt();
            foreach (InputControlScheme scheme in m_Schemes)
                if (string.Equals(scheme.name, name, StringComparison.OrdinalIgnoreCase)) return scheme;
            return null;
        }

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            asset.LoadFromJson(json);
            return asset;
        }

        public void LoadFromJson(string json)
        {
            if (m_Maps != null) Disable();
            // Json.NET turns an empty string into null, so empty JSON leaves the asset with no
            // maps or schemes; the Input System throws ArgumentNullException for null or empty
            // JSON.
            var file = JsonConvert.DeserializeObject<FileData>(json) ?? new FileData();
            if (!string.IsNullOrEmpty(file.name)) name = file.name;
            m_MapData = file.maps ?? Array.Empty<MapData>();
            m_SchemeData = file.controlSchemes ?? Array.Empty<SchemeData>();
            m_BuiltFor = null;
        }

        public string ToJson() =>
            JsonConvert.SerializeObject(new FileData { name = name, maps = m_MapData, controlSchemes = m_SchemeData }, Formatting.Indented);

        public IEnumerator<InputAction> GetEnumerator()
        {
            foreach (InputActionMap map in Maps)
                foreach (InputAction action in map.m_Actions)
                    yield return action;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        List<InputActionMap> Maps { get { EnsureBuilt(); return m_Maps; } }

        /// <summary>Builds the runtime maps from the definition, once per asset object (a copy builds its own).</summary>
        void EnsureBuilt()
        {
            if (ReferenceEquals(m_BuiltFor, this)) return;
            m_BuiltFor = this;
            m_Devices = null;
            m_BindingMask = null;
            m_Maps = new List<InputActionMap>();
            m_Schemes = new List<InputControlScheme>();
            InputState.version++;

            foreach (MapData md in m_MapData ?? Array.Empty<MapData>())
            {
                var map = new InputActionMap(md.name) { id = ParseId(md.id, md.name), m_Asset = this };
                foreach (ActionData ad in md.actions ?? Array.Empty<ActionData>())
                {
                    Enum.TryParse(ad.type, true, out InputActionType type);
                    map.m_Actions.Add(new InputAction(map, ad.name, type, ParseId(ad.id, md.name + "/" + ad.name),
                        NullIfEmpty(ad.expectedControlType), NullIfEmpty(ad.processors), NullIfEmpty(ad.interactions),
                        ad.initialStateCheck));
                }
                BindingData[] bindings = md.bindings ?? Array.Empty<BindingData>();
                for (int i = 0; i < bindings.Length; i++)
                {
                    BindingData bd = bindings[i];
                    map.m_Bindings.Add(new InputBinding
                    {
                        name = bd.name ?? string.Empty,
                        id = ParseId(bd.id, md.name + "#" + i),
                        path = bd.path,
                        interactions = NullIfEmpty(bd.interactions),
                        processors = NullIfEmpty(bd.processors),
                        groups = bd.groups,
                        action = bd.action,
                        isComposite = bd.isComposite,
                        isPartOfComposite = bd.isPartOfComposite,
                    });
                }
                m_Maps.Add(map);
            }

            foreach (SchemeData sd in m_SchemeData ?? Array.Empty<SchemeData>())
            {
                var requirements = new List<InputControlScheme.DeviceRequirement>();
                foreach (DeviceData dd in sd.devices ?? Array.Empty<DeviceData>())
                    requirements.Add(new InputControlScheme.DeviceRequirement { controlPath = dd.devicePath, isOptional = dd.isOptional, isOR = dd.isOR });
                m_Schemes.Add(new InputControlScheme(sd.name, requirements, sd.bindingGroup));
            }
        }

        static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>The id the file gives, or one derived from the name so that saved overrides still find their binding.</summary>
        static Guid ParseId(string id, string seed)
        {
            // A missing or unreadable id becomes the MD5 hash of the seed, such as the map name
            // plus "#3" for its fourth binding, so the same file gives the same ids on every load;
            // for a map or action without an id, the Input System makes a new random one.
            if (Guid.TryParse(id, out Guid parsed)) return parsed;
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(seed ?? string.Empty)));
        }

        internal IEnumerable<InputActionMap> MapsForOverrides => Maps;

        sealed class FileData
        {
            public string name;
            public MapData[] maps;
            public SchemeData[] controlSchemes;
        }

        [Serializable]
        internal sealed class MapData
        {
            public string name;
            public string id;
            public ActionData[] actions;
            public BindingData[] bindings;
        }

        [Serializable]
        internal sealed class ActionData
        {
            public string name;
            public string type;
            public string id;
            public string expectedControlType;
            public string processors;
            public string interactions;
            public bool initialStateCheck;
        }

        [Serializable]
        internal sealed class BindingData
        {
            public string name;
            public string id;
            public string path;
            public string interactions;
            public string processors;
            public string groups;
            public string action;
            public bool isComposite;
            public bool isPartOfComposite;
        }

        [Serializable]
        internal sealed class SchemeData
        {
            public string name;
            public string bindingGroup;
            public DeviceData[] devices;
        }

        [Serializable]
        internal sealed class DeviceData
        {
            public string devicePath;
            public bool isOptional;
            public bool isOR;
        }
    }
}
