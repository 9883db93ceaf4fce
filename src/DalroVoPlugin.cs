/*
 * Adds a push-to-talk walkie-talkie to each player. A Harmony postfix on PlayerVoiceChat.Awake
 * attaches a WalkieController, and a prefix on the right arm's Update holds a fixed pose for any
 * avatar in the shared PlayersTalking set. Once a level is running, the owning client's controller
 * finds its avatar, clones the Energy HUD into a battery readout and spawns a local prop from an
 * asset bundle beside the DLL. It then asks the other clients, by buffered Photon RPCs, to build a
 * matching remote prop and apply its color. Holding the key drains the battery and sends RPCs that
 * widen this player's voice range, swap audio filters, show the remote prop and set the talking
 * pose; releasing the key or running dry reverses them. Battery size, recharge and enemy hearing
 * come from the host's config through RPC_SyncSettings, while color and visuals are per-client
 * settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Alranix.WalkieTalkies
{
    /// <summary>
    /// BepInEx entry point holding the config entries and the static state read by every
    /// WalkieController, so values here are shared by all controllers on this client.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class DalroVoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so the patches installed in Awake are grouped
        /// under it.
        /// </summary>
        public const string PluginGuid = "alranix.repo.walkietalkies";
        public const string PluginName = "DalroVo";
        public const string PluginVersion = "1.3.0";

        /// <summary>
        /// Key into ColorPresets; a color matching this preset makes ApplyWalkieColor clear
        /// renderer overrides instead of tinting.
        /// </summary>
        private const string DefaultColorPreset = "Alranix";
        /// <summary>
        /// Name of a prop child that RemoveColorBand looks up and destroys before each recolor.
        /// </summary>
        private const string ColorBandName = "ALRANIXWalkieColorBand";

        /// <summary>
        /// Assigned in Awake; callers use Log?. so a call made before Awake skips logging instead
        /// of throwing.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Folder that AssetLoader.TryLoadBundle searches for the asset bundle.
        /// </summary>
        internal static string PluginDirectory = string.Empty;

        /// <summary>
        /// Parsed into a KeyCode only in WalkieController.Start, so a changed value applies to
        /// controllers created after the change.
        /// </summary>
        internal static ConfigEntry<string> CFG_TalkKey;
        internal static ConfigEntry<int> CFG_MaxBattery;
        internal static ConfigEntry<bool> CFG_Recharge;
        internal static ConfigEntry<bool> CFG_EnemiesHear;
        internal static ConfigEntry<string> CFG_WalkieColor;
        /// <summary>
        /// When true, RecordClientColor logs a player's color each time it changes.
        /// </summary>
        internal static ConfigEntry<bool> CFG_LogClientColors;

        // Visual tuning (client-side, applies at runtime)
        internal static ConfigEntry<float> CFG_WorldScale;  // world radio size
        /// <summary>
        /// Applied as its absolute value, as a roll about the prop's local forward axis: positive
        /// on the local prop under Grabber Target, negated on remote props.
        /// </summary>
        internal static ConfigEntry<float> CFG_RollDegrees; // subtle roll off a true perpendicular

        // Host-synced settings (what we actually use at runtime)
        internal static int MaxBattery = 40;
        /// <summary>
        /// These start from this client's own config in Awake, and RPC_SyncSettings later
        /// overwrites them with the host's values.
        /// </summary>
        internal static bool Recharge = true;
        internal static bool EnemiesHear = true;
        /// <summary>
        /// Resolved local color and its hex text, rewritten by RefreshLocalColor; controllers copy
        /// them into their own fields when publishing.
        /// </summary>
        internal static Color LocalColor = new Color(0.87f, 0.69f, 1f, 1f);
        internal static string LocalColorHex = "#DDB0FF";

        /// <summary>
        /// Lookup is case-insensitive, so 'red' or 'RED' match 'Red'; the names mirror the list
        /// bound for WalkieColor in Awake.
        /// </summary>
        private static readonly Dictionary<string, Color> ColorPresets = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "Alranix", new Color(0.87f, 0.69f, 1f, 1f) },
            { "Red", new Color(1f, 0.16f, 0.16f, 1f) },
            { "Orange", new Color(1f, 0.48f, 0.12f, 1f) },
            { "Yellow", new Color(1f, 0.86f, 0.18f, 1f) },
            { "Green", new Color(0.2f, 0.95f, 0.38f, 1f) },
            { "Cyan", new Color(0.18f, 0.9f, 1f, 1f) },
            { "Blue", new Color(0.25f, 0.48f, 1f, 1f) },
            { "Purple", new Color(0.65f, 0.28f, 1f, 1f) },
            { "Pink", new Color(1f, 0.34f, 0.78f, 1f) },
            { "White", new Color(0.95f, 0.95f, 0.95f, 1f) },
            { "Black", new Color(0.02f, 0.02f, 0.025f, 1f) }
        };

        /// <summary>
        /// Last reported hex per avatar PhotonView ID, used by RecordClientColor to log only
        /// changes; entries are only added or overwritten.
        /// </summary>
        private static readonly Dictionary<int, string> ClientColors = new Dictionary<int, string>();

        private Harmony _harmony;

        /// <summary>
        /// Binds every config entry, seeds the host-synced statics from local config, resolves the
        /// color, hooks the appearance events and installs both Harmony patches.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Info.Location is the plugin DLL path; if its folder cannot be determined, the
            // BepInEx plugins folder is used instead.
            PluginDirectory = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;

            CFG_TalkKey      = Config.Bind("Controls", "PushToTalkKey", "V", "Key to hold for radio talk. Example: V, F, Mouse4, LeftShift");
            CFG_MaxBattery   = Config.Bind("Battery (host only)", "MaxBattery", 40, new ConfigDescription("Walkie battery capacity.", new AcceptableValueRange<int>(5, 200)));
            CFG_Recharge     = Config.Bind("Battery (host only)", "RechargeDuringLevel", true, "Recharge slowly when not transmitting.");
            CFG_EnemiesHear  = Config.Bind("Enemies (host only)", "EnemiesHearRadio", true, "If true, enemy AI will get an investigate ping when a player transmits.");
            CFG_WalkieColor  = Config.Bind("Appearance", "WalkieColor", DefaultColorPreset, new ConfigDescription("Local walkie color preset.", new AcceptableValueList<string>(
                DefaultColorPreset, "Red", "Orange", "Yellow", "Green", "Cyan", "Blue", "Purple", "Pink", "White", "Black")));
            CFG_LogClientColors = Config.Bind("Appearance", "LogClientColors", false, "When true, logs client walkie colors once per changed sync.");

            CFG_WorldScale   = Config.Bind("Visual", "WorldScale",   0.05f, new ConfigDescription("World size of the radio model.", new AcceptableValueRange<float>(0.005f, 1f)));
            CFG_RollDegrees  = Config.Bind("Visual", "RollDegrees",  0f,    new ConfigDescription("Roll degrees for the radio model.", new AcceptableValueRange<float>(0f, 45f)));

            // Until host values arrive these are used as is; on the host they are also the values
            // later broadcast.
            MaxBattery   = CFG_MaxBattery.Value;
            Recharge     = CFG_Recharge.Value;
            EnemiesHear  = CFG_EnemiesHear.Value;
            RefreshLocalColor();
            // RefreshLocalColorConfig also watches WalkieColor by polling every frame, alongside
            // this event.
            CFG_WalkieColor.SettingChanged += OnAppearanceConfigChanged;
            CFG_LogClientColors.SettingChanged += OnAppearanceConfigChanged;

            // PatchAll with a type applies only the patch declared in that class.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Patch_AttachController));
            _harmony.PatchAll(typeof(Patch_RightArmPose));
        }

        /// <summary>
        /// Re-resolves the color and republishes it from each controller this client owns;
        /// controllers for other players are left to their owners.
        /// </summary>
        private static void OnAppearanceConfigChanged(object sender, EventArgs args)
        {
            RefreshLocalColor();
            foreach (WalkieController controller in FindObjectsOfType<WalkieController>())
            {
                if (controller != null && controller.photonView != null && controller.photonView.IsMine)
                {
                    controller.PublishLocalColor();
                }
            }
        }

        /// <summary>
        /// On a value that cannot be parsed, falls back to the Alranix RGB values and logs a
        /// warning.
        /// </summary>
        private static void RefreshLocalColor()
        {
            string configured = CFG_WalkieColor.Value;
            if (!TryParseConfiguredColor(configured, out Color color, out string hex))
            {
                LocalColor = new Color(0.87f, 0.69f, 1f, 1f);
                LocalColorHex = "#DDB0FF";
                Log?.LogWarning($"[DalroVo] Invalid WalkieColor '{CFG_WalkieColor.Value}', using Alranix.");
                return;
            }

            LocalColor = color;
            LocalColorHex = hex;
        }

        /// <summary>
        /// Tries three forms in order: a preset name, an HTML color string, then three or four
        /// numbers separated by commas or spaces. The outputs hold the Alranix default until one of
        /// these succeeds, and alpha always ends up as 1.
        /// </summary>
        private static bool TryParseConfiguredColor(string configured, out Color color, out string hex)
        {
            color = new Color(0.87f, 0.69f, 1f, 1f);
            hex = "#DDB0FF";

            if (string.IsNullOrWhiteSpace(configured))
            {
                return false;
            }

            // Trimmed so ' Red ' still matches a preset and the later parsers see no padding.
            string value = configured.Trim();
            if (ColorPresets.TryGetValue(value, out Color presetColor))
            {
                color = presetColor;
                hex = "#" + ColorUtility.ToHtmlStringRGB(presetColor);
                return true;
            }

            string htmlValue = value;
            // A bare 6- or 8-digit hex such as ff8800 gets a leading # before Unity's HTML parser
            // sees it.
            if (!htmlValue.StartsWith("#", StringComparison.Ordinal) && IsHexColor(htmlValue))
            {
                htmlValue = "#" + htmlValue;
            }

            if (ColorUtility.TryParseHtmlString(htmlValue, out Color htmlColor))
            {
                // Any alpha from an 8-digit value is dropped, so the walkie stays opaque.
                htmlColor.a = 1f;
                color = htmlColor;
                hex = "#" + ColorUtility.ToHtmlStringRGB(htmlColor);
                return true;
            }

            // For example, '255, 128, 0' splits into three parts; a fourth part is allowed but
            // never read.
            string[] parts = value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 && parts.Length != 4)
            {
                return false;
            }

            // Only the first three parts are parsed; any one failing rejects the whole value.
            if (!TryParseFloat(parts[0], out float red)
                || !TryParseFloat(parts[1], out float green)
                || !TryParseFloat(parts[2], out float blue))
            {
                return false;
            }

            // Accept either normalized RGB or 0-255 RGB.
            if (red > 1f || green > 1f || blue > 1f)
            {
                red /= 255f;
                green /= 255f;
                blue /= 255f;
            }

            // Example: '255,128,0' has a channel above 1, so all three were divided by 255, giving
            // (1, 0.502, 0). '300,0,0' gives about 1.18 red, which is clamped here to 1. A mixed
            // list like '2,0.5,0' is divided as a whole.
            color = new Color(Mathf.Clamp01(red), Mathf.Clamp01(green), Mathf.Clamp01(blue), 1f);
            hex = "#" + ColorUtility.ToHtmlStringRGB(color);
            return true;
        }

        /// <summary>
        /// Accepts only the bare form: exactly 6 or 8 characters, all hex digits. 'DDB0FF' passes,
        /// but 'DDB0F' does not.
        /// </summary>
        private static bool IsHexColor(string value)
        {
            if (value.Length != 6 && value.Length != 8)
            {
                return false;
            }

            foreach (char c in value)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Invariant culture keeps '0.5' parsing the same on clients whose locale uses a decimal
        /// comma.
        /// </summary>
        private static bool TryParseFloat(string value, out float result)
        {
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Called from RPC_SetWalkieColor on every client. It ignores non-positive IDs and blank
        /// hex and skips a repeat of the same hex in any letter case. Otherwise it stores the value
        /// and, if logging is enabled, logs it once.
        /// </summary>
        internal static void RecordClientColor(int avatarViewId, string colorHex)
        {
            if (avatarViewId <= 0 || string.IsNullOrWhiteSpace(colorHex))
            {
                return;
            }

            if (ClientColors.TryGetValue(avatarViewId, out string previous) && string.Equals(previous, colorHex, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ClientColors[avatarViewId] = colorHex;
            if (CFG_LogClientColors.Value)
            {
                Log?.LogMessage($"[DalroVo] {GetPlayerLabel(avatarViewId)} walkie color {colorHex}.");
            }
        }

        /// <summary>
        /// Linear scan of all avatars in the scene; returns the player's name, or 'ViewID n' when
        /// no avatar has that ID or its name is blank.
        /// </summary>
        private static string GetPlayerLabel(int avatarViewId)
        {
            foreach (PlayerAvatar avatar in FindObjectsOfType<PlayerAvatar>())
            {
                if (avatar != null && avatar.photonView != null && avatar.photonView.ViewID == avatarViewId)
                {
                    return string.IsNullOrWhiteSpace(avatar.playerName) ? $"ViewID {avatarViewId}" : avatar.playerName;
                }
            }

            return $"ViewID {avatarViewId}";
        }

        // ---------------- PATCH: attach a WalkieController to all players ----------------
        [HarmonyPatch]
        internal static class Patch_AttachController
        {
            /// <summary>
            /// Resolves PlayerVoiceChat.Awake by name via reflection as the patch target.
            /// </summary>
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(typeof(PlayerVoiceChat), "Awake");

            /// <summary>
            /// Runs after each voice-chat object wakes, so local and remote players alike get a
            /// WalkieController on that object; the TryGetComponent check keeps it to one.
            /// </summary>
            static void Postfix(PlayerVoiceChat __instance)
            {
                if (!__instance.gameObject.TryGetComponent<WalkieController>(out _))
                    __instance.gameObject.AddComponent<WalkieController>();
            }
        }

        // ---------------- PATCH: force holding pose while talking ----------------
        [HarmonyPatch]
        internal static class Patch_RightArmPose
        {
            static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(typeof(PlayerAvatarRightArm), "Update");

            /// <summary>
            /// Returning false skips the game's own arm Update for a talking avatar, so the walkie
            /// pose is applied every frame in its place. Any exception, such as a missing avatar or
            /// view, is swallowed, and the original Update then runs.
            /// </summary>
            static bool Prefix(PlayerAvatarRightArm __instance)
            {
                try
                {
                    if (WalkieController.PlayersTalking.Contains(__instance.playerAvatar.photonView.ViewID))
                    {
                        __instance.SetPose(WalkieController.WalkiePose);
                        __instance.HeadAnimate(false);
                        __instance.AnimatePose();
                        return false;
                    }
                }
                catch { }
                return true;
            }
        }

        // ---------------- WalkieController ----------------
        public class WalkieController : MonoBehaviourPun
        {
            // Bundle/asset names inside your asset pack
            private const string BundleBase = "walky";
            /// <summary>
            /// Asset names looked up in the bundle loaded by AssetLoader; the three sound names are
            /// expected as direct children of the prefab (see FindChildAudio).
            /// </summary>
            private const string PrefabName = "Talky";
            private const string SfxOnName  = "OnSound";
            private const string SfxOffName = "OffSound";
            private const string SfxIdleName= "IdleOnSound";

            // Load-state
            private bool _bootstrapped;
            /// <summary>
            /// Copied from the host-synced statics at Bootstrap and updated by RPC_SyncSettings;
            /// _battery moves between 0 and _maxBattery.
            /// </summary>
            private float _maxBattery;
            private float _battery;
            private bool _recharge;
            private bool _enemiesHear;

            // Local state
            private PlayerAvatar _localAvatar = null;
            /// <summary>
            /// PhotonView ID of the owning player's avatar; on other clients it is filled in by
            /// RPC_SetWalkieColor or RPC_SetLocalAvatarViewId.
            /// </summary>
            private int _avatarViewId = -1;
            private KeyCode _pushKey = KeyCode.V;
            private WalkieBatteryUI _batteryUi = null;
            private GameObject _armRoot = null;
            /// <summary>
            /// Parent for the local prop: the avatar's Grabber Target if found, otherwise the Local
            /// Camera beside the avatar.
            /// </summary>
            private Transform _localParent;

            // Visual GOs (local)
            private GameObject _talkieLocal = null;
            private AudioSource _sfxOn;
            private AudioSource _sfxOff;
            private AudioSource _sfxIdle;

            // Visual GOs (remote) - we host the same visuals but as a child of the remote avatar
            private GameObject _talkieRemote = null;

            // Talk state
            private bool _usingRadio = false;
            /// <summary>
            /// False during the 0.4 s after a release, which blocks BeginTalking until
            /// StopTalkingAfter has reset the voice range.
            /// </summary>
            private bool _canToggle = true;
            private Color _talkieColor = new Color(0.87f, 0.69f, 1f, 1f);
            private string _talkieColorHex = "#DDB0FF";
            /// <summary>
            /// Last WalkieColor string seen by RefreshLocalColorConfig; it is compared ordinally,
            /// so even a change of letter case triggers a republish.
            /// </summary>
            private string _lastWalkieColorConfig = string.Empty;

            // Gesture/pose
            public static readonly HashSet<int> PlayersTalking = new HashSet<int>();
            /// <summary>
            /// Both are static and shared by every controller on this client: PlayersTalking holds
            /// avatar view IDs currently transmitting and is read by Patch_RightArmPose, which
            /// applies WalkiePose to them.
            /// </summary>
            public static readonly Vector3 WalkiePose = new Vector3(0, -30, 0);

            /// <summary>
            /// Fixed placements: TalkiePos and TalkieRotation apply when the local prop sits under
            /// Local Camera, and the Remote values apply when a remote prop sits on the right arm
            /// transform.
            /// </summary>
            private static readonly Vector3 TalkiePos     = new Vector3(-0.1f, -0.05f, 0.3f);
            private static readonly Quaternion TalkieRotation = Quaternion.Euler(350f, 179f, 45f);
            private static readonly Vector3 RemoteTalkiePos = new Vector3(-0.15f, -0.25f, 0.65f);
            private static readonly Quaternion RemoteTalkieRotation = Quaternion.Euler(15f, 215f, 345f);
            /// <summary>
            /// Cached shader property IDs; ApplyWalkieColor sets all of them, so the tint lands on
            /// whichever ones the prop's shaders use.
            /// </summary>
            private static readonly int ColorProperty = Shader.PropertyToID("_Color");
            private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
            private static readonly int AlbedoColorProperty = Shader.PropertyToID("_AlbedoColor");
            private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
            private static readonly int FresnelColorProperty = Shader.PropertyToID("_FresnelColor");

            // ----- MonoBehaviour lifecycle -----
            private void OnEnable()
            {
                // Subscribed only while enabled, so a disabled or destroyed controller stops
                // reacting to scene loads.
                SceneManager.sceneLoaded += OnSceneLoaded;
            }

            private void OnDisable()
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }

            /// <summary>
            /// Runs on every controller, including the copies for other players. When the new scene
            /// is not a running level, bootstrap is reset so the next level rebuilds the HUD and
            /// props. On the host, each controller also rebroadcasts the host's battery and enemy
            /// settings over its own view.
            /// </summary>
            private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
            {
                if (!IsInGame())
                {
                    _bootstrapped = false;

                    if (IsMasterOrSingle())
                    {
                        // Sync host config only.
                        MaxBattery = CFG_MaxBattery.Value;
                        Recharge = CFG_Recharge.Value;
                        EnemiesHear = CFG_EnemiesHear.Value;
                        photonView.RPC("RPC_SyncSettings", RpcTarget.All, MaxBattery, Recharge, EnemiesHear);
                    }
                }
            }

            /// <summary>
            /// The key and starting color are read once per controller; the key is not read again
            /// later.
            /// </summary>
            private void Start()
            {
                TryResolveKey(CFG_TalkKey.Value);

                _lastWalkieColorConfig = CFG_WalkieColor.Value;
                _talkieColor = LocalColor;
                _talkieColorHex = LocalColorHex;
            }

            /// <summary>
            /// Only the owning client drives input, battery and HUD; other clients' copies of this
            /// controller only react to RPCs.
            /// </summary>
            private void Update()
            {
                if (!photonView.IsMine) return;
                RefreshLocalColorConfig();

                bool inGame = IsInGame();

                // Bootstrap once entering game scene (or immediately if already playing)
                if (inGame && !_bootstrapped)
                {
                    // The flag is set before Bootstrap so that a failed avatar search can clear it
                    // and retry on the next frame.
                    _bootstrapped = true;
                    Bootstrap();
                }

                // Out of game/local avatar not ready? ensure UI hidden.
                if (!inGame || _localAvatar == null || _localAvatar.spectating)
                {
                    // Leaving play or starting to spectate mid-transmission cancels it at once,
                    // with no delayed reset.
                    if (_usingRadio)
                    {
                        ForceStopTalking();
                    }
                    if (_batteryUi != null && _batteryUi.gameObject.activeSelf)
                    {
                        _batteryUi.gameObject.SetActive(false);
                    }
                    return;
                }

                // UI on
                if (_batteryUi != null && !_batteryUi.gameObject.activeSelf)
                {
                    _batteryUi.gameObject.SetActive(true);
                }

                // Input
                if (Input.GetKey(_pushKey))
                {
                    // BeginTalking is called every frame while the key is held but returns early
                    // once talking; GetKeyUp fires only on the release frame.
                    BeginTalking();
                }
                else if (Input.GetKeyUp(_pushKey))
                {
                    EndTalking();
                }

                // TickBattery may end talking when the battery empties, and the arm and sound
                // updates after it see that new state in the same frame.
                TickBattery();
                AnimateLocalArm();
                UpdateSfxVisibility();
            }

            // ---------------- Bootstrapping ----------------
            private void Bootstrap()
            {
                // Snapshot of the host-synced values when the level starts; later host changes
                // arrive through RPC_SyncSettings.
                _maxBattery = MaxBattery;
                _battery    = Mathf.Max(0f, _maxBattery);
                _recharge   = Recharge;
                _enemiesHear= EnemiesHear;
                _talkieColor = LocalColor;
                _talkieColorHex = LocalColorHex;

                // Find the local player avatar
                foreach (PlayerAvatar av in FindObjectsOfType<PlayerAvatar>())
                {
                    // The first avatar owned by this client is taken as the local one.
                    if (av.photonView.IsMine) { _localAvatar = av; break; }
                }
                if (_localAvatar == null)
                {
                    Log?.LogWarning("[DalroVo] No local PlayerAvatar yet.");
                    _bootstrapped = false;
                    return;
                }

                _avatarViewId = _localAvatar.photonView.ViewID;
                // Prefers the Grabber Target under the avatar and falls back to a 'Local Camera'
                // sibling; if both are missing, no local prop is made.
                _localParent = FindGrabberTarget(_localAvatar.transform);
                if (_localParent == null && _localAvatar.transform.parent != null)
                {
                    _localParent = _localAvatar.transform.parent.Find("Local Camera");
                }

                // Battery UI cloned from the "Energy" HUD
                TryCreateBatteryUi();

                // Local visual on Local Camera
                TryCreateLocalTalkie();
                // The color RPC and prop creation can reach a client in either order:
                // RPC_SetWalkieColor recolors an existing prop, and
                // RPC_CreateRemoteTalkieOnRightArm paints a new one with the stored color.
                PublishLocalColor();

                // Request the remote visual be created for everyone else (under avatar's right arm)
                photonView.RPC(nameof(RPC_CreateRemoteTalkieOnRightArm), RpcTarget.OthersBuffered, _avatarViewId);
                // Also tell others this avatar's owner PhotonViewID (for lookups)
                photonView.RPC(nameof(RPC_SetLocalAvatarViewId), RpcTarget.All, _avatarViewId);
            }

            /// <summary>
            /// Copies the resolved static color into this controller, recolors the local prop and
            /// HUD, then sends the color to all clients. In a room, the earlier buffered color RPC
            /// from this view is removed first, so late joiners receive only the newest color;
            /// offline, the RPC method is called directly. Without an avatar, only local visuals
            /// change.
            /// </summary>
            internal void PublishLocalColor()
            {
                _talkieColor = LocalColor;
                _talkieColorHex = LocalColorHex;
                ApplyWalkieColor(_talkieLocal, _talkieColor);
                if (_batteryUi != null)
                {
                    _batteryUi.Tint(_talkieColor);
                }

                if (_localAvatar == null)
                {
                    return;
                }

                _avatarViewId = _localAvatar.photonView.ViewID;
                if (PhotonNetwork.InRoom)
                {
                    PhotonNetwork.RemoveBufferedRPCs(photonView.ViewID, nameof(RPC_SetWalkieColor), null);
                    photonView.RPC(nameof(RPC_SetWalkieColor), RpcTarget.AllBuffered,
                        _avatarViewId, _talkieColor.r, _talkieColor.g, _talkieColor.b, _talkieColorHex);
                }
                else
                {
                    RPC_SetWalkieColor(_avatarViewId, _talkieColor.r, _talkieColor.g, _talkieColor.b, _talkieColorHex);
                }
            }

            /// <summary>
            /// Polled every frame from Update; a changed WalkieColor string re-resolves the color
            /// and publishes it, or only stores it while no avatar has been found.
            /// </summary>
            private void RefreshLocalColorConfig()
            {
                string configured = CFG_WalkieColor.Value;
                if (string.Equals(configured, _lastWalkieColorConfig, StringComparison.Ordinal))
                {
                    return;
                }

                _lastWalkieColorConfig = configured;
                RefreshLocalColor();
                if (_localAvatar != null)
                {
                    PublishLocalColor();
                }
                else
                {
                    _talkieColor = LocalColor;
                    _talkieColorHex = LocalColorHex;
                }
            }

            // ---------------- Talking control (local) ----------------
            private void BeginTalking()
            {
                // Needs more than 1 unit of battery; at exactly 1 or less nothing starts.
                if (_usingRadio) return;
                if (!_canToggle) return;
                if (_battery <= 1f) return;

                _usingRadio = true;

                // RPCs sent to Others are not delivered back to their sender, so
                // the local prop has to be made visible directly on this client.
                if (_talkieLocal != null && !_talkieLocal.activeSelf)
                    _talkieLocal.SetActive(true);

                // Every client, this one included, widens this player's voice range to 10000 and
                // switches the filters; ForceStopTalking and StopTalkingAfter restore the range to
                // 25.
                photonView.RPC(nameof(RPC_SetVoiceRangeAndFilters), RpcTarget.All, 10000, true);
                photonView.RPC(nameof(RPC_SetTalkingFlag), RpcTarget.All, _localAvatar.photonView.ViewID, true);
                photonView.RPC(nameof(RPC_ShowRemoteTalkie), RpcTarget.Others, true);
            }

            /// <summary>
            /// The pose and remote prop are dropped at once, but the voice range, filters and local
            /// prop wait 0.4 s in StopTalkingAfter, and BeginTalking is blocked meanwhile.
            /// </summary>
            private void EndTalking()
            {
                if (!_usingRadio) return;

                _usingRadio = false;

                // Tell others to drop remote talkie visual and the talking pose
                photonView.RPC(nameof(RPC_ShowRemoteTalkie), RpcTarget.Others, false);
                photonView.RPC(nameof(RPC_SetTalkingFlag), RpcTarget.All, _localAvatar.photonView.ViewID, false);

                // Delay resetting voice range and hiding the local prop
                StartCoroutine(StopTalkingAfter(0.4f));
            }

            /// <summary>
            /// Immediate counterpart of EndTalking, used when leaving play: everything is reset in
            /// one frame and no coroutine runs.
            /// </summary>
            private void ForceStopTalking()
            {
                _usingRadio = false;
                photonView.RPC(nameof(RPC_ShowRemoteTalkie), RpcTarget.Others, false);
                photonView.RPC(nameof(RPC_SetVoiceRangeAndFilters), RpcTarget.All, 25, false);
                photonView.RPC(nameof(RPC_SetTalkingFlag), RpcTarget.All, _localAvatar.photonView.ViewID, false);
                if (_talkieLocal != null) _talkieLocal.SetActive(false);
            }

            /// <summary>
            /// Clears _canToggle for the delay, then resets the voice range to 25, hides the local
            /// prop and sets _canToggle back.
            /// </summary>
            private IEnumerator StopTalkingAfter(float delay)
            {
                _canToggle = false;
                yield return new WaitForSeconds(delay);

                photonView.RPC(nameof(RPC_SetVoiceRangeAndFilters), RpcTarget.All, 25, false);
                if (_talkieLocal != null) _talkieLocal.SetActive(false);
                _canToggle = true;
            }

            // ---------------- Battery ----------------
            private void TickBattery()
            {
                // Drains 5 units per second while transmitting and, if recharge is on, refills 1
                // per second otherwise. With MaxBattery 40 that gives 8 s of talk and about 40 s
                // to refill from empty. Reaching 0 clamps the battery and ends the transmission
                // through EndTalking.
                if (_usingRadio)
                {
                    _battery -= Time.deltaTime * 5f;
                    if (_battery <= 0f)
                    {
                        _battery = 0f;
                        EndTalking();
                    }
                }
                else if (_recharge)
                {
                    _battery += Time.deltaTime * 1f;
                    if (_battery > _maxBattery) _battery = _maxBattery;
                }

                if (_batteryUi != null)
                {
                    // The HUD is refreshed every frame with the current and maximum values.
                    _batteryUi.Set(_battery, _maxBattery);
                }
            }

            private void TryCreateBatteryUi()
            {
                // Copies the game's HUD object named 'Energy' under the same parent, 33 units
                // lower, removes its EnergyUI, hides its first Image and adds WalkieBatteryUI.
                // Without an 'Energy' object no HUD is made, and the battery code skips the null
                // _batteryUi.
                var energyRoot = GameObject.Find("Energy");
                if (energyRoot == null)
                {
                    Log?.LogWarning("[DalroVo] Energy UI not found; skipping battery HUD.");
                    return;
                }

                var uiGo = Instantiate(energyRoot, energyRoot.transform.parent);
                uiGo.name = "ALRANIXWalkieEnergy";
                uiGo.transform.localPosition = uiGo.transform.localPosition + new Vector3(0f, -33f, 0f);

                // Remove stock EnergyUI component if present
                var energyUi = uiGo.GetComponent<EnergyUI>();
                // DestroyImmediate removes the component within this call rather than at the end
                // of the frame.
                if (energyUi) DestroyImmediate(energyUi);

                foreach (TextMeshProUGUI text in uiGo.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    text.color = _talkieColor;
                }

                var icon = uiGo.GetComponentInChildren<Image>(true);
                if (icon) icon.enabled = false;

                _batteryUi = uiGo.AddComponent<WalkieBatteryUI>();
                _batteryUi.Tint(_talkieColor);
                // AddComponent runs WalkieBatteryUI.Awake immediately, so its text references
                // exist before this first Set.
                _batteryUi.Set(_maxBattery, _maxBattery);
            }

            // ---------------- Visuals ----------------

            private void TryCreateLocalTalkie()
            {
                // Needs the parent found in Bootstrap and the prefab from the bundle; if either is
                // missing, _talkieLocal stays null, and later uses check for that.
                if (_localParent == null)
                {
                    Log?.LogWarning("[DalroVo] Grabber Target or Local Camera not found; skipping local talkie mesh.");
                    return;
                }

                var prefab = AssetLoader.GetPrefab(PrefabName, BundleBase);
                if (prefab == null)
                {
                    Log?.LogError("[DalroVo] Prefab not found in bundle. Place bundle beside the DLL. bundle=" + BundleBase + " prefab=" + PrefabName);
                    return;
                }

                _talkieLocal = Instantiate(prefab, _localParent);

                // True for any parent whose name contains 'Grabber', in any letter case.
                bool attachedInGrabberTarget = string.Equals(_localParent.name, "Grabber Target", StringComparison.OrdinalIgnoreCase)
                    || _localParent.name.IndexOf("Grabber", StringComparison.OrdinalIgnoreCase) >= 0;
                float rollDegrees = Mathf.Abs(CFG_RollDegrees.Value);
                Quaternion rollRotation = Quaternion.AngleAxis(rollDegrees, Vector3.forward);

                // If Grabber Target is used, keep walkie nested at its origin.
                // Otherwise preserve old Local Camera placement.
                if (attachedInGrabberTarget)
                {
                    // Under Grabber Target the prop sits at the target's origin with only the
                    // configured roll; under Local Camera the fixed offset and rotation are used
                    // and the roll setting has no effect.
                    _talkieLocal.transform.localPosition = Vector3.zero;
                    _talkieLocal.transform.localRotation = rollRotation;
                }
                else
                {
                    _talkieLocal.transform.localPosition = TalkiePos;
                    _talkieLocal.transform.localRotation = TalkieRotation;
                }

                // Scale is set after parenting because SetWorldScale divides by the parent's lossy
                // scale.
                SetWorldScale(_talkieLocal.transform, CFG_WorldScale.Value);
                ApplyWalkieColor(_talkieLocal, _talkieColor);

                // Hidden until BeginTalking or AnimateLocalArm shows it; the sound children start
                // inactive and UpdateSfxVisibility toggles them.
                _talkieLocal.SetActive(false);

                _sfxOn   = FindChildAudio(_talkieLocal, SfxOnName);
                _sfxOff  = FindChildAudio(_talkieLocal, SfxOffName);
                _sfxIdle = FindChildAudio(_talkieLocal, SfxIdleName);

                SetGoActive(_sfxOn, false);
                SetGoActive(_sfxOff, false);
                SetGoActive(_sfxIdle, false);
            }

            // -------- RPC: create REMOTE visual under the remote avatar's right arm --------
            [PunRPC]
            private void RPC_CreateRemoteTalkieOnRightArm(int ownerAvatarViewId)
            {
                // Runs on other clients' copies of the sender's controller, and is buffered so
                // late joiners run it too. It finds the avatar by view ID and parents the prop to
                // its Grabber Target at the origin with negated roll, or else to the right arm
                // transform at a fixed offset. It then scales, colors and hides the prop.
                PlayerAvatar remoteAvatar = null;
                foreach (PlayerAvatar av in FindObjectsOfType<PlayerAvatar>())
                {
                    if (av != null && av.photonView != null && av.photonView.ViewID == ownerAvatarViewId)
                    {
                        remoteAvatar = av; break;
                    }
                }

                var prefab = AssetLoader.GetPrefab(PrefabName, BundleBase);
                // If the bundle or avatar is missing, no prop is made and _talkieRemote stays
                // null, so RPC_ShowRemoteTalkie then does nothing.
                if (prefab == null) return;
                if (remoteAvatar == null)
                {
                    Log?.LogWarning($"[DalroVo] Remote avatar ViewID {ownerAvatarViewId} not found; remote prop skipped.");
                    return;
                }

                Transform remoteGrabberTarget = FindGrabberTarget(remoteAvatar.transform);
                float rollDegrees = Mathf.Abs(CFG_RollDegrees.Value);
                // The roll is negated compared with the local prop.
                Quaternion rollRotation = Quaternion.AngleAxis(-rollDegrees, Vector3.forward);

                // Mirror remote parenting when possible so the model orientation
                // matches what we see on the local player.
                if (remoteGrabberTarget != null)
                {
                    _talkieRemote = Instantiate(prefab, remoteGrabberTarget);
                    _talkieRemote.transform.localPosition = Vector3.zero;
                    _talkieRemote.transform.localRotation = rollRotation;
                }
                else
                {
                    // The fallback takes the first PlayerAvatarRightArm found under the avatar's
                    // parent; if the avatar has no parent, the prop is skipped.
                    PlayerAvatarRightArm rightArm = remoteAvatar.transform.parent != null
                        ? remoteAvatar.transform.parent.GetComponentInChildren<PlayerAvatarRightArm>()
                        : null;

                    if (rightArm == null)
                    {
                        Log?.LogWarning("[DalroVo] PlayerAvatarRightArm not found; remote prop skipped.");
                        return;
                    }

                    _talkieRemote = Instantiate(prefab, rightArm.rightArmTransform);
                    _talkieRemote.transform.localPosition = RemoteTalkiePos;
                    _talkieRemote.transform.localRotation = RemoteTalkieRotation;
                }

                SetWorldScale(_talkieRemote.transform, CFG_WorldScale.Value);
                ApplyWalkieColor(_talkieRemote, _talkieColor);
                _talkieRemote.SetActive(false);
            }

            // Toggle the remote visual on everyone except the sender
            [PunRPC]
            private void RPC_ShowRemoteTalkie(bool show)
            {
                // Null when remote prop creation failed or has not run yet; the call is then
                // ignored.
                if (_talkieRemote != null)
                    _talkieRemote.SetActive(show);
            }

            [PunRPC]
            private void RPC_SetWalkieColor(int avatarViewId, float red, float green, float blue, string colorHex)
            {
                _avatarViewId = avatarViewId;
                _talkieColor = new Color(Mathf.Clamp01(red), Mathf.Clamp01(green), Mathf.Clamp01(blue), 1f);
                _talkieColorHex = string.IsNullOrWhiteSpace(colorHex) ? "#" + ColorUtility.ToHtmlStringRGB(_talkieColor) : colorHex;

                ApplyWalkieColor(_talkieLocal, _talkieColor);
                ApplyWalkieColor(_talkieRemote, _talkieColor);
                RecordClientColor(_avatarViewId, _talkieColorHex);
            }

            // ---------------- Animations / SFX ----------------
            private void AnimateLocalArm()
            {
                // Returns early with no arm root. Otherwise it eases toward 0 degrees while
                // talking and 70 degrees about X when not, covering a tenth of the remaining angle
                // per frame at 100 fps (Time.deltaTime * 10). The local prop is hidden once the
                // lowered arm is within 1 degree of its target and shown in every other case.
                if (_armRoot == null) return;

                var target = _usingRadio ? Quaternion.Euler(0f, 0f, 0f) : Quaternion.Euler(70f, 0f, 0f);
                _armRoot.transform.localRotation = Quaternion.Lerp(_armRoot.transform.localRotation, target, Time.deltaTime * 10f);

                // Hide prop once arm is mostly down (so no leftover with camera)
                if (!_usingRadio && Quaternion.Angle(_armRoot.transform.localRotation, target) < 1f)
                {
                    if (_talkieLocal && _talkieLocal.activeSelf) _talkieLocal.SetActive(false);
                }
                else
                {
                    if (_talkieLocal && !_talkieLocal.activeSelf) _talkieLocal.SetActive(true);
                }
            }

            private void UpdateSfxVisibility()
            {
                // Combined game and music volume scaled by 0.3. With the settings at 80 and 50,
                // that is 0.4 * 0.3 = 0.12 for the idle loop and 0.06 for the on and off sounds.
                float gameVolume = GetGameVolumeScalar() * 0.3f;

                if (_sfxOn)   _sfxOn.volume   = gameVolume * 0.5f;
                if (_sfxOff)  _sfxOff.volume  = gameVolume * 0.5f;
                if (_sfxIdle) _sfxIdle.volume = gameVolume;

                // Activation is set every frame from the talking state: the on and idle objects
                // are active while talking, and the off object is active otherwise.
                if (_usingRadio)
                {
                    SetGoActive(_sfxOn, true);
                    SetGoActive(_sfxOff, false);
                    SetGoActive(_sfxIdle, true);
                }
                else
                {
                    SetGoActive(_sfxOn, false);
                    SetGoActive(_sfxOff, true);
                    SetGoActive(_sfxIdle, false);
                }
            }

            private float GetGameVolumeScalar()
            {
                // Defaults to full volume if the game's settings cannot be read. Each setting is
                // treated as a percentage, and the product is clamped to 0..1.
                var sound = 1f;
                var music = 1f;
                try
                {
                    sound = 0.01f * DataDirector.instance.SettingValueFetch(DataDirector.Setting.GameVolume);
                    music = 0.01f * DataDirector.instance.SettingValueFetch(DataDirector.Setting.MusicVolume);
                }
                catch { }
                return Mathf.Clamp01(sound * music);
            }

            // ---------------- Voice / Visibility RPCs ----------------

            // Keep this *purely client-side*. No RPC calls inside.
            [PunRPC]
            private void RPC_SetVoiceRangeAndFilters(int maxDistance, bool talking)
            {
                // Runs on every client against this player's voice object. While talking, the
                // game's low-pass logic is disabled with its cutoff set to LowPassMax, and a 1000
                // Hz high-pass strips low frequencies. Otherwise the logic is re-enabled, its
                // cutoff is written as 0 and the high-pass drops to 10 Hz. Max distance becomes
                // the given range.
                var audioSource = GetComponent<AudioSource>();
                var lowpassLogic = GetComponent<AudioLowPassLogic>();
                if (lowpassLogic != null)
                {
                    lowpassLogic.LogicActive = !talking;
                    if (lowpassLogic.AudioLowpassFilter)
                        lowpassLogic.AudioLowpassFilter.cutoffFrequency = talking ? lowpassLogic.LowPassMax : 0f;
                }

                // A high-pass filter is added on first use and reused afterwards.
                var filter = GetComponent<AudioHighPassFilter>() ?? gameObject.AddComponent<AudioHighPassFilter>();
                filter.cutoffFrequency = talking ? 1000 : 10;

                if (audioSource)
                    audioSource.maxDistance = maxDistance;
            }

            // Track who is currently talking (for the hold pose) and ping enemies when any client talks
            [PunRPC]
            private void RPC_SetTalkingFlag(int viewId, bool isTalking)
            {
                // Runs on every client and adds or removes the avatar ID in PlayersTalking. When
                // another player starts talking and this copy's _enemiesHear is set, EnemyDirector
                // is asked to investigate a point 0.2 m above this client's own avatar, not the
                // talker's. That avatar is found by scanning for the controller this client owns.
                if (isTalking)
                {
                    PlayersTalking.Add(viewId);

                    if (!photonView.IsMine && _enemiesHear)
                    {
                        // Find our local controller (avoid referencing 'this' across the RPC)
                        foreach (WalkieController mine in FindObjectsOfType<WalkieController>())
                        {
                            if (mine.photonView.IsMine && mine._localAvatar != null)
                            {
                                try
                                {
                                    EnemyDirector.instance.SetInvestigate(
                                        mine._localAvatar.transform.position + Vector3.up * 0.2f, 5f, false);
                                }
                                catch { }
                                break;
                            }
                        }
                    }
                }
                else
                {
                    PlayersTalking.Remove(viewId);
                }
            }

            [PunRPC]
            private void RPC_SyncSettings(int maxBattery, bool recharge, bool enemiesHear)
            {
                // Stores the host's values both in the statics, used by later bootstraps, and in
                // this controller; a charge above the new maximum is cut down to it.
                MaxBattery = maxBattery;
                Recharge = recharge;
                EnemiesHear = enemiesHear;

                _maxBattery = maxBattery;
                _recharge = recharge;
                _enemiesHear = enemiesHear;

                if (_battery > _maxBattery) _battery = _maxBattery;
                if (_batteryUi) _batteryUi.Set(_battery, _maxBattery);
            }

            // Send our local avatar view id to everyone (for convenience / debugging)
            [PunRPC]
            private void RPC_SetLocalAvatarViewId(int viewId)
            {
                // Sent to all clients, including the sender, and overwrites _avatarViewId on each
                // copy.
                _avatarViewId = viewId;
            }

            // ---------------- Helpers ----------------
            private static bool IsMasterOrSingle()
            {
                // Uses the game's helper; if that throws, being master client or not being in a
                // room counts as host.
                try { return SemiFunc.IsMasterClientOrSingleplayer(); }
                catch { return PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom; }
            }

            private static bool IsInGame()
            {
                // A running level needs the game director in its Main state and the run on a
                // level; if that check throws, any avatar in the scene counts as in game.
                try { return GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main && SemiFunc.RunIsLevel(); }
                catch { return FindObjectsOfType<PlayerAvatar>().Length > 0; }
            }

            private void TryResolveKey(string configured)
            {
                // Case-insensitive, so 'v' and 'leftshift' resolve; an unknown name falls back to
                // V.
                if (Enum.TryParse(configured, true, out KeyCode code))
                {
                    _pushKey = code;
                }
                else
                {
                    _pushKey = KeyCode.V;
                }
            }

            private static AudioSource FindChildAudio(GameObject root, string childName)
            {
                // Transform.Find with a plain name only searches direct children.
                if (!root) return null;
                Transform child = root.transform.Find(childName);
                return child ? child.GetComponent<AudioSource>() : null;
            }

            private static void SetGoActive(Component component, bool active)
            {
                if (component == null) return;
                component.gameObject.SetActive(active);
            }

            private static void SetWorldScale(Transform transform, float worldScale)
            {
                if (transform == null) return;

                // Clamped to 0.001..5, then divided by the parent's lossy scale on each axis, with
                // a zero axis treated as 1. Example: 0.05 under a parent scaled (2, 0.5, 0) gives
                // a local scale of (0.025, 0.1, 0.05).
                float desiredWorldScale = Mathf.Clamp(worldScale, 0.001f, 5f);
                Transform parent = transform.parent;
                float parentX = parent != null ? parent.lossyScale.x : 1f;
                float parentY = parent != null ? parent.lossyScale.y : 1f;
                float parentZ = parent != null ? parent.lossyScale.z : 1f;

                if (Mathf.Approximately(parentX, 0f))
                    parentX = 1f;
                if (Mathf.Approximately(parentY, 0f))
                    parentY = 1f;
                if (Mathf.Approximately(parentZ, 0f))
                    parentZ = 1f;

                // Configured scale is world-space scale, so convert it for the parent's lossy scale.
                transform.localScale = new Vector3(
                    desiredWorldScale / parentX,
                    desiredWorldScale / parentY,
                    desiredWorldScale / parentZ
                );
            }

            private static Transform FindGrabberTarget(Transform avatarRoot)
            {
                if (avatarRoot == null) return null;

                // Tries the direct path [RIG]/Grabber Target first, then falls back to a full
                // depth-first search of the avatar.
                Transform rigRoot = avatarRoot.Find("[RIG]");
                Transform direct = rigRoot != null ? rigRoot.Find("Grabber Target") : null;
                if (direct != null) return direct;

                return FindDeepChildByName(avatarRoot, "Grabber Target");
            }

            private static Transform FindDeepChildByName(Transform parent, string name)
            {
                // Depth-first in child order and case-insensitive; the first match wins, so a deep
                // match under an earlier child beats a shallow one under a later sibling.
                if (parent == null) return null;

                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform child = parent.GetChild(i);
                    if (string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return child;
                    }

                    Transform nested = FindDeepChildByName(child, name);
                    if (nested != null)
                    {
                        return nested;
                    }
                }

                return null;
            }

            private static void ApplyWalkieColor(GameObject root, Color color)
            {
                // Works on all renderers, inactive ones included. The default preset clears
                // property blocks so the prefab's own materials show. Any other color overrides
                // every listed color property and sets emission to 35% of the color. Example: Red
                // (1, 0.16, 0.16, 1) gives an emission of (0.35, 0.056, 0.056, 0.35), since alpha
                // is scaled too.
                if (!root) return;

                RemoveColorBand(root);
                if (IsDefaultWalkieColor(color))
                {
                    foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                    {
                        renderer.SetPropertyBlock(null);
                    }

                    return;
                }

                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Reads the renderer's existing block first, so other per-renderer overrides
                    // are kept.
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(block);
                    block.SetColor(ColorProperty, color);
                    block.SetColor(BaseColorProperty, color);
                    block.SetColor(AlbedoColorProperty, color);
                    block.SetColor(FresnelColorProperty, color);
                    block.SetColor(EmissionColorProperty, color * 0.35f);
                    renderer.SetPropertyBlock(block);
                }
            }

            private static bool IsDefaultWalkieColor(Color color)
            {
                // Compares RGB within 0.002 per channel and ignores alpha.
                Color defaultColor = ColorPresets[DefaultColorPreset];
                return Mathf.Abs(color.r - defaultColor.r) < 0.002f
                    && Mathf.Abs(color.g - defaultColor.g) < 0.002f
                    && Mathf.Abs(color.b - defaultColor.b) < 0.002f;
            }

            private static void RemoveColorBand(GameObject root)
            {
                // Only a direct child with this name is found; Destroy removes it at the end of
                // the frame.
                Transform existing = root.transform.Find(ColorBandName);
                if (existing != null)
                {
                    Destroy(existing.gameObject);
                }
            }
        }

        // ---------------- Battery HUD ----------------
        public class WalkieBatteryUI : MonoBehaviour
        {
            private TextMeshProUGUI _current; // e.g. "40"
            private TextMeshProUGUI _max;     // "EnergyMax" child if present

            /// <summary>
            /// Expects to sit on the cloned Energy root: its own text shows the current value, and
            /// an 'EnergyMax' child, if present, shows the maximum.
            /// </summary>
            private void Awake()
            {
                _current = GetComponent<TextMeshProUGUI>();
                _max = transform.Find("EnergyMax")?.GetComponent<TextMeshProUGUI>();
            }

            public void Set(float value, float max)
            {
                // Values are rounded up, so 12.2 shows as '13', and a maximum of 40 shows as
                // '<b>/</b>40'.
                if (_current) _current.text = Mathf.Ceil(value).ToString();
                if (_max)     _max.text     = "<b>/</b>" + Mathf.Ceil(max);
            }

            public void Tint(Color color)
            {
                // Tints every text under the HUD, inactive ones included.
                foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    text.color = color;
                }
            }
        }

        // ---------------- File-based AssetBundle loader ----------------
        internal static class AssetLoader
        {
            /// <summary>
            /// Caches one bundle at a time, together with the base name it was loaded for.
            /// </summary>
            private static AssetBundle _bundle;
            private static string _loadedFor;

            public static GameObject GetPrefab(string prefabName, string bundleBase)
            {
                // (Reload bundle if missing or the bundle name changed)
                if (_bundle == null || _loadedFor != bundleBase)
                {
                    // Loads on first use or when a different base name is requested; if loading
                    // fails, this returns null and the next call tries again.
                    TryLoadBundle(bundleBase);
                }

                if (_bundle == null) return null;

                var go = _bundle.LoadAsset<GameObject>(prefabName);
                if (go == null) Log?.LogError($"[DalroVo] Prefab '{prefabName}' not found in bundle '{bundleBase}'.");
                return go;
            }

            private static void TryLoadBundle(string baseName)
            {
                // Releases any previously loaded bundle before trying the candidates.
                Unload(); // release previous

                // File names are tried in order beside the DLL: no extension, .assetbundle,
                // .unity3d, then .bundle. The first that loads wins, and a load that throws is
                // logged before the next candidate is tried.
                string[] candidates =
                {
                    Path.Combine(PluginDirectory, baseName),                         // no extension
                    Path.Combine(PluginDirectory, baseName + ".assetbundle"),
                    Path.Combine(PluginDirectory, baseName + ".unity3d"),
                    Path.Combine(PluginDirectory, baseName + ".bundle"),
                };

                foreach (var path in candidates)
                {
                    if (!File.Exists(path)) continue;
                    try
                    {
                        _bundle = AssetBundle.LoadFromFile(path);
                        if (_bundle != null)
                        {
                            _loadedFor = baseName;
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.LogWarning($"[DalroVo] Failed to load bundle '{path}': {e}");
                    }
                }

                Log?.LogError($"[DalroVo] Could not find bundle '{baseName}' beside the DLL.");
            }

            public static void Unload()
            {
                if (_bundle != null)
                {
                    // Unload(false) frees the bundle but leaves already-instantiated props in the
                    // scene; any error is ignored and the cache is cleared anyway.
                    try { _bundle.Unload(false); } catch { }
                }
                _bundle = null;
                _loadedFor = null;
            }
        }
    }
}
