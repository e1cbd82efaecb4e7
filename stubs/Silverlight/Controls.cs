// Stand-in for the Silverlight runtime (System.Windows.Controls): panels, content controls, text,
// images and media elements. Plain: no layout, no drawing; media play as silence.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    /// <summary> A panel's children: each one's parent is the panel while it is here. </summary>
    public class UIElementCollection : IEnumerable<UIElement>
    {
        private readonly List<UIElement> _items = new List<UIElement>();
        private readonly UIElement _owner;

        internal UIElementCollection(UIElement owner) { _owner = owner; }

        public int Count { get { return _items.Count; } }
        public UIElement this[int index] { get { return _items[index]; } }
        /// <summary>
        /// An element that already has a parent is taken without complaint and its Parent just
        /// moves here, while Silverlight throws InvalidOperationException for an element that is
        /// already another element's child.
        /// </summary>
        public void Add(UIElement element) { _items.Add(element); element.Parent = _owner; }
        public void Insert(int index, UIElement element) { _items.Insert(index, element); element.Parent = _owner; }
        public void RemoveAt(int index) { _items[index].Parent = null; _items.RemoveAt(index); }
        public void Clear() { _items.ForEach(element => element.Parent = null); _items.Clear(); }
        public bool Contains(UIElement element) { return _items.Contains(element); }
        public IEnumerator<UIElement> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }

        public bool Remove(UIElement element)
        {
            if (!_items.Remove(element))
            {
                return false;
            }
            element.Parent = null;
            return true;
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }

        public UIElementCollection Children { get; }
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = new DependencyProperty(0.0);
        public static readonly DependencyProperty TopProperty = new DependencyProperty(0.0);
        private static readonly DependencyProperty ZIndexProperty = new DependencyProperty(0);

        public static double GetLeft(UIElement element) { return (double)element.GetValue(LeftProperty); }
        public static void SetLeft(UIElement element, double value) { element.SetValue(LeftProperty, value); }
        public static double GetTop(UIElement element) { return (double)element.GetValue(TopProperty); }
        public static void SetTop(UIElement element, double value) { element.SetValue(TopProperty, value); }
        public static int GetZIndex(UIElement element) { return (int)element.GetValue(ZIndexProperty); }
        public static void SetZIndex(UIElement element, int value) { element.SetValue(ZIndexProperty, value); }
    }

    public class Grid : Panel { }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class InkPresenter : Canvas { }

    public class ContentControl : FrameworkElement
    {
        private object _content;

        /// <summary> An element set as content has this control as its parent. </summary>
        public object Content
        {
            get { return _content; }
            set
            {
                var old = _content as UIElement;
                if (old != null)
                {
                    old.Parent = null;
                }
                _content = value;
                var element = value as UIElement;
                if (element != null)
                {
                    element.Parent = this;
                }
            }
        }
    }

    public class UserControl : ContentControl { }

    public class Button : Primitives.ButtonBase { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// FontFamily, FontSize and Foreground start as null, 0 and null here, where Silverlight's
        /// TextBlock starts with its default font, a size of 11 and a black brush.
        /// </summary>
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; }
        public Brush Foreground { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public TextWrapping TextWrapping { get; set; }
    }

    public class Image : FrameworkElement
    {
        private ImageSource _source;

        public Stretch Stretch { get; set; }
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        /// <summary>
        /// Setting a bitmap loads it on the next frame, as the plug-in loads images
        /// asynchronously: ImageOpened when its file is found, ImageFailed when not.
        /// </summary>
        public ImageSource Source
        {
            get { return _source; }
            set
            {
                _source = value;
                var bitmap = value as BitmapImage;
                if (bitmap != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => Load(bitmap));
                }
            }
        }

        private void Load(BitmapImage bitmap)
        {
            if (bitmap != _source)
            {
                return;
            }
            try
            {
                bitmap.ReadHeader();
            }
            catch (IOException)
            {
                ImageFailed?.Invoke(this, new ExceptionRoutedEventArgs());
                return;
            }
            ImageOpened?.Invoke(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Plays nothing: each source is silence that lasts no time. On the frame after Source is set it
    /// raises MediaOpened, and plays when AutoPlay is set; on the frame after a play starts it raises
    /// MediaEnded, unless Stop came first. Stop also rewinds.
    /// </summary>
    public class MediaElement : FrameworkElement
    {
        private Uri _source;
        private bool _playing;
        private int _plays;

        public double Volume { get; set; } = 0.5;
        public bool AutoPlay { get; set; } = true;
        public TimeSpan Position { get; set; }
        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                Deployment.Current.Dispatcher.BeginInvoke(() => Open(value));
            }
        }

        public void Play()
        {
            if (_playing)
            {
                return;
            }
            _playing = true;
            int play = ++_plays;
            Deployment.Current.Dispatcher.BeginInvoke(() => End(play));
        }

        public void Stop()
        {
            _playing = false;
            Position = TimeSpan.Zero;
        }

        private void Open(Uri source)
        {
            if (source != _source)
            {
                return;
            }
            MediaOpened?.Invoke(this, new RoutedEventArgs());
            if (AutoPlay)
            {
                Play();
            }
        }

        private void End(int play)
        {
            if (!_playing || play != _plays)
            {
                return;
            }
            _playing = false;
            MediaEnded?.Invoke(this, new RoutedEventArgs());
        }
    }

    public static class ToolTipService
    {
        /// <summary>
        /// The value is dropped, so no tooltip ever shows, unlike Silverlight, which attaches it to
        /// the element.
        /// </summary>
        public static void SetToolTip(DependencyObject element, object value) { }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public bool IsEnabled { get; set; } = true;
        public event RoutedEventHandler Click;

        internal void RaiseClick() { Click?.Invoke(this, new RoutedEventArgs()); }
    }
}

namespace System.Windows.Ink
{
    public class Stroke { }
}
