/*
 * Maps the stored theme mode string to an ElementTheme and sets it on the root Frame of each
 * application view, dispatching to each view's own thread. IsDarkThemeActive uses the same mode
 * string but falls back to the application theme when the mode defers to the system.
 */
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    public static class AppThemeService
    {
        public static ElementTheme GetRequestedTheme()
        {
            // Matching is exact and lowercase; any other value, null included, gives Default,
            // which inherits the application theme.
            switch (ServerConfig.GetAppThemeMode())
            {
                case "light": return ElementTheme.Light;
                case "dark": return ElementTheme.Dark;
                default: return ElementTheme.Default;
            }
        }

        /// <summary>
        /// Whether the app is currently showing its dark theme, either chosen
        /// explicitly or inherited from the system.
        /// </summary>
        public static bool IsDarkThemeActive()
        {
            switch (ServerConfig.GetAppThemeMode())
            {
                case "dark": return true;
                case "light": return false;
                default: return Application.Current.RequestedTheme == ApplicationTheme.Dark;
            }
        }

        public static void Apply(Frame rootFrame)
        {
            if (rootFrame == null) return;
            rootFrame.RequestedTheme = GetRequestedTheme();
        }

        /// <summary>Applies the current theme to every window hosting an app surface.</summary>
        public static void ApplyToAllWindows()
        {
            try
            {
                // Window.Current is per thread, so the action runs on each view's dispatcher to
                // reach that view's window. RunAsync is not awaited, so exceptions from queued
                // calls are not caught here.
                foreach (var view in CoreApplication.Views)
                {
                    void action() { ApplyToCurrentWindow(); }
                    if (view.Dispatcher.HasThreadAccess) action();
                    else _ = view.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, action);
                }
            }
            catch { }
        }

        private static void ApplyToCurrentWindow()
        {
            // Content that is not a Frame becomes null and is ignored by Apply's null check.
            Apply(Window.Current?.Content as Frame);
        }
    }
}
