/*
 * Code-behind for a level view. It exposes the layer canvases, panel and ink presenter defined in
 * its markup as read-only properties, and its Update method does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SuperTowerDefense.levels
{
    public partial class Lv2 : UserControl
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

        public Lv2()
        {
            // Builds the named elements from the markup; these are the objects the properties
            // return.
            InitializeComponent();
        }

        public void Update()
        {
        }
    }
}
