using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Preview, open and save for one attachment. Failures throw, and the preview pane shows the
    /// message.
    /// </summary>
    public class AttachmentPreviewService
    {
        /// <summary>
        /// Images and text have a preview; any other kind throws, pointing to Open or Save.
        /// </summary>
        public AttachmentPreviewResult CreatePreview(EmailAttachment attachment)
        {
            var type = attachment.ContentType ?? string.Empty;
            var result = new AttachmentPreviewResult { FileName = attachment.FileName, ContentType = type };

            if (type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                result.IsImage = true;
                result.ImageBytes = attachment.ContentBytes;
                return result;
            }

            if (type.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            {
                // UTF-8 unless a byte order mark says otherwise.
                using var reader = new StreamReader(new MemoryStream(attachment.ContentBytes ?? Array.Empty<byte>()),
                                                    Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                result.IsText = true;
                result.Text = reader.ReadToEnd();
                return result;
            }

            throw new NotSupportedException(
                $"\"{attachment.FileName}\" ({type}) has no preview. Open it or save it instead.");
        }

        /// <summary>
        /// Each open gets a temp folder of its own, so files of the same name never clash.
        /// </summary>
        public void OpenWithDefaultApp(EmailAttachment attachment)
        {
            var dir = Path.Combine(Path.GetTempPath(), "MboxToPDF", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, attachment.FileName ?? "attachment.bin");
            File.WriteAllBytes(path, attachment.ContentBytes);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        public void SaveToFile(EmailAttachment attachment, string path)
            => File.WriteAllBytes(path, attachment.ContentBytes);
    }
}
