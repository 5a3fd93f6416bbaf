/*
 * Stores a custom accent color in local settings and pushes it into the app-wide resource
 * dictionary, overriding the system accent color resources, their lighter and darker shades, and a
 * fixed set of control brushes. SetAccent, ResetToSystem and TryImportFromSyncJson all run the
 * same sequence: persist or clear the setting, write or remove the resource overrides, force a
 * theme re-render so already-built controls pick them up, then raise Changed. EnsureInitialized
 * does only the apply step, once, at launch. The three key tables in the resource region have to
 * stay in step with the keys ApplyAccent writes, because RemoveOverrides uses those tables to undo
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Newtonsoft.Json;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Custom accent color support. Overrides the OS accent brushes/resources
    /// throughout the app and can be exported/imported as a small JSON payload.
    /// </summary>
    public static class AccentColorService
    {
        /// <summary>
        /// Settings key for the stored accent. SetAccent always writes it through ToHex, so a value
        /// saved here is a six-digit "#RRGGBB" string with no alpha.
        /// </summary>
        private const string AccentKey = "LORLEVEL_CustomAccentColor";

        /// <summary>Palette of selectable accent colors.</summary>
        public static readonly string[] Palette = new[]
        {
            "#FFB900", "#FF8C00", "#F7630C", "#CA5010", "#DA3B01", "#EF6950",
            "#D13438", "#FF4343", "#E74856", "#E81123", "#EA005E", "#C30052",
            "#E3008C", "#BF0077", "#C239B3", "#9A0089", "#744DA9", "#8E8CD8",
            "#8764B8", "#B146C2", "#0099BC", "#2D7D9A", "#00B7C3", "#038387",
            "#00B294", "#018574", "#00CC6A", "#10893E", "#107C10", "#7A7574",
            "#5D5A58", "#68768A", "#515C6B", "#567C73", "#486860", "#498205",
            "#767676", "#4C4A48", "#4F6BED", "#4A5459"
        };

        private static bool _initialized;

        public static event EventHandler Changed;

        /// <summary>Applies the persisted accent once per process, early in launch.</summary>
        public static void EnsureInitialized()
        {
            // The flag is set before the stored accent is applied, so later calls never retry,
            // even if nothing was stored at the first call.
            if (_initialized) return;
            _initialized = true;
            ApplyStoredAccent();
        }

        public static bool HasCustomAccent()
        {
            // True for any non-blank stored string, including one TryParseColor would reject; use
            // GetCurrentAccentColor when a usable color is needed.
            return !string.IsNullOrWhiteSpace(GetAccentHex());
        }

        public static string GetAccentHex()
        {
            // Returns null when the key is absent, when the stored value is not a string, or when
            // settings access throws.
            try { return ApplicationData.Current.LocalSettings.Values[AccentKey] as string; }
            catch { return null; }
        }

        public static bool SetAccent(string hex)
        {
            // Input that does not parse returns false before anything is persisted, applied or
            // announced.
            if (!TryParseColor(hex, out var color)) return false;

            // A failure to persist is swallowed, so the accent still applies for this run but is
            // lost on restart.
            try { ApplicationData.Current.LocalSettings.Values[AccentKey] = ToHex(color); }
            catch { }

            // Order matters: resources are written first, the refresh then makes rendered controls
            // re-read them, and Changed fires last so listeners see the new values; the sender is
            // null because the class is static.
            ApplyAccent(color);
            RefreshThemeResources();
            Changed?.Invoke(null, EventArgs.Empty);
            return true;
        }

        public static void ResetToSystem()
        {
            try
            {
                if (ApplicationData.Current.LocalSettings.Values.ContainsKey(AccentKey))
                    ApplicationData.Current.LocalSettings.Values.Remove(AccentKey);
            }
            catch { }

            // Removes the same keys ApplyAccent writes, so lookups no longer find the app-level
            // overrides.
            RemoveOverrides();
            RefreshThemeResources();
            Changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Current accent as an opaque color (custom, else system accent, else default blue).</summary>
        public static Color GetCurrentAccentColor()
        {
            // Precedence is a parsable stored hex, then the app's SystemAccentColor resource, then
            // the fixed fallback.
            if (TryParseColor(GetAccentHex(), out var custom)) return custom;
            try
            {
                if (Application.Current.Resources["SystemAccentColor"] is Color sys) return sys;
            }
            catch { }
            return Color.FromArgb(255, 0, 120, 215);
        }

        #region Sync

        public static string ExportToSyncJson()
        {
            // Produces e.g. {"accent":"#123456"}; with nothing stored, Accent is null and is
            // serialized as such.
            return JsonConvert.SerializeObject(new AccentSyncPayload { Accent = GetAccentHex() });
        }

        public static bool TryImportFromSyncJson(string json)
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<AccentSyncPayload>(json);
                // Deserializing the JSON literal null gives a null payload, which is reported as a
                // failure.
                if (payload == null) return false;

                // A blank accent means the source had no custom accent, so it is mirrored by
                // resetting to the system accent and counts as success.
                if (string.IsNullOrWhiteSpace(payload.Accent))
                {
                    ResetToSystem();
                    return true;
                }
                // An unparsable accent returns false and leaves the current accent and setting
                // unchanged; malformed JSON lands in the catch and also returns false.
                return SetAccent(payload.Accent);
            }
            catch { return false; }
        }

        #endregion

        #region Resource overriding

        /// <summary>
        /// These must match the color keys set in ApplyAccent, or ResetToSystem would leave a stale
        /// override behind.
        /// </summary>
        private static readonly string[] ColorResourceKeys =
        {
            "SystemAccentColor", "SystemAccentColorLight1", "SystemAccentColorLight2",
            "SystemAccentColorLight3", "SystemAccentColorDark1", "SystemAccentColorDark2",
            "SystemAccentColorDark3"
        };

        /// <summary>
        /// These must match the brush keys set in ApplyAccent, for the same reason as the color
        /// keys.
        /// </summary>
        private static readonly string[] BrushResourceKeys =
        {
            "SystemControlHighlightAccentBrush", "SystemControlHighlightAltAccentBrush",
            "SystemControlForegroundAccentBrush", "SystemControlBackgroundAccentBrush",
            "SystemControlHighlightListAccentLowBrush", "SystemControlHighlightListAccentMediumBrush",
            "SystemControlHighlightListAccentHighBrush"
        };

        /// <summary>Control-level accent brushes that must track the accent (key, alpha).</summary>
        private static readonly (string Key, byte Alpha)[] ControlAccentResourceKeys =
        {
            ("AccentButtonBackground", 255),
            ("AccentButtonBackgroundPointerOver", 255),
            ("ToggleButtonBackgroundChecked", 255),
            ("ToggleButtonBackgroundCheckedPointerOver", 255),
            ("ToggleSwitchFillOn", 255),
            ("ToggleSwitchFillOnPointerOver", 255),
            ("ToggleSwitchStrokeOnPointerOver", 255),
            ("CheckBoxCheckBackgroundFillChecked", 255),
            ("CheckBoxCheckBackgroundFillCheckedPointerOver", 255),
            ("CheckBoxCheckBackgroundStrokeIndeterminate", 255),
            ("CheckBoxCheckBackgroundStrokeIndeterminatePointerOver", 255),
            ("RadioButtonOuterEllipseCheckedStroke", 255),
            ("RadioButtonOuterEllipseCheckedStrokePointerOver", 255),
            ("SliderThumbBackground", 255),
            ("SliderTrackValueFill", 255),
            ("SliderTrackValueFillPointerOver", 255),
            ("SliderTrackValueFillPressed", 255),
            ("TextControlBorderBrushFocused", 255),
            ("TextControlSelectionHighlightColor", 255),
            ("TextControlButtonBackgroundPressed", 255),
            ("TextControlButtonForegroundPointerOver", 255),
            ("ContentDialogBorderBrush", 255),
            ("ListViewItemBackgroundSelected", 102),
            ("ListViewItemBackgroundSelectedPointerOver", 153),
            ("ListViewItemBackgroundSelectedPressed", 204),
            ("GridViewItemBackgroundSelected", 102),
            ("GridViewItemBackgroundSelectedPointerOver", 153),
            ("GridViewItemBackgroundSelectedPressed", 204),
            ("ComboBoxItemBackgroundSelected", 102),
            ("ComboBoxItemBackgroundSelectedPointerOver", 153),
            ("ComboBoxItemBackgroundSelectedPressed", 204),
            ("ComboBoxItemBackgroundSelectedUnfocused", 102),
            ("MenuFlyoutSubItemBackgroundSubMenuOpened", 102),
            ("MenuFlyoutSubItemBackgroundPressed", 204),
        };

        /// <summary>
        /// Used only at launch, so there is no theme refresh and no Changed event here.
        /// </summary>
        private static void ApplyStoredAccent()
        {
            if (TryParseColor(GetAccentHex(), out var color))
                ApplyAccent(color);
        }

        private static void ApplyAccent(Color accent)
        {
            try
            {
                var resources = Application.Current.Resources;
                // Alpha is forced to 255, so an eight-digit input with transparency still yields
                // solid shades; the reduced alphas below are applied to this opaque base.
                var opaque = Color.FromArgb(255, accent.R, accent.G, accent.B);

                SetResource(resources, "SystemAccentColor", opaque);
                // Light shades move toward white and dark shades toward black by 20, 40 and 60
                // percent; for a red channel of 200, Light1 gives 211 and Dark1 gives 160.
                SetResource(resources, "SystemAccentColorLight1", Blend(opaque, Colors.White, 0.2));
                SetResource(resources, "SystemAccentColorLight2", Blend(opaque, Colors.White, 0.4));
                SetResource(resources, "SystemAccentColorLight3", Blend(opaque, Colors.White, 0.6));
                SetResource(resources, "SystemAccentColorDark1", Blend(opaque, Colors.Black, 0.2));
                SetResource(resources, "SystemAccentColorDark2", Blend(opaque, Colors.Black, 0.4));
                SetResource(resources, "SystemAccentColorDark3", Blend(opaque, Colors.Black, 0.6));

                SetResource(resources, "SystemControlHighlightAccentBrush", new SolidColorBrush(opaque));
                SetResource(resources, "SystemControlHighlightAltAccentBrush", new SolidColorBrush(opaque));
                SetResource(resources, "SystemControlForegroundAccentBrush", new SolidColorBrush(opaque));
                SetResource(resources, "SystemControlBackgroundAccentBrush", new SolidColorBrush(opaque));
                // Low, medium and high list highlights share the accent's RGB and differ only in
                // alpha.
                SetResource(resources, "SystemControlHighlightListAccentLowBrush",
                    new SolidColorBrush(Color.FromArgb(102, opaque.R, opaque.G, opaque.B)));
                SetResource(resources, "SystemControlHighlightListAccentMediumBrush",
                    new SolidColorBrush(Color.FromArgb(153, opaque.R, opaque.G, opaque.B)));
                SetResource(resources, "SystemControlHighlightListAccentHighBrush",
                    new SolidColorBrush(Color.FromArgb(204, opaque.R, opaque.G, opaque.B)));

                // Control-level accent brushes (toggles, checkboxes, buttons, sliders,
                // selection…) that would otherwise keep the system accent.
                foreach (var (key, alpha) in ControlAccentResourceKeys)
                {
                    // Each key gets its own brush instance with the alpha from the table, so
                    // selection states can be translucent while buttons and toggles stay solid.
                    SetResource(resources, key, new SolidColorBrush(
                        Color.FromArgb(alpha, opaque.R, opaque.G, opaque.B)));
                }
            }
            catch { }
        }

        private static void RemoveOverrides()
        {
            try
            {
                var resources = Application.Current.Resources;
                // Each of the three tables is walked, so any key added to ApplyAccent must also be
                // listed in one of them.
                foreach (var key in ColorResourceKeys) resources.Remove(key);
                foreach (var key in BrushResourceKeys) resources.Remove(key);
                foreach (var (key, _) in ControlAccentResourceKeys) resources.Remove(key);
            }
            catch { }
        }

        /// <summary>Controls cache brushes; forcing a theme re-render makes them pick up the new resources.</summary>
        private static void RefreshThemeResources()
        {
            try
            {
                // Without window content, or when the content is not a FrameworkElement, there is
                // nothing to refresh.
                if (!(Windows.UI.Xaml.Window.Current?.Content is FrameworkElement root)) return;
                var original = root.RequestedTheme;
                // Switching to the opposite theme and back forces theme resources to be
                // re-resolved; Default is flipped to Dark and then restored to Default.
                root.RequestedTheme = original == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
                root.RequestedTheme = original;
            }
            catch { }
        }

        private static void SetResource(ResourceDictionary resources, string key, object value)
        {
            // The indexer adds the key if it is absent and replaces it otherwise.
            resources[key] = value;
        }

        private static Color Blend(Color from, Color to, double amount)
        {
            // Per-channel linear interpolation: amount 0 returns from, 1 returns to, and the
            // result is always opaque; Math.Round's default rounds halves to even.
            return Color.FromArgb(255,
                (byte)Math.Round(from.R + (to.R - from.R) * amount),
                (byte)Math.Round(from.G + (to.G - from.G) * amount),
                (byte)Math.Round(from.B + (to.B - from.B) * amount));
        }

        #endregion

        #region Helpers

        public static bool TryParseColor(string value, out Color color)
        {
            // The color is Transparent on every false return.
            color = Colors.Transparent;
            if (string.IsNullOrWhiteSpace(value)) return false;

            // Trims whitespace, then every leading '#'.
            var hex = value.Trim().TrimStart('#');
            // Only six- or eight-digit forms are accepted; three-digit shorthand is rejected.
            if (hex.Length != 6 && hex.Length != 8) return false;

            if (!uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out uint raw))
                return false;

            // For "#123456" this gives a=255, r=0x12, g=0x34, b=0x56; for "#80123456" the top byte
            // supplies a=0x80.
            byte a = hex.Length == 8 ? (byte)(raw >> 24) : (byte)255;
            byte r = (byte)(raw >> 16);
            byte g = (byte)(raw >> 8);
            byte b = (byte)raw;
            color = Color.FromArgb(a, r, g, b);
            return true;
        }

        public static string ToHex(Color color)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // Alpha is dropped and each channel becomes two uppercase hex digits, so a color
            // round-trips through TryParseColor as opaque.
            return "#" + color.R.ToString("X2", culture) + color.G.ToString("X2", culture) + color.B.ToString("X2", culture);
        }

        #endregion

        /// <summary>
        /// Serializes as a single "accent" property holding the hex string or null.
        /// </summary>
        private sealed class AccentSyncPayload
        {
            [JsonProperty("accent")]
            public string Accent { get; set; }
        }
    }
}
