/*
 * Represents one repository for binding by pairing a display form built from the URL with the
 * lowercased URL itself. Both properties raise PropertyChanged only when the value actually
 * changes.
 */
using DefinitionLibrary.Shared;
using System;


namespace DefinitionLibrary.UI
{
    public class RepoPair : BaseViewModel
    {
        public RepoPair(string url)
        {
            // Item1 and Item2 of the parsed URL are joined with a slash, so the display text takes
            // the form first/second, while Url keeps the full address in lower case.
            var tuple = DefinitionLibrary.Shared.Helper.ParseRepoUrl(url);
            DisplayValue = tuple.Item1 + "/" + tuple.Item2;
            Url = url.ToLower();
        }
        string _displayValue = null;
        string _url = null;

        public string DisplayValue
        {
            get
            {
                return _displayValue;
            }
            set
            {
                if (_displayValue != value)
                {
                    _displayValue = value;
                    OnPropertyChanged("DisplayValue");
                }
            }
        }
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                if (_url != value)
                {
                    _url = value;
                    OnPropertyChanged("Url");
                }
            }
        }
    }
}
