/*
 * Shows a modal upgrade prompt over the main window with optional custom text. Escape or the close
 * button dismisses it, and the hyperlink or the link area opens a purchase page in the default
 * browser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace MboxToPDF.Views.Dialogs;

public partial class UpgradeDialog : Window
{
    private const string BuyUrl = "https://selnoto.example/buy/mbox-to-pdf";

    public UpgradeDialog(string? message = null)
    {
        InitializeComponent();

        // A null or blank message keeps the text defined in the window's markup.
        if (!string.IsNullOrWhiteSpace(message))
            MessageText.Text = message;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
    }

    public static void Show(string? message = null)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var dlg = new UpgradeDialog(message)
            {
                Owner = Application.Current.MainWindow,
            };
            dlg.ShowDialog();
        });
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        OpenBrowser(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    private void LinkBorder_Click(object sender, MouseButtonEventArgs e)
    {
        OpenBrowser(BuyUrl);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell so the default browser opens it; any launch
    /// failure is swallowed and nothing is shown.
    /// </summary>
    private static void OpenBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }
}
