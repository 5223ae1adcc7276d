/*
 * Parses small archives written for each test and checks the message list, the folder each message
 * is filed under, read and starred flags, fallbacks for absent headers, and how folder counts
 * reach SidebarViewModel. In the cases shown, a recognised file name decides the folder, folder
 * headers come next, and an unrecognised file name becomes a custom key for messages whose headers
 * name no folder.
 */
using System.Linq;
using MboxToPDF.Services;
using MboxToPDF.ViewModels;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>An archive is scanned into messages, folders and counts that reach the sidebar.</summary>
    public class OpenArchiveTests
    {
        [Fact]
        public void ParseAsync_lists_messages_with_folders_and_counts_that_reach_the_sidebar()
        {
            var path = TestArchive.Write("Work - Clients.mbox",
                TestArchive.Message("Plain"),
                TestArchive.Message("Labelled", headers: "X-Gmail-Labels: Inbox,Starred\n"),
                TestArchive.Message("Junk", headers: "X-Spam-Flag: YES\n"),
                TestArchive.Message("Deleted", headers: "X-Mozilla-Status: 0201\n"),
                TestArchive.Message("Sent one", headers: "X-Gmail-Labels: Sent Mail\n"));

            var result = TestArchive.Parse(path);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(5, result.Emails.Count);
            Assert.Equal(Enumerable.Range(0, 5), result.Emails.Select(e => e.MessageIndex));
            // Work - Clients becomes work_clients: lower case, with the spaced dash collapsed into
            // one underscore.
            Assert.Equal("work_clients", result.Find("Plain").FolderName);
            // When the labels are Inbox and Starred, the message is filed under starred.
            Assert.Equal("starred", result.Find("Labelled").FolderName);
            Assert.Equal("spam", result.Find("Junk").FolderName);
            Assert.Equal("trash", result.Find("Deleted").FolderName);
            Assert.Equal("sent", result.Find("Sent one").FolderName);
            Assert.Equal(5, result.FolderCounts["all"]);

            var sidebar = new SidebarViewModel();
            // drafts is absent from the counts and shows 0, and the unknown work_clients key is
            // appended after the standard folders with its count.
            sidebar.UpdateFolderCounts(result.FolderCounts);
            Assert.Equal(5, sidebar.Folders.Single(f => f.Key == "all").Count);
            Assert.Equal(1, sidebar.Folders.Single(f => f.Key == "spam").Count);
            Assert.Equal(0, sidebar.Folders.Single(f => f.Key == "drafts").Count);
            Assert.Equal("work_clients", sidebar.Folders.Last().Key);
            Assert.Equal(1, sidebar.Folders.Last().Count);

            sidebar.ResetCounts();
            Assert.DoesNotContain(sidebar.Folders, f => f.Key == "work_clients");
            Assert.All(sidebar.Folders, f => Assert.Equal(0, f.Count));
        }

        [Fact]
        public void ParseAsync_reports_a_missing_file_as_failure()
        {
            // A missing file gives a failed result with an empty list rather than an exception.
            var result = TestArchive.Parse("/nonexistent/nowhere.mbox");

            Assert.False(result.Success);
            Assert.Equal("MBOX file not found.", result.ErrorMessage);
            Assert.Empty(result.Emails);
        }

        [Fact]
        public void FolderDetector_puts_a_known_file_name_first_and_headers_before_a_custom_name()
        {
            // A recognised file name wins even over a spam flag.
            var sent = TestArchive.Parse(TestArchive.Write("Sent Mail.mbox",
                TestArchive.Message("A", headers: "X-Spam-Flag: YES\n")));
            Assert.Equal("sent", sent.Emails[0].FolderName);

            // "All Mail" defers to the headers; an unknown first Gmail label becomes a custom key.
            var all = TestArchive.Parse(TestArchive.Write("All Mail.mbox",
                TestArchive.Message("B", headers: "X-Gmail-Labels: Work - Clients.v2,Opened\n"),
                TestArchive.Message("C", headers: "X-Status: D\n"),
                TestArchive.Message("D", headers: "X-Spam-Status: Yes, score=9\n"),
                TestArchive.Message("E", headers: "X-Gmail-Labels: Inbox,Trash\n"),
                TestArchive.Message("F")));
            // The dot in the label also becomes an underscore; X-Status D is filed as trash, a Yes
            // in X-Spam-Status as spam, Trash outranks Inbox in the labels, and no folder header
            // gives inbox.
            Assert.Equal(new[] { "work_clients_v2", "trash", "spam", "trash", "inbox" },
                         all.Emails.Select(e => e.FolderName));
        }

        [Fact]
        public void EmailHeaderMapper_reads_read_and_starred_flags_and_falls_back_for_missing_headers()
        {
            // X-Mozilla-Status decides the read flag over Status: 0001 reads as read despite
            // Status O, and 0000 as unread despite RO.
            var result = TestArchive.Parse(TestArchive.Write("inbox",
                TestArchive.Message("Moz read", headers: "X-Mozilla-Status: 0001\nStatus: O\n"),
                TestArchive.Message("Moz unread", headers: "X-Mozilla-Status: 0000\nStatus: RO\n"),
                TestArchive.Message("Status read", headers: "Status: RO\nX-Status: F\n"),
                TestArchive.Message("", from: "plain@example.com", headers: "X-Gmail-Labels: Starred\n")));

            Assert.True(result.Find("Moz read").IsRead);
            Assert.False(result.Find("Moz unread").IsRead);
            Assert.True(result.Find("Status read").IsRead);
            Assert.True(result.Find("Status read").IsStarred);
            Assert.False(result.Find("Moz read").IsStarred);

            // An empty subject is listed as (No Subject), and without a display name FromName
            // falls back to the address.
            var untitled = result.Find("(No Subject)");
            Assert.True(untitled.IsStarred);
            Assert.False(untitled.IsRead);
            Assert.Equal("plain@example.com", untitled.FromName);
            Assert.Equal("Alice Smith", result.Find("Moz read").FromName);
            Assert.Equal("carol@example.com", result.Find("Moz read").Cc);
            // Parsing alone leaves bodies unloaded.
            Assert.False(untitled.IsBodyLoaded);
        }
    }
}
