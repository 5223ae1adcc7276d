/*
 * Code-behind for the conversion page; it only loads its markup-defined layout.
 */
using System.Windows.Controls;

namespace MboxToPDF.Views.Pages;

public partial class ConvertPage : UserControl
{
    public ConvertPage()
    {
        InitializeComponent();
    }
}
