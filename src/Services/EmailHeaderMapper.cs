/*
 * Turns a parsed MimeKit message into an EmailItem. MapHeadersOnly fills in the sender, the first
 * To and first Cc addresses, the subject, the date, the attachment count, the folder and the read
 * and starred flags without reading the body. Map fills in the same fields and also the text and
 * HTML bodies and a copy of the headers. Both use the same fallbacks, count attachments with
 * IsAttachmentLikePart and take the folder from FolderDetector, so either path places a message in
 * the same folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeKit;
using MboxToPDF.Models;
namespace MboxToPDF.Services {
    public static class EmailHeaderMapper {
        /// <summary>
        /// Palette indexed by GetAvatarColor, where its length is the divisor.
        /// </summary>
        private static readonly string[] AvatarColors = new[] {
            "#3B82F6","#EF4444","#22C55E","#F59E0B","#8B5CF6","#EC4899",
            "#14B8A6","#F97316","#6366F1","#0EA5E9","#D946EF","#84CC16"
        };

        /// <summary>
        /// Only this mapper sets MessageIndex and IsBodyLoaded. Every call creates a new Guid id,
        /// so mapping the same message twice gives two ids.
        /// </summary>
        public static EmailItem MapHeadersOnly(MimeMessage message, string sourceFilePath, string detectedFormat, int messageIndex) {
            var senderMailbox  = message.From?.Mailboxes?.FirstOrDefault();
            var senderEmail    = senderMailbox?.Address ?? string.Empty;
            // A sender with no display name shows its address as the name.
            var senderName     = string.IsNullOrEmpty(senderMailbox?.Name) ? senderEmail : senderMailbox.Name;
            var recipientMailbox = message.To?.Mailboxes?.FirstOrDefault();
            var ccMailbox      = message.Cc?.Mailboxes?.FirstOrDefault();
            DateTime sentDate;
            // Tries local time first, then UTC, and falls back to DateTime.MinValue if both throw,
            // so an unreadable date never stops the mapping.
            try { sentDate = message.Date.LocalDateTime; } catch {
                try { sentDate = message.Date.UtcDateTime; } catch { sentDate = DateTime.MinValue; }
            }
            bool hasAttachments = false; int attachCount = 0;
            try {
                // If enumerating the body parts throws partway, the count reached so far is kept.
                foreach (var part in message.BodyParts) { if (IsAttachmentLikePart(part)) { hasAttachments = true; attachCount++; } }
            } catch { }
            var folder = FolderDetector.Detect(message, sourceFilePath, detectedFormat);
            return new EmailItem {
                Id = Guid.NewGuid().ToString(), MessageIndex = messageIndex,
                From = senderEmail, FromName = senderName,
                To = recipientMailbox?.Address ?? string.Empty,
                Cc = ccMailbox?.Address ?? string.Empty,
                Subject = !string.IsNullOrWhiteSpace(message.Subject) ? message.Subject.Trim() : "(No Subject)",
                Date = sentDate, FolderName = folder,
                HasAttachments = hasAttachments, AttachmentCount = attachCount,
                AvatarColor = GetAvatarColor(senderEmail),
                IsRead = DetectIsRead(message, detectedFormat),
                IsStarred = DetectIsStarred(message, detectedFormat),
                IsBodyLoaded = false,   // body not yet parsed
            };
        }

        /// <summary>
        /// Does not set MessageIndex or IsBodyLoaded, which keep their EmailItem defaults.
        /// </summary>
        public static EmailItem Map(MimeMessage message, string sourceFilePath, string detectedFormat) {
            var senderMailbox = message.From?.Mailboxes?.FirstOrDefault();
            var senderEmail   = senderMailbox?.Address ?? string.Empty;
            var senderName    = string.IsNullOrEmpty(senderMailbox?.Name) ? senderEmail : senderMailbox.Name;

            var recipientMailbox = message.To?.Mailboxes?.FirstOrDefault();
            var ccMailbox        = message.Cc?.Mailboxes?.FirstOrDefault();

            DateTime sentDate;
            try { sentDate = message.Date.LocalDateTime; } catch {
                try { sentDate = message.Date.UtcDateTime; } catch { sentDate = DateTime.MinValue; }
            }

            var textBody = message.TextBody ?? string.Empty;
            var htmlBody = message.HtmlBody ?? string.Empty;
            // The plain-text body is preferred. Only when it is empty or whitespace is the HTML
            // body stripped of tags and used instead. BodyHtml keeps the raw HTML either way, and
            // EmailTemplateService uses that to choose the plain-text style.
            var body     = !string.IsNullOrWhiteSpace(textBody) ? textBody.Trim() : StripHtml(htmlBody);

            List<MimeEntity> attachments;
            // If enumerating the parts throws, the message is treated as having no attachments.
            try { attachments = message.BodyParts.Where(IsAttachmentLikePart).ToList(); }
            catch { attachments = new List<MimeEntity>(); }

            var folder = FolderDetector.Detect(message, sourceFilePath, detectedFormat);

            var rawHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys ignore case, and a repeated header keeps only its last value; of several
            // Received headers, only the final one survives.
            foreach (var h in message.Headers) rawHeaders[h.Field] = h.Value;

            return new EmailItem {
                Id              = Guid.NewGuid().ToString(),
                From            = senderEmail,
                FromName        = senderName,
                To              = recipientMailbox?.Address ?? string.Empty,
                Cc              = ccMailbox?.Address ?? string.Empty,
                Subject         = !string.IsNullOrWhiteSpace(message.Subject) ? message.Subject.Trim() : "(No Subject)",
                Date            = sentDate,
                Body            = body,
                BodyHtml        = htmlBody,
                FolderName      = folder,
                HasAttachments  = attachments.Count > 0,
                AttachmentCount = attachments.Count,
                AvatarColor     = GetAvatarColor(senderEmail),
                IsRead          = DetectIsRead(message, detectedFormat),
                IsStarred       = DetectIsStarred(message, detectedFormat),
                RawHeaders      = rawHeaders,
            };
        }

        /// <summary>
        /// The same address in any letter case gets the same colour, and an empty address gets the
        /// first colour. Example: a hash of 29 with twelve colours gives index 5, "#EC4899".
        /// </summary>
        private static string GetAvatarColor(string email) {
            if (string.IsNullOrEmpty(email)) return AvatarColors[0];
            int hash = Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(email));
            return AvatarColors[hash % AvatarColors.Length];
        }

        /// <summary>
        /// When X-Mozilla-Status is present and parses as hex, its lowest bit alone decides, so
        /// "0000" means unread even if Status is "RO". Otherwise the message is read when Status
        /// contains R in any case, and unread when there is no such header.
        /// </summary>
        private static bool DetectIsRead(MimeMessage msg, string format) {
            var moz = msg.Headers["X-Mozilla-Status"];
            if (!string.IsNullOrEmpty(moz) && int.TryParse(moz, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int flags)) return (flags & 0x0001) != 0;
            var s = msg.Headers["Status"];
            return !string.IsNullOrEmpty(s) && s.ToUpperInvariant().Contains("R");
        }

        /// <summary>
        /// The checks run in order and the first that applies decides. An attachment disposition
        /// makes a part count. Embedded message parts count only when named. Named text/plain or
        /// text/html parts and inline images are treated as content. Any other named part counts,
        /// such as a named application/pdf part with no disposition.
        /// </summary>
        private static bool IsAttachmentLikePart(MimeEntity entity) {
            if (entity is null) return false;

            // The file name comes from Content-Disposition and falls back to the name parameter of
            // Content-Type.
            var fileName = entity.ContentDisposition?.FileName ?? entity.ContentType?.Name;
            var disposition = entity.ContentDisposition?.Disposition;
            var mimeType = entity.ContentType?.MimeType;

            if (entity.IsAttachment) return true;
            if (string.Equals(disposition, "attachment", StringComparison.OrdinalIgnoreCase)) return true;
            if (entity is MessagePart) return !string.IsNullOrWhiteSpace(fileName);
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            if (string.Equals(mimeType, "text/plain", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mimeType, "text/html", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(disposition, "inline", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(mimeType) &&
                mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return false;

            return true;
        }

        /// <summary>
        /// Starred when X-Gmail-Labels contains "Starred" anywhere, in any case; otherwise starred
        /// when X-Status contains F in any case.
        /// </summary>
        private static bool DetectIsStarred(MimeMessage msg, string format) {
            var gmail = msg.Headers["X-Gmail-Labels"];
            if (!string.IsNullOrEmpty(gmail) && gmail.IndexOf("Starred", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var s = msg.Headers["X-Status"];
            return !string.IsNullOrEmpty(s) && s.ToUpperInvariant().Contains("F");
        }

        /// <summary>
        /// Matches any tag, including tags that span line breaks.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex HtmlTagRegex =
            new System.Text.RegularExpressions.Regex("<[^>]+>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);

        /// <summary>
        /// Tags become spaces so the words on either side stay apart. Only these five named
        /// entities are decoded; all others are left as written.
        /// </summary>
        private static string StripHtml(string html) {
            if (string.IsNullOrEmpty(html)) return string.Empty;
            return HtmlTagRegex.Replace(html, " ")
                .Replace("&nbsp;", " ").Replace("&amp;", "&")
                .Replace("&lt;", "<").Replace("&gt;", ">")
                .Replace("&quot;", "\"").Trim();
        }
    }
}
