using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using SuperTowerDefense.Components;
using Xunit;
using Xunit.Abstractions;

namespace SuperTowerDefense.Tests
{
    public class ScratchTests
    {
        private readonly ITestOutputHelper _out;
        public ScratchTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Scratch()
        {
            var g = new Game("alice");
            g.StartMap(1);
            for (int i = 0; i < 6; i++) g.Build(0, 80 + i * 40, 200);
            var enemies = (List<GameUnit>)typeof(Level).GetField("_enemyUnits", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g.Level);
            for (int t = 0; t < 30; t++)
            {
                g.Tick(25);
                _out.WriteLine("money " + g.Level.LocalPlayer.Money + " tick " + Common.Ticks + " score " + g.Level.LocalPlayer.Score + " baseHP " + g.Level.LocalPlayer.HP + " " + string.Join(" | ", enemies.Select(e => $"{e.Type} ({e.x:0},{e.y:0}) hp{e.HP:0.00} path{e.Path.Count} st{e.IsStopped} acc{e.Acceleration:0.0} w{e.Width}")));
            }
        }
    }
}
