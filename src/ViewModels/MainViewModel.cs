/*
 * Root view model of the main window. It builds the parser, PDF converter and checkpoint services
 * once, creates the child page view models and passes the services to the Convert page. Assigning
 * CurrentPage raises the Is…Page flags and calls ApplyNavigation, which swaps
 * CurrentPageViewModel. Opening an MBOX runs from the sidebar's AddMboxFileRequested event through
 * a file dialog and an extension check to an off-thread parse. The parse results are marshalled
 * back with RunOnUiThread into the email list and the sidebar folder counts. At construction, an
 * interrupted batch checkpoint can be resumed, which reparses its file and restarts conversion
 * from that checkpoint.
 */
using System;
using System.IO;
using System.Windows;
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;
using MboxToPDF.Views.Dialogs;

namespace MboxToPDF.ViewModels
{
    /// <summary>
    /// Pages the window can show. ApplyNavigation maps each one to a child view model and falls
    /// back to Convert for any other value.
    /// </summary>
    public enum NavigationTarget
    {
        Convert,
        License,
        About,
        Logs,
        Settings
    }
    public class MainViewModel : ViewModelBase
    {

        /// <summary>
        /// These field initializers run before the constructor body, so the services already exist
        /// when Convert.SetupServices receives them. The same instances are reused for every load,
        /// resume and reset.
        /// </summary>
        private readonly IMboxParserService _parser = new MboxParserService();
        /// <summary>
        /// The converter is composed here from an HTML normalizer, an email template service and a
        /// watermark service.
        /// </summary>
        private readonly IPdfConverterService _pdfService
           = new PdfConverterService(
               normalizer: new HtmlNormalizerService(),
               templateService: new EmailTemplateService(),
               watermarkService: new WatermarkService()
           );
        private readonly IConversionCheckpointService _checkpoint
            = new ConversionCheckpointService();

        /// <summary>
        /// MBOX currently loaded into the workspace, or null when none is. HandleHomeCommand uses
        /// this to choose between navigating and resetting.
        /// </summary>
        private string _currentMboxPath;
        /// <summary>
        /// Re-entry guard for HandleAddMboxFileAsync. It is set just before parsing and cleared in
        /// its finally block and by ResetWorkspaceToHome.
        /// </summary>
        private bool _isLoadingFile;
        private ViewModelBase _currentPageViewModel;
        private NavigationTarget _currentPage = NavigationTarget.Convert;


        public SidebarViewModel Sidebar { get; }
        public ConvertViewModel Convert { get; }
        public LicenseViewModel License { get; }
        public AboutViewModel About { get; }

        public LogsViewModel Logs { get; }
        public SettingsViewModel Settings { get; }
        public ViewModelBase CurrentPageViewModel
        {
            get => _currentPageViewModel;
            private set => SetProperty(ref _currentPageViewModel, value);
        }
        public NavigationTarget CurrentPage
        {
            get => _currentPage;
            // The result of SetProperty is ignored, so the flag notifications and ApplyNavigation
            // run on every assignment, even when the same page is assigned again. ApplyNavigation
            // reads _currentPage, so it must come after SetProperty.
            private set { SetProperty(ref _currentPage, value); OnPropertyChanged(nameof(IsConvertPage)); OnPropertyChanged(nameof(IsLicensePage)); OnPropertyChanged(nameof(IsAboutPage)); OnPropertyChanged(nameof(IsLogsPage)); OnPropertyChanged(nameof(IsSettingsPage)); ApplyNavigation(); }
        }

        public bool IsConvertPage => CurrentPage == NavigationTarget.Convert;
        public bool IsLicensePage => CurrentPage == NavigationTarget.License;
        public bool IsAboutPage => CurrentPage == NavigationTarget.About;
        public bool IsLogsPage => CurrentPage == NavigationTarget.Logs;
        public bool IsSettingsPage => CurrentPage == NavigationTarget.Settings;

