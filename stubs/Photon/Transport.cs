// Stand-in for the Photon cloud's room server (what carries a room between players): the host's
// game opens the room on a TCP port of 127.0.0.1, the others join it, and the host relays.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// The wire: a message is its length (4 bytes, little-endian), a kind byte and an object[] of
    /// tagged values (null, string, int, float, bool, int[], string[], object[], byte, Hashtable),
    /// so every payload comes back with the types it was sent with.
    /// </summary>
    internal static class RoomWire
    {
        // Hello [nick] · Welcome [you, master, room, actors, nicks, props] · Joined [actor, nick]
        // Left [actor] · Event [code, sender, group, targets, content] · Props [actor, table]
        // Rpc [sender, view, method, target, args] · Make [prefab, x, y, z, qx, qy, qz, qw, view]
        // Unmake [view] · Level []
        internal const byte Hello = 1, Welcome = 2, Joined = 3, Left = 4, Event = 5, Props = 6, Rpc = 7,
            Make = 8, Unmake = 9, Level = 10;

        internal static void Send(Stream stream, byte kind, params object[] fields)
        {
            var body = new MemoryStream();
            body.Write(new byte[4]);
            using (var w = new BinaryWriter(body, Encoding.UTF8, true)) { w.Write(kind); Put(w, fields); }
            var bytes = body.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length - 4);
            lock (stream) { stream.Write(bytes); stream.Flush(); }
        }

        /// <summary>The next message; false when the other side has closed.</summary>
        internal static bool Read(Stream stream, out byte kind, out object[] fields)
        {
            kind = 0; fields = null;
            var head = new byte[4];
            if (!Fill(stream, head)) return false;
            int length = BinaryPrimitives.ReadInt32LittleEndian(head);
            if (length < 2 || length > 1 << 20) throw new InvalidDataException("[ag] bozuk ileti boyu: " + length);
            var body = new byte[length];
            if (!Fill(stream, body)) return false;
            using var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
            kind = r.ReadByte();
            fields = Take(r) as object[] ?? throw new InvalidDataException("[ag] bozuk ileti");
            return true;
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int at = 0; at < buffer.Length;)
            {
                int n = stream.Read(buffer, at, buffer.Length - at);
                if (n <= 0) return false;
                at += n;
            }
            return true;
        }

        static void Put(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((byte)0); break;
                case string s: w.Write((byte)1); w.Write(s); break;
                case int i: w.Write((byte)2); w.Write(i); break;
                case float f: w.Write((byte)3); w.Write(f); break;
                case bool b: w.Write((byte)4); w.Write(b); break;
                case int[] a: w.Write((byte)5); w.Write(a.Length); foreach (var i in a) w.Write(i); break;
                case string[] a: w.Write((byte)6); w.Write(a.Length); foreach (var s in a) Put(w, s); break;
                case object[] a: w.Write((byte)7); w.Write(a.Length); foreach (var o in a) Put(w, o); break;
                case byte b: w.Write((byte)8); w.Write(b); break;
                case Hashtable h:
                    w.Write((byte)9); w.Write(h.Count);
                    foreach (var kv in h) { Put(w, kv.Key); Put(w, kv.Value); }
                    break;
                default: throw new NotSupportedException("[ag] ağda taşınamayan tür: " + value.GetType().Name);
            }
        }

        static object Take(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadString();
                case 2: return r.ReadInt32();
                case 3: return r.ReadSingle();
                case 4: return r.ReadBoolean();
                case 5: { var a = new int[Count(r)]; for (int i = 0; i < a.Length; i++) a[i] = r.ReadInt32(); return a; }
                case 6: { var a = new string[Count(r)]; for (int i = 0; i < a.Length; i++) a[i] = (string)Take(r); return a; }
                case 7: { var a = new object[Count(r)]; for (int i = 0; i < a.Length; i++) a[i] = Take(r); return a; }
                case 8: return r.ReadByte();
                case 9:
                {
                    var h = new Hashtable();
                    for (int i = Count(r); i > 0; i--) { var k = Take(r); h[k] = Take(r); }
                    return h;
                }
                default: throw new InvalidDataException("[ag] bilinmeyen tür etiketi");
            }
        }

        static int Count(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > 1 << 16) throw new InvalidDataException("[ag] bozuk dizi boyu: " + n);
            return n;
        }
    }

    /// <summary>
    /// A room on loopback. The host's link listens and relays; a guest's link talks to the host
    /// only. Messages are read on a thread of their own and handled on the main thread.
    /// </summary>
    internal sealed class RoomLink : ITransport, IDisposable
    {
        /// <summary>Set by the game stand-in: a player came or went, the host started the level, the room closed.</summary>
        internal Action<Player> PlayerJoined, PlayerLeft;
        internal Action LevelStarted, RoomClosed;

        readonly TcpListener listener;
        readonly Dictionary<int, Peer> guests = new Dictionary<int, Peer>();
        readonly List<Peer> connected = new List<Peer>();
        readonly Peer host;
        readonly int port;
        int nextActor = 2;
        volatile bool disposed;

        sealed class Peer
        {
            internal TcpClient Tcp;
            internal NetworkStream Stream;
            internal int Actor;
        }

        RoomLink(int port, TcpListener listener, Peer host) { this.port = port; this.listener = listener; this.host = host; }

        bool Hosting => listener != null;
        static int Me => PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;

        /// <summary>The host's side: listens on 127.0.0.1:port; null when the port cannot be had.</summary>
        internal static RoomLink Open(int port)
        {
            TcpListener listener;
            try { listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); }
            catch (Exception e) { Say($"oda portu {port} açılamadı: {e.Message}"); return null; }
            var link = new RoomLink(port, listener, null);
            new Thread(link.Accept) { IsBackground = true, Name = "oda-kabul" }.Start();
            return link;
        }

        /// <summary>A guest's side: connects to the room at 127.0.0.1:port; it enters when the host welcomes it.</summary>
        internal static RoomLink Join(int port, string nick)
        {
            var tcp = new TcpClient { NoDelay = true };
            try { tcp.Connect(IPAddress.Loopback, port); }
            catch (Exception e) { tcp.Dispose(); Say($"127.0.0.1:{port} odasına bağlanılamadı: {e.Message}"); return null; }
            var peer = new Peer { Tcp = tcp, Stream = tcp.GetStream() };
            var link = new RoomLink(port, null, peer);
            RoomWire.Send(peer.Stream, RoomWire.Hello, nick);
            link.Listen(peer);
            Say($"127.0.0.1:{port} odasına bağlanıldı, host bekleniyor");
            return link;
        }

        static void Say(string what) => Console.WriteLine("[ag] " + what);
        static string Who(int actor) => $"{PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? "?"} (aktör {actor})";

        void Accept()
        {
            while (!disposed)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch { return; }
                tcp.NoDelay = true;
                Listen(new Peer { Tcp = tcp, Stream = tcp.GetStream() });
            }
        }

        void Listen(Peer peer)
        {
            lock (connected) connected.Add(peer);
            new Thread(() =>
            {
                try
                {
                    while (!disposed && RoomWire.Read(peer.Stream, out var kind, out var fields))
                        EngineLoop.Post(() => { if (!disposed) Handle(peer, kind, fields); });
                }
                catch (Exception e) { if (!disposed) Say("bağlantı koptu: " + e.Message); }
                if (!disposed) EngineLoop.Post(() => { if (!disposed) Gone(peer); });
            }) { IsBackground = true, Name = "oda-okuma" }.Start();
        }

        void Write(Peer peer, byte kind, params object[] fields)
        {
            try { RoomWire.Send(peer.Stream, kind, fields); }
            catch (IOException) { } // the reader sees the closed connection and drops the player
            catch (ObjectDisposedException) { }
        }

        // ---------------------------------------------------------------- what arrives

        void Handle(Peer from, byte kind, object[] f)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (Hosting && from.Actor == 0 && kind != RoomWire.Hello) return;
            switch (kind)
            {
                case RoomWire.Hello when Hosting && from.Actor == 0 && room != null:
                {
                    // Actor numbers are handed out by the host's link, starting at 2 and never
                    // reused within a room, rather than by a Photon server.
                    var player = new Player(nextActor++, (string)f[0]);
                    from.Actor = player.ActorNumber;
                    var others = room.players.Values.ToList();
                    Write(from, RoomWire.Welcome, player.ActorNumber, room.MasterClientId, room.Name,
                        others.Select(p => p.ActorNumber).ToArray(), others.Select(p => p.NickName).ToArray(),
                        others.Select(p => (object)Copy(p.CustomProperties)).ToArray());
                    foreach (var g in guests.Values) Write(g, RoomWire.Joined, player.ActorNumber, player.NickName);
                    guests[player.ActorNumber] = from;
                    room.players[player.ActorNumber] = player;
                    Say($"{player.NickName} odaya katıldı (aktör {player.ActorNumber})");
                    PlayerJoined?.Invoke(player);
                    break;
                }
                case RoomWire.Welcome when !Hosting:
                {
                    if (PhotonNetwork.InRoom) { Dispose(); break; } // the game went into another room meanwhile
                    var joined = new Room { Name = (string)f[2], MasterClientId = (int)f[1] };
                    var actors = (int[])f[3]; var nicks = (string[])f[4]; var props = (object[])f[5];
                    for (int i = 0; i < actors.Length; i++)
                    {
                        var p = new Player(actors[i], nicks[i]);
                        foreach (var kv in (Hashtable)props[i]) p.CustomProperties[kv.Key] = kv.Value;
                        joined.players[p.ActorNumber] = p;
                    }
                    PhotonNetwork.Join(joined, (int)f[0], this);
                    Say($"odaya katılındı: 127.0.0.1:{port} '{joined.Name}', aktör {f[0]}, host {Who(joined.MasterClientId)}");
                    break;
                }
                case RoomWire.Joined when !Hosting && room != null:
                {
                    var player = new Player((int)f[0], (string)f[1]);
                    room.players[player.ActorNumber] = player;
                    Say($"{player.NickName} odaya katıldı (aktör {player.ActorNumber})");
                    PlayerJoined?.Invoke(player);
                    break;
                }
                case RoomWire.Left when !Hosting && room != null:
                    Drop(room, (int)f[0]);
                    break;
                case RoomWire.Event when room != null:
                    Relay((byte)(int)f[0], Hosting ? from.Actor : (int)f[1], (int)f[2], f[3] as int[], f[4]);
                    break;
                case RoomWire.Props when room != null:
                {
                    int actor = Hosting ? from.Actor : (int)f[0];
                    var table = (Hashtable)f[1];
                    var player = room.GetPlayer(actor);
                    if (player == null) break;
                    foreach (var kv in table) player.CustomProperties[kv.Key] = kv.Value;
                    Say($"{Who(actor)} özellikleri: " + string.Join(", ", table.Select(kv => kv.Key + "=" + kv.Value)));
                    if (Hosting) foreach (var g in guests.Values) if (g != from) Write(g, RoomWire.Props, actor, table);
                    break;
                }
                case RoomWire.Rpc when room != null:
                    Call(Hosting ? from.Actor : (int)f[0], (int)f[1], (string)f[2], (RpcTarget)(int)f[3], (object[])f[4]);
                    break;
                case RoomWire.Make when room != null:
                {
                    var name = (string)f[0];
                    if (PhotonNetwork.Prefabs.TryGetValue(name, out var prefab))
                    {
                        var made = PhotonNetwork.Spawn(prefab, new Vector3((float)f[1], (float)f[2], (float)f[3]),
                            new Quaternion((float)f[4], (float)f[5], (float)f[6], (float)f[7]), (int)f[8]);
                        Say($"ağ nesnesi geldi: {made.name} (görünüm {f[8]}) {made.transform.position}");
                    }
                    else Say("bilinmeyen prefab: " + name);
                    if (Hosting) foreach (var g in guests.Values) if (g != from) Write(g, RoomWire.Make, f);
                    break;
                }
                case RoomWire.Unmake when room != null:
                {
                    var view = PhotonView.Find((int)f[0]);
                    if (view != null)
                    {
                        Say($"ağ nesnesi silindi: {view.transform.root.name} (görünüm {f[0]})");
                        UnityEngine.Object.Destroy(view.transform.root.gameObject);
                    }
                    if (Hosting) foreach (var g in guests.Values) if (g != from) Write(g, RoomWire.Unmake, f);
                    break;
                }
                case RoomWire.Level when !Hosting:
                    Say("host seviyeyi başlattı");
                    LevelStarted?.Invoke();
                    break;
            }
        }

        void Gone(Peer peer)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (!Hosting)
            {
                // When the link to the host ends, the whole room closes for this guest. No other
                // player becomes master client, unlike PUN, which switches the master client to a
                // remaining player when the master leaves.
                Say("host ile bağlantı bitti; oda kapandı");
                RoomClosed?.Invoke();
                return;
            }
            if (peer.Actor == 0 || !guests.Remove(peer.Actor) || room == null) return;
            foreach (var g in guests.Values) Write(g, RoomWire.Left, peer.Actor);
            Drop(room, peer.Actor);
        }

        void Drop(Room room, int actor)
        {
            var player = room.GetPlayer(actor);
            if (player == null) return;
            room.players.Remove(actor);
            Say($"{player.NickName} odadan ayrıldı (aktör {actor})");
            PlayerLeft?.Invoke(player);
        }

        /// <summary>An event from sender: delivered here if this game is one of its receivers, and (host) passed on to the others.</summary>
        void Relay(byte code, int sender, int group, int[] targets, object content)
        {
            foreach (var actor in Receivers(group, targets, sender))
            {
                if (actor == Me)
                {
                    Say($"olay {code} geldi: {Who(sender)}");
                    PhotonNetwork.Receive(code, sender, content);
                }
                else if (Hosting && guests.TryGetValue(actor, out var g)) Write(g, RoomWire.Event, (int)code, sender, 0, null, content);
            }
        }

        /// <summary>Who an event reaches, besides its sender (which has it already).</summary>
        static IEnumerable<int> Receivers(int group, int[] targets, int sender)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (targets != null) return targets.Distinct().Where(a => a != sender && room.players.ContainsKey(a)).ToList();
            // Only MasterClient is told apart here: All, Others and any other group pick the same
            // actors, namely every player but the sender. This link never sends an event back to
            // the sender itself, unlike Photon, where All also reaches the sender.
            if (group == (int)ReceiverGroup.MasterClient) return room.MasterClientId == sender ? new int[0] : new[] { room.MasterClientId };
            return room.players.Keys.Where(a => a != sender).ToList();
        }

        /// <summary>An RPC from sender: run here if its target names this game, and (host) passed on.</summary>
        void Call(int sender, int viewId, string method, RpcTarget target, object[] args)
        {
            var room = PhotonNetwork.CurrentRoom;
            // Every target other than MasterClient is sent to all current players except the
            // sender, so buffered targets reach only players already in the room and store nothing
            // for players who join later, unlike PUN, where the server keeps buffered RPCs for
            // late joiners.
            var to = target == RpcTarget.MasterClient ? new[] { room.MasterClientId } : room.players.Keys.ToArray();
            foreach (var actor in to.Where(a => a != sender))
            {
                if (actor != Me)
                {
                    if (Hosting && guests.TryGetValue(actor, out var g)) Write(g, RoomWire.Rpc, sender, viewId, method, (int)target, args);
                    continue;
                }
                var view = PhotonView.Find(viewId);
                if (!method.StartsWith("AvatarState")) Say($"RPC {method} geldi: {Who(sender)} → görünüm {viewId}{(view == null ? " (yok)" : "")}");
                try { view?.Invoke(method, args); }
                catch (Exception e) { Say($"RPC {method} çalışmadı: {(e.InnerException ?? e).Message}"); }
            }
        }

        static Hashtable Copy(Hashtable h)
        {
            var c = new Hashtable();
            foreach (var kv in h) c[kv.Key] = kv.Value;
            return c;
        }

        // ---------------------------------------------------------------- what this game sends

        public void SendEvent(byte code, object content, RaiseEventOptions options)
        {
            // Of the RaiseEventOptions only Receivers and TargetActors are used. Caching options
            // and interest groups are ignored, so nothing is kept in a room cache for players who
            // join later, unlike Photon.
            if (Hosting) Relay(code, Me, (int)options.Receivers, options.TargetActors, content);
            else Write(host, RoomWire.Event, (int)code, Me, (int)options.Receivers, options.TargetActors, content);
        }

        public void SendProperties(Player player, Hashtable properties)
        {
            var table = Copy(properties);
            if (!Hosting) Write(host, RoomWire.Props, player.ActorNumber, table);
            else foreach (var g in guests.Values) Write(g, RoomWire.Props, player.ActorNumber, table);
        }

        public void SendRpc(int viewId, string method, RpcTarget target, object[] args)
        {
            if (Hosting) Call(Me, viewId, method, target, args ?? new object[0]);
            else Write(host, RoomWire.Rpc, Me, viewId, method, (int)target, args ?? new object[0]);
        }

        /// <summary>
        /// Make messages go only to the players present now and nothing is cached. A guest who
        /// joins later never gets the objects made before it came, unlike PUN, whose instantiation
        /// events stay in the room cache for late joiners.
        /// </summary>
        public void SendInstantiate(string prefab, Vector3 position, Quaternion rotation, int viewId)
        {
            var fields = new object[] { prefab, position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w, viewId };
            foreach (var to in Hosting ? guests.Values.ToList() : new List<Peer> { host }) Write(to, RoomWire.Make, fields);
        }

        public void SendDestroy(int viewId)
        {
            foreach (var to in Hosting ? guests.Values.ToList() : new List<Peer> { host }) Write(to, RoomWire.Unmake, viewId);
        }

        /// <summary>The host starts the level on every guest's game (or on one who came in late).</summary>
        internal void StartLevel(int actor = 0)
        {
            foreach (var g in guests.Values) if (actor == 0 || g.Actor == actor) Write(g, RoomWire.Level);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { listener?.Stop(); } catch { }
            lock (connected) foreach (var peer in connected) peer.Tcp.Close();
            guests.Clear();
            Say((Hosting ? "oda kapandı: 127.0.0.1:" : "odadan çıkıldı: 127.0.0.1:") + port);
        }
    }
}
