/*
 * Persists the progress of a conversion run as one small JSON file per checkpoint under the user's
 * application-data folder, so that a run can be found again later. Begin writes the first file and
 * returns its id. MarkSuccess, MarkFailed and Complete each reload that file, change it and
 * rewrite it whole. FindIncomplete scans the folder for a run still in progress. Serialize and
 * Deserialize are a matched pair: the reader looks for the exact key spacing, quoting and line
 * layout the writer produces, so a change to one needs the same change in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MboxToPDF.Models;
namespace MboxToPDF.Services {
    public class ConversionCheckpointService : IConversionCheckpointService {
        /// <summary>
        /// Shared by every instance; Save and FindIncomplete assume the folder exists, which the
        /// constructor ensures.
        /// </summary>
        private static readonly string CheckpointDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MboxToPDF", "Checkpoints");

        /// <summary>
        /// Creating the folder up front lets Save write without checking, and keeps
        /// Directory.GetFiles in FindIncomplete from throwing a DirectoryNotFoundException on a
        /// first run.
        /// </summary>
        public ConversionCheckpointService() => Directory.CreateDirectory(CheckpointDir);

        /// <summary>
        /// Only the count of emails is stored, not the emails themselves. The id is read from the
        /// new ConversionCheckpoint and also names its file.
        /// </summary>
        public string Begin(string mboxFilePath, string outputFolder, string namingFormat, IReadOnlyList<EmailItem> emails) {
            var cp = new ConversionCheckpoint {
                MboxFilePath = mboxFilePath, OutputFolder = outputFolder, NamingFormat = namingFormat,
                TotalEmails = emails.Count, StartedAt = DateTime.Now, Status = CheckpointStatus.InProgress
            };
            Save(cp);
            return cp.Id;
        }

        /// <summary>
        /// Entries are keyed by message index, so marking the same index twice keeps the later
        /// output path. A null path is stored as an empty string. If the checkpoint file is missing
        /// or unreadable, the update is dropped without any error.
        /// </summary>
        public void MarkSuccess(string id, int messageIndex, string outputPath) {
            var cp = Load(id);
            if (cp == null) return;
            cp.Succeeded[messageIndex] = outputPath ?? string.Empty;
            cp.Failed.Remove(messageIndex);   // clear any previous failure on retry
            Save(cp);
        }
        /// <summary>
        /// Overwrites any earlier error for the index, and a null error is stored as "Unknown
        /// error". An entry for the same index in Succeeded is left as it is.
        /// </summary>
        public void MarkFailed(string id, int messageIndex, string error) {
            var cp = Load(id);
            if (cp == null) return;
            cp.Failed[messageIndex] = error ?? "Unknown error";
            Save(cp);
        }
        /// <summary>
        /// A completed checkpoint stays on disk, where FindIncomplete skips it; only Delete removes
        /// the file.
        /// </summary>
        public void Complete(string id) {
            var cp = Load(id);
            if (cp == null) return;
            cp.Status = CheckpointStatus.Completed; cp.CompletedAt = DateTime.Now; Save(cp);
        }

        /// <summary>
        /// Returns the first matching checkpoint in whatever order the directory listing yields, so
        /// when several runs are in progress the choice does not follow start time. Files that fail
        /// to read or parse are skipped.
        /// </summary>
        public ConversionCheckpoint FindIncomplete() {
            foreach (var f in Directory.GetFiles(CheckpointDir, "*.checkpoint.json")) {
                try {
                    var cp = Deserialize(File.ReadAllText(f, Encoding.UTF8));
                    if (cp != null && cp.Status == CheckpointStatus.InProgress && !string.IsNullOrEmpty(cp.MboxFilePath))
                        return cp;
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// Any read or parse error returns null, the same as a missing file, so callers cannot tell
        /// the two cases apart.
        /// </summary>
        public ConversionCheckpoint Load(string id) {
            var path = GetPath(id);
            if (!File.Exists(path)) return null;
            try { return Deserialize(File.ReadAllText(path, Encoding.UTF8)); }
            catch { return null; }
        }

        public void Delete(string id) {
            var path = GetPath(id);
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Rewrites the whole file on every call, so each per-message mark costs a full read and
        /// write of the checkpoint.
        /// </summary>
        private void Save(ConversionCheckpoint cp) =>
            File.WriteAllText(GetPath(cp.Id), Serialize(cp), Encoding.UTF8);

        private static string GetPath(string id) => Path.Combine(CheckpointDir, id + ".checkpoint.json");

        /// <summary>
        /// Keys are written as "Key": with a single space, strings are escaped by Esc, dates use
        /// the round-trip "O" format and the status is written as its enum name. An unset
        /// CompletedAt is written as bare null, which ExtractString does not match, so it stays
        /// unset on reload.
        /// </summary>
        private static string Serialize(ConversionCheckpoint cp) {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"  \"Id\": \"{Esc(cp.Id)}\",");
            sb.AppendLine($"  \"MboxFilePath\": \"{Esc(cp.MboxFilePath)}\",");
            sb.AppendLine($"  \"OutputFolder\": \"{Esc(cp.OutputFolder)}\",");
            sb.AppendLine($"  \"NamingFormat\": \"{Esc(cp.NamingFormat)}\",");
            sb.AppendLine($"  \"TotalEmails\": {cp.TotalEmails},");
            sb.AppendLine($"  \"StartedAt\": \"{cp.StartedAt:O}\",");
            sb.AppendLine($"  \"CompletedAt\": {(cp.CompletedAt.HasValue ? $"\"{cp.CompletedAt:O}\"" : "null")},");
            sb.AppendLine($"  \"Status\": \"{cp.Status}\",");
            sb.AppendLine("  \"Succeeded\": {");
            // Each entry goes on its own line so that ExtractIntStringDict can read the section
            // line by line. An empty dictionary leaves a blank line, which the reader skips.
            sb.AppendLine(string.Join(",\n", cp.Succeeded.Select(kv => $"    \"{kv.Key}\": \"{Esc(kv.Value)}\"")));
            // This brace, like the one closing Failed, is indented by exactly two spaces after a
            // line break; that is the end marker ExtractIntStringDict searches for.
            sb.AppendLine("  },");
            sb.AppendLine("  \"Failed\": {");
            sb.AppendLine(string.Join(",\n", cp.Failed.Select(kv => $"    \"{kv.Key}\": \"{Esc(kv.Value)}\"")));
            sb.AppendLine("  }");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Numbers, dates or a status that are missing or fail to parse keep the defaults of a new
        /// ConversionCheckpoint. String fields that were null when saved come back as empty
        /// strings, because Esc writes null as "".
        /// </summary>
        private static ConversionCheckpoint Deserialize(string json) {
            var cp = new ConversionCheckpoint();
            cp.Id = ExtractString(json, "Id");
            cp.MboxFilePath = ExtractString(json, "MboxFilePath");
            cp.OutputFolder = ExtractString(json, "OutputFolder");
            cp.NamingFormat = ExtractString(json, "NamingFormat");
            cp.TotalEmails = int.TryParse(ExtractRaw(json, "TotalEmails"), out var tot) ? tot : 0;
            if (DateTime.TryParse(ExtractString(json, "StartedAt"), out var sa)) cp.StartedAt = sa;
            if (DateTime.TryParse(ExtractString(json, "CompletedAt"), out var ca)) cp.CompletedAt = ca;
            if (Enum.TryParse<CheckpointStatus>(ExtractString(json, "Status"), out var st)) cp.Status = st;
            cp.Succeeded = ExtractIntStringDict(json, "Succeeded");
            cp.Failed = ExtractIntStringDict(json, "Failed");
            return cp;
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for quotes and line breaks are
        /// not doubled again. Example: a"b\c is written as a\"b\\c.
        /// </summary>
        private static string Esc(string s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"")
                                                   .Replace("\r", "\\r").Replace("\n", "\\n") ?? "";

        /// <summary>
        /// Reverses Esc: \r and \n become line breaks, and any other escaped character is kept as
        /// is, so \\ gives \ and \" gives ". A lone backslash at the very end is kept.
        /// </summary>
        private static string Unesc(string s) {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                if (ch == '\\' && i + 1 < s.Length) {
                    char nx = s[++i];
                    sb.Append(nx == 'r' ? '\r' : nx == 'n' ? '\n' : nx);
                } else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when the key is absent, when its value is not a quoted string, or when no
        /// closing quote is found.
        /// </summary>
        private static string ExtractString(string json, string key) {
            string pat = $"\"{key}\": \"";
            int idx = json.IndexOf(pat, StringComparison.Ordinal);
            if (idx < 0) return null;
            idx += pat.Length;
            // The value ends at the first quote that Esc did not escape.
            int end = idx;
            while (end < json.Length && json[end] != '"') end += json[end] == '\\' ? 2 : 1;
            // Example: for "MboxFilePath": "C:\\a\"b", the scan steps over \\ and \", stops at the
            // last quote, and Unesc gives C:\a"b.
            return end >= json.Length ? null : Unesc(json.Substring(idx, end - idx));
        }

        /// <summary>
        /// Reads an unquoted value up to the next comma or line end. For TotalEmails, a value that
        /// is not a number makes Deserialize fall back to 0.
        /// </summary>
        private static string ExtractRaw(string json, string key) {
            string pat = $"\"{key}\": ";
            int idx = json.IndexOf(pat, StringComparison.Ordinal);
            if (idx < 0) return null;
            idx += pat.Length;
            int end = idx;
            while (end < json.Length && json[end] != ',' && json[end] != '\n') end++;
            return json.Substring(idx, end - idx).Trim();
        }

        /// <summary>
        /// Reads from the opening brace to the closing brace on its own line, so a brace inside a
        /// value does not end it. Entries whose key is not an integer are dropped. The value is
        /// rejoined after the first colon so Windows paths survive; "3": "C:\\out\\a.pdf" gives
        /// 3 → C:\out\a.pdf.
        /// </summary>
        private static Dictionary<int, string> ExtractIntStringDict(string json, string key) {
            // An empty dictionary is returned when either the section header or its end marker is
            // missing.
            var d = new Dictionary<int, string>();
            string pat = $"\"{key}\": {{";
            int si = json.IndexOf(pat, StringComparison.Ordinal);
            if (si < 0) return d;
            si += pat.Length;
            // The search starts after this section's own header, so the end marker of an earlier
            // section is not taken for this one.
            int ei = json.IndexOf("\n  }", si, StringComparison.Ordinal);
            if (ei < 0) return d;
            foreach (var line in json.Substring(si, ei - si).Split('\n')) {
                // With Windows line endings each line keeps a trailing carriage return. Trim
                // removes it, together with the indent, before the trailing comma is cut off.
                var t = line.Trim().TrimEnd(',');
                if (!t.StartsWith("\"")) continue;
                var parts = t.Split(':');
                if (parts.Length < 2) continue;
                var ks = parts[0].Trim().Trim('"');
                // Trim('"') strips the surrounding quotes. If a key appears twice, the later line
                // overwrites the earlier one.
                var vs = string.Join(":", parts.Skip(1)).Trim().Trim('"');
                if (int.TryParse(ks, out int kn)) d[kn] = Unesc(vs);
            }
            return d;
        }
    }
}
