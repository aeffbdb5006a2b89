// Stand-in for the game's own level, menu, camera, light and truck classes. The renderer, audio
// and camera are not rebuilt: their parts print what they were asked as "[oyun]" lines.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static partial class SemiFunc
{
    public static bool IsMainMenu() => GameWorld.State == GameWorld.Stage.MainMenu;
    public static bool RunIsLevel() => GameWorld.State == GameWorld.Stage.Level;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static void MenuActionSingleplayerGame() => GameWorld.StartSingleplayer();
    public static void MenuActionHostGame() => GameWorld.StartHost();

    public static PlayerAvatar PlayerAvatarLocal() => GameWorld.Players.FirstOrDefault(p => p != null && p.IsLocal);
    public static List<PlayerAvatar> PlayerGetList() => GameWorld.Players.Where(p => p != null).ToList();
    public static string PlayerGetSteamID(PlayerAvatar player) => player != null ? "7656" + player.photonView.OwnerActorNr.ToString("D8") : null;

    public static int StatGetRunCurrency() => GameWorld.Currency;
    public static void StatSetRunCurrency(int value) { GameWorld.Currency = value; GameWorld.Say($"para {value}"); }
    public static void ShopUpdateCost() => GameWorld.Say("mağaza fiyatları güncellendi");

    public static void CameraShake(float strength, float time) => CameraShaker.Shake(strength, time);
    public static void CameraShakeImpact(float strength, float time) => GameWorld.Say($"kamera darbe sarsıntısı {strength:0.0}");
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
}

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
}

public class LevelPoint : MonoBehaviour
{
    private bool Truck;
    private bool inStartRoom;
    internal void Set(bool truck, bool startRoom) { Truck = truck; inStartRoom = startRoom; }
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    public void PlayLong() => GameWorld.Say("kamera: uzun bozulma");
    public void PlayShort() => GameWorld.Say("kamera: kısa bozulma");
    public void PlayTiny() => GameWorld.Say("kamera: minik bozulma", true);
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public void BloomOverride(float intensity, float threshold, float lerpIn, float lerpOut, float time, GameObject obj, int priority) =>
        GameWorld.Say($"ekran parlaması {intensity:0.0}");
    public void VignetteOverride(Color color, float intensity, float smoothness, float lerpIn, float lerpOut, float time, GameObject obj, int priority) =>
        GameWorld.Say($"ekran kenarı kararması {intensity:0.0}", true);
    public void SaturationOverride(float amount, float lerpIn, float lerpOut, float time, GameObject obj, int priority) =>
        GameWorld.Say($"renk doygunluğu {amount:0}", true);
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority) =>
        GameWorld.Say($"kamera {position} noktasına bakıyor", true);
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public float playerZoomDefault = 70f;
    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority) =>
        GameWorld.Say($"kamera yakınlaştı {zoom:0}", true);
}

public class AudioScare : MonoBehaviour
{
    public static AudioScare instance;
    public void PlayImpact() => GameWorld.Say("ses: korku vuruşu");
    public void PlaySoft() => GameWorld.Say("ses: hafif korku", true);
}

public class HealthUI : MonoBehaviour
{
    public static HealthUI instance;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
}

public class TruckDoor : MonoBehaviour { }

public class TruckScreenText : MonoBehaviour
{
    public void MessageSendCustom(string playerName, string message, int emojiIndex) => GameWorld.Say("kamyon ekranı: " + message);
}

public enum MenuPageIndex { Main, Escape, Settings, Password, Lobby }

public class MenuPage : MonoBehaviour
{
    internal MenuPageIndex menuPageIndex;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    private MenuPageIndex currentMenuPageIndex;
    private MenuPage currentMenuPage;

    /// <summary>Opens a page (or closes the open one with null), as the game's menus do.</summary>
    internal void PageOpen(MenuPage page)
    {
        if (currentMenuPage != null && currentMenuPage != page) Destroy(currentMenuPage.gameObject);
        currentMenuPage = page;
        currentMenuPageIndex = page != null ? page.menuPageIndex : MenuPageIndex.Main;
    }

    internal MenuPage Open => currentMenuPage;
}

public class MenuPagePassword : MenuPage
{
    public void ConfirmButton() => GameWorld.PasswordConfirmed();
}

public class MenuPageLobby : MenuPage
{
    public void ButtonStart() => GameWorld.LobbyStart();
}

public class ChatManager : MonoBehaviour
{
    internal static ChatManager instance;
    private string chatMessage = "";

    internal void Type(string message) => chatMessage = message;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MessageSend(bool possessed)
    {
        if (string.IsNullOrEmpty(chatMessage)) return;
        GameWorld.Say("sohbet: " + chatMessage);
        chatMessage = "";
    }
}
