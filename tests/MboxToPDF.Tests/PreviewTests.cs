/*
 * Checks the preview path on archives that TestArchive writes for each test. ParseAsync lists the
 * messages, and LoadEmailBodyAsync then fills in each message's body, HTML, headers and attachment
 * bytes from the same archive path. The normalizer, template and attachment preview services then
 * turn those loaded items into displayable output. A body must be loaded before an attachment is
 * previewed, which is why the attachment test calls LoadEmailBodyAsync first.
 */
using System;
using System.Linq;
using System.Text;
using MboxToPDF.Models;
using MboxToPDF.Services;
using System.Threading.Tasks;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>A message's body, headers and attachments, and the attachment previews.</summary>
    public class PreviewTests
    {
        [Fact]
        public async Task LoadEmailBodyAsync_fills_text_html_attachments_and_raw_headers()
        {
            // Each test writes its own archive in a fresh folder, so no test reads another test's
            // files.
            var path = TestArchive.WriteMixed();
            var result = TestArchive.Parse(path);
            var parser = new MboxParserService();

            var plain = result.Find("Plain note");
            var html = result.Find("Your order");
            var files = result.Find("Files");
            // These checks run before any body is loaded, so the attachment flag and count must
            // already come from the parse.
            Assert.True(files.HasAttachments);
            Assert.Equal(3, files.AttachmentCount);
            foreach (var email in new[] { plain, html, files })
                await parser.LoadEmailBodyAsync(path, email);

            Assert.True(plain.IsBodyLoaded);
            // The plain body keeps its LF line break and the tag text exactly as written, with no
            // HTML handling.
            Assert.Equal("Line one\nLine two <b>not bold</b>", plain.Body);
            // A plain message leaves BodyHtml as an empty string rather than null.
            Assert.Equal(string.Empty, plain.BodyHtml);
            // The loader keeps the HTML raw, script included; removing active content is left to
            // HtmlNormalizerService.
            Assert.Contains("<script>", html.BodyHtml);
            Assert.Contains("Order shipped", html.Body);
            // Body holds the text of the HTML part with the tags removed.
            Assert.DoesNotContain("<h1>", html.Body);
            Assert.Equal("See the files.", files.Body);
            // Attachments follow the order of the MIME parts, and the first text part becomes the
            // body instead of an attachment.
            Assert.Equal(new[] { "pixel.png", "notes.txt", "doc.pdf" }, files.Attachments.Select(a => a.FileName));
            // The attachment bytes are the decoded base64 payload, not the encoded text.
            Assert.Equal(Convert.FromBase64String(TestArchive.PngBase64), files.Attachments[0].ContentBytes);
            // RawHeaders lookups ignore case: a lowercase key and an uppercase key both find their
            // header.
            Assert.Equal("Files", files.RawHeaders["subject"]);
            Assert.Equal("bob@example.com", files.RawHeaders["TO"]);
        }

        [Fact]
        public void HtmlNormalizer_strips_active_content_and_external_images_but_keeps_inline_ones()
        {
            var normalizer = new HtmlNormalizerService();
            var html = normalizer.Normalize(
                "<html><head><link rel=\"Stylesheet\" href=\"x.css\"><meta http-equiv=\"refresh\" content=\"0\"></head><body>" +
                "<script>evil()</script><iframe src=\"x\"></iframe><form><input></form>" +
                "<img src=\"https://tracker.example/p.gif\"><img src=\"data:image/png;base64,AAAA\">" +
                "<p onclick=\"evil()\" onmouseover=\"evil()\" class=\"keep\">Text</p></body></html>");

            // The head is dropped and only the body's inner markup is returned. Script, iframe,
            // form and the https image are removed and on-handlers are stripped, while the data:
            // image and the class attribute stay.
            Assert.Equal("<img src=\"data:image/png;base64,AAAA\"><p class=\"keep\">Text</p>", html);
            Assert.Equal("<b>Fragment</b>", normalizer.Normalize("<b>Fragment</b>"));
            // Input that is only whitespace becomes a grey "(No content)" paragraph.
            Assert.Equal("<p style=\"color:#555\">(No content)</p>", normalizer.Normalize("  "));
        }

        [Fact]
        public void EmailTemplate_encodes_headers_and_keeps_plain_text_line_breaks()
        {
            var template = new EmailTemplateService();
            var email = new EmailItem
            {
                Subject = "Q&A <draft>", FromName = "Alice", From = "alice@example.com", To = "bob@example.com",
                Date = new DateTime(2024, 3, 5, 14, 7, 0), Body = "text"
            };

            // With BodyHtml empty, the passed body goes into the body-plain div as given, so the
            // "{{Subject}}" inside it is not replaced.
            var plain = template.Apply(email, "{{Subject}} body");
            Assert.Contains("<div class=\"subject\">Q&amp;A &lt;draft&gt;</div>", plain);
            Assert.Contains("Alice &lt;alice@example.com&gt;", plain);
            // Dates are written day-month-year with a 24-hour time.
            Assert.Contains("05-03-2024 14:07", plain);
            Assert.Contains("<div class=\"body body-plain\">{{Subject}} body</div>", plain);

            email.BodyHtml = "<p>x</p>";
            // Once BodyHtml is set, the body-plain class is dropped, leaving a trailing space, and
            // the body markup is inserted without encoding.
            Assert.Contains("<div class=\"body \"><p>x</p></div>", template.Apply(email, "<p>x</p>"));
        }

        [Fact]
        public async Task AttachmentPreview_shows_images_and_text_refuses_other_kinds_and_saves_bytes()
        {
            var path = TestArchive.WriteMixed();
            var email = TestArchive.Parse(path).Find("Files");
            await new MboxParserService().LoadEmailBodyAsync(path, email);
            var service = new AttachmentPreviewService();

            // The first attachment is the PNG part, so its preview carries the same bytes and
            // content type.
            var image = service.CreatePreview(email.Attachments[0]);
            Assert.True(image.IsImage);
            Assert.False(image.IsText);
            Assert.Equal("image/png", image.ContentType);
            Assert.Equal(email.Attachments[0].ContentBytes, image.ImageBytes);

            var text = service.CreatePreview(email.Attachments[1]);
            Assert.True(text.IsText);
            Assert.Equal("notes.txt", text.FileName);
            // The part text ends with a newline before the boundary, hence TrimEnd; the é checks
            // UTF-8 decoding.
            Assert.Equal("Notes: café", text.Text.TrimEnd());

            // A PDF is neither an image nor text, so CreatePreview throws instead of returning a
            // preview.
            var refused = Assert.Throws<NotSupportedException>(() => service.CreatePreview(email.Attachments[2]));
            Assert.Contains("has no preview", refused.Message);

            var target = System.IO.Path.Combine(TestArchive.NewFolder("save"), "copy.pdf");
            service.SaveToFile(email.Attachments[2], target);
            // SaveToFile writes the decoded bytes unchanged.
            Assert.Equal(Encoding.ASCII.GetBytes("%PDF-1.4 not really"), System.IO.File.ReadAllBytes(target));
        }
    }
}
