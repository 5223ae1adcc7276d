/*
 * A message's body goes through the normalizer or plain-text encoding and then the template,
 * producing HTML that one dedicated native thread renders into PDF bytes. Those bytes are
 * watermarked, optionally given embedded attachments, and written under a file name built from the
 * naming format, cleaned for the file system, and numbered when the file already exists. Every
 * native call is queued onto that one thread, and awaiting code resumes elsewhere, so the thread
 * stays free to render. MergeAndWatermark takes several raw PDFs from ConvertEmailToRawBytesAsync
 * and joins them into one watermarked document instead of one file each.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MboxToPDF.Models;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Renders messages to PDF through the native libwkhtmltox, then watermarks, merges and embeds
    /// attachments with PdfSharpCore. Failures come back as Success = false; only cancellation throws.
    /// </summary>
    public class PdfConverterService : IPdfConverterService
    {
        /// <summary>
        /// The library name, used both by the DllImport bindings below and by the availability
        /// probe.
        /// </summary>
        private const string NativeLib = "libwkhtmltox";

        private readonly IHtmlNormalizerService _normalizer;
        private readonly IEmailTemplateService _templateService;
        private readonly IWatermarkService _watermarkService;

        public PdfConverterService(IHtmlNormalizerService normalizer, IEmailTemplateService templateService,
                                   IWatermarkService watermarkService)
        {
            _normalizer = normalizer;
            _templateService = templateService;
            _watermarkService = watermarkService;
        }

        /// <summary>
        /// Each read loads the library and frees it again, so it only tells whether the library can
        /// be found and loaded; no native function is called.
        /// </summary>
        public bool IsNativeDllAvailable
        {
            get
            {
                if (!NativeLibrary.TryLoad(NativeLib, typeof(PdfConverterService).Assembly, null, out var handle))
                    return false;
                NativeLibrary.Free(handle);
                return true;
            }
        }

        /// <summary>
        /// Rendering runs one page at a time on the native thread, so two conversions at once let
        /// one be watermarked and written while the next renders.
        /// </summary>
        public int ParallelDegree => 2;

        /// <summary>
        /// The steps run in order: render, watermark (MergeAndWatermark with one PDF), embed
        /// attachments when asked and present, then write. A render failure returns the raw result
        /// as is, without a PdfFilePath. Later failures become Success = false with the exception
        /// message, while cancellation passes through.
        /// </summary>
        public async Task<PdfConversionResult> ConvertEmailToPdfAsync(EmailItem email, string outputDir, string namingFormat,
                                                                      bool saveAttachments, CancellationToken ct = default)
        {
            var raw = await ConvertEmailToRawBytesAsync(email, ct);
            if (!raw.Success) return raw;
            try
            {
                var pdf = MergeAndWatermark(new List<byte[]> { raw.PdfBytes });
                // A null or empty attachment list skips embedding, since null?.Count > 0 is false.
                if (saveAttachments && email.Attachments?.Count > 0)
                    pdf = EmbedAttachmentsInPdf(pdf, email.Attachments);

                Directory.CreateDirectory(outputDir);
                // GetUniquePath picks a name no file has yet, so an earlier output is not
                // overwritten by a message with the same subject and date.
                var path = GetUniquePath(Path.Combine(outputDir, BuildFileName(email, namingFormat) + ".pdf"));
                await File.WriteAllBytesAsync(path, pdf, ct);
                return new PdfConversionResult { Success = true, EmailId = email.Id, PdfFilePath = path, PdfBytes = pdf };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return new PdfConversionResult { Success = false, EmailId = email.Id, ErrorMessage = ex.Message };
            }
        }

        public async Task<PdfConversionResult> ConvertEmailToRawBytesAsync(EmailItem email, CancellationToken ct)
        {
            // This check sits before the try because the catch below turns every exception into a
            // failed result; only a token already cancelled at this point throws.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Plain mail is encoded as text; the template's body-plain class keeps its line breaks.
                var body = string.IsNullOrWhiteSpace(email.BodyHtml)
                    ? WebUtility.HtmlEncode(email.Body ?? string.Empty)
                    : _normalizer.Normalize(email.BodyHtml);
                // A whitespace-only BodyHtml counts as absent, so such a message renders its plain
                // Body; a plain "a < b" reaches the template as "a &lt; b".
                var html = _templateService.Apply(email, body);
                // Render is queued on the native thread. An exception thrown there is set on the
                // task, surfaces at this await and is caught below.
                var pdf = await RunOnNativeThread(() => Render(html));
                return new PdfConversionResult { Success = true, EmailId = email.Id, PdfBytes = pdf };
            }
            catch (Exception ex)
            {
                return new PdfConversionResult { Success = false, EmailId = email.Id, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Pages are copied in list order into a new document, and the watermark is drawn once on
        /// the merged pages; a single PDF also passes through here to get the watermark.
        /// </summary>
        public byte[] MergeAndWatermark(List<byte[]> pdfs)
        {
            using var merged = new PdfDocument();
            foreach (var bytes in pdfs)
            {
                // Import mode opens the source so its pages can be added to another document. Each
                // source is disposed once its pages are copied.
                using var source = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
                foreach (PdfPage page in source.Pages)
                    merged.AddPage(page);
            }
            _watermarkService.Apply(merged);
            return Save(merged);
        }

        /// <summary>
        /// Adds each attachment to the PDF's EmbeddedFiles name tree; a repeated name gets " (1)",
        /// " (2)" so no file hides another.
        /// </summary>
        public byte[] EmbedAttachmentsInPdf(byte[] pdf, List<EmailAttachment> attachments)
        {
            // Modify mode lets new objects be added to the rendered document, which is then saved
            // to new bytes at the end.
            using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
            // Keyed by the final shown name, which both detects repeats and gives the ordered keys
            // that the name tree needs.
            var files = new SortedDictionary<string, PdfDictionary>(StringComparer.Ordinal);
            // Attachments that are null or carry no bytes are left out.
            foreach (var att in attachments.Where(a => a?.ContentBytes != null))
            {
                var name = string.IsNullOrWhiteSpace(att.FileName) ? "attachment.bin" : att.FileName;
                var unique = name;
                // Numbers are tried from 1 until a name is free: three attachments named a.txt
                // become a.txt, a (1).txt and a (2).txt, because the third finds a (1).txt taken.
                for (int n = 1; files.ContainsKey(unique); n++)
                    unique = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";

                // The embedded file stream is registered as an indirect object, so the file spec
                // can point to it by reference.
                var stream = new PdfDictionary(doc);
                stream.Elements.SetName("/Type", "/EmbeddedFile");
                stream.CreateStream(att.ContentBytes);
                doc.Internals.AddObject(stream);

                var ef = new PdfDictionary(doc);
                ef.Elements.SetReference("/F", stream);
                // The file specification carries the shown name in both /F and /UF as Unicode
                // strings, and reaches the stream through /EF.
                var spec = new PdfDictionary(doc);
                spec.Elements.SetName("/Type", "/Filespec");
                spec.Elements["/F"] = new PdfString(unique, PdfStringEncoding.Unicode);
                spec.Elements["/UF"] = new PdfString(unique, PdfStringEncoding.Unicode);
                spec.Elements["/EF"] = ef;
                doc.Internals.AddObject(spec);
                files[unique] = spec;
            }

            // Name-tree keys must be sorted, which the SortedDictionary gives.
            var names = new PdfArray(doc);
            // The /Names array alternates a key string with the reference to its file spec.
            foreach (var kv in files)
            {
                names.Elements.Add(new PdfString(kv.Key, PdfStringEncoding.Unicode));
                names.Elements.Add(kv.Value.Reference);
            }
            var embedded = new PdfDictionary(doc);
            embedded.Elements["/Names"] = names;
            // An existing /Names dictionary in the catalog is kept and only its /EmbeddedFiles
            // entry is replaced; one is created when the document has none.
            var catalogNames = doc.Internals.Catalog.Elements.GetDictionary("/Names");
            if (catalogNames == null)
            {
                catalogNames = new PdfDictionary(doc);
                doc.Internals.Catalog.Elements["/Names"] = catalogNames;
            }
            catalogNames.Elements["/EmbeddedFiles"] = embedded;
            return Save(doc);
        }

        // ── File naming ──────────────────────────────────────────────────────

        /// <summary>
        /// One pattern per entry of OutputSettingsViewModel.NamingFormats; "Custom" has no pattern
        /// of its own and names files as the first format does.
        /// </summary>
        private static string BuildFileName(EmailItem email, string namingFormat)
        {
            // Each part has a fallback. No subject gives "(No Subject)", an unset Date
            // (DateTime.MinValue) formats as 01-01-0001, and a blank FromName falls back to the
            // From address.
            var subject = string.IsNullOrWhiteSpace(email.Subject) ? "(No Subject)" : email.Subject;
            var date = email.Date.ToString("dd-MM-yyyy");
            var sender = string.IsNullOrWhiteSpace(email.FromName) ? email.From : email.FromName;
            // The case texts must match the option strings character for character, spaces
            // included; any other text falls to the default subject-then-date name.
            var name = namingFormat switch
            {
                "Date (dd-mm-yyyy)+ Subject " => $"{date} {subject}",
                "Sender + Subject" => $"{sender} - {subject}",
                _ => $"{subject} {date}",
            };
            return SafeFileName(name);
        }

        /// <summary>
        /// Replaces what Windows file names can't hold, on every platform, and keeps the name short
        /// enough for the path limits.
        /// </summary>
        private static string SafeFileName(string name)
        {
            var bad = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
            // Control characters and listed characters each become '_', then the name is cut to
            // 120 characters, e.g. "Re: Q3?" gives "Re_ Q3_".
            var s = new string(name.Select(c => c < 32 || bad.Contains(c) ? '_' : c).ToArray()).TrimLength(120);
            // Leading and trailing spaces and dots are removed after the cut, so a name such as
            // "..." ends up empty and becomes "email".
            s = s.Trim(' ', '.');
            return string.IsNullOrEmpty(s) ? "email" : s;
        }

        /// <summary>
        /// Adds " (1)", " (2)" and so on to the base name until no file exists, e.g. with
        /// Report.pdf and Report (1).pdf present the result is Report (2).pdf. The number always
        /// attaches to the original name, not to an earlier try.
        /// </summary>
        private static string GetUniquePath(string path)
        {
            var dir = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (int n = 1; File.Exists(path); n++)
                path = Path.Combine(dir, $"{name} ({n}){ext}");
            return path;
        }

        /// <summary>
        /// The false argument saves without closing the stream, so its bytes can still be read
        /// afterwards.
        /// </summary>
        private static byte[] Save(PdfDocument doc)
        {
            using var ms = new MemoryStream();
            doc.Save(ms, false);
            return ms.ToArray();
        }

        // ── libwkhtmltox ─────────────────────────────────────────────────────

        /// <summary>
        /// libwkhtmltox is bound to the thread that initialised it, so every call runs on this one
        /// thread, started on first use.
        /// </summary>
        private static readonly BlockingCollection<Action> NativeQueue = new BlockingCollection<Action>();
        /// <summary>
        /// Lazy's default thread-safe mode creates one thread even when first calls race. The
        /// thread is a background thread, so a waiting queue does not keep the process alive.
        /// </summary>
        private static readonly Lazy<Thread> NativeThread = new Lazy<Thread>(() =>
        {
            var thread = new Thread(() =>
            {
                // Blocks until work arrives, then runs the items one at a time in the order they
                // were queued.
                foreach (var work in NativeQueue.GetConsumingEnumerable())
                    work();
            }) { IsBackground = true, Name = "libwkhtmltox" };
            thread.Start();
            return thread;
        });
        /// <summary>
        /// Read and written only on the native thread, so it needs no lock and init succeeds at
        /// most once per process.
        /// </summary>
        private static bool _nativeInitialised;

        private static Task<T> RunOnNativeThread<T>(Func<T> func)
        {
            // Reading Value starts the thread on first use.
            _ = NativeThread.Value;
            // Continuations run asynchronously, so awaiting code such as watermarking and file
            // writing does not run on the native thread and hold up the next render.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            NativeQueue.Add(() =>
            {
                // Any exception from func, native failures included, goes into the task instead of
                // ending the thread's loop.
                try { tcs.SetResult(func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        /// <summary>Runs on the native thread only.</summary>
        private static byte[] Render(string html)
        {
            if (!_nativeInitialised)
            {
                // The argument is useGraphics = 0. Any return other than 1 throws and leaves the
                // flag false, so the next render tries to initialise again.
                if (wkhtmltopdf_init(0) != 1)
                    throw new InvalidOperationException("libwkhtmltox could not be initialised.");
                _nativeInitialised = true;
            }

            // A4 with 10 mm margins and a 14 mm (about 40 points) bottom margin, which the
            // watermark line drawn 8 to 22 points above the page foot falls inside.
            var global = wkhtmltopdf_create_global_settings();
            wkhtmltopdf_set_global_setting(global, "size.paperSize", "A4");
            wkhtmltopdf_set_global_setting(global, "margin.top", "10mm");
            wkhtmltopdf_set_global_setting(global, "margin.bottom", "14mm");
            wkhtmltopdf_set_global_setting(global, "margin.left", "10mm");
            wkhtmltopdf_set_global_setting(global, "margin.right", "10mm");
            var page = wkhtmltopdf_create_object_settings();
            // The page is read as UTF-8, matching the bytes passed in, and scripts in the message
            // do not run.
            wkhtmltopdf_set_object_setting(page, "web.defaultEncoding", "utf-8");
            wkhtmltopdf_set_object_setting(page, "web.enableJavascript", "false");

            var converter = wkhtmltopdf_create_converter(global);
            try
            {
                // The HTML is passed as a null-terminated UTF-8 byte string.
                wkhtmltopdf_add_object(converter, page, Encoding.UTF8.GetBytes(html + "\0"));
                if (wkhtmltopdf_convert(converter) != 1)
                    throw new InvalidOperationException("wkhtmltopdf could not render this email.");
                // The output pointer belongs to the converter, so the bytes are copied out before
                // the finally destroys it.
                long length = wkhtmltopdf_get_output(converter, out var data).Value;
                if (length <= 0)
                    throw new InvalidOperationException("wkhtmltopdf produced an empty PDF.");
                var bytes = new byte[length];
                Marshal.Copy(data, bytes, 0, (int)length);
                return bytes;
            }
            finally
            {
                // The converter owns both settings objects and frees them with itself.
                wkhtmltopdf_destroy_converter(converter);
            }
        }

        [DllImport(NativeLib)] private static extern int wkhtmltopdf_init(int useGraphics);
        [DllImport(NativeLib)] private static extern IntPtr wkhtmltopdf_create_global_settings();
        [DllImport(NativeLib)] private static extern IntPtr wkhtmltopdf_create_object_settings();
        /// <summary>
        /// The two setting calls marshal names and values as ANSI strings.
        /// </summary>
        [DllImport(NativeLib, CharSet = CharSet.Ansi)] private static extern int wkhtmltopdf_set_global_setting(IntPtr settings, string name, string value);
        [DllImport(NativeLib, CharSet = CharSet.Ansi)] private static extern int wkhtmltopdf_set_object_setting(IntPtr settings, string name, string value);
        [DllImport(NativeLib)] private static extern IntPtr wkhtmltopdf_create_converter(IntPtr globalSettings);
        [DllImport(NativeLib)] private static extern void wkhtmltopdf_add_object(IntPtr converter, IntPtr objectSettings, byte[] data);
        [DllImport(NativeLib)] private static extern int wkhtmltopdf_convert(IntPtr converter);
        /// <summary>
        /// CLong matches the native C long, whose size differs between platforms.
        /// </summary>
        [DllImport(NativeLib)] private static extern CLong wkhtmltopdf_get_output(IntPtr converter, out IntPtr data);
        [DllImport(NativeLib)] private static extern void wkhtmltopdf_destroy_converter(IntPtr converter);
    }
}
