using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using BradeVan.Core;

namespace BradeVan
{
    /// Game-side coordinator: pacing, level waiting, room properties,
    /// host execution, chat toasts.
    public sealed class Runner : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Set in Awake, so it points to whichever Runner woke last.
        /// </summary>
        public static Runner Instance { get; private set; }
        /// <summary>
        /// Read once, when the type is initialised, and reported as "pid" in StatusJson.
        /// </summary>
        static readonly int ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>
        /// Actions from any thread (Screenshot, TestStep, Toast) go in here, and Update runs them
        /// on the main thread; the concurrent queue lets the command server enqueue without
        /// locking.
        /// </summary>
        readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();
        /// <summary>
        /// Batches keyed by command name, each released after its pace; Receive adds them and
        /// Update takes ready ones only while the gate is open.
        /// </summary>
        readonly Pacer<Batch> pacer = new Pacer<Batch>();
        /// <summary>
        /// Host-side check for guest requests in OnRequest; Awake replaces its Disabled set with
        /// the plugin's set, and Refresh copies the Accepting flag into it.
        /// </summary>
        readonly HostPolicy policy = new HostPolicy { ModVersion = Plugin.Version };
        /// <summary>
        /// Maps request id to viewer for requests sent to the host; OnReply removes the entry when
        /// the host answers.
        /// </summary>
        readonly Dictionary<int, string> pending = new Dictionary<int, string>();
        /// <summary>
        /// Fed Playable() every frame in Update; gate.Open is the condition for every effect this
        /// class plays.
        /// </summary>
        readonly PlayGate gate = new PlayGate();
        /// <summary>
        /// Guest requests that reached the host while its gate was closed, stored as raw events and
        /// replayed at most 10 per frame once it opens.
        /// </summary>
        readonly List<EventData> heldRequests = new List<EventData>();
        readonly List<EventData> heldFromOthers = new List<EventData>();
        /// <summary>
        /// Batches parked by StandingIn until the local avatar is alive again.
        /// </summary>
        readonly List<Batch> untilAlive = new List<Batch>();
        /// <summary>
        /// Starts at 1 and only grows, so a request id sent from here is never 0.
        /// </summary>
        int nextRequestId = 1;
        /// <summary>
        /// Sum of batch counts in untilAlive, written in Update and read in OnGUI.
        /// </summary>
        volatile int waitingForMe;
        /// <summary>
        /// Number of gifts and held events waiting for the gate; it is 0 whenever the gate is open.
        /// </summary>
        volatile int waitingGifts;
        volatile bool inRoom, inLevel;
        double now;
        /// <summary>
        /// Refresh runs when unscaled time passes this, then it moves 0.5 s ahead.
        /// </summary>
        float nextRefresh;
        /// <summary>
        /// Throttles the "no host mod" warning toast to one every 20 seconds.
        /// </summary>
        float nextHostWarning;

        // Host role capture (written on the main thread, read by the command server).
        volatile bool masterOrSolo = true;       // host or single player (direct)
        /// <summary>
        /// HostMod stored as int; Refresh sets it to Ready when we are host or out of a room, and
        /// otherwise to what Router.ReadHost makes of the host's property.
        /// </summary>
        volatile int hostModState = (int)HostMod.None;
        /// <summary>
        /// The host's mod version read from its property, or null when the property can't be read;
        /// Receive picks the guest pace with it and StandingIn compares it with FastHostVersion.
        /// </summary>
        volatile string hostVersion = Plugin.Version;

        /// <summary>
        /// Last values written to our own player properties; Refresh compares against them so
        /// SetCustomProperties is called only on change, and setting them to null forces a
        /// republish.
        /// </summary>
        string publishedProperty;
        string publishedReady;

        /// <summary>
        /// Counts "isinla" requests sent to the host; WatchTeleport uses up one for each large jump
        /// it sees.
        /// </summary>
        int expectTeleports;
        Vector3 lastSpot;
        /// <summary>
        /// False whenever we are not a guest in a room, so the first frame afterwards does not
        /// compare against a stale position.
        /// </summary>
        bool lastSpotSet;
        /// <summary>
        /// The last logged room summary, so LogRoomMods logs only when it changes.
        /// </summary>
        string roomMods;
        /// <summary>
        /// Time when solid bars were first seen without a jail; NaN means no such period is being
        /// timed.
        /// </summary>
        double barsAlone = double.NaN;

        /// <summary>
        /// GUI styles and textures are built lazily inside OnGUI, because GUI.skin can only be used
        /// there.
        /// </summary>
        GUIStyle nameStyle;
        GUIStyle textStyle;
        Texture2D back;
        Texture2D warnBack;
        GUIStyle waitStyle;
        Texture2D waitBack;

        /// <summary>
        /// After Awake this is the plugin's Disabled set; Receive, OnStandIn and OnScreenFx all
        /// check it.
        /// </summary>
        public ISet<string> Disabled => policy.Disabled;

        public Runner()
        {
        }

        void Awake()
        {
            Instance = this;
            // Shares the plugin's set rather than copying it, so later changes to Plugin.Disabled
            // reach the policy.
            policy.Disabled = Plugin.Disabled;
        }

        void Start()
        {
            // Registers for Photon callbacks so raised events reach OnEvent; OnDisable removes the
            // registration.
            PhotonNetwork.AddCallbackTarget(this);
        }

        void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        void OnApplicationQuit()
        {
            Plugin.RemoveRunningFile();
        }

