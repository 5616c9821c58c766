using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using Grasshopper;
using Rhino;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using Grasshopper.GUI;
using System.Diagnostics;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{
    public static class UIHelper
    {
        public static void CreateTextBlockWithMarkdown(TextBlock descriptionTextBlock, string text)
        {
            // Clear existing inlines
            descriptionTextBlock.Inlines.Clear();

            // Store the original font size and line height of the text block
            var originalFontSize = descriptionTextBlock.FontSize;
            var originalLineHeight = originalFontSize * 1.2; // Assuming a default line height factor of 1.2

            // Set the default line height for the text block
            descriptionTextBlock.LineHeight = originalLineHeight;

            // Call the recursive parsing method
            ParseAndAddInlines(descriptionTextBlock, text, originalFontSize, originalLineHeight);
        }

        private static void ParseAndAddInlines(TextBlock descriptionTextBlock, string text, double defaultFontSize, double defaultLineHeight)
        {
            // Define the regular expressions for parsing
            var headerRegex = new Regex(@"^(?<level>#{1,6}) (?<text>.+)", RegexOptions.Multiline);
            var unorderedListRegex = new Regex(@"^(\*|\+|\-) (?<text>.+)", RegexOptions.Multiline);
            var linkRegex = new Regex(@"\[(?<text>[^\]]+)\]\((?<url>http[s]?://[^\)]+)\)");
            var boldRegex = new Regex(@"\*\*(?<text>[^\*]+)\*\*|__(?<text>[^_]+)__");
            var italicRegex = new Regex(@"\*(?<text>[^\*]+)\*|_(?<text>[^_]+)_");
            var subscriptRegex = new Regex(@"<sub>(?<text>.*?)</sub>", RegexOptions.Singleline);
            var urlRegex = new Regex(@"http[s]?://[^\s]+");
            var lineBreakRegex = new Regex(@"\r\n|\n"); // Detects both \r\n and \n

            // Parse the text for different markdown elements
            int currentIndex = 0;
            while (currentIndex < text.Length)
            {
                var headerMatch = headerRegex.Match(text, currentIndex);
                var unorderedListMatch = unorderedListRegex.Match(text, currentIndex);
                var linkMatch = linkRegex.Match(text, currentIndex);
                var boldMatch = boldRegex.Match(text, currentIndex);
                var italicMatch = italicRegex.Match(text, currentIndex);
                var subscriptMatch = subscriptRegex.Match(text, currentIndex);
                var urlMatch = urlRegex.Match(text, currentIndex);
                var lineBreakMatch = lineBreakRegex.Match(text, currentIndex);

                // Find the first match
                var match = FindFirstMatch(headerMatch, unorderedListMatch, linkMatch, boldMatch, italicMatch, subscriptMatch, urlMatch, lineBreakMatch);
                // If there is no match found, then add remaining text and end.
                if (match == null || !match.Success)
                {
                    descriptionTextBlock.Inlines.Add(new Run(text.Substring(currentIndex)));
                    return;
                }

                // Add non-matching text before the match
                if (match.Index > currentIndex)
                {
                    descriptionTextBlock.Inlines.Add(new Run(text.Substring(currentIndex, match.Index - currentIndex)));
                }

                // Process the matched element
                if (match == headerMatch)
                {
                    var headerLevel = match.Groups["level"].Value.Length;
                    var headerText = match.Groups["text"].Value;

                    // Remove trailing carriage return character from the header text
                    if (headerText.EndsWith("\r"))
                    {
                        headerText = headerText.Substring(0, headerText.Length - 1);
                    }

                    var fontSize = 24 - (headerLevel * 2); // Adjust the font size factor as per your preference
                    var lineHeight = fontSize * 1.2; // Adjust the line height factor as per your preference

                    // Set the font size and line height for the header
                    descriptionTextBlock.LineHeight = lineHeight;

                    var headerRun = new Run(headerText)
                    {
                        FontWeight = FontWeights.Bold,
                        FontSize = fontSize
                    };

                    descriptionTextBlock.Inlines.Add(headerRun);

                    // Reset line height to the default value
                    descriptionTextBlock.LineHeight = defaultLineHeight;
                }
                else if (match == lineBreakMatch)
                {
                    // Reset the line height for the line break
                    descriptionTextBlock.LineHeight = defaultLineHeight;

                    descriptionTextBlock.Inlines.Add(new LineBreak());
                }
                else if (match == unorderedListMatch)
                {
                    var listItemText = match.Groups["text"].Value;

                    // Remove trailing carriage return character from the list item text
                    if (listItemText.EndsWith("\r"))
                    {
                        listItemText = listItemText.Substring(0, listItemText.Length - 1);
                    }

                    descriptionTextBlock.Inlines.Add(new Run("• ")
                    {
                        FontWeight = FontWeights.Normal
                    });

                    // Recursively process nested markdown elements within the list item text
                    ParseAndAddInlines(descriptionTextBlock, listItemText, defaultFontSize, defaultLineHeight);
                }
                else if (match == linkMatch)
                {
                    var url = match.Groups["url"].Value;
                    var linkText = match.Groups["text"].Value;

                    // Remove trailing carriage return character from the link text
                    if (linkText.EndsWith("\r"))
                    {
                        linkText = linkText.Substring(0, linkText.Length - 1);
                    }

                    var hyperlink = new Hyperlink(new Run(linkText))
                    {
                        NavigateUri = new Uri(url)
                    };

                    hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                    descriptionTextBlock.Inlines.Add(hyperlink);
                }
                else if (match == boldMatch)
                {
                    var boldText = match.Groups["text"].Value;

                    // Remove trailing carriage return character from the bold text
                    if (boldText.EndsWith("\r"))
                    {
                        boldText = boldText.Substring(0, boldText.Length - 1);
                    }

                    var boldRun = new Run(boldText)
                    {
                        FontWeight = FontWeights.Bold
                    };

                    descriptionTextBlock.Inlines.Add(boldRun);
                }
                else if (match == italicMatch)
                {
                    var italicText = match.Groups["text"].Value;

                    // Remove trailing carriage return character from the italic text
                    if (italicText.EndsWith("\r"))
                    {
                        italicText = italicText.Substring(0, italicText.Length - 1);
                    }

                    var italicRun = new Run(italicText)
                    {
                        FontStyle = FontStyles.Italic
                    };

                    descriptionTextBlock.Inlines.Add(italicRun);
                }
                else if (match == subscriptMatch)
                {
                    var subscriptText = match.Groups["text"].Value;

                    // Remove trailing carriage return character from the subscript text
                    if (subscriptText.EndsWith("\r"))
                    {
                        subscriptText = subscriptText.Substring(0, subscriptText.Length - 1);
                    }

                    var subscriptRun = new Run(subscriptText)
                    {
                        BaselineAlignment = BaselineAlignment.Subscript
                    };

                    descriptionTextBlock.Inlines.Add(subscriptRun);
                } 
                else if (match == urlMatch)
                {
                    var url = match.Value;

                    // Remove trailing carriage return character from the URL
                    if (url.EndsWith("\r"))
                    {
                        url = url.Substring(0, url.Length - 1);
                    }

                    var hyperlink = new Hyperlink(new Run(url))
                    {
                        NavigateUri = new Uri(url)
                    };

                    hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                    descriptionTextBlock.Inlines.Add(hyperlink);
                }

                // Move the current index to the end of the matched text
                currentIndex = match.Index + match.Length;
            }
        }

        private static Match FindFirstMatch(params Match[] matches)
        {
            Match firstMatch = null;

            foreach (var match in matches)
            {
                if (match.Success && (firstMatch == null || match.Index < firstMatch.Index))
                {
                    firstMatch = match;
                }
            }

            return firstMatch;
        }

        private static void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        public static Visibility Not(this Visibility visibility) => visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        public static string AuthenticationStatusText(AuthState state, string login)
        {
            switch (state)
            {
                case AuthState.NotAuthenticated:
                    return "Not authenticated";
                case AuthState.InProgress:
                    return "Authentication in progress";
                case AuthState.NeedsInteraction:
                    return "Needs interactive authentication";
                case AuthState.Authenticated:
                    return $"Authenticated as {login ?? "(unknown)"}";
                default:
                    return state.ToString();
            }
        }

        // this will signal for any dev mode to not compare the imported/exported
        // data and not to see the errors if there is a mismatch
        public static bool isComparingForCanvasPaint = false;

        public static Func<float> ScreenScaleFactor = () => 
        {
           return (float)(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth);
        };

        public static Action<Window> Position = (window) =>
        {
            // System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width gives pixels, because this is for windows, not rhino.
            float scaleFactor = ScreenScaleFactor();

            // Setting can be adjusting content settings, if so use the max size
            double height = (window.SizeToContent == SizeToContent.Height || window.SizeToContent == SizeToContent.WidthAndHeight) ? window.MaxHeight : window.Height;

            var document = Instances.DocumentEditor;
            window.Left = ((document.Left) / scaleFactor) + ((document.Width) / scaleFactor - window.Width) / 2;
            window.Top = ((document.Top) / scaleFactor) + ((document.Height) / scaleFactor - height) / 2;
            // Add some space for slightly botched authentication window
            window.Height += 18;

            var hndl = new WindowInteropHelper(window);
            hndl.Owner = RhinoApp.MainWindowHandle();
        };

    }
}
