/*
 * Holds the fixed table of game commands and the policy that hangs off it. At type load, the table
 * is turned into a lookup keyed by command names and folded aliases. Find folds incoming text the
 * same way before looking it up, so case and Turkish letters do not matter. The other static
 * methods take a found CommandDef and answer per-command questions by its Name or Scope: how often
 * a client may send it, whether it can be aimed at another player, how simultaneous requests
 * combine and which second a viewer may pick. ListJson writes the table out as JSON.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BradeVan.Core {
    /// <summary>
    /// Every game command the API can send, in one place.
    /// </summary>
    public static class Catalog {
        /// <summary>
        /// Each Name must already be in folded form (lowercase ASCII), because Build stores names
        /// unfolded while Find always folds its input. A Name with an uppercase or Turkish letter
        /// could never be found. Names and Opposite values are also written into ListJson without
        /// escaping, so they must not contain quotes or backslashes.
        /// </summary>
        public static readonly CommandDef[] All = new CommandDef[] {
            new CommandDef {
                Name = "para_ver", Aliases = new[] {"paraver", "give_money"},
                Scope = Scope.Host, DefaultAmount = 5, MinAmount = 1, MaxAmount = 20,
                CooldownSeconds = 2, Opposite = "para_al", Label = "{0}K $ verdi"
            },
            new CommandDef {
                Name = "para_al", Aliases = new[] {"paraal", "take_money"},
                Scope = Scope.Host, DefaultAmount = 5, MinAmount = 1, MaxAmount = 20,
                CooldownSeconds = 2, Opposite = "para_ver", Label = "{0}K $ aldı"
            },
            new CommandDef {
                Name = "deger_artir", Aliases = new[] {"degerartir", "raise_value"},
                Scope = Scope.Host, DefaultAmount = 20, MinAmount = 5, MaxAmount = 50,
                CooldownSeconds = 3, Opposite = "kir", Label = "değerleri %{0} artırdı"
            },
            new CommandDef {
                Name = "kir", Aliases = new[] {"break"},
                Scope = Scope.Host, DefaultAmount = 20, MinAmount = 5, MaxAmount = 50,
                CooldownSeconds = 3, Opposite = "deger_artir", Label = "değerleri %{0} kırdı"
            },
            new CommandDef {
                Name = "iyilestir", Aliases = new[] {"heal", "can"},
                Scope = Scope.Local, DefaultAmount = 25, MinAmount = 1, MaxAmount = 100,
                CooldownSeconds = 1, Opposite = "hasar", Label = "{0} can verdi"
            },
            new CommandDef {
                Name = "hasar", Aliases = new[] {"damage", "vur"},
                Scope = Scope.Local, DefaultAmount = 10, MinAmount = 1, MaxAmount = 100,
                CooldownSeconds = 1, Opposite = "iyilestir", Label = "{0} hasar verdi"
            },
            new CommandDef {
                Name = "dirilt", Aliases = new[] {"revive", "canlandir"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 1,
                CooldownSeconds = 5, Opposite = "oldur", Label = "ölenleri diriltti"
            },
            new CommandDef {
                Name = "oldur", Aliases = new[] {"kill"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 1,
                CooldownSeconds = 10, Opposite = "dirilt", Label = "birini öldürdü"
            },
            new CommandDef {
                Name = "kalkan", Aliases = new[] {"shield"},
                Scope = Scope.Local, DefaultAmount = 10, MinAmount = 1, MaxAmount = 30,
                CooldownSeconds = 3, Opposite = "cam_kemik", Label = "{0} sn kalkan verdi"
            },
            new CommandDef {
                Name = "cam_kemik", Aliases = new[] {"camkemik", "glass_bones"},
                Scope = Scope.Local, DefaultAmount = 10, MinAmount = 1, MaxAmount = 30,
                CooldownSeconds = 3, Opposite = "kalkan", Label = "{0} sn cam kemik yaptı"
            },
            new CommandDef {
                Name = "enerji_doldur", Aliases = new[] {"enerjidoldur", "stamina"},
                Scope = Scope.Local, DefaultAmount = 10, MinAmount = 1, MaxAmount = 30,
                CooldownSeconds = 2, Opposite = "enerji_bitir", Label = "{0} sn sınırsız enerji verdi"
            },
            new CommandDef {
                Name = "enerji_bitir", Aliases = new[] {"enerjibitir", "drain"},
                Scope = Scope.Local, DefaultAmount = 1, MinAmount = 1, MaxAmount = 1,
                CooldownSeconds = 2, Opposite = "enerji_doldur", Label = "enerjiyi bitirdi"
            },
            new CommandDef {
                Name = "hizlan", Aliases = new[] {"speed", "fast"},
                Scope = Scope.Local, DefaultAmount = 10, MinAmount = 1, MaxAmount = 30,
                CooldownSeconds = 2, Opposite = "yavasla", Label = "{0} sn hızlandırdı"
            },
            new CommandDef {
                Name = "yavasla", Aliases = new[] {"slow"},
                Scope = Scope.Local, DefaultAmount = 10, MinAmount = 1, MaxAmount = 30,
                CooldownSeconds = 2, Opposite = "hizlan", Label = "{0} sn yavaşlattı"
            },
            new CommandDef {
                Name = "zaman_hizli", Aliases = new[] {"zamanhizli", "timefast"},
                Scope = Scope.Local, DefaultAmount = 5, MinAmount = 1, MaxAmount = 15,
                CooldownSeconds = 3, Opposite = "agir_cekim", Label = "zamanı {0} sn hızlandırdı"
            },
            new CommandDef {
                Name = "agir_cekim", Aliases = new[] {"agircekim", "slowmo"},
                Scope = Scope.Local, DefaultAmount = 5, MinAmount = 1, MaxAmount = 15,
                CooldownSeconds = 3, Opposite = "zaman_hizli", Label = "{0} sn ağır çekime aldı"
            },
            new CommandDef {
                Name = "kalk", Aliases = new[] {"standup"},
                Scope = Scope.Local, DefaultAmount = 1, MinAmount = 1, MaxAmount = 1,
                CooldownSeconds = 1, Opposite = "yuvarla", Label = "ayağa kaldırdı"
            },
            new CommandDef {
                Name = "yuvarla", Aliases = new[] {"roll", "tumble"},
                Scope = Scope.Local, DefaultAmount = 5, MinAmount = 1, MaxAmount = 10,
                CooldownSeconds = 2, Opposite = "kalk", Label = "{0} sn yere yıktı"
            },
            new CommandDef {
                Name = "aydinlik", Aliases = new[] {"bright", "lightson"},
                Scope = Scope.Local, DefaultAmount = 5, MinAmount = 1, MaxAmount = 20,
                CooldownSeconds = 2, Opposite = "karanlik", Label = "ışıkları {0} sn açtı"
            },
            new CommandDef {
                Name = "karanlik", Aliases = new[] {"isik", "lights", "blackout"},
                Scope = Scope.Local, DefaultAmount = 5, MinAmount = 1, MaxAmount = 20,
                CooldownSeconds = 2, Opposite = "aydinlik", Label = "ışıkları {0} sn kapattı"
            },
            new CommandDef {
                Name = "sakin", Aliases = new[] {"calm"},
                Scope = Scope.Local, DefaultAmount = 1, MinAmount = 1, MaxAmount = 1,
                CooldownSeconds = 1, Opposite = "titret", Label = "ekranı sakinleştirdi"
            },
            new CommandDef {
                Name = "titret", Aliases = new[] {"sarsinti", "shake"},
                Scope = Scope.Local, DefaultAmount = 5, MinAmount = 1, MaxAmount = 10,
                CooldownSeconds = 0.5, Opposite = "sakin", Label = "ekranı {0} sn salladı"
            },
            new CommandDef {
                Name = "sincap", Aliases = new[] {"squirrel", "small"},
                Scope = Scope.Local, DefaultAmount = 10, MinAmount = 1, MaxAmount = 30,
                CooldownSeconds = 2, Opposite = "dev", Label = "sesini {0} sn inceltti"
            },
            new CommandDef {
                Name = "dev", Aliases = new[] {"giant", "big"},
                Scope = Scope.Local, DefaultAmount = 10, MinAmount = 1, MaxAmount = 30,
                CooldownSeconds = 2, Opposite = "sincap", Label = "sesini {0} sn kalınlaştırdı"
            },
            new CommandDef {
                Name = "sustur", Aliases = new[] {"mute"},
                Scope = Scope.Local, DefaultAmount = 10, MinAmount = 1, MaxAmount = 30,
                CooldownSeconds = 3, Opposite = "sincap", Label = "{0} sn sesi kıstı"
            },
            new CommandDef {
                Name = "guclen", Aliases = new[] {"strong", "buff"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 1,
                CooldownSeconds = 5, Opposite = "zayifla", Label = "bir yükseltme verdi"
            },
            new CommandDef {
                Name = "zayifla", Aliases = new[] {"weak", "nerf"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 1,
                CooldownSeconds = 5, Opposite = "guclen", Label = "bir yükseltme aldı"
            },
            new CommandDef {
                Name = "esya", Aliases = new[] {"item"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 2,
                CooldownSeconds = 3, Opposite = "esya_sil", Label = "{0} eşya düşürdü"
            },
            new CommandDef {
                Name = "esya_sil", Aliases = new[] {"esyasil", "remove_item"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 3,
                CooldownSeconds = 3, Opposite = "esya", Label = "{0} eşyayı sildi"
            },
            new CommandDef {
                Name = "para", Aliases = new[] {"money", "degerli"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 3,
                CooldownSeconds = 3, Opposite = "kir", Label = "{0} değerli eşya düşürdü"
            },
            new CommandDef {
                Name = "dusman", Aliases = new[] {"enemy", "canavar"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 3,
                CooldownSeconds = 8, Opposite = "dusman_sil", Label = "{0} düşman çağırdı"
            },
            new CommandDef {
                Name = "jumpscare", Aliases = new[] {"scare", "korku"},
                Scope = Scope.Host, DefaultAmount = 0, MinAmount = 0, MaxAmount = 6,
                CooldownSeconds = 10, Opposite = "dusman_sil", Label = "korkuttu"
            },
            new CommandDef {
                Name = "isinla", Aliases = new[] {"teleport", "tp"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 1,
                CooldownSeconds = 2, Opposite = "isinla", Label = "seni ışınladı"
            },
            new CommandDef {
                Name = "hapis", Aliases = new[] {"jail", "hapset"},
                Scope = Scope.Host, DefaultAmount = 30, MinAmount = 5, MaxAmount = 600,
                CooldownSeconds = 1, Opposite = "hapis_kurtar", Label = "{0} sn hapse attı"
            },
            new CommandDef {
                Name = "hapis_kisalt", Aliases = new[] {"hapiskisalt", "hapiskurtar", "jail_less"},
                Scope = Scope.Host, DefaultAmount = 15, MinAmount = 1, MaxAmount = 600,
                CooldownSeconds = 1, Opposite = "hapis", Label = "hapsi {0} sn kısalttı"
            },
            new CommandDef {
                Name = "hapis_kurtar", Aliases = new[] {"hapistenkurtar", "unjail"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 1,
                CooldownSeconds = 1, Opposite = "hapis", Label = "hapisten kurtardı"
            },
            new CommandDef {
                Name = "dusman_sil", Aliases = new[] {"dusmansil", "remove_enemy"},
                Scope = Scope.Host, DefaultAmount = 1, MinAmount = 1, MaxAmount = 5,
                CooldownSeconds = 5, Opposite = "dusman", Label = "{0} düşmanı kovdu"
            }
        };

        /// <summary>
        /// Static field initializers run in textual order, so this must stay below All. Placed
        /// above it, Build would iterate a null array and the type would fail to initialize.
        /// </summary>
        static readonly Dictionary<string, CommandDef> byName = Build();

        /// <summary>Setup names on which a jumpscare is never sent.</summary>
        public static readonly string[] JumpscareSkip = { "Thin Man", "Slow Mouth", "Heart Hugger" };

        /// <summary>
        /// Host version thresholds that the pacing and kill rules compare against with
        /// Wire.AtLeast.
        /// </summary>
        public const string FastHostVersion = "0.2.11";
        public const string AckVersion = "0.2.20";
        public const string KillHostVersion = "0.2.22";
        public const string FreeHostVersion = "0.2.14";
        public const string HordeAmountVersion = "0.2.13";

        /// <summary>Every wire name the API will accept.</summary>
        public static IEnumerable<string> Names { get { foreach (var c in All) yield return c.Name; } }

        /// <summary>
        /// The ordinal comparer compares keys exactly. Fold is what makes lookups ignore case.
        /// Indexer assignment means a later entry silently replaces an earlier one with the same
        /// key. So an alias that folds to another command's name, or to another alias, points at
        /// whichever entry comes last in All.
        /// </summary>
        static Dictionary<string, CommandDef> Build() {
            var d = new Dictionary<string, CommandDef>(StringComparer.Ordinal);
            foreach (var c in All) {
                d[c.Name] = c;
                // d[c.Name] was set to c on the line above, so every alias maps to the same
                // CommandDef instance as its name.
                foreach (var a in c.Aliases) d[Fold(a)] = d[c.Name];
            }
            return d;
        }

        /// <summary>Matches without regard to case or Turkish letters,
        /// so "Kır" and "PARA_AL" find "kir" and "para_al".</summary>
        public static CommandDef Find(string name) {
            // This guard is needed because Fold reads s.Length and would throw on null;
            // whitespace-only input would otherwise fold to a key that matches nothing.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Example: "  Kır " trims to "Kır", folds to "kir" and finds that entry; "give_money"
            // folds to itself and finds para_ver through its alias.
            return byName.TryGetValue(Fold(name.Trim()), out var def) ? def : null;
        }

        public static string Fold(string s) {
            var b = new StringBuilder(s.Length);
            foreach (char ch in s) {
                switch (ch) {
                    case 'Ç': case 'ç': b.Append('c'); break;
                    case 'Ğ': case 'ğ': b.Append('g'); break;
                    case 'İ': case 'I': case 'ı': b.Append('i'); break;
                    case 'Ö': case 'ö': b.Append('o'); break;
                    case 'Ş': case 'ş': b.Append('s'); break;
                    case 'Ü': case 'ü': b.Append('u'); break;
                    default: b.Append(char.ToLowerInvariant(ch)); break; }
            }
            return b.ToString();
        }

        /// <summary>
        /// Writes one object per command in All order, with Turkish keys for name, scope, default,
        /// minimum, maximum and opposite. Any scope other than Host is written as "yerel".
        /// </summary>
        public static string ListJson() {
            var b = new StringBuilder("{\"ok\":true,\"komutlar\":[");
            for (int i = 0; i < All.Length; i++) {
                var c = All[i];
                // A comma goes before every entry except the first, so there is no trailing comma.
                if (i > 0) b.Append(',');
                b.Append("{\"ad\":\"").Append(c.Name)
                 .Append("\",\"kapsam\":\"").Append(c.Scope == Scope.Host ? "host" : "yerel")
                 .Append("\",\"varsayilan\":").Append(c.DefaultAmount)
                 .Append(",\"en_az\":").Append(c.MinAmount)
                 .Append(",\"en_cok\":").Append(c.MaxAmount)
                 .Append(",\"karsilik\":\"").Append(c.Opposite).Append("\"}");
            }
            // An empty table would still give valid JSON: {"ok":true,"komutlar":[]}.
            return b.Append("]}").ToString();
        }

        /// <summary>
        /// Returns 0 for every command, null included.
        /// </summary>
        public static double PaceSeconds(CommandDef def) => 0;

        /// <summary>Seconds a client waits between sending the same command
        /// to a host of at least <see cref="FastHostVersion"/>.</summary>
        public static double FastHostPaceSeconds(CommandDef def) {
            // Order matters: burst-combined commands get 0.05 before the name switch is reached.
            // Only commands outside any burst mode get the named values. titret is local but has
            // Burst.None, so it gets 0.5; jumpscare is a Host command, so it gets 0.25. Every
            // other non-burst command, such as para_ver, gets 0.1.
            if (def == null) return 0;
            if (BurstOf(def) != Burst.None) return 0.05;
            switch (def.Name) {
                case "titret":   return 0.5;
                case "jumpscare":return 0.25;
                default:         return 0.1;
            }
        }

        /// <summary>
        /// True only for oldur when the caller is neither master nor solo and the host is below
        /// KillHostVersion. For newer hosts, or for a master or solo player, this is false.
        /// </summary>
        public static bool KillOnOwnCharacter(CommandDef def, bool masterOrSolo, string hostVersion)
            => def != null && def.Name == "oldur" && !masterOrSolo
               && !Wire.AtLeast(hostVersion, KillHostVersion);
        /// <summary>
        /// Only oldur, and only while the streamer is alive, counts as killing the streamer.
        /// </summary>
        public static bool KillsStreamer(CommandDef def, bool streamerAlive) =>
            def != null && def.Name == "oldur" && streamerAlive;

        public static double GuestPaceSeconds(CommandDef def, string hostVersion = null)
        {
            // A null def yields 0 rather than throwing, matching the other policy methods.
            if (def == null) return 0;
            // The newer threshold is checked first. A host at FreeHostVersion or above gets no
            // pacing. A host from FastHostVersion up to below FreeHostVersion gets
            // FastHostPaceSeconds. Only older hosts fall through to the fixed rules below.
            if (Wire.AtLeast(hostVersion, FreeHostVersion)) return 0;
            if (Wire.AtLeast(hostVersion, FastHostVersion)) return FastHostPaceSeconds(def);
            // On older hosts jumpscare has its own fixed 4-second pace instead of its 10-second
            // cooldown.
            if (def.Name == "jumpscare") return 4;
            // The cooldown is capped at one second. Example: para_ver has CooldownSeconds 2, so
            // Min(2, 1) = 1; titret has 0.5, so it keeps 0.5.
            return Math.Min(def.CooldownSeconds, 1);
        }

        /// <summary>
        /// Only hasar counts as harmful.
        /// </summary>
        public static bool HarmfulToCharacter(CommandDef def) => def != null && def.Name == "hasar";

        /// <summary>Commands that ask for enemies to exist.</summary>
        public static bool SendsEnemies(CommandDef def) =>
            def != null && (def.Name == "dusman"
                            || def.Name == "jumpscare");

        /// <summary>
        /// Five commands qualify. oldur is a Host command, so Redirectable is false for it and it
        /// does not change WaitsForStreamer. For the local four, it removes hasar, iyilestir,
        /// yuvarla and kalk from the commands that wait.
        /// </summary>
        public static bool NativeForAnyone(CommandDef def)
            => def != null && (def.Name == "hasar" || def.Name == "iyilestir"
                               || def.Name == "yuvarla" || def.Name == "kalk" || def.Name == "oldur");

        /// <summary>Commands that can be aimed at another player but have no
        /// native form for anyone.</summary>
        public static bool WaitsForStreamer(CommandDef def) => Redirectable(def) && !NativeForAnyone(def);

        /// <summary>Local commands that can be aimed at another player.</summary>
        public static bool Redirectable(CommandDef def)
        {
            // Host commands are never redirectable, whatever their name.
            if (def == null || def.Scope != Scope.Local) return false;
            switch (def.Name)
            {
                // Local commands left out of this list, namely aydinlik, karanlik, sakin and
                // titret, return false and so are never aimed at another player.
                case "iyilestir": case "cam_kemik": case "hasar":
                case "kalkan": case "hizlan": case "sincap":
                case "sustur": case "enerji_doldur": case "enerji_bitir":
                case "yavasla": case "yuvarla": case "kalk":
                case "zaman_hizli": case "agir_cekim": case "dev": return true;
                default: return false;
            }
        }

        /// <summary>How several requests for the same command at once are combined.</summary>
        public static Burst BurstOf(CommandDef def)
        {
            // Host commands never combine; they return None here, which also sends them down the
            // name switch in FastHostPaceSeconds.
            if (def == null || def.Scope != Scope.Local) return Burst.None;
            switch (def.Name)
            {
                // Sum adds the amounts of simultaneous requests together; the total can be bounded
                // with SumCap.
                case "iyilestir": case "cam_kemik": case "hasar":
                case "kalkan": case "hizlan": case "sincap":
                case "sustur": case "enerji_doldur": case "yavasla":
                case "yuvarla": case "zaman_hizli": case "agir_cekim":
                case "aydinlik": case "karanlik": case "dev": return Burst.Sum;
                // These three have a MaxAmount of 1 in the table, so repeated requests collapse to
                // a single use.
                case "sakin": case "enerji_bitir": case "kalk": return Burst.Once;
                // titret and all local commands not listed above fall here. This is why titret
                // keeps its own 0.5-second pace in FastHostPaceSeconds.
                default: return Burst.None;
            }
        }

        /// <summary>Cap on the burst total; there is none.</summary>
        public static long SumCap(CommandDef def)
        {
            // Returns int.MaxValue widened to long for any def, null included, so a summed total
            // is bounded only by the int range.
            return int.MaxValue;
        }

        /// <summary>The second a viewer may pick, as (minimum second, maximum
        /// second); (0, 0) when the command takes none.</summary>
        public static (int Min, int Max) SecondRange(CommandDef def)
        {
            // A null def takes no second, the same as most commands.
            if (def == null) return (0, 0);
            // karanlik is the only command that accepts a second, from 1 to 100.
            if (def.Name == "karanlik") return (1, 100);
            return (0, 0);
        }

        /// <summary>Clamps a client-side value to the per-command range;
        /// 0 means "a plain use, no duration" when the command takes none.</summary>
        public static int ClampSecond(CommandDef def, int value)
        {
            // Example: karanlik with 250 gives 100, karanlik with 0 gives 0, and para_ver with 20
            // gives 0 because its range is (0, 0).
            var r = SecondRange(def);
            // This check comes before the clamp, so a zero or negative value is returned as 0
            // rather than raised to the range minimum.
            if (r.Max == 0 || value <= 0) return 0;
            return Math.Max(r.Min, Math.Min(r.Max, value));
        }

        /// <summary>False for an empty setup name or one that contains any of
        /// <see cref="JumpscareSkip"/>.</summary>
        public static bool JumpscareAllowed(string setupName)
        {
            // A null or empty setup name blocks the jumpscare rather than allowing it.
            if (string.IsNullOrEmpty(setupName)) return false;
            foreach (var skip in JumpscareSkip)
                if (setupName.IndexOf(skip, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // The name passed only if no skip entry appeared anywhere in it, ignoring case;
            // matching is by substring, so a longer name that contains an entry is also blocked.
            return true;
        }
    }
}
