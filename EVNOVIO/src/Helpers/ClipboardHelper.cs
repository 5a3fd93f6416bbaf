using Windows.ApplicationModel.DataTransfer;

namespace EVNOVIO.Helpers
{
    /// <summary>
    /// Puts plain text on the system clipboard.
    /// </summary>
    public static class ClipboardHelper
    {
        public static void SetText(string text)
        {
            var package = new DataPackage();
            package.SetText(text ?? string.Empty);
            Clipboard.SetContent(package);
        }
    }
}
