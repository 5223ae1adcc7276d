using MboxToPDF.ViewModels.Base;
using MboxToPDF.Services;
using MboxToPDF.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using MboxToPDF.Views.Dialogs;
using MimeKit;

namespace MboxToPDF.ViewModels
{
    /// <summary>
    /// View model for the email preview pane. It keeps the selected email, the active tab, an open
    /// attachment preview and the PDF produced for the current email.
    /// </summary>
    public class EmailPreviewViewModel : ViewModelBase
    {
        private readonly AttachmentPreviewService _attachmentPreviewService = new AttachmentPreviewService();
        private EmailItem? _currentEmail;
        private int _selectedTabIndex;
        private bool _isLoadingBody;
        private AttachmentPreviewResult? _attachmentPreview;
        private string? _currentPdfPath;
        private byte[]? _currentPdfBytes;
        private string? _printTempPdfPath;

        public EmailItem? CurrentEmail
        {
            get => _currentEmail;
            set
            {
                SetProperty(ref _currentEmail, value);
                OnPropertyChanged(nameof(HasEmail));
                StarEmailCommand.RaiseCanExecuteChanged();
                MoreActionsCommand.RaiseCanExecuteChanged();
                // Changing the email drops the previous email's PDF and any print temp file, so
                // Download and Print can't act on a stale conversion.
                ClearPdfState();
            }
        }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                SetProperty(ref _selectedTabIndex, value);
                OnPropertyChanged(nameof(IsPreviewTab));
                OnPropertyChanged(nameof(IsHeadersTab));
                OnPropertyChanged(nameof(IsAttachmentsTab));
            }
        }

        public bool IsLoadingBody
        {
            get => _isLoadingBody;
            set => SetProperty(ref _isLoadingBody, value);
        }

        public bool HasEmail => CurrentEmail != null;
        public bool IsPreviewTab => SelectedTabIndex == 0;
        public bool IsHeadersTab => SelectedTabIndex == 1;
        public bool IsAttachmentsTab => SelectedTabIndex == 2;
        public bool HasAttachmentPreview => AttachmentPreview != null;

        public AttachmentPreviewResult? AttachmentPreview
        {
            get => _attachmentPreview;
            set
            {
                SetProperty(ref _attachmentPreview, value);
                OnPropertyChanged(nameof(HasAttachmentPreview));
                CloseAttachmentPreviewCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A PDF counts as present when there is either a file path or a non-empty byte array.
        /// Download and Print are enabled on this alone.
        /// </summary>
        private bool HasPdf => !string.IsNullOrEmpty(_currentPdfPath) || (_currentPdfBytes?.Length > 0);

        // Navigation state
        private bool _canNavigatePrevious;
        private bool _canNavigateNext;

        public bool CanNavigatePrevious
        {
            get => _canNavigatePrevious;
            set { SetProperty(ref _canNavigatePrevious, value); PreviousEmailCommand.RaiseCanExecuteChanged(); }
        }

        public bool CanNavigateNext
        {
            get => _canNavigateNext;
            set { SetProperty(ref _canNavigateNext, value); NextEmailCommand.RaiseCanExecuteChanged(); }
        }

        public event Action? PreviousRequested;
        public event Action? NextRequested;

        // Return raw headers for display
        public IEnumerable<KeyValuePair<string, string>> RawHeaders => CurrentEmail?.RawHeaders ?? Enumerable.Empty<KeyValuePair<string, string>>();

        public RelayCommand ShowPreviewTabCommand { get; }
        public RelayCommand ShowHeadersTabCommand { get; }
        public RelayCommand ShowAttachmentsTabCommand { get; }
        public RelayCommand PreviousEmailCommand { get; }
        public RelayCommand NextEmailCommand { get; }
        public RelayCommand DownloadCommand { get; }
        public RelayCommand PrintCommand { get; }
        public RelayCommand StarEmailCommand { get; }
        public RelayCommand PreviewAttachmentCommand { get; }
        public RelayCommand OpenAttachmentCommand { get; }
        public RelayCommand SaveAttachmentCommand { get; }
        public RelayCommand CloseAttachmentPreviewCommand { get; }
        public RelayCommand MoreActionsCommand { get; }

        public EmailPreviewViewModel()
        {
            ShowPreviewTabCommand = new RelayCommand(() => SelectedTabIndex = 0);
            ShowHeadersTabCommand = new RelayCommand(() => SelectedTabIndex = 1);
            ShowAttachmentsTabCommand = new RelayCommand(() => SelectedTabIndex = 2);

            PreviousEmailCommand = new RelayCommand(
                () => PreviousRequested?.Invoke(),
                () => CanNavigatePrevious
            );

            NextEmailCommand = new RelayCommand(
                () => NextRequested?.Invoke(),
                () => CanNavigateNext
            );

            DownloadCommand = new RelayCommand(ExecuteDownload, () => HasPdf);
            PrintCommand = new RelayCommand(ExecutePrint, () => HasPdf);

            StarEmailCommand = new RelayCommand(() =>
            {
                if (CurrentEmail != null)
                {
                    CurrentEmail.IsStarred = !CurrentEmail.IsStarred;
                }
            }, () => HasEmail);

            PreviewAttachmentCommand = new RelayCommand(
                p => PreviewAttachment(p as EmailAttachment),
                p => p is EmailAttachment);

            OpenAttachmentCommand = new RelayCommand(
                p => OpenAttachment(p as EmailAttachment),
                p => p is EmailAttachment);

            SaveAttachmentCommand = new RelayCommand(
                p => SaveAttachment(p as EmailAttachment),
                p => p is EmailAttachment);

            CloseAttachmentPreviewCommand = new RelayCommand(
                () => AttachmentPreview = null,
                () => HasAttachmentPreview);
            MoreActionsCommand = new RelayCommand(() => { }, () => HasEmail);
        }

        public void LoadEmail(EmailItem email)
        {
            CurrentEmail = email;
            SelectedTabIndex = 0;
            AttachmentPreview = null;
            OnPropertyChanged(nameof(RawHeaders));
        }

        /// <summary>
        /// Failed or null results are ignored, so a failed conversion leaves the previous PDF state
        /// in place.
        /// </summary>
        public void SetPdfResult(PdfConversionResult result)
        {
            if (result == null || !result.Success)
                return;

            _currentPdfPath = result.PdfFilePath;
            _currentPdfBytes = result.PdfBytes;
            DownloadCommand.RaiseCanExecuteChanged();
            PrintCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A temp file that can't be deleted is abandoned; its path is cleared anyway, so it is
        /// never retried.
        /// </summary>
        private void ClearPdfState()
        {
            AttachmentPreview = null;
            if (!string.IsNullOrEmpty(_printTempPdfPath))
            {
                try
                {
                    if (File.Exists(_printTempPdfPath))
                        File.Delete(_printTempPdfPath);
                }
                catch
                {
                    // ignore cleanup failures
                }

                _printTempPdfPath = null;
            }

            _currentPdfPath = null;
            _currentPdfBytes = null;
            DownloadCommand.RaiseCanExecuteChanged();
            PrintCommand.RaiseCanExecuteChanged();
        }

        private void ExecuteDownload()
        {
            if (!HasPdf)
                return;

            var saveDialog = new SaveFileDialog
            {
                Title = "Save PDF",
                Filter = "PDF Files (*.pdf)|*.pdf",
                FileName = Path.GetFileName(_currentPdfPath ?? "email.pdf")
            };

            if (saveDialog.ShowDialog() != true)
                return;

            // If the chosen target is the existing PDF file (compared case-insensitively, as
            // Windows paths are), nothing is written and the file is just opened. Otherwise the
            // bytes are written, or the existing file copied when only a path was set.
            if (!string.Equals(saveDialog.FileName, _currentPdfPath, StringComparison.OrdinalIgnoreCase))
            {
                if (_currentPdfBytes is { Length: > 0 })
                    File.WriteAllBytes(saveDialog.FileName, _currentPdfBytes);
                else
                    File.Copy(_currentPdfPath!, saveDialog.FileName, true);
            }

            OpenFile(saveDialog.FileName);
        }

        private void ExecutePrint()
        {
            if (!HasPdf)
                return;

            // An existing file on disk is preferred. The in-memory bytes are used only when there
            // is no path or the file has gone.
            string? pdfPath = !string.IsNullOrEmpty(_currentPdfPath) && File.Exists(_currentPdfPath)
                ? _currentPdfPath
                : null;

            // Unsaved conversions are written to a temporary file for printing.
            if (pdfPath == null && _currentPdfBytes is { Length: > 0 })
            {
                // Only one print temp file is kept per view model; the earlier one is removed
                // before a new name is made.
                if (!string.IsNullOrEmpty(_printTempPdfPath))
                {
                    try
                    {
                        if (File.Exists(_printTempPdfPath))
                            File.Delete(_printTempPdfPath);
                    }
                    catch
                    {
                        // ignore
                    }

                    _printTempPdfPath = null;
                }

                try
                {
                    // A GUID in the name keeps repeated prints from colliding with a file still
                    // held open by the viewer.
                    _printTempPdfPath = Path.Combine(
                        Path.GetTempPath(),
                        $"MboxToPDF-print-{Guid.NewGuid():N}.pdf");
                    File.WriteAllBytes(_printTempPdfPath, _currentPdfBytes);
                    pdfPath = _printTempPdfPath;
                }
                catch
                {
                    pdfPath = null;
                }
            }

            if (string.IsNullOrEmpty(pdfPath))
            {
                AppDialog.ShowWarning(
                    "Nothing to print. Convert again or save the PDF first.",
                    "Print");
                return;
            }

            try
            {
                // The shell "print" verb depends on the default PDF handler registering it. When
                // it throws, the file is opened normally and the user is told to print from there.
                Process.Start(new ProcessStartInfo
                {
                    FileName = pdfPath,
                    Verb = "print",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                try
                {
                    OpenFile(pdfPath);
                }
                catch
                {
                    // ignore follow-up failure
                }

                AppDialog.ShowInfo(
                    $"Direct print failed ({ex.Message}). The PDF was opened — use Ctrl+P there.",
                    "Print");
            }
        }

        /// <summary>
        /// Does nothing for a missing file, so callers need not check first. Process.Start can
        /// still throw, and only Print catches that.
        /// </summary>
        private static void OpenFile(string path)
        {
            if (!File.Exists(path))
                return;

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }

        private void PreviewAttachment(EmailAttachment? attachment)
        {
            if (attachment == null)
                return;

            try
            {
                AttachmentPreview = _attachmentPreviewService.CreatePreview(attachment);
                // Switches to the attachments tab so the new preview is visible.
                SelectedTabIndex = 2;
            }
            catch (Exception ex)
            {
                AppDialog.ShowWarning(
                    $"Could not preview this attachment:\n\n{ex.Message}",
                    "Attachment Preview");
            }
        }

        private void OpenAttachment(EmailAttachment? attachment)
        {
            if (attachment == null)
                return;

            try
            {
                _attachmentPreviewService.OpenWithDefaultApp(attachment);
            }
            catch (Exception ex)
            {
                AppDialog.ShowWarning(
                    $"Could not open this attachment:\n\n{ex.Message}",
                    "Open Attachment");
            }
        }

        private void SaveAttachment(EmailAttachment? attachment)
        {
            if (attachment == null)
                return;

            var saveDialog = new SaveFileDialog
            {
                Title = "Save Attachment",
                Filter = "All Files (*.*)|*.*",
                FileName = attachment.FileName ?? "attachment"
            };

            if (saveDialog.ShowDialog() != true)
                return;

            try
            {
                _attachmentPreviewService.SaveToFile(attachment, saveDialog.FileName);
                OpenFile(saveDialog.FileName);
            }
            catch (Exception ex)
            {
                AppDialog.ShowWarning(
                    $"Could not save this attachment:\n\n{ex.Message}",
                    "Save Attachment");
            }
        }
    }
}
