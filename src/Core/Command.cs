using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BradeVan.Core {
    /// <summary>One parsed request from a viewer.</summary>
    public sealed class Command {
        public CommandDef Def;
        public int Amount;
        public int Second;   // 0 = no time given
        public string Viewer;
        public string Gift; // the TikTok gift the request names

        /// <summary>
        /// Returns null for an unknown command. "/karanlik:5:20" gives name karanlik, param "5:20",
        /// amount 5 as clamped by the definition, and second 20.
        /// </summary>
        public static Command Parse(string path, IDictionary<string, string> query) {
            // "/para_ver:5" -> name "para_ver", param "5".
            path = (path ?? "").Trim().Trim('/');
            // Only the first colon splits; anything after a second colon stays in param for
            // SecondNumber.
            int i = path.IndexOf(':');
            string name = i < 0 ? path : path.Substring(0, i);
            string param = i < 0 ? "" : path.Substring(i + 1);

            var def = Catalog.Find(name);
            if (def == null) return null;

            // Query values are read only when the path carries no parameter; the first non-blank
            // key in this order wins.
            if (param.Length == 0)
                param = First(query, "amount", "miktar", "value", "param") ?? "";

            return new Command {
                Def = def,
                Amount = def.Clamp(Number(param, 0)),
                Second = Catalog.ClampSecond(def, SecondNumber(param)),
                Viewer = ViewerName(query),
                Gift = GiftName(query)
            };
        }

        /// <summary>The number that follows the first number in the parameter,
        /// so "5:20" gives 20; 0 when there is none.</summary>
        public static int SecondNumber(string param) {
            // "20" gives 0 because nothing follows the amount; "x5 y30" gives 30.
            if (string.IsNullOrEmpty(param)) return 0;
            int i = 0;
            while (i < param.Length && (param[i] < '0' || param[i] > '9')) i++;   // skip the amount
            while (i < param.Length && param[i] >= '0' && param[i] <= '9') i++;   // step past its digits
            return Number(param.Substring(i), 0);                                 // the time half, if any
        }

        /// <summary>The first number in the parameter. "5 saniye" and "x12"
        /// both work.</summary>
        public static int Number(string param, int fallback) {
            if (string.IsNullOrEmpty(param)) return fallback;
            var digits = new StringBuilder();
            foreach (char ch in param) {
                // At most 18 digits are kept, so long.Parse cannot overflow, and the result is
                // then capped at int.MaxValue: "99999999999" gives 2147483647. A minus sign is
                // skipped, so "-5" reads as 5.
                if (ch >= '0' && ch <= '9') { if (digits.Length < 18) digits.Append(ch); }
                else if (digits.Length > 0) break;
            }
            if (digits.Length == 0) return fallback;
            return (int)Math.Min(int.MaxValue, long.Parse(digits.ToString(), CultureInfo.InvariantCulture));
        }

        /// <summary>The gift name from the query, cleaned; null when none is given.</summary>
        public static string GiftName(IDictionary<string, string> q)
        {
            var raw = First(q, "gift", "giftName", "gift_name", "hediye", "hediyeAdi");
            return raw == null ? null : CleanName(raw);
        }

        /// <summary>The TikTok display name, as the addon sends it.</summary>
        public static string ViewerName(IDictionary<string, string> q) {
            // The first non-blank key wins. Both spellings of some keys are tried because lookup
            // uses the dictionary's own comparer.
            var raw = First(q, "user", "nickname", "nickName", "username", "displayName", "uniqueId", "uniqueid");
            return raw == null ? "İzleyici" : CleanName(raw);
        }

        /// <summary>Drops control characters and angle brackets and keeps at most
        /// 24 characters; a name left empty becomes the default viewer name.</summary>
        public static string CleanName(string s) {
            var sb = new StringBuilder();
            int count = 0;
            // High surrogates are not counted, so a surrogate pair counts as one of the 24 and is
            // not cut in half at the limit. Trim runs after cutting, so the result can be shorter
            // than 24.
            for (int i = 0; i < s.Length && count < 24; i++) {
                char ch = s[i];
                if (ch >= ' ' && ch != 127 && ch != '<' && ch != '>') {
                    sb.Append(ch);
                    if (!char.IsHighSurrogate(ch)) count++;
                }
            }
            var name = sb.ToString().Trim();
            return name.Length == 0 ? "İzleyici" : name;
        }

        /// <summary>
        /// Values are trimmed and blank ones skipped; a null dictionary gives null.
        /// </summary>
        static string First(IDictionary<string, string> q, params string[] keys) {
            if (q == null) return null;
            foreach (var k in keys)
                if (q.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v.Trim();
            return null;
        }
    }

    /// <summary>Tiny JSON string escaping; we build all our JSON by hand.</summary>
    public static class Json {
        public static string Esc(string s) {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (char ch in s) {
                // Control characters become spaces rather than escape sequences. Every other
                // character except quote and backslash passes unchanged.
                if (ch == '"' || ch == '\\') { sb.Append('\\').Append(ch); }
                else if (ch < 32) { sb.Append(' '); }
                else sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
