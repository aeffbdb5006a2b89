using System;
using System.Linq;

namespace BradeVan.Core
{
    // Everything that travels between clients and the host. Pure data, no Unity,
    // so the whole protocol can be verified without booting the game.
    //
    // Every parser returns false on a malformed or older payload instead of
    // guessing — a confused parser is worse than no command at all.
    public static class Wire
    {
        /// <summary>
        /// Every payload is an object[] with Magic at index 0 and Protocol at index 1. The fields
        /// follow from index 2.
        /// </summary>
        public const string Magic = "DVRP";
        public const int Protocol = 1;

        // High event codes are this mod's alone, so nothing else a host runs is
        // mistaken for one of its packets.
        public const byte EventRequest = 141;
        public const byte EventReply = 142;
        public const byte EventScare = 143;
        public const byte EventEnemyBig = 144;
        public const byte EventJail = 145;
        public const byte EventStandIn = 146;
        public const byte EventBars = 147;
        // The full list of who is jailed and for how long.
        public const byte EventJailList = 150;
        public const byte EventStandInDone = 148;
        // A shared screen effect; `second` is carried with the command.
        public const byte EventScreenFx = 149;

        // Property key the mod broadcasts under.
        public const string PlayerProperty = "peltelix.repo";

        // Lets a late joiner learn everyone already has the mod.
        public const string ReadyProperty = "peltelix.repo.hazir";

        // The largest enemy scale a command may produce.
        public const float EnemyScaleMax = 1.6f;

        public static object[] Bars(bool up, float x, float y, float z,
            float ax, float az, float width, float height, int prisoner)
        {
            // Eleven elements. TryReadBars rejects any other length.
            return new object[] { Magic, Protocol, up, x, y, z, ax, az, width, height, prisoner };
        }

        public static bool TryReadBars(object content, out bool up, out float x, out float y, out float z,
            out float ax, out float az, out float width, out float height, out int prisoner)
        {
            up = false; x = y = z = ax = az = width = height = 0f; prisoner = 0;
            if (!(content is object[] p) || p.Length != 11 || p[0] as string != Magic) return false;
            if (!(p[2] is bool b) || !(p[3] is float fx) || !(p[4] is float fy) || !(p[5] is float fz)
                || !(p[6] is float fax) || !(p[7] is float faz) || !(p[8] is float fw) || !(p[9] is float fh)
                || !(p[10] is int pr)) return false;
            // The finite check must come before the range check. A NaN width fails both "<= 0" and
            // "> 10", so it would otherwise pass.
            foreach (var f in new[] { fx, fy, fz, fax, faz, fw, fh })
                if (float.IsNaN(f) || float.IsInfinity(f)) return false;
            // Width and height must lie in (0, 10]. Positions and angles only need to be finite.
            if (fw <= 0f || fw > 10f || fh <= 0f || fh > 10f) return false;
            up = b; x = fx; y = fy; z = fz; ax = fax; az = faz; width = fw; height = fh; prisoner = pr;
            return true;
        }

        // Every prisoner at once, as parallel arrays.
        public static object[] JailList(int[] actors, string[] names, int[] seconds)
        {
            // Null arrays are sent as empty ones, so the reader's null checks still accept an
            // empty list.
            return new object[] { Magic, Protocol, actors ?? new int[0], names ?? new string[0],
                seconds ?? new int[0] };
        }

        public static bool TryReadJailList(object content, out int[] actors, out string[] names, out int[] seconds)
        {
            actors = null; names = null; seconds = null;
            if (!(content is object[] p) || p.Length != 5 || p[0] as string != Magic) return false;
            var a = p[2] as int[];
            var n = p[3] as string[];
            var s = p[4] as int[];
            if (a == null || n == null || s == null) return false;
            // The three arrays are parallel: equal length, at most 64 entries. Each name must be
            // non-null and at most 64 characters.
            if (a.Length != n.Length || a.Length != s.Length || a.Length > 64) return false;
            foreach (var name in n) if (name == null || name.Length > 64) return false;
            actors = a; names = n; seconds = s;
            return true;
        }

        // secondsLeft is what remains; span is the full sentence.
        public static object[] Jail(int secondsLeft, int span)
        {
            return new object[] { Magic, Protocol, secondsLeft, span };
        }

        public static bool TryReadJail(object content, out int secondsLeft, out int span)
        {
            secondsLeft = 0; span = 0;
            if (!(content is object[] p) || p.Length != 4 || p[0] as string != Magic) return false;
            if (!(p[2] is int a) || !(p[3] is int b) || a < 0 || b < 0) return false;
            secondsLeft = a;
            // Span is raised to at least the time left: (30, 20) reads as secondsLeft 30, span 30.
            // Negative values are rejected.
            span = Math.Max(a, b);
            return true;
        }

