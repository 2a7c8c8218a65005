/*
 * Renders a WPF element to a PNG and wraps that PNG in an in-memory .cur file, so WPF's Cursor can
 * load it with the given hot spot.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarraNor
{
    /// <summary>
    /// Turns an element into a mouse cursor, e.g. the drag cursor built from file icons.
    /// </summary>
    public static class CursorHelper
    {
        public static Cursor CreateCursor(UIElement element, int xHotSpot, int yHotSpot)
        {
            // Measuring with unlimited space and arranging at the desired size lays out an element
            // that sits in no window, so Render can draw it.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            element.Arrange(new Rect(element.DesiredSize));
            // An element with no size, for example 0 wide, becomes 1 pixel so the bitmap can still
            // be created.
            int width = (int)Math.Max(1, element.DesiredSize.Width);
            int height = (int)Math.Max(1, element.DesiredSize.Height);
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            MemoryStream png = new MemoryStream();
            encoder.Save(png);

            // A .cur file holding one PNG image: header, directory entry with the hot spot, image.
            MemoryStream cursor = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(cursor);
            writer.Write((short)0);
            writer.Write((short)2);
            writer.Write((short)1);
            // The size bytes hold 0 for 256 pixels or more, since the cursor format reads 0 as
            // 256.
            writer.Write((byte)(width >= 256 ? 0 : width));
            writer.Write((byte)(height >= 256 ? 0 : height));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((short)xHotSpot);
            writer.Write((short)yHotSpot);
            writer.Write((int)png.Length);
            // This is the image offset: a 6-byte header plus one 16-byte directory entry gives 22.
            writer.Write(22);
            writer.Write(png.ToArray());
            writer.Flush();
            // Rewound so that the Cursor constructor reads the file from its start.
            cursor.Position = 0;
            return new Cursor(cursor);
        }
    }
}
