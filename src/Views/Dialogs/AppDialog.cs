/*
 * Wraps ThemedDialog in static helpers: Show opens the dialog modally over the main window and
 * returns the button the user pressed, and the other helpers only fix the buttons and icon.
 */
using System.Windows;

namespace MboxToPDF.Views.Dialogs;

public static class AppDialog
{
    public static MessageBoxResult Show(
        string message,
        string title = "MboxToPDF",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.Information,
        bool redChrome = false)
    {
        // Invoke runs the dialog on the UI thread and blocks until it closes, so background
        // threads can call these helpers too.
        return Application.Current.Dispatcher.Invoke(() =>
        {
            var dlg = new ThemedDialog(title, message, buttons, icon, redChrome)
            {
                Owner = Application.Current.MainWindow,
            };
            dlg.ShowDialog();
            return dlg.Result;
        });
    }

    public static void ShowInfo(string message, string title = "Information")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public static void ShowError(string message, string title = "Error")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    public static void ShowWarning(string message, string title = "Warning")
        => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Closing with the title-bar button gives None, so that counts as No.
    /// </summary>
    public static bool Confirm(string message, string title = "Confirm")
        => Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
