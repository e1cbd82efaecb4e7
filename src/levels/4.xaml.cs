/*
 * Lv4 is the code-behind for a level control. It exposes its named background, object, overlay,
 * testing, path-finding and ink track layers as properties, and its per-frame Update does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SuperTowerDefense.Components;

namespace SuperTowerDefense.levels
{
    public partial class Lv4 : UserControl
    {
        
        public Canvas BackgroundRoot
        {
            get { return background; }
        }

        public Canvas Objects
        {
            get { return objects; }
        }

        public Canvas Overlay
        {
            get { return overlay; }
        }

        public Canvas Testing
        {
            get { return testing; }
        }

        public StackPanel PathFinding
        {
            get { return pathFinding; }
        }

        public InkPresenter Tracks
        {
            get { return tracks; }
        }

        public Lv4()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Called each frame like Lv5.Update, but this level has no animated elements to advance.
        /// </summary>
        public void Update()
        {
        }
    }
}
