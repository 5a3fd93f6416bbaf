namespace EVNOVIO.Services
{
    /// <summary>
    /// Stand-in: the app's toast notifications are not written yet (see README). Until then
    /// these calls show nothing.
    /// </summary>
    internal static class ReplyNotificationService
    {
        public static void NotifyEndpointSwitched(string endpoint)
        {
        }

        public static void NotifyHelperError()
        {
        }

        public static void NotifyGeneratedImageDownloadCompleted()
        {
        }
    }
}
