/*
 * Routes mouse clicks on theme cards and accent swatches to the SettingsViewModel: each clicked
 * element's string Tag becomes the selected base theme or accent. Clicks are ignored when the Tag
 * is not a string or the DataContext is another type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Pages;

/// <summary>
/// Interaction logic for SettingsPage.xaml
/// </summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }

    private void ThemeCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is string theme)
        {
            if (DataContext is SettingsViewModel viewModel)
                viewModel.SelectedBaseTheme = theme;
        }
    }

    private void AccentSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is string accent)
        {
            if (DataContext is SettingsViewModel viewModel)
                viewModel.SelectedAccent = accent;
        }
    }
}
