using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelleNix
{
    /// <summary>
    /// Scales layout sizes given at 96 DPI to the system DPI.
    /// </summary>
    internal static class SelectionDpi
    {
        private static readonly float Factor = ReadFactor();

        private static float ReadFactor()
        {
            try
            {
                using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero))
                    return screen.DpiX / 96f;
            }
            catch
            {
                return 1f;
            }
        }

        public static int Scale(int value)
        {
            return (int)Math.Round(value * Factor);
        }

        public static Size Scale(Size size)
        {
            return new Size(Scale(size.Width), Scale(size.Height));
        }

        public static Padding Scale(Padding padding)
        {
            return new Padding(Scale(padding.Left), Scale(padding.Top), Scale(padding.Right), Scale(padding.Bottom));
        }
    }
}
