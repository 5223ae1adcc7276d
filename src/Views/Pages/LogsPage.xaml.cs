/*
 * Opens a log entry's PDF in the system's default viewer. The clicked button's Tag carries the
 * file path, and a missing file or a non-string Tag is silently ignored.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MboxToPDF.Views.Pages;

/// <summary>
/// Interaction logic for LogsPage.xaml
/// </summary>
public partial class LogsPage : UserControl
{
    public LogsPage()
    {
        InitializeComponent();
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string pdfPath)
        {
            if (File.Exists(pdfPath))
            {
                Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true });
            }
        }
    }
}
