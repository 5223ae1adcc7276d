/*
 * Drives conversion of MBOX messages to PDF by coordinating a message list, a preview pane and an
 * output-settings panel, which the constructor creates and wires together through events.
 * SetupServices hands in the parser, PDF converter, checkpoint and log services for the open
 * mailbox, and must run before any conversion. A single message, a parallel batch or a merged set
 * each pass a per-mailbox free quota check unless licensed, load message bodies on demand through
 * the parser, then write files under a root built from OutputSettings.SavePath and the mailbox
 * file name. Batch and merge runs share one CancellationTokenSource and the IsBatchRunning flag,
 * and their worker tasks post counters, checkpoint marks and log entries back to the WPF
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MboxToPDF.Models;
using MboxToPDF.Services;
using MboxToPDF.ViewModels.Base;
using MboxToPDF.Views.Dialogs;

namespace MboxToPDF.ViewModels
{
    public class ConvertViewModel : ViewModelBase
    {
        /// <summary>
        /// Service references are set by SetupServices and read by every conversion path; until
        /// then they are null, which is why several calls below use null-conditional access.
        /// </summary>
        private IPdfConverterService            _pdfService;
        private IMboxParserService              _parser;
        private IConversionCheckpointService    _checkpoint;
        private LogsViewModel                   _logs;
        /// <summary>
        /// Path of the open mailbox: it is passed to the parser, keys the free-usage store, and its
        /// file name names the output root; ResetToInitialState clears it.
        /// </summary>
        private string                          _currentMboxPath;
        /// <summary>
        /// Created at the start of each batch or merge and disposed and nulled in that run's
        /// finally, so a non-null value means a run is in progress; Stop, CancelBatchCommand and
        /// ResetToInitialState all end a run by cancelling it.
        /// </summary>
        private CancellationTokenSource         _batchCts;

        // ── Free quota ────────────────────────────────────────────────────────
        private const int FreeConversionLimit = 10;
        /// <summary>
        /// Loaded from FreeUsageStore for the current mailbox path in SetupServices, so the
        /// FreeConversionLimit quota is counted per mailbox file; ResetToInitialState sets it back
        /// to zero.
        /// </summary>
        private int          _freeConversionsUsed;
        /// <summary>
        /// Set through SetLicense; while it is null the user counts as unlicensed.
        /// </summary>
        private LicenseViewModel _license;

        public void SetLicense(LicenseViewModel license) => _license = license;

        /// <summary>
        /// True only when a license view model has been set and reports activation; a missing one
        /// counts as unlicensed.
        /// </summary>
        private bool IsLicensed => _license?.IsActivated == true;

        /// <summary>
        /// Clamped at zero, so 12 used gives 0 rather than -2.
        /// </summary>
        private int FreeRemaining => Math.Max(0, FreeConversionLimit - _freeConversionsUsed);

        /// <summary>Returns false and shows upgrade dialog if free quota is exhausted.</summary>
        private bool CheckFreeQuota(int requestedCount = 1)
        {
            // Licensed users skip the quota entirely.
            if (IsLicensed) return true;
            // The whole request has to fit; nothing is converted in part. With 7 used, a request
            // for 4 gives 11 > 10 and opens the upgrade dialog, while a request for 3 reaches
            // exactly 10 and passes.
            if (_freeConversionsUsed + requestedCount > FreeConversionLimit)
            {
                UpgradeDialog.Show(null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Callers invoke this once per successful conversion, so failed messages never use up
        /// quota.
        /// </summary>
        private void IncrementFreeConversions(int count = 1)
        {
            if (IsLicensed) return;
            _freeConversionsUsed += count;
            // The count is saved right after each increment under the current mailbox path, so
            // usage carries across restarts for that file.
            FreeUsageStore.Save(_currentMboxPath, _freeConversionsUsed);
        }

        // ── Sub-ViewModels ───────────────────────────────────────────────────

        public EmailListViewModel    EmailList      { get; }
        public EmailPreviewViewModel EmailPreview   { get; }
        public OutputSettingsViewModel OutputSettings { get; }

        // ── Loading state ────────────────────────────────────────────────────

        private bool _isLoading;
        /// <summary>
        /// Set together with LoadingMessage through SetLoadingState; batch runs keep it true and
        /// refresh the message as progress comes in.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private string _loadingMessage = string.Empty;
        public string LoadingMessage
        {
            get => _loadingMessage;
            set => SetProperty(ref _loadingMessage, value);
        }

        // ── Batch state ──────────────────────────────────────────────────

        private bool _isBatchRunning;
        public bool IsBatchRunning
        {
            get => _isBatchRunning;
            // OutputSettings and the page's Stop (CancelBatchCommand) are refreshed only when the
            // value really changes, which keeps their Stop/Convert state in line with this flag.
            set { if (SetProperty(ref _isBatchRunning, value)) { OutputSettings.IsBatchRunning = value; CancelBatchCommand.RaiseCanExecuteChanged(); } }
        }

        /// <summary>
        /// During runs the same text is also copied into LoadingMessage by SetLoadingState.
        /// </summary>
        private string _batchStatus = string.Empty;
        public string BatchStatus
        {
            get => _batchStatus;
            set => SetProperty(ref _batchStatus, value);
        }

        /// <summary>
        /// These counters are reset at the start of each run and incremented only inside dispatcher
        /// callbacks, so the parallel workers never update them at the same time.
        /// </summary>
        private int _batchCompleted;
        public int BatchCompleted { get => _batchCompleted; set => SetProperty(ref _batchCompleted, value); }

        /// <summary>
        /// Holds the number of messages this run will actually process, which for a resumed batch
        /// is only the remaining ones.
        /// </summary>
        private int _batchTotal;
        public int BatchTotal { get => _batchTotal; set => SetProperty(ref _batchTotal, value); }

        private int _batchFailed;
        public int BatchFailed { get => _batchFailed; set => SetProperty(ref _batchFailed, value); }

        /// <summary>
        /// Can execute only while IsBatchRunning is true; its action cancels _batchCts.
        /// </summary>
        public RelayCommand CancelBatchCommand    { get; }
        public RelayCommand DismissNotificationCommand { get; }

        // ── In-app notification ───────────────────────────────────────────────

        private void ShowInAppNotification(string message, bool success)
        {
            // Notifications are written quietly into the Logs tab.
            if (success) _logs?.AddInfo(message);
            else         _logs?.AddFailure("Operation failed", message);
        }

        // ── Toast notification ────────────────────────────────────────────────

        private bool _toastVisible;
        public bool ToastVisible
        {
            get => _toastVisible;
            set => SetProperty(ref _toastVisible, value);
        }

        private string _toastMessage = string.Empty;
        public string ToastMessage
        {
            get => _toastMessage;
            set => SetProperty(ref _toastMessage, value);
        }

        /// <summary>
        /// Replaced on every success toast; it is kept in a field so a later toast can stop the
        /// earlier timer.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _toastTimer;

        private void ShowSuccessToast(string message)
        {
            ToastMessage = message;
            ToastVisible = true;
            // Stopping the old timer first keeps an earlier toast's tick from hiding a newer
            // message too soon; each call restarts the 2.5 second window.
            _toastTimer?.Stop();
            _toastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(2500)
            };
            // The tick hides the toast and stops the timer, so it fires only once.
            _toastTimer.Tick += (_, __) => { ToastVisible = false; _toastTimer.Stop(); };
            _toastTimer.Start();
        }

        // ── Cancel toast ───────────────────────────────────────────────────────

        private bool _cancelToastVisible;
        public bool CancelToastVisible
        {
            get => _cancelToastVisible;
            set => SetProperty(ref _cancelToastVisible, value);
        }

        private string _cancelToastMessage = string.Empty;
        public string CancelToastMessage
        {
            get => _cancelToastMessage;
            set => SetProperty(ref _cancelToastMessage, value);
        }

        private System.Windows.Threading.DispatcherTimer _cancelToastTimer;

        private void ShowCancelToast(string message)
        {
            // Queued onto the application dispatcher, so the properties and the DispatcherTimer
            // are touched on the UI thread whatever thread calls this.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CancelToastMessage = message;
                CancelToastVisible = true;
                _cancelToastTimer?.Stop();
                _cancelToastTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(2000)
                };
                _cancelToastTimer.Tick += (_, __) => { CancelToastVisible = false; _cancelToastTimer.Stop(); };
                _cancelToastTimer.Start();
            });
        }

        // ── Constructor ──────────────────────────────────────────────────────

        public ConvertViewModel()
        {
            // The sub-view-models are created before anything else because the wiring below, and
            // the IsBatchRunning setter, use them.
            EmailList      = new EmailListViewModel();
            EmailPreview   = new EmailPreviewViewModel();
            OutputSettings = new OutputSettingsViewModel();

            EmailList.WirePreviewNavigation(EmailPreview);

            // Cancel uses null-conditional access, so it does nothing when no run exists; the
            // predicate keeps Stop enabled only during a run.
            CancelBatchCommand = new RelayCommand(
                () => _batchCts?.Cancel(),
                () => IsBatchRunning);

            DismissNotificationCommand = new RelayCommand(() => { }, null);

            // Wire events
            EmailList.EmailSelected         += OnEmailSelected;
            // After moving the list selection, the list's previous/next availability is copied
            // into the preview so its buttons match.
            EmailPreview.PreviousRequested  += () => { EmailList.NavigatePrevious(); UpdateNavigationState(); };
            EmailPreview.NextRequested      += () => { EmailList.NavigateNext();     UpdateNavigationState(); };
            // The Convert button routes to ConvertCurrentEmailAsync, which chooses between single,
            // batch and merged conversion.
            OutputSettings.ConvertRequested += async () => await ConvertCurrentEmailAsync();
            // The settings panel's Stop cancels the current run in the same way as
            // CancelBatchCommand.
            OutputSettings.StopRequested    += () => _batchCts?.Cancel();
        }

        // ── Setup (called once per open MBOX) ─────────────────────────────

        public void SetupServices(IMboxParserService parser, IPdfConverterService pdfService,
                                  IConversionCheckpointService checkpoint, string mboxFilePath,
                                  LogsViewModel logs = null)
        {
            // This must run once per opened mailbox before any conversion, because every path
            // below reads these services and the path.
            _parser          = parser;
            _pdfService      = pdfService;
            _checkpoint      = checkpoint;
            _currentMboxPath = mboxFilePath;
            _logs            = logs;
            // An empty or null path starts at zero used without reading the store.
            _freeConversionsUsed = string.IsNullOrEmpty(mboxFilePath)
                ? 0
                : FreeUsageStore.Load(mboxFilePath);
        }

        /// <summary>
        /// Both loading properties are set together so the message never outlives the busy flag;
        /// callers clear it with SetLoadingState(false).
        /// </summary>
        public void SetLoadingState(bool loading, string message = "")
        {
            IsLoading      = loading;
            LoadingMessage = message;
        }

        public void ResetToInitialState()
        {
            // A running batch is cancelled before its token source is dropped, so its workers see
            // the cancellation.
            _batchCts?.Cancel();
            _batchCts?.Dispose();
            _batchCts             = null;
            _currentMboxPath      = null;
            // Zeroed here and read again from the store on the next SetupServices call.
            _freeConversionsUsed  = 0;

            EmailList.ResetToInitialState();
            // Passing null empties the preview.
            EmailPreview.LoadEmail(null);
            EmailPreview.IsLoadingBody   = false;
            EmailPreview.CanNavigatePrevious = false;
            EmailPreview.CanNavigateNext = false;

            OutputSettings.ResetToDefaults();

            IsBatchRunning = false;
            BatchStatus    = string.Empty;
            BatchCompleted = BatchTotal = BatchFailed = 0;

            ToastVisible        = false;
            ToastMessage        = string.Empty;
            CancelToastVisible  = false;
            CancelToastMessage  = string.Empty;
            SetLoadingState(false);
            // Raised explicitly because IsBatchRunning may already be false, and its setter raises
            // only on an actual change.
            CancelBatchCommand.RaiseCanExecuteChanged();
        }

        // ── Email selection handler ──────────────────────────────────────────

        private async void OnEmailSelected(EmailItem email)
        {
            // Any busy state left from earlier is cleared before the new selection is shown.
            SetLoadingState(false);
            EmailPreview.LoadEmail(email);
            UpdateNavigationState();

            // Lazy-load body and attachments now (headers-only list)
            if (email != null && (!email.IsBodyLoaded || NeedsAttachmentLoadForPreview(email)) &&
                _parser != null && !string.IsNullOrEmpty(_currentMboxPath))
            {
                // The body is fetched only when the list holds headers only, or when attachments
                // are flagged but not loaded, and only once a parser and mailbox path exist.
                EmailPreview.IsLoadingBody = true;
                try
                {
                    await _parser.LoadEmailBodyAsync(_currentMboxPath, email);
                }
                catch (Exception ex)
                {
                    // On failure the error text becomes the body and the message is marked loaded,
                    // so the preview shows the error and the message no longer counts as
                    // headers-only.
                    email.Body = $"(Could not load email body: {ex.Message})";
                    email.IsBodyLoaded = true;
                }
                finally
                {
                    // The body spinner is cleared whether the load succeeds or fails.
                    EmailPreview.IsLoadingBody = false;
                }
            }
        }

        // ── Convert ──────────────────────────────────────────────────────────

        private async Task ConvertCurrentEmailAsync()
        {
            // Checked messages take priority over the previewed one; when any are checked, the
            // previewed message is ignored and the run goes to merge or batch depending on
            // MergeIntoSinglePdf.
            var checkedEmails = (EmailList.AllEmailsForBatch?.Where(e => e.IsSelected) ?? Enumerable.Empty<EmailItem>()).ToList();
            if (checkedEmails.Count > 0)
            {
                if (OutputSettings.MergeIntoSinglePdf)
                    await ConvertMergedAsync(checkedEmails);
                else
                    await ConvertAllEmailsAsync(null, checkedEmails);
                return;
            }

            var email = EmailPreview.CurrentEmail;
            if (email == null)
            {
                AppDialog.ShowInfo("Please select the email to convert.",
                                   "No Email Selected");
                return;
            }

            // A single conversion asks for one unit of quota.
            if (!CheckFreeQuota(1)) return;

            // The native library check runs before any body loading or conversion starts.
            if (_pdfService != null && !_pdfService.IsNativeDllAvailable)
            {
                ShowDllMissingMessage();
                return;
            }

            // Message browsers do not load full bodies until selected.
            // If a selected model still needs content, load it now.
            if (NeedsEmailContentForConversion(email) &&
                _parser != null && !string.IsNullOrEmpty(_currentMboxPath))
            {
                // Load errors are swallowed here, so conversion goes ahead with whatever content
                // the model already holds.
                SetLoadingState(true, "Loading email content…");
                try
                {
                    await _parser.LoadEmailBodyAsync(_currentMboxPath, email);
                }
                catch
                {
                    // Let the converter surface the non-blocking shell/skeleton if loading fails.
                }
                finally { SetLoadingState(false); }
            }

            SetLoadingState(true, $"Converting: {email.Subject?.TrimLength(60)}…");

            try
            {
                // OutDir builds SavePath, then the mailbox name, then the mail folder, for example
                // D:\Out\Work\Sent.
                var outDir = OutDir(email);
                var result = await _pdfService.ConvertEmailToPdfAsync(
                    email,
                    outDir,
                    OutputSettings.NamingFormat,
                    OutputSettings.SaveAttachments);

                if (result.Success)
                {
                    // Quota is counted only once the converter reports success.
                    IncrementFreeConversions(1);
                    EmailPreview.SetPdfResult(result);
                    _logs?.AddSuccess(email.Subject, result.PdfFilePath);
                    ShowSuccessToast("✓  PDF saved successfully");

                    if (OutputSettings.OpenFolderAfterConversion &&
                        !string.IsNullOrEmpty(result.PdfFilePath))
                    {
                        // Opens the folder that holds the new PDF, not the output root.
                        OpenFolder(Path.GetDirectoryName(result.PdfFilePath));
                    }
                }
                else
                {
                    _logs?.AddFailure(email.Subject, result.ErrorMessage);
                    AppDialog.ShowError(
                        $"Conversion failed:\n\n{result.ErrorMessage}",
                        "PDF Conversion Error");
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping conversion or logging ends here; the finally still clears
                // the busy state.
                AppDialog.ShowError($"Unexpected error:\n\n{ex.Message}", "Error");
            }
            finally
            {
                SetLoadingState(false);
            }
        }

        /// <summary>
        /// With resumeFrom, messages recorded as succeeded in that checkpoint are skipped;
        /// emailsOverride replaces the full list with the checked messages.
        /// </summary>
        public async Task ConvertAllEmailsAsync(ConversionCheckpoint resumeFrom = null, List<EmailItem> emailsOverride = null)
        {
            // A batch started while another run is active is refused with a warning.
            if (IsBatchRunning)
            {
                AppDialog.ShowWarning("A batch conversion is already running.", "Busy");
                return;
            }
            if (_pdfService != null && !_pdfService.IsNativeDllAvailable)
            {
                ShowDllMissingMessage();
                return;
            }

            // Without an override, every message the list exposes for batch work is converted.
            var allEmails = emailsOverride ?? EmailList.AllEmailsForBatch.ToList();
            if (!allEmails.Any())
            {
                ShowInAppNotification("No emails to convert. Load an MBOX file first.", false);
                return;
            }

            // Quota is checked against the full list size, before a resumed run drops the messages
            // that already succeeded.
            if (!CheckFreeQuota(allEmails.Count)) return;

            string checkpointId;
            List<EmailItem> pending;

            // On resume the existing checkpoint id is reused and only messages missing from
            // Succeeded stay pending, so failed ones are retried; for messages 1 to 5 with {1,2}
            // succeeded, 3, 4 and 5 remain.
            if (resumeFrom != null)
            {
                checkpointId = resumeFrom.Id;
                var done = new HashSet<int>(resumeFrom.Succeeded.Keys);
                pending = allEmails.Where(e => !done.Contains(e.MessageIndex)).ToList();
                BatchStatus = $"Resuming from checkpoint — {pending.Count} emails remaining";
            }
            else
            {
                // A new checkpoint records the mailbox, output root, naming format and full list;
                // with no checkpoint service the id is null, and the Mark calls below are skipped
                // through null-conditional access.
                checkpointId = _checkpoint?.Begin(_currentMboxPath, OutRoot(), OutputSettings.NamingFormat, allEmails);
                pending = allEmails;
            }

            // Each run gets a fresh token source, shared by the body load, the semaphore waits and
            // the converter.
            _batchCts = new CancellationTokenSource();
            var ct    = _batchCts.Token;

            IsBatchRunning = true;
            BatchCompleted = 0;
            BatchFailed    = 0;
            // The total is the pending count, so progress for a resumed run counts only the
            // remaining messages.
            BatchTotal     = pending.Count;
            BatchStatus    = $"Starting batch — {BatchTotal} emails…";

            try
            {
                BatchStatus = $"Loading {BatchTotal} email bodies…";
                SetLoadingState(true, BatchStatus);
                // All pending bodies are loaded in one pass before conversion begins; a
                // cancellation during this step lands in the OperationCanceledException handler.
                await _parser.LoadBodyBatchAsync(_currentMboxPath, pending, ct);

                // The semaphore limits how many conversions run at once to the converter's
                // ParallelDegree, or one when no converter is set.
                int parallelDegree = _pdfService?.ParallelDegree ?? 1;
                var semaphore = new SemaphoreSlim(parallelDegree, parallelDegree);

                // Select is lazy, so these tasks start only when WhenAll enumerates them; each
                // then waits its turn on the semaphore.
                var tasks = pending.Select(async email =>
                {
                    // WaitAsync sits outside the try, so a wait that is cancelled never reaches
                    // the finally and never releases a slot it did not take.
                    await semaphore.WaitAsync(ct);
                    try
                    {
                        // Cancellation is checked again after the slot is acquired, since the wait
                        // may have been long.
                        ct.ThrowIfCancellationRequested();
                        PdfConversionResult result;
                        try
                        {
                            result = await _pdfService.ConvertEmailToPdfAsync(
                                email, OutDir(email),
                                OutputSettings.NamingFormat,
                                OutputSettings.SaveAttachments,
                                ct);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception convEx)
                        {
                            // A non-cancellation error becomes a failed result, so one bad message
                            // is logged and counted without stopping the rest; cancellation is
                            // rethrown instead.
                            result = new PdfConversionResult { Success = false, EmailId = email.Id, ErrorMessage = convEx.Message };
                        }

                        // Counters, quota, checkpoint marks and logs are updated on the UI thread,
                        // so these updates run one at a time even though conversions run in
                        // parallel.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (result.Success)
                            {
                                BatchCompleted++;
                                IncrementFreeConversions(1);
                                // The MessageIndex recorded here is what later fills Succeeded and
                                // lets a resumed run skip this message.
                                _checkpoint?.MarkSuccess(checkpointId, email.MessageIndex, result.PdfFilePath);
                                _logs?.AddSuccess(email.Subject, result.PdfFilePath);
                            }
                            else
                            {
                                BatchFailed++;
                                _checkpoint?.MarkFailed(checkpointId, email.MessageIndex, result.ErrorMessage);
                                _logs?.AddFailure(email.Subject, result.ErrorMessage);
                            }
                            // For example, 7 succeeded and 2 failed out of 20 shows "Converted 9
                            // of 20…".
                            int totalDone = BatchCompleted + BatchFailed;
                            BatchStatus = $"Converted {totalDone} of {BatchTotal}…";
                            SetLoadingState(true, BatchStatus);
                            CancelBatchCommand.RaiseCanExecuteChanged();
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    finally
                    {
                        // Each acquired slot is released whether the conversion succeeds, fails or
                        // is cancelled.
                        semaphore.Release();
                    }
                });
                // If tasks were cancelled, awaiting throws an OperationCanceledException, so
                // Complete below is skipped and the checkpoint stays open for a resume.
                await Task.WhenAll(tasks.ToList());
                // The checkpoint is completed once every pending message has been tried, including
                // runs with failures.
                _checkpoint?.Complete(checkpointId);

                string failMsg = BatchFailed > 0 ? $"  •  {BatchFailed} failed" : string.Empty;
                // The summary counts as a success only when no message failed.
                ShowInAppNotification($"Batch complete — {BatchCompleted} converted{failMsg}. Saved under: {OutRoot()}", BatchFailed == 0);
                _logs?.AddInfo($"Batch done: {BatchCompleted} converted, {BatchFailed} failed.");

                if (OutputSettings.OpenFolderAfterConversion)
                    OpenFolder(OutRoot());
            }
            catch (OperationCanceledException)
            {
                // A cancelled run leaves its checkpoint incomplete, and the message tells the user
                // that progress can be resumed.
                BatchStatus = "Conversion suspended.";
                ShowCancelToast("Conversion suspended");
                ShowInAppNotification($"Batch cancelled — {BatchCompleted} of {BatchTotal} converted. Progress saved; resume on next launch.", false);
            }
            catch (Exception ex)
            {
                ShowInAppNotification($"Batch error: {ex.Message}", false);
            }
            finally
            {
                // Whatever the outcome, the running flag, busy state and token source are cleared,
                // so a new run can start.
                IsBatchRunning = false;
                SetLoadingState(false);
                _batchCts?.Dispose();
                _batchCts = null;
                CancelBatchCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Converts all checked emails and embeds them into one PDF.
        /// </summary>
        private async Task ConvertMergedAsync(List<EmailItem> emailsToMerge)
        {
            // Unlike a batch, a merge requested during another run returns silently.
            if (IsBatchRunning) return;

            if (!emailsToMerge.Any())
            {
                ShowInAppNotification("No emails to merge. Load an MBOX file first.", false);
                return;
            }

            // Sorting by Date, then by MessageIndex for ties, fixes the page order of the merged
            // file; two messages with the same date keep their mailbox order.
            emailsToMerge = emailsToMerge.OrderBy(e => e.Date).ThenBy(e => e.MessageIndex).ToList();

            if (_pdfService != null && !_pdfService.IsNativeDllAvailable)
            {
                ShowDllMissingMessage();
                return;
            }

            // The quota check covers every message in the merge.
            if (!CheckFreeQuota(emailsToMerge.Count)) return;

            _batchCts = new CancellationTokenSource();
            var ct = _batchCts.Token;

            IsBatchRunning = true;
            BatchCompleted = 0;
            BatchFailed    = 0;
            BatchTotal     = emailsToMerge.Count;
            BatchStatus    = $"Converting {BatchTotal} emails for merge…";
            SetLoadingState(true, BatchStatus);

            try
            {
                // ── Phase 1: convert each email to raw bytes in parallel ──────
                // Returns in emailOrder (chronological), already aligned with rawPdfList
                var (rawPdfList, emailOrder) = await CollectRawBytesAsync(emailsToMerge, ct);

                // When every conversion failed, nothing is written; the finally still resets the
                // run state.
                if (!rawPdfList.Any())
                {
                    ShowInAppNotification("None of the selected emails could be converted.", false);
                    return;
                }

                // ── Phase 2: merge & watermark & attachments on background thread ──
                BatchStatus = $"Merging {rawPdfList.Count} PDFs into one…";
                SetLoadingState(true, BatchStatus);

                // Merging runs on the thread pool; the token stops it only if cancellation came
                // before the task started.
                var merged = await Task.Run(
                    () => _pdfService.MergeAndWatermark(rawPdfList), ct);

                if (OutputSettings.SaveAttachments)
                {
                    // Attachments are gathered in emailOrder, so only messages that converted
                    // contribute, and null or zero-length attachments are left out.
                    var combined = new List<EmailAttachment>();
                    foreach (var email in emailOrder)
                    {
                        if (email?.Attachments == null) continue;
                        foreach (var att in email.Attachments)
                            if (att?.ContentBytes != null && att.ContentBytes.Length > 0)
                                combined.Add(att);
                    }

                    if (combined.Count > 0)
                        merged = await Task.Run(
                            () => _pdfService.EmbedAttachmentsInPdf(merged, combined), ct);
                }

                // ── Phase 3: save ─────────────────────────────────────────────
                var dir = OutMergedDir(emailsToMerge);
                Directory.CreateDirectory(dir);
                // The timestamp goes down to the second; GetUniquePath adds a number if that name
                // is already taken.
                var fileName = $"Merged_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                var outPath  = GetUniquePath(Path.Combine(dir, fileName));
                File.WriteAllBytes(outPath, merged);

                _logs?.AddSuccess($"Merged PDF ({rawPdfList.Count} emails)", outPath);

                // Failures here were counted by CollectRawBytesAsync; the messages merged are
                // those that converted.
                string failMsg = BatchFailed > 0 ? $"  •  {BatchFailed} failed" : string.Empty;
                ShowInAppNotification($"Merged {rawPdfList.Count} email(s) into one PDF{failMsg}. Saved to: {outPath}",
                    BatchFailed == 0);

                if (OutputSettings.OpenFolderAfterConversion)
                    OpenFolder(dir);
            }
            catch (OperationCanceledException)
            {
                // On cancellation nothing is saved and no merged file is written.
                BatchStatus = "Conversion suspended.";
                ShowCancelToast("Conversion suspended");
            }
            catch (Exception ex)
            {
                ShowInAppNotification($"Merge error: {ex.Message}", false);
            }
            finally
            {
                // The same cleanup as the batch path, so Stop and Convert return to their idle
                // state.
                IsBatchRunning = false;
                SetLoadingState(false);
                _batchCts?.Dispose();
                _batchCts = null;
                CancelBatchCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Converts each email to its raw pre-watermark PDF bytes in parallel.
        /// Returns the byte arrays **and** the corresponding emails in the same
        /// chronological order, so attachment embedding stays aligned with the PDFs.
        /// </summary>
        private async Task<(List<byte[]> pdfs, List<EmailItem> order)> CollectRawBytesAsync(
            List<EmailItem> emails, CancellationToken ct)
        {
            // All bodies are loaded before any conversion starts, using the run's token.
            BatchStatus = "Loading email bodies for merge…";
            SetLoadingState(true, BatchStatus);
            await _parser.LoadBodyBatchAsync(_currentMboxPath, emails, ct);

            int parallelDegree = _pdfService?.ParallelDegree ?? 1;
            var semaphore   = new SemaphoreSlim(parallelDegree, parallelDegree);

            // Results slot array keeps original (chronological) order
            var resultSlots = new byte[emails.Count][];

            // Each message is paired with its index in the sorted list, so results can be placed
            // back by position whatever order they finish in.
            var tasks = emails.Select((email, i) => new { email, i }).ToList()
                .Select(async item =>
                {
                    await semaphore.WaitAsync(ct);
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        PdfConversionResult res;
                        try
                        {
                            // This call produces the raw PDF bytes for one message, which
                            // MergeAndWatermark later combines into one file.
                            res = await _pdfService.ConvertEmailToRawBytesAsync(item.email, ct);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            res = new PdfConversionResult
                            {
                                Success = false, EmailId = item.email.Id,
                                ErrorMessage = ex.Message
                            };
                        }

                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            // A result reporting success but holding null or empty bytes counts as
                            // a failure, with its own log message.
                            if (res.Success && res.PdfBytes?.Length > 0)
                            {
                                // Slots are written on the UI thread at the message's own index,
                                // so the order in which tasks finish does not matter.
                                resultSlots[item.i] = res.PdfBytes;
                                BatchCompleted++;
                                IncrementFreeConversions(1);
                                _logs?.AddSuccess(item.email.Subject, "(merged into combined PDF)");
                            }
                            else
                            {
                                BatchFailed++;
                                _logs?.AddFailure(item.email.Subject,
                                    res.Success ? "Conversion produced empty PDF" : res.ErrorMessage);
                            }
                            // Progress shows messages handled out of BatchTotal, for example
                            // "Converting 5/12…".
                            BatchStatus = $"Converting {BatchCompleted + BatchFailed}/{BatchTotal}…";
                            SetLoadingState(true, BatchStatus);
                        });
                    }
                    catch (OperationCanceledException) { throw; }
                    finally { semaphore.Release(); }
                });

            // Cancellation surfaces here and rises to ConvertMergedAsync's handler.
            await Task.WhenAll(tasks.ToList());

            // Build chronological lists, skipping failed slots
            var pdfs  = new List<byte[]>();
            var order = new List<EmailItem>();
            // Null slots are skipped in step, so both lists stay aligned by index: slots [A, null,
            // C] give pdfs [A, C] and order [e0, e2].
            for (int i = 0; i < emails.Count; i++)
            {
                if (resultSlots[i] != null)
                {
                    pdfs.Add(resultSlots[i]);
                    order.Add(emails[i]);
                }
            }
            return (pdfs, order);
        }

        /// <summary>
        /// A free path is returned as is; otherwise a number is appended, for example when
        /// "Merged_x.pdf" and "Merged_x (1).pdf" exist the result is "Merged_x (2).pdf".
        /// </summary>
        private static string GetUniquePath(string path)
        {
            if (!File.Exists(path)) return path;
            var dir  = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var ext  = Path.GetExtension(path);
            int n = 1;
            while (true)
            {
                var candidate = Path.Combine(dir, $"{name} ({n}){ext}");
                if (!File.Exists(candidate)) return candidate;
                n++;
            }
        }

        // ── Output-path helpers (all routed through OutputSettings.SavePath) ──

        private string OutRoot() =>
            Path.Combine(OutputSettings.SavePath,
                         Seg(Path.GetFileNameWithoutExtension(_currentMboxPath ?? ""), "mbox"));
        /// <summary>
        /// The output root is SavePath plus the cleaned mailbox file name, or "mbox" when no path
        /// is set; OutDir adds the cleaned folder name, or "inbox" when it is empty.
        /// </summary>
        private string OutDir(EmailItem e)      => Path.Combine(OutRoot(), Seg(e?.FolderName, "inbox"));
        /// <summary>
        /// Folder names are compared ignoring case, and Distinct keeps the first spelling it meets,
        /// so "Inbox" and "INBOX" both lead to the folder named "Inbox".
        /// </summary>
        private string OutMergedDir(IEnumerable<EmailItem> emails)
        {
            // If every checked email lives in the same mail folder, name the
            // output after that folder; otherwise collect mixed folders under "Merged/".
            var folders = emails?.Where(x => x != null)
                                 .Select(x => Seg(x.FolderName, "inbox"))
                                 .Distinct(StringComparer.OrdinalIgnoreCase)
                                 .ToList();
            // A null list, an empty list or more than one folder all lead to "Merged".
            string folder = folders != null && folders.Count == 1 ? folders[0] : "Merged";
            return Path.Combine(OutRoot(), folder);
        }

        /// <summary>
        /// Cleans a name into one path segment: control characters, invalid file-name characters
        /// and slashes become '_', then leading and trailing '_', '.' and spaces are trimmed, so "
        /// ../Work " becomes "Work" and "///" falls back to the default.
        /// </summary>
        private static string Seg(string name, string dflt)
        {
            if (string.IsNullOrWhiteSpace(name)) return dflt;
            var bad = Path.GetInvalidFileNameChars();
            var s = new string(name.Trim().Select(c =>
                c < 32 || bad.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
            s = s.Trim('_', '.', ' ');
            return string.IsNullOrWhiteSpace(s) ? dflt : s;
        }

        /// <summary>
        /// Content is needed when the body was never loaded, or when attachments will be saved and
        /// the message is flagged as having some that are not yet loaded.
        /// </summary>
        private bool NeedsEmailContentForConversion(EmailItem email)
        {
            return email != null &&
                   (!email.IsBodyLoaded ||
                    (OutputSettings.SaveAttachments && email.HasAttachments &&
                     (email.Attachments == null || email.Attachments.Count == 0)));
        }

        /// <summary>
        /// The preview checks only for flagged but unloaded attachments and ignores the
        /// SaveAttachments setting.
        /// </summary>
        private static bool NeedsAttachmentLoadForPreview(EmailItem email)
        {
            return email != null && email.HasAttachments &&
                   (email.Attachments == null || email.Attachments.Count == 0);
        }

        /// <summary>
        /// The list holds the navigation state, and the preview only mirrors it after each
        /// selection or move.
        /// </summary>
        private void UpdateNavigationState()
        {
            EmailPreview.CanNavigatePrevious = EmailList.CanNavigatePrevious;
            EmailPreview.CanNavigateNext     = EmailList.CanNavigateNext;
        }

        /// <summary>
        /// Shown before any work starts whenever the converter reports its native library
        /// unavailable.
        /// </summary>
        private static void ShowDllMissingMessage()
        {
            AppDialog.ShowWarning(
                "libwkhtmltox.dll not found.\n\n" +
                "Run  Download-NativeDeps.ps1  in the project folder, or\n" +
                "place libwkhtmltox.dll (64-bit) next to MboxToPDF.exe.",
                "Native DLL Missing");
        }

        /// <summary>
        /// Only a directory that exists is opened; UseShellExecute lets the OS shell open the
        /// folder with its default handler.
        /// </summary>
        private static void OpenFolder(string folder)
        {
            if (Directory.Exists(folder))
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
    }
}
