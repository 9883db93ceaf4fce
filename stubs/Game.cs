// Stand-in for the game that loads DalroVo, not the game itself: the game's own classes the plug-in
// calls, with only those members, and TheGame, which does what the game does around them. A joining
// player's voice object is made on every client; a level makes on every client each player's
// "Player" (avatar, rig, camera, right arm), at once or once the level is built, and the "Energy"
// HUD; a scene load clears all but the voice objects and raises sceneLoaded. No level art, enemies,
// movement or voice.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class PlayerVoiceChat : MonoBehaviour
{
    private void Awake()
    {
    }
}

public class AudioLowPassLogic : MonoBehaviour
{
    public bool LogicActive = true;
    public AudioLowPassFilter AudioLowpassFilter;
    public float LowPassMax = 20000f;
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public string playerName;
    public bool spectating;
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public static readonly Vector3 GamePose = Vector3.zero;

    public PlayerAvatar playerAvatar;
    public Transform rightArmTransform;
    public Vector3 currentPose;
    public bool headAnimated;
    private Vector3 _pose;

    public void SetPose(Vector3 pose) => _pose = pose;
    public void HeadAnimate(bool animate) => headAnimated = animate;
    public void AnimatePose() => currentPose = _pose;

    private void Update()
    {
        SetPose(GamePose);
        HeadAnimate(true);
        AnimatePose();
    }
}

public class EnergyUI : MonoBehaviour
{
}

public class DataDirector
{
    public static readonly DataDirector instance = new DataDirector();

    public enum Setting
    {
        GameVolume,
        MusicVolume
    }

    // 0-100, as the game keeps them.
    public readonly Dictionary<Setting, int> settings = new Dictionary<Setting, int> { [Setting.GameVolume] = 100, [Setting.MusicVolume] = 100 };

    public int SettingValueFetch(Setting setting) => settings[setting];
}

public class EnemyDirector
{
    public static readonly EnemyDirector instance = new EnemyDirector();

    public readonly List<(Player client, Vector3 position, float radius)> investigations = new List<(Player, Vector3, float)>();

    public void SetInvestigate(Vector3 position, float radius, bool option) => investigations.Add((PhotonNetwork.LocalPlayer, position, radius));
}

public class GameDirector
{
    public enum gameState
    {
        Load,
        Main
    }

    public static GameDirector instance => PhotonNetwork.LocalPlayer == null ? null : TheGame.Directors[PhotonNetwork.LocalPlayer];

    public gameState currentState = gameState.Load;
    internal bool levelLoaded;
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
    public static bool RunIsLevel() => GameDirector.instance != null && GameDirector.instance.levelLoaded;
}

public static class TheGame
{
    internal static readonly Dictionary<Player, GameDirector> Directors = new Dictionary<Player, GameDirector>();

    public static Player Join(string name)
    {
        Player joined = PhotonNetwork.Join(name);
        Directors[joined] = new GameDirector();
        foreach (Player client in PhotonNetwork.PlayerList)
        {
            foreach (Player owner in PhotonNetwork.PlayerList.Where(owner => client == joined || owner == joined))
            {
                As(client, () => MakeVoice(owner));
            }
        }
        return joined;
    }

    public static void Leave(Player player)
    {
        foreach (Player client in PhotonNetwork.PlayerList)
        {
            foreach (GameObject root in client.World.Roots.ToList())
            {
                if (client == player || root.GetComponentsInChildren<PhotonView>(true).Any(view => view.Owner == player))
                {
                    As(client, () => Object.Destroy(root));
                }
            }
        }
        PhotonNetwork.Leave(player);
        Directors.Remove(player);
    }

    // With no clients named, every client loads the scene, the master first.
    public static void LoadLevel(params Player[] clients) => Load(clients, true, true);
    public static void LoadLobby(params Player[] clients) => Load(clients, false, false);

