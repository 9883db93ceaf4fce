// The host's part: loads DalroVo as the mod loader does, joins one client per name given (Host and
// Guest by default), starts in the lobby, loads a level, then plays the lines read from standard
// input and prints after each what every client shows. README.md lists the lines.
using System;
using System.Globalization;
using System.Linq;
using Alranix.WalkieTalkies;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalroVo.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // No client is current yet, so this object belongs to no client's scene and no scene
            // load ever clears it; AddComponent wakes the plug-in here, before any client joins.
            DalroVoPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<DalroVoPlugin>();
            // Names join in order, so the first becomes the master client; with a single name the
            // game counts as single player.
            foreach (string name in args.Length > 0 ? args : new[] { "Host", "Guest" })
            {
                TheGame.Join(name);
            }

            TheGame.LoadLobby();
            TheGame.LoadLevel();
            // Run(0f) still passes one frame, so Start and a first Update run on every client
            // before the first print.
            TheGame.Run(0f);
            Print();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                // At most three words: with count 3 the third keeps any later spaces, so "set Key
                // a b" passes "a b" as the value; the trimmed line is never empty, so words[0]
                // always exists.
                if (Play(plugin, line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries)))
                {
                    Print();
                }
                else
                {
                    Console.WriteLine("Cannot read this line; skipped. Lines: NAME KEY SECONDS, set KEY VALUE, spectate NAME, lobby, level.");
                }
            }
        }

        // Each line but NAME KEY SECONDS lets one frame pass.
        private static bool Play(DalroVoPlugin plugin, string[] words)
        {
            // When a guard fails the line falls through to default, so a player named Level can
            // still be driven with "Level KEY SECONDS".
            switch (words[0].ToLowerInvariant())
            {
                case "lobby" when words.Length == 1:
                    TheGame.LoadLobby();
                    break;
                case "level" when words.Length == 1:
                    TheGame.LoadLevel();
                    break;
                case "spectate" when words.Length == 2 && Named(words[1]) != null:
                    TheGame.Spectate(Named(words[1]));
                    break;
                // Matches the key alone, case-sensitively, in any section; the first entry with
                // that key is the one set.
                case "set" when words.Length == 3 && plugin.Config.Keys.Any(k => k.Key == words[1]):
                    // As an in-game config editor on the master's machine would.
                    ConfigEntryBase entry = plugin.Config[plugin.Config.Keys.First(k => k.Key == words[1])];
                    // Runs with the master current, so anything the setting's change handlers call
                    // sees the master as the local player.
                    TheGame.As(PhotonNetwork.MasterClient, () => entry.SetSerializedValue(words[2]));
                    break;
                default:
                    Player player = Named(words[0]);
                    KeyCode key = KeyCode.None;
                    // "-" holds only KeyCode.None and so just lets time pass; Enum.TryParse
                    // ignores case, so "t" gives KeyCode.T. "Guest T 2" holds T for Math.Round(2 ×
                    // 60) = 120 frames, and "Guest T 0" for one frame.
                    if (player == null || words.Length != 3
                        || (words[1] != "-" && !Enum.TryParse(words[1], true, out key))
                        || !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0f)
                    {
                        return false;
                    }

                    TheGame.Hold(player, key);
                    TheGame.Run(seconds);
                    // Releasing runs no frame, so the key-up is first seen in the first frame of
                    // the next line.
                    TheGame.Hold(player);
                    return true;
            }

            TheGame.Run(0f);
            return true;
        }

        /// <summary>
        /// Ignores case; with two players of one name, the one that joined first wins.
        /// </summary>
        private static Player Named(string name) =>
            PhotonNetwork.PlayerList.FirstOrDefault(p => string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Each client prints with itself current, so Find and FindObjectsOfType see only that
        /// client's scene.
        /// </summary>
        private static void Print()
        {
            foreach (Player client in PhotonNetwork.PlayerList)
            {
                TheGame.As(client, () =>
                {
                    GameObject hud = GameObject.Find("ALRANIXWalkieEnergy");
                    Console.WriteLine($"{client.NickName}'s client: HUD " + (hud == null ? "hidden" : Hud(hud)));
                    foreach (Player player in PhotonNetwork.PlayerList)
                    {
                        Console.WriteLine($"  {player.NickName}: " + Describe(player));
                    }

                    foreach (var call in EnemyDirector.instance.investigations.Where(c => c.client == client))
                    {
                        Console.WriteLine($"  enemies investigate {call.position} radius {call.radius}");
                    }
                });
            }

            // Cleared only after every client has printed, so each print shows just the calls made
            // since the previous one.
            EnemyDirector.instance.investigations.Clear();
        }

        private static string Hud(GameObject hud)
        {
            var current = hud.GetComponent<TextMeshProUGUI>();
            // Drops the bold tags, so a fresh level HUD ("100" and "<b>/</b>100", default white
            // text) reads "100/100 #FFFFFF".
            string max = hud.transform.Find("EnergyMax").GetComponent<TextMeshProUGUI>().text.Replace("<b>", "").Replace("</b>", "");
            return current.text + max + " " + Hex(current.color);
        }

        private static string Describe(Player player)
        {
            // Join makes each player's voice object on every client, so First finds one here.
            PlayerVoiceChat voice = Object.FindObjectsOfType<PlayerVoiceChat>().First(v => v.GetComponent<PhotonView>().Owner == player);
            var highPass = voice.GetComponent<AudioHighPassFilter>();
            var lowPass = voice.GetComponent<AudioLowPassLogic>();
            string text = $"range {voice.GetComponent<AudioSource>().maxDistance}, high-pass {(highPass ? highPass.cutoffFrequency + " Hz" : "none")}, "
                + $"low-pass logic {(lowPass.LogicActive ? "on" : "off")}";

            // Avatars exist only in a level, and FindObjectsOfType skips inactive ones; without
            // one, only the voice part is printed.
            PlayerAvatar avatar = Object.FindObjectsOfType<PlayerAvatar>().FirstOrDefault(a => a.photonView.Owner == player);
            if (avatar == null) return text;
            // Searches the whole Player root, inactive objects included, for the copy Instantiate
            // names Talky(Clone), so a hidden prop is still found.
            Transform prop = avatar.transform.parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Talky(Clone)");
            var block = new MaterialPropertyBlock();
            prop?.GetComponent<Renderer>().GetPropertyBlock(block);
            // GetPropertyBlock copies the renderer's colours into the block; with no prop, or no
            // colours set, the block stays empty and the tint reads default.
            string tint = block.isEmpty ? "default" : Hex(block.GetColor(Shader.PropertyToID("_Color")));
            return text + (prop == null ? ", no prop" : $", prop {(prop.gameObject.activeInHierarchy ? "shown" : "hidden")} {tint}")
                + ", arm " + avatar.transform.parent.GetComponentInChildren<PlayerAvatarRightArm>().currentPose;
        }

        /// <summary>
        /// Alpha is dropped and each channel is scaled to 0-255: (1, 0.5, 0) gives 127.5 for green,
        /// rounded to even 128, so "#FF8000".
        /// </summary>
        private static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);
    }
}
