using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace BradeVan.Core
{
    // Per-viewer, per-command throttle. `cooldown/N` applies globally; this is the
    // piece that stops one impatient viewer from draining the whole point pool.
    public sealed class RateLimiter
    {
        /// <summary>
        /// Time of the last allowed call, per requester and command pair.
        /// </summary>
        readonly Dictionary<string, double> last = new Dictionary<string, double>();
        /// <summary>
        /// Times of allowed calls in the last minute, per requester across all commands.
        /// </summary>
        readonly Dictionary<string, Queue<double>> window = new Dictionary<string, Queue<double>>();
        public int PerMinute;

        public bool Allow(string requester, CommandDef def, double nowSeconds)
        {
            // One lock guards both dictionaries, so concurrent callers see a consistent window.
            lock (last)
            {
                // Zero means unlimited: the cooldown and the pool are then the only throttle.
                if (PerMinute <= 0) return true;
                var key = requester + "/" + def.Name;
                // Repeating the same command sooner than half its pace is refused. A pace of 10 s
                // means a 5 s minimum.
                if (last.TryGetValue(key, out var previous) && nowSeconds - previous < Catalog.FastHostPaceSeconds(def) * 0.5)
                    return false;
                if (!window.TryGetValue(requester, out var queue)) window[requester] = queue = new Queue<double>();
                while (queue.Count > 0 && nowSeconds - queue.Peek() >= 60.0) queue.Dequeue();
                if (queue.Count >= PerMinute) return false;
                // Only allowed calls are recorded, so refusals never lengthen the wait.
                queue.Enqueue(nowSeconds);
                last[key] = nowSeconds;
                return true;
            }
        }
    }

    // The host's answer to a teammate's request. It re-checks everything locally:
    // a guest's assumption is not trusted.
    public sealed class HostPolicy
    {
        // Only MAJOR.MINOR has to match between host and guest.
        public string ModVersion;
        /// <summary>
        /// PerMinute starts at 0, which means unlimited until set.
        /// </summary>
        public readonly RateLimiter Limiter = new RateLimiter();
        public ISet<string> Disabled = new HashSet<string>();

        // Master switch for accepting viewer commands at all.
        public bool Accepting = true;

        // senderProperty is the property of the player who asked.
        public string Check(Wire.RequestData req, bool senderInRoom, object senderProperty, int senderActor, double nowSeconds, out CommandDef def)
        {
            def = null;
            // The order of these checks decides which reason is reported.
            if (!senderInRoom) return Reason.NotInRoom;
            if (!Accepting) return Reason.Off;

            if (!Wire.TryReadProperty(senderProperty, out var theirProtocol, out var theirVersion, out var theirAccepting)) return Reason.NoMod;
            // Both the request's own protocol and version and the sender's broadcast property must
            // match the host.
            if (req.Protocol != Wire.Protocol || theirProtocol != Wire.Protocol || !Wire.SameVersion(req.ModVersion, ModVersion) || !Wire.SameVersion(theirVersion, ModVersion)) return Reason.Version;

            // From here on def stays set even when a later check refuses.
            def = Catalog.Find(req.Command);
            if (def == null) return Reason.Unknown;
            if (Disabled.Contains(def.Name)) return Reason.CommandOff;
            if (def.Scope != Scope.Host && !Catalog.Redirectable(def)) return Reason.LocalOnly;

            // Keyed by actor number, so the limit is per player. The rate check comes last, so a
            // request refused for another reason never uses up the window.
            if (Limiter != null && Limiter.PerMinute > 0 && !Limiter.Allow("actor" + senderActor, def, nowSeconds)) return Reason.TooFast;
            return null; // allowed
        }
    }

    // Defers a call until its key's gap has passed, then runs it, first in queue
    // first. The next allowed time per key is stamped when an item is taken.
    public sealed class Pacer<T>
    {
        /// <summary>
        /// Also used in TakeReady as a marker larger than any per-frame allowance.
        /// </summary>
        public const int MaxPending = int.MaxValue;
        public const int PerFrame = 10;

        readonly LinkedList<Item> queue = new LinkedList<Item>();
        readonly Dictionary<string, double> next = new Dictionary<string, double>();
        /// <summary>
        /// A copy of the queue length, kept so Count can be read without taking the lock.
        /// </summary>
        int count;

        sealed class Item
        {
            public string Key;
            public double Gap;
            public T Value;
        }

        // Total of `of` over everything waiting - "how many enemies are already on
        // the way" is this with one as the function.
        public int Sum(Func<T, int> of)
        {
            lock (queue)
            {
                long total = 0;
                foreach (var item in queue) total += of(item.Value);
                return (int)Math.Min(int.MaxValue, total); // a flood must not wrap into negatives
            }
        }
        public int Count => System.Threading.Volatile.Read(ref count);

        public bool Add(string key, double gapSeconds, T value, Func<T, T, T> merge = null)
        {
            lock (queue)
            {
                // A call under the same key merges into the waiting one instead of
                // standing behind it.
                if (merge != null)
                    for (var node = queue.First; node != null; node = node.Next)
                        if (node.Value.Key == key)
                        {
                            // Merged into the first waiting item with this key. That item keeps
                            // its place and gap, and the count does not change.
                            node.Value.Value = merge(node.Value.Value, value);
                            return true;
                        }

                // Past the cap the call is simply dropped.
                if (queue.Count >= MaxPending) return false;
                // A negative gap is stored as 0.
                queue.AddLast(new Item { Key = key, Gap = Math.Max(0, gapSeconds), Value = value });
                count = queue.Count;
                return true;
            }
        }

        // Takes up to the per-key allowance of ready items out of the queue, first
        // in wait order, and stamps the next allowed time for every key that ran -
        // so the caller can just call each one. A key with a positive gap gets one
        // per call, paced across frames; a zero gap drains PerFrame at a time.
        public List<T> TakeReady(double now)
        {
            var ready = new List<T>();
            lock (queue)
            {
                var taken = new Dictionary<string, int>();
                for (var node = queue.First; node != null;)
                {
                    // Captured before a possible removal, so the walk continues safely.
                    var next_node = node.Next;
                    var item = node.Value;
                    taken.TryGetValue(item.Key, out var already_this_frame);
                    var allowance = item.Gap > 0 ? 1 : PerFrame;
                    // Only positive-gap keys are ever stamped. A zero-gap key is limited by
                    // PerFrame alone.
                    if (already_this_frame < allowance && (!next.TryGetValue(item.Key, out var earliest) || now >= earliest))
                    {
                        taken[item.Key] = already_this_frame + 1;
                        // The stamp counts from this frame's time, not from the previous stamp.
                        if (item.Gap > 0) next[item.Key] = now + item.Gap;
                        ready.Add(item.Value);
                        queue.Remove(node);
                    }
                    else if (already_this_frame == 0)
                    {
                        // Blocked by its own gap, not by the per-frame cap: nothing else under this key runs this frame either.
                        taken[item.Key] = MaxPending;
                    }
                    node = next_node;
                }
                this.count = queue.Count;
            }
            return ready;
        }
    }

    // When commands may actually run: only once the stage has been playable for
    // the settle time.
    public sealed class PlayGate
    {
        public const double Settle = 2.5;
        /// <summary>
        /// NaN means the stage is not currently playable, so nothing is being timed.
        /// </summary>
        double since = double.NaN;

        public bool Open { get; private set; }

        public bool Update(double now, bool playable)
        {
            // Any unplayable frame restarts the settle time from zero.
            if (!playable) { since = double.NaN; Open = false; return false; }
            if (double.IsNaN(since)) since = now;
            // Playable since 10.0: at 12.4 the gate is closed, at 12.5 it opens.
            Open = (now - since) >= Settle;
            return Open;
        }

        // What the overlay shows while commands are held back.
        public static string Line(int gifts)
        {
            return "Bekleyen hediyeler: " + gifts + " · bölüm başlayınca gelecek";
        }
    }
}
