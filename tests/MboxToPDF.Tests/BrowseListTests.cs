/*
 * Drives EmailListViewModel with the sidebar and preview view models wired the way the window
 * routes their events. Sidebar events set the folder and date filters and search narrows further,
 * while AllEmailsForBatch holds the whole filtered set and PagedEmails only the current page. Also
 * covers natural subject order, navigation across page boundaries, range marking, and when the
 * sidebar raises FolderSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>Folder, date and search filters, order, pages, navigation and marking.</summary>
    public class BrowseListTests
    {
        /// <summary>
        /// Mail i is dated i days after 1 January 2024, so higher numbers are newer and the default
        /// newest-first order starts at the top number; for 55 messages, page one runs from Mail 55
        /// to Mail 6.
        /// </summary>
        private static List<EmailItem> LoadNumbered(int count)
        {
            var messages = Enumerable.Range(1, count).Select(i => TestArchive.Message(
                $"Mail {i}", date: new DateTime(2024, 1, 1, 12, 0, 0).AddDays(i).ToString("ddd, dd MMM yyyy HH:mm:ss") + " +0000"));
            return TestArchive.Parse(TestArchive.Write("inbox", messages.ToArray())).Emails;
        }

        [Fact]
        public void Folder_date_and_search_filters_apply_together()
        {
            var result = TestArchive.Parse(TestArchive.Write("All Mail.mbox",
                TestArchive.Message("Invoice March", date: "Fri, 15 Mar 2024 23:30:00 +0000"),
                TestArchive.Message("Invoice April", date: "Mon, 15 Apr 2024 12:00:00 +0000"),
                TestArchive.Message("Hello", date: "Fri, 15 Mar 2024 12:00:00 +0000", from: "Invoice Team <team@example.com>"),
                TestArchive.Message("Invoice junk", date: "Fri, 15 Mar 2024 12:00:00 +0000", headers: "X-Spam-Flag: YES\n")));
            var list = new EmailListViewModel();
            var sidebar = new SidebarViewModel();
            sidebar.FolderSelected += list.FilterByFolder;
            sidebar.FilterApplied += list.ApplyDateFilter;
            list.LoadEmails(result.Emails);

            // Inbox leaves out the spam-flagged message. From 18:00 and To 01:00 on 15 March still
            // keep both messages from that day, at 12:00 and 23:30, so the date filter is expected
            // to go by day and not by time.
            sidebar.SelectedFolder = sidebar.Folders.Single(f => f.Key == "inbox");
            sidebar.FilterFromDate = new DateTime(2024, 3, 15, 18, 0, 0);
            sidebar.FilterToDate = new DateTime(2024, 3, 15, 1, 0, 0);
            sidebar.ApplyFilterCommand.Execute(null);
            // Search ignores case and also matches the sender, which keeps Hello from Invoice Team
            // in the result; the later Invoice March comes first.
            list.SearchText = "INVOICE";

            Assert.Equal(new[] { "Invoice March", "Hello" }, list.AllEmailsForBatch.Select(e => e.Subject));

            sidebar.FilterToDate = null;
            sidebar.ApplyFilterCommand.Execute(null);
            Assert.Equal(3, list.AllEmailsForBatch.Count);

            // Loading again drops the folder, date and search filters, so all four messages are
            // listed, the spam one included.
            list.LoadEmails(result.Emails);
            Assert.Equal(4, list.AllEmailsForBatch.Count);
            Assert.Equal(string.Empty, list.SearchText);
        }

        [Fact]
        public void Subject_order_is_natural_and_ignores_reply_prefixes()
        {
            var list = new EmailListViewModel();
            list.LoadEmails(TestArchive.Parse(TestArchive.Write("inbox",
                TestArchive.Message("Item 10"), TestArchive.Message("Re: Item 2"), TestArchive.Message("Item"))).Emails);

            // The Re: prefix is ignored and digits compare by value, which gives Item, then Item
            // 2, then Item 10.
            list.SortOrder = "Subject";

            Assert.Equal(new[] { "Item", "Re: Item 2", "Item 10" }, list.PagedEmails.Select(e => e.Subject));
        }

        [Fact]
        public void NaturalSortComparer_compares_numbers_by_value_and_strips_prefixes()
        {
            var cmp = NaturalSortComparer.Instance;
            Assert.True(cmp.Compare("Email 2", "Email 10") < 0);
            Assert.True(cmp.Compare("Email", "Email 2") < 0);
            // Prefixes can be stacked, can differ in case and can have a space before the colon;
            // what is left after stripping them is compared without regard to case.
            Assert.Equal(0, cmp.Compare("RE: Fwd: re : Hi", "hi"));
            Assert.True(cmp.Compare("99999999999999999999", "100000000000000000000") > 0);
            Assert.Equal(0, cmp.Compare(null, ""));
        }

        [Fact]
        public void Pages_and_navigation_cross_the_page_boundary_and_the_preview_follows()
        {
            var emails = LoadNumbered(EmailListViewModel.PageSize + 5);
            var list = new EmailListViewModel();
            var preview = new EmailPreviewViewModel();
            list.WirePreviewNavigation(preview);
            list.LoadEmails(emails);

            Assert.Equal("1–50 of 55", list.PageText);
            Assert.Equal("Mail 55", list.PagedEmails[0].Subject);
            Assert.False(list.PreviousPageCommand.CanExecute(null));

            // The last row of page one still has neighbours on both sides, because navigation
            // spans the whole filtered list and not just the page.
            list.SelectedEmail = list.PagedEmails.Last();
            Assert.True(preview.CanNavigatePrevious);
            Assert.True(preview.CanNavigateNext);

            // Stepping past the page's end turns to page two and selects its first row, the same
            // instance that PagedEmails holds.
            list.NavigateNext();
            Assert.Equal("51–55 of 55", list.PageText);
            Assert.Equal("Mail 5", list.SelectedEmail.Subject);
            Assert.Same(list.PagedEmails[0], list.SelectedEmail);

            Assert.False(list.NextPageCommand.CanExecute(null));
            list.NavigateNext(); list.NavigateNext(); list.NavigateNext(); list.NavigateNext();
            Assert.Equal("Mail 1", list.SelectedEmail.Subject);
            Assert.False(preview.CanNavigateNext);
            Assert.False(preview.NextEmailCommand.CanExecute(null));

            // Five previous steps from Mail 1 pass Mail 2 to Mail 5 and cross back to Mail 6 on
            // page one, so each press moves exactly one message.
            preview.PreviousRequested += list.NavigatePrevious;
            for (int i = 0; i < 5; i++) preview.PreviousEmailCommand.Execute(null);
            Assert.Equal("1–50 of 55", list.PageText);
            Assert.Equal("Mail 6", list.SelectedEmail.Subject);
        }

        [Fact]
        public void Shift_click_and_select_all_mark_the_messages_a_batch_takes()
        {
            var list = new EmailListViewModel();
            list.LoadEmails(LoadNumbered(EmailListViewModel.PageSize + 2));
            var page = list.PagedEmails;

            list.SetRangeAnchor(page[2]);
            list.ApplyShiftClick(page[5]);
            Assert.Equal(new[] { page[2], page[3], page[4], page[5] }, list.AllEmailsForBatch.Where(e => e.IsSelected));

            // A shift-click above the anchor replaces the earlier range instead of adding to it,
            // and the anchor stays on row 2.
            list.ApplyShiftClick(page[0]);
            Assert.Equal(new[] { page[0], page[1], page[2] }, list.AllEmailsForBatch.Where(e => e.IsSelected));

            list.SelectedEmail = page[10];
            list.SetRangeAnchor(page[10]);
            // The selection moves two rows up, and the marks run from the anchor to the new
            // selection; rows 0 to 2 lose their marks.
            list.ShiftMoveBy(-2);
            Assert.Same(page[8], list.SelectedEmail);
            Assert.Equal(new[] { page[8], page[9], page[10] }, list.AllEmailsForBatch.Where(e => e.IsSelected));

            // Only the current page is marked, which is PageSize rows, not the two messages on
            // page two.
            list.HighlightCurrentPage();
            Assert.Equal(EmailListViewModel.PageSize, list.AllEmailsForBatch.Count(e => e.IsSelected));

            list.ClearHighlights();
            Assert.DoesNotContain(list.AllEmailsForBatch, e => e.IsSelected);
        }

        [Fact]
        public void Sidebar_fires_FolderSelected_on_a_new_selection_and_on_a_reclick()
        {
            var sidebar = new SidebarViewModel();
            var fired = new List<string>();
            sidebar.FolderSelected += fired.Add;
            var inbox = sidebar.Folders.Single(f => f.Key == "inbox");

            // Assigning the same folder again changes nothing and raises no event, RefireFolder
            // raises the event, and the reset to null raises none, so inbox is recorded twice.
            sidebar.SelectedFolder = inbox;
            sidebar.SelectedFolder = inbox;
            sidebar.RefireFolder(inbox);
            sidebar.ResetToInitialState();

            Assert.Equal(new[] { "inbox", "inbox" }, fired);
            Assert.Null(sidebar.SelectedFolder);
        }
    }
}