        // A command handed to a stand-in; the id is only sent when set.
        public static object[] StandIn(string command, int amount, string viewer, string streamer, int id = 0)
        {
            // Seven elements with an id, six without. An id of 0 is therefore indistinguishable
            // from no id.
            if (id != 0) return new object[] { Magic, Protocol, command ?? "", amount, viewer ?? "", streamer ?? "", id };
            return new object[] { Magic, Protocol, command ?? "", amount, viewer ?? "", streamer ?? "" };
        }

        public static bool TryReadStandIn(object content, out string command, out int amount,
            out string viewer, out string streamer)
        {
            // Same as the full overload, with the id discarded.
            return TryReadStandIn(content, out command, out amount, out viewer, out streamer, out _);
        }

        public static bool TryReadStandIn(object content, out string command, out int amount,
            out string viewer, out string streamer, out int id)
        {
            command = viewer = streamer = null; amount = 0; id = 0;
            if (!(content is object[] p) || (p.Length != 6 && p.Length != 7) || p[0] as string != Magic) return false;
            if (!(p[2] is string c) || !(p[3] is int n) || !(p[4] is string v) || !(p[5] is string s)) return false;
            if (c.Length > 32 || v.Length > 64 || s.Length > 64) return false;
            // A seventh element must be a non-negative int, or the whole payload is rejected.
            if (p.Length == 7) { if (!(p[6] is int i) || i < 0) return false; id = i; }
            command = c; amount = n; viewer = v; streamer = s;
            return true;
        }

        // What came of a stand-in command, tagged with its id.
        public static object[] StandInDone(int id, bool done, string reason)
        {
            return new object[] { Magic, Protocol, id, done, reason ?? "" };
        }

        public static bool TryReadStandInDone(object content, out int id, out bool done, out string reason)
        {
            id = 0; done = false; reason = null;
            if (!(content is object[] p) || p.Length != 5 || p[0] as string != Magic) return false;
            // The id must be positive, since 0 stands for "no id". The reason is capped at 32
            // characters.
            if (!(p[2] is int i) || !(p[3] is bool d) || !(p[4] is string r)
                || i <= 0 || r.Length > 32) return false;
            id = i; done = d; reason = r;
            return true;
        }

        // A shared screen command. The second travels with the effect.
        public static object[] ScreenFx(string command, int amount, int second, string viewer, string streamer)
        {
            return new object[] { Magic, Protocol, command ?? "", amount, second,
                viewer ?? "", streamer ?? "" };
        }

        public static bool TryReadScreenFx(object content, out string command, out int amount, out int second,
            out string viewer, out string streamer)
        {
            command = viewer = streamer = null; amount = second = 0;
            if (!(content is object[] p) || p.Length != 7 || p[0] as string != Magic) return false;
            if (!(p[2] is string c) || !(p[3] is int n) || !(p[4] is int s)
                || !(p[5] is string v) || !(p[6] is string st)) return false;
            // Amount and second must be non-negative. Strings share the bounds used by
            // ReadRequest.
            if (c.Length > 32 || v.Length > 64 || st.Length > 64 || n < 0 || s < 0) return false;
            command = c;
            amount = n;
            second = s;
            viewer = v;
            streamer = st;
            return true;
        }

        // Only these commands may cross the network as shared screen effects.
        public static bool SharedScreen(string command)
        {
            // Exact, case-sensitive match against a fixed list.
            return command == "karanlik" || command == "aydinlik" || command == "titret"
                || command == "sakin";
        }

        // Only an explicit "0" means not ready; a missing value counts as ready.
        public static bool ReadReady(object value)
        {
            var text = value as string;
            // Any non-string value, such as a boxed int 0, also reads as ready.
            return text == null || text != "0";
        }

        /// <summary>
        /// Compares dotted numeric versions part by part, with a missing part counting as 0. "1.10"
        /// vs "1.9" is true, "1.2" vs "1.2.0" is true, and equal versions are true. Null, empty or
        /// a non-numeric part gives false.
        /// </summary>
        public static bool AtLeast(string v, string min)
        {
            if (string.IsNullOrEmpty(v) || string.IsNullOrEmpty(min)) return false;
            var a = v.Split('.');
            var b = min.Split('.');
            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = 0, y = 0;
                if (i < a.Length && !int.TryParse(a[i], out x)) return false;
                if (i < b.Length && !int.TryParse(b[i], out y)) return false;
                if (x != y) return x > y;
            }
            return true;
        }

        // enemybuyut travels to the client that owns that enemy; Photon drops
        // synchronization writes a player does not own.
        public static object[] EnemyBig(int viewId, float scale, int targetActor)
        {
            // Scale travels as integer thousandths: 1.25 becomes 1250.
            return new object[] { Magic, Protocol, viewId, (int)Math.Round(scale * 1000f), targetActor };
        }

