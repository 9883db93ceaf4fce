// The jobs of shared/DESIGN.md, through DalroVo loaded once as the mod loader loads it, in the game's
// stand-in. The stand-ins keep their state per process: the tests run one at a time, each in a
// session of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alranix.WalkieTalkies;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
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
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/alranix.repo.walkietalkies.cfg", "[Appearance]\nWalkieColor = red\n");
            Plugin = new GameObject("BepInEx_Manager").AddComponent<DalroVoPlugin>();
            Loaded = Plugin.Config.Keys.ToDictionary(key => key, key => Plugin.Config[key].BoxedValue);
        }

        // ---------------- Sessions ----------------
        // Everyone leaves and the config returns to what was loaded; then the settings given
        // ("Key", "value", ...) apply, Host and Guest join, and the lobby and a level load.
        private static (Player host, Player guest) Session(params string[] settings)
        {
            Array.ForEach(PhotonNetwork.PlayerList, TheGame.Leave);
            foreach (var entry in Loaded)
            {
                Plugin.Config[entry.Key].BoxedValue = entry.Value;
            }
            for (int i = 0; i < settings.Length; i += 2)
            {
                Set(settings[i], settings[i + 1]);
            }

            Player host = TheGame.Join("Host"), guest = TheGame.Join("Guest");
            TheGame.LoadLobby();
            TheGame.LoadLevel();
            return (host, guest);
        }

        private static void Set(string key, string value) => Plugin.Config[Plugin.Config.Keys.First(k => k.Key == key)].SetSerializedValue(value);

        private static T On<T>(Player client, Func<T> look)
        {
            T seen = default;
            TheGame.As(client, () => seen = look());
            return seen;
        }

        private static GameObject Voice(Player client, Player owner) =>
            On(client, () => Object.FindObjectsOfType<PlayerVoiceChat>().First(v => v.GetComponent<PhotonView>().Owner == owner).gameObject);

        private static GameObject PlayerRoot(Player client, Player owner) =>
            On(client, () => Object.FindObjectsOfType<PlayerAvatar>().First(a => a.photonView.Owner == owner).transform.parent.gameObject);

        private static Transform Prop(Player client, Player owner) =>
            PlayerRoot(client, owner).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Talky(Clone)");

        // ---------------- Push to talk ----------------
        [Fact]
        public void HoldingTheKeyWidensTheTalkersVoiceOnEveryClientUntilAfterRelease()
        {
            var (host, guest) = Session();
            TheGame.Run(0f);
            TheGame.Hold(host, KeyCode.V);
            TheGame.Run(0.5f);
            foreach (Player client in new[] { host, guest })
            {
                GameObject voice = Voice(client, host);
                var lowPass = voice.GetComponent<AudioLowPassLogic>();
                Assert.Equal(10000f, voice.GetComponent<AudioSource>().maxDistance);
                Assert.Equal(1000f, voice.GetComponent<AudioHighPassFilter>().cutoffFrequency);
                Assert.False(lowPass.LogicActive);
                Assert.Equal(lowPass.LowPassMax, lowPass.AudioLowpassFilter.cutoffFrequency);
            }
            Assert.True(Prop(host, host).gameObject.activeSelf);

            TheGame.Hold(host);
            TheGame.Run(0.35f);
            Assert.Equal(10000f, Voice(guest, host).GetComponent<AudioSource>().maxDistance);
            TheGame.Run(0.1f);
            foreach (Player client in new[] { host, guest })
            {
                GameObject voice = Voice(client, host);
                var lowPass = voice.GetComponent<AudioLowPassLogic>();
                Assert.Equal(25f, voice.GetComponent<AudioSource>().maxDistance);
                Assert.Equal(10f, voice.GetComponent<AudioHighPassFilter>().cutoffFrequency);
                Assert.True(lowPass.LogicActive);
                Assert.Equal(0f, lowPass.AudioLowpassFilter.cutoffFrequency);
            }
            Assert.False(Prop(host, host).gameObject.activeSelf);
        }
    }
}
