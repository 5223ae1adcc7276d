/*
 * Shows the current email's body in a WebBrowser by building a complete HTML document and
 * navigating to it as a string. When the DataContext changes, the control moves its
 * PropertyChanged handler to the new view model and then to that view model's CurrentEmail. It
 * rebuilds the page whenever the email or its body fields change. The browser's explicit size is
 * copied from its host element on size and layout changes and after each load. Small handlers open
 * a More menu, copy the subject or sender, and scroll the attachment preview into view.
 */
using System;
using System.Net;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MboxToPDF.Models;
using MboxToPDF.ViewModels;
using MboxToPDF.Services;

namespace MboxToPDF.Views.Controls
{
    public partial class EmailPreviewControl : UserControl
    {
        /// <summary>
        /// Shared by the blank page and every preview document, so the scrollbar colours match
        /// across the empty, loading and loaded states.
        /// </summary>
        private const string PreviewChromeScrollbarCss =
            "body,html{scrollbar-base-color:#e2e8f0;scrollbar-face-color:#22c55e;scrollbar-track-color:#f1f5f9;" +
            "scrollbar-arrow-color:#475569;scrollbar-highlight-color:#4ade80;scrollbar-shadow-color:#15803d;" +
            "scrollbar-3dlight-color:#f1f5f9;scrollbar-darkshadow-color:#94a3b8;}";

        /// <summary>
        /// Initial WebBrowser document. Both root elements get classic scrollbar colours so the empty
        /// state and the first HTML preview match (browsers may paint the bar from html or body).
        /// </summary>
        private const string BlankDocumentHtml =
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>" +
            "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"/>" +
            "<style>" + PreviewChromeScrollbarCss +
            "html{height:100%;margin:0;padding:0;overflow:hidden;background:#fff;}" +
            "body{min-height:100%;height:100%;margin:0;padding:0;background:#fff;" +
            "overflow-x:scroll;overflow-y:scroll;-ms-overflow-style:scrollbar;}" +
            "</style></head><body></body></html>";

        /// <summary>
        /// These hold the objects currently subscribed to, so the handler can be removed from the
        /// previous one before the next is hooked.
        /// </summary>
        private EmailItem _emailHooked;
        private EmailPreviewViewModel _vmHooked;

        private readonly IHtmlNormalizerService _htmlNormalizer = new HtmlNormalizerService();

        public EmailPreviewControl()
        {
            InitializeComponent();
            BodyWebBrowser.LoadCompleted += BodyWebBrowser_LoadCompleted;
            BodyWebBrowserHost.SizeChanged += BodyWebBrowserHost_SizeChanged;
            // LayoutUpdated is raised after every layout pass, so SyncWebBrowserSizeToHost returns
            // early when the size has not changed.
            BodyWebBrowserHost.LayoutUpdated += BodyWebBrowserHost_LayoutUpdated;
            SizeChanged += (_, __) => SyncWebBrowserSizeToHost();
            // Loaded rebuilds the page from whatever DataContext is present once the control is in
            // the tree.
            Loaded += (_, __) => RefreshBodyWebBrowser();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing first stops an old view model from keeping this control referenced and
            // from triggering rebuilds for an email that is no longer shown.
            if (_vmHooked != null)
                _vmHooked.PropertyChanged -= VmOnPropertyChanged;

            _vmHooked = this.DataContext as EmailPreviewViewModel;
            if (_vmHooked != null)
                _vmHooked.PropertyChanged += VmOnPropertyChanged;

            // Hooking the email also rebuilds the page; when the new DataContext is not a preview
            // view model, this means the blank page.
            HookEmail(_vmHooked?.CurrentEmail);
        }

