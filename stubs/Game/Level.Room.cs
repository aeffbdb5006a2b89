// Stand-in for the game's multiplayer menu and level: hosting or joining a lobby, the level the host
// starts for everyone, and one avatar for every other player in the room.
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

internal static partial class GameWorld
{
    /// <summary>
    /// Hosting opens the room on 127.0.0.1 at BRADEVAN_ODA_PORT (without it, a room no one can
    /// join); with BRADEVAN_KATIL the same menu action joins the room at that port instead.
    /// </summary>
    static partial void OpenRoomPart()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.Leave();
        if (int.TryParse(Environment.GetEnvironmentVariable("BRADEVAN_KATIL"), out var join))
        {
            Hook(RoomLink.Join(join, PhotonNetwork.NickName));
            return;
        }
        RoomLink hub = null;
        if (int.TryParse(Environment.GetEnvironmentVariable("BRADEVAN_ODA_PORT"), out var port)) hub = RoomLink.Open(port);
        var room = new Room { Name = PhotonNetwork.NickName + " odası", MasterClientId = 1 };
        PhotonNetwork.Join(room, 1, Hook(hub));
        Console.WriteLine(hub != null
            ? $"[ag] oda açıldı: 127.0.0.1:{port} '{room.Name}', host {PhotonNetwork.NickName} (aktör 1)"
            : $"[ag] oda açıldı: '{room.Name}' (BRADEVAN_ODA_PORT yok, kimse katılamaz)");
    }

    static RoomLink Hook(RoomLink link)
    {
        if (link == null) return null;
        link.PlayerJoined = Arrived;
        link.PlayerLeft = Departed;
        link.LevelStarted = () => { MenuManager.instance.PageOpen(null); LoadForRoom(); };
        link.RoomClosed = MainMenu;
        return link;
    }

    /// <summary>The host's start loads the level on every game in the room; a guest cannot start it.</summary>
    static partial void StartLevelForRoomPart(ref bool handled)
    {
        if (!SemiFunc.IsMultiplayer()) return;
        handled = true;
        if (!PhotonNetwork.IsMasterClient) { Say("seviyeyi yalnız host başlatabilir"); return; }
        (PhotonNetwork.Transport as RoomLink)?.StartLevel();
        LoadForRoom();
    }

    static bool LevelUp => State == Stage.Loading || State == Stage.Level;

    static void LoadForRoom()
    {
        Load();
        var me = SemiFunc.PlayerAvatarLocal();
        me.transform.position = Spot(PhotonNetwork.LocalPlayer.ActorNumber);
        me.gameObject.AddComponent<AvatarShare>();
        foreach (var p in PhotonNetwork.PlayerList) if (p != PhotonNetwork.LocalPlayer) AddAvatar(p);
    }

    /// <summary>Each player starts a step and a half to the side of the one before.</summary>
    static Vector3 Spot(int actor) => new Vector3((actor - 1) * 1.5f, 0f, 4f);

    static void AddAvatar(Player p)
    {
        var avatar = MakeAvatar(p.ActorNumber, false, p.NickName);
        avatar.transform.position = Spot(p.ActorNumber);
        avatar.gameObject.AddComponent<AvatarShare>();
        Say($"{p.NickName} seviyede (aktör {p.ActorNumber})");
    }

    static void Arrived(Player p)
    {
        if (!LevelUp) return;
        if (PhotonNetwork.IsMasterClient) (PhotonNetwork.Transport as RoomLink)?.StartLevel(p.ActorNumber);
        AddAvatar(p);
    }

    static void Departed(Player p)
    {
        foreach (var a in Players.Where(a => a != null && !a.IsLocal && a.photonView.OwnerActorNr == p.ActorNumber).ToList())
        {
            Players.Remove(a);
            UnityEngine.Object.Destroy(a.gameObject);
            Say($"{p.NickName} seviyeden çıktı");
        }
    }

    /// <summary>Back to the main menu, out of any room, as leaving a game does.</summary>
    internal static void MainMenu()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.Leave();
        MenuManager.instance?.PageOpen(null);
        EngineLoop.UnloadScene();
        Players.Clear();
        State = Stage.MainMenu;
        Say("ana menü");
    }
}
