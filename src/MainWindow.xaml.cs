using System;
using System.Windows;
using MboxToPDF.ViewModels;
using MboxToPDF.Views.Dialogs;

namespace MboxToPDF;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Created once the window is shown: MainViewModel may ask to resume a batch at once, and
        // that dialog needs a shown window as its owner.
        Loaded += (_, __) => DataContext = new MainViewModel();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Confirm exit
        if (!AppDialog.Confirm("Are you sure you want to exit?", "Confirm Exit"))
        {
            // Cancelling here keeps the window open and skips batch cancellation below.
            e.Cancel = true;
            return;
        }

        // Stop any running operations
        if (DataContext is MainViewModel viewModel)
        {
            if (viewModel.Convert.IsBatchRunning)
            {
                // The batch is cancelled before close so its work stops with the window.
                viewModel.Convert.CancelBatchCommand.Execute(null);
            }
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Environment.Exit ends the process even if background threads still run.
        base.OnClosed(e);

        // Fast application shutdown - stop all background tasks immediately
        Environment.Exit(0);
    }
}
