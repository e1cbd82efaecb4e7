using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using SuperTowerDefense;
using SuperTowerDefense.Components;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperTowerDefense.Tests
{
    /// <summary> The game started as the host starts it, with the high-score service beside it. </summary>
    public class Game
    {
        private static HighscoreServer.HighscoreService _service;

        public static readonly string Website;

        public MainPage Page { get; private set; }

        static Game()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "web", "ClientBin")))
            {
                dir = dir.Parent;
            }
            Directory.SetCurrentDirectory(Path.Combine(dir.FullName, "web", "ClientBin"));

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _service = new HighscoreServer.HighscoreService(port);
            _service.Start();
            Website = "http://127.0.0.1:" + port + "/";
        }

        public Game(string user = null)
        {
            var initParams = new Dictionary<string, string>() { { "website", Website } };
            if (user != null)
            {
                initParams["un"] = user;
            }
            Common.Username = string.Empty;
            var app = new App();
            Plugin.Start(app, initParams);
            Page = (MainPage)app.RootVisual;
        }

        public T Named<T>(string name) where T : class
        {
            return (T)Page.FindName(name);
        }

        public T Field<T>(string name)
        {
            return (T)typeof(MainPage).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Page);
        }

        public Level Level { get { return Field<Level>("_level"); } }

        public void Tick(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Plugin.Frame();
            }
        }

        /// <summary> Runs frames until the condition holds, for at most the given frames. </summary>
        public bool TickUntil(Func<bool> condition, int maxFrames = 10000)
        {
            for (int i = 0; i < maxFrames && !condition(); i++)
            {
                Plugin.Frame();
            }
            return condition();
        }

        /// <summary> Runs frames while waiting for the service to answer, for at most ten seconds. </summary>
        public bool WaitFor(Func<bool> condition)
        {
            for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end && !condition(); System.Threading.Thread.Sleep(10))
            {
                Plugin.Frame();
            }
            return condition();
        }

        public void Click(string name)
        {
            Assert.True(Plugin.Click(Named<ButtonBase>(name)), name + " took no click");
        }

        public void Ok(string dialog)
        {
            Assert.True(Plugin.Click((ButtonBase)Named<Liquid.Dialog>(dialog).GetButton("ok")));
        }

        /// <summary> Title screen, start dialog, OK: map N is loaded and the fade-in is done. </summary>
        public void StartMap(int map)
        {
            Tick(31);
            Click("startGame");
            for (int i = 1; i < map; i++)
            {
                Plugin.MouseDown(Named<UIElement>("MapPreviewRight"), new Point());
                Tick(11);
            }
            Ok("startGameDialog");
            Tick(2);
        }

        public List<GameUnit> Enemies
        {
            get { return (List<GameUnit>)typeof(Level).GetField("_enemyUnits", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Level); }
        }

        public void Select(int item)
        {
            Assert.True(Plugin.Click((ButtonBase)Named<System.Windows.Controls.Panel>("ElementBuildItemsPanel").Children[item]));
        }

        /// <summary> The mouse moves to a point of the map and presses there. </summary>
        public void Press(double x, double y)
        {
            var root = Named<UIElement>("GameRoot");
            Plugin.MouseMove(root, new Point(x, y));
            Plugin.MouseDown(root, new Point(x, y));
        }

        /// <summary> Places the selected build item on a grid cell; returns the tower standing there. </summary>
        public GameUnit Place(int gridX, int gridY)
        {
            Press((gridX - 1) * 32 + 16, (gridY - 1) * 32 + 16);
            return Level.PathFindingMap.Get(gridX, gridY).Content as GameUnit;
        }
    }
}
