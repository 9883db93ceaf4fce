// Stand-in for the network library Photon PUN (Photon.Pun, Photon.Realtime), with no network: every
// client is a Player in this one process, each with its own World. An RPC reaches, on each client
// its target names, every copy of the view with that ViewID, and runs there, with that client
// current, the [PunRPC] method of that name on the copy's GameObject. Buffered calls are kept in
// order and replayed to copies that appear later. The first client is the master; with one client
// the game is single player (not in a room).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        internal readonly World World = new World();

        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        AllBuffered,
        OthersBuffered
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class PhotonView : MonoBehaviour
    {
        private int _viewId;

        public Player Owner { get; set; }
        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

        // A view gets its number once its object is whole; that is when buffered calls reach it.
        public int ViewID
        {
            get => _viewId;
            set
            {
                _viewId = value;
                PhotonNetwork.Replay(this);
            }
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.Send((ViewID, methodName, target, PhotonNetwork.LocalPlayer, parameters));
    }

    public static class PhotonNetwork
    {
        private static readonly List<Player> Players = new List<Player>();
        private static readonly List<(int viewId, string method, RpcTarget target, Player sender, object[] args)> Buffered =
            new List<(int, string, RpcTarget, Player, object[])>();
        private static int _lastActorNumber;

        public static Player[] PlayerList => Players.ToArray();
        public static Player LocalPlayer => Players.FirstOrDefault(p => p.World == World.Current);
        public static Player MasterClient => Players.FirstOrDefault();
        public static bool InRoom => Players.Count > 1;
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer == MasterClient;

        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null) =>
            Buffered.RemoveAll(c => (viewId == 0 || c.viewId == viewId) && (methodName == null || c.method == methodName)
                && (callersActorNumbers == null || callersActorNumbers.Contains(c.sender.ActorNumber)));

        internal static Player Join(string nickName)
        {
            var player = new Player(++_lastActorNumber, nickName);
            Players.Add(player);
            return player;
        }

        internal static void Leave(Player player)
        {
            Players.Remove(player);
            Buffered.RemoveAll(c => c.sender == player);
        }

        internal static void Send((int viewId, string method, RpcTarget target, Player sender, object[] args) call)
        {
            if (call.target == RpcTarget.AllBuffered || call.target == RpcTarget.OthersBuffered)
            {
                Buffered.Add(call);
            }

            foreach (Player player in Players.ToList().Where(p => Reaches(call.target, call.sender, p)))
            {
                foreach (PhotonView copy in player.World.Objects.SelectMany(o => o.Components).OfType<PhotonView>().Where(v => v.ViewID == call.viewId).ToList())
                {
                    Deliver(copy, call.method, call.args);
                }
            }
        }

        internal static void Replay(PhotonView view)
        {
            Player player = Players.FirstOrDefault(p => p.World == view.gameObject.World);
            foreach (var call in Buffered.Where(c => player != null && c.viewId == view.ViewID && Reaches(c.target, c.sender, player)).ToList())
            {
                Deliver(view, call.method, call.args);
            }
        }

        private static bool Reaches(RpcTarget target, Player sender, Player player) =>
            player != sender || target == RpcTarget.All || target == RpcTarget.AllBuffered;

        private static void Deliver(PhotonView copy, string methodName, object[] args)
        {
            foreach (Component component in copy.gameObject.Components.ToList())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, World.Members);
                if (method != null && method.IsDefined(typeof(PunRPC)))
                {
                    World.Run(copy.gameObject.World, () => method.Invoke(component, args));
                }
            }
        }
    }
}
