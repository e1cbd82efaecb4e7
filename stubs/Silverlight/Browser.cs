// Stand-in for the Silverlight runtime's browser bridge, isolated storage and XAP resolver.
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    /// <summary> The browser's part: a navigation is printed. </summary>
    public class HtmlWindow
    {
        public void Navigate(Uri navigateToUri) { Console.WriteLine("navigate: " + navigateToUri); }
    }
}

namespace System.Xml
{
    /// <summary> Resolves files of the XAP; here the XAP's folder is the current directory. </summary>
    public class XmlXapResolver : XmlUrlResolver { }
}

namespace System.IO.IsolatedStorage
{
    /// <summary> The application's settings, kept as text in a small file in the current directory. </summary>
    public class IsolatedStorageSettings
    {
        private const string FileName = "isolated-settings.txt";
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary> Read from the file at each use, so a later start sees what an earlier one saved. </summary>
        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                var settings = new IsolatedStorageSettings();
                if (File.Exists(FileName))
                {
                    foreach (string line in File.ReadAllLines(FileName))
                    {
                        int tab = line.IndexOf('\t');
                        settings._values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
                return settings;
            }
        }

        public bool Contains(string key) { return _values.ContainsKey(key); }

        public object this[string key]
        {
            get { return _values[key]; }
            set { _values[key] = value; }
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (var pair in _values)
            {
                lines.Add(pair.Key + "\t" + pair.Value);
            }
            File.WriteAllLines(FileName, lines);
        }
    }
}