        public static bool TryReadEnemyBig(object content, out int viewId, out float scale, out int targetActor)
        {
            viewId = 0; scale = 1f; targetActor = 0;
            if (!(content is object[] p) || p.Length != 5 || p[0] as string != Magic) return false;
            // The view id must be positive. Scale is clamped to [1, EnemyScaleMax]: 2000 reads as
            // 1.6 and 500 as 1.0.
            if (!(p[2] is int v) || !(p[3] is int sc) || !(p[4] is int t) || v <= 0) return false;
            viewId = v;
            targetActor = t;
            scale = Math.Max(1f, Math.Min(EnemyScaleMax, sc / 1000.0f));
            return true;
        }

        // The property value is "<protocol>|<modVersion>|<1 viewers|0 closed>".
        public static string PropertyValue(string modVersion, bool accepting)
        {
            // For example "1|2.3.0|1". modVersion must not contain '|', or the reader sees more
            // than three parts and rejects the value.
            return Protocol + "|" + modVersion + "|" + (accepting ? "1" : "0");
        }

        public static bool TryReadProperty(object value, out int protocol, out string version, out bool accepting)
        {
            protocol = 0; version = null; accepting = false;
            var text = value as string;
            if (text == null) return false;
            var parts = text.Split('|');
            if (parts.Length != 3) return false;
            if (!int.TryParse(parts[0], out protocol)) return false;
            version = parts[1];
            // Anything other than exactly "1" reads as not accepting.
            accepting = parts[2] == "1";
            return true;
        }

        // request.<id>: a non-host asking the host to run a command.
        public static object[] Request(string modVersion, int requestId, string command, int amount, string viewer)
        {
            return new object[] { Magic, Protocol, modVersion, requestId, command, amount, viewer ?? "" };
        }

        public sealed class RequestData
        {
            public int Protocol;
            public string ModVersion;
            public int RequestId;
            public string Command;
            public int Amount;
            public string Viewer;
        }

        public static RequestData ReadRequest(object content)
        {
            // Unlike the other readers, this one returns null on any malformed payload rather than
            // false.
            if (!(content is object[] p) || p.Length != 7 || p[0] as string != Magic) return null;
            if (!(p[1] is int prot) || !(p[2] is string ver) || !(p[3] is int id)
                || !(p[4] is string cmd) || !(p[5] is int amount) || !(p[6] is string viewer)) return null;
            // Bound the strings so a bad packet cannot make the host allocate
            // arbitrarily.
            if (cmd.Length > 32 || viewer.Length > 64 || ver.Length > 32) return null;
            return new RequestData
            {
                Protocol = prot, ModVersion = ver, RequestId = id, Command = cmd,
                Amount = amount, Viewer = viewer,
            };
        }

        // reply.<id>: the host's answer. done tells the asker whether to count the
        // wish; reason is a short code, empty on success.
        public static object[] Reply(int requestId, bool done, string reason)
        {
            return new object[] { Magic, Protocol, requestId, done, reason ?? "" };
        }

        public static bool TryReadReply(object content, out int requestId, out bool done, out string reason)
        {
            requestId = 0; done = false; reason = null;
            if (!(content is object[] p) || p.Length != 5 || p[0] as string != Magic) return false;
            if (!(p[2] is int id) || !(p[3] is bool d) || !(p[4] is string r)) return false;
            requestId = id; done = d; reason = r;
            return true;
        }

        // scare: travels only to the one teammate it targets. Scare translates the
        // enemy itself, and a client that does not own that enemy loses the write, so
        // the owner does it from here.
        public static object[] Scare(float x, float y, float z, int viewId)
        {
            return new object[] { Magic, Protocol, x, y, z, viewId };
        }

        public static bool TryReadScare(object content, out float x, out float y, out float z, out int viewId)
        {
            x = y = z = 0f; viewId = 0;
            if (!(content is object[] p) || p.Length != 6 || p[0] as string != Magic) return false;
            if (!(p[2] is float px) || !(p[3] is float py) || !(p[4] is float pz) || !(p[5] is int v)) return false;
            // A view id of 0 is accepted here; only a negative one is rejected.
            if (!Finite(px) || !Finite(py) || !Finite(pz) || v < 0) return false;
            x = px; y = py; z = pz; viewId = v;
            return true;
        }

        static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

        /// <summary>
        /// Null or empty versions never match, even each other. "1.4.2" and "1.4.9" match; "1.4"
        /// and "1.5" do not.
        /// </summary>
        public static bool SameVersion(string a, string b)
        {
            // Compatibility is decided on MAJOR.MINOR only, so a patch release does not
            // strand viewers from a host one step behind.
            return MajorMinor(a) == MajorMinor(b) && MajorMinor(a) != "";
        }

        static string MajorMinor(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            var parts = v.Split('.');
            // A version without a dot compares whole, so "2" only matches "2".
            return parts.Length >= 2 ? parts[0] + "." + parts[1] : v;
        }
    }
}
