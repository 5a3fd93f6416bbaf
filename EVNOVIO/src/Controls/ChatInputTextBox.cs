/*
 * A TextBox that keeps the standard TextBox template but, once that template is applied, moves its
 * placeholder part so the placeholder text sits vertically centred and left-aligned, with side
 * padding taken from the box's own Padding. It handles a placeholder part that is either a
 * TextBlock or a ContentControl.
 */
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Controls
{
    public sealed class ChatInputTextBox : TextBox
    {
        public ChatInputTextBox()
        {
            // Pointing the style key at TextBox makes the control pick up the stock TextBox style
            // and template, instead of looking for a style keyed to this subclass.
            DefaultStyleKey = typeof(TextBox);
        }

        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // If the template has no part with this name, the placeholder is left exactly as the
            // template defines it.
            if (GetTemplateChild("PlaceholderTextContentPresenter") is FrameworkElement presenter)
            {
                presenter.VerticalAlignment = VerticalAlignment.Center;
                presenter.HorizontalAlignment = HorizontalAlignment.Stretch;

                if (presenter is TextBlock placeholderText)
                {
                    placeholderText.TextAlignment = TextAlignment.Left;
                    // Top and bottom padding are zero, so the vertical centring is not shifted by
                    // the box's own vertical padding.
                    placeholderText.Padding = new Thickness(Padding.Left, 0, Padding.Right, 0);
                }
                else if (presenter is ContentControl placeholderContent)
                {
                    placeholderContent.HorizontalContentAlignment = HorizontalAlignment.Left;
                    placeholderContent.VerticalContentAlignment = VerticalAlignment.Center;
                    placeholderContent.Padding = new Thickness(Padding.Left, 0, Padding.Right, 0);
                }
            }
        }
    }
}
