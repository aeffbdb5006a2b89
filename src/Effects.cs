/*
 * Sends a command to either the host or the local effect handlers according to its scope, and
 * reports whether a generated level is running.
 */
using BradeVan.Core;
using System.Collections.Generic;

namespace BradeVan
{
    internal static class Effects
    {
        public static bool LevelReady()
        {
            return SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
        }

        public static string Run(CommandDef def, int amount, int actor, IList<int> parts = null, int second = 0)
        {
            EffectsLocal.LabelOverride = null;
            // Any scope other than Local goes to the host handler, which is not given parts or
            // second.
            if (def.Scope != Scope.Local) return EffectsHost.Run(def.Name, amount, actor);
            return EffectsLocal.Run(def.Name, amount, parts, second);
        }
    }
}
