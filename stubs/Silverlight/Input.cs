// Stand-in for the Silverlight runtime (System.Windows.Input): mouse and key event arguments.
namespace System.Windows.Input
{
    public class MouseEventArgs : RoutedEventArgs
    {
        private readonly Point _position;

        internal MouseEventArgs(Point position) { _position = position; }

        /// <summary> The position the host gave, relative to the element the event was raised on. </summary>
        public Point GetPosition(UIElement relativeTo) { return _position; }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        internal MouseButtonEventArgs(Point position) : base(position) { }
    }

    public class KeyEventArgs : RoutedEventArgs { }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}
