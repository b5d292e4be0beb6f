using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Component.Transforming;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Transporting.Multipass;
using ObveRa.Audio;
using ObveRa.Core;
using ObveRa.Inputs;
using ObveRa.Localization;
using ObveRa.Particles;
using ObveRa.Platforms.Steam;
using ObveRa.TalbeRen;
using ObveRa.TalbeRen.UI;
using ObveRa.TalbeRen.UI.Gameplay;
using ObveRa.TalbeRen.UI.Lobby;
using ObveRa.TalbeRen.UI.Settings;
using TalbeRen.Boats;
using TalbeRen.CameraRig;
using TalbeRen.Modes;
using TalbeRen.Obstacles;
using TalbeRen.Players;
using TalbeRen.Settings;
using TalbeRen.Systems;
using TalbeRen.Track;
using TalbeRen.Water;
using TalbeRen.World;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Cinemachine;

namespace TalbeRen.Networking
{
    /// <summary>
    /// Builds what the boot scene held, once its scene has loaded: the <see cref="CoreSystemHandler"/>
    /// with its system children and the <see cref="Bootstrap"/>. When MenuScene loads, it opens the
    /// menu (<see cref="StudyFrontEnd"/>, which builds itself), kept across scenes; when the lobby
    /// or the race scene loads, it builds what that scene held. Scene-set references are filled as
    /// the scene's serializer did; the art the scene held stays empty.
    /// </summary>
    public static class BootstrapAutoStart
    {
        const string MenuScene = "MenuScene";
        const string LobbyScene = "LobbyScene";
        const string RaceScene = "PuffTest";
        static GameObject _prefabs;
        // The race scene's level builder: its prefab fields and the gate and hazard prefabs they held.
        static Dictionary<string, GameObject> _levelPrefabs;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Object.FindFirstObjectByType<CoreSystemHandler>() != null) return;
            SceneManager.sceneLoaded += OpenMenu;
            SceneManager.sceneLoaded += BuildLobbyScene;
            SceneManager.sceneLoaded += BuildRaceScene;

