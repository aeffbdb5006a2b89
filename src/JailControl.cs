/*
 * Lets the local player add, shorten or end jail time by hand, either by typing a chat command or
 * through a small panel shown while the pause menu is open. Patch hooks the game's chat send with
 * a Harmony prefix that reads the private message text, and Draw renders an IMGUI panel. Both turn
 * the request into a catalog command delivered to the Runner through Run. Private game fields are
 * reached through field references that are bound once and reused.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BradeVan.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace BradeVan
{
    internal static partial class JailControl
    {
        /// <summary>
        /// Reference to ChatManager's private message text, bound in Patch; it stays null if
        /// binding failed, which makes SendPrefix do nothing.
        /// </summary>
        static AccessTools.FieldRef<ChatManager, string> chatMessage;
        static AccessTools.FieldRef<MenuManager, MenuPageIndex> pageIndex;
        static AccessTools.FieldRef<MenuManager, MenuPage> page;
        static bool pageIndexTried;
        static GUIStyle title, text;
        static Texture2D back;
        static string input = "60";

        public static (string, int)? ParseChat(string line) => JailTime.ParseChat(line);

        /// <summary>
        /// Returns true only when the runner reports code 200; an unknown command or a missing
        /// runner gives false without a log.
        /// </summary>
        static bool Run(string command, int amount)
        {
            var def = Catalog.Find(command);
            var runner = Runner.Instance;
            if (def == null || runner == null) return false;
            // Each manual command carries a fixed viewer name and goes through the same Receive
            // path as other commands.
            var r = runner.Receive(new Command { Def = def, Amount = amount, Viewer = "Yayıncı" });
            Plugin.Log.LogInfo("Hapis (elle): " + command + " " + amount + " → " + r.Code);
            return r.Code == 200;
        }

        public static void Patch(Harmony harmony)
        {
            try
            {
                chatMessage = AccessTools.FieldRefAccess<ChatManager, string>("chatMessage");
                var send = AccessTools.Method(typeof(ChatManager), "MessageSend", new[] { typeof(bool) });
                if (send == null) throw new MissingMethodException("ChatManager.MessageSend(bool)");
                // A void prefix lets the original MessageSend run after it, using whatever text is
                // left in the field.
                harmony.Patch(send, prefix: new HarmonyMethod(typeof(JailControl), nameof(SendPrefix)));
                Plugin.Log.LogInfo("/hapis sohbet komutu hazır");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("/hapis sohbet komutu kurulamadı (ESC paneli yine çalışır): " + e.Message);
            }
        }

        static void SendPrefix(ChatManager __instance, bool __0)
        {
            try
            {
                if (__0 || chatMessage == null) return;
                var parsed = ParseChat(chatMessage.Invoke(__instance));
                if (parsed == null) return;
                // The command text is blanked before the original send runs, so it is not passed
                // on as an ordinary message.
                chatMessage.Invoke(__instance) = "";
                var (command, amount) = parsed.Value;
                Run(command, amount);
                // The toast is chosen from the command name alone, not from Run's result; any
                // command other than the two timed ones shows the rescue text.
                Runner.Instance?.Toast("Hapis", command == "hapis" ? "+" + JailTime.Label(amount)
                    : command == "hapis_kisalt" ? "−" + JailTime.Label(amount) : "kurtarıldı");
            }
            catch (Exception e) { Plugin.Log.LogWarning("/hapis çalışmadı: " + e.Message); }
        }

        /// <summary>
        /// True while the game's pause (escape) menu is MenuManager's open page. The two fields
        /// are bound once; when they cannot be read the panel stays hidden.
        /// </summary>
        static bool EscOpen()
        {
            try
            {
                if (!pageIndexTried)
                {
                    pageIndexTried = true;
                    pageIndex = AccessTools.FieldRefAccess<MenuManager, MenuPageIndex>("currentMenuPageIndex");
                    page = AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");
                }
                var menu = MenuManager.instance;
                return menu != null && pageIndex != null && page != null
                    && page(menu) != null && pageIndex(menu) == MenuPageIndex.Escape;
            }
            catch { return false; }
        }

        public static void Draw()
        {
            if (!EscOpen()) return;
            // Styles and the backdrop are built once, on the first draw, and reused afterwards.
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
                title.normal.textColor = new Color(1f, 0.6f, 0.25f);
                text = new GUIStyle(GUI.skin.label) { fontSize = 17 };
                text.normal.textColor = Color.white;
                back = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                back.SetPixel(0, 0, new Color(0.06f, 0.06f, 0.08f, 0.9f));
                back.Apply();
            }
            const float w = 300f, h = 214f;
            // The 300 by 214 panel sits 24 pixels from the right edge and a quarter of the way
            // down the screen.
            var x = Screen.width - w - 24f;
            var y = Screen.height * 0.25f;
            GUI.DrawTexture(new Rect(x, y, w, h), back);
            GUILayout.BeginArea(new Rect(x + 14f, y + 10f, w - 28f, h - 20f));
            GUILayout.Label("Hapis", title);
            GUILayout.Label(JailHud.Active ? "Kalan: " + JailTime.Clock(JailHud.SecondsLeft) : "Hapiste değilsin", text);
            GUILayout.Label("Süre (sn):", text);
            // The 12-character limit keeps any typed number well inside long, so Math.Abs below
            // cannot overflow.
            input = GUILayout.TextField(input ?? "", 12, GUILayout.Height(26f));
            long.TryParse((input ?? "").Trim(), out var parsed);
            // Unparseable text gives 0, a minus sign is dropped and large values are capped: "-90"
            // gives 90, "abc" gives 0, "99999999999" gives 2147483647.
            var n = (int)Math.Min(int.MaxValue, Math.Abs(parsed));
            GUILayout.BeginHorizontal();
            // Add and shorten send nothing while the parsed amount is 0.
            if (GUILayout.Button("Süre ekle", GUILayout.Height(30f)) && n > 0) Run("hapis", n);
            if (GUILayout.Button("Kısalt", GUILayout.Height(30f)) && n > 0) Run("hapis_kisalt", n);
            GUILayout.EndHorizontal();
            // Rescue ignores the typed amount and always sends 1.
            if (GUILayout.Button("Hemen kurtar", GUILayout.Height(30f))) Run("hapis_kurtar", 1);
            GUILayout.EndArea();
        }
    }
}
