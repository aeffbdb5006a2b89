// Stand-in for the game itself: its main menu, and a plain flat level built in code (no scenes)
// when a menu action starts one. Not part of the game's API; the stand-in classes and the start
// (example) use it. Every change to this world prints one "[oyun]" line.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;

internal static partial class GameWorld
{
    internal enum Stage { Boot, MainMenu, Loading, Level }

    internal static Stage State = Stage.Boot;
    internal static readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();
    internal static int Currency = 100;
    static readonly Dictionary<string, double> quietSaid = new Dictionary<string, double>();

    /// <summary>
    /// Prints a change to the world. A quiet line (one asked for every frame) prints again only
    /// after 2 s of silence.
    /// </summary>
    internal static void Say(string what, bool quiet = false)
    {
        if (quiet)
        {
            var now = Time.realtimeSinceStartupAsDouble;
            bool seen = quietSaid.TryGetValue(what, out var at) && now - at < 2.0;
            quietSaid[what] = now;
            if (seen) return;
        }
        Console.WriteLine("[oyun] " + what);
    }

    /// <summary>The game starts at its main menu, with the menu and chat that live all game long.</summary>
    internal static void Boot()
    {
        if (State != Stage.Boot) return;
        var keep = new GameObject("Oyun");
        UnityEngine.Object.DontDestroyOnLoad(keep);
        MenuManager.instance = keep.AddComponent<MenuManager>();
        ChatManager.instance = keep.AddComponent<ChatManager>();
        State = Stage.MainMenu;
        Say("ana menü");
    }

    internal static void StartSingleplayer()
    {
        PhotonNetwork.OfflineMode = true;
        Load();
    }

    /// <summary>Hosting a game opens the password page first, as the game's menu does.</summary>
    internal static void StartHost()
    {
        OpenRoom();
        var page = new GameObject("MenuPagePassword").AddComponent<MenuPagePassword>();
        page.menuPageIndex = MenuPageIndex.Password;
        MenuManager.instance.PageOpen(page);
        Say("şifre sayfası açıldı");
    }

    internal static void PasswordConfirmed()
    {
        var page = new GameObject("MenuPageLobby").AddComponent<MenuPageLobby>();
        page.menuPageIndex = MenuPageIndex.Lobby;
        MenuManager.instance.PageOpen(page);
        Say("lobi açıldı");
    }

    internal static void LobbyStart()
    {
        MenuManager.instance.PageOpen(null);
        StartLevelForRoom();
    }

    // The multiplayer stand-in opens a room on loopback and loads the level on every instance.
    static partial void OpenRoomPart();
    static void OpenRoom() => OpenRoomPart();
    static partial void StartLevelForRoomPart(ref bool handled);
    static void StartLevelForRoom()
    {
        bool handled = false;
        StartLevelForRoomPart(ref handled);
        if (!handled) Load();
    }