            // Prefabs are assets, not scene objects: they wait inactive, and their clones come out active.
            var prefabs = _prefabs = new GameObject("~Prefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);

            var network = Prefab("NetworkManager", prefabs);
            var networkManager = network.AddComponent<NetworkManager>();
            network.AddComponent<Multipass>();
            // Multipass order as NetTransportSelector numbers it: SteamIndex 0, LocalIndex 1.
            network.AddComponent<FishySteamworks.FishySteamworks>();
            network.AddComponent<StudyMemoryTransport>();
            var player = Prefab("PiratePlayer", prefabs).AddComponent<NetworkObject>();
            player.gameObject.AddComponent<PiratePlayer>();
            Serialize(player.gameObject.AddComponent<PirateGas>(), "_config", ScriptableObject.CreateInstance<PirateGasConfig>());
            // Its autopilot: it drives a bot's seat, and a human's only once switched on.
            player.gameObject.AddComponent<StudyBot>();
            Cosmetics(player.gameObject);
            GasEffects(player.gameObject);
            var raceState = Prefab("RaceState", prefabs).AddComponent<NetworkObject>();
            raceState.gameObject.AddComponent<RaceState>();
            var whirlpool = Hazard<Whirlpool, SphereCollider>("Whirlpool");
            whirlpool.AddComponent<ObstacleZoneSizer>();
            _levelPrefabs = new Dictionary<string, GameObject>
            {
                ["_checkpointPrefab"] = Gate("Checkpoint"),
                ["_finishPrefab"] = Gate("Finish"),
                ["_boostPrefab"] = Hazard<BoostPad, BoxCollider>("Boost"),
                ["_gustPrefab"] = Field<GustZone>("Gust"),
                ["_waterCurrentPrefab"] = Field<GustZone>("Water Current"),
                ["_electricPrefab"] = Field<ElectricGate>("Electric Gate"),
                ["_rotorPrefab"] = Mover<RotorArm>("Rotor", new Vector3(14f, 6f, 1.2f)),
                ["_pistonPrefab"] = Mover<Piston>("Piston", new Vector3(2f, 6f, 3f)),
                ["_cavePrefab"] = Hazard<CaveZone, BoxCollider>("Cave"),
                ["_whirlpoolPrefab"] = whirlpool,
            };
            _levelPrefabs["_spikePrefab"] = Spike();
            Particles(prefabs);

            // The audio manager with the boot scene's library, and the music controller beside it.
            var audio = new GameObject(nameof(AudioManager));
            audio.SetActive(false);
            Serialize(audio.AddComponent<AudioManager>(), "_libraryReference", new AudioLibraryReference("bc09f03887cd429abde747b41b087a00"));
            audio.SetActive(true);
            var music = new GameObject(nameof(TalbeRen.Audio.MusicController));
            Object.DontDestroyOnLoad(music);
            Serialize(music.AddComponent<TalbeRen.Audio.MusicController>(), "_gameFinishedSound", Resources.Load<SoundData>("97c1e96fdc314654abf590caa0b347f1"));

            var core = new GameObject(nameof(CoreSystemHandler));
            core.SetActive(false);
            core.AddComponent<DontDestroyer>();
            var handler = core.AddComponent<CoreSystemHandler>();
            TextAsset actions = Resources.Load<TextAsset>("Input/PuffInputActions");
            Serialize(handler, "_inputActions", InputActionAsset.FromJson(actions.text));

            var connection = System<ConnectionSystem>(core);
            Serialize(connection, "_networkManagerPrefab", networkManager);
            Serialize(connection, "_playerPrefab", player);
            Serialize(connection, "_raceStatePrefab", raceState);
            var launcher = System<RaceLauncherSystem>(core);
            Serialize(launcher, "_boatPrefab", Boat(prefabs));
            Serialize(System<LoadingSystem>(core), "_view", new GameObject(nameof(LoadingCoverView)).AddComponent<LoadingCoverView>());
            Serialize(System<NotificationSystem>(core), "_stackPrefab", NotificationStack(prefabs));
            System<CosmeticRelaySystem>(core);
            Toasts(core);
            // The network manager's prefab list asset: every network prefab built above, in that order.
            var spawnable = ScriptableObject.CreateInstance<DefaultPrefabObjects>();
            foreach (var prefab in prefabs.GetComponentsInChildren<NetworkObject>(true)) spawnable.AddObject(prefab);
            networkManager.SpawnablePrefabs = spawnable;
            handler.OnInitializationDone += result => Debug.Log(
                $"[Boot] {result.InitializedCount} systems initialised ({result.Outcome}). Steam: " +
                (handler.TryGetSystem(out SteamSystem steam) && !steam.IsAvailable ? steam.LastInitError : "active"));
            core.SetActive(true);

            new GameObject(nameof(Bootstrap)).AddComponent<Bootstrap>();
            // The study's network measurement, over the whole session when asked on the command line.
            if (StudyTestSession.NetworkMetrics) Object.DontDestroyOnLoad(new GameObject(nameof(StudyNetworkMetrics), typeof(StudyNetworkMetrics)));
        }

