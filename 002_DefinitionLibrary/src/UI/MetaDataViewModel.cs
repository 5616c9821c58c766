/*
 * Wraps one MetaData for the UI, exposing its Version and an IsEnabled flag that raises a change
 * notification every time it is set.
 */
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{
    public class MetaDataViewModel : BaseViewModel
    {
        private bool isEnabled = true;

        public MetaDataViewModel(MetaData metaData)
        {
            MetaData = metaData;
        }

        public MetaData MetaData { get; }
        public int Version => MetaData.Version;

        public bool IsEnabled
        {
            get => isEnabled;
            set { isEnabled = value; OnPropertyChanged(); }
        }
    }
}
