using System.Windows.Controls;

namespace MboxToPDF.Views.Controls;

/// <summary>
/// Interaction logic for EmailInboxAttachmentChipsControl.xaml
/// </summary>
public partial class EmailInboxAttachmentChipsControl : UserControl
{
    public EmailInboxAttachmentChipsControl()
    {
        // Loads the XAML-defined layout for this control.
        InitializeComponent();
    }
}
