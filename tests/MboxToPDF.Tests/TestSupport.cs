/*
 * Builds small mbox archives on disk for the tests and parses them the way the program does.
 * Message supplies one message's text, Write joins messages into an archive, WriteMixed combines
 * three fixed kinds of message, and Parse followed by Find reads them back by subject. The classes
 * in the other two namespaces let EmailPreviewViewModel compile without WPF: the dialog methods do
 * nothing, and the save dialog reports that the user did not confirm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using MboxToPDF.Models;
using MboxToPDF.Services;

namespace MboxToPDF.Tests
{
    /// <summary>Small archives that the tests write themselves, and the parser as the program calls it.</summary>
    internal static class TestArchive
    {
        /// <summary>
        /// Application data (checkpoints, free quota, exported logs) goes to a folder of this run,
        /// set before any service reads it.
        /// </summary>
        [ModuleInitializer]
        internal static void UseOwnAppData()
            => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder("appdata"));

        /// <summary>
        /// Shared with the tests so they can compare the decoded attachment bytes against this same
        /// value.
        /// </summary>
        public const string PngBase64 =
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

        public static string NewFolder(string name)
        {
            // The GUID suffix gives every call a new folder, so tests never write into each
            // other's files.
            var dir = Path.Combine(Path.GetTempPath(), "mboxtopdf-tests", name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Write(string fileName, params string[] messages)
        {
            var path = Path.Combine(NewFolder("mbox"), fileName);
            var sb = new StringBuilder();
            foreach (var m in messages)
                sb.Append("From sender@example.com Mon Jan  1 00:00:00 2024\n").Append(m.Replace("\r\n", "\n").Trim('\n')).Append("\n\n");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        /// <summary>
        /// Text passed in headers is placed just before Content-Type, so it must end with its own
        /// newline. The body follows the blank line.
        /// </summary>
        public static string Message(string subject, string date = "Mon, 01 Jan 2024 12:00:00 +0000",
                                     string headers = "", string body = "Hello.", string from = "Alice Smith <alice@example.com>")
            => $"From: {from}\nTo: bob@example.com\nCc: carol@example.com\nSubject: {subject}\nDate: {date}\n" +
               headers + "Content-Type: text/plain; charset=utf-8\n\n" + body;

        /// <summary>A plain message, an HTML one with a script and an external image, and one with three attachments.</summary>
        public static string WriteMixed()
        {
            const string html =
                "From: Web Shop <shop@example.com>\nTo: bob@example.com\nSubject: Your order\nDate: Tue, 02 Jan 2024 12:00:00 +0000\n" +
                "Content-Type: text/html; charset=utf-8\n\n" +
                "<html><body><h1>Order shipped</h1><script>document.write('INJECTED')</script>" +
                "<img src=\"http://example.invalid/track.png\"><p onclick=\"x()\">Thanks &amp; bye</p></body></html>";
            // A multipart message with boundary b1: a text body, then PNG, text and PDF
            // attachments. notes.txt has no transfer encoding, so its UTF-8 text is stored as is,
            // and the closing "--b1--" ends the parts.
            string attachments =
                "From: Alice Smith <alice@example.com>\nTo: bob@example.com\nSubject: Files\nDate: Wed, 03 Jan 2024 12:00:00 +0000\n" +
                "MIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=\"b1\"\n\n" +
                "--b1\nContent-Type: text/plain; charset=utf-8\n\nSee the files.\n" +
                "--b1\nContent-Type: image/png; name=\"pixel.png\"\nContent-Disposition: attachment; filename=\"pixel.png\"\nContent-Transfer-Encoding: base64\n\n" + PngBase64 + "\n" +
                "--b1\nContent-Type: text/plain; charset=utf-8; name=\"notes.txt\"\nContent-Disposition: attachment; filename=\"notes.txt\"\n\nNotes: café\n" +
                "--b1\nContent-Type: application/pdf; name=\"doc.pdf\"\nContent-Disposition: attachment; filename=\"doc.pdf\"\nContent-Transfer-Encoding: base64\n\n" +
                Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 not really")) + "\n--b1--";
            return Write("Inbox.mbox",
                Message("Plain note", body: "Line one\nLine two <b>not bold</b>"), html, attachments);
        }

        /// <summary>
        /// Blocks on the async parse so that tests can set up archives synchronously.
        /// </summary>
        public static ParseResult Parse(string path) => new MboxParserService().ParseAsync(path).GetAwaiter().GetResult();

        /// <summary>
        /// Single throws if no message, or more than one message, has this subject, so each subject
        /// used in the tests must be unique within its archive.
        /// </summary>
        public static EmailItem Find(this ParseResult result, string subject) => result.Emails.Single(e => e.Subject == subject);
    }
}

namespace MboxToPDF.Views.Dialogs
{
    /// <summary>WPF dialogs do not run here: what EmailPreviewViewModel would show is dropped.</summary>
    internal static class AppDialog
    {
        /// <summary>
        /// Both methods do nothing, so warnings and notices from the view model are discarded.
        /// </summary>
        public static void ShowWarning(string message, string title = "Warning") { }
        public static void ShowInfo(string message, string title = "Information") { }
    }
}

namespace Microsoft.Win32
{
    /// <summary>Stands for WPF's save dialog in EmailPreviewViewModel; the tests never open it.</summary>
    internal class SaveFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Always returns false, so code that saves only on a true result never saves through this
        /// dialog.
        /// </summary>
        public bool? ShowDialog() => false;
    }
}
