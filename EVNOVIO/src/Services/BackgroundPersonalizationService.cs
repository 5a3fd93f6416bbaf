/*
 * Manages a user-chosen background image for the app's windows and applies it to XAML pages and to
 * tagged header, sidebar and title-bar surfaces. Settings for mode, brightness, blur radius and
 * the stored image file name live in local application settings. Setters write them, drop the
 * affected caches and call RaiseChanged, which fires Changed and queues a RefreshAll on every
 * view's dispatcher. RefreshAll walks the current window's visual tree, hooks frames and pages
 * once, and restyles each surface. Page backgrounds come from TryGetBrush, which builds an
 * ImageBrush from cached decoded or box-blurred bitmaps, while original backgrounds are kept in
 * weak tables so they can be restored when the custom image is switched off.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace EVNOVIO.Services
{
    public static class BackgroundPersonalizationService
    {
        /// <summary>
        /// The only two stored mode values; NormalizeMode maps anything else, including null, to
        /// ModeDefault.
        /// </summary>
        public const string ModeDefault = "default";
        public const string ModeImage = "image";

        /// <summary>
        /// Local settings keys. LegacyOpacityKey is only read in GetBrightness for a one-time
        /// migration, and SetBrightness removes it.
        /// </summary>
        private const string ModeKey = "LORLEVEL_BackgroundMode";
        private const string BrightnessKey = "LORLEVEL_BackgroundBrightness";
        private const string LegacyOpacityKey = "LORLEVEL_BackgroundOpacity";
        private const string BlurRadiusKey = "LORLEVEL_BackgroundBlurRadius";
        private const string ImageKey = "LORLEVEL_BackgroundImageFile";
        /// <summary>
        /// Every stored copy is named stem + "." + a 32-hex-digit GUID + extension.
        /// GetImageFileName and DeleteImageFilesAsync recognise copies by this prefix.
        /// </summary>
        private const string ImageFileStem = "lorlevel-custom-background";
        /// <summary>
        /// 32 × 1024 × 1024 = 33,554,432 bytes, compared with the picked file's size in
        /// SetImageAsync; the error text quotes the same 32 MB figure.
        /// </summary>
        private const long MaximumImageBytes = 32L * 1024L * 1024L;
        /// <summary>
        /// Upper bound used by ClampBlurRadius; at this radius the box kernel spans 2 × 24 + 1 = 49
        /// samples per axis.
        /// </summary>
        private const int MaximumBackgroundBlurRadius = 24;
        /// <summary>
        /// Longest side of the pixel buffer fed to the blur; DecodeImagePixelsAsync scales larger
        /// images down to this size.
        /// </summary>
        private const uint MaximumBlurImageDimension = 1600;
        /// <summary>
        /// Elements whose Tag equals this string exactly (ordinal) are treated as header surfaces
        /// by the tree walks.
        /// </summary>
        private const string PageHeaderSurfaceTag = "PageHeaderSurface";
        /// <summary>
        /// The acrylic sidebar is offered only for build numbers from 17763 up to, but not
        /// including, 22000 (see IsSidebarAcrylicSupported).
        /// </summary>
        private const int SidebarAcrylicMinimumBuild = 17763;
        private const int SidebarAcrylicMaximumBuildExclusive = 22000;

        /// <summary>
        /// Per-page record of the Background seen at first observation and whether this service has
        /// since replaced it. Applied gates restoring, so a page that was never styled is left
        /// untouched.
        /// </summary>
        private sealed class PageBackgroundState
        {
            public Brush Background { get; set; }
            public bool Applied { get; set; }
        }

        /// <summary>
        /// Same record for header, sidebar and title-bar elements. Their background is read through
        /// GetElementBackground, so it is null for anything other than a Border or Panel.
        /// </summary>
        private sealed class HeaderBackgroundState
        {
            public Brush Background { get; set; }
            public bool Applied { get; set; }
        }

        /// <summary>
        /// JSON shape used by ExportToSyncJson and TryImportFromSyncJson. The wire names are fixed
        /// by the JsonProperty attributes, so renaming the C# properties leaves the format
        /// unchanged.
        /// </summary>
        private sealed class BackgroundSyncPayload
        {
            [JsonProperty("mode")]
            public string Mode { get; set; }

            [JsonProperty("brightness")]
            public double Brightness { get; set; }

            [JsonProperty("blurRadius")]
            public int BlurRadius { get; set; }

            [JsonProperty("imageFileName")]
            public string ImageFileName { get; set; }
        }

        /// <summary>
        /// Serializes SetImageAsync and ClearImageAsync, so copying a file, switching the settings
        /// key and deleting old copies cannot interleave.
        /// </summary>
        private static readonly SemaphoreSlim ImageUpdateGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes EnsureBlurredImageSourceAsync so two callers never decode and blur at the
        /// same time.
        /// </summary>
        private static readonly SemaphoreSlim BlurImageGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes SetBackgroundBlurRadiusAsync, so the rollback value each call remembers is
        /// the one it actually replaced.
        /// </summary>
        private static readonly SemaphoreSlim BlurSettingGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the observation tables and ScheduledRefreshes; TryObserveLocked expects the
        /// caller to already hold it.
        /// </summary>
        private static readonly object StateLock = new object();
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so observed frames, pages and elements can
        /// still be collected. The object values are only markers meaning "event handlers already
        /// attached".
        /// </summary>
        private static readonly ConditionalWeakTable<Frame, object> ObservedFrames =
            new ConditionalWeakTable<Frame, object>();
        private static readonly ConditionalWeakTable<Page, object> ObservedPages =
            new ConditionalWeakTable<Page, object>();
        /// <summary>
        /// Original backgrounds kept for restoring. Entries are created once via GetValue, so later
        /// calls never overwrite the captured original with the service's own brush.
        /// </summary>
        private static readonly ConditionalWeakTable<Page, PageBackgroundState> OriginalBackgrounds =
            new ConditionalWeakTable<Page, PageBackgroundState>();
        private static readonly ConditionalWeakTable<FrameworkElement, HeaderBackgroundState> OriginalHeaderBackgrounds =
            new ConditionalWeakTable<FrameworkElement, HeaderBackgroundState>();
        private static readonly ConditionalWeakTable<FrameworkElement, object> ObservedSidebarSurfaces =
            new ConditionalWeakTable<FrameworkElement, object>();
        private static readonly ConditionalWeakTable<FrameworkElement, HeaderBackgroundState> OriginalSidebarBackgrounds =
            new ConditionalWeakTable<FrameworkElement, HeaderBackgroundState>();
        private static readonly ConditionalWeakTable<FrameworkElement, object> ObservedTitleBarSurfaces =
            new ConditionalWeakTable<FrameworkElement, object>();
        private static readonly ConditionalWeakTable<FrameworkElement, HeaderBackgroundState> OriginalTitleBarBackgrounds =
            new ConditionalWeakTable<FrameworkElement, HeaderBackgroundState>();
        private static readonly ConditionalWeakTable<Frame, object> ObservedBaseFrames =
            new ConditionalWeakTable<Frame, object>();
        /// <summary>
        /// A single shared transparent brush. The IfChanged helpers compare by reference, so
        /// reusing this one instance avoids reassigning on every refresh.
        /// </summary>
        private static readonly SolidColorBrush TransparentHeaderBrush =
            new SolidColorBrush(Colors.Transparent);
        /// <summary>
        /// Set as the root frame's background while a custom image is active. The root page's
        /// ImageBrush is drawn with Opacity = brightness over it, so a lower brightness lets more
        /// black show through.
        /// </summary>
        private static readonly SolidColorBrush BrightnessBaseBrush =
            new SolidColorBrush(Colors.Black);
        /// <summary>
        /// BrushCacheLock guards CachedBackgroundBrush and CachedBackgroundKey, and ImageSourceLock
        /// guards all image and pixel caches. The code takes them one after the other and never
        /// nests them.
        /// </summary>
        private static readonly object BrushCacheLock = new object();
        private static readonly object ImageSourceLock = new object();
        /// <summary>
        /// Dispatchers that already have a RefreshAll queued; ScheduleRefresh uses this set to
        /// coalesce bursts into one refresh per dispatcher.
        /// </summary>
        private static readonly HashSet<CoreDispatcher> ScheduledRefreshes = new HashSet<CoreDispatcher>();
        /// <summary>
        /// The last brush built by TryGetBrush and its key, "name|round(brightness×10000)|radius".
        /// Setting both to null forces the next call to rebuild the brush.
        /// </summary>
        private static Windows.UI.Xaml.Media.Brush CachedBackgroundBrush;
        private static string CachedBackgroundKey;
        /// <summary>
        /// Unblurred bitmap for CachedImageSourceName, decoded at a logical width of 2560.
        /// </summary>
        private static BitmapImage CachedImageSource;
        private static string CachedImageSourceName;
        /// <summary>
        /// Scaled BGRA pixels kept so that a change of blur radius only re-blurs and does not
        /// decode the file again. Width and height are stored alongside so they always describe
        /// this buffer.
        /// </summary>
        private static byte[] CachedImagePixelData;
        private static uint CachedImagePixelWidth;
        private static uint CachedImagePixelHeight;
        private static string CachedImagePixelDataName;
        /// <summary>
        /// Blurred bitmap, valid only while both its name and its radius match the request.
        /// </summary>
        private static WriteableBitmap CachedBlurredImageSource;
        private static string CachedBlurredImageSourceName;
        private static int CachedBlurredImageRadius;
        /// <summary>
        /// Acrylic brushes created lazily, one per theme, and shared by all sidebar surfaces.
        /// </summary>
        private static Brush _sidebarAcrylicLight;
        private static Brush _sidebarAcrylicDark;

        /// <summary>
        /// Raised by RaiseChanged with a null sender, synchronously on the calling thread and
        /// before any window refresh is queued.
        /// </summary>
        public static event EventHandler Changed;

        public static string GetMode()
        {
            // A missing, non-string or unrecognised stored value all come back as "default".
            return NormalizeMode(ReadString(ModeKey, ModeDefault));
        }

        public static void SetMode(string mode)
        {
            // Any string other than "image" (in any case) is stored as "default", so the stored
            // mode is always one of the two constants.
            SaveString(ModeKey, NormalizeMode(mode));
            RaiseChanged();
        }

        /// <summary>
        /// Prefers the current key. When only the legacy opacity exists, its value is clamped,
        /// written under the new key and the old key removed, so the migration happens once. A
        /// non-double value under either key is ignored; absence or any failure gives 1.0, full
        /// brightness.
        /// </summary>
        public static double GetBrightness()
        {
            try
            {
                var values = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                if (values.ContainsKey(BrightnessKey) && values[BrightnessKey] is double brightness)
                {
                    return ClampBrightness(brightness);
                }

                if (values.ContainsKey(LegacyOpacityKey) && values[LegacyOpacityKey] is double opacity)
                {
                    var clamped = ClampBrightness(opacity);
                    values[BrightnessKey] = clamped;
                    values.Remove(LegacyOpacityKey);
                    return clamped;
                }
            }
            catch
            {
            }

            return 1.0;
        }

        public static void SetBrightness(double brightness)
        {
            try
            {
                var values = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                // The legacy key is removed here too, so a stale value can never be migrated over
                // this one later. Storage errors are swallowed, but RaiseChanged still runs.
                values[BrightnessKey] = ClampBrightness(brightness);
                values.Remove(LegacyOpacityKey);
            }
            catch
            {
            }

            RaiseChanged();
        }

        public static int GetBackgroundBlurRadius()
        {
            try
            {
                var values = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                if (values.ContainsKey(BlurRadiusKey))
                {
                    // Convert.ToInt32 accepts whatever numeric type was stored, and the result is
                    // clamped to 0..24. A missing key or a failed conversion gives 0, meaning no
                    // blur.
                    return ClampBlurRadius(Convert.ToInt32(values[BlurRadiusKey]));
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Clamps the request (30 becomes 24), takes the gate, remembers the old radius, writes the
        /// new one, then builds the blurred bitmap. If any step fails, the old radius is written
        /// back and the exception rethrown, so the setting never points at a blur that was not
        /// built. The brush cache is cleared and Changed raised only on success.
        /// </summary>
        public static async Task SetBackgroundBlurRadiusAsync(int blurRadius)
        {
            blurRadius = ClampBlurRadius(blurRadius);
            await BlurSettingGate.WaitAsync();
            try
            {
                var previousRadius = GetBackgroundBlurRadius();

                try
                {
                    Windows.Storage.ApplicationData.Current.LocalSettings.Values[BlurRadiusKey] = blurRadius;
                    var imageName = GetImageFileName();
                    // A blurred bitmap is built only when the radius is positive and the custom
                    // image is active. Radius 0 drops the pixel caches. A positive radius without
                    // an active image leaves the caches as they are, and a later preload builds
                    // the blur.
                    if (blurRadius > 0 && IsCustomActive() && !string.IsNullOrWhiteSpace(imageName))
                    {
                        var file = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFileAsync(imageName);
                        await EnsureBlurredImageSourceAsync(file, blurRadius);
                    }
                    else if (blurRadius == 0)
                    {
                        ClearBlurImageCache();
                    }
                }
                catch
                {
                    try
                    {
                        // The restore is best-effort; its own failure is swallowed so the original
                        // exception is the one that propagates.
                        Windows.Storage.ApplicationData.Current.LocalSettings.Values[BlurRadiusKey] = previousRadius;
                    }
                    catch
                    {
                    }

                    throw;
                }

                // Cleared after the blur is ready, so the next TryGetBrush builds a brush from the
                // blurred source under the new key.
                lock (BrushCacheLock)
                {
                    CachedBackgroundBrush = null;
                    CachedBackgroundKey = null;
                }
                RaiseChanged();
            }
            finally
            {
                BlurSettingGate.Release();
            }
        }

        /// <summary>
        /// Validates the stored name before it is used in a path. It must be non-empty, contain no
        /// directory part (it equals its own GetFileName), start with the stem plus "."
        /// case-insensitively, and carry a supported extension. Any failure gives null.
        /// </summary>
        public static string GetImageFileName()
        {
            var name = ReadString(ImageKey, null);
            if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) ||
                !name.StartsWith(ImageFileStem + ".", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var extension = Path.GetExtension(name).ToLowerInvariant();
            if (!new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" }.Contains(extension))
            {
                return null;
            }

            return name;
        }

        public static bool HasImage()
        {
            return !string.IsNullOrWhiteSpace(GetImageFileName());
        }

        public static Uri GetImageUri()
        {
            try
            {
                var name = GetImageFileName();
                if (string.IsNullOrWhiteSpace(name))
                {
                    return null;
                }

                var path = Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, name);
                if (!File.Exists(path))
                {
                    return null;
                }

                return new Uri("ms-appdata:///local/" + System.Uri.EscapeDataString(name));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Order matters. The file size (1 byte up to 32 MiB), the extension and the decoded
        /// dimensions are checked; the file is copied under a new unique name and preloaded into
        /// the caches; only then do the settings point at the copy and switch the mode to image. A
        /// failure before that point leaves the previous image in use. Null returns false, and
        /// validation failures throw InvalidOperationException with a localized message.
        /// </summary>
        public static async Task<bool> SetImageAsync(StorageFile file)
        {
            if (file == null)
            {
                return false;
            }

            await ImageUpdateGate.WaitAsync();
            StorageFile copiedFile = null;
            try
            {
                var basicProperties = await file.GetBasicPropertiesAsync();
                if (basicProperties.Size == 0 || basicProperties.Size > MaximumImageBytes)
                {
                    throw new InvalidOperationException(UiText.Get(
                        "请选择不超过 32 MB 的有效图片。",
                        "Choose a valid image no larger than 32 MB.",
                        "請選擇不超過 32 MB 的有效圖片。"));
                }

                var extension = (Path.GetExtension(file.Name) ?? string.Empty).ToLowerInvariant();
                var supportedExtensions = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" };
                if (!supportedExtensions.Contains(extension))
                {
                    throw new InvalidOperationException(UiText.Get(
                        "不支持该图片格式。",
                        "Unsupported image format.",
                        "不支援此圖片格式。"));
                }

                using (var stream = await file.OpenReadAsync())
                {
                    var decoder = await BitmapDecoder.CreateAsync(stream);
                    // The pixel count is capped at 64 × 1024 × 1024 = 67,108,864. The cast to
                    // ulong before multiplying keeps, for example, 70000 × 70000 from wrapping in
                    // uint. Zero width or height is rejected, and BitmapDecoder.CreateAsync itself
                    // throws for data it cannot decode.
                    if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0 ||
                        (ulong)decoder.PixelWidth * decoder.PixelHeight > 64UL * 1024UL * 1024UL)
                    {
                        throw new InvalidOperationException(UiText.Get(
                            "图片尺寸过大，请缩小后再试。",
                            "The image dimensions are too large. Resize it and try again.",
                            "圖片尺寸過大，請縮小後再試。"));
                    }
                }

                var folder = Windows.Storage.ApplicationData.Current.LocalFolder;
                // A fresh GUID name each time means the file currently in use stays intact until
                // DeleteOldImageFilesLaterAsync removes it after the switch.
                copiedFile = await file.CopyAsync(
                    folder,
                    ImageFileStem + "." + Guid.NewGuid().ToString("N") + extension,
                    NameCollisionOption.FailIfExists);
                // Preloading before the settings refer to the copy means an unreadable image fails
                // here, and the catch then removes the copy.
                await PreloadImageSourceAsync(copiedFile);

                Windows.Storage.ApplicationData.Current.LocalSettings.Values[ImageKey] = copiedFile.Name;
                Windows.Storage.ApplicationData.Current.LocalSettings.Values[ModeKey] = ModeImage;
                RaiseChanged();

                // Not awaited; after short delays it removes every stored copy except the new one.
                _ = DeleteOldImageFilesLaterAsync(folder, copiedFile.Name);
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    // Deletes the copy only if the settings do not already name it. If the failure
                    // came after the settings write, for example from a Changed handler, the copy
                    // is the active image and must stay.
                    if (copiedFile != null && GetImageFileName() != copiedFile.Name)
                    {
                        await copiedFile.DeleteAsync();
                    }
                }
                catch
                {
                }

                // Rethrows with the original stack trace intact.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                return false;
            }
            finally
            {
                ImageUpdateGate.Release();
            }
        }

        /// <summary>
        /// Removes the key and drops the caches before deleting, so nothing still refers to the
        /// files. Deletion failures are swallowed. The mode is left as it is, but IsCustomActive
        /// returns false without a valid name.
        /// </summary>
        public static async Task ClearImageAsync()
        {
            await ImageUpdateGate.WaitAsync();
            try
            {
                Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(ImageKey);
                InvalidateImageSource();
                try
                {
                    await DeleteImageFilesAsync(Windows.Storage.ApplicationData.Current.LocalFolder);
                }
                catch
                {
                }

                RaiseChanged();
            }
            finally
            {
                ImageUpdateGate.Release();
            }
        }

        /// <summary>
        /// Decodes the file into a new BitmapImage capped at logical width 2560, makes it the
        /// cached source, and discards the pixel and blurred caches that belonged to the previous
        /// image. If a blur radius is set, the blurred version is built next; blur failures are
        /// swallowed so the unblurred image remains usable. The brush cache is cleared after each
        /// stage.
        /// </summary>
        private static async Task PreloadImageSourceAsync(StorageFile file)
        {
            if (file == null)
            {
                return;
            }

            using (var stream = await file.OpenReadAsync())
            {
                var image = new BitmapImage();
                image.DecodePixelType = DecodePixelType.Logical;
                image.DecodePixelWidth = 2560;
                await image.SetSourceAsync(stream);

                lock (ImageSourceLock)
                {
                    CachedImageSource = image;
                    CachedImageSourceName = file.Name;
                    CachedImagePixelData = null;
                    CachedImagePixelDataName = null;
                    CachedBlurredImageSource = null;
                    CachedBlurredImageSourceName = null;
                    CachedBlurredImageRadius = 0;
                }
            }

            lock (BrushCacheLock)
            {
                CachedBackgroundBrush = null;
                CachedBackgroundKey = null;
            }

            var radius = GetBackgroundBlurRadius();
            if (radius > 0)
            {
                try
                {
                    await EnsureBlurredImageSourceAsync(file, radius);
                    lock (BrushCacheLock)
                    {
                        CachedBackgroundBrush = null;
                        CachedBackgroundKey = null;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Prefers the blurred bitmap when the radius is positive and its name and radius match.
        /// Otherwise it returns the cached unblurred bitmap for the name, even when a blur was
        /// requested, so until the blur is ready the brush shows the sharp image. On a miss it
        /// creates a BitmapImage from the ms-appdata URI and caches it. Names are compared
        /// case-insensitively.
        /// </summary>
        private static ImageSource GetOrCreateImageSource(string name, int blurRadius)
        {
            lock (ImageSourceLock)
            {
                if (blurRadius > 0 &&
                    CachedBlurredImageSource != null &&
                    string.Equals(CachedBlurredImageSourceName, name, StringComparison.OrdinalIgnoreCase) &&
                    CachedBlurredImageRadius == blurRadius)
                {
                    return CachedBlurredImageSource;
                }

                if (CachedImageSource != null &&
                    string.Equals(CachedImageSourceName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return CachedImageSource;
                }
            }

            var image = new BitmapImage(new Uri("ms-appdata:///local/" + System.Uri.EscapeDataString(name)));
            image.DecodePixelType = DecodePixelType.Logical;
            image.DecodePixelWidth = 2560;

            lock (ImageSourceLock)
            {
                CachedImageSource = image;
                CachedImageSourceName = name;
            }

            return image;
        }

        /// <summary>
        /// Used when the radius becomes 0 and after an import. It keeps the unblurred
        /// CachedImageSource, unlike InvalidateImageSource.
        /// </summary>
        private static void ClearBlurImageCache()
        {
            lock (ImageSourceLock)
            {
                CachedImagePixelData = null;
                CachedImagePixelDataName = null;
                CachedImagePixelWidth = 0;
                CachedImagePixelHeight = 0;
                CachedBlurredImageSource = null;
                CachedBlurredImageSourceName = null;
                CachedBlurredImageRadius = 0;
            }

            lock (BrushCacheLock)
            {
                CachedBackgroundBrush = null;
                CachedBackgroundKey = null;
            }
        }

        private static async Task EnsureBlurredImageSourceAsync(StorageFile file, int blurRadius)
        {
            if (file == null || blurRadius <= 0)
            {
                return;
            }

            await BlurImageGate.WaitAsync();
            try
            {
                // The cache is checked again inside the gate. A concurrent call for the same file
                // and radius may have finished while this one waited, in which case it returns at
                // once.
                lock (ImageSourceLock)
                {
                    if (CachedBlurredImageSource != null &&
                        string.Equals(CachedBlurredImageSourceName, file.Name, StringComparison.OrdinalIgnoreCase) &&
                        CachedBlurredImageRadius == blurRadius)
                    {
                        return;
                    }
                }

                byte[] sourcePixels = null;
                uint width = 0;
                uint height = 0;
                lock (ImageSourceLock)
                {
                    // Reuses pixels decoded earlier for the same file, so changing only the radius
                    // skips decoding.
                    if (string.Equals(CachedImagePixelDataName, file.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        sourcePixels = CachedImagePixelData;
                        width = CachedImagePixelWidth;
                        height = CachedImagePixelHeight;
                    }
                }

                if (sourcePixels == null)
                {
                    DecodedImagePixels decoded = await DecodeImagePixelsAsync(file);
                    sourcePixels = decoded.Pixels;
                    width = decoded.Width;
                    height = decoded.Height;

                    lock (ImageSourceLock)
                    {
                        CachedImagePixelData = sourcePixels;
                        CachedImagePixelDataName = file.Name;
                        CachedImagePixelWidth = width;
                        CachedImagePixelHeight = height;
                    }
                }

                // The blur runs on the thread pool. The checked casts throw instead of producing
                // negative sizes, and after scaling each side is at most 1600.
                byte[] blurredPixels = await Task.Run(() => BlurImagePixels(sourcePixels, checked((int)width), checked((int)height), blurRadius));

                // A WriteableBitmap's PixelBuffer uses the same BGRA8 premultiplied layout as the
                // decoded pixels, so the bytes are copied straight in. Invalidate makes the bitmap
                // redraw with the new content.
                var image = new WriteableBitmap(checked((int)width), checked((int)height));
                using (Stream output = image.PixelBuffer.AsStream())
                {
                    output.Write(blurredPixels, 0, blurredPixels.Length);
                }
                image.Invalidate();

                lock (ImageSourceLock)
                {
                    CachedBlurredImageSource = image;
                    CachedBlurredImageSourceName = file.Name;
                    CachedBlurredImageRadius = blurRadius;
                }
            }
            finally
            {
                BlurImageGate.Release();
            }
        }

        /// <summary>
        /// The scale shrinks the longest oriented side to at most 1600 and never enlarges. For
        /// example, 4000×3000 gives scale 0.4 and 1600×1200, while 800×600 gives scale 1 and stays
        /// unchanged. Math.Max(1, …) keeps a very thin image at least one pixel wide. Oriented
        /// sizes are used because the pixels are returned with EXIF orientation applied.
        /// </summary>
        private static async Task<DecodedImagePixels> DecodeImagePixelsAsync(StorageFile file)
        {
            using (IRandomAccessStreamWithContentType stream = await file.OpenReadAsync())
            {
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
                double scale = Math.Min(1.0, MaximumBlurImageDimension /
                    (double)Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight));
                uint targetWidth = (uint)Math.Max(1, Math.Round(decoder.OrientedPixelWidth * scale));
                uint targetHeight = (uint)Math.Max(1, Math.Round(decoder.OrientedPixelHeight * scale));

                var transform = new BitmapTransform
                {
                    ScaledWidth = targetWidth,
                    ScaledHeight = targetHeight
                };

                PixelDataProvider provider = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    transform,
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.ColorManageToSRgb);
                byte[] pixels = provider.DetachPixelData();
                // The buffer must hold exactly width × height × 4 bytes, which the blur's indexing
                // relies on; the product is taken in long and then checked into int.
                if (pixels.Length != checked((int)(targetWidth * targetHeight * 4L)))
                {
                    throw new InvalidOperationException("Unexpected background image pixel data size.");
                }

                return new DecodedImagePixels
                {
                    Pixels = pixels,
                    Width = targetWidth,
                    Height = targetHeight
                };
            }
        }

        /// <summary>
        /// A separable box blur: a horizontal pass writes into `horizontal`, then a vertical pass
        /// writes into `result`. Each output byte is the mean of kernel = 2r+1 samples, with
        /// indices clamped at the edges so border pixels repeat. The running sum keeps the cost per
        /// pixel independent of the radius. All four channels, alpha included, are averaged
        /// separately. The largest sum, 255 × 49 = 12,495, fits easily in int.
        /// </summary>
        private static byte[] BlurImagePixels(byte[] source, int width, int height, int radius)
        {
            var horizontal = new byte[source.Length];
            var result = new byte[source.Length];
            var kernel = radius * 2 + 1;

            for (int y = 0; y < height; y++)
            {
                var row = y * width * 4;
                for (int channel = 0; channel < 4; channel++)
                {
                    int sum = 0;
                    // Seeds the window for x = 0 with the clamped indices -r..r; for r = 2 and a
                    // width of at least 3 these are 0, 0, 0, 1, 2.
                    for (int x = -radius; x <= radius; x++)
                    {
                        sum += source[row + Math.Max(0, Math.Min(width - 1, x)) * 4 + channel];
                    }

                    for (int x = 0; x < width; x++)
                    {
                        horizontal[row + x * 4 + channel] = (byte)(sum / kernel);
                        // Slides the window by dropping its leftmost sample and adding the next
                        // one on the right, both clamped. For r = 2 at x = 0 it removes index 0
                        // and adds index 3, so the sum for x = 1 covers 0, 0, 1, 2, 3, matching
                        // clamped -1..3. Near the right edge addX stays at width-1, repeating the
                        // last pixel.
                        int removeX = Math.Max(0, x - radius);
                        int addX = Math.Min(width - 1, x + radius + 1);
                        sum += source[row + addX * 4 + channel] - source[row + removeX * 4 + channel];
                    }
                }
            }

            // The vertical pass uses the same sliding sum down each column of the horizontal
            // result, so the combined effect is an average over a (2r+1)² square.
            for (int x = 0; x < width; x++)
            {
                for (int channel = 0; channel < 4; channel++)
                {
                    int sum = 0;
                    for (int y = -radius; y <= radius; y++)
                    {
                        sum += horizontal[Math.Max(0, Math.Min(height - 1, y)) * width * 4 + x * 4 + channel];
                    }

                    for (int y = 0; y < height; y++)
                    {
                        result[y * width * 4 + x * 4 + channel] = (byte)(sum / kernel);
                        int removeY = Math.Max(0, y - radius);
                        int addY = Math.Min(height - 1, y + radius + 1);
                        sum += horizontal[addY * width * 4 + x * 4 + channel] -
                               horizontal[removeY * width * 4 + x * 4 + channel];
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A full reset used when the image is cleared; it also drops the unblurred source, which
        /// ClearBlurImageCache keeps.
        /// </summary>
        private static void InvalidateImageSource()
        {
            lock (ImageSourceLock)
            {
                CachedImageSource = null;
                CachedImageSourceName = null;
                CachedImagePixelData = null;
                CachedImagePixelDataName = null;
                CachedBlurredImageSource = null;
                CachedBlurredImageSourceName = null;
                CachedBlurredImageRadius = 0;
            }

            lock (BrushCacheLock)
            {
                CachedBackgroundBrush = null;
                CachedBackgroundKey = null;
            }
        }

        /// <summary>
        /// True only when the mode is image, the stored name is valid and that file exists in the
        /// local folder; any exception gives false. Most apply paths call this, so each call checks
        /// the file system.
        /// </summary>
        public static bool IsCustomActive()
        {
            try
            {
                if (!string.Equals(GetMode(), ModeImage, StringComparison.Ordinal))
                {
                    return false;
                }

                var name = GetImageFileName();
                return !string.IsNullOrWhiteSpace(name) &&
                       File.Exists(Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, name));
            }
            catch
            {
                return false;
            }
        }

        public static Brush TransparentBrush => TransparentHeaderBrush;

        public static bool IsRootPage(Page page)
        {
            try
            {
                // The root page is the direct content of the current window's root Frame; pages
                // hosted in nested frames are not root pages.
                return page != null && Window.Current?.Content is Frame frame && frame.Content == page;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the cached brush when the key matches. The key holds brightness rounded to four
        /// decimal places and the radius, e.g. "name|7500|8" for 0.75 and 8. On a miss it builds a
        /// centered UniformToFill ImageBrush with Opacity = brightness and caches it. It returns
        /// false when the mode is not image, no valid name is stored, the file is missing, or
        /// anything throws.
        /// </summary>
        public static bool TryGetBrush(out Brush brush)
        {
            brush = null;
            try
            {
                if (!string.Equals(GetMode(), ModeImage, StringComparison.Ordinal))
                {
                    return false;
                }

                var imageName = GetImageFileName();
                if (string.IsNullOrWhiteSpace(imageName))
                {
                    return false;
                }

                var path = Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, imageName);
                if (!File.Exists(path))
                {
                    return false;
                }

                var brightness = GetBrightness();
                var blurRadius = GetBackgroundBlurRadius();
                var cacheKey = imageName + "|" + Math.Round(brightness * 10000).ToString() + "|" + blurRadius.ToString();

                lock (BrushCacheLock)
                {
                    if (CachedBackgroundBrush != null &&
                        string.Equals(CachedBackgroundKey, cacheKey, StringComparison.Ordinal))
                    {
                        brush = CachedBackgroundBrush;
                        return true;
                    }
                }

                var source = GetOrCreateImageSource(imageName, blurRadius);
                var imageBrush = new ImageBrush
                {
                    ImageSource = source,
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center,
                    Opacity = brightness
                };

                lock (BrushCacheLock)
                {
                    CachedBackgroundBrush = imageBrush;
                    CachedBackgroundKey = cacheKey;
                }

                brush = imageBrush;
                return true;
            }
            catch
            {
                brush = null;
            }

            return false;
        }

        /// <summary>
        /// All conditions must hold: desktop WinUI, not mobile, not Windows 11, a build in [17763,
        /// 22000), and AcrylicBrush present at runtime.
        /// </summary>
        public static bool IsSidebarAcrylicSupported =>
            DeviceCompatibilityService.UseDesktopWinUi &&
            !DeviceCompatibilityService.IsWindowsMobile &&
            !DeviceCompatibilityService.IsWindows11 &&
            DeviceCompatibilityService.WindowsBuildNumber >= SidebarAcrylicMinimumBuild &&
            DeviceCompatibilityService.WindowsBuildNumber < SidebarAcrylicMaximumBuildExclusive &&
            Windows.Foundation.Metadata.ApiInformation.IsTypePresent(
            "Windows.UI.Xaml.Media.AcrylicBrush");

        /// <summary>
        /// Does nothing when acrylic is unsupported. The value is stored through ServerConfig and
        /// read back, and tint opacity = 1 − transparency, so 0.3 gives 0.7. Each view is updated
        /// on its own dispatcher because visual trees and Window.Current are per thread. If
        /// enumerating views throws, only the current window is updated.
        /// </summary>
        public static void SetSidebarAcrylicTransparency(double transparency)
        {
            if (!IsSidebarAcrylicSupported)
            {
                return;
            }

            Models.ServerConfig.SetSidebarAcrylicTransparency(transparency);
            var tintOpacity = 1.0 - Models.ServerConfig.GetSidebarAcrylicTransparency();

            try
            {
                foreach (var view in Windows.ApplicationModel.Core.CoreApplication.Views)
                {
                    var dispatcher = view.Dispatcher;
                    if (dispatcher.HasThreadAccess)
                    {
                        RefreshSidebarAcrylicSurfacesForCurrentWindow(tintOpacity);
                    }
                    else
                    {
                        _ = dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () =>
                            RefreshSidebarAcrylicSurfacesForCurrentWindow(tintOpacity));
                    }
                }
            }
            catch
            {
                RefreshSidebarAcrylicSurfacesForCurrentWindow(tintOpacity);
            }
        }

        private static void RefreshSidebarAcrylicSurfacesForCurrentWindow(double tintOpacity)
        {
            // Skips when acrylic is off, or when the sidebar is showing the custom image (&& binds
            // tighter than ||).
            if (!Models.ServerConfig.GetSidebarAcrylicEnabled() || IsCustomActive() && ShouldShowBackgroundInSidebar())
            {
                return;
            }

            var root = Window.Current?.Content;
            if (root == null)
            {
                return;
            }

            var pending = new Stack<DependencyObject>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                // Only registered sidebar surfaces whose background is currently an AcrylicBrush
                // are touched; the walk itself uses an explicit stack.
                if (current is FrameworkElement element && IsSidebarSurface(element) &&
                    GetElementBackground(element) is AcrylicBrush brush)
                {
                    try
                    {
                        brush.TintOpacity = tintOpacity;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    var count = VisualTreeHelper.GetChildrenCount(current);
                    for (var i = 0; i < count; i++)
                    {
                        pending.Push(VisualTreeHelper.GetChild(current, i));
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the theme's page brush from application resources, or null if it is missing or
        /// not a Brush. ApplyPageBackground uses it when restoring a page whose original background
        /// was an ImageBrush.
        /// </summary>
        public static Brush GetThemePageBrush()
        {
            try
            {
                return Application.Current.Resources["ApplicationPageBackgroundThemeBrush"] as Brush;
            }
            catch
            {
                return null;
            }
        }

        public static bool ShouldShowBackgroundInSidebar()
        {
            return Models.ServerConfig.GetBackgroundShowInSidebar();
        }

        public static bool ShouldShowBackgroundInTitleBar()
        {
            return Models.ServerConfig.GetBackgroundShowInTitleBar();
        }

        /// <summary>
        /// Sidebar surfaces follow the sidebar setting and title-bar surfaces follow the title-bar
        /// setting; every other element gets true.
        /// </summary>
        public static bool ShouldShowBackgroundInHeader(FrameworkElement element)
        {
            if (IsSidebarSurface(element))
            {
                return ShouldShowBackgroundInSidebar();
            }

            return !IsTitleBarSurface(element) || ShouldShowBackgroundInTitleBar();
        }

        /// <summary>
        /// Registers once. The marker is added under StateLock, the original background is captured
        /// only on the first call, and the theme handler is attached only for a new element, so
        /// repeated registration never stacks handlers. The current styling is then applied. Null
        /// is ignored, and errors are swallowed.
        /// </summary>
        public static void RegisterSidebarSurface(FrameworkElement element)
        {
            if (element == null)
            {
                return;
            }

            try
            {
                bool isNewElement;
                lock (StateLock)
                {
                    isNewElement = TryObserveLocked(ObservedSidebarSurfaces, element);
                }

                OriginalSidebarBackgrounds.GetValue(element, key => new HeaderBackgroundState
                {
                    Background = GetElementBackground(key)
                });
                if (isNewElement)
                {
                    element.ActualThemeChanged += SidebarSurface_ActualThemeChanged;
                }
                ApplySidebarSurface(element);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same once-only registration scheme as RegisterSidebarSurface, applied to title-bar
        /// elements.
        /// </summary>
        public static void RegisterTitleBarSurface(FrameworkElement element)
        {
            if (element == null)
            {
                return;
            }

            try
            {
                bool isNewElement;
                lock (StateLock)
                {
                    isNewElement = TryObserveLocked(ObservedTitleBarSurfaces, element);
                }

                OriginalTitleBarBackgrounds.GetValue(element, key => new HeaderBackgroundState
                {
                    Background = GetElementBackground(key)
                });
                if (isNewElement)
                {
                    element.ActualThemeChanged += TitleBarSurface_ActualThemeChanged;
                }
                ApplyTitleBarSurface(element);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hooks the root frame, starts the image preload without awaiting it, and refreshes at
        /// once; the preload queues another refresh when it completes. A null frame is ignored.
        /// </summary>
        public static void Initialize(Frame rootFrame)
        {
            try
            {
                if (rootFrame == null)
                {
                    return;
                }

                ObserveFrame(rootFrame);
                _ = PreloadCurrentImageAsync();
                RefreshAll();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exits quietly unless the custom image is active. After decoding and caching it queues a
        /// refresh, so brushes pick up the preloaded and possibly blurred source, and then removes
        /// leftover copies other than the current one.
        /// </summary>
        private static async Task PreloadCurrentImageAsync()
        {
            try
            {
                if (!IsCustomActive())
                {
                    return;
                }

                var name = GetImageFileName();
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }

                var file = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFileAsync(name);
                await PreloadImageSourceAsync(file);
                ScheduleRefresh();
                _ = DeleteOldImageFilesLaterAsync(Windows.Storage.ApplicationData.Current.LocalFolder, name);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Styles the root itself if it is tagged, then everything tagged beneath it, and hooks any
        /// frames found there.
        /// </summary>
        public static void RefreshHeaderSurfaces(DependencyObject root)
        {
            if (root == null)
            {
                return;
            }

            try
            {
                if (root is FrameworkElement element && IsHeaderSurface(element))
                {
                    ApplyHeaderOrSidebarSurface(element);
                }

                ApplyHeaderSurfacesInSubtree(root);
            }
            catch
            {
            }
        }

        /// <summary>
        /// An iterative depth-first walk of the current window's visual tree, with failures caught
        /// per node so one bad element cannot stop it. Frames are hooked as they are found, so
        /// nested navigations also trigger refreshes. Pages are observed only after the walk, and
        /// then the root frame's base background is set and Windows11VisualStyleService refreshes
        /// when it is supported.
        /// </summary>
        public static void RefreshAll()
        {
            try
            {
                var root = Window.Current?.Content;
                if (root == null)
                {
                    return;
                }

                var pages = new List<Page>();
                var pending = new Stack<DependencyObject>();
                pending.Push(root);

                while (pending.Count > 0)
                {
                    var current = pending.Pop();
                    try
                    {
                        if (current is Page page)
                        {
                            pages.Add(page);
                        }

                        if (current is FrameworkElement element && IsHeaderSurface(element))
                        {
                            ApplyHeaderOrSidebarSurface(element);
                        }

                        if (current is Frame frame)
                        {
                            ObserveFrame(frame);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        var count = VisualTreeHelper.GetChildrenCount(current);
                        for (var i = 0; i < count; i++)
                        {
                            pending.Push(VisualTreeHelper.GetChild(current, i));
                        }
                    }
                    catch
                    {
                    }
                }

                foreach (var page in pages)
                {
                    try
                    {
                        ObservePage(page);
                    }
                    catch
                    {
                    }
                }

                ApplyWindowBaseBackground();

                if (Windows11VisualStyleService.IsSupported)
                {
                    Windows11VisualStyleService.Refresh();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exports only the four settings and the image file name, not the image data; the name is
        /// null when no valid one is stored.
        /// </summary>
        public static string ExportToSyncJson()
        {
            var payload = new BackgroundSyncPayload
            {
                Mode = GetMode(),
                Brightness = GetBrightness(),
                BlurRadius = GetBackgroundBlurRadius(),
                ImageFileName = HasImage() ? GetImageFileName() : null
            };
            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>
        /// Returns false for null or unparsable JSON, or for a missing mode. The mode is normalized
        /// and brightness and radius clamped; a brightness absent from the JSON deserializes as 0
        /// and stays 0.
        /// </summary>
        public static bool TryImportFromSyncJson(string json)
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<BackgroundSyncPayload>(json);
                if (payload == null || string.IsNullOrWhiteSpace(payload.Mode))
                {
                    return false;
                }

                SaveString(ModeKey, NormalizeMode(payload.Mode));
                Windows.Storage.ApplicationData.Current.LocalSettings.Values[BrightnessKey] =
                    ClampBrightness(payload.Brightness);
                Windows.Storage.ApplicationData.Current.LocalSettings.Values[BlurRadiusKey] =
                    ClampBlurRadius(payload.BlurRadius);

                // The image key is only cleared when the payload carries no name; a name in the
                // payload does not replace the stored key.
                if (string.IsNullOrWhiteSpace(payload.ImageFileName))
                {
                    SaveString(ImageKey, null);
                }

                // Caches are dropped because the radius may have changed, and a preload is started
                // only if the image is active after the import.
                ClearBlurImageCache();
                if (IsCustomActive())
                {
                    _ = PreloadCurrentImageAsync();
                }

                RaiseChanged();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Handlers are attached only on the first sighting; the frame's current page is observed
        /// on every call.
        /// </summary>
        private static void ObserveFrame(Frame frame)
        {
            bool isNewFrame;
            lock (StateLock)
            {
                isNewFrame = TryObserveLocked(ObservedFrames, frame);
            }

            if (isNewFrame)
            {
                frame.Navigated += Frame_Navigated;
                frame.ActualThemeChanged += Frame_ActualThemeChanged;
            }

            if (frame.Content is Page page)
            {
                ObservePage(page);
            }
        }

        private static void Frame_ActualThemeChanged(FrameworkElement sender, object args)
        {
            ApplyWindowBaseBackground();
        }

        /// <summary>
        /// Touches only the current window's root Frame. It sets the black base under the image
        /// while the custom image is active and clears it to null otherwise; the reference
        /// comparisons avoid needless assignments.
        /// </summary>
        private static void ApplyWindowBaseBackground()
        {
            try
            {
                if (!(Window.Current?.Content is Frame frame))
                {
                    return;
                }

                if (!IsCustomActive())
                {
                    if (frame.Background != null)
                    {
                        frame.Background = null;
                    }
                    return;
                }

                if (frame.Background != BrightnessBaseBrush)
                {
                    frame.Background = BrightnessBaseBrush;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Observes the new page at once, and queues a full refresh so the headers inside it are
        /// styled too.
        /// </summary>
        private static void Frame_Navigated(object sender, Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            if (e.Content is Page page)
            {
                ObservePage(page);
            }

            ScheduleRefresh();
        }

        /// <summary>
        /// The original Background must be captured before ApplyPageBackground replaces it;
        /// otherwise the service's own brush would be saved as the original. Loaded is hooked only
        /// once.
        /// </summary>
        private static void ObservePage(Page page)
        {
            bool isNewPage;
            lock (StateLock)
            {
                isNewPage = TryObserveLocked(ObservedPages, page);
            }

            OriginalBackgrounds.GetValue(page, key => new PageBackgroundState
            {
                Background = key.Background
            });

            ApplyPageBackground(page);
            if (isNewPage)
            {
                page.Loaded += Page_Loaded;
            }
        }

        /// <summary>
        /// Reapplies on load, when the page sits in the tree, so the root-page test and the header
        /// walk see its real position and children.
        /// </summary>
        private static void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is Page page)
            {
                ApplyPageBackground(page);
                ApplyHeaderSurfacesInSubtree(page);
            }
        }

        /// <summary>
        /// Same walk as RefreshAll, limited to this subtree and without collecting pages.
        /// </summary>
        private static void ApplyHeaderSurfacesInSubtree(DependencyObject root)
        {
            var pending = new Stack<DependencyObject>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                try
                {
                    if (current is FrameworkElement element && IsHeaderSurface(element))
                    {
                        ApplyHeaderOrSidebarSurface(element);
                    }

                    if (current is Frame frame)
                    {
                        ObserveFrame(frame);
                    }
                }
                catch
                {
                }

                try
                {
                    var count = VisualTreeHelper.GetChildrenCount(current);
                    for (var i = 0; i < count; i++)
                    {
                        pending.Push(VisualTreeHelper.GetChild(current, i));
                    }
                }
                catch
                {
                }
            }
        }

        private static bool IsHeaderSurface(FrameworkElement element)
        {
            // A non-string Tag never matches.
            return element.Tag is string tag && string.Equals(tag, PageHeaderSurfaceTag, StringComparison.Ordinal);
        }

        /// <summary>
        /// Registration decides the kind: sidebar is checked first, then title bar, otherwise a
        /// plain header. An element registered as both is treated as a sidebar.
        /// </summary>
        private static void ApplyHeaderOrSidebarSurface(FrameworkElement element)
        {
            if (IsSidebarSurface(element))
            {
                ApplySidebarSurface(element);
            }
            else if (IsTitleBarSurface(element))
            {
                ApplyTitleBarSurface(element);
            }
            else
            {
                ApplyHeaderSurface(element);
            }
        }

        public static bool IsSidebarSurface(FrameworkElement element)
        {
            if (element == null)
            {
                return false;
            }

            // Read under StateLock because the table is written under it.
            lock (StateLock)
            {
                return ObservedSidebarSurfaces.TryGetValue(element, out _);
            }
        }

        public static bool IsTitleBarSurface(FrameworkElement element)
        {
            if (element == null)
            {
                return false;
            }

            lock (StateLock)
            {
                return ObservedTitleBarSurfaces.TryGetValue(element, out _);
            }
        }

        /// <summary>
        /// Does nothing on Windows 11. Priority: if the image is shown in the sidebar, make it
        /// transparent; else if acrylic is supported and enabled, use the theme's acrylic brush;
        /// otherwise restore the original, but only if this service changed it.
        /// </summary>
        private static void ApplySidebarSurface(FrameworkElement element)
        {
            if (DeviceCompatibilityService.IsWindows11)
            {
                return;
            }

            var state = OriginalSidebarBackgrounds.GetValue(element, key => new HeaderBackgroundState
            {
                Background = GetElementBackground(key)
            });

            if (IsCustomActive() && ShouldShowBackgroundInSidebar())
            {
                SetElementBackgroundIfChanged(element, TransparentHeaderBrush);
                state.Applied = true;
            }
            else if (IsSidebarAcrylicSupported && Models.ServerConfig.GetSidebarAcrylicEnabled())
            {
                SetElementBackgroundIfChanged(element, GetSidebarAcrylicBrush(element.ActualTheme));
                state.Applied = true;
            }
            else if (state.Applied)
            {
                SetElementBackground(element, state.Background);
                state.Applied = false;
            }
        }

        private static void SidebarSurface_ActualThemeChanged(FrameworkElement sender, object args)
        {
            ApplySidebarSurface(sender);
        }

        /// <summary>
        /// Same as ApplySidebarSurface without the acrylic branch: transparent when the image shows
        /// in the title bar, otherwise the original is restored if it was changed.
        /// </summary>
        private static void ApplyTitleBarSurface(FrameworkElement element)
        {
            if (DeviceCompatibilityService.IsWindows11)
            {
                return;
            }

            var state = OriginalTitleBarBackgrounds.GetValue(element, key => new HeaderBackgroundState
            {
                Background = GetElementBackground(key)
            });

            if (IsCustomActive() && ShouldShowBackgroundInTitleBar())
            {
                SetElementBackgroundIfChanged(element, TransparentHeaderBrush);
                state.Applied = true;
            }
            else if (state.Applied)
            {
                SetElementBackground(element, state.Background);
                state.Applied = false;
            }
        }

        private static void TitleBarSurface_ActualThemeChanged(FrameworkElement sender, object args)
        {
            ApplyTitleBarSurface(sender);
        }

        /// <summary>
        /// Compares by reference and skips the assignment when the same brush is already set.
        /// </summary>
        private static void SetElementBackgroundIfChanged(FrameworkElement element, Brush brush)
        {
            if (GetElementBackground(element) != brush)
            {
                SetElementBackground(element, brush);
            }
        }

        /// <summary>
        /// One brush per theme, created lazily; TintOpacity is refreshed on every call, and any
        /// theme other than Dark uses the light brush.
        /// </summary>
        private static Brush GetSidebarAcrylicBrush(ElementTheme theme)
        {
            if (theme == ElementTheme.Dark)
            {
                if (_sidebarAcrylicDark == null)
                    _sidebarAcrylicDark = CreateSidebarAcrylicBrush(true);
                var dark = _sidebarAcrylicDark;
                // 同样动态更新 TintOpacity
                if (dark is Windows.UI.Xaml.Media.AcrylicBrush dab)
                    dab.TintOpacity = 1.0 - Models.ServerConfig.GetSidebarAcrylicTransparency();
                return dark;
            }
            else
            {
                if (_sidebarAcrylicLight == null)
                    _sidebarAcrylicLight = CreateSidebarAcrylicBrush(false);
                var light = _sidebarAcrylicLight;
                // 动态更新 TintOpacity — 每次取都反映当前透明度设置
                if (light is Windows.UI.Xaml.Media.AcrylicBrush ab)
                    ab.TintOpacity = 1.0 - Models.ServerConfig.GetSidebarAcrylicTransparency();
                return light;
            }
        }

        private static Brush CreateSidebarAcrylicBrush(bool isDark)
        {
            // The same colour serves as fallback and tint, gray 0x20 for dark and 0xF3 for light;
            // HostBackdrop samples what lies behind the window.
            var baseColor = isDark
                ? Windows.UI.Color.FromArgb(0xFF, 0x20, 0x20, 0x20)
                : Windows.UI.Color.FromArgb(0xFF, 0xF3, 0xF3, 0xF3);

            return new Windows.UI.Xaml.Media.AcrylicBrush
            {
                BackgroundSource = Windows.UI.Xaml.Media.AcrylicBackgroundSource.HostBackdrop,
                FallbackColor = baseColor,
                TintColor = baseColor,
                TintOpacity = 1.0 - Models.ServerConfig.GetSidebarAcrylicTransparency()
            };
        }

        /// <summary>
        /// Skipped when Windows11VisualStyleService is supported. Headers go transparent whenever
        /// the custom image is active, with no per-surface setting; otherwise the original is
        /// restored only if Applied.
        /// </summary>
        private static void ApplyHeaderSurface(FrameworkElement header)
        {
            if (Windows11VisualStyleService.IsSupported)
            {
                return;
            }

            var state = OriginalHeaderBackgrounds.GetValue(header, key => new HeaderBackgroundState
            {
                Background = GetElementBackground(key)
            });

            if (IsCustomActive())
            {
                SetElementBackgroundIfChanged(header, TransparentHeaderBrush);
                state.Applied = true;
            }
            else if (state.Applied)
            {
                SetElementBackground(header, state.Background);
                state.Applied = false;
            }
        }

        /// <summary>
        /// Only Border and Panel are handled; other elements read as null, and SetElementBackground
        /// ignores them.
        /// </summary>
        private static Brush GetElementBackground(FrameworkElement element)
        {
            if (element is Border border)
            {
                return border.Background;
            }

            if (element is Panel panel)
            {
                return panel.Background;
            }

            return null;
        }

        private static void SetElementBackground(FrameworkElement element, Brush brush)
        {
            if (element is Border border)
            {
                border.Background = brush;
                return;
            }

            if (element is Panel panel)
            {
                panel.Background = brush;
            }
        }

        /// <summary>
        /// Needs the OriginalBackgrounds entry created by ObservePage; without one it does nothing.
        /// When the Windows 11 style is supported it only resets Applied and leaves the background
        /// alone.
        /// </summary>
        private static void ApplyPageBackground(Page page)
        {
            if (!OriginalBackgrounds.TryGetValue(page, out var state))
            {
                return;
            }

            if (Windows11VisualStyleService.IsSupported)
            {
                state.Applied = false;
                return;
            }

            Brush customBrush;
            if (TryGetBrush(out customBrush))
            {
                // The root page carries the image, and other pages go transparent so the root's
                // image shows through them.
                page.Background = IsRootPage(page) ? customBrush : TransparentBrush;
                state.Applied = true;
                return;
            }

            if (!state.Applied)
            {
                return;
            }

            // If the original was an ImageBrush, the theme page brush is restored instead, falling
            // back to the original when the resource is unavailable.
            Brush restoredBrush = (state.Background as ImageBrush) != null
                ? (GetThemePageBrush() ?? state.Background)
                : state.Background;
            page.Background = restoredBrush;
            state.Applied = false;
        }

        /// <summary>
        /// With no dispatcher for the current window, it refreshes synchronously. Otherwise at most
        /// one refresh is queued per dispatcher, since Add returns false while one is pending. The
        /// entry is removed before RefreshAll runs, so a change during the refresh can queue a new
        /// one.
        /// </summary>
        private static void ScheduleRefresh()
        {
            var dispatcher = Window.Current?.Dispatcher;
            if (dispatcher == null)
            {
                RefreshAll();
                return;
            }

            lock (StateLock)
            {
                if (!ScheduledRefreshes.Add(dispatcher))
                {
                    return;
                }
            }

            _ = dispatcher.RunAsync(CoreDispatcherPriority.Low, () =>
            {
                lock (StateLock)
                {
                    ScheduledRefreshes.Remove(dispatcher);
                }

                RefreshAll();
            });
        }

        /// <summary>
        /// Handlers are notified first, then every window is refreshed.
        /// </summary>
        private static void RaiseChanged()
        {
            Changed?.Invoke(null, EventArgs.Empty);
            RefreshAllWindows();
        }

        /// <summary>
        /// Window.Current is per thread, so ScheduleRefresh must run on each view's own thread;
        /// views on other threads get it through their dispatcher at Low priority. If enumerating
        /// the views fails, only the current thread's window is scheduled.
        /// </summary>
        private static void RefreshAllWindows()
        {
            try
            {
                foreach (var view in Windows.ApplicationModel.Core.CoreApplication.Views)
                {
                    try
                    {
                        if (view.Dispatcher.HasThreadAccess)
                        {
                            ScheduleRefresh();
                        }
                        else
                        {
                            _ = view.Dispatcher.RunAsync(CoreDispatcherPriority.Low, ScheduleRefresh);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                ScheduleRefresh();
            }
        }

        /// <summary>
        /// Up to three attempts, waiting 400, 800 and 1200 ms before each (2.4 s at most), stopping
        /// after the first pass that completes; errors are swallowed.
        /// </summary>
        private static async Task DeleteOldImageFilesLaterAsync(StorageFolder folder, string keepName)
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(400 * (attempt + 1)));
                try
                {
                    await DeleteImageFilesAsync(folder, keepName);
                    break;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deletes every file whose name starts with the stem plus "." except keepName, which is
        /// matched exactly and ordinally; a null keepName deletes every copy. A failed delete
        /// throws and ends the pass, which DeleteOldImageFilesLaterAsync retries.
        /// </summary>
        private static async Task DeleteImageFilesAsync(StorageFolder folder, string keepName = null)
        {
            var files = await folder.GetFilesAsync();
            foreach (var file in files)
            {
                if (file.Name == keepName || !file.Name.StartsWith(ImageFileStem + ".", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                await file.DeleteAsync();
            }
        }

        /// <summary>
        /// The caller must hold StateLock. Returns true only the first time a value is seen, and
        /// callers attach event handlers only then. The check comes first because Add throws for a
        /// key that is already present.
        /// </summary>
        private static bool TryObserveLocked<T>(ConditionalWeakTable<T, object> table, T value) where T : class
        {
            if (table.TryGetValue(value, out _))
            {
                return false;
            }

            table.Add(value, new object());
            return true;
        }

        /// <summary>
        /// Case-insensitive: "IMAGE" becomes "image"; null or any other string becomes "default".
        /// </summary>
        private static string NormalizeMode(string mode)
        {
            return string.Equals(mode, ModeImage, StringComparison.OrdinalIgnoreCase) ? ModeImage : ModeDefault;
        }

        /// <summary>
        /// NaN gives 1.0, values below 0 give 0 and values above 1 give 1, so 1.4 becomes 1 and
        /// -0.2 becomes 0.
        /// </summary>
        private static double ClampBrightness(double brightness)
        {
            if (double.IsNaN(brightness))
            {
                return 1.0;
            }

            if (brightness < 0)
            {
                return 0;
            }

            return brightness > 1 ? 1 : brightness;
        }

        /// <summary>
        /// Limits to 0..24, so -3 becomes 0 and 30 becomes 24.
        /// </summary>
        private static int ClampBlurRadius(int blurRadius)
        {
            return Math.Max(0, Math.Min(MaximumBackgroundBlurRadius, blurRadius));
        }

        private static string ReadString(string key, string fallback)
        {
            try
            {
                // A stored value that is not a string falls back just like a missing key.
                return Windows.Storage.ApplicationData.Current.LocalSettings.Values[key] as string ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static void SaveString(string key, string value)
        {
            try
            {
                // Null removes the key, so ReadString returns its fallback afterwards.
                if (value == null)
                {
                    Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(key);
                }
                else
                {
                    Windows.Storage.ApplicationData.Current.LocalSettings.Values[key] = value;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Result of DecodeImagePixelsAsync: a BGRA premultiplied buffer of Width × Height × 4
        /// bytes.
        /// </summary>
        private sealed class DecodedImagePixels
        {
            public byte[] Pixels { get; set; }
            public uint Width { get; set; }
            public uint Height { get; set; }
        }
    }
}
