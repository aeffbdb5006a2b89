// Stand-in for the Photon PUN network library (Photon.Pun, Photon.Realtime,
// ExitGames.Client.Photon): the room, its players and their properties, events and views.
// Offline mode makes a room of one, as the library does; Transport carries a shared room.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }
    }

    public struct SendOptions
    {
        internal bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class WebFlags { }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public class Player
    {
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.CurrentRoom != null && Photon.Pun.PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
        public bool IsLocal => Photon.Pun.PhotonNetwork.LocalPlayer == this;

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            // Values apply here at once, a null value is stored as null, and expectedProperties is
            // ignored. In PUN a null value deletes the key, and expectedProperties makes the set a
            // check-and-swap on the server.
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            Photon.Pun.PhotonNetwork.Transport?.SendProperties(this, propertiesToSet);
            return true;
        }

        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public class Room
    {
        internal readonly SortedDictionary<int, Player> players = new SortedDictionary<int, Player>();
        public string Name { get; internal set; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players => new Dictionary<int, Player>(players);
        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return players.TryGetValue(id, out var p) ? p : null;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    /// <summary>What carries the room between instances (the multiplayer stand-in sets one).</summary>
    internal interface ITransport
    {
        void SendEvent(byte code, object content, RaiseEventOptions options);
        void SendProperties(Player player, Hashtable properties);
        void SendRpc(int viewId, string method, RpcTarget target, object[] args);
        void SendInstantiate(string prefab, Vector3 position, Quaternion rotation, int viewId);
        void SendDestroy(int viewId);
    }

    public static class PhotonNetwork
    {
        static readonly List<object> callbacks = new List<object>();
        static readonly Queue<EventData> inbox = new Queue<EventData>();
        static bool offline;
        internal static ITransport Transport;

        static PhotonNetwork() { EngineLoop.FrameStart += Dispatch; }

        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        /// <summary>The player's name; BRADEVAN_AD names it, so two games in one room tell apart.</summary>
        internal static string NickName { get; set; } = Environment.GetEnvironmentVariable("BRADEVAN_AD") ?? "Yayinci";
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.players.Values.ToArray();

        /// <summary>Offline mode: a room of one, this player actor 1 and master client.</summary>
        internal static bool OfflineMode
        {
            get => offline;
            set
            {
                offline = value;
                // Setting true joins a one-player room at once; in PUN, offline mode only
                // connects, and a room comes from a later CreateRoom or JoinRoom call.
                if (value) Join(new Room { Name = "offline", MasterClientId = 1 }, 1, null);
                else Leave();
            }
        }

        /// <summary>Enters a room as the given actor; the transport carries it to the others.</summary>
        internal static void Join(Room room, int actor, ITransport transport)
        {
            if (Transport != transport) (Transport as IDisposable)?.Dispose();
            CurrentRoom = room;
            LocalPlayer = room.GetPlayer(actor) ?? new Player(actor, NickName);
            LocalPlayer.NickName = NickName;
            room.players[actor] = LocalPlayer;
            Transport = transport;
        }

        internal static void Leave() { (Transport as IDisposable)?.Dispose(); CurrentRoom = null; LocalPlayer = null; Transport = null; offline = false; }

        public static void AddCallbackTarget(object target) { if (!callbacks.Contains(target)) callbacks.Add(target); }
        public static void RemoveCallbackTarget(object target) => callbacks.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            int me = LocalPlayer.ActorNumber;
            bool toMe = options.TargetActors != null ? options.TargetActors.Contains(me)
                : options.Receivers == ReceiverGroup.All || options.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            if (toMe) Receive(eventCode, me, eventContent);
            Transport?.SendEvent(eventCode, eventContent, options);
            return true;
        }

        /// <summary>An event that reached this instance; handed to the callbacks on the next frame.</summary>
        internal static void Receive(byte code, int sender, object content)
        {
            lock (inbox) inbox.Enqueue(new EventData { Code = code, Sender = sender, CustomData = content });
        }

        static void Dispatch()
        {
            while (true)
            {
                EventData e;
                lock (inbox) { if (inbox.Count == 0) return; e = inbox.Dequeue(); }
                foreach (var c in callbacks.OfType<IOnEventCallback>().ToList())
                {
                    try { c.OnEvent(e); } catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }

        /// <summary>Registered network prefabs by resource path (the game stand-in fills it).</summary>
        internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            // Any player may call this here. PUN returns null with an error unless the caller is
            // the master client, and it loads the prefab through its prefab pool (Resources by
            // default) rather than from a registered table.
            if (!Prefabs.TryGetValue(prefabName, out var prefab)) { Debug.LogWarning("[ag] bilinmeyen prefab: " + prefabName); return null; }
            int views = prefab.GetComponentsInChildren<PhotonView>(true).Length;
            int id = views > 0 ? PhotonView.NextId(views) : 0;
            var obj = Spawn(prefab, position, rotation, id);
            Transport?.SendInstantiate(prefabName, position, rotation, id);
            return obj;
        }

        /// <summary>Makes a network object here with the view id its maker gave it (its views take ids from there on).</summary>
        internal static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, int viewId)
        {
            var obj = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var views = obj.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < views.Length; i++) { views[i].ViewID = viewId + i; views[i].OwnerActorNr = 0; }
            return obj;
        }

        public static void Destroy(GameObject target)
        {
            // Any caller may destroy here, and an object with no view is still destroyed locally.
            // PUN allows this only for the owner or the master client, and it logs an error
            // instead of destroying when the object has no PhotonView.
            var view = target != null ? target.GetComponentsInChildren<PhotonView>(true).FirstOrDefault(v => v.ViewID > 0) : null;
            if (view != null) Transport?.SendDestroy(view.ViewID);
            UnityEngine.Object.Destroy(target);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        static int nextId = 1000;
        int id;

        /// <summary>
        /// Example: actor 2 asking for 3 ids moves nextId from 1000 to 1003 and gets 201001, so its
        /// views take 201001 to 201003. PUN instead gives each actor a block of 1000 ids (actor ×
        /// 1000 plus a counter), and room objects get the block of actor 0.
        /// </summary>
        internal static int NextId(int count = 1) => (nextId += count) - count + 1 + (PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber * 100000 : 0);

        public int ViewID
        {
            get => id;
            set { views.Remove(id); id = value; if (value > 0) views[value] = this; }
        }

        /// <summary>The owning actor; 0 is the room.</summary>
        public int OwnerActorNr { get; set; }
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr > 0 ? OwnerActorNr : PhotonNetwork.CurrentRoom.MasterClientId);
        public bool IsMine => PhotonNetwork.InRoom && (OwnerActorNr > 0 ? OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber : PhotonNetwork.IsMasterClient);

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var v) && v != null ? v : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool here = target == RpcTarget.All || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            if (here) Invoke(methodName, parameters);
            if (ViewID > 0) PhotonNetwork.Transport?.SendRpc(ViewID, methodName, target, parameters);
        }

        /// <summary>Runs an RPC on this view's object, on the component that has the method.</summary>
        internal void Invoke(string methodName, object[] parameters)
        {
            foreach (var c in gameObject.GetComponents())
            {
                // The first component that has a method of this name runs it, public or not, with
                // no [PunRPC] mark needed and no check of parameter types; PUN calls only methods
                // marked [PunRPC] that match the arguments.
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                m.Invoke(c, parameters);
                return;
            }
        }

        private void OnDestroy() { if (id > 0 && views.TryGetValue(id, out var v) && v == this) views.Remove(id); }
    }
}
