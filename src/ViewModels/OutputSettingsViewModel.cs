/*
 * Bindable output options for a conversion: destination folder, file naming format, and the
 * attachment, open-folder and merge flags. Values are seeded from a fresh OutputSettings model.
 * The Convert and Stop buttons do no work here; they raise ConvertRequested and StopRequested for
 * a subscriber. Stop can execute only while IsBatchRunning is true.
 */
using System;
using System.Collections.Generic;
using MboxToPDF.Models;
using MboxToPDF.ViewModels.Base;

namespace MboxToPDF.ViewModels
{
    public class OutputSettingsViewModel : ViewModelBase
    {
        private string _savePath;
        private string _namingFormat;
        private bool _saveAttachments;
        private bool _openFolderAfterConversion;
        private bool _mergeIntoSinglePdf;
        private bool _isBatchRunning;
        public string SavePath { get => _savePath; set => SetProperty(ref _savePath, value); }
        /// <summary>
        /// Fixed choices for the picker. NamingFormat itself accepts any string and is not checked
        /// against this list.
        /// </summary>
        public List<string> NamingFormats { get; } = new List<string>
        {
            "Subject + Date (dd-mm-yyyy)",
            "Date (dd-mm-yyyy)+ Subject ",
            "Sender + Subject",
            "Custom"
        };
        public string NamingFormat { get => _namingFormat; set => SetProperty(ref _namingFormat, value); }
        public bool SaveAttachments { get => _saveAttachments; set => SetProperty(ref _saveAttachments, value); }
        public bool OpenFolderAfterConversion { get => _openFolderAfterConversion; set => SetProperty(ref _openFolderAfterConversion, value); }
        public bool MergeIntoSinglePdf { get => _mergeIntoSinglePdf; set => SetProperty(ref _mergeIntoSinglePdf, value); }


        public bool IsBatchRunning
        {
            get => _isBatchRunning;
            // CanExecute is re-queried only when the value actually changes, which enables or
            // disables the Stop button.
            set { if (SetProperty(ref _isBatchRunning, value)) StopCommand.RaiseCanExecuteChanged(); }
        }

        public RelayCommand BrowseCommand { get; }
        public RelayCommand ConvertToPdfCommand { get; }
        public RelayCommand StopCommand { get; }

        // Fired when user clicks "Convert to PDF" button
        public event Action ConvertRequested;

        // Fired when user clicks Stop
        public event Action StopRequested;

        public OutputSettingsViewModel()
        {
            // Defaults come from the OutputSettings model. MergeIntoSinglePdf is not copied and
            // starts false.
            var s = new OutputSettings();
            SavePath = s.SavePath;
            NamingFormat = s.NamingFormat;
            SaveAttachments = s.SaveAttachments;
            OpenFolderAfterConversion = s.OpenFolderAfterConversion;

            BrowseCommand = new RelayCommand(BrowseSavePath);
            ConvertToPdfCommand = new RelayCommand(() => ConvertRequested?.Invoke());
            StopCommand = new RelayCommand(() => StopRequested?.Invoke(), () => IsBatchRunning);
        }

        /// <summary>
        /// Uses the WinForms folder picker, starting at the current path. SavePath changes only
        /// when the user confirms with OK.
        /// </summary>
        private void BrowseSavePath()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = SavePath;
            using (dialog)
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    SavePath = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Repeats the constructor's seeding, then also clears the merge flag and the running flag,
        /// which disables Stop.
        /// </summary>
        public void ResetToDefaults()
        {
            var s = new OutputSettings();
            SavePath = s.SavePath;
            NamingFormat = s.NamingFormat;
            SaveAttachments = s.SaveAttachments;
            OpenFolderAfterConversion = s.OpenFolderAfterConversion;
            MergeIntoSinglePdf = false;
            IsBatchRunning = false;
        }
    }
}
