/*
 * Keeps an integer count per mbox file path in a small JSON file under the user's application-data
 * folder. Load and Save each read the whole file, and Save then rewrites it with the one entry
 * changed. Paths are stored as hashes, and read or write errors are swallowed, with Load reporting
 * 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MboxToPDF.Services {
    internal static class FreeUsageStore {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MboxToPDF", "free_usage.json");

        /// <summary>
        /// Returns 0 for an unknown path, a missing file or any failure.
        /// </summary>
        public static int Load(string mboxPath) {
            try {
                var map = ReadAll();
                var key = Hash(mboxPath);
                return map.TryGetValue(key, out var n) ? n : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// On failure the file is left unchanged.
        /// </summary>
        public static void Save(string mboxPath, int count) {
            try {
                var map = ReadAll();
                map[Hash(mboxPath)] = count;
                WriteAll(map);
            }
            catch { }
        }

        // ── helpers ───────────────────────────────────────────────────────────────
        private static string Hash(string path) {
            // The path is lowercased and trimmed before hashing, so "C:\Mail\A.mbox" and
            // "c:\mail\a.mbox" share one key. The result is 32 uppercase hex characters with no
            // separators.
            using var md5 = MD5.Create();
            return BitConverter
                .ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(path.ToLowerInvariant().Trim())))
                .Replace("-", string.Empty);
        }

        private static Dictionary<string, int> ReadAll() {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            if (!File.Exists(FilePath)) return map;
            var raw = File.ReadAllText(FilePath);
            // Relies on WriteAll's flat layout: hex keys hold no comma or colon, so splitting on
            // both is enough. Pairs that do not split into two parts, or whose value is not an
            // integer, are skipped.
            raw = raw.Trim().Trim('{', '}');
            if (string.IsNullOrWhiteSpace(raw)) return map;
            foreach (var pair in raw.Split(',')) {
                var kv = pair.Trim().Split(':');
                if (kv.Length == 2) {
                    var key = kv[0].Trim().Trim('"');
                    if (int.TryParse(kv[1].Trim(), out var val))
                        map[key] = val;
                }
            }
            return map;
        }

        private static void WriteAll(Dictionary<string, int> map) {
            // Creates the MboxToPDF folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in map) {
                if (!first) sb.Append(',');
                sb.Append($"\"{kv.Key}\":{kv.Value}");
                first = false;
            }
            sb.Append('}');
            File.WriteAllText(FilePath, sb.ToString());
        }
    }
}
