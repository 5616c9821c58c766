/*
 * Attached properties that mirror a ListView's multiple selection into a bound IList and report
 * whether anything is selected. Setting SelectedItems to a list subscribes to the ListView's
 * SelectionChanged. Each change then clears the target list, copies the control's current
 * SelectedItems into it, and sets HasSelection. The copy runs one way only, from the control to
 * the list.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DefinitionLibrary.UI
{
    public static class ListViewBehaviours
    {
        // Adapted from https://stackoverflow.com/questions/3812274/select-all-and-deselect-all-items-in-listview
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.RegisterAttached(
                "SelectedItems",
                typeof(IList),
                typeof(ListViewBehaviours),
                new FrameworkPropertyMetadata(null, OnSelectedItemsChanged));

        public static IList GetSelectedItems(DependencyObject obj)
        {
            return (IList)obj.GetValue(SelectedItemsProperty);
        }

        public static void SetSelectedItems(DependencyObject obj, IList value)
        {
            obj.SetValue(SelectedItemsProperty, value);
        }

        public static readonly DependencyProperty HasSelectionProperty =
            DependencyProperty.RegisterAttached(
                "HasSelection",
                typeof(bool),
                typeof(ListViewBehaviours),
                new FrameworkPropertyMetadata(false));

        public static bool GetHasSelection(DependencyObject obj)
        {
            return (bool)obj.GetValue(HasSelectionProperty);
        }

        public static void SetHasSelection(DependencyObject obj, bool value)
        {
            obj.SetValue(HasSelectionProperty, value);
        }

        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ListView grid)
            {
                // Unsubscribing first keeps repeated assignments from attaching the handler more
                // than once. A null or non-IList value leaves the list unsubscribed. Controls
                // other than ListView are ignored.
                grid.SelectionChanged -= ListView_SelectionChanged;
                if (e.NewValue is IList)
                {
                    grid.SelectionChanged += ListView_SelectionChanged;
                }
            }
        }

        private static void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListView grid)
            {
                IList target = GetSelectedItems(grid);

                if (target != null)
                {
                    // The same list instance is cleared and refilled rather than replaced, so its
                    // owner keeps its reference. The item order follows grid.SelectedItems.
                    target.Clear();
                    foreach (object item in grid.SelectedItems)
                        target.Add(item);
                }
                // Updated on every selection change, even when no target list is attached.
                SetHasSelection(grid, grid.SelectedItems.Count > 0);
            }
        }
    }
}