        /// <summary>
        /// Answers a command from the server: 403 if it is disabled, 429 if the pacer refuses it,
        /// otherwise 200 naming the route. For combining bursts, Batch.Merge lets a second command
        /// with the same name join the batch that is still waiting, instead of making a second one.
        /// </summary>
        public BradeVan.Core.CommandServer.Result Receive(BradeVan.Core.Command cmd)
        {
            if (Disabled.Contains(cmd.Def.Name))
            {
                return new CommandServer.Result(403,
                    "{\"ok\":false,\"reason\":\"KOMUT_KAPALI\"}");
            }

            // Uses the role and host state captured by the last Refresh, so the route can be up to
            // half a second old.
            Route route = Router.Decide(cmd.Def, masterOrSolo, (HostMod)hostModState);
            // Only combining bursts (Sum, Once) pass a merge function. All others pass null.
            Func<Batch, Batch, Batch> merge =
                (Catalog.BurstOf(cmd.Def) != Burst.None)
                    ? (Func<Batch, Batch, Batch>)Batch.Merge : null;
            // A guest's pace depends on the host's mod version; the host or solo player uses the
            // command's own pace.
            double pace = route == Route.AskHost
                ? Catalog.GuestPaceSeconds(cmd.Def, hostVersion)
                : Catalog.PaceSeconds(cmd.Def);
            // When Add returns false, nothing is queued and the reply reports how many batches are
            // already waiting.
            if (!pacer.Add(cmd.Def.Name, pace, Batch.Of(cmd, route), merge))
            {
                return new CommandServer.Result(429,
                    "{\"ok\":false,\"reason\":\"KUYRUK_DOLU\",\"bekleyen\":" + pacer.Count + "}");
            }

            // Any route other than RunHere or AskHost is reported as "host_yok"; Handle's default
            // branch later skips it.
            string place;
            switch (route)
            {
                case Route.RunHere: place = "yerel"; break;
                case Route.AskHost: place = "host"; break;
                default: place = "host_yok"; break;
            }

            return new CommandServer.Result(200,
                "{\"ok\":true,\"komut\":\"" + cmd.Def.Name + "\",\"miktar\":" + cmd.Amount +
                ",\"yol\":\"" + place + "\"}");
        }

        /// <summary>
        /// Builds a snapshot from the volatile fields; "oynanabilir" is the gate state and
        /// "bekleyen_hediye" is 0 while the gate is open.
        /// </summary>
        public string StatusJson()
        {
            return "{\"ok\":true,\"surum\":\"" + Plugin.Version + "\"" +
                   ",\"odada\":" + (inRoom ? "true" : "false") +
                   ",\"host\":" + (masterOrSolo ? "true" : "false") +
                   ",\"seviye\":" + (inLevel ? "true" : "false") +
                   ",\"host_modu\":\"" + ((HostMod)hostModState).ToString() + "\"" +
                   ",\"kabul\":" + (Plugin.Accepting.Value ? "true" : "false") +
                   ",\"kaynak\":\"" + Json.Esc(Plugin.Source) + "\"" +
                   ",\"pid\":" + ProcessId +
                   ",\"bekleyen\":" + pacer.Count +
                   ",\"bekleyen_hediye\":" + waitingGifts +
                   ",\"oynanabilir\":" + (gate.Open ? "true" : "false") +
                   "}";
        }

        // ---------- Testing ----------

