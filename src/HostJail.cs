using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BradeVan;

// The host's side of a jail sentence: carry the player into a cell in the truck, put up the
// bars, keep him inside and count his time down. The host counts; the victim's screen only shows.
internal static class HostJail
{
    // one sentence = one cell; a second one meant while he is already inside adds time to the
    // same place rather than moving him
    private sealed class Cell
    {
        /// <summary>
        /// Compared by reference with PlayerAvatar throughout; Unity's null check also treats a
        /// destroyed avatar as null, which Drive takes as the player having left.
        /// </summary>
        public PlayerAvatar Who;
        public int Origin;                 // who sent him there, for shortening/freeing
        public Vector3 Center;
        public Vector3 Back;               // where he goes when he is let out
        public Quaternion BackTurn;
        public int Returns;
        public readonly Core.JailTime Time = new Core.JailTime();
        /// <summary>
        /// Compared in Send with the seconds last sent, and set back to -1 on release.
        /// </summary>
        public int LastSent = -1;
        public double SentAt;
        public bool ReviveSent;
        /// <summary>
        /// NaN means he has not died in this cell. Drive and Reviving both test for it.
        /// </summary>
        public double DiedAt = double.NaN;
        /// <summary>
        /// Negative infinity makes the first TruckLine pass the fifteen-second check.
        /// </summary>
        public double ScreenAt = double.NegativeInfinity;
        public Vector3 BarsAt;             // the gate: somewhere between the truck and the far wall
        public Vector3 Axis;               // along the cell, from the trunk door inwards
        public float Width;
        public float Height;
    }

    // where each player was sent back to last time, and who that time it was
    private static readonly Dictionary<int, (Vector3 back, Quaternion turn, PlayerAvatar who)> lastBack =
        new Dictionary<int, (Vector3, Quaternion, PlayerAvatar)>();
    /// <summary>
    /// Keyed by the jailed player's actor number, not by whoever sent him there.
    /// </summary>
    private static readonly Dictionary<int, Cell> cells = new Dictionary<int, Cell>();
    // players just let out, watched for a few seconds in case they end up back in the cell
    private sealed class Check
    {
        public PlayerAvatar Who;
        public Vector3 Back, Cell;
        public Quaternion Turn;
        public double At;
        public int Tries;
    }
    private static readonly List<Check> checks = new List<Check>();
    /// <summary>
    /// Seconds after death before Revive is tried; at ReviveGiveUp seconds the sentence is dropped.
    /// </summary>
    private const double ReviveDelay = 1.5;
    private const double ReviveGiveUp = 6.0;
    /// <summary>
    /// Keeps a single Drive coroutine running; only its finally block clears it.
    /// </summary>
    private static bool driving;
    private static double listSentAt;

    // Shows the sentence on the truck's screen for a player without the mod, at most every
    // fifteen seconds unless asked to now.
    private static void TruckLine(Cell cell, bool now)
    {
        if (cell.Who == null || !EffectsHost.Modless(cell.Who)) return;
        // For example, with ScreenAt at 100 and Now at 110, the line is skipped unless now is set.
        if (!now && Now - cell.ScreenAt < 15.0) return;
        cell.ScreenAt = Now;
        try
        {
            // Cached. Unity's null check lets a screen destroyed with its level be looked up
            // again.
            if (truckScreen == null) truckScreen = UnityEngine.Object.FindFirstObjectByType<TruckScreenText>();
            if (truckScreen == null) return;
            truckScreen.MessageSendCustom("", "HAPİS " + EffectsHost.Name(cell.Who) + "  "
                + Core.JailTime.Clock(cell.Time.SecondsLeftLong(Now)), 0);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Hapis: kamyon ekranına yazılamadı: " + e.Message);
        }
    }
    private static TruckScreenText truckScreen;

    // Whether this player is serving a sentence right now.
    public static bool IsJailed(PlayerAvatar p)
    {
        // Counts only a sentence still running: an expired cell not yet released gives false here.
        if (p == null || cells.Count == 0) return false;
        foreach (var c in cells.Values)
            if (c.Who == p && c.Time.Active(Now)) return true;
        return false;
    }

    // Whether this player died in his cell and is still within the time given for his revive.
    public static bool Reviving(PlayerAvatar p)
    {
        if (p == null) return false;
        foreach (var c in cells.Values)
            if (c.Who == p && !double.IsNaN(c.DiedAt) && Now - c.DiedAt < ReviveGiveUp) return true;
        return false;
    }

