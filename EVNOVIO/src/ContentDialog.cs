/*
 * Wraps the platform ContentDialog so callers can use CloseButtonText, DefaultButton, Closed and
 * ShowAsync the same way on every build. When ServerConfig forces 14393 compatibility, the two
 * properties are kept in fields instead of on the base. In that mode ShowAsync goes through a
 * static semaphore to a path that replaces Content with a grid holding the original content and a
 * drawn close button, shows the base dialog, then puts the original content back. Otherwise each
 * of these members passes straight to the base class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;

namespace EVNOVIO
{
    public sealed partial class ContentDialog : Windows.UI.Xaml.Controls.ContentDialog
    {
        /// <summary>
        /// One permit shared by all instances, so in compatibility mode a second ShowAsync waits
        /// until the dialog already showing has closed.
        /// </summary>
        private static readonly SemaphoreSlim CompatibleDialogLock = new SemaphoreSlim(1, 1);
        private string _compatibleCloseButtonText;
        private ContentDialogButton _compatibleDefaultButton;
        private Button _compatibleCloseButton;

        /// <summary>
        /// Read on every access rather than cached, so a value set while the mode is off is not
        /// returned once it turns on, and the reverse.
        /// </summary>
        private static bool Uses14393Compatibility => ServerConfig.Is14393CompatibilityModeForced();

        public new event EventHandler<object> Closed;

        /// <summary>
        /// Callers typed as this class subscribe to the Closed above, so the base dialog's close
        /// is handed on to it, with the base ContentDialogClosedEventArgs as the argument.
        /// </summary>
        public ContentDialog()
        {
            base.Closed += (sender, args) => Closed?.Invoke(this, args);
        }

        public new string CloseButtonText
        {
            get => Uses14393Compatibility ? _compatibleCloseButtonText : base.CloseButtonText;
            set
            {
                if (!Uses14393Compatibility)
                {
                    base.CloseButtonText = value;
                    return;
                }

                _compatibleCloseButtonText = value;
                // The live button exists only while a compatible dialog is showing; otherwise the
                // stored text is used at the next show.
                if (_compatibleCloseButton != null)
                {
                    _compatibleCloseButton.Content = value;
                }
            }
        }

        public new ContentDialogButton DefaultButton
        {
            get => Uses14393Compatibility ? _compatibleDefaultButton : base.DefaultButton;
            set
            {
                if (!Uses14393Compatibility)
                {
                    base.DefaultButton = value;
                    return;
                }

                // On this path only the Close value has an effect: it gives the drawn close button
                // accent colours.
                _compatibleDefaultButton = value;
            }
        }

        public new IAsyncOperation<ContentDialogResult> ShowAsync()
        {
            return Uses14393Compatibility
                ? ShowCompatibleAsync().AsAsyncOperation()
                : base.ShowAsync();
        }

        private async Task<ContentDialogResult> ShowCompatibleAsync()
        {
            await CompatibleDialogLock.WaitAsync();
            try
            {
                return await ShowCompatibleCoreAsync();
            }
            finally
            {
                // Released in finally, so a show that throws does not leave later dialogs waiting
                // forever.
                CompatibleDialogLock.Release();
            }
        }

        /// <summary>
        /// 14393 has no CloseButtonText or DefaultButton, so the close button is drawn in a row
        /// under the content. The base dialog is still the one shown: its own primary and
        /// secondary buttons, their click events, Hide and Closed work as on newer builds, and
        /// the close button hides it with ContentDialogResult.None.
        /// </summary>
        private async Task<ContentDialogResult> ShowCompatibleCoreAsync()
        {
            var originalContent = Content;
            // Taken before Content is cleared, because the helper reads Content.
            var content = CreateCompatibleContent();
            // The element leaves the dialog's Content before the host takes it, since an element
            // can have only one parent.
            Content = null;
            var host = new Grid();
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            host.Children.Add(content);
            // The 18 px top margin separates the button row from the content row above it.
            var buttons = new Grid { Margin = new Thickness(0, 18, 0, 0) };
            Grid.SetRow(buttons, 1);
            // AddButton returns null for empty or whitespace text, so with no close text the
            // button row is never added.
            _compatibleCloseButton = AddButton(buttons, _compatibleCloseButtonText, ContentDialogResult.None, result => Hide());
            if (_compatibleCloseButton != null)
            {
                if (_compatibleDefaultButton == ContentDialogButton.Close)
                {
                    // The fallback colours apply when the application has no brush under that key.
                    _compatibleCloseButton.Background = GetThemeBrush("SystemControlBackgroundAccentBrush", Windows.UI.Color.FromArgb(255, 0, 120, 212));
                    _compatibleCloseButton.Foreground = GetThemeBrush("SystemControlForegroundChromeWhiteBrush", Windows.UI.Colors.White);
                }
                host.Children.Add(buttons);
            }
            Content = host;
            try
            {
                return await base.ShowAsync();
            }
            finally
            {
                // Clearing the host detaches the original element so it can become Content again,
                // and the null field keeps a later CloseButtonText set from writing to a discarded
                // button.
                host.Children.Clear();
                _compatibleCloseButton = null;
                Content = originalContent;
            }
        }

        private FrameworkElement CreateCompatibleContent()
        {
            if (Content is FrameworkElement element)
            {
                return element;
            }

            // Non-element content is shown as text: a string "Saved" becomes a TextBlock reading
            // "Saved", and null gives empty text.
            return new TextBlock
            {
                Text = Content?.ToString() ?? string.Empty,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap
            };
        }

        private static Button AddButton(Grid host, string text, ContentDialogResult result, Action<ContentDialogResult> close)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Each call adds one star-width column, so buttons share the row equally; the new
            // column's index places the button, and every button after the first gets a 6 px left
            // gap.
            var index = host.ColumnDefinitions.Count;
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var button = new Button
            {
                Content = text,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(index == 0 ? 0 : 6, 0, 0, 0),
                MinHeight = 38
            };
            // The result is captured per button and handed to the caller's callback on click.
            button.Click += (sender, args) => close(result);
            Grid.SetColumn(button, index);
            host.Children.Add(button);
            return button;
        }

        private static Brush GetThemeBrush(string resourceKey, Windows.UI.Color fallback)
        {
            // A missing key or a non-brush resource yields a new solid brush of the fallback
            // colour on each call.
            return Application.Current.Resources.TryGetValue(resourceKey, out var resource) && resource is Brush brush
                ? brush
                : new SolidColorBrush(fallback);
        }
    }
}
