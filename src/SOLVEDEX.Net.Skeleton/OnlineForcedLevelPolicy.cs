using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Client-local selection of one fixed live level. This is deliberately a
    /// pure scene resolver, not a UI list and not lobby/session data: lobby
    /// bootstrap remains authoritative for the number of actors, and the server
    /// rejects any per-actor gameplay setup mismatch.
    /// </summary>
    public static class OnlineForcedLevelPolicy
    {
        public const int MaximumRequestLength = 260;
        private const string SceneExtension = ".unity";

        public static string NormalizeRequest(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Outer whitespace goes first, then all leading and trailing quote marks, then
            // whitespace that sat inside them, so `  "Levels/Arena.unity" ` becomes
            // `Levels/Arena.unity`.
            string trimmed = raw.Trim().Trim('"', '\'').Trim();
            // Null means no request, and Matches then always returns false.
            if (trimmed.Length == 0 || trimmed.Length > MaximumRequestLength) return null;
            return trimmed;
        }

        public static bool Matches(string normalizedRequest, string label, string path)
        {
            if (string.IsNullOrEmpty(normalizedRequest)) return false;
            // A label match wins outright, compared case-insensitively without slash or extension
            // handling.
            if (!string.IsNullOrEmpty(label) && string.Equals(normalizedRequest, label, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrEmpty(path)) return false;
            return string.Equals(CanonicalPath(normalizedRequest), CanonicalPath(path), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes `Scenes\Arena.unity` and `scenes/arena` compare equal: backslashes become slashes
        /// and one trailing .unity is dropped.
        /// </summary>
        private static string CanonicalPath(string value)
        {
            string slashNormalized = value.Replace('\\', '/');
            return slashNormalized.EndsWith(SceneExtension, StringComparison.OrdinalIgnoreCase)
                ? slashNormalized.Substring(0, slashNormalized.Length - SceneExtension.Length)
                : slashNormalized;
        }
    }
}
