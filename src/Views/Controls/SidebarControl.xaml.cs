/*
 * Lets a click on the folder that is already selected run that folder's action again on the
 * sidebar view model. Without this, the ListBox would do nothing for such a click because the
 * selection does not change. The handler walks up from the clicked element to its ListBoxItem and
 * compares the folder with the selection by reference.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MboxToPDF.Models;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Controls
{
    public partial class SidebarControl : UserControl
    {
        public SidebarControl()
        {
            InitializeComponent();
        }

        private void FolderListBox_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as SidebarViewModel;
            if (vm == null) return;

            DependencyObject dep = e.OriginalSource as DependencyObject;
            while (dep != null)
            {
                var lbi = dep as ListBoxItem;
                if (lbi != null)
                {
                    var folder = lbi.DataContext as FolderItem;
                    // Only the currently selected folder is intercepted; clicks on other folders
                    // fall through to normal selection.
                    if (folder != null && ReferenceEquals(vm.SelectedFolder, folder))
                    {
                        vm.RefireFolder(folder);
                        // Marking the event handled stops the ListBox from processing the click
                        // further.
                        e.Handled = true;
                        return;
                    }
                }

                dep = VisualTreeHelper.GetParent(dep);
            }
        }
    }
}
