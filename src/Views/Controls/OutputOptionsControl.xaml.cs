/*
 * Code-behind that only loads the control's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace MboxToPDF.Views.Controls
{
    public partial class OutputOptionsControl : UserControl
    {
        public OutputOptionsControl()
        {
            InitializeComponent();
        }
    }
}
