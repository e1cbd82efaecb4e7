/*
 * Lv5 is the code-behind for a level control. It exposes the same named layers as the other levels
 * and, at construction, places two vents of scaled dirt images on the flakes canvas. Each image is
 * wrapped in a WeatherElement, and Update advances them all each frame.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SuperTowerDefense.Components;

namespace SuperTowerDefense.levels
{
    public partial class Lv5 : UserControl
    {
        /// <summary>
        /// One element per vent image, filled by SetupVent and advanced in order by Update.
        /// </summary>
        private List<WeatherElement> Elements = new List<WeatherElement>();
        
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

        public Lv5()
        {
            InitializeComponent();
            Setup();
        }

        private void Setup()
        {
            SetupVent(550, 250);
            SetupVent(270, 330);
        }

        private void SetupVent(double x, double y)
        {
            // Random.Next(4) gives 0..3, so each vent has 5 to 8 images.
            int count = 5 + Common.Random.Next(4);
            for (int i = 0; i < count; i++)
            {
                double direction = 2;
                double baseScale = 0.009;
                // The starting scale grows with the index, e.g. i = 3 gives 0.6 up to 0.8, so the
                // images start at different points in the growth cycle. Scaling is about the point
                // (16,16).
                ScaleTransform scale = new ScaleTransform() { ScaleX = ((i + Common.Random.NextDouble()) * 0.2), CenterX = 16, CenterY = 16 };
                scale.ScaleY = scale.ScaleX;
                WeatherElement element;
                // The starting opacity of i*0.009 lasts only until the first Update, which sets
                // opacity from the scale.
                Image image = new Image()
                {
                    Source = new BitmapImage(new Uri("../images/dirt_2.png", UriKind.Relative)),
                    Stretch = System.Windows.Media.Stretch.None,
                    Opacity = (i * baseScale),
                    RenderTransform = scale
                };
                // The offset is i minus a random value below 2i. For i = 0, Next(0) returns 0 and
                // the image sits exactly at the vent; for i = 3 the offset ranges from 3 down to
                // -2.
                Canvas.SetLeft(image, x + (i - Common.Random.Next(i * 2)));
                Canvas.SetTop(image, y + (i - Common.Random.Next(i * 2)));
                flakes.Children.Add(image);
                // UseMovement is false, so the images stay in place and only grow, from 0.1 toward
                // 2 by 0.009 per update, then restart and fade as they grow.
                element = new WeatherElement()
                {
                    Image = image,
                    Direction = new Point(-1 - direction, 1 + direction),
                    Repeat = true,
                    UseOpacity = true,
                    UseScale = true,
                    OpacityStart = 1,
                    OpacityEnd = 0,
                    OpacityStep = -baseScale,
                    ScaleStart = 0.1,
                    ScaleEnd = 2,
                    ScaleStep = baseScale,
                    UseMovement = false
                };
                Elements.Add(element);
            }
        }
        
        /// <summary>
        /// Advances every vent element by one step; it must be called once per frame for the plumes
        /// to animate.
        /// </summary>
        public void Update()
        {
            foreach (var weatherElement in Elements)
            {
                weatherElement.Update();
            }
        }
    }
}
