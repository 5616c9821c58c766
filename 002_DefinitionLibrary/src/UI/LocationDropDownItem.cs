/*
 * Bindable entry for a location picker holding display text, URL, platform and owner. Each setter
 * raises a change notification only when the value actually differs. The two Visibility properties
 * hide border columns when platform or owner is empty.
 */
using DefinitionLibrary.Shared;
using System;
using System.Windows;

namespace DefinitionLibrary.UI
{
    public class LocationDropDownItem : BaseViewModel
    {
        private string _displayValue;
        public string DisplayValue { get => _displayValue; set { if (_displayValue != value) { _displayValue = value; OnPropertyChanged(nameof(DisplayValue)); } } }

        private string _url;
        public string Url { get => _url; set { if (_url != value) { _url = value; OnPropertyChanged(nameof(Url)); } } }

        private string platform;
        public string Platform { get => platform; set { if (platform != value) { platform = value; OnPropertyChanged(nameof(Platform)); } } }

        private string owner;
        public string Owner { get => owner; set { if (owner != value) { owner = value; OnPropertyChanged(nameof(Owner)); } } }


        /// <summary>
        /// Label-only entry: the label doubles as the URL, and platform and owner stay null, so
        /// both border columns collapse.
        /// </summary>
        public LocationDropDownItem(string label)
        {
            DisplayValue = label;
            Url = label;
            Platform = null;
            Owner = null;
        }

        public LocationDropDownItem(string url, string label, string platform, string owner)
        {
            url.ParseRepoUrl();
            DisplayValue = label;
            // Normalises the URL, so "/Team/Repo/" becomes "team/repo"; url must not be null.
            Url = url.Trim('/').ToLower();
            Platform = platform;
            Owner = owner;
        }

        public Visibility VisibilityBorderColumn01 => string.IsNullOrEmpty(platform) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility VisibilityBorderColumn12 => string.IsNullOrEmpty(owner) ? Visibility.Collapsed : Visibility.Visible;
    }
}