    /// <summary>
    /// Real time, so the clocks do not slow or stop with the game's time scale.
    /// </summary>
    private static double Now => Time.realtimeSinceStartupAsDouble;

    /// <summary>
    /// Returns null on success, otherwise a short code. The actor is looked up through
    /// EffectsHost.Victim and stored as Origin.
    /// </summary>
    public static string Sentence(int actor, int seconds)
    {
        if (!Effects.LevelReady()) return "HAZIR_DEGIL";
        var who = EffectsHost.Victim(actor);
        if (who == null) return "HAZIR_DEGIL";
        int target = EffectsHost.ActorOf(who);

        // The same actor number held by a different avatar counts as a new sentence, not an
        // extension.
        if (cells.TryGetValue(target, out var current) && current.Who == who)
        {
            // Already in his cell: a second sentence adds time and nothing else happens.
            current.Time.Add(Now, seconds);
            Plugin.Log.LogInfo($"Hapis: {EffectsHost.Name(who)} +{seconds} sn, kalan {current.Time.SecondsLeft(Now)}, dönüş {current.Back}");
            Send(current, now: true);
            return null;
        }

        // The extension above works even while he is dead; a fresh sentence needs a living player.
        if (!EffectsHost.Alive(who)) return "YOK";
        var truck = CellPoint();
        if (truck == null) return "HATA";

        // Layout may move Center back against the truck's far wall and down onto the floor.
        var cell = new Cell { Who = who, Origin = actor, Center = truck.Value };
        Layout(cell);
        // A player jailed again may be sent back to where he was sent last time; anyone else
        // goes back to where he is now.
        lastBack.TryGetValue(target, out var last);
        // A missing entry leaves who null, so it never matches a living player.
        bool returning = last.who == who;
        var ret = Core.JailReturn.Choose(
            new[] { who.transform.position.x, who.transform.position.y, who.transform.position.z },
            new[] { cell.Center.x, cell.Center.y, cell.Center.z },
            returning ? new[] { last.back.x, last.back.y, last.back.z } : null, cellOpen: false);
        // True only when Choose handed back the remembered point itself; only then is its old
        // facing kept as well.
        bool back_is_last = returning && ret[0] == last.back.x && ret[1] == last.back.y && ret[2] == last.back.z;
        cell.Back = new Vector3(ret[0], ret[1], ret[2]);
        cell.BackTurn = back_is_last ? last.turn : who.transform.rotation;
        if (back_is_last) Plugin.Log.LogInfo($"Hapis: oyuncu hâlâ hücrede; dönüş noktası önceki hapisten ({cell.Back})");
        cell.Time.Add(Now, seconds);
        cells[target] = cell;
        // After Layout the axis has unit length. It is zero when Layout gave up, and no usable
        // look rotation comes from zero.
        Move(who, cell.Center, cell.Axis.sqrMagnitude > 0.5f ? Quaternion.LookRotation(cell.Axis, Vector3.up) : who.transform.rotation);
        SendBars(cell, true);
        Plugin.Log.LogInfo($"Hapis: {EffectsHost.Name(who)} {seconds} sn, {cell.Back} → {cell.Center}");
        Send(cell, now: true);
        // Drive stops itself once there are no cells and no checks, so each new sentence may need
        // to start it again.
        if (!driving && Runner.Instance != null) Runner.Instance.StartCoroutine(Drive());
        return null;
    }

    public static string Shorten(int actor, int seconds)
    {
        var cell = Find(actor);
        if (cell == null) return "YOK";
        // Shorten returning true means no time is left, so he is let out at once.
        if (cell.Time.Shorten(Now, seconds)) Release(cell, back: true);
        else
        {
            Plugin.Log.LogInfo($"Hapis kısalt: {EffectsHost.Name(cell.Who)} -{seconds} sn, kalan {cell.Time.SecondsLeft(Now)}");
            Send(cell, now: true);
        }
        return null;
    }

    public static string Free(int actor)
    {
        var cell = Find(actor);
        if (cell == null) return "YOK";
        cell.Time.Free();
        Release(cell, back: true);
        return null;
    }

