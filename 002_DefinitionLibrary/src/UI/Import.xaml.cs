/*
 * Backs a WPF import window. It creates an ImportViewModel, binds it as DataContext and shows a
 * success message box for each kind of import the view model reports. It also manages the columns
 * of the ResultsView and ResultItemHistoryList grid views. On load it records each column's width,
 * applies caller-supplied width and visibility overrides, and caches the ResultsView columns so
 * hidden ones can be put back in their original position. On closing it exposes the widths that
 * changed and the optional columns that are hidden, through UpdatedColumnWidths and
 * UpdatedInvisibleColumns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using DefinitionLibrary.Document;
using DefinitionLibrary.UI;
using DefinitionLibrary.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for Import.xaml
    /// </summary>
    public partial class Import : Window
    {
        /// <summary>
        /// Column widths keyed by header Name, as they are before any overrides are applied. This
        /// is the baseline CaptureUpdatedColumnWidths compares against.
        /// </summary>
        private readonly Dictionary<string, double> defaultColumnWidths = new Dictionary<string, double>();
        /// <summary>
        /// Rebuilt on closing. It holds only columns whose width differs from the load-time default
        /// by more than 0.1.
        /// </summary>
        private readonly Dictionary<string, double> updatedColumnWidths = new Dictionary<string, double>();
        public Dictionary<string, double> UpdatedColumnWidths => updatedColumnWidths;
        /// <summary>
        /// Rebuilt on closing with each show/hide key whose column is absent from ResultsView at
        /// that moment.
        /// </summary>
        private readonly List<string> updatedInvisibleColumns = new List<string>();
        public List<string> UpdatedInvisibleColumns => updatedInvisibleColumns;

        public readonly ImportViewModel ViewModel;

        private readonly IRemoteStorageManager rsm;

        private readonly IFileLogger logger;

        /// <summary>
        /// May be null. Keys are header Names, and the values replace XAML widths during load.
        /// </summary>
        private readonly Dictionary<string, double> columnWidthOverrides;

        /// <summary>
        /// May be null. Header Names listed here are hidden at load; they are matched with Eq, not
        /// ==.
        /// </summary>
        private readonly List<string> columnVisibilityOverrides;

        /// <summary>
        /// Maps a hideable header Name to a position number, a getter that reads the view model's
        /// visibility flag, and a setter that writes it.
        /// </summary>
        private Dictionary<string, Tuple<int, Func<bool>, Action<bool>>> showHideColumns;

        /// <summary>
        /// Builds a new list on each access. The casts throw if either list's View is set to
        /// something other than a GridView.
        /// </summary>
        private List<GridView> gridViews
        {
            get
            {
                return new List<GridView>() { (GridView)ResultsView.View, (GridView)ResultItemHistoryList.View };
            }
        }

        /// <summary>
        /// Both override parameters are optional. Passing null or an empty collection leaves the
        /// XAML defaults in place.
        /// </summary>
        public Import(IRemoteStorageManager rsm, ICanvasContext cc, IFileLogger logger, 
            Dictionary<string, double> columnWidthOverrides = null, 
            List<string> columnVisibilityOverrides = null)
        {
            InitializeComponent();
            this.rsm = rsm;
            this.logger = logger;
            this.columnWidthOverrides = columnWidthOverrides;
            this.columnVisibilityOverrides = columnVisibilityOverrides;

#pragma warning disable
            // This is required to trigger EventTrigger in XAML
            new Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);
#pragma warning restore

            // Created after InitializeComponent so the named controls exist. It is set as
            // DataContext because Import_Loaded only loads the view model when DataContext is an
            // ImportViewModel.
            ViewModel = new ImportViewModel(rsm, cc, logger);
            DataContext = ViewModel;

            Loaded += Import_Loaded;
            Closing += Import_Closing;

            // The four import events differ only in the wording of the message box.
            // OnColumnVisibilityUpdate drives adding and removing columns, and ResultsItemSelected
            // scrolls the history list.
            ViewModel.ClusterImported += ViewModel_ClusterImported;
            ViewModel.HopsImported += ViewModel_HopsImported;
            ViewModel.ScriptImported += ViewModel_ScriptImported;
            ViewModel.SnippetImported += ViewModel_SnippetImported;
            ViewModel.OnColumnVisibilityUpdate += OnColumnVisibilityUpdate;
            ViewModel.ResultsItemSelected += ResultsItemSelected;

            // The getters fall back to true when ViewModel is null, so a column counts as visible
            // before the view model exists.
            showHideColumns = new Dictionary<string, Tuple<int, Func<bool>, Action<bool>>>()
            {
                { "Versions", new Tuple<int, Func<bool>, Action<bool>>(1, () => { return ViewModel?.IsVersionColumnVisible ?? true; }, (bool isVisible) => { ViewModel.IsVersionColumnVisible = isVisible; }) },
                { "Location", new Tuple<int, Func<bool>, Action<bool>>(2, () => { return ViewModel?.IsStorageLocationColumnVisible ?? true; }, (bool isVisible) => { ViewModel.IsStorageLocationColumnVisible = isVisible; }) },
                { "Platform", new Tuple<int, Func<bool>, Action<bool>>(3, () => { return ViewModel?.IsPlatformColumnVisible ?? true; }, (bool isVisible) => { ViewModel.IsPlatformColumnVisible = isVisible; }) },
                { "Owner", new Tuple<int, Func<bool>, Action<bool>>(4, () => { return ViewModel?.IsOwnerColumnVisible ?? true; }, (bool isVisible) => { ViewModel.IsOwnerColumnVisible = isVisible; }) }
            };
        }

        /// <summary>
        /// Events that are not ImportEventArgs, or that carry no Revision, are ignored silently, so
        /// no message box appears.
        /// </summary>
        private void ViewModel_SnippetImported(object sender, EventArgs e)
        {
            if (!(e is ImportEventArgs) || ((ImportEventArgs)e).Revision == null)
            {
                return;
            }
            ImportEventArgs args = (ImportEventArgs)e;
            var name = args.Revision.Name;
            var version = args.Revision.Version;
            // raise a message box to tell the user we imported the file successfully
            MessageBox.Show($"Imported {name} v{version} successfully as a snippet", "Import successful", MessageBoxButton.OK);
        }

        /// <summary>
        /// Same guard as the snippet handler; only the message text differs.
        /// </summary>
        private void ViewModel_ScriptImported(object sender, EventArgs e)
        {
            if (!(e is ImportEventArgs) || ((ImportEventArgs)e).Revision == null)
            {
                return;
            }
            ImportEventArgs args = (ImportEventArgs)e;
            var name = args.Revision.Name;
            var version = args.Revision.Version;
            // raise a message box to tell the user we imported the file successfully
            MessageBox.Show($"Imported {name} v{version} successfully into a new script component", "Import successful", MessageBoxButton.OK);
        }

        /// <summary>
        /// Same guard as the snippet handler; the message names a Hops component.
        /// </summary>
        private void ViewModel_HopsImported(object sender, EventArgs e)
        {
            if (!(e is ImportEventArgs) || ((ImportEventArgs)e).Revision == null)
            {
                return;
            }
            ImportEventArgs args = (ImportEventArgs)e;
            var name = args.Revision.Name;
            var version = args.Revision.Version;
            // raise a message box to tell the user we imported the file successfully
            MessageBox.Show($"Imported {name} v{version} successfully into a new Hops component", "Import successful", MessageBoxButton.OK);
        }

        /// <summary>
        /// Same guard as the snippet handler; the message says cluster.
        /// </summary>
        private void ViewModel_ClusterImported(object sender, EventArgs e)
        {
            if (!(e is ImportEventArgs) || ((ImportEventArgs)e).Revision == null)
            {
                return;
            }
            ImportEventArgs args = (ImportEventArgs)e;
            var name = args.Revision.Name;
            var version = args.Revision.Version;
            // raise a message box to tell the user we imported the file successfully
            MessageBox.Show($"Imported {name} v{version} successfully as a cluster", "Import successful", MessageBoxButton.OK);
        }

        /// <summary>
        /// The order matters. Defaults are captured before width overrides and the column cache is
        /// filled before visibility overrides, and only then does the view model load.
        /// </summary>
        public async void Import_Loaded(object sender, RoutedEventArgs e)
        {
            CaptureDefaultColumnWidths();

            // If overrides were applied first they would be recorded as defaults. A column still
            // at its overridden width would then not be reported on closing, and the override
            // would be lost.
            if (columnWidthOverrides != null && columnWidthOverrides.Any())
            {
                SetColumnWidthOverrides();
            }

            // Caching happens before visibility overrides. If turning a flag off leads to
            // OnColumnVisibilityUpdate removing a column, the cache must already hold that column
            // for it to be reinserted later.
            CacheInitialColumns();

            if (columnVisibilityOverrides != null && columnVisibilityOverrides.Any())
            {
                SetColumnVisibilityOverrides();
            }

            if (DataContext is ImportViewModel viewModel)
            {
                // Subscribed here rather than in the constructor, so description rendering starts
                // only once the window has loaded.
                viewModel.PropertyChanged += ViewModel_PropertyChanged;

                // Lets the view model close the window without referencing it.
                viewModel.Close += () => Close();

                await viewModel.Load();
            }
        }

        /// <summary>
        /// Widths and hidden columns are captured before the window goes away, so the owner can
        /// read both public properties after ShowDialog returns.
        /// </summary>
        private void Import_Closing(object sender, CancelEventArgs e)
        {
            CaptureUpdatedColumnWidths();
            CaptureUpdatedInvisibleColumns();
        }

        /// <summary>
        /// Hides nothing directly. It only sets view model flags to false for hideable ResultsView
        /// columns named in the overrides, and it never turns a flag on.
        /// </summary>
        private void SetColumnVisibilityOverrides()
        {
            if (!(ResultsView.View is GridView gridView))
            {
                return;
            }

            // Iterates over a snapshot copy, so the loop is not broken if a setter's effects
            // change gridView.Columns during enumeration.
            var columnsToRemove = gridView.Columns.ToList();

            foreach (var col in columnsToRemove)
            {
                var header = col.Header as GridViewColumnHeader;
                if (header != null && showHideColumns.ContainsKey(header.Name))
                {
                    if (columnVisibilityOverrides.Any(columnHeader => columnHeader.Eq(header.Name)))
                    {
                        // Only the setter is used. For example, overrides ["owner"] match the
                        // "Owner" key through Eq, and IsOwnerColumnVisible becomes false.
                        var (index, getter, setter) = showHideColumns[header.Name];
                        setter(false);
                    }
                }
            }
        }

        /// <summary>
        /// Applies override widths to both grid views by header Name. Columns whose names are not
        /// in the dictionary keep their XAML width.
        /// </summary>
        private void SetColumnWidthOverrides()
        {
            foreach (GridView gridView in gridViews)
            {
                foreach (GridViewColumn column in gridView.Columns.Where(c => c.Header is GridViewColumnHeader))
                {
                    GridViewColumnHeader header = (GridViewColumnHeader)column.Header;

                    if (header != null)
                    {
                        var columnName = header.Name.ToString();
                        if (columnWidthOverrides.TryGetValue(columnName, out var width))
                        {
                            column.Width = width;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the starting width of each named column in both views. Columns whose header is
        /// not a GridViewColumnHeader, or whose Name is empty, are skipped.
        /// </summary>
        private void CaptureDefaultColumnWidths()
        {
            foreach (GridView gridView in gridViews)
            {
                foreach (GridViewColumn column in gridView.Columns.Where(c => c.Header is GridViewColumnHeader))
                {
                    GridViewColumnHeader header = (GridViewColumnHeader)column.Header;

                    if (header != null)
                    {
                        var columnName = header?.Name?.ToString();
                        if (!string.IsNullOrEmpty(columnName))
                        {
                            // Upsert stores the width under the header Name. A name that appears
                            // in both views shares one entry.
                            defaultColumnWidths.Upsert(columnName, column.Width);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports only real changes. With a default of 120, a width of 120.05 is within the 0.1
        /// tolerance and is not reported, while 150 is reported as 150.
        /// </summary>
        private void CaptureUpdatedColumnWidths()
        {
            // Cleared so that a second closing attempt, for example after a cancelled close,
            // starts fresh instead of adding to the previous results.
            updatedColumnWidths.Clear();

            foreach (GridView gridView in gridViews)
            {
                foreach (GridViewColumn column in gridView.Columns.Where(c => c.Header is GridViewColumnHeader))
                {
                    GridViewColumnHeader header = (GridViewColumnHeader)column.Header;
                    if (header != null)
                    {
                        var columnName = header.Name.ToString();
                        // Columns with no recorded default are never reported, whatever their
                        // width.
                        if (defaultColumnWidths.ContainsKey(columnName) && Math.Abs(defaultColumnWidths[columnName] - column.Width) > 0.1)
                        {
                            updatedColumnWidths.Add(columnName, column.Width);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks only the hideable keys against ResultsView's current header Names. For example,
        /// if "Platform" was removed, the list becomes ["Platform"].
        /// </summary>
        private void CaptureUpdatedInvisibleColumns()
        {
            updatedInvisibleColumns.Clear();

            // Uses the same header-Name projection that OnColumnVisibilityUpdate uses to find
            // columns.
            var allColumns = (ResultsView.View as GridView).Columns?.Where(c => c.Header is GridViewColumnHeader)?.Select(c => ((GridViewColumnHeader)c.Header).Name)?.ToList();
            foreach (var columnName in showHideColumns.Keys)
            {
                if (allColumns.All(c => !c.Eq(columnName)))
                {
                    updatedInvisibleColumns.Add(columnName);
                }
            }
        }

        /// <summary>
        /// Property changes may arrive on a background thread. In that case the handler re-invokes
        /// itself synchronously on the dispatcher and returns, so the markdown rendering below
        /// always runs on the UI thread.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(() => ViewModel_PropertyChanged(sender, e));
                return;
            }
            
            // Only DescriptionMarkdown changes are handled. The description text block is rebuilt
            // from the new markdown each time.
            if(e.PropertyName == nameof(ImportViewModel.DescriptionMarkdown))
            {
                var viewModel = DataContext as ImportViewModel;
                UIHelper.CreateTextBlockWithMarkdown(descriptionTextBlock, viewModel.DescriptionMarkdown);
            }
        }

        /// <summary>
        /// After a result is selected, the history list is scrolled so its newest, last entry is
        /// visible. An empty or missing list does nothing.
        /// </summary>
        private void ResultsItemSelected(object sender, EventArgs e)
        {
            // scroll the history list to the end
            if (ResultItemHistoryList != null && ResultItemHistoryList.Items.Count > 0)
            {
                var lastItem = ResultItemHistoryList.Items[ResultItemHistoryList.Items.Count - 1];
                if (lastItem == null) return;
                
                // Scrolling is queued through Helper.RunOnUiThread rather than done directly in
                // the event handler.
                Helper.RunOnUiThread(() => ResultItemHistoryList.ScrollIntoView(lastItem));
            }
        }

        /// <summary>
        /// Shared Loaded handler for list views. It brings the selected item into view, or the last
        /// item when nothing is selected. An empty list is left alone.
        /// </summary>
        private void ListView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var listView = (ListView)sender;
            if(listView.SelectedItem == null)
            {
                int lastItemIndex = listView.Items.Count - 1;
                if(lastItemIndex >= 0)
                {
                    var lastItem = listView.Items[lastItemIndex];
                    listView.ScrollIntoView(lastItem);
                }
            }
            else
            {
                listView.ScrollIntoView(listView.SelectedItem);
            }
        }

        /// <summary>
        /// Enter commits the typed text to CurrentTag. The view model comes from the ComboBox Tag
        /// rather than from DataContext.
        /// </summary>
        private void ComboBox_Tag_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                var comboBox = (ComboBox)sender;
                if (comboBox.Tag is ImportViewModel viewModel)
                {
                    string text = comboBox.Text;
                    viewModel.CurrentTag = text;
                }
            }
            else if (e.Key >= Key.OemSemicolon && e.Key <= Key.Oem8)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same key handling as the tag box, but the text is committed to CurrentNestedName.
        /// </summary>
        private void ComboBox_NestedName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var comboBox = (ComboBox)sender;
                if (comboBox.Tag is ImportViewModel viewModel)
                {
                    string text = comboBox.Text;
                    viewModel.CurrentNestedName = text;
                }
            }
            else if (e.Key >= Key.OemSemicolon && e.Key <= Key.Oem8)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same key handling as the tag box, but the text is committed to CurrentPlugin.
        /// </summary>
        private void ComboBox_Plugin_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var comboBox = (ComboBox)sender;
                if (comboBox.Tag is ImportViewModel viewModel)
                {
                    string text = comboBox.Text;
                    viewModel.CurrentPlugin = text;
                }
            }
            else if (e.Key >= Key.OemSemicolon && e.Key <= Key.Oem8)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Unlike the Enter-driven boxes, every key release pushes the trimmed text to CurrentName,
        /// so the view model follows each keystroke.
        /// </summary>
        private void ComboBox_KeyUp_Name(object sender, KeyEventArgs e)
        {
            var comboBox = (ComboBox)sender;
            if (comboBox.Tag is ImportViewModel viewModel)
            {
                string text = comboBox.Text;
                viewModel.CurrentName = text.Trim();
            }
        }

        /// <summary>
        /// Pushes the trimmed text to CurrentAuthor on every key release.
        /// </summary>
        private void ComboBox_KeyUp_Author(object sender, KeyEventArgs e)
        {
            var comboBox = (ComboBox)sender;
            if (comboBox.Tag is ImportViewModel viewModel)
            {
                string text = comboBox.Text;
                viewModel.CurrentAuthor = text.Trim();
            }
        }

        /// <summary>
        /// Pushes the trimmed text to CurrentMaintainer on every key release.
        /// </summary>
        private void ComboBox_KeyUp_Maintainer(object sender, KeyEventArgs e)
        {
            var comboBox = (ComboBox)sender;
            if (comboBox.Tag is ImportViewModel viewModel)
            {
                string text = comboBox.Text;
                viewModel.CurrentMaintainer = text.Trim();
            }
        }

        /// <summary>
        /// Pushes the trimmed text to CurrentOriginalHost on every key release.
        /// </summary>
        private void ComboBox_KeyUp_OriginalHost(object sender, KeyEventArgs e)
        {
            var comboBox = (ComboBox)sender;
            if (comboBox.Tag is ImportViewModel viewModel)
            {
                string text = comboBox.Text;
                viewModel.CurrentOriginalHost = text.Trim();
            }
        }

        /// <summary>
        /// Works on the storage location of the selected search result. The signed-in user is
        /// looked up through null-propagating calls, so a missing location or auth context yields a
        /// null name.
        /// </summary>
        private void ChangeMaintainerClick(object sender, RoutedEventArgs e)
        {
            var locationIndex = ViewModel.SelectedSearchResult.LocationIndex;
            var existingCollaborators = ViewModel.LoginsByLocationIndex[locationIndex];
            var currentUser = rsm?.GetLocationByIndex(locationIndex)?.AuthContext?.UserInfo;

            ChangeOwner changeOwnerWindow = new ChangeOwner(
                ViewModel.SelectedSearchResult.Name, 
                currentUser?.Name, 
                ViewModel.OtherCollaboratorsLoginsByName(locationIndex));
            UIHelper.Position(changeOwnerWindow);
            var result = changeOwnerWindow.ShowDialog();
            // The maintainer change runs only when the ChangeOwner dialog returns true with a
            // non-empty name. It runs inside a modal InProgress window that is given the logger
            // and the task to await.
            if (result == true && !string.IsNullOrEmpty(changeOwnerWindow.NewMaintainerName))
            {
                Func<System.Threading.Tasks.Task> onTask = async () =>
                {
                    await ViewModel.ChangeMaintainer(locationIndex, changeOwnerWindow.NewMaintainerName);
                };
                // When no current user could be resolved, "(null)" appears in the progress text.
                var window = new InProgress("Updating Maintainer", $"From {currentUser?.Name ?? "(null)"}", $"to {changeOwnerWindow.NewMaintainerName}", logger, onTask);
                UIHelper.Position(window);
                window.ShowDialog();
            }
        }
        private void RemoveDefinitionClick(object sender, RoutedEventArgs e)
        {
            var locationIndex = ViewModel.SelectedSearchResult.LocationIndex;
            var remote = rsm.GetUrl(locationIndex)?.ToLower()?.Replace("https://github.com/", "");
            var slugToRemove = ViewModel.SelectedSearchResult.Slug;
            var nameToRemove = ViewModel.SelectedSearchResult.Name;

            // Removal proceeds only on Yes. Removal is done by slug, while the prompt and progress
            // text use the display name.
            if (MessageBox.Show($"This will remove {nameToRemove} from the library.\n\nThis will not affect any instances of this within other definitions but a (no connection) label will be displayed above each instance until that instance is disconnected.\n\nAre you sure you want to proceed?  This action is irreversible.", "Remove Definition", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                Func<System.Threading.Tasks.Task> onTask = async () =>
                {
                    await ViewModel.RemoveDefinition(locationIndex, slugToRemove);
                };
                var window = new InProgress("Removing Definition", $"Removing {nameToRemove}", $"From {remote}", logger, onTask);
                UIHelper.Position(window);
                window.ShowDialog();
            }
        }

        /// <summary>
        /// Calculates the insert index of an item in a list based on an "original" order
        /// </summary>
        private int CalculateInsertIndex(List<string> initialOrder, List<string> currentList, string item)
        {
            // Counts the leading entries of currentList whose original position does not come
            // after the item's. For example, with initial [A,B,C,D], current [A,D] and item C: C
            // is at 2, A at 0 is counted, and D at 3 stops the count, so the result is 1. An item
            // missing from initialOrder gets -1 and usually lands at 0.
            var originalInsertIndex = initialOrder.IndexOf(item);

            int insertIndex = 0;
            foreach (var current in currentList)
            {
                if (initialOrder.IndexOf(current) > originalInsertIndex)
                {
                    break;
                }

                insertIndex++;
            }

            return insertIndex;
        }

        /// <summary>
        /// Reconciles ResultsView with the view model's flags. A hidden flag removes the column if
        /// present; a visible flag reinserts the cached column if it is absent; otherwise nothing
        /// changes.
        /// </summary>
        private void OnColumnVisibilityUpdate()
        {
            if (ResultsView.View is GridView gridView)
            {
                foreach (var columnKey in showHideColumns.Keys)
                {
                    var column = gridView.Columns.FirstOrDefault(c =>
                    {
                        var header = c.Header as GridViewColumnHeader;
                        return header != null && header.Name == columnKey;
                    });

                    // Cached headers give the load-time order, and the current names are
                    // recomputed on each pass. A column inserted for an earlier key therefore
                    // shifts the position of later ones.
                    var initialColumnOrder = _cachedColumns.Select(c => c.Header).ToList();
                    var currentColumnsOrder = gridView.Columns
                        .Where(c => c?.Header != null && c.Header is GridViewColumnHeader && !string.IsNullOrEmpty(((GridViewColumnHeader)c.Header).Name))
                        .Select(c => ((GridViewColumnHeader)c.Header).Name)
                        .ToList();

                    var insertIndex = CalculateInsertIndex(initialColumnOrder, currentColumnsOrder, columnKey);
                    var isColumnVisible = showHideColumns[columnKey].Item2();
                    // Reinsertion uses the cached GridViewColumn object itself, so its width and
                    // bindings come back unchanged.
                    var cachedColumn = _cachedColumns.FirstOrDefault(e => e.Header.Eq(columnKey));

                    // If a column was never cached, showing it does nothing.
                    if (column == null && isColumnVisible && cachedColumn != null)
                    {
                        gridView.Columns.Insert(insertIndex, cachedColumn.Column);
                    }
                    else if (column != null && !isColumnVisible)
                    {
                        gridView.Columns.Remove(column);
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a header Name with its column object, so a removed column can be found and put
        /// back.
        /// </summary>
        private class ColumnCacheEntry
        {
            public string Header;

            public GridViewColumn Column;
        }

        /// <summary>
        /// Filled at load and never shrunk. Its order is the load-time column order used for
        /// reinsertion.
        /// </summary>
        private readonly List<ColumnCacheEntry> _cachedColumns = new List<ColumnCacheEntry>();

        /// <summary>
        /// Records every ResultsView column that has a GridViewColumnHeader, in display order.
        /// </summary>
        private void CacheInitialColumns()
        {
            if (!(ResultsView.View is GridView gridView))
            {
                return;
            }

            foreach (var col in gridView.Columns)
            {
                if (col.Header is GridViewColumnHeader header)
                {
                    string headerText = header.Name;
                    // A name already cached keeps its original slot and only has its column
                    // reference replaced. Calling this again therefore does not reorder or
                    // duplicate entries.
                    var existingEntry = _cachedColumns.FirstOrDefault(c => c.Header.Eq(headerText));
                    if (existingEntry == null)
                    {                        
                        _cachedColumns.Add(new ColumnCacheEntry
                        {
                            Header = headerText,
                            Column = col
                        });
                    }
                    else
                    {
                        existingEntry.Column = col;
                    }
                }
            }
        }
    }
}
