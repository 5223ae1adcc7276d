/*
 * Turns mouse and keyboard input on the email list box into range-highlight and navigation calls
 * on the list's view model. A plain click clears the highlights and makes the clicked email the
 * anchor, while a Shift-click extends the range from that anchor. The arrow keys move the
 * selection and re-anchor it, Shift with an arrow key extends the range, and Ctrl+A highlights the
 * current page. The handlers run in the preview phase, so when they mark an event handled, the
 * ListBox's own handling of it does not run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MboxToPDF.Models;
using MboxToPDF.ViewModels;

namespace MboxToPDF.Views.Controls
{
    public partial class EmailListControl : UserControl
    {
        public EmailListControl()
        {
            InitializeComponent();
        }

        private void EmailListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var lb = sender as ListBox;
            if (lb == null) return;
            var vm = GetViewModel(lb);
            if (vm == null) return;

            // A click that does not land inside a ListBoxItem bound to an EmailItem is left
            // entirely to the ListBox.
            if (!TryGetEmailItem(e.OriginalSource, out var email)) return;

            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            if (shift)
            {
                vm.ApplyShiftClick(email);
                vm.SelectedEmail = email;
                // Marking the event handled stops the ListBox from applying its own click
                // selection over the range just built.
                e.Handled = true;
            }
            else
            {
                vm.ClearHighlights();
                // The event is left unhandled here, so the ListBox still selects the clicked item
                // in its usual way.
                vm.SetRangeAnchor(email);
            }
        }

        private void EmailListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var lb = sender as ListBox;
            if (lb == null) return;
            var vm = GetViewModel(lb);
            if (vm == null) return;

            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            // Ctrl+A is checked before the arrow keys; the Shift state read above is shared by
            // both arrow branches.
            if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                vm.HighlightCurrentPage();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down)
            {
                if (shift)
                {
                    vm.ShiftMoveBy(1);
                    e.Handled = true;
                    return;
                }
                vm.NavigateNext();
                // After a plain move, the new selection becomes the anchor, so a later Shift move
                // extends from there.
                if (vm.SelectedEmail != null) vm.SetRangeAnchor(vm.SelectedEmail);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Up)
            {
                if (shift)
                {
                    vm.ShiftMoveBy(-1);
                    e.Handled = true;
                    return;
                }
                vm.NavigatePrevious();
                if (vm.SelectedEmail != null) vm.SetRangeAnchor(vm.SelectedEmail);
                e.Handled = true;
            }
        }

        private static EmailListViewModel GetViewModel(ListBox listBox)
        {
            return listBox.DataContext as EmailListViewModel;
        }

        /// <summary>
        /// Walks up the visual tree from the element that was hit to the nearest ListBoxItem whose
        /// DataContext is an EmailItem; it returns false, with email left null, if the root is
        /// reached first.
        /// </summary>
        private static bool TryGetEmailItem(object source, out EmailItem email)
        {
            email = null;
            var dep = source as DependencyObject;
            while (dep != null)
            {
                var listBoxItem = dep as ListBoxItem;
                if (listBoxItem != null)
                {
                    var item = listBoxItem.DataContext as EmailItem;
                    if (item != null)
                    {
                        email = item;
                        return true;
                    }
                }
                dep = VisualTreeHelper.GetParent(dep);
            }
            return false;
        }

        private void EmailListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            // Keeps the selected item visible when keyboard navigation moves the selection off
            // screen.
            if (listBox?.SelectedItem != null)
                listBox.ScrollIntoView(listBox.SelectedItem);
        }
    }
}