        public RelayCommand NavigateToConvertCommand { get; }
        public RelayCommand NavigateToLicenseCommand { get; }
        public RelayCommand NavigateToAboutCommand { get; }
        public RelayCommand NavigateToLogsCommand { get; }
        public RelayCommand OpenSettingsCommand { get; }
        public RelayCommand OpenHelpCommand { get; }

        // ── Constructor ───────────────────────────────────────────────────────

        public MainViewModel()
        {
            // Children are created before any wiring: Logs must exist before SetupServices
            // receives it, and License before SetLicense.
            Sidebar = new SidebarViewModel();
            Logs = new LogsViewModel();
            Settings = new SettingsViewModel();
            Convert = new ConvertViewModel();
            License = new LicenseViewModel();
            About = new AboutViewModel();
            // The path is null because no file is open yet. It is replaced with the real path once
            // a file is chosen or a checkpoint is resumed.
            Convert.SetupServices(_parser, _pdfService, _checkpoint, null, Logs);
            Convert.SetLicense(License);

            // The Home button does more than navigate: HandleHomeCommand clears the workspace when
            // pressed on the Convert page with a file loaded.
            NavigateToConvertCommand = new RelayCommand(HandleHomeCommand);
            NavigateToLicenseCommand = new RelayCommand(() => CurrentPage = NavigationTarget.License);
            NavigateToAboutCommand = new RelayCommand(() => CurrentPage = NavigationTarget.About);
            NavigateToLogsCommand = new RelayCommand(() => CurrentPage = NavigationTarget.Logs);
            OpenSettingsCommand = new RelayCommand(() => CurrentPage = NavigationTarget.Settings);
            // Help is opened through the shell's default handler. If Process.Start throws, the
            // same address is shown in a dialog instead.
            OpenHelpCommand = new RelayCommand(() =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        "https://support.example/help") { UseShellExecute = true });
                }
                catch
                {
                    AppDialog.ShowInfo(
                        "Could not open browser.\n\nHelp: https://support.example/help", "Help");
                }
            });

            Sidebar.AddMboxFileRequested += HandleAddMboxFileAsync;
            // Picking a folder shows the Convert page, resets the sidebar date range to one month
            // back through now, then filters the email list by the folder key.
            Sidebar.FolderSelected += (folderKey) =>
            {
                CurrentPage = NavigationTarget.Convert;
                Sidebar.FilterFromDate = DateTime.Now.AddMonths(-1);
                Sidebar.FilterToDate = DateTime.Now;
                Convert.EmailList.FilterByFolder(folderKey);
            };
            // Applying a date filter also forces the Convert page, so the filtered list is
            // visible.
            Sidebar.FilterApplied += (from, to) => { CurrentPage = NavigationTarget.Convert; Convert.EmailList.ApplyDateFilter(from, to); };
            // The _currentPage initializer bypasses the setter, so CurrentPageViewModel is set
            // here for the first time.
            ApplyNavigation();
            // Runs last, after every service and page is wired, because a resume uses Convert,
            // Sidebar and Logs. Its dialog therefore appears while the view model is still being
            // constructed.
            CheckForIncompleteCheckpoint();
        }

        /// <summary>
        /// Declining the prompt deletes the checkpoint by Id. Any exception from the lookup or the
        /// dialog is swallowed, so construction still completes.
        /// </summary>
        private void CheckForIncompleteCheckpoint()
        {
            try
            {
                var checkpoint = _checkpoint.FindIncomplete();
                if (checkpoint == null) return;

                // Progress is shown as succeeded over total; for example, 40 of 100 converted
                // reads "Done   : 40 / 100 emails".
                var answer = AppDialog.Confirm(
                    "An interrupted batch conversion was found.\n\n" +
                    "File   : " + Path.GetFileName(checkpoint.MboxFilePath) + "\n" +
                    "Started: " + checkpoint.StartedAt.ToString("g") + "\n" +
                    "Done   : " + checkpoint.Succeeded.Count + " / " + checkpoint.TotalEmails + " emails\n\n" +
                    "Would you like to resume it now?",
                    "Resume Previous Batch");

                if (!answer)
                {
                    _checkpoint.Delete(checkpoint.Id);
                    return;
                }

                // Not awaited: as async void it returns to this caller at its first await, and the
                // rest continues later on the UI thread.
                ResumeCheckpointAsync(checkpoint);
            }
            catch { }
        }

        /// <summary>
        /// async void so it can be started from the constructor; no caller observes its exceptions,
        /// so a failed reload is caught and shown here.
        /// </summary>
        private async void ResumeCheckpointAsync(ConversionCheckpoint cp)
        {
            // A missing source file cannot be resumed, so the checkpoint is deleted after the
            // warning.
            if (!File.Exists(cp.MboxFilePath))
            {
                AppDialog.ShowWarning(
                    "Cannot resume: the original MBOX file no longer exists.\n" + cp.MboxFilePath,
                    "File Not Found");
                _checkpoint.Delete(cp.Id);
                return;
            }

            CurrentPage = NavigationTarget.Convert;
            Convert.SetLoadingState(true, "Reloading MBOX for resume…");
            // Set to true only inside the UI callback, after a successful parse with at least one
            // email. Because RunOnUiThread waits for the callback, the flag is final when it is
            // checked afterwards.
            bool reloaded = false;
            try
            {
                // The progress reporter feeds parser status text into the loading banner while the
                // file is reread.
                var parseResult = await _parser.ParseAsync(cp.MboxFilePath, CreateMboxParseProgress());
                RunOnUiThread(() =>
                {
                    if (!parseResult.Success)
                    {
                        AppDialog.ShowError("Could not reload MBOX:\n" + parseResult.ErrorMessage, "Error");
                        return;
                    }

                    // Unlike a fresh load, an empty result stops the resume, so no conversion
                    // starts on zero emails.
                    if (parseResult.Emails.Count == 0)
                    {
                        AppDialog.ShowWarning(
                            "No email messages were found in this file.\n\nIt may not be a valid MBOX archive, or the file is empty.",
                            "No messages found");
                        return;
                    }

                    _currentMboxPath = cp.MboxFilePath;
                    // Services are set up again with the real path before the emails are loaded.
                    Convert.SetupServices(_parser, _pdfService, _checkpoint, _currentMboxPath, Logs);
                    Convert.EmailList.LoadEmails(parseResult.Emails);
                    Sidebar.UpdateFolderCounts(parseResult.FolderCounts);
                    reloaded = true;
                });
            }
            catch (Exception ex)
            {
                RunOnUiThread(() => AppDialog.ShowError("Could not reload MBOX:\n" + ex.Message, "Error"));
            }
            finally
            {
                // The loading banner is cleared on success, failure or exception, before any
                // conversion restarts.
                RunOnUiThread(() => Convert.SetLoadingState(false));
            }

            if (!reloaded) return;

            // The rest of the batch goes where the checkpoint says the batch started: the folder
            // that holds its OutRoot(), under its naming format.
            Convert.OutputSettings.SavePath     = Path.GetDirectoryName(cp.OutputFolder);
            Convert.OutputSettings.NamingFormat = cp.NamingFormat;

            // Passes the checkpoint to the batch conversion as resumeFrom once the emails are
            // reloaded and the output settings are restored.
            await Convert.ConvertAllEmailsAsync(resumeFrom: cp);
        }

        /// <summary>
        /// Flow: pick a file, reject known non-MBOX extensions, reset the sidebar and banner, parse
        /// off the UI thread, then load results and report empty or partial loads.
        /// </summary>
        private async void HandleAddMboxFileAsync()
        {
            if (_isLoadingFile) return;

            // The first filter entry also accepts *.*, so extensionless archives such as "Inbox"
            // can be chosen.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select MBOX File",
                Filter = "MBOX / any file (*.mbox;*.mbx;*.mbs;*.mail;*.*)|*.mbox;*.mbx;*.mbs;*.mail;*.*|" +
                         "MBOX extensions only (*.mbox;*.mbx;*.mbs;*.mail)|*.mbox;*.mbx;*.mbs;*.mail",
                FilterIndex = 1,
                CheckFileExists = true
            };
            if (dlg.ShowDialog() != true) return;

            var filePath = dlg.FileName;

            // The rejection happens before any state is touched, so the workspace already loaded
            // stays as it was.
            if (IsUnsupportedMboxSelection(filePath, out var unsupportedMessage))
            {
                AppDialog.Show(
                    unsupportedMessage,
                    "Unsupported file",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand,
                    redChrome: true);
                return;
            }

            // Workspace state is switched to the new file before parsing starts. The path, guard
            // flag, cleared counts, banner, page and services all refer to the new file from here
            // on.
            _currentMboxPath = filePath;
            _isLoadingFile = true;
            Sidebar.ResetCounts();
            Convert.SetLoadingState(true, "Opening " + Path.GetFileName(filePath) + "…");
            CurrentPage = NavigationTarget.Convert;
            Convert.SetupServices(_parser, _pdfService, _checkpoint, filePath, Logs);
            try
            {
                var result = await _parser.ParseAsync(filePath, CreateMboxParseProgress());
                RunOnUiThread(() =>
                {
                    if (!result.Success)
                    {
                        AppDialog.ShowWarning("Could not parse the file:\n\n" + result.ErrorMessage, "Parse Error");
                        return;
                    }

                    // There is no return after this warning, so the empty list is still loaded and
                    // the folder counts are still updated.
                    if (result.Emails.Count == 0)
                    {
                        AppDialog.ShowWarning(
                            "No email messages were found in this file.\n\nIt may not be a MBOX/mail archive, or the file is empty. " +
                            "Try selecting the correct export file (often named Inbox, All Mail, or *.mbox).",
                            "No messages found");
                    }

                    Convert.EmailList.LoadEmails(result.Emails);
                    Sidebar.UpdateFolderCounts(result.FolderCounts);
                    // Messages the parser skipped are reported after the rest of the file has been
                    // loaded.
                    if (result.Errors.Count > 0)
                        AppDialog.ShowInfo(
                            result.Errors.Count + " message(s) skipped due to parsing errors.\n" +
                            "The rest of the file was loaded successfully.", "Partial Load");
                });
            }
            catch (Exception ex)
            {
                RunOnUiThread(() => AppDialog.ShowError("Unexpected error:\n\n" + ex.Message, "Error"));
            }
            finally
            {
                // The guard is cleared even after an exception, so another file can be opened.
                _isLoadingFile = false;
                RunOnUiThread(() => Convert.SetLoadingState(false));
            }
        }

        /// <summary>
        /// Example: on the Logs page with a file loaded, this only navigates to Convert. On the
        /// Convert page with a file loaded, it clears the workspace.
        /// </summary>
        private void HandleHomeCommand()
        {
            if (CurrentPage == NavigationTarget.Convert && !string.IsNullOrEmpty(_currentMboxPath))
            {
                ResetWorkspaceToHome();
            }
            else
            {
                CurrentPage = NavigationTarget.Convert;
            }
        }

        /// <summary>
        /// Returns to the startup state: no path, no loading flag, sidebar and Convert page reset,
        /// and services given a null path as in the constructor. CurrentPage is assigned last so
        /// navigation is reapplied.
        /// </summary>
        private void ResetWorkspaceToHome()
        {
            _currentMboxPath = null;
            _isLoadingFile = false;
            Sidebar.ResetToInitialState();
            Convert.ResetToInitialState();
            Convert.SetupServices(_parser, _pdfService, _checkpoint, null, Logs);
            CurrentPage = NavigationTarget.Convert;
        }

        /// <summary>
        /// Returns true only for a non-empty extension other than mbox, mbx, mbs or mail. A blank
        /// path or a name with no extension returns false, so extensionless archives pass. For
        /// example, "Inbox.zip" returns true with "ZIP archives are not supported.", while "Inbox"
        /// returns false.
        /// </summary>
        private static bool IsUnsupportedMboxSelection(string filePath, out string message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            // The dot is trimmed and the text lower-cased, so "Mail.MBOX" becomes "mbox" and is
            // accepted.
            var ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
            if (string.IsNullOrEmpty(ext))
                return false;

            switch (ext)
            {
                case "mbox":
                case "mbx":
                case "mbs":
                case "mail":
                    return false;
            }

            var name = Path.GetFileName(filePath);
            var what = DescribeUnsupportedExtension(ext);
            message =
                "You selected:\n\n" + name + "\n\n" +
                what + " are not supported.\n\n" +
                "Choose an MBOX export (*.mbox, *.mbx, *.mbs, *.mail) or an extensionless mail archive (e.g. \"Inbox\", \"All Mail\").";
            return true;
        }

        /// <summary>
        /// Maps a lower-cased extension to a plural label for the rejection message. Unlisted
        /// extensions fall back to a generic label, such as "Files with the .xyz extension".
        /// </summary>
        private static string DescribeUnsupportedExtension(string ext)
        {
            switch (ext)
            {
                case "zip":
                    return "ZIP archives";
                case "rar":
                case "tar":
                case "bz2":
                case "7z":
                case "gz":
                case "xz":
                    return "Compressed archives";
                case "pdf":
                    return "PDF documents";
                case "bmp":
                case "gif":
                case "tif":
                case "jpg":
                case "png":
                case "ico":
                case "jpeg":
                case "webp":
                case "tiff":
                    return "Image files";
                case "mp3":
                case "wav":
                case "m4a":
                case "aac":
                case "flac":
                    return "Audio files";
                case "mkv":
                case "mov":
                case "wmv":
                case "mp4":
                case "avi":
                    return "Video files";
                case "rtf":
                case "doc":
                case "odt":
                case "docx":
                    return "Word processor documents";
                case "csv":
                case "xls":
                case "ods":
                case "xlsx":
                    return "Spreadsheet files";
                case "odp":
                case "ppt":
                case "pptx":
                    return "Presentation files";
                case "msi":
                case "bat":
                case "exe":
                case "dll":
                case "cmd":
                    return "Program or script files";
                case "htm":
                case "html":
                    return "HTML pages";
                case "eml":
                    return "Single-message (.eml) files";
                case "msg":
                    return "Outlook (.msg) messages";
                default:
                    return "Files with the ." + ext + " extension";
            }
        }

        /// <summary>Marshals back to the UI thread when needed (e.g. after <see cref="MboxParserService"/> completes on the thread pool).</summary>
        private static void RunOnUiThread(Action action)
        {
            if (action == null)
                return;
            var d = Application.Current?.Dispatcher;
            // With no Application dispatcher, or when already on the UI thread, the action runs
            // inline. Otherwise Invoke blocks the caller until the action finishes on the UI
            // thread.
            if (d == null || d.CheckAccess())
                action();
            else
                d.Invoke(action);
        }

        /// <summary>Updates the UI banner while <see cref="MboxParserService"/> reads the file off the UI thread.</summary>
        private IProgress<ParseProgress> CreateMboxParseProgress()
        {
            // Progress<T> posts its callback to the synchronization context captured when it was
            // created. RunOnUiThread still covers the case where that context was not the UI one.
            return new Progress<ParseProgress>(p =>
            {
                RunOnUiThread(() =>
                {
                    // Reports that arrive after SetLoadingState(false) are ignored, so late
                    // progress does not overwrite a hidden banner's message.
                    if (Convert.IsLoading)
                        Convert.LoadingMessage = p.StatusMessage;
                });
            });
        }
        /// <summary>
        /// Reads the backing field rather than the property. The constructor calls it as well as
        /// the CurrentPage setter.
        /// </summary>
        private void ApplyNavigation()
        {
            ViewModelBase page;
            switch (_currentPage)
            {
                case NavigationTarget.License:
                    page = License;
                    break;
                case NavigationTarget.About:
                    page = About;
                    break;
                case NavigationTarget.Logs:
                    page = Logs;
                    break;
                case NavigationTarget.Settings:
                    page = Settings;
                    break;
                default:
                    page = Convert;
                    break;
            }
            CurrentPageViewModel = page;
            OnPropertyChanged(nameof(IsLogsPage));
            OnPropertyChanged(nameof(IsSettingsPage));
        }
    }
}
