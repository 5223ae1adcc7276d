/*
 * Reads an mbox file with MimeKit in several passes that share one numbering of messages.
 * ParseInternal does a header-only scan that builds the email list, per-folder counts, the
 * detected format and per-message errors. Bodies and attachments are filled in later by rescanning
 * from the start and matching each message's position to EmailItem.MessageIndex. That rescan is
 * done for one email, for a batch, or for a batch converted to PDF one email at a time as each is
 * reached. Every scan counts a message that fails to parse, which keeps positions aligned across
 * passes, and each public method runs its scan on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using MboxToPDF.Models;
using MimeKit;

namespace MboxToPDF.Services
{
    public class MboxParserService : IMboxParserService
    {
        /// <summary>
        /// The header scan reports progress once per this many counted messages, failed ones
        /// included; for example, it reports after the 100th and the 200th.
        /// </summary>
        private const int ProgressInterval = 100;

        // ── Public API ────────────────────────────────────────────────────────

        public Task<ParseResult> ParseAsync(
            string filePath,
            IProgress<ParseProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Because the token is also passed to Task.Run, a token that is already cancelled
            // before the task starts yields a cancelled task instead of a ParseResult.
            return Task.Run(() => ParseInternal(filePath, progress, cancellationToken), cancellationToken);
        }

        public Task LoadEmailBodyAsync(string filePath, EmailItem email, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => LoadBodyInternal(filePath, email, cancellationToken), cancellationToken);
        }

        public Task LoadBodyBatchAsync(string filePath, IReadOnlyList<EmailItem> emails, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => LoadBodyBatchInternal(filePath, emails, cancellationToken), cancellationToken);
        }

        public Task StreamingBatchConvertAsync(
            string filePath,
            IReadOnlyList<EmailItem> emailsToConvert,
            Func<EmailItem, Task<PdfConversionResult>> convertFunc,
            Action<BatchItemResult> onEmailConverted,
            IProgress<BatchConversionProgress> progress,
            CancellationToken cancellationToken)
        {
            return Task.Run(() => StreamingBatchInternal(
                filePath, emailsToConvert, convertFunc, onEmailConverted, progress, cancellationToken),
                cancellationToken);
        }

        // ── ParseInternal ─────────────────────────────────────────────────────

        private ParseResult ParseInternal(string filePath, IProgress<ParseProgress>? progress, CancellationToken ct)
        {
            var result = new ParseResult { SourceFilePath = filePath, Errors = new List<string>() };
            var sw = Stopwatch.StartNew();

            try
            {
                if (!File.Exists(filePath))
                    throw new FileNotFoundException("MBOX file not found.", filePath);

                using var stream = OpenStream(filePath);
                // With persistent set to false, MimeKit loads part content into memory instead of
                // referring back into the stream, so parsed messages do not depend on the stream
                // that is disposed when the method ends.
                var parser = new MimeParser(stream, MimeFormat.Mbox, persistent: false);

                string? detectedFormat = null;
                int index = 0;

                while (!parser.IsEndOfStream)
                {
                    // Cancellation is checked only between messages; ParseMessage receives
                    // CancellationToken.None, so a message that has started is parsed to
                    // completion.
                    ct.ThrowIfCancellationRequested();

                    MimeMessage? msg = null;
                    try
                    {
                        msg = parser.ParseMessage(CancellationToken.None);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A message that fails to parse still uses up an index, so MessageIndex
                        // values match the positions the body loaders count later.
                        result.Errors.Add($"[Message {index + 1}] Parse error — {ex.Message}");
                        index++;
                        continue;
                    }

                    // A null message ends the scan without advancing the index.
                    if (msg == null) break;

                    // Detect format on first message
                    detectedFormat ??= DetectFormat(msg, filePath);

                    EmailItem email;
                    try
                    {
                        // The format found from the first successfully parsed message is stamped
                        // on every mapped email.
                        email = EmailHeaderMapper.MapHeadersOnly(msg, filePath, detectedFormat ?? "Generic", index);
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"[Message {index + 1}] Mapping error — {ex.Message}");
                        index++;
                        continue;
                    }

                    result.Emails.Add(email);

                    // Emails with no folder are counted under "inbox". TryGetValue leaves cnt at 0
                    // for a folder not yet seen, so the first email in a folder stores 1.
                    var folder = email.FolderName ?? "inbox";
                    result.FolderCounts.TryGetValue(folder, out int cnt);
                    result.FolderCounts[folder] = cnt + 1;

                    index++;
                    if (index % ProgressInterval == 0)
                    {
                        progress?.Report(new ParseProgress
                        {
                            EmailsProcessed = index,
                            StatusMessage = $"Scanning… {index} emails"
                        });
                    }
                }

                // The "all" total counts only mapped emails, not skipped messages; for example,
                // 500 messages with 3 parse errors give 497.
                result.FolderCounts["all"] = result.Emails.Count;
                result.DetectedFormat = detectedFormat ?? "Generic";
                result.Success = true;
            }
            catch (OperationCanceledException)
            {
                result.Success = false;
                result.ErrorMessage = "Scanning cancelled.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            sw.Stop();
            result.ParseDuration = sw.Elapsed;

            // A final report is sent on every path, carrying either the summary or the error text.
            progress?.Report(new ParseProgress
            {
                EmailsProcessed = result.Emails.Count,
                StatusMessage = result.Success
                    ? $"Loaded {result.Emails.Count} emails in {sw.Elapsed.TotalSeconds:F1}s"
                    : "Error: " + result.ErrorMessage
            });

            return result;
        }

        // ── LoadBodyInternal (single email) ───────────────────────────────────

        private static void LoadBodyInternal(string filePath, EmailItem? email, CancellationToken ct)
        {
            // The rescan is skipped when the body is present and the attachments need no reload; a
            // null email is ignored.
            if (email == null || (email.IsBodyLoaded && !NeedsAttachmentLoad(email))) return;

            using var stream = OpenStream(filePath);
            var parser = new MimeParser(stream, MimeFormat.Mbox, persistent: false);

            int targetIndex = email.MessageIndex;
            int currentIndex = 0;

            while (!parser.IsEndOfStream)
            {
                ct.ThrowIfCancellationRequested();

                MimeMessage? msg;
                // A parse failure advances currentIndex exactly as the header scan did, which
                // keeps the target position aligned.
                try { msg = parser.ParseMessage(CancellationToken.None); }
                catch { currentIndex++; continue; }

                if (msg == null) break;

                // Only this single-email path keeps raw headers. If MessageIndex lies past the
                // last message, the loop reaches the end and leaves the email unchanged.
                if (currentIndex == targetIndex)
                {
                    PopulateEmailFromMessage(email, msg, includeRawHeaders: true);
                    return;
                }

                currentIndex++;
            }
        }

        // ── BatchBodyInternal ─────────────────────────────────────────────────

        private static void LoadBodyBatchInternal(
            string filePath,
            IReadOnlyList<EmailItem> emails,
            CancellationToken ct)
        {
            // Build a dict: messageIndex → EmailItem (only unloaded ones)
            var targets = new Dictionary<int, EmailItem>();
            // Emails that need no work are left out, and a repeated MessageIndex keeps only the
            // last item that has it.
            foreach (var em in emails)
                if (!em.IsBodyLoaded || NeedsAttachmentLoad(em))
                    targets[em.MessageIndex] = em;

            if (targets.Count == 0) return;

            using var stream = OpenStream(filePath);
            var parser = new MimeParser(stream, MimeFormat.Mbox, persistent: false);

            int currentIndex = 0;
            // Each target is removed once it is populated, so the scan stops at the last wanted
            // message instead of reading the rest of the file.
            while (!parser.IsEndOfStream && targets.Count > 0)
            {
                ct.ThrowIfCancellationRequested();

                MimeMessage? msg;
                try { msg = parser.ParseMessage(CancellationToken.None); }
                catch (OperationCanceledException) { throw; }
                catch { currentIndex++; continue; }

                if (msg == null) break;

                if (targets.TryGetValue(currentIndex, out var email))
                {
                    PopulateEmailFromMessage(email, msg, includeRawHeaders: false);
                    targets.Remove(currentIndex);
                }

                currentIndex++;
            }
        }

        // ── StreamingBatchInternal ────────────────────────────────────────────

        private static void StreamingBatchInternal(
            string filePath,
            IReadOnlyList<EmailItem> emailsToConvert,
            Func<EmailItem, Task<PdfConversionResult>> convertFunc,
            Action<BatchItemResult>? onEmailConverted,
            IProgress<BatchConversionProgress>? progress,
            CancellationToken ct)
        {
            // Dictionary: messageIndex → emailItem
            var targets = new Dictionary<int, EmailItem>();
            // Each listed email is converted whether or not its body was already loaded. A
            // repeated MessageIndex keeps the last item, while total still counts the whole list.
            foreach (var em in emailsToConvert)
                targets[em.MessageIndex] = em;

            int total = emailsToConvert.Count;
            int done = 0, failed = 0;

            using var stream = OpenStream(filePath);
            var parser = new MimeParser(stream, MimeFormat.Mbox, persistent: false);

            int currentIndex = 0;
            // Targets are not removed here, so the scan reads on to the end of the stream even
            // after the last target has been handled.
            while (!parser.IsEndOfStream)
            {
                ct.ThrowIfCancellationRequested();

                MimeMessage? msg;
                try { msg = parser.ParseMessage(CancellationToken.None); }
                catch (OperationCanceledException) { throw; }
                catch { currentIndex++; continue; }

                if (msg == null) break;

                if (targets.TryGetValue(currentIndex, out var email))
                {
                    // Populate this email's body from the current message
                    PopulateEmailFromMessage(email, msg, includeRawHeaders: false);

                    // Convert synchronously (background thread — sync is correct here)
                    PdfConversionResult? convResult = null;
                    try
                    {
                        // The conversion is awaited by blocking this pool thread, so emails are
                        // converted one at a time in file order. Any exception, including a
                        // cancellation thrown by the conversion, becomes a failed result instead
                        // of ending the batch.
                        convResult = convertFunc(email).GetAwaiter().GetResult();
                    }
                    catch (Exception convEx)
                    {
                        convResult = new PdfConversionResult
                        {
                            Success = false,
                            EmailId = email.Id,
                            ErrorMessage = convEx.Message
                        };
                    }

                    // Completed counts successes only; for example, 10 emails with 2 failures end
                    // at Completed 8, Failed 2, Total 10.
                    if (convResult.Success) done++;
                    else failed++;

                    // The per-email callback runs before the progress report for the same email.
                    onEmailConverted?.Invoke(new BatchItemResult
                    {
                        Email = email,
                        Success = convResult.Success,
                        OutputPath = convResult.PdfFilePath,
                        Error = convResult.ErrorMessage
                    });

                    progress?.Report(new BatchConversionProgress
                    {
                        Completed = done,
                        Total = total,
                        Failed = failed,
                        CurrentSubject = email.Subject
                    });
                }

                currentIndex++;
            }
        }

        // ── Shared helpers ────────────────────────────────────────────────────

        private static FileStream OpenStream(string path)
            => new FileStream(path, FileMode.Open, FileAccess.Read,
                              FileShare.Read, bufferSize: 65536,
                              FileOptions.SequentialScan);

        private static void PopulateEmailFromMessage(EmailItem email, MimeMessage msg, bool includeRawHeaders)
        {
            string text = msg.TextBody ?? string.Empty;
            string html = msg.HtmlBody ?? string.Empty;

            // A text part is used when it has visible content. Otherwise the body is derived from
            // the HTML by StripHtml, so a text part holding only whitespace falls through to the
            // HTML.
            email.Body = !string.IsNullOrWhiteSpace(text)
                ? text.Trim()
                : StripHtml(html);

            // BodyHtml keeps the raw HTML, which is empty when the message has only text.
            email.BodyHtml = html;
            email.Attachments = ExtractAttachments(msg);
            email.AttachmentCount = email.Attachments.Count;
            email.HasAttachments = email.AttachmentCount > 0;
            email.IsBodyLoaded = true;

            if (includeRawHeaders)
            {
                var rawHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A repeated header, such as several Received lines, keeps only its last value
                // because later assignments overwrite earlier ones; field names are matched
                // regardless of case.
                foreach (MimeKit.Header header in msg.Headers)
                    rawHeaders[header.Field] = header.Value;
                email.RawHeaders = rawHeaders;
            }
        }

        private static List<EmailAttachment> ExtractAttachments(MimeMessage msg)
        {
            var attachments = new List<EmailAttachment>();
            // The counter is passed by ref through the recursion, so unnamed attachments across
            // the whole message are numbered attachment-1, attachment-2 and so on.
            int unnamed = 1;

            foreach (var part in msg.BodyParts)
                ExtractAttachmentsFromEntity(part, attachments, ref unnamed);

            return attachments;
        }

        private static void ExtractAttachmentsFromEntity(
            MimeEntity entity,
            List<EmailAttachment> result,
            ref int unnamed)
        {
            try
            {
                // An embedded message is searched for its own attachments first. The whole message
                // is saved as one .eml file only when that search yields nothing and the part
                // itself qualifies, so a forwarded mail carrying a PDF yields the PDF rather than
                // the wrapper.
                if (entity is MessagePart messagePart)
                {
                    int countBeforeChildren = result.Count;
                    foreach (var child in messagePart.Message.BodyParts)
                        ExtractAttachmentsFromEntity(child, result, ref unnamed);

                    if (countBeforeChildren == result.Count && IsAttachmentPart(entity))
                    {
                        var fileName = GetAttachmentFileName(entity, ref unnamed);
                        if (!Path.HasExtension(fileName))
                            fileName += ".eml";

                        using var messageMemory = new MemoryStream();
                        messagePart.Message.WriteTo(messageMemory);
                        AddAttachment(result, fileName, "message/rfc822", messageMemory.ToArray());
                    }

                    return;
                }

                if (entity is not MimePart part || !IsAttachmentPart(entity))
                    return;

                var current = GetAttachmentFileName(entity, ref unnamed);

                using var memory = new MemoryStream();
                // DecodeTo undoes the transfer encoding, such as base64, so the stored bytes are
                // the file's actual content.
                part.Content.DecodeTo(memory);
                AddAttachment(result, current, entity.ContentType?.MimeType ?? "application/octet-stream", memory.ToArray());
            }
            catch
            {
                // Do not fail the whole email if one attachment cannot be read.
            }
        }

        private static void AddAttachment(
            List<EmailAttachment> result,
            string fileName,
            string contentType,
            byte[]? bytes)
        {
            // Empty content is dropped, so a zero-byte attachment does not appear in the list or
            // in AttachmentCount.
            if (bytes == null || bytes.Length == 0)
                return;

            result.Add(new EmailAttachment
            {
                FileName = SanitizeAttachmentFileName(fileName),
                ContentType = contentType,
                ContentBytes = bytes,
            });
        }

        /// <summary>
        /// The name comes from the disposition filename, then the content-type name, then a
        /// numbered fallback; the counter advances only when the fallback is used.
        /// </summary>
        private static string GetAttachmentFileName(MimeEntity entity, ref int unnamed)
            => entity.ContentDisposition?.FileName
               ?? entity.ContentType?.Name
               ?? $"attachment-{unnamed++}";

        /// <summary>
        /// Returns true for an email flagged as having attachments whose list is null or empty,
        /// which makes the loaders rescan it even when its body is already loaded.
        /// </summary>
        private static bool NeedsAttachmentLoad(EmailItem email)
            => email != null && email.HasAttachments && (email.Attachments == null || email.Attachments.Count == 0);

        private static bool IsAttachmentPart(MimeEntity entity)
        {
            if (entity == null) return false;

            var fileName = entity.ContentDisposition?.FileName ?? entity.ContentType?.Name;
            var disposition = entity.ContentDisposition?.Disposition;
            var mime = entity.ContentType?.MimeType;

            // The rules apply in order: an explicit attachment wins, and a named embedded message
            // counts. An unnamed part does not count, named plain-text or HTML parts are treated
            // as body, and a named inline image is treated as embedded. Any other named part
            // counts, so an inline report.pdf returns true while an inline logo.png of type
            // image/png returns false.
            if (entity.IsAttachment || string.Equals(disposition, "attachment", StringComparison.OrdinalIgnoreCase))
                return true;

            if (entity is MessagePart && !string.IsNullOrWhiteSpace(fileName))
                return true;

            if (string.IsNullOrWhiteSpace(fileName))
                return false;

            if (string.Equals(mime, "text/plain", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mime, "text/html", StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.Equals(disposition, "inline", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(mime) &&
                mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        private static string SanitizeAttachmentFileName(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "attachment.bin";

            // Each character the platform forbids in file names becomes an underscore; on Windows,
            // for example, a:b.txt becomes a_b.txt.
            foreach (var ch in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(ch, '_');

            return string.IsNullOrWhiteSpace(fileName) ? "attachment.bin" : fileName;
        }

        private static string? DetectFormat(MimeMessage first, string filePath)
        {
            // Checks run in order: a Gmail label header, then Google, Takeout or Gmail anywhere in
            // the path ignoring case, then Mozilla headers, then Apple headers.
            if (first.Headers["X-Gmail-Labels"] != null)
                return "Gmail";
            if (filePath.IndexOf("Google", StringComparison.OrdinalIgnoreCase) >= 0 ||
                filePath.IndexOf("Takeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                filePath.IndexOf("Gmail", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Gmail";
            if (first.Headers["X-Mozilla-Status"] != null)
                return "Thunderbird";
            if (first.Headers["X-Apple-Content-Length"] != null ||
                first.Headers["X-Universally-Unique-Identifier"] != null)
                return "Apple";

            return "Generic";
        }

        private static string StripHtml(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;
            // Tags become spaces so the words on either side do not merge; for example,
            // <p>a</p><p>b</p> becomes "a  b" after trimming. Only these five entities are
            // decoded.
            return HtmlTagRegex.Replace(html, " ")
                .Replace("&nbsp;", " ")
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&quot;", "\"")
                // Last, so an escaped entity such as &amp;lt; stays "&lt;" as written.
                .Replace("&amp;", "&")
                .Trim();
        }

        // ── Compiled regex ────────────────────────────────────────────────────

        private static readonly Regex HtmlTagRegex = new Regex(@"<[^>]+>",
            RegexOptions.Compiled | RegexOptions.Singleline);
    }
}
