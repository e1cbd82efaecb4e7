// Stand-in for the Silverlight runtime (System.Windows): values, elements, the application and the
// host's entry points. Plain: no layout, no drawing.
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    /// <summary>
    /// Center is the only member and so the default, whereas a Silverlight TextBlock starts
    /// left-aligned.
    /// </summary>
    public enum TextAlignment { Center }
    /// <summary>
    /// Wrap is the only member, so an unset TextWrapping reads Wrap, while a Silverlight TextBlock
    /// starts with NoWrap.
    /// </summary>
    public enum TextWrapping { Wrap }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        /// <summary>
        /// A negative width or height is accepted and gives Right below Left, where Silverlight's
        /// Rect throws ArgumentException.
        /// </summary>
        public Rect(double x, double y, double width, double height) { Left = x; Top = y; Right = x + width; Bottom = y + height; }
        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
    }

    public struct Thickness
    {
        /// <summary>
        /// Right and bottom are ignored and not kept, unlike Silverlight's Thickness, which keeps
        /// all four sides.
        /// </summary>
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; }
        public double Left { get; }
        public double Top { get; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; }
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs { }

    public sealed class DependencyProperty
    {
        internal DependencyProperty(object defaultValue) { DefaultValue = defaultValue; }
        internal object DefaultValue { get; }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return _values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        /// <summary>
        /// Any value is stored without a type check, unlike Silverlight, which throws
        /// ArgumentException; a wrong type fails later at casts such as the one in Canvas.GetLeft.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value) { _values[dp] = value; }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public bool IsHitTestVisible { get; set; } = true;
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }
        public CacheMode CacheMode { get; set; }
        public bool UseLayoutRounding { get; set; }
        public Media.Effects.Effect Effect { get; set; }
        public Geometry Clip { get; set; }

        /// <summary> The panel, content control or dialog that holds this element. </summary>
        internal UIElement Parent;

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseEventHandler MouseMove;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        internal void RaiseMouseLeftButtonDown(Point position) { MouseLeftButtonDown?.Invoke(this, new MouseButtonEventArgs(position)); }
        internal void RaiseMouseMove(Point position) { MouseMove?.Invoke(this, new MouseEventArgs(position)); }
        internal void RaiseMouseEnter() { MouseEnter?.Invoke(this, new MouseEventArgs(new Point())); }
        internal void RaiseMouseLeave() { MouseLeave?.Invoke(this, new MouseEventArgs(new Point())); }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty = new DependencyProperty(double.NaN);
        public static readonly DependencyProperty HeightProperty = new DependencyProperty(double.NaN);
        // Without layout nothing is measured, so the actual size stays 0.
        public static readonly DependencyProperty ActualWidthProperty = new DependencyProperty(0.0);
        public static readonly DependencyProperty ActualHeightProperty = new DependencyProperty(0.0);

        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();

        public double Width { get { return (double)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
        public double Height { get { return (double)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public object Tag { get; set; }
        public string Name { get; set; } = string.Empty;
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        /// <summary> Finds an element named in the markup loaded into this element. </summary>
        public object FindName(string name)
        {
            object value;
            return Names.TryGetValue(name, out value) ? value : null;
        }
    }

    public class ResourceDictionary
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();

        public bool Contains(object key) { return _items.ContainsKey(key); }
        public void Add(object key, object value) { _items.Add(key, value); }

        public object this[object key]
        {
            get { object value; return _items.TryGetValue(key, out value) ? value : null; }
            set { _items[key] = value; }
        }
    }

    public class StartupEventArgs : EventArgs
    {
        internal StartupEventArgs(IDictionary<string, string> initParams) { InitParams = initParams; }
        public IDictionary<string, string> InitParams { get; }
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class Application
    {
        public Application() { Current = this; }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public UIElement RootVisual { get; set; }
        public event StartupEventHandler Startup;

        internal void RaiseStartup(IDictionary<string, string> initParams) { Startup?.Invoke(this, new StartupEventArgs(initParams)); }

        /// <summary> Applies the markup at "/Assembly;component/path" to the given root object. </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            var assembly = Reflection.Assembly.Load(parts[0]);
            using (var stream = assembly.GetManifestResourceStream(parts[1]))
            {
                if (stream == null)
                {
                    throw new ArgumentException("No markup resource " + resourceLocator.OriginalString);
                }
                new Markup.XamlLoader(component).Load(stream);
            }
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    /// <summary>
    /// The plug-in's part, for the host: start the application, run frames and deliver input.
    /// </summary>
    public static class Plugin
    {
        /// <summary> One application at a time: what an earlier one left running stops. </summary>
        public static void Start(Application app, IDictionary<string, string> initParams)
        {
            CompositionTarget.Detach();
            Media.Animation.Storyboard.StopAll();
            app.RaiseStartup(initParams);
        }

        /// <summary> One frame: queued work, then storyboards by 1/30 s, then Rendering. </summary>
        public static void Frame()
        {
            Deployment.Current.Dispatcher.RunQueued();
            // Storyboards move a fixed 1/30 s per frame however much real time passes, unlike
            // Silverlight, which advances them by the clock.
            Media.Animation.Storyboard.AdvanceAll(1.0 / 30);
            CompositionTarget.RaiseRendering();
        }

        /// <summary> Presses a button as a click would: nothing happens when it is disabled or out of reach. </summary>
        public static bool Click(Controls.Primitives.ButtonBase button)
        {
            if (!button.IsEnabled || !Reaches(button))
            {
                return false;
            }
            button.RaiseClick();
            return true;
        }

        public static bool MouseDown(UIElement element, Point position)
        {
            if (!Reaches(element)) return false;
            element.RaiseMouseLeftButtonDown(position);
            return true;
        }

        public static bool MouseMove(UIElement element, Point position)
        {
            if (!Reaches(element)) return false;
            element.RaiseMouseMove(position);
            return true;
        }

        public static bool MouseEnter(UIElement element)
        {
            if (!Reaches(element)) return false;
            element.RaiseMouseEnter();
            return true;
        }

        public static bool MouseLeave(UIElement element)
        {
            element.RaiseMouseLeave();
            return true;
        }

        /// <summary> Input reaches an element that is hit-test visible when it and all above it are visible. </summary>
        private static bool Reaches(UIElement element)
        {
            for (UIElement above = element; above != null; above = above.Parent)
            {
                if (above.Visibility != Visibility.Visible)
                {
                    return false;
                }
            }
            // Only this element's own IsHitTestVisible and no position are tested; in Silverlight
            // an ancestor with IsHitTestVisible false also blocks it.
            return element.IsHitTestVisible;
        }
    }
}

namespace System.Windows.Threading
{
    using System.Collections.Concurrent;

    /// <summary> The game's thread: work queued here runs at the start of the next frame. </summary>
    public class Dispatcher
    {
        private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

        public void BeginInvoke(Action action) { _queue.Enqueue(action); }

        internal void RunQueued()
        {
            // Only actions queued before this run starts are taken; one queued meanwhile waits a
            // frame, where Silverlight runs queued work as soon as the UI thread is free.
            int count = _queue.Count;
            Action action;
            for (int i = 0; i < count && _queue.TryDequeue(out action); i++)
            {
                action();
            }
        }
    }
}