    /// <summary>
    /// First the cell of the player this actor names; failing that, a running sentence this actor
    /// gave.
    /// </summary>
    private static Cell Find(int actor)
    {
        Cell cell = null;
        var who = EffectsHost.Victim(actor);
        if (who != null) cells.TryGetValue(EffectsHost.ActorOf(who), out cell);
        if (cell == null || !cell.Time.Active(Now))
            cell = cells.Values.FirstOrDefault(c => c.Origin == actor && c.Time.Active(Now));
        return cell != null && cell.Time.Active(Now) ? cell : null;
    }

    // The cell is measured, not hardcoded: maps differ, and a box built with the wrong depth
    // puts its front bar in the middle of the truck.
    // The back wall is where the ray from the truck point away from the trunk door stops, and
    // the cell is put against it; the gate is then measured from there.
    private static void Layout(Cell cell)
    {
        try
        {
            var door = UnityEngine.Object.FindFirstObjectByType<TruckDoor>();
            if (door == null) { Plugin.Log.LogWarning("Hapis: kamyon kapısı yok, parmaklık yok"); return; }
            Vector3 F = cell.Center;
            Vector3 axis = Vector3.ProjectOnPlane(door.transform.position - F, Vector3.up);
            // A door within half a metre gives no direction. Width stays 0, and SendBars then puts
            // up no bars.
            if (axis.sqrMagnitude < 0.25f) return;
            axis.Normalize();
            // Rays start a metre up so they clear the floor and low clutter.
            Vector3 lift = Vector3.up * 1f;
            // NaN when no wall lies within 8 m; CellBack receives it as it is.
            float back = Ray(F + lift, -axis, 8f);
            Vector3 A = F - axis * Core.JailLayout.CellBack(back);
            float floor = Ray(A + lift, Vector3.down, 3f);
            // The floor lies floor - 1 m below A. For example, a hit at 1.3 m lowers A by 0.3 m.
            if (!float.IsNaN(floor)) A += Vector3.down * (floor - 1f);
            cell.Center = A;

            // The gate stands 1.1 m from the cell point towards the door.
            Vector3 gate = A + axis * Core.JailLayout.BarsAhead;
            // A horizontal direction across the truck, at right angles to the axis.
            Vector3 side = Vector3.Cross(Vector3.up, axis).normalized;
            float left = Ray(gate + lift, side, 4f);
            float right = Ray(gate + lift, -side, 4f);
            cell.Width = Core.JailLayout.HalfWidth(right, left) * 2f;
            // Moves the gate sideways by the offset JailLayout.Shift gives from the two measured
            // distances.
            gate += side * Core.JailLayout.Shift(right, left);
            // The ray starts 0.3 m above the gate, so 0.3 is added back to measure from the gate
            // itself. NaN stays NaN when nothing is above.
            cell.Height = Core.JailLayout.Height(Ray(gate + Vector3.up * 0.3f, Vector3.up, 4f) + 0.3f);
            cell.BarsAt = gate;
            cell.Axis = axis;
            Plugin.Log.LogInfo($"Hapis hücresi: arka duvar {(float.IsNaN(back) ? "?" : back.ToString("0.0"))} m, hücre {A}, parmaklık {cell.Width:0.0} × {cell.Height:0.0} m");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Hapis hücresi ölçülemedi: {e.Message}");
            cell.Width = 0f;
        }
    }

