/*
 * Runs a supplied async action behind a small window that shows a title and two status lines, then
 * closes the window when the action ends. InProgress builds the view model, hands it the window's
 * Close method and starts it from the Loaded event. Load refreshes the three texts, awaits the
 * action, logs any exception and closes in both outcomes. MultiLevelComparer orders string
 * sequences element by element.
 */
using DefinitionLibrary.Shared;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Compares sequences lexicographically with ordinal string comparison. A null sequence sorts
    /// before any sequence, and a proper prefix sorts first: ["a","b"] comes before ["a","b","c"],
    /// while ["a","c"] follows ["a","b"] at the second element.
    /// </summary>
    public class MultiLevelComparer : System.Collections.Generic.IComparer<System.Collections.Generic.IEnumerable<string>>
    {
        public int Compare(System.Collections.Generic.IEnumerable<string> x, System.Collections.Generic.IEnumerable<string> y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            using (var enumX = x.GetEnumerator())
            using (var enumY = y.GetEnumerator())
            {
                while (true)
                {
                    var hasX = enumX.MoveNext();
                    var hasY = enumY.MoveNext();

                    if (!hasX && !hasY) return 0;
                    if (!hasX) return -1;
                    if (!hasY) return 1;

                    int cmp = string.Compare(enumX.Current, enumY.Current, StringComparison.Ordinal);
                    if (cmp != 0) return cmp;
                }
            }
        }
    }
    /// <summary>
    /// Interaction logic for InProgress.xaml
    /// </summary>
    public partial class InProgress : Window
    {
        public readonly InProgressViewModel viewModel;

        public InProgress(string title, string definitionName, string repo, IFileLogger logger, Func<Task> fn)
        {
            InitializeComponent();
            new Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);
            // Close is set at construction, so it is in place before Loaded triggers Load, which
            // calls it when the action finishes.
            viewModel = new InProgressViewModel(title, definitionName, repo, logger, fn) { Close = Close };
            this.DataContext = viewModel;
            this.Loaded += InProgress_Loaded;
        }

        private void InProgress_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is InProgressViewModel vm)
                vm.Load();
        }
    }

    /// <summary>
    /// A ViewModel for displaying a title and two lines of status text while an action runs
    /// </summary>
    public class InProgressViewModel : BaseViewModel
    {
        public Action Close { get; set; }
        private string _lineTop;
        public string LineTop { get => _lineTop; set { _lineTop = value; OnPropertyChanged(nameof(LineTop)); } }
        private string _lineBottom;
        public string LineBottom { get => _lineBottom; set { _lineBottom = value; OnPropertyChanged(nameof(LineBottom)); } }
        private string _title;
        public string Title { get => _title; set { _title = value; OnPropertyChanged(nameof(Title)); } }

        private readonly Func<Task> fn;
        private readonly IFileLogger logger;

        public InProgressViewModel(string title, string lineTop, string lineBottom, IFileLogger logger, Func<Task> fn)
        {
            Title = title; LineTop = lineTop; LineBottom = lineBottom;
            this.fn = fn;
            this.logger = logger;
        }

        /// <summary>
        /// Because this is async void, the caller cannot await it, so exceptions from the action
        /// are caught and logged here instead of propagating. When fn is null nothing runs and the
        /// window stays open. Otherwise Close must be set, because finally calls it after both
        /// success and failure.
        /// </summary>
        public async void Load()
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(LineTop));
            OnPropertyChanged(nameof(LineBottom));

            if (fn != null)
            {
                try
                {
                    await fn();
                }
                catch (Exception e)
                {
                    logger?.Log(e, "Action", _title, "LineTop", _lineTop, "LineBottom", _lineBottom);
                }
                finally
                {
                    Close();
                }
            }
        }
    }
}
