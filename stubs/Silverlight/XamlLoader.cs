// Stand-in for the Silverlight runtime's markup loader, behind Application.LoadComponent: it
// applies a .xaml document to an existing root object.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    internal class XamlLoader
    {
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        private static readonly string[] DefaultNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Shapes", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Media.Effects"
        };

        private readonly object _root;
        private readonly FrameworkElement _scope;

        public XamlLoader(object root)
        {
            _root = root;
            _scope = root as FrameworkElement ?? new FrameworkElement();
        }

        public void Load(Stream stream)
        {
            Apply(_root, XDocument.Load(stream).Root);
        }

        private object Create(XElement element)
        {
            object value = Activator.CreateInstance(ResolveType(element.Name));
            Apply(value, element);
            return value;
        }

        /// <summary> Sets the attributes, then the property elements and the content. </summary>
        private void Apply(object target, XElement element)
        {
            if (target is Storyboard)
            {
                ((Storyboard)target).NameScope = _scope;
            }

            foreach (var attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration || attribute.Name.LocalName == "Class" || attribute.Name.LocalName == "Key")
                {
                    continue;
                }
                if (attribute.Name == XName.Get("Name", XamlNamespace))
                {
                    _scope.Names[attribute.Value] = target;
                    if (target is FrameworkElement)
                    {
                        ((FrameworkElement)target).Name = attribute.Value;
                    }
                    continue;
                }
                SetMember(target, attribute.Name.LocalName, element.Name.NamespaceName, attribute.Value);
            }

            foreach (var child in element.Elements())
            {
                if (child.Name.LocalName.Contains('.'))
                {
                    ApplyPropertyElement(target, child);
                }
                else
                {
                    AddContent(target, child, Create(child));
                }
            }
        }

        private void ApplyPropertyElement(object target, XElement propertyElement)
        {
            string name = propertyElement.Name.LocalName.Split('.')[1];
            PropertyInfo property = target.GetType().GetProperty(name);
            object current = property.GetValue(target);
            foreach (var child in propertyElement.Elements())
            {
                object value = Create(child);
                if (current is ResourceDictionary)
                {
                    AddContent(current, child, value);
                }
                else
                {
                    // Silverlight adds the children of a collection property element to that
                    // collection; here each child replaces the property value in turn.
                    property.SetValue(target, value);
                }
            }
        }

        private static void AddContent(object target, XElement child, object value)
        {
            if (target is Panel)
            {
                ((Panel)target).Children.Add((UIElement)value);
            }
            else if (target is ContentControl)
            {
                ((ContentControl)target).Content = value;
            }
            else if (target is Storyboard)
            {
                ((Storyboard)target).Children.Add((Timeline)value);
            }
            else if (target is ResourceDictionary)
            {
                string key = (string)child.Attribute(XName.Get("Key", XamlNamespace)) ?? (string)child.Attribute(XName.Get("Name", XamlNamespace));
                ((ResourceDictionary)target).Add(key, value);
            }
            else
            {
                throw new InvalidOperationException(target.GetType().Name + " takes no content");
            }
        }

        /// <summary> An event binds the root's method of that name; an attached member calls Owner.SetMember. </summary>
        private void SetMember(object target, string name, string elementNamespace, string text)
        {
            if (name.Contains('.'))
            {
                string[] parts = name.Split('.');
                MethodInfo setter = ResolveType(XName.Get(parts[0], elementNamespace)).GetMethod("Set" + parts[1], BindingFlags.Public | BindingFlags.Static);
                setter.Invoke(null, new[] { target, Convert(text, setter.GetParameters()[1].ParameterType) });
                return;
            }

            EventInfo evt = target.GetType().GetEvent(name);
            if (evt != null)
            {
                MethodInfo handler = _root.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                evt.AddEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType, _root, handler));
                return;
            }

            PropertyInfo property = target.GetType().GetProperty(name);
            if (property == null)
            {
                throw new InvalidOperationException(target.GetType().Name + " has no member " + name);
            }
            property.SetValue(target, Convert(text, property.PropertyType));
        }

        private Type ResolveType(XName name)
        {
            string ns = name.NamespaceName;
            Type type = null;
            if (ns == PresentationNamespace || ns.Length == 0)
            {
                Assembly runtime = typeof(XamlLoader).Assembly;
                type = DefaultNamespaces.Select(n => runtime.GetType(n + "." + name.LocalName)).FirstOrDefault(t => t != null);
            }
            else if (ns.StartsWith("clr-namespace:"))
            {
                string[] parts = ns.Substring("clr-namespace:".Length).Split(';');
                Assembly assembly = parts.Length > 1 ? Assembly.Load(parts[1].Substring("assembly=".Length)) : _root.GetType().Assembly;
                type = assembly.GetType(parts[0] + "." + name.LocalName);
            }
            if (type == null)
            {
                throw new InvalidOperationException("Unknown element " + name);
            }
            return type;
        }

        private static object Convert(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            double[] n;
            if (type == typeof(string) || type == typeof(object)) return text;
            // Silverlight also reads "Auto" as NaN for sizes; here double.Parse throws on it.
            if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            // Silverlight also accepts "Automatic" and "Forever"; here only TimeSpan text parses.
            if (type == typeof(Duration)) return new Duration(TimeSpan.Parse(text, CultureInfo.InvariantCulture));
            if (type == typeof(Color)) return ParseColor(text);
            if (type == typeof(Brush)) return new SolidColorBrush(ParseColor(text));
            if (type == typeof(Point))
            {
                n = Numbers(text);
                return new Point(n[0], n[1]);
            }
            if (type == typeof(Rect))
            {
                n = Numbers(text);
                return new Rect(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(PointCollection))
            {
                n = Numbers(text);
                var points = new PointCollection();
                for (int i = 0; i + 1 < n.Length; i += 2)
                {
                    points.Add(new Point(n[i], n[i + 1]));
                }
                return points;
            }
            throw new InvalidOperationException("No conversion of \"" + text + "\" to " + type.Name);
        }

        private static double[] Numbers(string text)
        {
            return text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary> A colour name of Colors, or #AARRGGBB. </summary>
        private static Color ParseColor(string text)
        {
            if (!text.StartsWith("#"))
            {
                // Silverlight markup accepts every known colour name; here only the names that
                // Colors defines as properties work.
                return (Color)typeof(Colors).GetProperty(text).GetValue(null);
            }
            // Silverlight reads #RRGGBB as opaque; here the whole text is one hex number whose top
            // byte is alpha, so "#FF0000" gives alpha 0.
            uint value = uint.Parse(text.Substring(1), NumberStyles.HexNumber);
            return Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }
    }
}
