/*
 * Keeps one process-wide, case-insensitive set of target keys marked as direct, and stores it in
 * app preferences as a sorted, newline-joined list. Keys are trimmed and lowercased before every
 * lookup or insert. The set is loaded lazily on first use under a single lock, and each newly
 * added key rewrites the whole stored list.
 */
using Microsoft.Maui.Storage;

namespace pl.elmetix.MyDeskViewerA
{
    internal static class SessionRouteHistory
    {
        private const string PreferenceKey = "direct-route-targets-v1";
        private static readonly object SyncRoot = new();
        /// <summary>
        /// This is null until the first call, when EnsureLoaded fills it once; every access goes
        /// through SyncRoot.
        /// </summary>
        private static HashSet<string> _knownDirectTargets;

        public static bool IsKnownDirect(string targetKey)
        {
            string key = Normalize(targetKey);
            // Null or blank keys normalize to empty and are never stored, so they always report
            // false.
            if (key.Length == 0)
                return false;

            lock (SyncRoot)
            {
                EnsureLoaded();
                return _knownDirectTargets.Contains(key);
            }
        }

        public static void MarkKnownDirect(string targetKey)
        {
            string key = Normalize(targetKey);
            if (key.Length == 0)
                return;

            lock (SyncRoot)
            {
                EnsureLoaded();
                // Add returns false for a key that is already known, which skips rewriting the
                // preferences.
                if (!_knownDirectTargets.Add(key))
                    return;

                try
                {
                    Preferences.Default.Set(PreferenceKey, string.Join("\n", _knownDirectTargets.OrderBy(x => x)));
                }
                catch
                {
                    // Preferences are an optimization only. A failed write must never
                    // interrupt an otherwise successful remote session.
                }
            }
        }

        private static void EnsureLoaded()
        {
            if (_knownDirectTargets != null)
                return;

            // The set is assigned before the read, so a failed or corrupt read leaves it empty for
            // the rest of the process instead of being retried on each call.
            _knownDirectTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string raw = Preferences.Default.Get(PreferenceKey, string.Empty);
                foreach (string item in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    string key = Normalize(item);
                    if (key.Length > 0)
                        _knownDirectTargets.Add(key);
                }
            }
            catch
            {
            }
        }

        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant();
        }
    }
}