        private static void OpenMenu(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != MenuScene || StudyFrontEnd.Instance != null) return;
            var menu = new GameObject("Menu");
            Object.DontDestroyOnLoad(menu);
            menu.AddComponent<StudyFrontEnd>();
        }

        /// <summary>
        /// What the lobby scene held: the lobby page, which syncs the host's room set-up; its widgets
        /// and the character stage's models were art and stay empty.
        /// </summary>
        private static void BuildLobbyScene(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != LobbyScene) return;
            var canvas = new GameObject("Lobby UI");
            SceneManager.MoveGameObjectToScene(canvas, scene);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.AddComponent<LobbyPanel>();
        }

        /// <summary>
        /// What the race scene held: the level (its builder lays out the selected map in Awake), the
        /// mode rules and the obstacle system as scene network objects (the server spawns them after
        /// the scene loads), the meadow, the camera rig, the HUD and the pause page, and the study's
        /// per-race measurements when the command line asks for them.
        /// </summary>
        private static void BuildRaceScene(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != RaceScene) return;
            var level = new GameObject("Level");
            level.SetActive(false);
            SceneManager.MoveGameObjectToScene(level, scene);
            var builder = level.AddComponent<LevelBuilder>();
            foreach (var prefab in _levelPrefabs) Serialize(builder, prefab.Key, prefab.Value);
            level.SetActive(true);

            var rules = new GameObject("Rules");
            SceneManager.MoveGameObjectToScene(rules, scene);
            rules.AddComponent<NetworkObject>();
            rules.AddComponent<ParkurRules>();
            rules.AddComponent<YarisRules>();
            rules.AddComponent<FutbolRules>();
            var obstacles = new GameObject(nameof(ObstacleSystem));
            SceneManager.MoveGameObjectToScene(obstacles, scene);
            obstacles.AddComponent<NetworkObject>();
            obstacles.AddComponent<ObstacleSystem>();

            var meadow = new GameObject(nameof(StudyMeadow));
            SceneManager.MoveGameObjectToScene(meadow, scene);
            meadow.AddComponent<StudyMeadow>();

            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            SceneManager.MoveGameObjectToScene(camera, scene);
            camera.AddComponent<Camera>();
            camera.AddComponent<CinemachineBrain>();
            var rig = new GameObject(nameof(BoatCameraRig));
            SceneManager.MoveGameObjectToScene(rig, scene);
            rig.AddComponent<CinemachineCamera>();
            rig.AddComponent<CinemachineFollow>();
            rig.AddComponent<CinemachineRotationComposer>();
            rig.AddComponent<BoatCameraRig>();

            // The wardrobe: it puts the coat chosen on the profile page on the local pirate.
            SceneManager.MoveGameObjectToScene(new GameObject(nameof(StudyCapybaraWardrobe), typeof(StudyCapybaraWardrobe)), scene);

            SceneManager.MoveGameObjectToScene(Hud(), scene);
            SceneManager.MoveGameObjectToScene(PausePanel(), scene);
            SceneManager.MoveGameObjectToScene(new GameObject(nameof(StudyEliminationScreen), typeof(StudyEliminationScreen)), scene);

            // The study's per-race measurements, when asked on the command line.
            if (StudyTestSession.MapDiagnostics) SceneManager.MoveGameObjectToScene(new GameObject(nameof(StudyMapDiagnostics), typeof(StudyMapDiagnostics)), scene);
            if (StudyTestSession.ObstacleMetrics) SceneManager.MoveGameObjectToScene(new GameObject(nameof(StudyObstacleMotionMetrics), typeof(StudyObstacleMotionMetrics)), scene);
        }

        // The race HUD: the gas gauge (its canvas shows while the race is on), the clock and the deaths counter.
        private static GameObject Hud()
        {
            var canvas = new GameObject("HUD");
            canvas.SetActive(false);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var hud = canvas.AddComponent<GameplayHudPanel>();
            ControlHints(canvas.transform);
            canvas.AddComponent<StudyMobileControls>();
            var gas = new GameObject("Gas", typeof(RectTransform));
            gas.transform.SetParent(canvas.transform, false);
            // The gauge and the options button are no stops for the arrow keys, which walk the pause page over the HUD.
            var gauge = gas.AddComponent<Slider>();
            gauge.navigation = new Navigation { mode = Navigation.Mode.None };
            Serialize(hud, "_gasSlider", gauge);
            foreach (var (field, name) in new[] { ("_timerLabel", "Timer"), ("_deathLabel", "Deaths") })
            {
                var label = new GameObject(name).AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(canvas.transform, false);
                Serialize(hud, field, label);
            }
            // The options button: the in-game options overlay opens from here.
            var options = UIButton("Options", canvas.transform);
            options.navigation = gauge.navigation;
            options.onClick.AddListener(StudySettingsMenu.Open);
            canvas.AddComponent<GraphicRaycaster>();
            canvas.SetActive(true);
            return canvas;
        }

        // The control hints: a row per action with its key (following the device and a rebinding), its name and its
        // prompt, whose glyph was art.
        private static void ControlHints(Transform hud)
        {
            var panel = new GameObject("Controls", typeof(RectTransform));
            panel.transform.SetParent(hud, false);
            var actions = new[] { (GameAction.MoveLeft, "Pirate/Turn", "negative", "action.move_left"),
                (GameAction.MoveRight, "Pirate/Turn", "positive", "action.move_right"), (GameAction.NormalGas, "Pirate/Gas", null, "action.normal_gas") };
            var rowType = typeof(ControlHintsPanel).GetNestedType("HintBinding", BindingFlags.NonPublic);
            var rows = global::System.Array.CreateInstance(rowType, actions.Length);
            for (int i = 0; i < actions.Length; i++)
            {
                var (action, inputAction, part, name) = actions[i];
                var row = new GameObject(action.ToString(), typeof(RectTransform));
                row.transform.SetParent(panel.transform, false);
                var key = new GameObject("Key").AddComponent<TextMeshProUGUI>();
                key.transform.SetParent(row.transform, false);
                var label = new GameObject("Action").AddComponent<TextMeshProUGUI>();
                label.transform.SetParent(row.transform, false);
                label.gameObject.AddComponent<LocalizedText>().SetKey(name);
                var icon = new GameObject("Prompt").AddComponent<Image>();
                icon.transform.SetParent(row.transform, false);
                var prompt = icon.gameObject.AddComponent<InputPromptView>();
                Serialize(prompt, "_icon", icon);
                prompt.SetAction(inputAction, part);
                object hint = global::System.Activator.CreateInstance(rowType, true);
                rowType.GetField("KeyText").SetValue(hint, key);
                rowType.GetField("Actions").SetValue(hint, new[] { action });
                rows.SetValue(hint, i);
            }
            Serialize(panel.AddComponent<ControlHintsPanel>(), "_bindings", rows);
        }

        // The pause page: its buttons, named for what they do, one under another so the arrow keys and the D-pad move
        // between them; the leave button ends the session once its confirmation is answered.
        private static GameObject PausePanel()
        {
            var canvas = new GameObject("Gameplay UI");
            canvas.SetActive(false);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.AddComponent<GraphicRaycaster>();
            var root = new GameObject("Pause", typeof(RectTransform));
            root.transform.SetParent(canvas.transform, false);
            var panel = canvas.AddComponent<GameplayPausePanel>();
            Serialize(panel, "_pauseRoot", root);
            foreach (var (field, name) in new[] { ("_continueButton", "Continue"), ("_settingsButton", "Settings"),
                ("_leaveButton", "Leave"), ("_exitButton", "Exit"), ("_dcButton", "Discord"), ("_bugRepButton", "Bug Report") })
            {
                var button = UIButton(name, root.transform);
                button.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -100f * button.transform.GetSiblingIndex());
                Serialize(panel, field, button);
            }
            Serialize(panel, "_settingsPanel", SettingsPanel(canvas.transform));
            Serialize(panel, "_confirmPopup", Confirmation(canvas.transform, root));
            canvas.SetActive(true);
            return canvas;
        }

        // The confirmation Leave and Exit ask first: its title, its description and its two answers, whose labels take
        // the keys it is shown with; the pause page under it takes no input while it shows.
        private static ConfirmPopup Confirmation(Transform parent, GameObject page)
        {
            var popup = new GameObject("Confirm", typeof(RectTransform));
            popup.transform.SetParent(parent, false);
            var confirm = popup.AddComponent<ConfirmPopup>();
            var animator = popup.GetComponent<UIPopupAnimator>();
            Serialize(animator, "_canvasGroup", popup.GetComponent<CanvasGroup>());
            Serialize(animator, "_blockedWhileOpen", new[] { page.AddComponent<CanvasGroup>() });
            Serialize(confirm, "_animator", animator);
            foreach (var (field, name) in new[] { ("_title", "Title"), ("_description", "Description") })
                Serialize(confirm, field, Label(name, popup.transform).gameObject.AddComponent<LocalizedText>());
            foreach (var (field, label, name, x) in new[] { ("_confirmButton", "_confirmLabel", "Confirm", -100f), ("_cancelButton", "_cancelLabel", "Cancel", 100f) })
            {
                var answer = UIButton(name, popup.transform);
                answer.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, -200f);
                Serialize(confirm, field, answer);
                Serialize(confirm, label, Label("Label", answer.transform).gameObject.AddComponent<LocalizedText>());
            }
            return confirm;
        }

        // The settings page the pause page opens: its title, a tab per settings tab, the scrolled rows, the back
        // button, the footer links and the row factory.
        private static SettingsPanelController SettingsPanel(Transform parent)
        {
            var page = new GameObject("Settings", typeof(RectTransform));
            page.transform.SetParent(parent, false);
            var settings = page.AddComponent<SettingsPanelController>();
            Serialize(settings, "_titleLabel", Label("Title", page.transform));
            var tabs = new List<SettingsTabButton>();
            foreach (SettingsTabType type in global::System.Enum.GetValues(typeof(SettingsTabType)))
            {
                var button = UIButton(type.ToString(), page.transform);
                var tab = button.gameObject.AddComponent<SettingsTabButton>();
                Serialize(tab, "_type", type);
                Serialize(tab, "_button", button);
                Serialize(tab, "_background", button.GetComponent<Image>());
                Serialize(tab, "_label", Label("Label", button.transform));
                tabs.Add(tab);
            }
            Serialize(settings, "_tabs", tabs);
            var view = new GameObject("Rows", typeof(RectTransform));
            view.transform.SetParent(page.transform, false);
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(view.transform, false);
            var scroll = view.AddComponent<ScrollRect>();
            scroll.content = content.GetComponent<RectTransform>();
            Serialize(settings, "_scrollRect", scroll);
            Serialize(settings, "_content", content.transform);
            Serialize(settings, "_backButton", UIButton("Back", page.transform));
            foreach (var (button, label, name) in new[] { ("_privacyButton", "_privacyLabel", "Privacy"), ("_termsButton", "_termsLabel", "Terms") })
            {
                var link = UIButton(name, page.transform);
                Serialize(settings, button, link);
                Serialize(settings, label, Label("Label", link.transform));
            }
            Serialize(settings, "_factory", SettingsRows(page));
            return settings;
        }

        // The row factory with a prefab per row type: the row's title and the widgets its fields name.
        private static SettingsRowFactory SettingsRows(GameObject page)
        {
            var header = Row<HeaderSettingsRow>(false);
            var slider = Row<SliderSettingsRow>(true);
            Serialize(slider, "_slider", Widget<Slider>("Slider", slider.transform));
            Serialize(slider, "_valueText", Label("Value", slider.transform));
            var toggle = Row<ToggleSettingsRow>(true);
            var box = Widget<Toggle>("Toggle", toggle.transform);
            Serialize(toggle, "_toggle", box);
            foreach (var (visual, label, name) in new[] { ("_onVisual", "_onLabel", "On"), ("_offVisual", "_offLabel", "Off") })
            {
                var shown = new GameObject(name, typeof(RectTransform));
                shown.transform.SetParent(box.transform, false);
                Serialize(toggle, visual, shown);
                Serialize(toggle, label, Label("Label", shown.transform));
            }
            var button = Row<ButtonSettingsRow>(true);
            var press = UIButton("Button", button.transform);
            Serialize(button, "_button", press);
            Serialize(button, "_buttonText", Label("Label", press.transform));
            var choice = Row<NextPreviousSettingsRow>(true);
            Serialize(choice, "_previousButton", UIButton("<", choice.transform));
            Serialize(choice, "_valueText", Label("Value", choice.transform));
            Serialize(choice, "_nextButton", UIButton(">", choice.transform));
            var keybind = Row<KeybindSettingsRow>(true);
            Serialize(keybind, "_description", Label("Description", keybind.transform));
            var key = UIButton("Key", keybind.transform);
            Serialize(keybind, "_keyButton", key);
            Serialize(keybind, "_keyButtonImage", key.GetComponent<Image>());
            Serialize(keybind, "_keyText", Label("Label", key.transform));

            var entry = typeof(SettingsRowFactory).GetNestedType("RowPrefabEntry", BindingFlags.NonPublic);
            var prefabs = (IList)global::System.Activator.CreateInstance(typeof(List<>).MakeGenericType(entry));
            foreach (var (type, prefab) in new (SettingsRowType, SettingsRowBase)[] { (SettingsRowType.Header, header),
                (SettingsRowType.Slider, slider), (SettingsRowType.Toggle, toggle), (SettingsRowType.Button, button),
                (SettingsRowType.NextPrevious, choice), (SettingsRowType.Keybind, keybind) })
            {
                object item = global::System.Activator.CreateInstance(entry);
                entry.GetField("RowType").SetValue(item, type);
                entry.GetField("Prefab").SetValue(item, prefab);
                prefabs.Add(item);
            }
            var factory = page.AddComponent<SettingsRowFactory>();
            Serialize(factory, "_prefabs", prefabs);
            return factory;
        }

        // A settings row prefab: the row and its title, and the selectable that takes focus where the row has one.
        private static T Row<T>(bool selectable) where T : SettingsRowBase
        {
            var row = Prefab(typeof(T).Name, _prefabs);
            row.AddComponent<RectTransform>();
            var title = Label("Title", row.transform);
            if (selectable) Serialize(row.AddComponent<SettingsRowSelectable>(), "_title", title);
            var component = row.AddComponent<T>();
            typeof(SettingsRowBase).GetField("_title", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, title);
            return component;
        }

        private static T Widget<T>(string name, Transform parent) where T : Component
        {
            var widget = new GameObject(name, typeof(RectTransform));
            widget.transform.SetParent(parent, false);
            return widget.AddComponent<T>();
        }

        private static Button UIButton(string name, Transform parent)
        {
            var button = Widget<Image>(name, parent);
            return button.gameObject.AddComponent<Button>();
        }

        private static TMP_Text Label(string name, Transform parent) => Widget<TextMeshProUGUI>(name, parent);

        // The boat: its network body, its pose synchronized, and physics, tuned by a physics config asset; the hull
        // model stays empty, so the hull is the root box NetworkBoat sizes when it has no model to build one from.
        private static NetworkObject Boat(GameObject prefabs)
        {
            var boat = Prefab("Boat", prefabs).AddComponent<NetworkObject>();
            boat.gameObject.AddComponent<BoxCollider>();
            boat.gameObject.AddComponent<NetworkBoat>();
            boat.gameObject.AddComponent<NetworkTransform>();
            Serialize(boat.gameObject.AddComponent<BoatPhysicsController>(), "_config", ScriptableObject.CreateInstance<BoatPhysicsConfig>());
            boat.gameObject.AddComponent<BuoyantBody>();
            BoatEffects(boat.gameObject);
            return boat;
        }

        // The pirate's cosmetics, synced to every peer, and the floating name tag they show over other pirates.
        private static void Cosmetics(GameObject pirate)
        {
            pirate.AddComponent<PirateCosmetics>();
            var tag = new GameObject("NameTag");
            tag.transform.SetParent(pirate.transform, false);
            tag.transform.localPosition = Vector3.up * 2f;
            new GameObject("Label").AddComponent<TextMeshPro>().transform.SetParent(tag.transform, false);
        }

        // The pirate's gas flame and gas sounds, tuned by their config asset; the sounds' clips and the flame were art.
        private static void GasEffects(GameObject pirate)
        {
            var config = ScriptableObject.CreateInstance<GasVisualsConfig>();
            foreach (var sound in new[] { "GasHigh", "GasLow", "GasDamping", "GasTap", "SputterClick" })
                Serialize(config, "_" + char.ToLower(sound[0]) + sound.Substring(1) + "Sound", Resources.Load<SoundData>("Gas/" + sound));
            Serialize(pirate.AddComponent<GasVisuals>(), "_config", config);
        }

        // The boat's water effects: its wake, bow wave, surface drag, ripples and splashes; their prefabs and textures were art.
        private static void BoatEffects(GameObject boat)
        {
            boat.AddComponent<BoatWakeVisual>();
            boat.AddComponent<BoatBowWaveFx>();
            boat.AddComponent<BoatSurfaceDragFx>();
            boat.AddComponent<BoatRippleTrail>();
            boat.AddComponent<BoatSplashFx>();
        }

        // The particle manager, kept across scenes beside the audio manager. Its library maps the boat's impact effect
        // to a blank particle system, where the effect's art was.
        private static void Particles(GameObject prefabs)
        {
            var data = ScriptableObject.CreateInstance<ParticleData>();
            Serialize(data, "prefab", Prefab(nameof(CommonParticle.CollisionParticle), prefabs).AddComponent<ParticleSystem>());
            var library = ScriptableObject.CreateInstance<ParticleLibrary>();
            Serialize(library, "entries", new[] { new CommonParticleEntry { type = CommonParticle.CollisionParticle, data = data } });
            var manager = new GameObject(nameof(ParticleManager));
            manager.SetActive(false);
            Serialize(manager.AddComponent<ParticleManager>(), "_library", library);
            manager.SetActive(true);
        }

        // A hazard: its trigger volume and the game's component for it; the model stays empty.
        private static GameObject Hazard<T, TVolume>(string name) where T : Component where TVolume : Collider
        {
            var hazard = Prefab(name, _prefabs);
            hazard.AddComponent<TVolume>().isTrigger = true;
            hazard.AddComponent<T>();
            return hazard;
        }

        // A field hazard: a trigger box as wide as the game's sizer makes it (8 × 8 unless the builder sizes it) and 6 m
        // tall, so that from where the builder places it (1 to 2 m up) it reaches down through the water to the hulls.
        private static GameObject Field<T>(string name) where T : Component
        {
            var field = Hazard<T, BoxCollider>(name);
            field.GetComponent<BoxCollider>().size = new Vector3(1f, 6f, 1f);
            field.AddComponent<ObstacleZoneSizer>();
            return field;
        }

        // A moving hazard: a solid box (the rotor's arm, as long as the arm the river draws on it, or the piston's pusher) on
        // the kinematic body its obstacle drives, reaching from where the builder places it (1.2 to 1.4 m up) down past the
        // hulls, so it pushes the boats it meets.
        private static GameObject Mover<T>(string name, Vector3 size) where T : MovingObstacle
        {
            var mover = Hazard<T, BoxCollider>(name);
            var box = mover.GetComponent<BoxCollider>();
            box.isTrigger = false;
            box.size = size;
            return mover;
        }

        // A spike: a hazard whose touch kills the boat, which comes back at its own checkpoint as on the builder's obstacles.
        private static GameObject Spike()
        {
            var spike = Hazard<BarrierKill, CapsuleCollider>("Spike");
            spike.GetComponent<BarrierKill>().Configure(false);
            return spike;
        }

        // A gate: a trigger box the boats pass, its zone and the two posts the builder spreads.
        private static GameObject Gate(string name)
        {
            var gate = Prefab(name, _prefabs);
            gate.AddComponent<BoxCollider>().isTrigger = true;
            gate.AddComponent<RaceZone>();
            for (int i = 0; i < 2; i++) new GameObject("Post").transform.SetParent(gate.transform, false);
            return gate;
        }

        private static GameObject Prefab(string name, GameObject holder)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            return prefab;
        }

        private static T System<T>(GameObject core) where T : Component
        {
            var system = new GameObject(typeof(T).Name);
            system.transform.SetParent(core.transform, false);
            return system.AddComponent<T>();
        }

        private static NotificationStackView NotificationStack(GameObject prefabs)
        {
            var stack = Prefab(nameof(NotificationStackView), prefabs);
            stack.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var container = new GameObject("Container", typeof(RectTransform));
            container.transform.SetParent(stack.transform, false);

            var item = Prefab(nameof(NotificationItem), prefabs);
            var rect = item.AddComponent<RectTransform>();
            var label = new GameObject("Label").AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(item.transform, false);
            var notification = item.AddComponent<NotificationItem>();
            Serialize(notification, "_canvasGroup", item.AddComponent<CanvasGroup>());
            Serialize(notification, "_label", label);
            Serialize(notification, "_rect", rect);

            var view = stack.AddComponent<NotificationStackView>();
            Serialize(view, "_container", container.GetComponent<RectTransform>());
            Serialize(view, "_itemPrefab", notification);
            return view;
        }

        // The scene's toast listener: the connection's toasts (a player leaving among them) show as bad alerts, the
        // cosmetics relay's as good ones.
        private static void Toasts(GameObject core)
        {
            var notifications = core.GetComponentInChildren<NotificationSystem>(true);
            core.GetComponentInChildren<ConnectionSystem>(true).Toast += text => notifications.Show(text);
            core.GetComponentInChildren<CosmeticRelaySystem>(true).Toast += text => notifications.Show(text, true);
        }

        // What the scene's serializer does for a field the inspector set.
        private static void Serialize(Object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