    // A level still being built: its players spawn on every client only after that much game time.
    public static void LoadLevelSpawningAfter(float seconds)
    {
        Load(new Player[0], true, false);
        Run(seconds);
        foreach (Player client in PhotonNetwork.PlayerList)
        {
            As(client, () => Array.ForEach(PhotonNetwork.PlayerList, MakePlayer));
        }
    }

    private static void Load(Player[] clients, bool level, bool spawn)
    {
        foreach (Player client in clients.Length > 0 ? clients : PhotonNetwork.PlayerList)
        {
            As(client, () =>
            {
                foreach (GameObject root in client.World.Roots.Where(root => !root.GetComponent<PlayerVoiceChat>()).ToList())
                {
                    Object.Destroy(root);
                }

                Directors[client].levelLoaded = level;
                if (level)
                {
                    Directors[client].currentState = GameDirector.gameState.Main;
                    if (spawn) Array.ForEach(PhotonNetwork.PlayerList, MakePlayer);
                    MakeHud();
                }
                SceneManager.Loaded(level ? "Level" : "Lobby");
            });
        }
    }

    public static void Spectate(Player player)
    {
        foreach (Player client in PhotonNetwork.PlayerList)
        {
            As(client, () =>
            {
                foreach (PlayerAvatar avatar in Object.FindObjectsOfType<PlayerAvatar>().Where(a => a.photonView.Owner == player))
                {
                    avatar.spectating = true;
                }
            });
        }
    }

    public static void Hold(Player player, params KeyCode[] keys) => player.World.Held = new HashSet<KeyCode>(keys);

    // Game time at 60 frames a second, one frame at least.
    public static void Run(float seconds)
    {
        for (int frame = 0; frame < Math.Max(1, (int)Math.Round(seconds * 60f)); frame++)
        {
            World.Frame(PhotonNetwork.PlayerList.Select(p => p.World), 1f / 60f);
        }
    }

    // Runs code on that player's machine: what it finds and makes is that client's.
    public static void As(Player player, Action action) => World.Within(player.World, action);

    private static void MakeVoice(Player owner)
    {
        var voice = new GameObject("Voice " + owner.NickName);
        var view = voice.AddComponent<PhotonView>();
        view.Owner = owner;
        voice.AddComponent<AudioSource>().maxDistance = 25f;
        voice.AddComponent<AudioLowPassLogic>().AudioLowpassFilter = voice.AddComponent<AudioLowPassFilter>();
        voice.AddComponent<PlayerVoiceChat>();
        view.ViewID = owner.ActorNumber * 1000 + 1;
    }

    private static void MakePlayer(Player owner)
    {
        var root = new GameObject("Player");
        root.transform.localPosition = new Vector3(2f * owner.ActorNumber, 0f, 0f);
        GameObject avatarObject = Child(root, "Player Avatar");
        var avatar = avatarObject.AddComponent<PlayerAvatar>();
        avatar.playerName = owner.NickName;
        avatar.photonView = avatarObject.AddComponent<PhotonView>();
        avatar.photonView.Owner = owner;
        avatar.photonView.ViewID = owner.ActorNumber * 1000 + 2;
        Child(Child(avatarObject, "[RIG]"), "Grabber Target");
        Child(root, "Local Camera");
        var arm = Child(root, "Right Arm").AddComponent<PlayerAvatarRightArm>();
        arm.playerAvatar = avatar;
        arm.rightArmTransform = Child(arm.gameObject, "Arm").transform;
    }

    private static void MakeHud()
    {
        GameObject energy = Child(new GameObject("Game Hud"), "Energy");
        energy.transform.localPosition = new Vector3(-300f, 160f, 0f);
        energy.AddComponent<EnergyUI>();
        energy.AddComponent<TextMeshProUGUI>().text = "100";
        Child(energy, "EnergyMax").AddComponent<TextMeshProUGUI>().text = "<b>/</b>100";
        Child(energy, "Energy Icon").AddComponent<Image>();
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }
}
