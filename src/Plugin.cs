/*
 * Draws a screen-space overlay for jail and death events, and boots the plugin that takes commands
 * from a local sender. JailOverlay lazily builds one persistent canvas holding three parts: a
 * countdown plate with a progress bar, a jailed-players list at the right edge, and a timed death
 * card. Died starts the card; Tick is meant to be called repeatedly to show, hide, resize and
 * animate all three from JailHud and JailList state. Plugin.Awake binds the config entries and
 * migrates old limits, records disabled commands, installs patches, creates a hidden persistent
 * Runner, and starts a CommandServer wired to the Runner's callbacks. Once the server has started,
 * it writes a running-state JSON file, which is deleted on exit only while it still names this
 * process.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BradeVan.Core;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace BradeVan
{
    /// <summary>
    /// All state is static and shared. Every UI field stays null until Build succeeds, and after
    /// that it points into the single canvas.
    /// </summary>
    internal static class JailOverlay
    {
        private static GameObject canvasObject;
        private static RectTransform plate, bar, barBack;
        private static TextMeshProUGUI clock;
        private static RectTransform listPlate;
        private static TextMeshProUGUI listText;
        private static RectTransform card;
        private static CanvasGroup cardGroup;
        private static TextMeshProUGUI title, titleRed, titleCyan, who, sub;
        /// <summary>
        /// This starts far in the past so the card is hidden at launch: at unscaledTime 0 the
        /// elapsed time is 100, well over CardSeconds.
        /// </summary>
        private static float cardStart = -100f;
        private const float CardSeconds = 2.6f;
        private static readonly Color Amber = new Color(1f, 0.69f, 0.16f);
        private static readonly Color Danger = new Color(0.95f, 0.13f, 0.09f);
        private static readonly Color Plate = new Color(0.03f, 0.03f, 0.04f, 0.72f);

        /// <summary>
        /// Builds the overlay if needed, writes the killer line, and restarts the card timer. A
        /// second call while the card is up restarts its animation. An empty viewer gets a
        /// placeholder name, and an empty weapon drops the weapon part of the line.
        /// </summary>
        public static void Died(string viewer, string what)
        {
            if (!Build()) return;
            who.text = "@" + (string.IsNullOrEmpty(viewer) ? "İzleyici" : viewer) + "  "
                       + (string.IsNullOrEmpty(what) ? "öldürdü" : what + " ile öldürdü");
            // Unscaled time keeps the card timing unaffected by Time.timeScale changes such as
            // pauses or slow motion.
            cardStart = Time.unscaledTime;
            card.gameObject.SetActive(true);
            Plugin.Log.LogInfo("Hapis: ölüm kartı (" + viewer + ", " + what + ")");
        }

        /// <summary>
        /// Computes which parts should be visible and hides the whole canvas when none are. Only
        /// then does it build, size and animate the visible parts.
        /// </summary>
        public static void Tick()
        {
            var jailed = JailHud.Active;
            var cardUp = Time.unscaledTime - cardStart < CardSeconds;
            // Passes -1 when not in a Photon room or when there is no local player.
            var list = JailList.Lines(PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null
                ? PhotonNetwork.LocalPlayer.ActorNumber : -1);
            // Leaves early without building anything, so no canvas exists until something first
            // needs showing.
            if (!jailed && !cardUp && list.Count == 0)
            { if (canvasObject != null) canvasObject.SetActive(false); return; }
            // If Build failed, canvasObject is null again, so the next Tick retries the build.
            if (!Build()) return;
            canvasObject.SetActive(true);

            // hapis listesi: sağ kenarda
            listPlate.gameObject.SetActive(list.Count > 0);
            if (list.Count > 0)
            {
                listText.text = "<b>HAPİSTE</b>\n" + string.Join("\n", list);
                // The width is at least 300 and otherwise grows to the text width plus 40. The
                // height allows 36 per line plus 24, with the header counted as a line: three
                // names give 24 + 36·4 = 168.
                listPlate.sizeDelta = new Vector2(Mathf.Max(300f, listText.preferredWidth + 40f),
                    24f + 36f * (list.Count + 1));
            }

            plate.gameObject.SetActive(jailed);
            if (jailed)
            {
                var sec = JailHud.SecondsLeft;
                clock.text = "HAPİS  " + JailTime.Clock(sec);
                // The plate grows with the clock text but is never narrower than 450. The bar area
                // is 24 narrower than the plate, and the bar fills Share of it: w=450 and Share
                // 0.5 give 426 and 213.
                var w = Mathf.Max(450f, clock.preferredWidth + 70f);
                plate.sizeDelta = new Vector2(w, 87f);
                barBack.sizeDelta = new Vector2(w - 24f, 9f);
                bar.sizeDelta = new Vector2((w - 24f) * JailHud.Share, 9f);
            }

            card.gameObject.SetActive(cardUp);
            if (cardUp)
            {
                var t = Time.unscaledTime - cardStart;
                // The card shrinks from 1.35 to 1 over the first 0.18 s: at t=0.09 the scale is
                // 1.175.
                var pop = t < 0.18f ? Mathf.Lerp(1.35f, 1f, t / 0.18f) : 1f;
                card.localScale = Vector3.one * pop;
                // The card fades in over 0.12 s, stays opaque, then fades out over the last 0.6 s.
                // With CardSeconds 2.6, t=2.3 gives alpha 0.5.
                cardGroup.alpha = t < 0.12f ? t / 0.12f
                    : t > CardSeconds - 0.6f ? Mathf.Clamp01((CardSeconds - t) / 0.6f) : 1f;
                // The jitter decays from 10.5 at t=0 to 6.0 at t=0.35. After 0.7 s it sits at 0.6,
                // with a 6% chance per Tick of a spike to 7.
                var jitter = t < 0.7f ? 9f * (1f - t / 0.7f) + 1.5f
                    : Random.value < 0.06f ? 7f : 0.6f;
                // The red and cyan copies move in opposite directions with an extra ±1 shake,
                // producing a split-colour glitch around the main title.
                titleRed.rectTransform.anchoredPosition =
                    new Vector2(-jitter + Random.Range(-1f, 1f), Random.Range(-1f, 1f));
                titleCyan.rectTransform.anchoredPosition =
                    new Vector2(jitter + Random.Range(-1f, 1f), Random.Range(-1f, 1f));
                // The main title moves only a quarter of the jitter, and only horizontally.
                title.rectTransform.anchoredPosition = new Vector2(Random.Range(-1f, 1f) * jitter * 0.25f, 0f);
                // The dot count cycles 0–3 at three steps per second: t=1.0 gives 3 dots, and
                // t=1.4 gives 4 % 4 = 0.
                var dots = (int)(t * 3) % 4;
                sub.text = "Hapiste yeniden doğuyorsun" + new string('.', dots);
            }
        }

        /// <summary>
        /// Safe to call repeatedly, since it returns true at once when the canvas exists. Any
        /// exception during construction destroys the partial canvas and nulls it, so a later call
        /// starts over.
        /// </summary>
        private static bool Build()
        {
            if (canvasObject != null) return true;
            try
            {
                canvasObject = new GameObject("PeltelixHapisEkrani");
                // Keeps the overlay alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(canvasObject);
                var canvas = canvasObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this canvas above overlay canvases with a lower
                // order.
                canvas.sortingOrder = 30000;
                var scaler = canvasObject.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // A match of 1 scales by height alone, so every size and position here is in units
                // of a 1080-tall screen.
                scaler.matchWidthOrHeight = 1f;

                var font = GameFont();
                // Anchored at the bottom centre. Because Rect gives bottom anchors a bottom pivot,
                // the plate's lower edge sits 205 units above the screen bottom.
                plate = Rect("Sayac", canvasObject.transform, new Vector2(0.5f, 0f),
                    new Vector2(0f, 205f), new Vector2(450f, 87f));
                Fill(plate.gameObject, Plate);
                clock = Text("Yazi", plate, font, 45f, Color.white, FontStyles.Bold,
                    new Vector2(0f, 4f));
                barBack = Rect("CubukZemin", plate, new Vector2(0.5f, 0f),
                    new Vector2(0f, 9f), new Vector2(426f, 9f));
                Fill(barBack.gameObject, new Color(1f, 1f, 1f, 0.12f));
                // The bar is anchored to the left middle of barBack and given a left pivot, so
                // Tick's width changes shrink it toward the left edge.
                bar = Rect("Cubuk", barBack, new Vector2(0f, 0.5f), Vector2.zero,
                    new Vector2(426f, 9f));
                bar.pivot = new Vector2(0f, 0.5f);
                Fill(bar.gameObject, Amber);

                // Hapistekiler listesi (sağ kenar)
                listPlate = Rect("HapisListesi", canvasObject.transform, new Vector2(1f, 1f),
                    new Vector2(-30f, -150f), new Vector2(300f, 100f));
                // A top-right pivot puts the plate's corner 30 in from the right edge and 150 down
                // from the top, and makes it grow left and downward when Tick resizes it.
                listPlate.pivot = new Vector2(1f, 1f);
                Fill(listPlate.gameObject, Plate);
                listText = Text("Liste", listPlate, font, 28f, Amber, FontStyles.Normal, Vector2.zero);
                listText.alignment = TextAlignmentOptions.Center;
                listPlate.gameObject.SetActive(false);

                // Ölüm kartı
                card = Rect("OlumKarti", canvasObject.transform, new Vector2(0.5f, 0.5f),
                    new Vector2(0f, 40f), new Vector2(2400f, 330f));
                Fill(card.gameObject, new Color(0f, 0f, 0f, 0.6f));
                // The CanvasGroup lets Tick fade the card and all its child texts with one alpha
                // value.
                cardGroup = card.gameObject.AddComponent<CanvasGroup>();
                // Başlık bloğu ÜSTE, kim/sebep ALTA
                var titleRect = Rect("Baslik", card, new Vector2(0.5f, 0.5f),
                    new Vector2(0f, 55f), new Vector2(1600f, 170f));
                // Three identical titles are stacked in the same rect. The later sibling draws on
                // top, so the solid title covers the tinted copies except where jitter offsets
                // them.
                titleCyan = Text("Camgobegi", titleRect, font, 150f,
                    new Color(0.2f, 0.95f, 1f, 0.55f), FontStyles.Bold, Vector2.zero);
                titleRed = Text("Kirmizi", titleRect, font, 150f,
                    new Color(1f, 0.1f, 0.05f, 0.65f), FontStyles.Bold, Vector2.zero);
                title = Text("Yazi", titleRect, font, 150f, Danger, FontStyles.Bold, Vector2.zero);
                // Geniş harf aralığı: "ÖLDÜN" rozet değil, damga/yazıt gibi durmalı
                foreach (var tm in new[] { titleCyan, titleRed, title })
                { tm.text = "ÖLDÜN"; tm.characterSpacing = 12f; }
                var whoRect = Rect("KimSatiri", card, new Vector2(0.5f, 0.5f),
                    new Vector2(0f, -55f), new Vector2(1800f, 70f));
                who = Text("Kim", whoRect, font, 46f, Amber, FontStyles.Bold, Vector2.zero);
                var subRect = Rect("AltSatir", card, new Vector2(0.5f, 0.5f),
                    new Vector2(0f, -118f), new Vector2(1800f, 50f));
                sub = Text("Alt", subRect, font, 30f, new Color(1, 1, 1, 0.72f),
                    FontStyles.Normal, Vector2.zero);
                // The card starts hidden; Died and Tick decide when it appears.
                card.gameObject.SetActive(false);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Hapis ekranı kurulamadı: " + e.Message);
                if (canvasObject != null) UnityEngine.Object.Destroy(canvasObject);
                canvasObject = null;
                return false;
            }
        }

        /// <summary>
        /// Borrows the game's own font, taken from HealthUI or else from the first TextMeshProUGUI
        /// found. When that font lacks any of the listed letters, TMP's default font asset is added
        /// to its fallback table, which changes the game's font asset itself. Any exception yields
        /// the default asset, and the result can be null if neither font exists.
        /// </summary>
        private static TMPro.TMP_FontAsset GameFont()
        {
            try
            {
                var src = HealthUI.instance != null
                    ? HealthUI.instance.GetComponentInChildren<TMPro.TMP_Text>(true)
                    : null;
                if (src == null) src = UnityEngine.Object.FindFirstObjectByType<TMPro.TextMeshProUGUI>();
                var f = src != null ? src.font : null;
                // The list of missing characters is discarded; only the yes/no result matters.
                if (f != null && f.HasCharacters("ÖÜİŞĞÇöüışğç", out List<char> _)) return f;
                // Türkçe harfler eksikse TMP varsayılanı oyun yazı tipine yedek olarak eklenir
                if (f != null) Plugin.Log.LogInfo("Oyun yazı tipinde Türkçe harf eksik; TMP yedeği eklendi");
                var t = TMPro.TMP_Settings.defaultFontAsset;
                if (f != null && t != null && f != t)
                {
                    if (f.fallbackFontAssetTable == null)
                        f.fallbackFontAssetTable = new List<TMPro.TMP_FontAsset>();
                    // The Contains check stops repeated builds from adding the same fallback more
                    // than once.
                    if (!f.fallbackFontAssetTable.Contains(t)) f.fallbackFontAssetTable.Add(t);
                    return f;
                }
                // Reached when the game font is missing, when there is no default asset, or when
                // the two are the same asset.
                return f ?? t;
            }
            catch { return TMPro.TMP_Settings.defaultFontAsset; }
        }

        /// <summary>
        /// Anchor min and max are the same point, so sizeDelta is the absolute size. The pivot is
        /// centred, except that bottom anchors get a bottom pivot; callers override the pivot
        /// afterwards where they need another one.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent,
            Vector2 anchor, Vector2 at, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the local layout values instead of preserving the world
            // position.
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = anchor;
            r.pivot = new Vector2(0.5f, anchor.y == 0f ? 0f : 0.5f);
            r.anchoredPosition = at;
            r.sizeDelta = size;
            return r;
        }

        /// <summary>
        /// Turning raycastTarget off keeps the overlay from catching clicks meant for the game UI.
        /// </summary>
        private static void Fill(GameObject go, Color c)
        {
            var img = go.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
        }

        /// <summary>
        /// The text stretches over its parent with zero offsets, then anchoredPosition shifts the
        /// whole rect. Wrapping is off and overflow is allowed, so long text spills past the rect
        /// and preferredWidth gives the one-line width that Tick uses for sizing.
        /// </summary>
        private static TextMeshProUGUI Text(string name, RectTransform parent,
            TMP_FontAsset font, float size, Color c, FontStyles style, Vector2 at)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
            r.anchoredPosition = at;
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.fontStyle = style;
            t.color = c;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            return t;
        }
    }

    /// <summary>
    /// Peltelix integration for R.E.P.O. — BepInEx 5 mod.
    /// Opens a loopback HTTP server (127.0.0.1:&lt;Port&gt;) and executes commands ValmeLix sends.
    /// </summary>
    [BepInPlugin(Guid, "Peltelix R.E.P.O.", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid feeds the BepInPlugin attribute, and Version is also written into the running file.
        /// </summary>
        public const string Guid = "net.peltelix.repo";
        public const string Version = "0.2.30";
        public const int DefaultPort = 6770;

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Accepting;
        internal static ConfigEntry<Key> AcceptToggleKey;
        internal static ConfigEntry<float> ToastSeconds;
        internal static ConfigEntry<float> EnemyScale;
        internal static ConfigEntry<int> HordeCount;
        internal static ConfigEntry<int> HordeMax;
        internal static ConfigEntry<float> HordeSeconds;
        internal static ConfigEntry<float> HordeSpeed;
        internal static ConfigEntry<string> HordeTypes;
        internal static ConfigEntry<bool> StandIn;
        internal static ConfigEntry<bool> JailRedirect;
        internal static ConfigEntry<bool> ScreenToAll;
        internal static ConfigEntry<bool> ScreenFromOthers;
        internal static ConfigEntry<double> TeleportGap;
        internal static ConfigEntry<int> TeleportCap;
        internal static ConfigEntry<int> EnemyMax;
        internal static ConfigEntry<int> ItemMax;
        internal static ConfigEntry<float> DarkStrength;
        internal static ConfigEntry<bool> DarkFlashlight;
        /// <summary>
        /// Holds canonical names from Catalog.Find, so any spelling that Find accepts in the config
        /// disables the same command.
        /// </summary>
        internal static readonly HashSet<string> Disabled = new HashSet<string>();
        /// <summary>
        /// A default label, replaced in Awake by Presence.Source.
        /// </summary>
        internal static string Source = "baska";

        private CommandServer server;
        /// <summary>
        /// Set only after the running file has been written; RemoveRunningFile reads it and clears
        /// it.
        /// </summary>
        internal static string RunningPath;

        /// <summary>
        /// Log is assigned first because every later step may log. The port, secret and config
        /// values must be bound before the server is built from them.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            var port = Config.Bind("Bağlantı", "Port", DefaultPort,
                "ValmeLix'nin komut gönderdiği yerel port (127.0.0.1). ValmeLix'deki oyun portuyla aynı olmalı.");
            var secret = Config.Bind("Bağlantı", "ValmeLixAnahtari", "",
                "Boşsa jeton istenmez. Doluysa X-ValmeLix-Token başlığı zorunlu. BRADEVAN_SECRET ortam değişkeni de okunur.");
            Accepting = Config.Bind("Host", "IzleyiciKomutlariniKabulEt", true,
                "Host iken: odadaki yayıncıların (misafir) izleyici komutlarıyla düşman/eşya/para isteklerini kabul et.");
            AcceptToggleKey = Config.Bind("Host", "KabulTusu", Key.F8,
                "Kabul ayarını oyun içinden açıp kapatan tuş.");
            ToastSeconds = Config.Bind("Ekran", "BildirimSuresi", 4f,
                "İzleyici adının ekranda kalma süresi (saniye).");
            EnemyScale = Config.Bind("Düşman", "Boyut", 1.4f,
                "İzleyicinin çağırdığı düşmanların görünen boyutu (1 = normal, en çok " + 1.6f +
                "). Çarpışma kutuları büyümez.");
            HordeCount = Config.Bind("Korkut", "SuruSayisi", HordeRules.DefaultCount,
                "Her korkut hediyesinde yayıncının yakınında doğup üstüne koşan yaratık sayısı (hediye sayı göndermezse). Sınır yok.");
            HordeMax = Config.Bind("Korkut", "SuruEnFazla", 0,
                "Sürüden aynı anda sahnede olabilecek en fazla yaratık. 0 = sınırsız (varsayılan).");
            HordeSeconds = Config.Bind("Korkut", "SuruSuresi", HordeRules.DefaultSeconds,
                "Sürü yaratıklarının kaç saniye sonra kendiliğinden kaybolacağı. Sınır yok.");
            HordeSpeed = Config.Bind("Korkut", "SuruHizi", HordeRules.DefaultSpeed,
                "Sürü yaratıklarının koşu hızı, m/sn. Sınır yok.");
            HordeTypes = Config.Bind("Korkut", "SuruTurleri", "",
                "Virgülle ayrılmış yaratık adları (örn. Tick,Head Grabber,Animal). Boşsa bölümdeki, gördüğüne saldıran tüm türler.");
            StandIn = Config.Bind("Genel", "OluyseBaskasinaAktar", true,
                "Yayıncı ölüyken ona gelen hediyeler (hasar, iyileştir, düşman, korkut, hapis...) yayıncının düştüğü yere en yakın yaşayan oyuncuya gitsin. Dünya komutlarında host'un ayarı geçerlidir.");
            EnemyMax = Config.Bind("Düşman", "EnFazla", 0,
                "İzleyicilerin çağırdığı düşmanlardan aynı anda sahnede olabilecek en fazla. 0 = sınırsız (varsayılan); bir sayı yazılırsa dolunca en eskisi gider.");
            ItemMax = Config.Bind("Eşya", "EnFazla", 0,
                "İzleyicilerin düşürdüğü eşya ve değerlilerden sahnede olabilecek en fazla. 0 = sınırsız (varsayılan); bir sayı yazılırsa dolunca 'Sahne dolu'.");
            DarkStrength = Config.Bind("Karanlık", "Yogunluk", Darkness.DefaultStrength,
                "Karanlık hediyesinin gücü (0–1; hediye yüzde göndermezse). 1'e yakın: neredeyse kapkaranlık, yakındaki şekiller zor seçilir. Yalnız yayıncının ekranı.");
            DarkFlashlight = Config.Bind("Karanlık", "FeneriKapat", true,
                "Karanlık sürerken yayıncının el feneri kapalı kalsın (süre bitince geri gelir).");
            TeleportGap = Config.Bind("Isinla", "Aralik", 2.0,
                "Aynı oyuncunun iki ışınlanması arasındaki saniye. Art arda gelen ışınla hediyeleri sıraya girer, bu arayla uygulanır; oyun kilitlenmez.");
            TeleportCap = Config.Bind("Isinla", "BekleyenEnFazla", 0,
                "Bir oyuncu için sırada bekleyebilecek ışınla sayısı. 0 = sınırsız (varsayılan).");
            JailRedirect = Config.Bind("Hapis", "DusmanlariAktar", true,
                "Yayıncı hapisteyken düşman ve korkut hediyelerinin yaratıkları en yakın yaşayan oyuncuya gitsin (hapisteki yayıncıya yaratık hasar veremez). Hasar ve öldür hediyeleri hapisteki yayıncıya işler, ölürse hücrede dirilir.");
            ScreenToAll = Config.Bind("Ekran", "HerkeseUygula", true,
                "Karanlık, aydınlık, titret ve sakin hediyeleri odadaki öbür oyuncuların ekranında da çalışsın (onlarda da Peltelix modu olmalı).");
            ScreenFromOthers = Config.Bind("Ekran", "BaskasinkileriAl", true,
                "Odadaki öbür yayıncıların karanlık, aydınlık, titret ve sakin hediyeleri benim ekranımda da çalışsın.");
            // 0.2.14 ile varsayılan "sınırsız"a alındı. Eski sürümler dosyaya 10/40 yazıyordu,
            // güncelleme bunları kaldırmıyordu. Bir kereliğe mahsus: ayar sürümü 214 altında
            // tam eski varsayılanlar bulunursa 0'a (sınırsız) alınır.
            var cfgVer = Config.Bind("Genel", "AyarSurumu", 0,
                "Modun ayar dosyasını hangi sürümde güncellediği (elle değiştirme).");
            // Runs once, because the version is raised to 214 afterwards. Only values exactly
            // equal to the old defaults (10, 40, 6) are reset to 0, so any user-chosen limit is
            // kept.
            if (cfgVer.Value < 214)
            {
                if (EnemyMax.Value == 10) EnemyMax.Value = 0;
                if (ItemMax.Value == 40) ItemMax.Value = 0;
                if (HordeMax.Value == 6) HordeMax.Value = 0;
                cfgVer.Value = 214;
                Log.LogInfo("Ayarlar 0.2.14'e taşındı: eski varsayılan sınırlar kaldırıldı");
            }
            // Splits on commas and skips blank entries. Unknown names are logged in trimmed form
            // and otherwise ignored.
            foreach (var name in Config.Bind("Komutlar", "Kapali", "",
                "Virgülle ayrılmış kapalı komut adları (örn. oldur,para_al).").Value.Split(','))
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var d = Catalog.Find(name);
                if (d != null) Disabled.Add(d.Name);
                else Log.LogWarning("Komutlar/Kapali: bilinmeyen komut yoksayıldı: " + name.Trim());
            }

            EffectsLocal.Patch();
            JailControl.Patch(new HarmonyLib.Harmony("net.peltelix.repo.hapis"));

            var host = new GameObject("BradeVan");
            UnityEngine.Object.DontDestroyOnLoad(host);
            // HideAndDontSave keeps the host object out of the hierarchy and out of saving,
            // alongside DontDestroyOnLoad.
            host.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            var runner = host.AddComponent<Runner>();

            // A shared key file in a per-user folder is optional. A read failure only logs a
            // warning and leaves ortak null.
            var ortakYol = Core.Presence.Dir(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            string ortak = null;
            try
            {
                var p = System.IO.Path.Combine(ortakYol, "anahtar.txt");
                if (System.IO.File.Exists(p)) ortak = System.IO.File.ReadAllText(p);
            }
            catch (Exception e) { Log.LogWarning("Ortak anahtar dosyası okunamadı: " + e.Message); }

            // Source is worked out from the BepInEx root folder.
            Source = Core.Presence.Source(BepInEx.Paths.BepInExRootPath);
            Log.LogInfo("Yüklendiği yer: " + Source + " (" + Info.Location + ")");
            // PickSecret chooses among the environment variable, the config value and the shared
            // file. Receive and StatusJson handle incoming commands and status requests.
            server = new CommandServer(port.Value, runner.Receive, runner.StatusJson,
                Core.Presence.PickSecret(
                    Environment.GetEnvironmentVariable("BRADEVAN_SECRET"), secret.Value, ortak))
            {
                // Inside the lambda, Log refers to the plugin's static logger, so server messages
                // are logged as warnings.
                Log = m => Log.LogWarning(m),
                Screenshot = runner.Screenshot,
                TestStep = runner.TestStep
            };
            try
            {
                // If Start throws, for example because the port is taken, no running file is
                // written, no exit handlers are added, and a toast reports the port.
                server.Start();
                Log.LogInfo("Komut dinleniyor: http://127.0.0.1:" + port.Value);
                WriteRunningFile(ortakYol, port.Value);
                // Both exit hooks may fire, but RemoveRunningFile clears RunningPath first, so the
                // second call returns immediately.
                UnityEngine.Application.quitting += RemoveRunningFile;
                AppDomain.CurrentDomain.ProcessExit += (_, __) => RemoveRunningFile();
            }
            catch (Exception e)
            {
                Log.LogError("Komut portu açılamadı (" + port.Value + "): " + e.Message);
                runner.Toast("Peltelix", "Port " + port.Value + " açılamadı; başka program kullanıyor olabilir");
            }
        }

        /// <summary>
        /// Writes to a .tmp file first and then moves it into place, so a reader finds either no
        /// file or a complete one, never a partly written file. RunningPath is set only when every
        /// step succeeds.
        /// </summary>
        private void WriteRunningFile(string dir, int port)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                var path = System.IO.Path.Combine(dir, "calisan.json");
                var icerik = Core.Presence.RunningJson(
                    System.Diagnostics.Process.GetCurrentProcess().Id,
                    port, Version, Info.Location, BepInEx.Paths.BepInExRootPath,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                var gecici = path + ".tmp";
                System.IO.File.WriteAllText(gecici, icerik);
                // The existing file is deleted first because File.Move throws when the target
                // already exists.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(gecici, path);
                RunningPath = path;
            }
            catch (Exception e) { Log.LogWarning("calisan.json yazılamadı: " + e.Message); }
        }

        /// <summary>
        /// Deletes the file only if it still contains "pid":&lt;this pid&gt;, followed by a comma.
        /// The comma stops pid 12 from matching a file written by pid 123. Errors are ignored
        /// because this runs during shutdown.
        /// </summary>
        internal static void RemoveRunningFile()
        {
            var path = RunningPath;
            RunningPath = null;
            if (path == null) return;
            try
            {
                // Başka bir pid sahiplendiyse (aynı dizinde iki oyun) o dosya ona aittir
                if (System.IO.File.Exists(path) && System.IO.File.ReadAllText(path)
                    .Contains("\"pid\":" + System.Diagnostics.Process.GetCurrentProcess().Id + ","))
                    System.IO.File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Stops the command server when the plugin object is destroyed; server is null only if
        /// Awake failed before creating it.
        /// </summary>
        private void OnDestroy()
        {
            server?.Dispose();
        }
    }
}
