using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Views
{
    /// <summary>
    /// Shown while App.RestoreSession checks the cached login; App then navigates on to MainPage
    /// or LoginPage.
    /// </summary>
    public sealed partial class StartupPage : Page
    {
        public StartupPage()
        {
            this.InitializeComponent();
        }
    }
}