    /// <summary>Loads the level: the old scene goes, the new one is built and ready a frame later.</summary>
    internal static void Load()
    {
        State = Stage.Loading;
        EngineLoop.UnloadScene();
        Players.Clear();
        var root = new GameObject("Seviye");
        GameDirector.instance = root.AddComponent<GameDirector>();
        LevelGenerator.Instance = root.AddComponent<LevelGenerator>();
        var camera = new GameObject("Kamera").AddComponent<Camera>();
        Camera.main = camera;
        BuildPlayers();
        BuildLights();
        BuildTruckAndPaths();
        BuildLevelParts();
        camera.transform.SetParent(SemiFunc.PlayerAvatarLocal()?.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        root.AddComponent<LevelClock>();
        Say("seviye yükleniyor");
    }

    /// <summary>Parts of the level the host gifts need (money, valuables, items, enemies, truck).</summary>
    static partial void BuildLevelParts();

    static void BuildPlayers()
    {
        var local = MakeAvatar(PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 1, true, PhotonNetwork.NickName);
        local.transform.position = new Vector3(0f, 0f, 4f);
        var rig = new GameObject("Oyuncu Kontrolü");
        PlayerController.instance = rig.AddComponent<PlayerController>();
        PlayerVoiceChat.instance = rig.AddComponent<PlayerVoiceChat>();
        var flash = new GameObject("El Feneri");
        FlashlightController.Instance = flash.AddComponent<FlashlightController>();
        FlashlightController.Instance.spotlight = flash.AddComponent<Light>();
        FlashlightController.Instance.halo = flash.AddComponent<Light>();
        var ui = new GameObject("Arayüz", typeof(RectTransform));
        ui.AddComponent<Canvas>();
        HealthUI.instance = ui.AddComponent<HealthUI>();
        var text = new GameObject("Can", typeof(RectTransform));
        text.transform.SetParent(ui.transform, false);
        var label = text.AddComponent<TextMeshProUGUI>();
        // The game's own font lacks Turkish letters, so the mod adds the default as its fallback.
        label.font = new TMP_FontAsset("OyunYazisi", "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 :/.");
        var effects = new GameObject("Kamera Etkileri");
        CameraGlitch.Instance = effects.AddComponent<CameraGlitch>();
        PostProcessing.Instance = effects.AddComponent<PostProcessing>();
        CameraAim.Instance = effects.AddComponent<CameraAim>();
        CameraZoom.Instance = effects.AddComponent<CameraZoom>();
        AudioScare.instance = effects.AddComponent<AudioScare>();
        EnvironmentDirector.Instance = effects.AddComponent<EnvironmentDirector>();
    }

    /// <summary>An avatar with its health, tumble and view, owned by the given actor.</summary>
    internal static PlayerAvatar MakeAvatar(int actor, bool local, string nick)
    {
        var go = new GameObject(nick);
        var view = go.AddComponent<PhotonView>();
        view.ViewID = actor * 1000 + 1;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        var tumble = go.AddComponent<PlayerTumble>();
        tumble.playerAvatar = avatar;
        avatar.Setup(local, actor, tumble);
        Players.Add(avatar);
        return avatar;
    }

    static void BuildLights()
    {
        var lights = new GameObject("Işıklar");
        LightManager.instance = lights.AddComponent<LightManager>();
        for (int i = 0; i < 3; i++)
        {
            var lamp = new GameObject("Lamba " + (i + 1));
            lamp.transform.SetParent(lights.transform, false);
            lamp.transform.localPosition = new Vector3(i * 6f - 6f, 3f, 0f);
            var prop = lamp.AddComponent<PropLight>();
            prop.Set(lamp.AddComponent<Light>());
            LightManager.instance.Lights.Add(prop);
        }
    }

    /// <summary>
    /// The truck the level starts by (walls, floor and roof as box colliders, its door, safe spawn
    /// point and screen), and path points every 6 m over the flat level around it.
    /// </summary>
    static void BuildTruckAndPaths()
    {
        var truck = new GameObject("Kamyon");
        truck.transform.position = new Vector3(0f, 0f, -10f);
        void Wall(string name, Vector3 at, Vector3 size)
        {
            var w = new GameObject(name);
            w.transform.SetParent(truck.transform, false);
            w.transform.localPosition = at;
            w.AddComponent<BoxCollider>().size = size;
        }
        Wall("Zemin", new Vector3(0f, -0.25f, 0f), new Vector3(3f, 0.5f, 7f));
        Wall("Arka Duvar", new Vector3(0f, 1.3f, -3.1f), new Vector3(3f, 2.6f, 0.2f));
        Wall("Sol Duvar", new Vector3(-1.6f, 1.3f, 0f), new Vector3(0.2f, 2.6f, 6.4f));
        Wall("Sağ Duvar", new Vector3(1.6f, 1.3f, 0f), new Vector3(0.2f, 2.6f, 6.4f));
        Wall("Tavan", new Vector3(0f, 2.7f, 0f), new Vector3(3f, 0.2f, 6.4f));
        var spawn = new GameObject("Kamyon Güvenli Nokta");
        spawn.transform.SetParent(truck.transform, false);
        TruckSafetySpawnPoint.instance = spawn.AddComponent<TruckSafetySpawnPoint>();
        var door = new GameObject("Kamyon Kapısı");
        door.transform.SetParent(truck.transform, false);
        door.transform.localPosition = new Vector3(0f, 1f, 3.4f);
        door.AddComponent<TruckDoor>();
        var screen = new GameObject("Kamyon Ekranı");
        screen.transform.SetParent(truck.transform, false);
        screen.AddComponent<TruckScreenText>();
        var paths = new GameObject("Yol Noktaları");
        for (int x = -30; x <= 30; x += 6)
            for (int z = -30; z <= 30; z += 6)
            {
                var at = new Vector3(x, 0f, z);
                var point = new GameObject($"Yol {x},{z}");
                point.transform.SetParent(paths.transform, false);
                point.transform.position = at;
                var lp = point.AddComponent<LevelPoint>();
                lp.Set(Vector3.Distance(at, truck.transform.position) < 5f, Vector3.Distance(at, new Vector3(0f, 0f, 2f)) < 8f);
                LevelGenerator.Instance.LevelPathPoints.Add(lp);
            }
    }

    /// <summary>The level finishes generating a frame after it loads, then the game goes to Main.</summary>
    sealed class LevelClock : MonoBehaviour
    {
        int frames;
        void Update()
        {
            if (++frames != 2) return;
            LevelGenerator.Instance.Generated = true;
            GameDirector.instance.currentState = GameDirector.gameState.Main;
            State = Stage.Level;
            Say($"seviye hazır: {Players.Count} oyuncu, can {Players[0].playerHealth.Health}/{Players[0].playerHealth.MaxHealth}");
        }
    }
}

internal static partial class GameWorld
{
    /// <summary>Opens the pause (escape) menu, or closes the open page.</summary>
    internal static void TogglePause()
    {
        var menu = MenuManager.instance;
        if (menu.Open != null) { menu.PageOpen(null); Say("duraklatma menüsü kapandı"); return; }
        var page = new GameObject("MenuPageEsc").AddComponent<MenuPage>();
        page.menuPageIndex = MenuPageIndex.Escape;
        UnityEngine.Object.DontDestroyOnLoad(page);
        menu.PageOpen(page);
        Say("duraklatma menüsü açıldı");
    }

    /// <summary>The streamer types a chat line and sends it, as the game's chat does.</summary>
    internal static void Chat(string message)
    {
        ChatManager.instance.Type(message);
        ChatManager.instance.MessageSend(false);
    }

    internal static void MoveLocal(Vector3 to)
    {
        var me = SemiFunc.PlayerAvatarLocal();
        if (me == null) { Say("yerel oyuncu yok"); return; }
        me.transform.position = to;
        Say($"{me.name} yürüdü: {to}");
    }
}
