/*
 * Hooks two global error handlers at startup: exceptions on the UI dispatcher show their message
 * in a themed dialog, while other unhandled exceptions show their full text in a standard message
 * box.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace MboxToPDF;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Global exception handling
        AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
        {
            MessageBox.Show($"An unexpected error occurred:\n\n{ex.ExceptionObject}",
                          "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        DispatcherUnhandledException += (s, ex) =>
        {
            Views.Dialogs.AppDialog.ShowError($"An unexpected error occurred:\n\n{ex.Exception?.Message}", "Error");
            // Marking it handled keeps WPF from ending the application after this exception.
            ex.Handled = true;
        };
    }
}
