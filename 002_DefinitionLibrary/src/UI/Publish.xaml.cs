/*
 * Hosts the publish window and its WPF helpers. The window creates a PublishViewModel, makes it
 * the DataContext and, once loaded, links the model's Close to the window before awaiting its
 * Load. Input handlers filter name and tag typing and push edits into PublishCandidateViewModel
 * rows. SuppressBringIntoViewBehavior stops a ScrollViewer from jumping to focused children, and
 * MyDataTemplateSelector picks the row template by view model type.
 */
using DefinitionLibrary.Document;
using DefinitionLibrary.Shared;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class SuppressBringIntoViewBehavior : Microsoft.Xaml.Behaviors.Behavior<System.Windows.Controls.ScrollViewer>
    {
        private readonly RequestBringIntoViewEventHandler _handler;

        public SuppressBringIntoViewBehavior()
        {
            // The same delegate instance is kept, so OnDetaching removes exactly what OnAttached
            // added.
            _handler = OnRequestBringIntoView;
        }

        protected override void OnAttached()
        {
            this.AssociatedObject.AddHandler(
                FrameworkElement.RequestBringIntoViewEvent,
                _handler,
                handledEventsToo: true // intercept even if something else handled it
            );
        }

        protected override void OnDetaching()
        {
            this.AssociatedObject.RemoveHandler(
                FrameworkElement.RequestBringIntoViewEvent,
                _handler
            );
        }

        private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Swallow it. No scrolling will occur.
            e.Handled = true;
        }
    }
    /// <summary>
    /// Interaction logic for Publish.xaml
    /// </summary>
    public partial class Publish : Window
    {
        public readonly PublishViewModel ViewModel;

        public Publish(IRemoteStorageManager rsm, ICanvasContext dc, ICanvasPositioner cp, Shared.IFileLogger logger)
        {
            InitializeComponent();
            new Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);
            ViewModel = new PublishViewModel(rsm, dc, cp, logger);
            this.DataContext = ViewModel;
            this.Loaded += Publish_Loaded;
        }

        private async void Publish_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is PublishViewModel vm)
            {
                // This is wired before Load is awaited, so a close request raised during loading
                // already reaches the window.
                vm.Close += () => this.Close();
                await vm.Load();
            }
        }

        private void DefinitionNamePreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Rejects the whole input chunk if any character fails IsSlugable, so a composed chunk
            // like "a!" is dropped entirely, not just the "!".
            if (e.Text.Any(c => !c.IsSlugable()))
            {
                e.Handled = true;
            }
        }

        private void ComboBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return copies the combo box's current text into CurrentTag of the candidate stored
            // in Tag. The key is not marked handled, so the combo box still processes it.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                var cbo = (ComboBox)sender;
                if (cbo.Tag is PublishCandidateViewModel cvm) 
                {
                    var text = cbo.Text;
                    cvm.CurrentTag = text;
                }
            }
            else if (e.Key >= Key.Oem1 && e.Key <= Key.Oem8)
            {
                // The Key enum range from Oem1 to Oem8 also covers OemPlus, OemComma, OemMinus and
                // OemPeriod, so those keys are blocked too.
                e.Handled = true; // drop punctuation keys
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if(sender is TextBox tbx) 
            {
                if(tbx.DataContext is PublishCandidateViewModel cvm)
                {
                    // Leaving the name box runs the candidate's name check; text boxes bound to
                    // anything else are ignored.
                    cvm.CheckNameCommand.Execute(null);
                }
            }
        }
    }
}

namespace DefinitionLibrary.UI
{
    public class MyDataTemplateSelector : DataTemplateSelector
    {
        // Our two templates, defined in XAML as properties.
        public DataTemplate TemplateForCandidateViewModel { get; set; }
        public DataTemplate TemplateForConfirmedViewModel { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Candidate and confirmed rows get their XAML-assigned templates; any other item falls
            // through to the base selector.
            if (item is PublishCandidateViewModel)
            {
                return TemplateForCandidateViewModel;
            }
            else if (item is PublishConfirmedViewModel)
            {
                return TemplateForConfirmedViewModel;
            }
            else
            {
                return base.SelectTemplate(TemplateForCandidateViewModel, container);
            }

        }
    }
}
