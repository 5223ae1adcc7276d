using System.Windows.Controls;

namespace MboxToPDF.Views.Pages;

/// <summary>
/// Interaction logic for LicensePage.xaml
/// </summary>
public partial class LicensePage : UserControl
{
    public LicensePage()
    {
        // Loads the XAML-defined layout for this page.
        InitializeComponent();
    }
}
