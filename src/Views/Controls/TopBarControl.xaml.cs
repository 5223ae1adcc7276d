/*
 * Code-behind that only loads the top bar's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace MboxToPDF.Views.Controls
{
    public partial class TopBarControl : UserControl
    {
        public TopBarControl()
        {
            InitializeComponent();
        }
    }
}
