// Stand-in for the Silverlight plug-in's host part: it loads the app as the plug-in does (App.xaml,
// then Startup with the page's initParams), then feeds it frames and input typed one command a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Directory.SetCurrentDirectory(FindClientBin());

            var initParams = new Dictionary<string, string>();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                initParams[arg.Substring(0, equals)] = arg.Substring(equals + 1);
            }
            Plugin.Start(new SuperTowerDefense.App(), initParams);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                {
                    Run(words);
                }
            }
        }

        /// <summary> The XAP's folder, web/ClientBin, above the host's own folder. </summary>
        private static string FindClientBin()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "web", "ClientBin");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
            throw new DirectoryNotFoundException("web/ClientBin not found: build the game first");
        }

        private static void Run(string[] words)
        {
            if (words[0] == "tick")
            {
                int frames = words.Length > 1 ? int.Parse(words[1]) : 1;
                for (int i = 0; i < frames; i++)
                {
                    // Frames advance only on a tick command, one Plugin.Frame per count, so
                    // nothing moves between commands, unlike the plug-in, which renders on its own
                    // clock.
                    Plugin.Frame();
                }
                return;
            }
            if (words[0] == "show")
            {
                Show(Application.Current.RootVisual);
                return;
            }

            // Input goes to the element named in the command, not to whatever lies under a screen
            // position as in the plug-in; the numbers given to down and move only reach the event
            // args.
            UIElement element = words.Length > 1 ? Find(words[1]) : null;
            if (element == null)
            {
                Console.WriteLine(words.Length > 1 ? "no element " + words[1] : "unknown command: " + string.Join(" ", words));
                return;
            }

            bool delivered;
            switch (words[0])
            {
                case "click":
                    delivered = element is ButtonBase && Plugin.Click((ButtonBase)element);
                    break;
                case "ok":
                    var dialog = element as Liquid.Dialog;
                    delivered = dialog != null && dialog.Visibility == Visibility.Visible && Plugin.Click((ButtonBase)dialog.GetButton("ok"));
                    break;
                case "down":
                    delivered = Plugin.MouseDown(element, Position(words, 2));
                    break;
                case "move":
                    delivered = Plugin.MouseMove(element, Position(words, 2));
                    break;
                case "enter":
                    delivered = Plugin.MouseEnter(element);
                    break;
                case "leave":
                    delivered = Plugin.MouseLeave(element);
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    return;
            }
            if (!delivered)
            {
                Console.WriteLine(words[1] + " did not take " + words[0]);
            }
        }

        private static Point Position(string[] words, int index)
        {
            return words.Length > index + 1 ? new Point(double.Parse(words[index]), double.Parse(words[index + 1])) : new Point();
        }

        /// <summary> NAME is a named element; NAME/I the I-th child of a named panel. </summary>
        private static UIElement Find(string path)
        {
            string[] parts = path.Split('/');
            var element = ((FrameworkElement)Application.Current.RootVisual).FindName(parts[0]) as UIElement;
            int index;
            if (parts.Length > 1)
            {
                var panel = element as Panel;
                element = panel != null && int.TryParse(parts[1], out index) && index >= 0 && index < panel.Children.Count ? panel.Children[index] : null;
            }
            return element;
        }

        /// <summary> The screen as text: visible text blocks and named buttons, in tree order. </summary>
        private static void Show(object item)
        {
            var element = item as FrameworkElement;
            if (element == null || element.Visibility != Visibility.Visible)
            {
                return;
            }
            if (element is TextBlock)
            {
                Console.WriteLine((element.Name.Length > 0 ? element.Name : "-") + ": " + ((TextBlock)element).Text);
            }
            else if (element is ButtonBase && element.Name.Length > 0)
            {
                Console.WriteLine("[" + element.Name + "]" + (((ButtonBase)element).IsEnabled ? "" : " (disabled)"));
            }

            if (element is Panel)
            {
                foreach (UIElement child in ((Panel)element).Children)
                {
                    Show(child);
                }
            }
            else if (element is ContentControl)
            {
                Show(((ContentControl)element).Content);
            }
        }
    }
}
