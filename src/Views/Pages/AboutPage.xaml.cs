using System.Windows.Controls;

namespace MboxToPDF.Views.Pages;

/// <summary>
/// Interaction logic for AboutPage.xaml
/// </summary>
public partial class AboutPage : UserControl
{
    public AboutPage()
    {
        // Loads the XAML-defined layout for this page.
        InitializeComponent();
    }
}
