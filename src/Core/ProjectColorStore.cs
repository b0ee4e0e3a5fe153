using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ScanToTopo.Core
{
    /// <summary>
    /// Stores one "title=hex" line per document in the user's roaming AppData folder, cached in
    /// memory after the first read.
    /// </summary>
    public static class ProjectColorStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ScanToTopo_ProjectColors.txt");

        private static Dictionary<string, string>? _cache;

        private static void EnsureLoaded()
        {
            if (_cache != null) return;
            // Titles are matched case-insensitively, so "Site" and "SITE" share one colour.
            _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int sep = line.IndexOf('=');
                        // The split is at the first '=', so the value may itself contain '='.
                        // Lines with no key (sep <= 0) are ignored. For a duplicate title, the
                        // later line wins.
                        if (sep > 0) _cache[line.Substring(0, sep)] = line.Substring(sep + 1);
                    }
                }
            }
            catch { }
        }

        private static void Save()
        {
            try
            {
                var lines = _cache!.Select(kv => kv.Key + "=" + kv.Value);
                File.WriteAllLines(FilePath, lines);
            }
            catch { }
        }

        /// <summary>
        /// Existing colours are never reassigned. A new title takes the first palette colour not
        /// already used by any title.
        /// </summary>
        public static string GetOrAssignColor(string docTitle)
        {
            EnsureLoaded();
            if (_cache!.TryGetValue(docTitle, out var existing)) return existing;

            var used = new HashSet<string>(_cache.Values, StringComparer.OrdinalIgnoreCase);
            string color = ColorPalette.Colors.FirstOrDefault(c => !used.Contains(c.Hex)).Hex
                           ?? ColorPalette.Colors[_cache.Count % ColorPalette.Colors.Count].Hex;

            _cache[docTitle] = color;
            // Every new assignment rewrites the whole file, and write errors are ignored.
            Save();
            return color;
        }

        public static void SetColor(string docTitle, string hex)
        {
            EnsureLoaded();
            _cache![docTitle] = hex;
            Save();
        }
    }
}
