using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Views
{
    /// <summary>
    /// Shown in MainPage's content frame when the open chat's session was deleted.
    /// </summary>
    public sealed partial class HomePage : Page
    {
        public HomePage()
        {
            this.InitializeComponent();
        }
    }
}
