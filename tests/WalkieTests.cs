// The plug-in's jobs, through DalroVo loaded once as the mod loader loads it, in the game's
// stand-in. The stand-ins keep their state per process: the tests run one at a time, each in a
// session of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Alranix.WalkieTalkies;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalroVo.Tests
{
    public class WalkieTests
    {
        private static readonly DalroVoPlugin Plugin;
        private static readonly Dictionary<ConfigDefinition, object> Loaded;

        static WalkieTests()
        {
            // The config file is written before the plugin component is created so that loading
            // reads WalkieColor = red from it; every other entry keeps its default, as the first
            // test checks.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/alranix.repo.walkietalkies.cfg", "[Appearance]\nWalkieColor = red\n");
            Plugin = new GameObject("BepInEx_Manager").AddComponent<DalroVoPlugin>();
            // Snapshot of every entry's value right after load, keyed by definition; Session
            // writes these back so no test inherits another's settings.
            Loaded = Plugin.Config.Keys.ToDictionary(key => key, key => Plugin.Config[key].BoxedValue);
        }

        // ---------------- Sessions ----------------
        // Everyone leaves and the config returns to what was loaded; then the settings given
        // ("Key", "value", ...) apply, Host and Guest join, and the lobby and a level load.
        private static (Player host, Player guest) Session(params string[] settings)
        {
            // Everyone leaves first, so the two joins below start from an empty room and Host is
            // the first to join.
            Array.ForEach(PhotonNetwork.PlayerList, TheGame.Leave);
            foreach (var entry in Loaded)
            {
                Plugin.Config[entry.Key].BoxedValue = entry.Value;
            }
            // Settings come in key/value pairs; an odd count makes settings[i + 1] index past the
            // end and throw.
            for (int i = 0; i < settings.Length; i += 2)
            {
                // Settings are applied before anyone joins, so the plugin starts the session with
                // them already in place.
                Set(settings[i], settings[i + 1]);
            }

            Player host = TheGame.Join("Host"), guest = TheGame.Join("Guest");
            TheGame.LoadLobby();
            TheGame.LoadLevel();
            return (host, guest);
        }

        /// <summary>
        /// Matches on the key name alone, ignoring the section, so the first entry with that name
        /// wins; an unknown name makes First throw. SetSerializedValue parses the text into the
        /// entry's own type, such as "5" into an int for MaxBattery.
        /// </summary>
        private static void Set(string key, string value) => Plugin.Config[Plugin.Config.Keys.First(k => k.Key == key)].SetSerializedValue(value);

        /// <summary>
        /// Runs look in the given client's context and hands its result back; if As never calls it,
        /// the default of T is returned.
        /// </summary>
        private static T On<T>(Player client, Func<T> look)
        {
            T seen = default;
            TheGame.As(client, () => seen = look());
            return seen;
        }

        /// <summary>
        /// Finds, in the client's scene, the voice object whose PhotonView belongs to owner; First
        /// throws if there is none.
        /// </summary>
        private static GameObject Voice(Player client, Player owner) =>
            On(client, () => Object.FindObjectsOfType<PlayerVoiceChat>().First(v => v.GetComponent<PhotonView>().Owner == owner).gameObject);

        /// <summary>
        /// The root is the parent of the owner's avatar, and the paths "Player Avatar/[RIG]..." and
        /// "Local Camera" are looked up under it.
        /// </summary>
        private static GameObject PlayerRoot(Player client, Player owner) =>
            On(client, () => Object.FindObjectsOfType<PlayerAvatar>().First(a => a.photonView.Owner == owner).transform.parent.gameObject);

        /// <summary>
        /// Inactive children are searched too, because the prop is hidden while its owner is not
        /// talking; the result is null when no prop was made.
        /// </summary>
        private static Transform Prop(Player client, Player owner) =>
            PlayerRoot(client, owner).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Talky(Clone)");

        /// <summary>
        /// The tests read 10000 here while a transmission is on and 25 when it is off.
        /// </summary>
        private static float Range(Player client, Player owner) => Voice(client, owner).GetComponent<AudioSource>().maxDistance;

        private static Vector3 ArmPose(Player client, Player owner) => PlayerRoot(client, owner).GetComponentInChildren<PlayerAvatarRightArm>().currentPose;

        /// <summary>
        /// The HUD is looked up as a sibling of the game's "Energy" object; if "Energy" is missing,
        /// the .transform call throws rather than returning null.
        /// </summary>
        private static GameObject Hud(Player client) =>
            On(client, () => GameObject.Find("Energy").transform.parent.Find("ALRANIXWalkieEnergy").gameObject);

        /// <summary>
        /// Joins the charge text with the max text, so a full 40 battery reads
        /// "40&lt;b&gt;/&lt;/b&gt;40".
        /// </summary>
        private static string HudText(Player client) =>
            Hud(client).GetComponent<TextMeshProUGUI>().text + Hud(client).transform.Find("EnergyMax").GetComponent<TextMeshProUGUI>().text;

        /// <summary>
        /// Reads the colour the plugin set through a MaterialPropertyBlock and returns it as RGB
        /// hex without alpha, for example "FF2929".
        /// </summary>
        private static string Tint(Transform prop)
        {
            var block = new MaterialPropertyBlock();
            prop.GetComponent<Renderer>().GetPropertyBlock(block);
            return ColorUtility.ToHtmlStringRGB(block.GetColor(Shader.PropertyToID("_Color")));
        }

        /// <summary>
        /// Captures everything written to Console.Out while action runs; the plugin's log lines
        /// show up there in the form "[Level:DalroVo] ...".
        /// </summary>
        private static string Logged(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so a throwing action does not leave later output captured.
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>
        /// The key stays held after this returns; a caller lets go with Hold(player) and no key.
        /// </summary>
        private static void Talk(Player player, float seconds)
        {
            TheGame.Hold(player, KeyCode.V);
            TheGame.Run(seconds);
        }

        // ---------------- Load and attach ----------------
        [Fact]
        public void LoadingBindsEachEntryWithItsDefaultOrTheConfigFilesValue()
        {
            var expected = new Dictionary<string, object>
            {
                ["Controls.PushToTalkKey"] = "V",
                ["Battery (host only).MaxBattery"] = 40,
                ["Battery (host only).RechargeDuringLevel"] = true,
                ["Enemies (host only).EnemiesHearRadio"] = true,
                ["Appearance.WalkieColor"] = "red",
                ["Appearance.LogClientColors"] = false,
                ["Visual.WorldScale"] = 0.05f,
                ["Visual.RollDegrees"] = 0f
            };
            // Keys are flattened to "Section.Key" so the comparison does not depend on
            // ConfigDefinition instances; the dictionary comparison ignores order.
            Assert.Equal(expected, Loaded.ToDictionary(entry => entry.Key.Section + "." + entry.Key.Key, entry => entry.Value));
        }

        [Fact]
        public void EveryVoiceObjectKeepsExactlyOneController()
        {
            var (host, guest) = Session();
            // Awake is private, so reflection is used to run it a second time on voice objects
            // that already have a controller.
            MethodInfo awake = typeof(PlayerVoiceChat).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Player client in new[] { host, guest })
            {
                foreach (Player owner in new[] { host, guest })
                {
                    GameObject voice = Voice(client, owner);
                    awake.Invoke(voice.GetComponent<PlayerVoiceChat>(), null);
                    // Checks that a second Awake on each of the four voice objects still leaves
                    // exactly one controller, counting inactive ones too.
                    Assert.Single(voice.GetComponentsInChildren<DalroVoPlugin.WalkieController>(true));
                }
            }
        }

        // ---------------- Push to talk ----------------
        [Fact]
        public void HoldingTheKeyWidensTheTalkersVoiceOnEveryClientUntilAfterRelease()
        {
            var (host, guest) = Session();
            // A zero-length step lets the freshly loaded level settle before the key goes down.
            TheGame.Run(0f);
            Talk(host, 0.5f);
            foreach (Player client in new[] { host, guest })
            {
                GameObject voice = Voice(client, host);
                var lowPass = voice.GetComponent<AudioLowPassLogic>();
                // While talking, every client hears the talker's voice at range 10000, high-passed
                // at 1000 Hz, with the game's low-pass logic switched off and the cutoff opened to
                // LowPassMax.
                Assert.Equal(10000f, voice.GetComponent<AudioSource>().maxDistance);
                Assert.Equal(1000f, voice.GetComponent<AudioHighPassFilter>().cutoffFrequency);
                Assert.False(lowPass.LogicActive);
                Assert.Equal(lowPass.LowPassMax, lowPass.AudioLowpassFilter.cutoffFrequency);
            }
            Assert.True(Prop(host, host).gameObject.activeSelf);

            TheGame.Hold(host);
            // The voice stays widened for a short window after release: it is still 10000 at 0.35
            // s and back to 25 by 0.45 s.
            TheGame.Run(0.35f);
            Assert.Equal(10000f, Range(guest, host));
            TheGame.Run(0.1f);
            foreach (Player client in new[] { host, guest })
            {
                GameObject voice = Voice(client, host);
                var lowPass = voice.GetComponent<AudioLowPassLogic>();
                // After the window, the talker's voice on every client is back to range 25 and a
                // 10 Hz high-pass, with the low-pass logic active again.
                Assert.Equal(25f, voice.GetComponent<AudioSource>().maxDistance);
                Assert.Equal(10f, voice.GetComponent<AudioHighPassFilter>().cutoffFrequency);
                Assert.True(lowPass.LogicActive);
                Assert.Equal(0f, lowPass.AudioLowpassFilter.cutoffFrequency);
            }
            Assert.False(Prop(host, host).gameObject.activeSelf);
        }

        [Fact]
        public void TheTalkingFlagDropsAtReleaseAndAPressInsideTheWindowDoesNothing()
        {
            var (host, guest) = Session();
            Talk(host, 0.5f);
            TheGame.Hold(host);
            // 0.1 s after release the arm is already back in the game pose, so the talking flag
            // drops at release even while the voice window is still open.
            TheGame.Run(0.1f);
            Assert.Equal(PlayerAvatarRightArm.GamePose, ArmPose(guest, host));
            // A 0.2 s press inside the window leaves the arm and the prop unchanged.
            Talk(host, 0.2f);
            Assert.Equal(PlayerAvatarRightArm.GamePose, ArmPose(guest, host));
            Assert.False(Prop(guest, host).gameObject.activeSelf);
        }

        [Fact]
        public void AConfiguredKeyInAnyCaseWorksAndAnUnknownNameMeansV()
        {
            // "leftshift" in lower case must bind LeftShift, so holding V for 0.2 s leaves the
            // range at 25.
            var (host, guest) = Session("PushToTalkKey", "leftshift");
            Talk(host, 0.2f);
            Assert.Equal(25f, Range(guest, host));
            TheGame.Hold(host, KeyCode.LeftShift);
            TheGame.Run(0.2f);
            Assert.Equal(10000f, Range(guest, host));

            (host, guest) = Session("PushToTalkKey", "Thumb9");
            Talk(host, 0.2f);
            Assert.Equal(10000f, Range(guest, host));
        }

        [Fact]
        public void SpectatingOrLeavingTheLevelForcesTheTransmissionOff()
        {
            var (host, guest) = Session();
            Talk(host, 0.5f);
            // V stays held, yet spectating must cut the range back to 25 and hide the HUD.
            TheGame.Spectate(host);
            TheGame.Run(0f);
            Assert.Equal(25f, Range(guest, host));
            Assert.False(Hud(host).activeSelf);

            (host, guest) = Session();
            Talk(host, 0.5f);
            TheGame.LoadLobby();
            TheGame.Run(0f);
            Assert.Equal(25f, Range(guest, host));
            // After moving to the lobby, the HUD clone is gone entirely, not merely hidden.
            Assert.Null(On(host, () => GameObject.Find("ALRANIXWalkieEnergy")));
        }

        // ---------------- Battery and HUD ----------------
        [Fact]
        public void TheHudIsAClonedEnergyHudShowingTheCharge()
        {
            var (host, guest) = Session();
            TheGame.Run(0f);
            GameObject hud = Hud(host);
            // The clone sits 33 units below the game's Energy HUD.
            Assert.Equal(On(host, () => GameObject.Find("Energy")).transform.localPosition.y - 33f, hud.transform.localPosition.y);
            // The clone carries no EnergyUI, and its image is disabled.
            Assert.Null(hud.GetComponent<EnergyUI>());
            Assert.False(hud.GetComponentInChildren<Image>(true).enabled);
            // The texts use the walkie colour, here red's FF2929.
            Assert.All(hud.GetComponentsInChildren<TextMeshProUGUI>(true), text => Assert.Equal("FF2929", ColorUtility.ToHtmlStringRGB(text.color)));
            Assert.Equal("40<b>/</b>40", HudText(host));
            Talk(host, 1.35f);
            // 1.35 s of talking takes the display from 40 down to 34.
            Assert.Equal("34<b>/</b>40", HudText(host));
            TheGame.Hold(host);
            TheGame.Run(2f);
            // Two seconds after release, with recharge on, the display climbs from 34 to 36.
            Assert.Equal("36<b>/</b>40", HudText(host));

            // A level whose avatars spawn late still gets its HUD, full, and props.
            TheGame.LoadLobby();
            // Avatars appear only 0.5 s into this level, and the HUD must still come back full
            // while the props still attach.
            TheGame.LoadLevelSpawningAfter(0.5f);
            TheGame.Run(0f);
            Assert.Equal("40<b>/</b>40", HudText(host));
            Assert.NotNull(Prop(guest, host));
        }

        [Fact]
        public void AnEmptyBatteryEndsTheTransmissionAndACharge1OrLessCannotStartOne()
        {
            var (host, guest) = Session("MaxBattery", "5");
            // With MaxBattery 5, the charge runs out within 1.1 s of holding V, and the arm has
            // already dropped.
            Talk(host, 1.1f);
            Assert.Equal(PlayerAvatarRightArm.GamePose, ArmPose(guest, host));
            TheGame.Run(0.5f);
            // V is still held, but 0.5 s later the range is still 25 because a low charge cannot
            // start a new transmission; after 0.6 s more it can, and the range returns to 10000.
            Assert.Equal(25f, Range(guest, host));
            TheGame.Run(0.6f);
            Assert.Equal(10000f, Range(guest, host));
        }

        [Fact]
        public void WithoutRechargeDuringLevelTheChargeStaysDown()
        {
            var (host, _) = Session("RechargeDuringLevel", "false");
            Talk(host, 1.5f);
            TheGame.Hold(host);
            TheGame.Run(2f);
            // Compare with the 36 seen when recharging is allowed: here 1.5 s of talking leaves 33
            // and two idle seconds change nothing.
            Assert.Equal("33<b>/</b>40", HudText(host));
        }

        // ---------------- Host settings ----------------
        [Fact]
        public void OnlyTheHostSendsItsSettingsAndALoweredMaxCutsTheCharge()
        {
            var (host, guest) = Session();
            TheGame.Run(0f);
            // The new maximum is written to the config outside any As, so the tests rely on load
            // events rather than the change itself to spread it.
            Set("MaxBattery", "10");
            // A guest loading the lobby sends nothing, so the host's HUD stays at 40/40.
            TheGame.LoadLobby(guest);
            TheGame.Run(0f);
            Assert.Equal("40<b>/</b>40", HudText(host));

            TheGame.LoadLevel(guest);
            TheGame.Run(0f);
            // Once the host loads the lobby, the guest takes the host's maximum of 10 and its
            // charge is cut down to it.
            TheGame.LoadLobby(host);
            Assert.Equal("10<b>/</b>10", HudText(guest));
        }

        // ---------------- Colour ----------------
        [Fact]
        public void WalkieColorTakesPresetsHexAndRgbOnEveryClientElseWarnsAndClears()
        {
            var (host, guest) = Session();
            TheGame.Run(0f);
            // Presets, hex with or without '#', and 0-1 or 0-255 RGB triples are all accepted; "1,
            // 0.5, 0" gives FF8000 because 0.5 × 255 = 127.5 rounds to 128, which is 0x80.
            foreach (var (value, hex) in new[] { ("red", "FF2929"), ("#FF8800", "FF8800"), ("00ff88", "00FF88"), ("1, 0.5, 0", "FF8000"), ("51 204 102", "33CC66") })
            {
                // Set runs as the host, and the guest's copy of the host prop must change to the
                // same colour.
                TheGame.As(host, () => Set("WalkieColor", value));
                Assert.Equal(hex, Tint(Prop(host, host)));
                Assert.Equal(hex, Tint(Prop(guest, host)));
            }

            string log = Logged(() => TheGame.As(host, () => Set("WalkieColor", "plaid")));
            Assert.Contains("[Warning:DalroVo] [DalroVo] Invalid WalkieColor 'plaid', using Alranix.", log);
            // For an invalid name, a warning is logged and the tint is removed from the renderer
            // on both clients.
            Assert.False(Prop(host, host).GetComponent<Renderer>().HasPropertyBlock());
            Assert.False(Prop(guest, host).GetComponent<Renderer>().HasPropertyBlock());
        }

        [Fact]
        public void LogClientColorsLogsEachPlayerOncePerChangeAndALateJoinerGetsOnlyTheNewest()
        {
            string log = Logged(() =>
            {
                var (host, _) = Session("LogClientColors", "true");
                TheGame.Run(0.5f);
                TheGame.As(host, () => Set("WalkieColor", "Blue"));
                TheGame.Run(0.5f);
                // The late joiner adds no log lines, which is why exactly four colour lines are
                // expected.
                TheGame.Join("Late");
            });
            // Each player is logged once with red and once with blue; "Blue" matches a preset
            // whatever its case.
            string[] expected = { "Host walkie color #FF2929.", "Guest walkie color #FF2929.", "Host walkie color #407AFF.", "Guest walkie color #407AFF." };
            Assert.Equal(expected.Select(line => "[Message:DalroVo] [DalroVo] " + line), log.Split('\n').Where(line => line.Contains("walkie color")).Select(line => line.Trim()));
        }

        // ---------------- Props and pose ----------------
        [Fact]
        public void PropsHangFromGrabberTargetsAtWorldScaleAndShowWhileTalking()
        {
            var (host, guest) = Session("RollDegrees", "20");
            foreach (Player client in new[] { host, guest })
            {
                // The rig is given an uneven scale so the test can check that the prop offsets it.
                PlayerRoot(client, host).transform.Find("Player Avatar/[RIG]").localScale = new Vector3(0.5f, 2f, 4f);
            }
            TheGame.Run(0f);
            foreach (Player client in new[] { host, guest })
            {
                Transform prop = Prop(client, host);
                Assert.Same(PlayerRoot(client, host).transform.Find("Player Avatar/[RIG]/Grabber Target"), prop.parent);
                // The lossy scale equals WorldScale 0.05 on every axis despite the (0.5, 2, 4) rig
                // scale; Vector3.ToString prints two decimals.
                Assert.Equal("(0.05, 0.05, 0.05)", prop.lossyScale.ToString());
                Assert.Equal(Vector3.zero, prop.localPosition);
                Assert.Equal("FF2929", Tint(prop));
                Assert.False(prop.gameObject.activeSelf);
            }
            // RollDegrees 20 rolls the owner's own prop +20° about forward, while the copy seen by
            // the other client rolls -20°.
            Assert.Equal(Quaternion.AngleAxis(20f, Vector3.forward), Prop(host, host).localRotation);
            Assert.Equal(Quaternion.AngleAxis(-20f, Vector3.forward), Prop(guest, host).localRotation);

            Talk(host, 0.2f);
            Assert.True(Prop(host, host).gameObject.activeSelf);
            Assert.True(Prop(guest, host).gameObject.activeSelf);
            // Only the talker's prop shows; the guest's prop stays hidden on the host.
            Assert.False(Prop(host, guest).gameObject.activeSelf);
        }

        [Fact]
        public void WithoutGrabberTargetsPropsGoToTheLocalCameraAndTheRightArm()
        {
            var (host, guest) = Session();
            foreach (Player client in new[] { host, guest })
            {
                // With the grabber targets gone, the next step must make the plugin choose a
                // fallback parent.
                Object.Destroy(PlayerRoot(client, host).transform.Find("Player Avatar/[RIG]/Grabber Target").gameObject);
            }
            TheGame.Run(0f);
            // The owner's prop goes under its local camera at (-0.10, -0.05, 0.30), while the
            // other client's copy goes under the right arm at (-0.15, -0.25, 0.65).
            Assert.Same(PlayerRoot(host, host).transform.Find("Local Camera"), Prop(host, host).parent);
            Assert.Equal("(-0.10, -0.05, 0.30)", Prop(host, host).localPosition.ToString());
            Assert.Same(PlayerRoot(guest, host).GetComponentInChildren<PlayerAvatarRightArm>().rightArmTransform, Prop(guest, host).parent);
            Assert.Equal("(-0.15, -0.25, 0.65)", Prop(guest, host).localPosition.ToString());
        }

        [Fact]
        public void WithoutTheBundleAnErrorIsLoggedAndTalkingStillWorks()
        {
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(DalroVoPlugin).Assembly.Location), "walky");
            // The bundle file is moved aside, and loaded bundles are unloaded so the plugin has to
            // look for it on disk again.
            File.Move(bundle, bundle + ".away");
            try
            {
                AssetBundle.UnloadAllAssetBundles(false);
                Player host = null, guest = null;
                string log = Logged(() =>
                {
                    (host, guest) = Session();
                    Talk(host, 0.2f);
                });
                Assert.Contains("[Error:DalroVo] [DalroVo] Could not find bundle 'walky' beside the DLL.", log);
                Assert.Null(Prop(host, host));
                Assert.Null(Prop(guest, host));
                // Talking still widens the range with no props present.
                Assert.Equal(10000f, Range(guest, host));
            }
            finally
            {
                // The file is moved back whatever happens, so later tests have props again.
                File.Move(bundle + ".away", bundle);
            }
        }

        [Fact]
        public void ATalkersRightArmHoldsTheWalkiePoseOnEveryClient()
        {
            var (host, guest) = Session();
            Talk(host, 0.2f);
            foreach (Player client in new[] { host, guest })
            {
                // While the host talks, its right arm holds (0, -30, 0) on every client, and the
                // guest's arm keeps the game pose.
                Assert.Equal(new Vector3(0f, -30f, 0f), ArmPose(client, host));
                Assert.Equal(PlayerAvatarRightArm.GamePose, ArmPose(client, guest));
            }
            TheGame.Hold(host);
            TheGame.Run(0.1f);
            Assert.Equal(PlayerAvatarRightArm.GamePose, ArmPose(guest, host));
        }

        // ---------------- Enemies and sounds ----------------
        [Fact]
        public void OtherClientsAskTheirEnemiesToInvestigateUnlessTheHostTurnedItOff()
        {
            var (host, guest) = Session();
            TheGame.Run(0f);
            // Calls recorded before the press are cleared, so only those caused by this
            // transmission are counted.
            EnemyDirector.instance.investigations.Clear();
            Talk(host, 0.2f);
            // Only the guest records a call, centred 0.2 above its own avatar with radius 5; the
            // talking host records none.
            var call = Assert.Single(EnemyDirector.instance.investigations);
            Assert.Same(guest, call.client);
            Assert.Equal((PlayerRoot(guest, guest).GetComponentInChildren<PlayerAvatar>().transform.position + Vector3.up * 0.2f).ToString(), call.position.ToString());
            Assert.Equal(5f, call.radius);

            (host, _) = Session("EnemiesHearRadio", "false");
            TheGame.Run(0f);
            EnemyDirector.instance.investigations.Clear();
            Talk(host, 0.2f);
            Assert.Empty(EnemyDirector.instance.investigations);
        }

        [Fact]
        public void PropSoundsFollowTalkingAtTheGamesVolume()
        {
            // These settings are shared across the process, so the finally block puts both back to
            // 100.
            DataDirector.instance.settings[DataDirector.Setting.GameVolume] = 80;
            DataDirector.instance.settings[DataDirector.Setting.MusicVolume] = 50;
            try
            {
                var (host, _) = Session();
                TheGame.Run(0f);
                AudioSource[] sounds = new[] { "OnSound", "OffSound", "IdleOnSound" }.Select(n => Prop(host, host).Find(n).GetComponent<AudioSource>()).ToArray();
                Assert.Equal(new[] { false, true, false }, sounds.Select(s => s.gameObject.activeSelf));
                // At game volume 80 and music volume 50, the volumes must come out as 0.06, 0.06
                // and 0.12, rounded to five places to absorb float error.
                Assert.Equal(new[] { 0.06, 0.06, 0.12 }, sounds.Select(s => Math.Round(s.volume, 5)));
                Talk(host, 0.2f);
                // Talking swaps the off sound for the on and idle sounds.
                Assert.Equal(new[] { true, false, true }, sounds.Select(s => s.gameObject.activeSelf));
            }
            finally
            {
                DataDirector.instance.settings[DataDirector.Setting.GameVolume] = 100;
                DataDirector.instance.settings[DataDirector.Setting.MusicVolume] = 100;
            }
        }
    }
}
