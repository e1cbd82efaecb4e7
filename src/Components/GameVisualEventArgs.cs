using System;
using System.Windows;

namespace SuperTowerDefense.Components
{
    public delegate void GameVisualEventHandler(object sender, GameVisualEventArgs e);

    /// <summary>
    /// Passed with the game's events: the object that caused it, the position a move would reach,
    /// and a flag a handler sets to refuse it.
    /// </summary>
    public class GameVisualEventArgs : EventArgs
    {
        public object Source { get; set; }
        public Point NewPosition { get; set; }
        public bool Cancel { get; set; }
    }
}
