/*
 * Picks a folder key such as "inbox", "sent" or "trash" for a message. A known mailbox file name
 * decides first. Next come Gmail labels, then Thunderbird status bits, then spam or deleted
 * markers in the headers, and finally the normalised file name or "inbox". NormalizeCustomKey
 * turns unknown file names and Gmail labels into lowercase keys joined by underscores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using MimeKit;
namespace MboxToPDF.Services {
    public static class FolderDetector {
        public static string Detect(MimeMessage message, string mboxFilePath, string detectedFormat) {
            string? customFromFileName = null;

            // Example: "Sent Mail.mbox" returns "sent" at once and ignores the headers. "All
            // Mail.mbox" maps to "all", falls through to the header checks with no custom name,
            // and ends at "inbox" if none match. An unknown "Client Notes.mbox" keeps
            // "client_notes" as the last fallback.
            if (!string.IsNullOrEmpty(mboxFilePath)) {
                var baseName = Path.GetFileNameWithoutExtension(mboxFilePath).Trim();

                if (FileNameMap.TryGetValue(baseName, out var fileFolder)) {
                    if (fileFolder != "all")
                        return fileFolder;
                }
                else if (!string.IsNullOrWhiteSpace(baseName)) {
                    customFromFileName = NormalizeCustomKey(baseName);
                }
            }

            // 1. X-Gmail-Labels
            var gmailLabels = message.Headers["X-Gmail-Labels"];
            // Any non-empty label header ends detection here, so the later spam and trash checks
            // are never reached for such a message.
            if (!string.IsNullOrEmpty(gmailLabels))
                return MapGmailLabels(gmailLabels);

            // 2. X-Mozilla-Status bitmask (Thunderbird local folders)
            var mozStatus = message.Headers["X-Mozilla-Status"];
            if (!string.IsNullOrEmpty(mozStatus) &&
                int.TryParse(mozStatus, NumberStyles.HexNumber,
                             CultureInfo.InvariantCulture, out int flags))
            {
                // The trash bit is checked before the spam bit, so a message with both goes to
                // trash.
                if ((flags & 0x0200) != 0) return "trash";
                if ((flags & 0x0040) != 0) return "spam";
            }

            // 3. X-Spam-Status (SpamAssassin)
            var spamStatus = message.Headers["X-Spam-Status"];
            if (!string.IsNullOrEmpty(spamStatus) &&
                spamStatus.StartsWith("Yes", StringComparison.OrdinalIgnoreCase))
                return "spam";

            // 4. X-Spam-Flag
            var spamFlag = message.Headers["X-Spam-Flag"];
            if (!string.IsNullOrEmpty(spamFlag) &&
                spamFlag.Trim().Equals("YES", StringComparison.OrdinalIgnoreCase))
                return "spam";

            // 5. X-Status deleted bit
            var xStatus = message.Headers["X-Status"];
            // The match is case-sensitive, so only an uppercase D marks a message as deleted.
            if (!string.IsNullOrEmpty(xStatus) && xStatus.Contains("D"))
                return "trash";

            if (customFromFileName != null)
                return customFromFileName;
            return "inbox";
        }

        /// <summary>
        /// Letters and digits are lowercased; spaces, hyphens, underscores and dots become
        /// underscores; everything else is dropped. Edge underscores are trimmed and runs are
        /// collapsed. Example: "Work - Q3 Reports" gives "work_q3_reports". A name with no letters
        /// or digits gives "inbox".
        /// </summary>
        private static string NormalizeCustomKey(string name) {
            if (string.IsNullOrWhiteSpace(name))
                return "inbox";

            var sb = new StringBuilder();
            foreach (var ch in name) {
                if (char.IsLetterOrDigit(ch)) {
                    sb.Append(char.ToLowerInvariant(ch));
                    continue;
                }

                if (ch is ' ' or '-' or '_' or '.') {
                    sb.Append('_');
                }
            }

            var normalized = sb.ToString().Trim('_');
            while (normalized.Contains("__"))
                normalized = normalized.Replace("__", "_");

            return string.IsNullOrWhiteSpace(normalized) ? "inbox" : normalized;
        }

        /// <summary>
        /// Matched, ignoring case, against the file name without its last extension. The "all"
        /// value is a marker meaning the name alone decides no folder.
        /// </summary>
        private static readonly Dictionary<string, string> FileNameMap =
            new(StringComparer.OrdinalIgnoreCase)
            {
                { "inbox", "inbox" }, { "inbox.mbox", "inbox" },
                { "sent", "sent" }, { "sent mail", "sent" }, { "sent messages", "sent" },
                { "sent.mbox", "sent" }, { "outbox", "sent" },
                { "drafts", "drafts" }, { "draft", "drafts" }, { "drafts.mbox", "drafts" },
                { "spam", "spam" }, { "junk", "spam" }, { "junk mail", "spam" },
                { "junk e-mail", "spam" }, { "bulk mail", "spam" },
                { "trash", "trash" }, { "deleted", "trash" }, { "deleted messages", "trash" },
                { "deleted items", "trash" }, { "bin", "trash" }, { "trash.mbox", "trash" },
                { "important", "important" }, { "starred", "starred" },
                { "all mail", "all" }, { "all mail.mbox", "all" },
                { "archive", "inbox" }
            };

        /// <summary>
        /// Order sets priority: the first entry found among the labels wins, whatever order the
        /// labels appear in the header.
        /// </summary>
        private static readonly (string Label, string Folder)[] GmailLabelMap = {
            ("trash",     "trash"),
            ("spam",      "spam"),
            ("drafts",    "drafts"),
            ("draft",     "drafts"),
            ("sent mail", "sent"),
            ("sent",      "sent"),
            ("starred",   "starred"),
            ("important", "important"),
            ("inbox",     "inbox"),
        };

        /// <summary>
        /// Example: "Inbox,Starred,Important" gives "starred". "Work/Clients" with no known label
        /// gives "workclients", taken from the first label. A header of only commas gives "inbox".
        /// </summary>
        private static string MapGmailLabels(string raw) {
            var labels = raw.Split(',').Select(l => l.Trim())
                            .Where(l => !string.IsNullOrWhiteSpace(l))
                            .ToList();

            if (labels.Count == 0)
                return "inbox";

            var labelSet = labels
                .Select(l => l.ToLowerInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var (label, folder) in GmailLabelMap)
            {
                if (labelSet.Contains(label)) return folder;
            }

            return NormalizeCustomKey(labels[0]);
        }
    }
}
