using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Views
{
    /// <summary>
    /// Shown in place of a chat whose session was deleted, in MainPage's content frame or in the
    /// chat's own window.
    /// </summary>
    public sealed partial class HomePage : Page
    {
        public HomePage()
        {
            this.InitializeComponent();
        }
    }
}
