using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace GarraNor
{
    /// <summary>
    /// Images from the program's resources, visual-tree lookups and the layers of the drag cursor.
    /// </summary>
    public static class UIUtilities
    {
        /// <summary>
        /// An image of the program's resources, by its path in the project ("Icon/..." or
        /// "/ResourceDictionaries/...").
        /// </summary>
        public static ImageSource GetImageSourceFromRelativePath(string relativePath)
        {
            return new BitmapImage(new Uri("pack://application:,,,/ZalneRio;component/" + relativePath.TrimStart('/')));
        }

        public static Image GetImageFromRelativePath(string relativePath)
        {
            return new Image { Source = GetImageSourceFromRelativePath(relativePath), Width = 42, Height = 42 };
        }

        /// <summary>
        /// The icon of a file type, e.g. Icon/FileType/pdf.png; the generic file icon for a type
        /// without one.
        /// </summary>
        public static Image GetFileTypeImageFromPath(string fileType)
        {
            try
            {
                Image image = GetImageFromRelativePath("Icon/FileType/" + fileType + ".png");
                ((BitmapImage)image.Source).CacheOption = BitmapCacheOption.OnLoad;
                return image.Source.Height > 0 ? image : GetImageFromRelativePath("Icon/FileType/add file.png");
            }
            catch (Exception)
            {
                return GetImageFromRelativePath("Icon/FileType/add file.png");
            }
        }

        /// <summary>
        /// The first element of type T below o, depth first, or null.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject o) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(o, i);
                T found = child as T ?? FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(ref Win32Point point);

        /// <summary>
        /// The mouse position relative to the visual, also while a drag holds the mouse.
        /// </summary>
        public static Point GetMousePosition(Visual relativeTo)
        {
            Win32Point point = new Win32Point();
            GetCursorPos(ref point);
            return relativeTo.PointFromScreen(new Point(point.X, point.Y));
        }

        /// <summary>
        /// The arrow of the drag cursor.
        /// </summary>
        public static Image CaptureCursor()
        {
            Path arrow = new Path { Data = Geometry.Parse("M0,0 L0,16 L4,12 L7,19 L9,18 L6,11 L11,11 Z"), Fill = Brushes.White, Stroke = Brushes.Black, StrokeThickness = 1 };
            arrow.Measure(new Size(12, 20));
            arrow.Arrange(new Rect(0, 0, 12, 20));
            RenderTargetBitmap bitmap = new RenderTargetBitmap(12, 20, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(arrow);
            return new Image { Source = bitmap, Width = 12, Height = 20 };
        }

        public static Canvas AddImageLayer(Image image, Canvas canvas, Size size, Point position)
        {
            image.Width = size.Width;
            image.Height = size.Height;
            Canvas.SetLeft(image, position.X);
            Canvas.SetTop(image, position.Y);
            canvas.Children.Add(image);
            return canvas;
        }

        /// <summary>
        /// A badge with the number of dragged files.
        /// </summary>
        public static Canvas AddNumberingLayer(int count, Canvas canvas)
        {
            Border badge = new Border { Background = Brushes.Red, CornerRadius = new CornerRadius(8), MinWidth = 16, Height = 16, Child = new TextBlock { Text = count.ToString(), Foreground = Brushes.White, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center } };
            Canvas.SetLeft(badge, 40);
            Canvas.SetTop(badge, 40);
            canvas.Children.Add(badge);
            return canvas;
        }
    }
}
