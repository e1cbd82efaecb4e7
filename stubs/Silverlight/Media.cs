// Stand-in for the Silverlight runtime (System.Windows.Media and below): colours, brushes,
// transforms, bitmaps, effects, the frame event and storyboards. Plain: nothing is drawn.
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace System.Windows.Media
{
    public enum Stretch { None, Fill }

    /// <summary> Nothing is drawn and nothing reads a colour back, so a colour keeps no value. </summary>
    public struct Color
    {
        /// <summary>
        /// Silverlight's Color.FromArgb keeps the four channels; this stub ignores them and returns
        /// the default Color, so every colour is equal.
        /// </summary>
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color(); }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
    }

    public class Brush : DependencyObject { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { }
    }

    public class Transform : DependencyObject { }

    public class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public class RotateTransform : Transform
    {
        public double Angle { get; set; }
    }

    public class TransformGroup : Transform
    {
        public List<Transform> Children { get; } = new List<Transform>();
    }

    public class Geometry : DependencyObject { }

    public class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public class PointCollection : List<Point> { }

    public class CacheMode : DependencyObject { }

    public class BitmapCache : CacheMode { }

    public class ImageSource : DependencyObject { }

    public static class CompositionTarget
    {
        public static event EventHandler Rendering;

        /// <summary>
        /// Silverlight raises Rendering by itself once per frame; here it fires only when
        /// RaiseRendering is called.
        /// </summary>
        internal static void RaiseRendering() { Rendering?.Invoke(null, EventArgs.Empty); }
        internal static void Detach() { Rendering = null; }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        private readonly Uri _uriSource;

        public BitmapImage(Uri uriSource) { _uriSource = uriSource; }

        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        /// <summary> Reads the size from the PNG header; a relative URI names a file under the current directory. </summary>
        internal void ReadHeader()
        {
            string path = _uriSource.IsAbsoluteUri ? _uriSource.LocalPath : _uriSource.OriginalString;
            byte[] header = new byte[24];
            using (var file = File.OpenRead(path))
            {
                if (file.Read(header, 0, 24) < 24)
                {
                    throw new IOException("Not an image: " + path);
                }
            }
            // Silverlight fills the pixel size after decoding any supported format; here it stays
            // 0 until ReadHeader runs, and it is then read as the big-endian PNG IHDR width and
            // height.
            PixelWidth = (header[16] << 24) | (header[17] << 16) | (header[18] << 8) | header[19];
            PixelHeight = (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
        }
    }
}

namespace System.Windows.Media.Effects
{
    public class Effect : DependencyObject { }

    public class BlurEffect : Effect
    {
        public double Radius { get; set; }
    }
}

namespace System.Windows.Media.Media3D
{
    public struct Matrix3D
    {
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M14 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M24 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }
        public double M34 { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double OffsetZ { get; set; }
        public double M44 { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
    }

    public class DoubleAnimation : Timeline
    {
        public double? To { get; set; }

        internal object Target;
        internal PropertyInfo Property;
        internal double From;
    }

    public class Storyboard : Timeline
    {
        private static readonly List<Storyboard> Running = new List<Storyboard>();
        private static readonly DependencyProperty TargetNameProperty = new DependencyProperty(null);
        private static readonly DependencyProperty TargetPropertyProperty = new DependencyProperty(null);

        private int _frames;

        /// <summary> The element whose names the targets are looked up in (set by the markup loader). </summary>
        internal FrameworkElement NameScope;

        public List<Timeline> Children { get; } = new List<Timeline>();
        public event EventHandler Completed;

        public static void SetTargetName(Timeline element, string name) { element.SetValue(TargetNameProperty, name); }
        public static void SetTargetProperty(Timeline element, string path) { element.SetValue(TargetPropertyProperty, path); }

        /// <summary> Starts the animations from the targets' current values. </summary>
        public void Begin()
        {
            foreach (DoubleAnimation animation in Children)
            {
                animation.Target = NameScope.FindName((string)animation.GetValue(TargetNameProperty));
                animation.Property = animation.Target.GetType().GetProperty((string)animation.GetValue(TargetPropertyProperty));
                animation.From = (double)animation.Property.GetValue(animation.Target);
            }
            _frames = 0;
            if (!Running.Contains(this))
            {
                Running.Add(this);
            }
        }

        internal static void StopAll() { Running.Clear(); }

        internal static void AdvanceAll(double seconds)
        {
            foreach (var storyboard in Running.ToArray())
            {
                storyboard.Advance(seconds);
            }
        }

        private void Advance(double seconds)
        {
            _frames++;
            bool done = true;
            foreach (DoubleAnimation animation in Children)
            {
                double length = animation.Duration.TimeSpan.TotalSeconds;
                // Silverlight advances a storyboard by clock time; here progress is frames ×
                // seconds ÷ length, capped at 1. The 1e-9 lets 10 frames of 0.1 s over 1 s reach
                // 1.
                double progress = length <= 0 ? 1 : Math.Min(1, _frames * seconds / length + 1e-9);
                double to = animation.To ?? animation.From;
                animation.Property.SetValue(animation.Target, animation.From + (to - animation.From) * progress);
                done &= progress >= 1;
            }
            if (done)
            {
                Running.Remove(this);
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
