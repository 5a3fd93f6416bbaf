/*
 * Opens a chat session in its own secondary application view on desktop and keeps each open view's
 * dispatcher, keyed by view id, so later calls can resize, activate or close that window.
 * OpenAsync builds the view's content on the new view's own thread and registers its dispatcher in
 * a dictionary guarded by a lock. It then asks the view switcher to show the new view beside the
 * calling view. The helper methods look up the dispatcher under that lock and run their work on
 * the view's thread. An entry is removed when the user closes the window or when CloseViewAsync
 * closes it, so after that every helper does nothing for that id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EVNOVIO.Views;
using EVNOVIO.Models;
using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Services
{
    public static class ChatWindowService
    {
        private static readonly object OpenViewsLock = new object();
        /// <summary>
        /// Each secondary view's window can only be touched on its own thread, so this dispatcher
        /// is the only route to it from other threads; read and written only under OpenViewsLock.
        /// </summary>
        private static readonly Dictionary<int, Windows.UI.Core.CoreDispatcher> OpenViewDispatchers = new Dictionary<int, Windows.UI.Core.CoreDispatcher>();
        public static bool IsSupported => DeviceCompatibilityService.UseDesktopWinUi;

        public static async Task<bool> OpenAsync(SessionInfo session)
        {
            // Returns false without creating any view when unsupported or when the session has no
            // id.
            if (!IsSupported || string.IsNullOrEmpty(session?.Id))
                return false;

            // Set inside the lambda on the new view's thread; awaiting RunAsync ensures it is
            // assigned before the code below reads it. 0 means no id was obtained, which the catch
            // block checks.
            int viewId = 0;

            try
            {
                await Windows.ApplicationModel.Core.CoreApplication.CreateNewView().Dispatcher.RunAsync(
                    Windows.UI.Core.CoreDispatcherPriority.Normal,
                    () =>
                    {
                        var frame = new Frame();
                        Windows.UI.Xaml.Window.Current.Content = frame;

                        AppThemeService.Apply(frame);
                        Windows11VisualStyleService.InitializeWindow(frame);
                        BackgroundPersonalizationService.Initialize(frame);

                        frame.Navigate(typeof(ChatPage), session);
                        Windows.UI.ViewManagement.ApplicationView.GetForCurrentView().Title =
                            string.IsNullOrWhiteSpace(session.Title) ? "LORDAVIO LORLEVEL" : session.Title;

                        viewId = Windows.UI.ViewManagement.ApplicationView.GetForCurrentView().Id;

                        lock (OpenViewsLock)
                        {
                            OpenViewDispatchers[viewId] = Windows.UI.Xaml.Window.Current.Dispatcher;
                        }

                        // When the user closes the window, its entry is dropped so CloseAllAsync
                        // and CloseViewAsync find nothing to close, and the window is closed on
                        // its own thread.
                        Windows.UI.ViewManagement.ApplicationView.GetForCurrentView().Consolidated +=
                            (sender, args) =>
                            {
                                lock (OpenViewsLock)
                                {
                                    OpenViewDispatchers.Remove(viewId);
                                }

                                Windows.UI.Xaml.Window.Current.Close();
                            };

                        Windows.UI.Xaml.Window.Current.Activate();
                    });

                // Runs after the await has returned to the caller's thread, so this is the id of
                // the view that called OpenAsync, used as the anchor the new view is shown beside.
                int mainViewId = Windows.UI.ViewManagement.ApplicationView.GetForCurrentView().Id;
                bool shown = await Windows.UI.ViewManagement.ApplicationViewSwitcher.TryShowAsStandaloneAsync(
                    viewId,
                    Windows.UI.ViewManagement.ViewSizePreference.UseNone,
                    mainViewId,
                    Windows.UI.ViewManagement.ViewSizePreference.UseNone);

                // On success the window is sized to 460 by 680 and brought forward; if showing
                // failed, the view is closed and unregistered so no hidden window stays tracked.
                if (shown)
                {
                    await ResizeViewAsync(viewId, new Windows.Foundation.Size(460, 680));
                    await ActivateViewForegroundAsync(viewId);
                }
                else
                {
                    await CloseViewAsync(viewId);
                }

                return shown;
            }
            catch
            {
                // CloseViewAsync returns quietly if the id was obtained but never registered.
                if (viewId != 0)
                {
                    await CloseViewAsync(viewId);
                }

                return false;
            }
        }

        /// <summary>MainPage's "open in new window" menu item.</summary>
        public static Task<bool> OpenSessionAsync(SessionInfo session)
        {
            return OpenAsync(session);
        }

        private static async Task ResizeViewAsync(int viewId, Windows.Foundation.Size size)
        {
            Windows.UI.Core.CoreDispatcher dispatcher;
            lock (OpenViewsLock)
            {
                if (!OpenViewDispatchers.TryGetValue(viewId, out dispatcher))
                    return;
            }

            try
            {
                await dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    try
                    {
                        // Checking for TryResizeView lets systems without that method skip
                        // resizing instead of throwing; any failure is ignored and OpenAsync still
                        // returns true.
                        if (Windows.Foundation.Metadata.ApiInformation.IsMethodPresent(
                            "Windows.UI.ViewManagement.ApplicationView", "TryResizeView"))
                        {
                            Windows.UI.ViewManagement.ApplicationView.GetForCurrentView().TryResizeView(size);
                        }
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }

        private static async Task ActivateViewForegroundAsync(int viewId)
        {
            Windows.UI.Core.CoreDispatcher dispatcher;
            lock (OpenViewsLock)
            {
                if (!OpenViewDispatchers.TryGetValue(viewId, out dispatcher))
                    return;
            }

            // The dispatcher was read before this pause, so a window closed during it still gets a
            // RunAsync call, whose failure the catch below ignores.
            await Task.Delay(200);

            try
            {
                await dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    try
                    {
                        Windows.UI.Xaml.Window.Current.Activate();
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }

        public static async Task CloseAllAsync()
        {
            List<int> viewIds;
            lock (OpenViewsLock)
            {
                // Keys are copied under the lock because closing removes entries, which would
                // break enumeration of the live dictionary.
                viewIds = new List<int>(OpenViewDispatchers.Keys);
            }

            foreach (var viewId in viewIds)
            {
                await CloseViewAsync(viewId);
            }
        }

        private static async Task CloseViewAsync(int viewId)
        {
            Windows.UI.Core.CoreDispatcher dispatcher;

            // Lookup and removal happen in one locked step, so two closes for the same id close
            // the window only once.
            lock (OpenViewsLock)
            {
                if (!OpenViewDispatchers.TryGetValue(viewId, out dispatcher))
                    return;

                OpenViewDispatchers.Remove(viewId);
            }

            try
            {
                await dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    Windows.UI.Xaml.Window.Current.Close();
                });
            }
            catch
            {
            }
        }
    }
}
