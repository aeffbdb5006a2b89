using System;
using System.Linq;
using System.IO;

namespace BradeVan.Core
{
    public static class Presence
    {
        public const string RunningFileName = "calisan.json";
        public const string SecretFileName = "anahtar.txt";

        // Under the player's own profile rather than a drive root.
        public static string Dir(string localAppData)
        {
            // A null base becomes "", which makes this a relative path.
            return Path.Combine(localAppData ?? "", "Peltelix", "repo");
        }

        // Classifies a mod's install by where it lives: a mod manager profile, the
        // game folder, or something else.
        public static string Source(string bepInExRoot)
        {
            if (string.IsNullOrEmpty(bepInExRoot)) return "baska";
            // Separators are normalised to backslashes and a trailing one is dropped before
            // splitting.
            var full = bepInExRoot.Replace('/', '\\').TrimEnd('\\');
            var parts = full.Split('\\');
            // Scans from the right for the segment after "profiles", never taking the last segment
            // itself. "…\r2modman\…\profiles\Default\BepInEx" gives "r2modman:Default".
            for (var i = parts.Length - 2; i >= 1; i--)
                if (parts[i - 1].Equals("profiles", StringComparison.OrdinalIgnoreCase))
                {
                    var profile = parts[i];
                    var lower = full.ToLowerInvariant();
                    // Order matters: the longer names are tested before the short "gale", which
                    // could occur inside other words.
                    var kind = lower.Contains("thunderstore mod manager") ? "thunderstore"
                        : lower.Contains("r2modman") ? "r2modman"
                        : lower.Contains("gale") ? "gale"
                        : "profil";
                    return kind + ":" + profile;
                }
            var driveRoot = Path.GetDirectoryName(full) ?? "";
            var baseName = parts.Length >= 2 ? parts[parts.Length - 2] : "";
            // The install counts as the game's own if REPO.exe sits beside the BepInEx folder or
            // that folder's parent is named REPO.
            return File.Exists(Path.Combine(driveRoot, "REPO.exe"))
                || baseName.Equals("REPO", StringComparison.OrdinalIgnoreCase) ? "oyun" : "baska";
        }

        // The one announcement this client makes about itself, on every launch.
        public static string RunningJson(int pid, int port, string version, string dll, string bepInExRoot, long startedUnix)
        {
            // Strings pass through Json.Esc and numbers are written bare.
            return "{\"pid\":" + pid + ",\"port\":" + port + ",\"surum\":\"" + Json.Esc(version) + "\""
                + ",\"kaynak\":\"" + Json.Esc(Source(bepInExRoot)) + "\""
                + ",\"bepinex\":\"" + Json.Esc(bepInExRoot) + "\"" + ",\"dll\":\"" + Json.Esc(dll) + "\""
                + ",\"baslangic\":" + startedUnix + "}";
        }

        // The environment variable outranks the config, which outranks the saved
        // file; an empty value means no key.
        public static string PickSecret(string env, string config, string fileText)
        {
            // Whitespace-only counts as absent. The value chosen is trimmed.
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            if (!string.IsNullOrWhiteSpace(config)) return config.Trim();
            if (!string.IsNullOrWhiteSpace(fileText)) return fileText.Trim();
            return "";
        }
    }
}
