/*
 * Reads QR codes from a live camera preview or from an image file the user picks, and picks one of
 * three UI strings by language. StartAsync opens the camera, chooses a preview format near 640x480
 * and records its size. ReadAsync then grabs one preview frame at that size and decodes its BGRA
 * pixels off the UI thread. StopAsync and Dispose detach the preview element and release the
 * camera. StartAsync checks after each await whether it was superseded. UiText matches the user's
 * language lists to English, Traditional or Simplified Chinese.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System.UserProfile;
using Windows.UI.Xaml.Controls;
using ZXing;
using ZXing.Common;

namespace EVNOVIO.Services;

public sealed class QrCameraScanner : IDisposable
{
    /// <summary>
    /// Shared by every camera read; DecodeFileAsync is static and builds its own reader with the
    /// same options.
    /// </summary>
    private readonly BarcodeReaderGeneric _reader = new()
    {
        AutoRotate = true,
        Options = new DecodingOptions
        {
            PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
            TryHarder = true,
            TryInverted = true
        }
    };
    /// <summary>
    /// The current camera instance also acts as a token: StartAsync compares against it after each
    /// await to learn whether StopAsync, Dispose or a newer StartAsync replaced it.
    /// </summary>
    private MediaCapture? _camera;
    private bool _previewing;
    private bool _disposed;
    private CaptureElement? _preview;
    private int _width;
    private int _height;

    public async Task StartAsync(CaptureElement preview)
    {
        if (_disposed) throw new ObjectDisposedException("QrCameraScanner");
        var camera = new MediaCapture();
        _camera = camera;
        _preview = preview;
        await camera.InitializeAsync(new MediaCaptureInitializationSettings
        {
            StreamingCaptureMode = StreamingCaptureMode.Video
        });
        // Superseded while initializing, so this camera is released here and the caller gets
        // OperationCanceledException instead of a half-started scanner.
        if (_disposed || _camera != camera)
        {
            camera.Dispose();
            throw new OperationCanceledException();
        }
        // Keeps formats within 320..1280 by 240..960 and ranks them by distance from 640x480. For
        // example, 800x600 scores 160+120=280 and 640x360 scores 0+120=120, so 640x360 wins. With
        // no match the device default stays.
        var profile = camera.VideoDeviceController.GetAvailableMediaStreamProperties(MediaStreamType.VideoPreview)
            .OfType<VideoEncodingProperties>()
            .Where(item => item.Width >= 320 && item.Width <= 1280 && item.Height >= 240 && item.Height <= 960)
            .OrderBy(item => Math.Abs((int)item.Width - 640) + Math.Abs((int)item.Height - 480))
            .FirstOrDefault();
        if (profile != null) await camera.VideoDeviceController.SetMediaStreamPropertiesAsync(MediaStreamType.VideoPreview, profile);
        var preferred = camera.VideoDeviceController.GetMediaStreamProperties(MediaStreamType.VideoPreview) as VideoEncodingProperties;
        // Reads back the format actually in use and rejects zero sizes or more than 1,228,800
        // pixels. The product is taken in ulong so it cannot wrap.
        if (preferred == null || preferred.Width == 0 || preferred.Height == 0 || (ulong)preferred.Width * preferred.Height > 1280 * 960) throw new InvalidOperationException("No camera preview");
        _width = checked((int)preferred.Width);
        _height = checked((int)preferred.Height);
        preview.Source = camera;
        await camera.StartPreviewAsync();
        // Same supersession check after the preview starts; the preview is stopped best-effort and
        // the element detached before cancelling.
        if (_disposed || _camera != camera)
        {
            try { await camera.StopPreviewAsync(); } catch { }
            camera.Dispose();
            preview.Source = null;
            throw new OperationCanceledException();
        }
        _previewing = true;
    }

    public async Task<string?> ReadAsync()
    {
        // Returns null, capturing nothing, until StartAsync has finished and after any stop.
        if (!_previewing) return null;
        // Requesting a Bgra8 frame at the recorded size makes the preview frame come back in the
        // layout DecodeAsync expects.
        using var frame = new VideoFrame(BitmapPixelFormat.Bgra8, _width, _height);
        var preview = await _camera!.GetPreviewFrameAsync(frame);
        var bitmap = preview.SoftwareBitmap;
        return bitmap == null ? null : await DecodeAsync(bitmap);
    }

    public static async Task<string?> PickImageAsync()
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".webp" }) picker.FileTypeFilter.Add(type);
        var file = await picker.PickSingleFileAsync();
        if (file == null) return null;
        return await DecodeFileAsync(file);
    }

    /// <summary>The QR text in an image file the user chose, or null when it holds none.</summary>
    public static async Task<string?> DecodeFileAsync(StorageFile file)
    {
        // Size is checked before the file is opened, limiting it to 10 MiB.
        if ((await file.GetBasicPropertiesAsync()).Size > 10 * 1024 * 1024) throw new InvalidOperationException("QR image is too large");
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Caps each side at 2048, so the pixel buffer is at most 2048*2048*4 = 16,777,216 bytes.
        if (decoder.PixelWidth > 2048 || decoder.PixelHeight > 2048) throw new InvalidOperationException("QR image is too large");
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        return await DecodeAsync(bitmap, new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
                TryHarder = true,
                TryInverted = true
            }
        });
    }

    private Task<string?> DecodeAsync(SoftwareBitmap bitmap) => DecodeAsync(bitmap, _reader);

    private static async Task<string?> DecodeAsync(SoftwareBitmap bitmap, BarcodeReaderGeneric reader)
    {
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        // Four bytes per BGRA pixel; 640x480 needs 1,228,800 bytes, and checked throws
        // OverflowException rather than wrapping.
        var pixels = new byte[checked(width * height * 4)];
        bitmap.CopyToBuffer(pixels.AsBuffer());
        // Decoding runs on the thread pool; a missing QR code yields null.
        return await Task.Run(
            () => reader.Decode(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32)?.Text);
    }

    public async Task StopAsync()
    {
        // Fields are cleared before any await so a StartAsync still in flight sees _camera changed
        // and cancels itself. StopAsync leaves _disposed false, so the scanner can be started
        // again.
        var camera = _camera;
        _camera = null;
        var wasPreviewing = _previewing;
        _previewing = false;
        if (_preview != null)
        {
            _preview.Source = null;
            _preview = null;
        }
        if (camera == null) return;
        try
        {
            // The preview is stopped only if it had fully started; failures are swallowed and the
            // camera is disposed regardless.
            if (wasPreviewing)
            {
                await camera.StopPreviewAsync();
            }
        }
        catch
        {
        }
        finally
        {
            try { camera.Dispose(); } catch { }
        }
    }

    public void Dispose()
    {
        // Synchronous teardown without stopping the preview. Later StartAsync calls throw
        // ObjectDisposedException, while one already awaiting throws OperationCanceledException.
        _disposed = true;
        _previewing = false;
        var camera = _camera;
        _camera = null;
        if (_preview != null)
        {
            _preview.Source = null;
            _preview = null;
        }
        try { camera?.Dispose(); }
        catch { }
    }
}

internal static class UiText
{
    public static string Get(string simplified, string english, string traditional)
    {
        // "en" selects english, "zh-Hant" selects traditional, and anything else selects
        // simplified.
        return ResolveLanguage(PreferredLanguages()) switch
        { "en" => english, "zh-Hant" => traditional, _ => simplified };
    }

    /// <summary>
    /// The chosen string is the format pattern, filled using the current culture.
    /// </summary>
    public static string Format(string simplified, string english, string traditional, params object[] values)
        => string.Format(CultureInfo.CurrentCulture, Get(simplified, english, traditional), values);

    private static IEnumerable<string> PreferredLanguages()
    {
        var values = new List<string>();
        // Each source is read in its own try so one failing source cannot hide the rest. The
        // override comes first, so it wins when recognized.
        try { values.Add(ApplicationLanguages.PrimaryLanguageOverride); } catch { }
        try { values.AddRange(GlobalizationPreferences.Languages); } catch { }
        try { values.AddRange(ApplicationLanguages.Languages); } catch { }
        return values;
    }

    /// <summary>
    /// Returns for the first English or Chinese entry; other languages are skipped rather than
    /// ending the search. "zh_TW" becomes "zh-tw", parts [zh, tw], giving zh-Hant. "zh-Hans-HK"
    /// gives zh-Hans because hans is tested first. No match or a null list gives zh-Hans.
    /// </summary>
    internal static string ResolveLanguage(IEnumerable<string> languages)
    {
        foreach (var value in languages ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            var normalized = value.Trim().Replace('_', '-').ToLowerInvariant();
            if (normalized == "en" || normalized.StartsWith("en-", StringComparison.Ordinal)) return "en";
            if (normalized == "zh" || normalized.StartsWith("zh-", StringComparison.Ordinal))
            {
                var parts = normalized.Split('-');
                if (Array.IndexOf(parts, "hans") >= 0) return "zh-Hans";
                if (Array.IndexOf(parts, "hant") >= 0 || Array.IndexOf(parts, "tw") >= 0 || Array.IndexOf(parts, "hk") >= 0 || Array.IndexOf(parts, "mo") >= 0)
                    return "zh-Hant";
                return "zh-Hans";
            }
        }
        return "zh-Hans";
    }
}
