/*
 * Keeps every loaded message plus a filtered, sorted copy that the other members work from.
 * Refresh rebuilds that copy whenever a filter or the order changes, then shows its first page.
 * Paging, Previous/Next and range marking read the copy or the page drawn from it, so they follow
 * each filter change. A selection change fires EmailSelected, which also drives the preview's
 * navigation flags once WirePreviewNavigation has run. Marks live on the messages themselves and
 * are cleared across the whole loaded list, not only the filtered part.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    /// <summary>
    /// The message list: folder, date and search filters applied together, the chosen order, one
    /// page at a time, the previewed message (SelectedEmail) and the marked messages
    /// (EmailItem.IsSelected) that a batch or merge takes.
    /// </summary>
    public class EmailListViewModel : ViewModelBase
    {
        public const int PageSize = 50;
        private const string SortNewestFirst = "Newest first";
        private const string SortSubject = "Subject";

        /// <summary>
        /// Every loaded message in load order; ClearHighlights works over this whole list.
        /// </summary>
        private List<EmailItem> _allEmails = new List<EmailItem>();
        /// <summary>
        /// The filtered, sorted list that pages, navigation, range marking and batches all index
        /// into.
        /// </summary>
        private List<EmailItem> _filtered = new List<EmailItem>();
        private string _folderKey = "all";
        private DateTime? _fromDate;
        private DateTime? _toDate;
        private string _searchText = string.Empty;
        private string _sortOrder = SortNewestFirst;
        private int _pageIndex;
        private EmailItem _selectedEmail;
        /// <summary>
        /// The fixed end of a shift range. It stays until SetRangeAnchor sets it again or a new
        /// list loads.
        /// </summary>
        private EmailItem _rangeAnchor;

        /// <summary>The current page, which the list shows.</summary>
        public ObservableCollection<EmailItem> PagedEmails { get; } = new ObservableCollection<EmailItem>();

        public List<string> SortOptions { get; } = new List<string> { SortNewestFirst, SortSubject };

        /// <summary>
        /// A different order refilters and returns to the first page; setting the same value does
        /// nothing.
        /// </summary>
        public string SortOrder
        {
            get => _sortOrder;
            set { if (SetProperty(ref _sortOrder, value)) Refresh(); }
        }

        public string SearchText
        {
            get => _searchText;
            // Null is stored as empty, which means no search filter.
            set { if (SetProperty(ref _searchText, value ?? string.Empty)) Refresh(); }
        }

        /// <summary>Every message that passes the filters, on all pages, in list order.</summary>
        public IReadOnlyList<EmailItem> AllEmailsForBatch => _filtered;

        /// <summary>
        /// Pages round up, with at least one: 0 messages give 1 page, and 101 give (101 + 49) / 50
        /// = 3.
        /// </summary>
        private int PageCount => Math.Max(1, (_filtered.Count + PageSize - 1) / PageSize);

        /// <summary>
        /// Shows the 1-based range of the current page, e.g. 101 messages on page index 1 give
        /// "51–100 of 101", and on index 2 "101–101 of 101".
        /// </summary>
        public string PageText => _filtered.Count == 0
            ? "0 of 0"
            : $"{_pageIndex * PageSize + 1}–{Math.Min((_pageIndex + 1) * PageSize, _filtered.Count)} of {_filtered.Count}";

        public EmailItem SelectedEmail
        {
            get => _selectedEmail;
            set
            {
                // Only a real change fires EmailSelected, including a change to null.
                if (!SetProperty(ref _selectedEmail, value)) return;
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                EmailSelected?.Invoke(value);
            }
        }

        public bool CanNavigatePrevious => SelectedIndex > 0;
        /// <summary>
        /// With nothing selected the index is -1, so Next is enabled whenever the list is not
        /// empty, and it then selects the first message.
        /// </summary>
        public bool CanNavigateNext => SelectedIndex < _filtered.Count - 1;

        /// <summary>
        /// The position in the filtered list. It is -1 when nothing is selected or when Refresh has
        /// filtered the selected message out, since Refresh leaves the selection in place.
        /// </summary>
        private int SelectedIndex => _selectedEmail == null ? -1 : _filtered.IndexOf(_selectedEmail);

        public event Action<EmailItem> EmailSelected;

        public RelayCommand NextPageCommand { get; }
        public RelayCommand PreviousPageCommand { get; }

        public EmailListViewModel()
        {
            // Both canExecute checks read _pageIndex, which is why ShowPage raises
            // CanExecuteChanged after every page change.
            NextPageCommand = new RelayCommand(() => ShowPage(_pageIndex + 1), () => _pageIndex < PageCount - 1);
            PreviousPageCommand = new RelayCommand(() => ShowPage(_pageIndex - 1), () => _pageIndex > 0);
        }

        // ── Loading and filters ──────────────────────────────────────────────

        /// <summary>Replaces the list: filters cleared, first page, nothing selected or marked.</summary>
        public void LoadEmails(List<EmailItem> emails)
        {
            // Fields are set directly so that Refresh runs once at the end; change notices for the
            // two bound properties are raised by hand.
            _allEmails = emails ?? new List<EmailItem>();
            foreach (var email in _allEmails)
                email.IsSelected = false;
            _folderKey = "all";
            _fromDate = _toDate = null;
            _searchText = string.Empty;
            _sortOrder = SortNewestFirst;
            _rangeAnchor = null;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SortOrder));
            // Clearing the selection fires EmailSelected with null when something was selected.
            SelectedEmail = null;
            Refresh();
        }

        public void ResetToInitialState() => LoadEmails(new List<EmailItem>());

        public void FilterByFolder(string folderKey)
        {
            // A null or empty key means all folders; other keys match FolderName regardless of
            // case.
            _folderKey = string.IsNullOrEmpty(folderKey) ? "all" : folderKey;
            Refresh();
        }

        /// <summary>From the start of from's day to the end of to's day; an empty bound is open.</summary>
        public void ApplyDateFilter(DateTime? from, DateTime? to)
        {
            // Times are dropped and the upper bound moves to the next midnight, which Refresh
            // compares with <, so a message at 23:59 on the to day still passes.
            _fromDate = from?.Date;
            _toDate = to?.Date.AddDays(1);
            Refresh();
        }

        /// <summary>Filters and sorts again, and goes back to the first page.</summary>
        private void Refresh()
        {
            IEnumerable<EmailItem> query = _allEmails;
            // The filters combine, and a message must pass every one that is set.
            if (_folderKey != "all")
                query = query.Where(e => string.Equals(e.FolderName, _folderKey, StringComparison.OrdinalIgnoreCase));
            if (_fromDate.HasValue)
                query = query.Where(e => e.Date >= _fromDate.Value);
            if (_toDate.HasValue)
                query = query.Where(e => e.Date < _toDate.Value);
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                // The term is trimmed and matched, regardless of case, against subject, sender
                // name and address. Whitespace-only text filters nothing.
                var term = _searchText.Trim();
                query = query.Where(e => Contains(e.Subject, term) || Contains(e.FromName, term) || Contains(e.From, term));
            }

            // Subject order uses NaturalSortComparer, newest first among equal subjects. The
            // default order breaks equal dates by MessageIndex, so ties keep their order in the
            // mbox stream.
            query = _sortOrder == SortSubject
                ? query.OrderBy(e => e.Subject, NaturalSortComparer.Instance).ThenByDescending(e => e.Date)
                : query.OrderByDescending(e => e.Date).ThenBy(e => e.MessageIndex);

            _filtered = query.ToList();
            // Forced because the content changed even when page 0 was already shown.
            ShowPage(0, force: true);
        }

        /// <summary>
        /// Null text never matches.
        /// </summary>
        private static bool Contains(string text, string term)
            => text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

        // ── Pages ────────────────────────────────────────────────────────────

        private void ShowPage(int pageIndex, bool force = false)
        {
            // Out-of-range pages are clamped, e.g. asking for index 5 when there are 3 pages shows
            // index 2.
            pageIndex = Math.Max(0, Math.Min(pageIndex, PageCount - 1));
            if (pageIndex == _pageIndex && !force) return;
            _pageIndex = pageIndex;

            // The bound collection is rebuilt item by item with the slice for this page.
            PagedEmails.Clear();
            foreach (var email in _filtered.Skip(_pageIndex * PageSize).Take(PageSize))
                PagedEmails.Add(email);

            OnPropertyChanged(nameof(PageText));
            OnPropertyChanged(nameof(CanNavigatePrevious));
            OnPropertyChanged(nameof(CanNavigateNext));
            NextPageCommand.RaiseCanExecuteChanged();
            PreviousPageCommand.RaiseCanExecuteChanged();
        }

        // ── Navigation ───────────────────────────────────────────────────────

        public void NavigateNext() => SelectAt(SelectedIndex + 1);

        public void NavigatePrevious() => SelectAt(SelectedIndex - 1);

        /// <summary>Selects a message of the filtered order, turning the page when it lies on another.</summary>
        private void SelectAt(int index)
        {
            // An index out of range, e.g. Previous at the first message, does nothing.
            if (index < 0 || index >= _filtered.Count) return;
            // Index 50 lies on page 1; ShowPage does nothing when that page is already shown.
            ShowPage(index / PageSize);
            SelectedEmail = _filtered[index];
        }

        /// <summary>Keeps the preview's Previous / Next in step with every selection change.</summary>
        public void WirePreviewNavigation(EmailPreviewViewModel preview)
        {
            // Each call adds another handler, which copies both flags after every selection
            // change.
            EmailSelected += _ =>
            {
                preview.CanNavigatePrevious = CanNavigatePrevious;
                preview.CanNavigateNext = CanNavigateNext;
            };
        }

        // ── Marking ──────────────────────────────────────────────────────────

        public void SetRangeAnchor(EmailItem email) => _rangeAnchor = email;

        /// <summary>Marks exactly the messages from the anchor to email on the current page.</summary>
        public void ApplyShiftClick(EmailItem email)
        {
            // Without an anchor, the current selection, or else the clicked message, becomes the
            // anchor and stays for later shift-clicks.
            _rangeAnchor ??= _selectedEmail ?? email;
            MarkRange(_rangeAnchor, email);
        }

        /// <summary>Moves the selection by delta within the page and marks from the anchor to it.</summary>
        public void ShiftMoveBy(int delta)
        {
            if (PagedEmails.Count == 0) return;
            // This is -1 when nothing is selected or the selection is on another page, so a move
            // of +1 lands on the first row.
            int current = _selectedEmail == null ? -1 : PagedEmails.IndexOf(_selectedEmail);
            // The target is clamped to the page: from row 49 of 50, a move of +1 stays on row 49.
            var target = PagedEmails[Math.Max(0, Math.Min(current + delta, PagedEmails.Count - 1))];
            _rangeAnchor ??= _selectedEmail ?? target;
            SelectedEmail = target;
            MarkRange(_rangeAnchor, target);
        }

        public void HighlightCurrentPage()
        {
            // Adds to existing marks, which are not cleared first.
            foreach (var email in PagedEmails)
                email.IsSelected = true;
        }

        public void ClearHighlights()
        {
            // Clears every loaded message, including ones filtered out or on other pages.
            foreach (var email in _allEmails)
                email.IsSelected = false;
        }

        /// <summary>An anchor on another page counts from the clicked message alone.</summary>
        private void MarkRange(EmailItem anchor, EmailItem email)
        {
            // A message not on the current page changes nothing.
            int end = PagedEmails.IndexOf(email);
            if (end < 0) return;
            int start = PagedEmails.IndexOf(anchor);
            if (start < 0) start = end;

            // Earlier marks are cleared everywhere, so the range replaces them: an anchor at row 3
            // and a click at row 7 leave exactly rows 3 to 7 marked.
            ClearHighlights();
            for (int i = Math.Min(start, end); i <= Math.Max(start, end); i++)
                PagedEmails[i].IsSelected = true;
        }
    }
}
