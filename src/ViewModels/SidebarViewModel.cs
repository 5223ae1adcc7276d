using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using MboxToPDF.Models;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    /// <summary>
    /// The folder list with its counts, the date filter and the add-archive button; it only raises
    /// events, and MainViewModel routes them to the message list.
    /// </summary>
    public class SidebarViewModel : ViewModelBase
    {
        /// <summary>The keys FolderDetector returns, in the order the sidebar lists them.</summary>
        private static readonly (string Key, string Name)[] StandardFolders =
        {
            ("all", "All Mail"), ("inbox", "Inbox"), ("sent", "Sent"), ("drafts", "Drafts"),
            ("starred", "Starred"), ("important", "Important"), ("spam", "Spam"), ("trash", "Trash")
        };

        private FolderItem _selectedFolder;
        private DateTime? _filterFromDate;
        private DateTime? _filterToDate;

        public ObservableCollection<FolderItem> Folders { get; } = new ObservableCollection<FolderItem>(
            StandardFolders.Select(f => new FolderItem { Key = f.Key, Name = f.Name }));

        public FolderItem SelectedFolder
        {
            get => _selectedFolder;
            set
            {
                if (SetProperty(ref _selectedFolder, value) && value != null)
                    FolderSelected?.Invoke(value.Key);
            }
        }

        public DateTime? FilterFromDate { get => _filterFromDate; set => SetProperty(ref _filterFromDate, value); }
        public DateTime? FilterToDate { get => _filterToDate; set => SetProperty(ref _filterToDate, value); }

        public event Action<string> FolderSelected;
        public event Action AddMboxFileRequested;
        public event Action<DateTime?, DateTime?> FilterApplied;

        public RelayCommand AddMboxFileCommand { get; }
        public RelayCommand ApplyFilterCommand { get; }

        public SidebarViewModel()
        {
            AddMboxFileCommand = new RelayCommand(() => AddMboxFileRequested?.Invoke());
            ApplyFilterCommand = new RelayCommand(() => FilterApplied?.Invoke(FilterFromDate, FilterToDate));
        }

        /// <summary>
        /// A click on the folder already selected changes no selection, so the view asks for the
        /// event again here.
        /// </summary>
        public void RefireFolder(FolderItem folder)
        {
            if (folder != null)
                FolderSelected?.Invoke(folder.Key);
        }

        /// <summary>
        /// Folders missing from counts show 0; a key with no folder yet (a custom folder from a
        /// file name or label) gets its own folder after the standard ones.
        /// </summary>
        public void UpdateFolderCounts(Dictionary<string, int> counts)
        {
            foreach (var folder in Folders)
                folder.Count = counts.TryGetValue(folder.Key, out var n) ? n : 0;

            foreach (var kv in counts)
            {
                if (Folders.Any(f => string.Equals(f.Key, kv.Key, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var name = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(kv.Key.Replace('_', ' '));
                Folders.Add(new FolderItem { Key = kv.Key, Name = name, Count = kv.Value });
            }
        }

        public void ResetCounts()
        {
            foreach (var custom in Folders.Skip(StandardFolders.Length).ToList())
                Folders.Remove(custom);
            foreach (var folder in Folders)
                folder.Count = 0;
        }

        public void ResetToInitialState()
        {
            ResetCounts();
            SelectedFolder = null;
            FilterFromDate = null;
            FilterToDate = null;
        }
    }
}