        // Lets the test program make the game do actions the scripting
        // API cannot trigger (taking screenshots) by itself.
        public CommandServer.Result Screenshot(Dictionary<string, string> query)
        {
            // A missing "ad" leaves name null, which the next lines treat as empty.
            string name;
            query.TryGetValue("ad", out name);

            // Only letters/digits/dash; otherwise the file name could be
            // tampered ("../../")
            var builder = new System.Text.StringBuilder();
            string text = name ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Underscore is kept too; for example "../a b" becomes "ab".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    builder.Append(c);
                }
            }

            // If nothing survives the filter, the current time is used, so 14:03:07 gives
            // "140307".
            if (builder.Length == 0)
            {
                builder.Append(DateTime.Now.ToString("HHmmss"));
            }

            // Longer names are cut to their first 40 characters.
            if (builder.Length > 40)
            {
                builder.Length = 40;
            }

            string directory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peltelix", "repo-ekran");
            // The path is returned at once, but the capture runs later on the main thread, so the
            // file may not exist yet when the reply is read.
            string file = System.IO.Path.Combine(directory, builder.ToString() + ".png");

            // Runs from the work queue because Unity calls must run on the main thread;
            // CreateDirectory does nothing when the folder already exists.
            work.Enqueue(delegate
            {
                System.IO.Directory.CreateDirectory(directory);
                ScreenCapture.CaptureScreenshot(file);
            });

            return new CommandServer.Result(200,
                "{\"ok\":true,\"dosya\":\"" + Json.Esc(file) + "\"}");
        }

        // Walks from the main menu (sunucu/tekoyuncu/sifresiz/baslat)
        public CommandServer.Result TestStep(string step)
        {
            // Each known step becomes a delegate that is queued for the main thread; an unknown
            // step returns 400 before anything is queued. A 200 means only that the step was
            // queued, because each delegate checks the menu state again when it runs, logs and
            // returns if the state is wrong.
            Action action;
            switch (step)
            {
                case "tekoyuncu":
                    action = delegate
                    {
                        if (!SemiFunc.IsMainMenu()) { Plugin.Log.LogInfo("dene/tekoyuncu: ana menüde değil"); return; }
                        Plugin.Log.LogInfo("dene/tekoyuncu: yeni tek oyunculu oyun");
                        SemiFunc.MenuActionSingleplayerGame();
                    };
                    break;
                case "sunucu":
                    action = delegate
                    {
                        if (!SemiFunc.IsMainMenu()) { Plugin.Log.LogInfo("dene/sunucu: ana menüde değil"); return; }
                        Plugin.Log.LogInfo("dene/sunucu: yeni oyun, sunucu açılıyor");
                        SemiFunc.MenuActionHostGame();
                    };
                    break;
                case "sifresiz":
                    action = delegate
                    {
                        // FindAnyObjectByType returns null when no password page is loaded.
                        MenuPagePassword page = FindAnyObjectByType<MenuPagePassword>();
                        if (page == null) { Plugin.Log.LogInfo("dene/sifresiz: şifre sayfası yok"); return; }
                        Plugin.Log.LogInfo("dene/sifresiz: lobi şifresiz");
                        page.ConfirmButton();
                    };
                    break;
                case "baslat":
                    action = delegate
                    {
                        // Null when no lobby page is loaded; the delegate then only logs.
                        MenuPageLobby page = FindAnyObjectByType<MenuPageLobby>();
                        if (page == null) { Plugin.Log.LogInfo("dene/baslat: lobi sayfası yok"); return; }
                        Plugin.Log.LogInfo("dene/baslat: lobide Başlat");
                        page.ButtonStart();
                    };
                    break;
                default:
                    return new CommandServer.Result(400, "{\"ok\":false,\"reason\":\"bilinmeyen adim\"}");
            }
            // Only the four known step names get here, so the echoed step is one of them.
            work.Enqueue(action);
            return new CommandServer.Result(200, "{\"ok\":true,\"adim\":\"" + step + "\"}");
        }

        // A guest that asked the host for a teleport flashes when its avatar
        // jumps more than 8 units between frames.
        void WatchTeleport()
        {
            // Resets tracking whenever we are not a guest in a room, since only guests ask the
            // host to teleport them.
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (local == null || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                lastSpotSet = false;
                return;
            }

            Vector3 spot = local.transform.position;
            // Example: lastSpot (0,0,0), spot (10,0,0), expectTeleports 1: the distance 10 is over
            // 8, so the avatar flashes and the count drops to 0. A jump with the count at 0 does
            // nothing.
            if (lastSpotSet && expectTeleports > 0 && Vector3.Distance(spot, lastSpot) > 8f)
            {
                expectTeleports--;
                HostTeleport.Flash();
            }

            lastSpot = spot;
            lastSpotSet = true;
        }

        void Update()
        {
            // Realtime is used so pacing and timeouts ignore Time.timeScale.
            now = Time.realtimeSinceStartupAsDouble;

            // Errors are swallowed so a failed teleport check cannot stop the rest of Update.
            try { WatchTeleport(); } catch { }

            // Drains the queue fully; actions enqueued by earlier actions in the same pass (such
            // as toasts) also run this frame.
            while (work.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception e) { Plugin.Log.LogError("Komut çalışmadı: " + e); }
            }

            // Nothing plays until the level is up: a round-boot gift must not
            // fire under the lobby screen.
            bool wasOpen = gate.Open;
            gate.Update(now, Playable());

            // Logs only on the frame the gate goes from closed to open.
            if (gate.Open && !wasOpen)
            {
                if (pacer.Count > 0 || heldRequests.Count > 0)
                {
                    Plugin.Log.LogInfo("Bölüm başladı: bekleyen " +
                        pacer.Sum(b => b.Count) + " hediye ve " +
                        heldRequests.Count + " misafir isteği işleniyor");
                }
            }

            if (gate.Open)
            {
                // Each ready batch gets its own try, so one failing effect does not drop the
                // batches after it.
                foreach (Batch batch in pacer.TakeReady(now))
                {
                    try
                    {
                        Handle(batch);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError("Komut çalışmadı: " + e);
                    }
                }

                // The streamer came back: gifts that waited for them play now,
                // up to 10 a frame.
                if (untilAlive.Count > 0)
                {
                    // Parked batches stay put until the local avatar exists and is alive.
                    PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
                    if (local != null && EffectsHost.Alive(local))
                    {
                        // Takes the oldest 10 at most: 23 waiting batches play as 10, 10 and 3
                        // over three frames.
                        List<Batch> now = untilAlive.GetRange(0, Math.Min(untilAlive.Count, 10));
                        untilAlive.RemoveRange(0, now.Count);
                        foreach (Batch b in now)
                        {
                            try { Handle(b); }
                            catch (Exception e) { Plugin.Log.LogError("Bekleyen etki çalışmadı: " + e); }
                        }
                    }
                }

                // Stand-in and screen effects that arrived before the level was up.
                if (heldFromOthers.Count > 0)
                {
                    List<EventData> now = heldFromOthers.GetRange(0, Math.Min(heldFromOthers.Count, 10));
                    heldFromOthers.RemoveRange(0, now.Count);
                    foreach (EventData e in now)
                    {
                        // The handlers check the sender and gate again; the gate is open here, so
                        // nothing is held a second time.
                        try { if (e.Code == Wire.EventStandIn) OnStandIn(e); else OnScreenFx(e); }
                        catch (Exception ex) { Plugin.Log.LogError("Bekleyen etki çalışmadı: " + ex); }
                    }
                }

                if (heldRequests.Count > 0)
                {
                    List<EventData> now = heldRequests.GetRange(0, Math.Min(heldRequests.Count, 10));
                    heldRequests.RemoveRange(0, now.Count);
                    foreach (EventData e in now)
                    {
                        // OnRequest checks again that we are master and runs the policy with the
                        // current time, so a request held through a host change is dropped.
                        try { OnRequest(e); }
                        catch (Exception ex) { Plugin.Log.LogError("Bekleyen istek çalışmadı: " + ex); }
                    }
                }
            }

            // While the gate is closed this counts the gifts in paced batches plus held guest
            // requests and events; OnGUI shows it as the waiting banner.
            waitingGifts = gate.Open
                ? 0
                : pacer.Sum(b => b.Count) + heldRequests.Count + heldFromOthers.Count;
            // Sums batch counts: batches of 3 and 2 give 5.
            int forMe = 0;
            foreach (Batch b in untilAlive) forMe += b.Count;
            waitingForMe = forMe;

            // Stand-in jobs that got no answer within 8 seconds are re-targeted
            // or given up, so every viewer gets a reply.
            if (EffectsHost.sent.Count > 0)
            {
                // Only the host fills EffectsHost.sent, so guests skip this.
                CheckSent(now);
            }

            if (TogglePressed())
            {
                // Turning acceptance off shows a warning-styled toast; clearing publishedProperty
                // makes the next Refresh republish, because the property carries the accepting
                // flag.
                Plugin.Accepting.Value = !Plugin.Accepting.Value;
                Toast(
                    "Peltelix",
                    Plugin.Accepting.Value ? "İzleyici komutları AÇIK" : "İzleyici komutları KAPALI",
                    !Plugin.Accepting.Value);
                publishedProperty = null;
            }

            // Jail checks run every frame, whether the gate is open or not.
            JailNets(now);

            // A failing overlay tick is logged as a warning and does not stop the Refresh below.
            try { JailOverlay.Tick(); } catch (Exception e) { Plugin.Log.LogWarning("Hapis ekranı: " + e.Message); }

            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.5f;
                Refresh();
            }
        }

        // Ends a jail on our side when the level changed or the host went silent,
        // and takes down bars that outlived their jail.
        void JailNets(double now)
        {
            // All jail errors are caught below and logged as warnings, so a failure in one frame
            // does not block the next.
            try
            {
                bool jailed = JailHud.Active;
                bool level = Effects.LevelReady();
                // True for solo play or the host; only a guest can lose track of the host.
                bool hostHere = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
                if (jailed)
                {
                    // && binds tighter than ||: a jail ends when the level is gone, or when a
                    // guest's host has been silent long enough according to
                    // JailSafety.EndOnSilence with JailHud.LastWord.
                    if (!level || !hostHere && JailSafety.EndOnSilence(true, now, JailHud.LastWord))
                    {
                        Plugin.Log.LogWarning("Hapis: " + (level ? "host'tan 4 sn haber yok" : "seviye değişti") +
                            "; kendi tarafımızda hapis bitti");
                        JailHud.Clear();
                        jailed = false;
                    }
                }

                // Solid bars still up without a jail start a timer; JailSafety.DropBars decides
                // from that start time when to remove them, and a lost level removes them at once.
                if (JailBars.Up && JailBars.Solid && !jailed)
                {
                    if (double.IsNaN(barsAlone))
                    {
                        barsAlone = now;
                    }

                    if (JailSafety.DropBars(true, false, now, barsAlone) || !level)
                    {
                        Plugin.Log.LogInfo("Hapis: süre yokken kalan parmaklık kaldırıldı");
                        JailBars.Hide(true);
                        barsAlone = double.NaN;
                    }
                }
                else
                {
                    // Any other state resets the timer, so a later period of bars without a jail
                    // is timed from its own start.
                    barsAlone = double.NaN;
                }

                // Bars of any kind come down whenever the level is not ready.
                if (JailBars.Up && !level)
                {
                    JailBars.Hide(true);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Hapis emniyeti: " + e.Message);
            }
        }

        /// <summary>
        /// Builds one line per player with the cleaned nickname, actor number, host marker and mod
        /// version ("yok" when the property can't be read), and logs the joined summary only when
        /// it differs from the last one; Refresh calls it every half second in a room.
        /// </summary>
        void LogRoomMods()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
                {
                    object property = null;
                    p.CustomProperties.TryGetValue("peltelix.repo", out property);
                    string mod = Wire.TryReadProperty(property, out _, out string version, out _) ? version : "yok";
                    lines.Add(Command.CleanName(p.NickName ?? "?") +
                        " (aktör " + p.ActorNumber + (p.IsMasterClient ? ", host" : "") +
                        "): mod " + mod);
                }

                string summary = string.Join("; ", lines);
                if (summary == roomMods) return;
                roomMods = summary;
                Plugin.Log.LogInfo("Odadakiler: " + summary);
            }
            catch { }
        }

        /// <summary>
        /// Playable only when the level is ready, the game director (if one exists) is in its Main
        /// state, and a local avatar exists; any exception counts as not playable.
        /// </summary>
        static bool Playable()
        {
            try
            {
                if (!Effects.LevelReady()) return false;

                GameDirector director = GameDirector.instance;
                if (director != null && director.currentState != GameDirector.gameState.Main)
                {
                    return false;
                }
                return SemiFunc.PlayerAvatarLocal() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the configured key; with no keyboard, or if the lookup throws, nothing counts as
        /// pressed.
        /// </summary>
        static bool TogglePressed()
        {
            try
            {
                Keyboard keyboard = Keyboard.current;
                return keyboard != null && keyboard[Plugin.AcceptToggleKey.Value].wasPressedThisFrame;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Captures the room role, level and host state into volatile fields for the command
        /// server, and publishes our own properties when they change.
        /// </summary>
        void Refresh()
        {
            policy.Accepting = Plugin.Accepting.Value;
            inRoom = PhotonNetwork.InRoom;
            // If the helper throws, solo play or being master counts as host.
            try { masterOrSolo = SemiFunc.IsMasterClientOrSingleplayer(); }
            catch { masterOrSolo = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }
            try { inLevel = Effects.LevelReady(); } catch { inLevel = false; }

            if (PhotonNetwork.InRoom)
            {
                // The mod property encodes our version and accepting flag, and the ready value
                // follows our gate; both are written in one call.
                string property = Wire.PropertyValue(Plugin.Version, Plugin.Accepting.Value);
                string ready = gate.Open ? "1" : "0";
                if (publishedProperty != property || publishedReady != ready)
                {
                    PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
                    {
                        { "peltelix.repo", property },
                        { "peltelix.repo.hazir", ready },
                    }, null, null);
                    publishedProperty = property;
                    publishedReady = ready;
                }

                Photon.Realtime.Player host = PhotonNetwork.MasterClient;
                object hostProperty = null;
                if (host != null)
                {
                    host.CustomProperties.TryGetValue("peltelix.repo", out hostProperty);
                }

                // The host is always Ready to itself; a guest judges the host by the property the
                // host published.
                hostModState = (int)(PhotonNetwork.IsMasterClient
                    ? HostMod.Ready
                    : Router.ReadHost(hostProperty, Plugin.Version));
                LogRoomMods();
                hostVersion = PhotonNetwork.IsMasterClient
                    ? Plugin.Version
                    : Wire.TryReadProperty(hostProperty, out _, out string version, out _) ? version : null;
                return;
            }

            // Out of a room the published values are cleared so a rejoin republishes, and Ready
            // with our own version makes routing treat us as solo.
            publishedProperty = null;
            publishedReady = null;
            hostModState = (int)HostMod.Ready;
            hostVersion = Plugin.Version;
        }

        /// <summary>
        /// Plays one released batch. A streamer-killing gift runs "oldur" directly; otherwise
        /// StandingIn may take the batch, and if not, the route decides between running here,
        /// asking the host, or skipping.
        /// </summary>
        void Handle(Batch batch)
        {
            Command cmd = new Command
            {
                Def = batch.Def,
                Amount = batch.Amount,
                Second = batch.Second,
                Viewer = batch.Viewer,
                Gift = batch.Gift,
            };

            PlayerAvatar self = SemiFunc.PlayerAvatarLocal();
            // KillsStreamer is asked with the streamer's alive state; a null result from
            // EffectsLocal.Run means it worked.
            if (Catalog.KillsStreamer(cmd.Def, self != null && EffectsHost.Alive(self)))
            {
                EffectsLocal.GiftViewer = cmd.Viewer;
                EffectsLocal.GiftWhat = cmd.Gift ?? "öldür hediyesi";
                string killed = EffectsLocal.Run("oldur", cmd.Amount, null, 0);
                if (killed == null)
                {
                    Toast(cmd.Viewer, "öldürdü", false, cmd.Def.Name, batch.Count);
                    return;
                }

                Plugin.Log.LogInfo("oldur çalışmadı: " + killed);
                return;
            }

            // The viewer and gift name are set before any effect runs here; "hasar" without a gift
            // name gets its own label.
            EffectsLocal.GiftViewer = cmd.Viewer;
            EffectsLocal.GiftWhat = cmd.Gift ?? (cmd.Def.Name == "hasar" ? "hasar hediyesi" : null);
            // True means StandingIn handled the batch (parked, stood in, or sent to the host), so
            // nothing below runs.
            if (StandingIn(batch, cmd)) return;

            switch (batch.Route)
            {
                case Route.RunHere:
                    // The actor is -1 outside a room.
                    string result = Effects.Run(cmd.Def, cmd.Amount,
                        PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : -1,
                        batch.Parts, cmd.Second);
                    if (batch.Count > 1)
                    {
                        Plugin.Log.LogInfo(cmd.Def.Name + ": " + batch.Count +
                            " hediye tek seferde, miktar " + cmd.Amount);
                    }

                    if (result == null)
                    {
                        // A label override from EffectsLocal, when set, replaces the command's own
                        // label.
                        Toast(cmd.Viewer, WithNote(EffectsLocal.LabelOverride ?? cmd.Def.LabelFor(cmd.Amount), cmd.Def),
                            false, cmd.Def.Name, batch.Count);
                    }
                    else
                    {
                        Plugin.Log.LogInfo(cmd.Def.Name + " çalışmadı: " + result);
                    }

                    if (result == "SAHNE_DOLU")
                    {
                        // "SAHNE_DOLU" also gets a warning toast, in addition to the log line.
                        Toast("Peltelix", Reason.Turkish(result), true);
                    }

                    // Runs after failures too; ShareScreen has its own checks.
                    ShareScreen(cmd);
                    break;

                case Route.AskHost:
                    // The request id and viewer are recorded before sending; the toast shows at
                    // once, and a later failure arrives through OnReply.
                    int requestId = nextRequestId++;
                    pending[requestId] = cmd.Viewer;
                    if (cmd.Def.Name == "isinla")
                    {
                        expectTeleports++;
                    }

                    PhotonNetwork.RaiseEvent(
                        Wire.EventRequest,
                        Wire.Request(Plugin.Version, requestId, cmd.Def.Name, cmd.Amount, cmd.Viewer),
                        new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                        SendOptions.SendReliable);

                    Toast(cmd.Viewer, cmd.Def.LabelFor(cmd.Amount), false, cmd.Def.Name, batch.Count);
                    break;

                default:
                    Plugin.Log.LogInfo(cmd.Def.Name + ": host'ta mod yok, atlandı");
                    // Each skipped command is logged, but the warning toast shows at most once per
                    // 20 seconds; if Router.Warning returns null, a fixed text is used.
                    if (Time.unscaledTime >= nextHostWarning)
                    {
                        nextHostWarning = Time.unscaledTime + 20f;
                        Toast("Peltelix", Router.Warning((HostMod)hostModState) ?? "Host komutu alamıyor", true);
                    }

                    break;
            }
        }

        /// <summary>
        /// Does two separate things: the host runs ModlessScreen, and then any room member with
        /// ScreenToAll on sends the effect to everyone else. Both need a shared-screen effect and
        /// the option on, and the first also needs master.
        /// </summary>
        void ShareScreen(Command cmd)
        {
            if (Wire.SharedScreen(cmd.Def.Name) && PhotonNetwork.InRoom &&
                PhotonNetwork.IsMasterClient &&
                Plugin.ScreenToAll != null && Plugin.ScreenToAll.Value)
            {
                EffectsHost.ModlessScreen(cmd.Def.Name, cmd.Amount);
            }

            if (!Wire.SharedScreen(cmd.Def.Name) || !PhotonNetwork.InRoom ||
                Plugin.ScreenToAll == null || !Plugin.ScreenToAll.Value)
            {
                return;
            }

            try
            {
                string streamer = PhotonNetwork.LocalPlayer != null
                    ? Command.CleanName(PhotonNetwork.LocalPlayer.NickName ?? "yayıncı")
                    : "yayıncı";
                PhotonNetwork.RaiseEvent(Wire.EventScreenFx,
                    Wire.ScreenFx(cmd.Def.Name, cmd.Amount, cmd.Second, cmd.Viewer, streamer),
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ekran etkisi gönderilemedi: " + e.Message);
            }
        }

        /// <summary>
        /// With note "N" and label "X": "oldur" or "dirilt" gives "X: N", other host-scoped
        /// commands give "X  (N)", and commands that are not host-scoped, or an empty note, leave
        /// "X" unchanged.
        /// </summary>
        static string WithNote(string label, CommandDef def)
        {
            string host = def.Scope == Scope.Host ? EffectsHost.Note : null;
            if (!string.IsNullOrEmpty(host) && (def.Name == "oldur" || def.Name == "dirilt"))
            {
                return label + ": " + host;
            }

            return string.IsNullOrEmpty(host) ? label : label + "  (" + host + ")";
        }

        bool StandingIn(Batch batch, Command cmd)
        {
            if (!Catalog.Redirectable(cmd.Def)) return false;

            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (local != null && !EffectsHost.Alive(local) &&
                PhotonNetwork.InRoom && Catalog.WaitsForStreamer(cmd.Def))
            {
                // Parked batches play once the avatar is alive again, up to 10 per frame in
                // Update.
                untilAlive.Add(batch);
                Plugin.Log.LogInfo(cmd.Def.Name + ": yayıncı ölü, dirilince uygulanacak (bekleyen " +
                    untilAlive.Count + ")");
                Toast(cmd.Viewer, cmd.Def.LabelFor(cmd.Amount) + "  (yayıncı dirilince)",
                    false, cmd.Def.Name, batch.Count);
                return true;
            }

            // A missing local avatar passes the first check and is caught by the next one.
            if (!PhotonNetwork.InRoom || Plugin.StandIn == null || !Plugin.StandIn.Value)
            {
                return false;
            }

            if (local == null || EffectsHost.Alive(local))
            {
                return false;
            }

            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            if (masterOrSolo)
            {
                // Zero reply target and id mean no guest is waiting for an answer. "VEKIL_YOK"
                // falls back to normal play, "GONDERILDI" means another player got it and
                // OnStandInDone or CheckSent will finish the job, null means it ran now, and any
                // other code is logged.
                string r = EffectsHost.StandIn(cmd.Def, cmd.Amount, batch.Parts, actor, cmd.Viewer,
                    0, 0, batch.Count);
                if (r == "VEKIL_YOK") return false;
                if (r == "GONDERILDI") return true;

                if (r == null)
                {
                    Toast(cmd.Viewer, cmd.Def.LabelFor(cmd.Amount) + "  (" + EffectsHost.Note + ")",
                        false, cmd.Def.Name, batch.Count);
                }
                else
                {
                    Plugin.Log.LogInfo("Vekil: " + cmd.Def.Name + " çalışmadı: " + r);
                }

                return true;
            }

            // Only the host knows who is alive: ask it, if its mod is recent enough.
            if (hostModState != (int)HostMod.Ready || !Wire.AtLeast(hostVersion, Catalog.FastHostVersion)) return false;

            // Same bookkeeping as the AskHost route in Handle, including the teleport counter.
            int requestId = nextRequestId++;
            pending[requestId] = cmd.Viewer;
            if (cmd.Def.Name == "isinla")
            {
                expectTeleports++;
            }

            PhotonNetwork.RaiseEvent(Wire.EventRequest,
                Wire.Request(Plugin.Version, requestId, cmd.Def.Name, cmd.Amount, cmd.Viewer),
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
            Toast(cmd.Viewer, cmd.Def.LabelFor(cmd.Amount) + "  (yayıncı ölü → yaşayan oyuncu)",
                false, cmd.Def.Name, batch.Count);
            return true;
        }

        /// <summary>
        /// Photon calls this for every raised event; it dispatches by code, and codes not listed
        /// are ignored.
        /// </summary>
        public void OnEvent(EventData e)
        {
            if (e.Code == Wire.EventRequest) { OnRequest(e); return; }
            if (e.Code == Wire.EventReply) { OnReply(e); return; }
            if (e.Code == Wire.EventScare) { OnScare(e); return; }
            if (e.Code == Wire.EventEnemyBig) { OnEnemyBig(e); return; }
            if (e.Code == Wire.EventJail) { OnJail(e); return; }
            if (e.Code == Wire.EventStandIn) { OnStandIn(e); return; }
            if (e.Code == Wire.EventBars) { OnBars(e); return; }
            if (e.Code == Wire.EventStandInDone) { OnStandInDone(e); return; }
            if (e.Code == Wire.EventScreenFx) { OnScreenFx(e); return; }
            if (e.Code == Wire.EventJailList) OnJailList(e);
        }

        void OnRequest(EventData e)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (!gate.Open)
            {
                heldRequests.Add(e);
                return;
            }

            Wire.RequestData data = Wire.ReadRequest(e.CustomData);
            if (data == null) return;
            // A sender who has left gives null; the policy is told whether the sender was found.
            Photon.Realtime.Player sender = PhotonNetwork.CurrentRoom?.GetPlayer(e.Sender, false);
            object property = null;
            if (sender != null)
            {
                sender.CustomProperties.TryGetValue("peltelix.repo", out property);
            }

            // A null code means the request is allowed, and def is then the matched command.
            string kodu = policy.Check(data, sender != null, property, e.Sender,
                Time.realtimeSinceStartupAsDouble, out CommandDef def);
            string marker = null;
            if (kodu == null)
            {
                int amount = def.Clamp(data.Amount);
                // A guest mod older than HordeAmountVersion gets a jumpscare with amount 0.
                if (def.Name == "jumpscare" && !Wire.AtLeast(data.ModVersion, Catalog.HordeAmountVersion))
                {
                    amount = 0;
                }

                // Host-scoped commands run here with the guest as actor. A dead guest's Local gift
                // goes through StandIn to a living player, with the guest as reply target and id.
                kodu = def.Scope == Scope.Host
                    ? Effects.Run(def, amount, e.Sender)
                    : EffectsHost.StandIn(def, amount, null, e.Sender, Command.CleanName(data.Viewer), e.Sender, data.RequestId, 1);
                marker = EffectsHost.Note;
                if (kodu == "GONDERILDI") return;

                if (kodu == null)
                {
                    Toast(Command.CleanName(data.Viewer), def.LabelFor(amount) + "  (" +
                        Command.CleanName(sender?.NickName ?? "yayıncı") +
                        (marker != null ? ", " + marker : "") + ")", false, def.Name + "/" + e.Sender, 1);
                }
            }

            if (kodu != null)
            {
                Plugin.Log.LogInfo("İstek reddedildi: " + data.Command + " " + e.Sender + " " + kodu);
            }

            // The reply carries success plus either the refusal code or the host's note.
            object[] content = Wire.Reply(data.RequestId, kodu == null, kodu ?? marker);

            PhotonNetwork.RaiseEvent(
                Wire.EventReply,
                content,
                new RaiseEventOptions { TargetActors = new[] { e.Sender } },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Accepted only from the current master; any reply clears its pending entry before the
        /// result is shown.
        /// </summary>
        void OnReply(EventData e)
        {
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                return;
            }

            if (!Wire.TryReadReply(e.CustomData, out int requestId, out bool success, out string reason))
            {
                return;
            }

            pending.Remove(requestId);

            if (!success)
            {
                Toast("Peltelix", Reason.Turkish(reason), true);
                return;
            }

            // A gift that went to another player because the streamer is dead is
            // worth saying, so the viewer's gift does not look wasted.
            if (!string.IsNullOrEmpty(reason) && reason.StartsWith("yayıncı ölü"))
            {
                Toast("Peltelix", reason, false);
            }
        }

        /// <summary>
        /// Bar events count only from the master; the last Show argument tells whether we are the
        /// jailed streamer.
        /// </summary>
        void OnBars(EventData e)
        {
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                return;
            }

            if (!Wire.TryReadBars(e.CustomData, out bool show, out float x, out float y, out float z,
                    out float dirX, out float dirZ, out float width, out float height, out int streamerActor))
            {
                return;
            }

            if (show)
            {
                JailBars.Show(new Vector3(x, y, z), new Vector3(dirX, 0f, dirZ), width, height,
                    streamerActor == PhotonNetwork.LocalPlayer.ActorNumber);
            }
            else
            {
                JailBars.Hide(false);
            }
        }

        void OnJailList(EventData e)
        {
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                return;
            }

            // The list is replaced only when the payload can be read.
            if (Wire.TryReadJailList(e.CustomData, out int[] ids, out string[] names, out int[] remaining))
            {
                JailList.Set(ids, names, remaining);
            }
        }

        void OnJail(EventData e)
        {
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                return;
            }

            // Accepted only from the master; a payload that can't be read is ignored.
            if (Wire.TryReadJail(e.CustomData, out int secondsLeft, out int span))
            {
                JailHud.Set(secondsLeft, span);
            }
        }

        /// <summary>
        /// Runs a gift that the host redirected to us. The payload is checked before the gate, so
        /// only well-formed events are held. When the reply id is positive, the outcome goes back
        /// to the host.
        /// </summary>
        void OnStandIn(EventData e)
        {
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                return;
            }

            if (!Wire.TryReadStandIn(e.CustomData, out string effect,
                    out int amount, out string viewer, out string streamer,
                    out int replyId))
            {
                return;
            }

            if (!gate.Open)
            {
                heldFromOthers.Add(e);
                return;
            }

            CommandDef def = Catalog.Find(effect);
            string result;
            // Unknown or non-redirectable effects give "BILINMEYEN" and disabled ones give
            // "KAPALI_KOMUT"; neither runs anything, but both are still reported.
            if (def == null || !Catalog.Redirectable(def)) result = "BILINMEYEN";
            else if (Disabled.Contains(def.Name)) result = "KAPALI_KOMUT";
            else
            {
                amount = def.Clamp(amount);
                result = Effects.Run(def, amount, PhotonNetwork.LocalPlayer.ActorNumber);
                if (result == null)
                {
                    Toast(Command.CleanName(viewer), (EffectsLocal.LabelOverride ?? def.LabelFor(amount)) +
                        "  (" + Command.CleanName(streamer) + " ölü, sana geldi)", false, def.Name + "/vekil");
                }
                else
                {
                    Plugin.Log.LogInfo("Vekil hediyesi çalışmadı: " + effect + " " + result);
                }
            }

            // Tell the host how it ended, so it can retry on another player.
            if (replyId > 0)
            {
                PhotonNetwork.RaiseEvent(Wire.EventStandInDone,
                    Wire.StandInDone(replyId, result == null, result),
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
            }
        }

        void OnStandInDone(EventData e)
        {
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            if (!Wire.TryReadStandInDone(e.CustomData, out int requestId, out bool success,
                    out string reason))
            {
                return;
            }

            if (!EffectsHost.sent.TryGetValue(requestId, out EffectsHost.Sent job) || job.Target != e.Sender)
            {
                return;
            }

            EffectsHost.sent.Remove(requestId);

            if (success)
            {
                Finish(job, null);
            }
            else
            {
                Retry(job, reason);
            }
        }

        // Jobs unanswered for 8 seconds are retried on another player.
        void CheckSent(double now)
        {
            // Iterates over a copy because entries are removed, and Retry may add new ones, during
            // the loop.
            foreach (KeyValuePair<int, EffectsHost.Sent> entry in new List<KeyValuePair<int, EffectsHost.Sent>>(EffectsHost.sent))
            {
                // Example: At 100.0, now 108.2 gives 8.2, which is at least 8, so the job is
                // retried with "YANIT_YOK".
                if (now - entry.Value.At >= 8.0)
                {
                    EffectsHost.sent.Remove(entry.Key);
                    Retry(entry.Value, "YANIT_YOK");
                }
            }
        }

        /// <summary>
        /// Marks the current target as failed and tries another player while job.Tries is below 4;
        /// otherwise, or when no player is found, Finish reports the failure.
        /// </summary>
        void Retry(EffectsHost.Sent job, string why)
        {
            Plugin.Log.LogInfo("Vekil: " + job.Def.Name + " " + job.TargetName + " oyuncusunda olmadı (" + why + "), başka oyuncu deneniyor");
            job.Failed.Add(job.Target);

            string r = job.Tries < 4 ? EffectsHost.StandIn(job, null) : "VEKIL_YOK";

            if (r == "GONDERILDI") return;
            Finish(job, r);
        }

        void Finish(EffectsHost.Sent job, string result)
        {
            string site = Stand.Note(job.TargetName);

            if (result == null && job.ReplyTo == 0)
            {
                Toast(job.Viewer, job.Def.LabelFor(job.Amount) + "  (" + site + ")",
                    false, job.Def.Name, job.Count);
            }

            if (result == null && job.ReplyTo != 0)
            {
                Toast(job.Viewer, job.Def.LabelFor(job.Amount) + "  (" + job.Streamer + ", " + site + ")",
                    false, job.Def.Name + "/" + job.ReplyTo, 1);
            }

            if (result != null)
            {
                Toast("Peltelix", job.Def.LabelFor(job.Amount) + ": " + Reason.Turkish(result), true);
            }

            if (job.ReplyTo != 0)
            {
                PhotonNetwork.RaiseEvent(Wire.EventReply,
                    Wire.Reply(job.ReplyId, result == null, result ?? site),
                    new RaiseEventOptions { TargetActors = new[] { job.ReplyTo } },
                    SendOptions.SendReliable);
            }
        }

        // Shared screen effects from other players arrive here;
        // the chat toast names the viewer and the streamer.
        void OnScreenFx(EventData e)
        {
            // The payload must parse and the sender must still be in the room before anything else
            // is checked.
            if (!Wire.TryReadScreenFx(e.CustomData, out string effect,
                    out int amount, out int second, out string viewer, out string streamer))
            {
                return;
            }

            if (PhotonNetwork.CurrentRoom == null ||
                PhotonNetwork.CurrentRoom.GetPlayer(e.Sender, false) == null)
            {
                return;
            }

            if (!Wire.SharedScreen(effect))
            {
                return;
            }

            // Opted out only when the option exists and is off.
            bool optedOut = Plugin.ScreenFromOthers != null && !Plugin.ScreenFromOthers.Value;

            // The host runs ModlessScreen before the opt-out and gate checks below, so the opt-out
            // does not affect it; an event the gate holds runs it once, when it is replayed.
            if (PhotonNetwork.IsMasterClient && (gate.Open || optedOut))
            {
                EffectsHost.ModlessScreen(effect, amount);
            }

            if (optedOut)
            {
                return;
            }

            if (!gate.Open)
            {
                heldFromOthers.Add(e);
                return;
            }

            CommandDef def = Catalog.Find(effect);
            if (def == null || Disabled.Contains(def.Name))
            {
                return;
            }

            string result;
            // "sakin" calls CalmScreen instead of running an effect, and counts as success.
            if (effect == "sakin")
            {
                EffectsLocal.CalmScreen();
                result = null;
            }
            else
            {
                result = EffectsLocal.Run(effect, def.Clamp(amount), null, second);
            }

            if (result == null)
            {
                // The toast uses the clamped amount, the same value the effect ran with.
                Toast(Command.CleanName(viewer), def.LabelFor(def.Clamp(amount)) +
                    "  (" + Command.CleanName(streamer) + ")", false, def.Name + "/ekran");
            }

            if (result != null)
            {
                Plugin.Log.LogInfo("Ekran etkisi çalışmadı: " + effect + " " + result);
            }
        }

        /// <summary>
        /// Plays a jumpscare at the given point; when the view id is 0 or less, can't be found, or
        /// the lookup throws, ScareFx gets a null enemy.
        /// </summary>
        void OnScare(EventData e)
        {
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                return;
            }

            if (!Wire.TryReadScare(e.CustomData, out float x, out float y, out float z, out int view))
            {
                return;
            }

            GameObject enemy = null;
            try
            {
                PhotonView found = view > 0 ? PhotonView.Find(view) : null;
                if (found != null)
                {
                    enemy = found.gameObject;
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Jumpscare: düşman görünümü bulunamadı (" + view + "): " + error.Message);
            }

            ScareFx.Play(new Vector3(x, y, z), enemy);
        }

        /// <summary>
        /// The last argument tells EnemyLook whether we are the player who set the effect.
        /// </summary>
        void OnEnemyBig(EventData e)
        {
            if (PhotonNetwork.MasterClient == null || e.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                return;
            }

            if (!Wire.TryReadEnemyBig(e.CustomData, out int view, out float seconds, out int setter))
            {
                return;
            }

            EnemyLook.Arrived(view, seconds, setter == PhotonNetwork.LocalPlayer.ActorNumber);
        }

        /// <summary>
        /// Queued so it can be called from any thread; the card is added on the main thread with
        /// the current unscaled time and the configured duration.
        /// </summary>
        public void Toast(string who, string what, bool warning = false, string key = null, int count = 1)
        {
            work.Enqueue(() => cards.Add(who, what, warning, Time.unscaledTime, Plugin.ToastSeconds.Value, key, count));
        }

        /// <summary>
        /// Only touched on the main thread, by queued work and by OnGUI.
        /// </summary>
        readonly CardList cards = new CardList();

        /// <summary>
        /// Draws the waiting banner, the jail overlays, then the toast cards, stacked from the top.
        /// </summary>
        void OnGUI()
        {
            int gifts = waitingGifts;
            int forMe = waitingForMe;
            if (gifts > 0 || forMe > 0)
            {
                if (waitStyle == null)
                {
                    waitStyle = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = 20,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleCenter,
                    };
                    waitStyle.normal.textColor = new Color(1f, 0.69f, 0.16f);
                    waitBack = Solid(new Color(0.03f, 0.03f, 0.04f, 0.75f));
                }

                // Gifts held by the gate take precedence over those waiting for the streamer to
                // come back to life.
                string line = gifts > 0
                    ? PlayGate.Line(gifts)
                    : "Bekleyen hediyeler: " + forMe + " · yayıncı dirilince gelecek";
                Vector2 size = waitStyle.CalcSize(new GUIContent(line));
                // Centred, with 20 px padding on each side, at 5% of the screen height and 38 px
                // tall.
                Rect rect = new Rect((Screen.width - size.x - 40f) / 2f, Screen.height * 0.05f, size.x + 40f, 38f);
                GUI.DrawTexture(rect, waitBack);
                GUI.Label(rect, line, waitStyle);
            }

            JailHud.Draw();
            JailControl.Draw();

            if (cards.Items.Count == 0) return;
            // Old cards expire before drawing, using unscaled time.
            cards.Expire(Time.unscaledTime);

            if (nameStyle == null)
            {
                back = Solid(new Color(0.08f, 0.08f, 0.1f, 0.82f));
                warnBack = Solid(new Color(0.45f, 0.12f, 0.08f, 0.88f));
                nameStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 22,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft,
                    richText = false,
                };
                nameStyle.normal.textColor = new Color(1f, 0.82f, 0.25f);
                textStyle = new GUIStyle(nameStyle) { fontStyle = FontStyle.Normal, fontSize = 20 };
                textStyle.normal.textColor = Color.white;
            }

            // Cards stack 46 px apart from 12% of the height; on a 1080-tall screen they start at
            // 129.6, then 175.6.
            float y = Screen.height * 0.12f;
            foreach (CardList.Card card in cards.Items)
            {
                string text = card.Text;
                Vector2 nameSize = nameStyle.CalcSize(new GUIContent(card.Who));
                Vector2 textSize = textStyle.CalcSize(new GUIContent(text));
                // 16 px left pad, 12 px between name and text, 16 px right pad: 44 in all.
                float width = nameSize.x + textSize.x + 44f;
                float height = 40f;
                Rect rect = new Rect((Screen.width - width) / 2f, y, width, height);
                GUI.DrawTexture(rect, card.Warning ? warnBack : back);
                GUI.Label(new Rect(rect.x + 16f, rect.y, nameSize.x + 4f, height), card.Who, nameStyle);
                GUI.Label(new Rect(rect.x + 28f + nameSize.x, rect.y, textSize.x + 4f, height), text, textStyle);
                y += height + 6f;
            }
        }

        /// <summary>
        /// Builds a 1×1 texture that DrawTexture stretches over the rect; HideAndDontSave keeps it
        /// out of the scene and from being saved.
        /// </summary>
        static Texture2D Solid(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }
    }
}
