/*
 * Runs one-message conversion, attachment embedding, merging and error reporting through a
 * PdfConverterService built from the normalizer, template and watermark services. Each PDF is then
 * read back to check its text, file name and embedded files. PageTexts returns one string of words
 * per page. The last test checks that FreeUsageStore keeps a separate count for each archive path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MboxToPDF.Models;
using MboxToPDF.Services;
using Xunit;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace MboxToPDF.Tests
{
    /// <summary>One message, a batch and a merge to PDF, through the service as MainViewModel composes it.</summary>
    public class ConvertTests
    {
        private static readonly PdfConverterService Service = new PdfConverterService(
            normalizer: new HtmlNormalizerService(),
            templateService: new EmailTemplateService(),
            watermarkService: new WatermarkService());

        /// <summary>
        /// Written and merged PDFs carry this once per page; raw bytes meant for merging carry
        /// none.
        /// </summary>
        private const string Watermark = "Converted by MBOX to PDF Converter";

        /// <summary>
        /// Bodies are loaded after parsing, so every message has content to render.
        /// </summary>
        private static async Task<ParseResult> LoadMixed()
        {
            var path = TestArchive.WriteMixed();
            var result = TestArchive.Parse(path);
            await new MboxParserService().LoadBodyBatchAsync(path, result.Emails);
            return result;
        }

        private static string[] PageTexts(byte[] pdf)
        {
            // PdfSharpCore's reader must open it too, as the merge does.
            using (PdfSharpCore.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import)) { }
            // PdfPig extracts the words of each page and joins them with spaces.
            using var doc = PigDocument.Open(pdf);
            return doc.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToArray();
        }

        [Fact]
        public async Task ConvertEmailToPdfAsync_writes_named_watermarked_pdfs_without_active_content()
        {
            Assert.True(Service.IsNativeDllAvailable);
            var result = await LoadMixed();
            var outDir = Path.Combine(TestArchive.NewFolder("out"), "inbox");
            var html = result.Find("Your order");
            var plain = result.Find("Plain note");

            // The date part is day-month-year, so Your order dated 2 January 2024 is saved as Your
            // order 02-01-2024.pdf.
            var first = await Service.ConvertEmailToPdfAsync(html, outDir, "Subject + Date (dd-mm-yyyy)", false);
            Assert.True(first.Success, first.ErrorMessage);
            Assert.Equal(Path.Combine(outDir, "Your order 02-01-2024.pdf"), first.PdfFilePath);
            Assert.Equal(File.ReadAllBytes(first.PdfFilePath), first.PdfBytes);
            var text = string.Join(" ", PageTexts(first.PdfBytes));
            Assert.Contains("Your order", text);
            Assert.Contains("Order shipped", text);
            Assert.Contains(Watermark, text);
            Assert.DoesNotContain("INJECTED", text);
            using (var doc = PigDocument.Open(first.PdfBytes))
                Assert.Empty(doc.GetPages().SelectMany(p => p.GetImages()));

            // Custom also produces subject and date here, and because that file already exists the
            // new one gets a (1) suffix instead of overwriting it.
            var again = await Service.ConvertEmailToPdfAsync(html, outDir, "Custom", false);
            Assert.Equal(Path.Combine(outDir, "Your order 02-01-2024 (1).pdf"), again.PdfFilePath);

            // Even with irregular spacing around the plus sign and at the end, the format still
            // gives date first, then subject.
            var byDate = await Service.ConvertEmailToPdfAsync(plain, outDir, "Date (dd-mm-yyyy)+ Subject ", false);
            Assert.Equal("01-01-2024 Plain note.pdf", Path.GetFileName(byDate.PdfFilePath));
            var plainText = string.Join(" ", PageTexts(byDate.PdfBytes));
            // Plain-text bodies are printed as text, so the tags show up literally.
            Assert.Contains("Line two <b>not bold</b>", plainText);

            plain.Subject = "Re: a/b: \"c\"?";
            // The sender's display name comes first, and each : / " ? in the subject becomes an
            // underscore, so Re: a/b: "c"? turns into Re_ a_b_ _c__.
            var bySender = await Service.ConvertEmailToPdfAsync(plain, outDir, "Sender + Subject", false);
            Assert.Equal("Alice Smith - Re_ a_b_ _c__.pdf", Path.GetFileName(bySender.PdfFilePath));
        }

        [Fact]
        public async Task Attachments_are_embedded_under_their_names_when_asked()
        {
            var result = await LoadMixed();
            var files = result.Find("Files");
            // The added notes.txt clashes with an existing one; being later in the list, it is
            // embedded as notes (1).txt.
            files.Attachments.Add(new EmailAttachment { FileName = "notes.txt", ContentType = "text/plain", ContentBytes = new byte[] { 65 } });

            var converted = await Service.ConvertEmailToPdfAsync(files, TestArchive.NewFolder("out"), "Custom", true);

            Assert.True(converted.Success, converted.ErrorMessage);
            using var doc = PigDocument.Open(converted.PdfBytes);
            Assert.True(doc.Advanced.TryGetEmbeddedFiles(out var embedded));
            var byName = embedded.ToDictionary(f => f.Name, f => f.Bytes.ToArray());
            // Names are sorted by ordinal order before the check, so the order the embedded files
            // come back in does not matter.
            Assert.Equal(new[] { "doc.pdf", "notes (1).txt", "notes.txt", "pixel.png" }, byName.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(files.Attachments[0].ContentBytes, byName["pixel.png"]);
            Assert.Equal(new byte[] { 65 }, byName["notes (1).txt"]);
        }

        [Fact]
        public async Task Merge_keeps_the_pages_of_each_message_in_order_and_watermarks_once()
        {
            var result = await LoadMixed();
            var raws = new List<PdfConversionResult>();
            foreach (var email in new[] { result.Find("Plain note"), result.Find("Your order") })
                raws.Add(await Service.ConvertEmailToRawBytesAsync(email, CancellationToken.None));
            Assert.All(raws, r => Assert.True(r.Success, r.ErrorMessage));
            Assert.DoesNotContain(Watermark, string.Join(" ", PageTexts(raws[0].PdfBytes)));

            // Each message fills one page here, and the merged pages keep the order the messages
            // were given in.
            var merged = PageTexts(Service.MergeAndWatermark(raws.Select(r => r.PdfBytes).ToList()));

            Assert.Equal(2, merged.Length);
            Assert.Contains("Plain note", merged[0]);
            Assert.Contains("Order shipped", merged[1]);
            // Splitting on the watermark yields two parts only when it appears exactly once on the
            // page.
            Assert.All(merged, page => Assert.Equal(2, page.Split(Watermark).Length));
        }

        [Fact]
        public async Task A_folder_that_cannot_be_written_and_a_cancelled_conversion_are_reported()
        {
            var result = await LoadMixed();
            var blocker = Path.Combine(TestArchive.NewFolder("out"), "file");
            File.WriteAllText(blocker, "not a folder");

            // The output folder would have to be created under a regular file; this failure is
            // returned as a result that carries the message id and an error text, not thrown.
            var failed = await Service.ConvertEmailToPdfAsync(result.Find("Plain note"), Path.Combine(blocker, "inbox"), "Custom", false);

            Assert.False(failed.Success);
            Assert.Equal(result.Find("Plain note").Id, failed.EmailId);
            Assert.False(string.IsNullOrEmpty(failed.ErrorMessage));

            // An already-cancelled token makes the raw conversion throw; ThrowsAnyAsync also
            // accepts TaskCanceledException, which derives from OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Service
                .ConvertEmailToRawBytesAsync(result.Find("Plain note"), new CancellationToken(true)));
        }

        [Fact]
        public void FreeUsageStore_counts_each_archive_on_its_own()
        {
            var a = Path.Combine(TestArchive.NewFolder("quota"), "Inbox.mbox");
            // Two folders that each hold an Inbox.mbox show that the count is keyed by full path,
            // not by file name.
            var b = Path.Combine(TestArchive.NewFolder("quota"), "Inbox.mbox");

            FreeUsageStore.Save(a, 3);
            FreeUsageStore.Save(b, 10);
            FreeUsageStore.Save(a, 4);

            Assert.Equal(4, FreeUsageStore.Load(a));
            // A later save replaces the earlier count, lookup tolerates surrounding spaces and a
            // change of case, and a path never saved reads as 0.
            Assert.Equal(4, FreeUsageStore.Load(" " + a.ToUpperInvariant()));
            Assert.Equal(10, FreeUsageStore.Load(b));
            Assert.Equal(0, FreeUsageStore.Load(a + ".moved"));
        }
    }
}