    // The nearest thing in that direction that a raycast stops for. Players, moving bodies
    // and monsters do not count.
    private static float Ray(Vector3 from, Vector3 dir, float max)
    {
        // All layers are tested. Trigger colliders never stop the ray.
        var hits = Physics.RaycastAll(from, dir, max, ~0, QueryTriggerInteraction.Ignore);
        float nearest = float.NaN;
        foreach (var h in hits)
        {
            if (h.collider == null) continue;
            if (h.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
            if (h.collider.GetComponentInParent<PlayerController>() != null) continue;
            var body = h.rigidbody;
            // Loose physics objects can be pushed around, so they are no wall.
            if (body != null && !body.isKinematic) continue;
            if (h.collider.GetComponentInParent<EnemyParent>() != null) continue;
            if (float.IsNaN(nearest) || h.distance < nearest) nearest = h.distance;
        }
        return nearest;
    }

    // Alone the bars are put up here directly; with others every screen is told by an event.
    private static void SendBars(Cell cell, bool up)
    {
        // Width 0 means Layout could not measure a cell, so no bars are put up. Bars are still
        // taken down after the prisoner has left.
        if (cell.Width <= 0f || (up && cell.Who == null)) return;
        int target = EffectsHost.ActorOf(cell.Who);
        try
        {
            if (!SemiFunc.IsMultiplayer())
            {
                if (up) JailBars.Show(cell.BarsAt, cell.Axis, cell.Width, cell.Height, solid: true);
                else JailBars.Hide(false);
                return;
            }
            // ReceiverGroup.All includes this client, so the host gets the event like everyone
            // else.
            PhotonNetwork.RaiseEvent(Core.Wire.EventBars,
                Core.Wire.Bars(up, cell.BarsAt.x, cell.BarsAt.y, cell.BarsAt.z, cell.Axis.x, cell.Axis.z,
                          cell.Width, cell.Height, target),
                new RaiseEventOptions { Receivers = ReceiverGroup.All },
                ExitGames.Client.Photon.SendOptions.SendReliable);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Hapis parmaklığı gönderilemedi: {e.Message}");
        }
    }

    // The truck's safety spawn point; without one, the level path point of the truck nearest
    // to the middle of them all.
    private static Vector3? CellPoint()
    {
        try
        {
            var create = TruckSafetySpawnPoint.instance;
            if (create != null) return create.transform.position;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Hapis: kamyon noktası okunamadı: {e.Message}");
        }
        var all = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        var points = all?.Where(p => p != null && Game.Truck(p)).ToList();
        if (points == null || points.Count == 0)
        {
            Plugin.Log.LogWarning("Hapis: kamyon bulunamadı");
            return null;
        }
        var mid = points.Aggregate(Vector3.zero, (s, p) => s + p.transform.position) / points.Count;
        // The path point nearest the mean is taken, so the cell always starts on a real point.
        return points.OrderBy(p => Vector3.Distance(p.transform.position, mid)).First().transform.position;
    }

    private static void Move(PlayerAvatar who, Vector3 to, Quaternion turn)
    {
        try { who.Spawn(to + Vector3.up * 0.2f, turn, false); }
        catch (Exception e) { Plugin.Log.LogWarning($"Hapis: oyuncu taşınamadı: {e.Message}"); }
    }

    // --------------------------------------------------------------- keeping the cells

    private static System.Collections.IEnumerator Drive()
    {
        driving = true;
        try
        {
            while (cells.Count > 0 || checks.Count > 0)
            {
                bool level = Effects.LevelReady();
                Recheck(level);
                // Copied because Release removes entries from cells inside the loop.
                foreach (var cell in cells.Values.ToList())
                {
                    if (!level || cell.Who == null)
                    {
                        // Remembered return spots are dropped as well when the level changes or a
                        // jailed player leaves.
                        lastBack.Clear();
                        Plugin.Log.LogInfo($"Hapis bitti ({(level ? "oyuncu çıktı" : "seviye değişti")})");
                        cell.Time.Free();
                        Release(cell, back: false);   // the level is gone; never put anyone where there isn't one
                        continue;
                    }
                    // A player who died in his cell: give him a moment, then raise him, and
                    // keep the cell standing until he is back.
                    if (!EffectsHost.Alive(cell.Who))
                    {
                        if (double.IsNaN(cell.DiedAt))
                        {
                            cell.DiedAt = Now;
                            Plugin.Log.LogInfo($"Hapis: {EffectsHost.Name(cell.Who)} hapiste öldü, diriltilecek");
                        }
                        // Revive is tried once per death, after ReviveDelay, and only once
                        // Game.DeadSet holds.
                        if (!cell.ReviveSent && Now - cell.DiedAt >= ReviveDelay && Game.DeadSet(cell.Who))
                        {
                            cell.ReviveSent = true;
                            try { cell.Who.Revive(true); Plugin.Log.LogInfo($"Hapis: {EffectsHost.Name(cell.Who)} diriltildi"); }
                            catch (Exception e) { Plugin.Log.LogWarning($"Hapis: diriltilemedi: {e.Message}"); }
                        }
                        if (Now - cell.DiedAt >= ReviveGiveUp)
                        {
                            Plugin.Log.LogWarning($"Hapis: {EffectsHost.Name(cell.Who)} dirilmedi; hapis bitti");
                            cell.Time.Free();
                            Release(cell, back: false);   // already dead; he is not carried anywhere
                            continue;
                        }
                        // He is coming back; his clock keeps running.
                        Send(cell, now: false);
                        continue;
                    }
                    // Just revived. He is carried back to the cell and healed up to half his
                    // health.
                    if (!double.IsNaN(cell.DiedAt))
                    {
                        cell.DiedAt = double.NaN;
                        cell.ReviveSent = false;
                        Plugin.Log.LogInfo($"Hapis: {EffectsHost.Name(cell.Who)} hücrede dirildi; düşmanlar hapis bitince yeniden görür");
                        Move(cell.Who, cell.Center, cell.Who.transform.rotation);
                        TopUp(cell.Who);
                        Send(cell, now: true);
                    }
                    if (!cell.Time.Active(Now)) { Release(cell, back: true); continue; }
                    Vector3 away = cell.Who.transform.position - cell.Center;
                    // JailTime.Escaped decides how far from Center counts as out; he is put back
                    // with his facing kept.
                    if (Core.JailTime.Escaped(away.x, away.y, away.z))
                    {
                        cell.Returns++;
                        Move(cell.Who, cell.Center, cell.Who.transform.rotation);
                        // Logging every return would drown the log while he keeps trying.
                        if (cell.Returns % 10 == 1)
                            Plugin.Log.LogInfo($"Hapis: {EffectsHost.Name(cell.Who)} hücreye geri alındı ({cell.Returns})");
                    }
                    Send(cell, now: false);
                }
                BroadcastList(clear: false);
                // Five passes a second; Send and BroadcastList hold their own sends to about once
                // a second.
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }
        finally
        {
            driving = false;
            BroadcastList(clear: true);   // no one should be staring at a name after the last sentence
        }
    }

    private static void Release(Cell cell, bool back)
    {
        // The cell's own key is found by value, because it may be released through Find by its
        // sender.
        int actor = cells.FirstOrDefault(kv => kv.Value == cell).Key;
        cells.Remove(actor);
        // Remembered in case he is sentenced again.
        if (cell.Who != null) lastBack[actor] = (cell.Back, cell.BackTurn, cell.Who);
        // Only a living player on a ready level is carried anywhere.
        if (back && cell.Who != null && EffectsHost.Alive(cell.Who) && Effects.LevelReady())
        {
            Move(cell.Who, SafeBack(cell.Back), cell.BackTurn);
            // Watched for a few seconds in case he ends up back in the cell.
            checks.Add(new Check { Who = cell.Who, Back = cell.Back, Cell = cell.Center, Turn = cell.BackTurn, At = Now });
            if (!driving && Runner.Instance != null) Runner.Instance.StartCoroutine(Drive());
        }
        Plugin.Log.LogInfo($"Hapis: {EffectsHost.Name(cell.Who)} serbest" + (back ? ", eski yerine döndü" : ""));
        cell.LastSent = -1;
        // Sending zero seconds stops the countdown on his screen.
        SendRaw(cell.Who, 0, 0);   // the clock that was counting down is now wrong whatever it holds
        SendBars(cell, false);
    }

    // A player just let out who is still near his cell is carried out again, at most three
    // times; once he is well away, jailed again or gone, he is no longer watched.
    private static void Recheck(bool level)
    {
        if (checks.Count == 0) return;
        if (!level) { checks.Clear(); return; }   // a changed level has no cells to carry anyone out of
        foreach (var c in checks.ToList())
        {
            if (c.Who == null || !EffectsHost.Alive(c.Who)) { checks.Remove(c); continue; }
            bool inCell = IsJailed(c.Who);
            float dist = Vector3.Distance(c.Who.transform.position, c.Cell);
            // Stops watching once he is jailed again, 3.5 m or more from the cell, or moved out
            // three times.
            if (inCell || dist >= Core.JailReturn.InsideCell || c.Tries >= Core.JailSafety.MaxRechecks) { checks.Remove(c); continue; }   // jailed again, or out for good
            // Core.JailSafety.MoveAgain decides whether it is time to try again.
            if (Core.JailSafety.MoveAgain(dist, inCell, Now - c.At, c.Tries))
            {
                c.Tries++;
                c.At = Now;
                Plugin.Log.LogWarning($"Hapis: {EffectsHost.Name(c.Who)} çıkıştan sonra hâlâ hücrede, yeniden dışarı alınıyor ({c.Tries})");
                Move(c.Who, SafeBack(c.Back), c.Turn);
            }
        }
    }

    // The place he goes back to: the nearest walkable floor there if no enemy is close,
    // otherwise the nearest level path point without an enemy by it, otherwise the place itself.
    private static Vector3 SafeBack(Vector3 back)
    {
        try
        {
            // Walkable floor within 1.5 m of the return spot, used only if no enemy stands by it.
            if (UnityEngine.AI.NavMesh.SamplePosition(back, out var hit, 1.5f, UnityEngine.AI.NavMesh.AllAreas)
                && !EnemyNear(hit.position)) return hit.position;
            var points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
            // Made nullable so FirstOrDefault gives null when every path point has an enemy near
            // it.
            var nearest = (points?.Where(p => p != null).Select(p => (Vector3?)p.transform.position))?
                .Where(v => !EnemyNear(v.Value)).OrderBy(v => Vector3.Distance(v.Value, back)).FirstOrDefault();
            if (nearest != null)
            {
                Plugin.Log.LogInfo($"Hapis: eski yer güvenli değil ({back}), en yakın yol noktası {(Vector3)nearest}");
                return nearest.Value;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Hapis: dönüş noktası denetlenemedi: {e.Message}"); }
        // When nothing better is found, or the checks throw, the spot is used as it is.
        return back;
    }

    // Whether a spawned enemy stands within a few steps of that place.
    private static bool EnemyNear(Vector3 at)
    {
        var live = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
        return live != null && live.Any(e => e != null && Game.Spawned(e)
            && Vector3.Distance(EffectsHost.Where(e), at) < 2.5f);
    }

    private static void TopUp(PlayerAvatar who)
    {
        try
        {
            var health = who.playerHealth;
            if (health == null) return;
            // Heals only up to half of his maximum. With a maximum of 100 and 20 left, that is 30;
            // at half or above, nothing.
            int half = Game.MaxHealth(health) / 2 - Game.Health(health);
            if (half > 0) health.HealOther(half, true);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Hapis: can verilemedi: {e.Message}"); }
    }

    // Once a second, and once more empty when the last sentence is over, so every screen can
    // list who is jailed and for how long.
    private static void BroadcastList(bool clear)
    {
        // An empty list (clear) is always sent, even within the second.
        if (!clear && Now - listSentAt < 1.0) return;
        listSentAt = Now;
        var live = clear ? new List<Cell>()
                         : cells.Values.Where(c => c.Who != null && c.Time.Active(Now)).ToList();
        int[] actors = live.Select(c => EffectsHost.ActorOf(c.Who)).ToArray();
        string[] names = live.Select(c => EffectsHost.Name(c.Who)).ToArray();
        int[] seconds = live.Select(c => c.Time.SecondsLeft(Now)).ToArray();
        // shown on this screen too, so the host sees the list as well
        JailList.Set(actors, names, seconds);
        if (!SemiFunc.IsMultiplayer()) return;
        try
        {
            // Others only, since this screen was set just above.
            PhotonNetwork.RaiseEvent(Core.Wire.EventJailList, Core.Wire.JailList(actors, names, seconds),
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                ExitGames.Client.Photon.SendOptions.SendReliable);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Hapis listesi gönderilemedi: {e.Message}");
        }
    }

    // The victim's screen draws the clock; the host only sends the seconds left, at most once
    // a second unless asked to now.
    private static void Send(Cell cell, bool now)
    {
        int left = cell.Time.SecondsLeft(Now);
        // Skipped only when not forced, the number has not changed and less than a second has
        // passed.
        if (!now && left == cell.LastSent && Now - cell.SentAt < 1.0) return;
        cell.LastSent = left;
        cell.SentAt = Now;
        TruckLine(cell, now);
        // The whole sentence goes too, so the receiving screen can show how much is left as a
        // share.
        SendRaw(cell.Who, left, (int)Math.Ceiling(cell.Time.Span));
    }

    // Alone, or for the host himself, the clock is set here; anyone else is sent the numbers.
    private static void SendRaw(PlayerAvatar who, int left, int span)
    {
        if (who == null) return;
        try
        {
            // Single player, or the host jailing himself, sets the clock directly.
            if (!SemiFunc.IsMultiplayer() || Game.IsLocal(who))
            {
                JailHud.Set(left, span);
                return;
            }
            int actor = EffectsHost.ActorOf(who);
            // Without a valid actor number there is no one to address.
            if (actor <= 0) return;
            // Sent only to the jailed player's client.
            PhotonNetwork.RaiseEvent(Core.Wire.EventJail, Core.Wire.Jail(left, span),
                new RaiseEventOptions { TargetActors = new[] { actor } },
                ExitGames.Client.Photon.SendOptions.SendReliable);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Hapis sayacı gönderilemedi: {e.Message}");
        }
    }
}