        private void VmOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EmailPreviewViewModel.CurrentEmail))
            {
                HookEmail(_vmHooked.CurrentEmail);
                return;
            }

            if (e.PropertyName == nameof(EmailPreviewViewModel.AttachmentPreview))
            {
                // ContextIdle defers the scroll until layout has processed the new preview panel.
                Dispatcher.BeginInvoke(new Action(ScrollAttachmentPreviewIntoView), DispatcherPriority.ContextIdle);
            }
        }

        private void HookEmail(EmailItem email)
        {
            if (_emailHooked != null)
                _emailHooked.PropertyChanged -= EmailOnPropertyChanged;

            _emailHooked = email;

            if (_emailHooked != null)
                _emailHooked.PropertyChanged += EmailOnPropertyChanged;

            RefreshBodyWebBrowser();
        }

        private void EmailOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EmailItem.Body) ||
                e.PropertyName == nameof(EmailItem.BodyHtml) ||
                e.PropertyName == nameof(EmailItem.IsBodyLoaded))
            {
                // BeginInvoke queues the rebuild on the control's dispatcher, so it runs on the UI
                // thread; each of the three property changes queues its own rebuild.
                Dispatcher.BeginInvoke(new Action(RefreshBodyWebBrowser));
            }
        }

        private void BodyWebBrowserHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SyncWebBrowserSizeToHost();
        }

        private void BodyWebBrowserHost_LayoutUpdated(object sender, EventArgs e)
        {
            SyncWebBrowserSizeToHost();
        }

        private void SyncWebBrowserSizeToHost()
        {
            if (BodyWebBrowserHost == null || BodyWebBrowser == null)
                return;

            double outerW = BodyWebBrowserHost.ActualWidth;
            double outerH = BodyWebBrowserHost.ActualHeight;
            // Before the first layout pass the host measures zero, and such sizes are skipped.
            if (outerW <= 0 || outerH <= 0)
                return;

            double w = BodyWebBrowser.Width;
            double h = BodyWebBrowser.Height;
            // Differences under half a pixel are ignored, so LayoutUpdated does not keep writing
            // the same size; a NaN width or height means no explicit size is set yet, which forces
            // a write.
            if (!double.IsNaN(w) && !double.IsNaN(h) && Math.Abs(w - outerW) < 0.5 && Math.Abs(h - outerH) < 0.5)
                return;

            BodyWebBrowser.Width = outerW;
            BodyWebBrowser.Height = outerH;
        }

        private void BodyWebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            SyncWebBrowserSizeToHost();
            // The size is synced now and again at two later dispatcher priorities, so it is
            // reapplied after layout settles following the load.
            Dispatcher.BeginInvoke(new Action(SyncWebBrowserSizeToHost), DispatcherPriority.ContextIdle);
            Dispatcher.BeginInvoke(new Action(SyncWebBrowserSizeToHost), DispatcherPriority.Loaded);
            // Script-error suppression is repeated after each load.
            TrySuppressScriptErrors(BodyWebBrowser);
        }

        private void RefreshBodyWebBrowser()
        {
            if (BodyWebBrowser == null)
                return;

            var vm = this.DataContext as EmailPreviewViewModel;
            if (vm == null || vm.CurrentEmail == null)
            {
                SyncWebBrowserSizeToHost();
                BodyWebBrowser.NavigateToString(BlankDocumentHtml);
                return;
            }

            var email = vm.CurrentEmail;
            // Until the body is loaded, a placeholder page is shown; the later IsBodyLoaded change
            // triggers a rebuild through EmailOnPropertyChanged.
            if (!email.IsBodyLoaded)
            {
                var pendingHtml = new StringBuilder();
                AppendPreviewDocumentStart(pendingHtml);
                pendingHtml.Append("<p class=\"preview-loading\">Loading...</p>");
                AppendPreviewDocumentEnd(pendingHtml);
                SyncWebBrowserSizeToHost();
                BodyWebBrowser.NavigateToString(pendingHtml.ToString());
                return;
            }

            string body;
            if (!string.IsNullOrWhiteSpace(email.BodyHtml))
            {
                // HTML bodies pass through the normalizer before they are embedded; plain text is
                // used only when BodyHtml is blank.
                body = _htmlNormalizer.Normalize(email.BodyHtml);
            }
            else
            {
                // The text is decoded first, then encoded once, so a body that already contains
                // entities such as &amp; does not show them encoded twice.
                string decoded = WebUtility.HtmlDecode(email.Body ?? string.Empty);
                // pre-wrap keeps the text's line breaks while still wrapping long lines inside the
                // pane.
                body = "<pre style=\"white-space:pre-wrap;font-family:Segoe UI,sans-serif;margin:0\">" +
                       WebUtility.HtmlEncode(decoded) +
                       "</pre>";
            }

            // This keeps a null result from the normalizer from being appended as nothing.
            body = body ?? string.Empty;
            var html = new StringBuilder();
            AppendPreviewDocumentStart(html);
            html.Append("<div class=\"email-body\">");
            html.Append(body);
            html.Append("</div>");
            AppendPreviewDocumentEnd(html);
            // Sizing is applied before navigation so that the new page lays out at the host's
            // size.
            SyncWebBrowserSizeToHost();
            BodyWebBrowser.NavigateToString(html.ToString());

            // Suppress WebBrowser script errors / IE dialogs
            TrySuppressScriptErrors(BodyWebBrowser);
        }

        /// <summary>
        /// Writes the head, the shared stylesheet and the opening body tag; callers must append
        /// content and then call AppendPreviewDocumentEnd. The html element hides overflow while
        /// body forces both scrollbars, so body is the one scrolling element and its bars are
        /// always painted.
        /// </summary>
        private static void AppendPreviewDocumentStart(StringBuilder html)
        {
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>");
            html.Append("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"/>");
            html.Append("<style>");
            html.Append(PreviewChromeScrollbarCss);
            html.Append("html{height:100%;margin:0;padding:0;width:100%;max-width:100%;box-sizing:border-box;");
            html.Append("overflow:hidden;background:#fff;}");
            html.Append("body{min-height:100%;height:100%;margin:0;padding:0;width:100%;max-width:100%;box-sizing:border-box;");
            html.Append("background:#fff;overflow-x:scroll;overflow-y:scroll;-ms-overflow-style:scrollbar;font-family:Segoe UI,sans-serif;");
            html.Append("font-size:13px;color:#1e293b;line-height:1.55;word-wrap:break-word;word-break:break-word;}");
            html.Append(".email-body{padding:16px 20px 20px 20px;box-sizing:border-box;width:100%;max-width:none;}");
            html.Append(".preview-loading{padding:16px 20px 20px 20px;color:#94a3b8;}");
            html.Append("pre{font-family:inherit;font-size:13px;margin:0;white-space:pre-wrap;word-break:break-word;}");
            html.Append("a{color:#2563EB;}img{max-width:100%;height:auto;}");
            html.Append("table{max-width:none;}");
            html.Append("</style></head><body>");
        }

        private static void AppendPreviewDocumentEnd(StringBuilder html)
        {
            html.Append("</body></html>");
        }

        private void ScrollAttachmentPreviewIntoView()
        {
            if (AttachmentPreviewPanel == null || AttachmentsScrollViewer == null)
                return;
            AttachmentPreviewPanel.UpdateLayout();
            AttachmentPreviewPanel.BringIntoView();
        }

        /// <summary>
        /// Reaches the browser's underlying control object through reflection, trying two private
        /// field names, and sets its Silent property to true; any failure, such as a missing field
        /// or a control not yet created, leaves the browser as it was.
        /// </summary>
        private static void TrySuppressScriptErrors(WebBrowser browser)
        {
            if (browser == null) return;
            try
            {
                // WebBrowser in .NET: Silent = true drops script errors & dialogs
                var field = typeof(WebBrowser).GetField("_axIWebBrowser2",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // The second field name is tried when the first is missing or its value is still
                // null.
                if (field == null || field.GetValue(browser) == null)
                    field = typeof(WebBrowser).GetField("m_axIWebBrowser2",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                var axWebBrowser = field != null ? field.GetValue(browser) : null;
                if (axWebBrowser == null) return;
                axWebBrowser.GetType().InvokeMember("Silent",
                    System.Reflection.BindingFlags.SetProperty, null, axWebBrowser, new object[] { true });
            }
            catch { }
        }

        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.ContextMenu != null)
            {
                // A ContextMenu is shown in its own popup rather than in the control's visual
                // tree, so its placement target and Tag are set here, and the Tag gives menu items
                // this control's DataContext.
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Tag = this.DataContext;
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// A null subject or sender is copied as empty text; the clipboard can throw if another
        /// process holds it, and then the user is told the copy did not happen.
        /// </summary>
        private void CopySubject_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as EmailPreviewViewModel;
            if (vm != null && vm.CurrentEmail != null)
                CopyText(vm.CurrentEmail.Subject ?? string.Empty);
        }

        private void CopySender_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as EmailPreviewViewModel;
            if (vm != null && vm.CurrentEmail != null)
                CopyText(vm.CurrentEmail.From ?? string.Empty);
        }

        private static void CopyText(string text)
        {
            try { Clipboard.SetText(text); }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                MboxToPDF.Views.Dialogs.AppDialog.ShowWarning("The clipboard is in use by another program. Please try again.", "Copy");
            }
        }
    }
}
