/*
 * WeatherElement animates one image on a canvas through repeated Update calls. It can move the
 * image by Direction each call, wrapping at the edges or hiding it once off-screen. It can also
 * grow or shrink the image's ScaleTransform in a cycle and set its opacity from the current scale.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SuperTowerDefense.Components
{
    public class WeatherElement
    {
        public Image Image { get; set; }
        public Point Direction { get; set; }
        public double ScaleStart { get; set; }
        public double ScaleEnd { get; set; }
        public double ScaleStep { get; set; }
        public double OpacityStart { get; set; }
        public double OpacityEnd { get; set; }
        public double OpacityStep { get; set; }
        public bool UseScale { get; set; }
        public bool UseOpacity { get; set; }
        public bool Repeat { get; set; }
        public bool UseMovement { get; set; }

        /// <summary>
        /// Horizontal bounds are -32..670 and vertical bounds -32..416. Past these, the image wraps
        /// to the other side when Repeat is set, or is collapsed but still moved otherwise.
        /// </summary>
        public void Update()
        {
            double x, y;
            if (UseMovement)
            {
                x = Canvas.GetLeft(Image);
                y = Canvas.GetTop(Image);
                x += Direction.X;
                if (Repeat)
                {
                    if (Direction.X < 0 && x < -32)
                        x = 670;
                    else if (Direction.X > 0 && x > 670)
                        x = -32;
                }
                else
                {
                    if (Direction.X < 0 && x < -32 || Direction.X > 0 && x > 670)
                        Image.Visibility = Visibility.Collapsed;
                }
                y += Direction.Y;
                if (Repeat)
                {
                    if (Direction.Y < 0 && y < -32)
                        y = 416;
                    else if (Direction.Y > 0 && y > 416)
                        y = -32;
                }
                else
                {
                    if (Direction.Y < 0 && y < -32 || Direction.Y > 0 && y > 416)
                        Image.Visibility = Visibility.Collapsed;
                }
                Canvas.SetLeft(Image, x);
                Canvas.SetTop(Image, y);
            }
            if (UseScale)
            {
                // Requires the image's RenderTransform to be a ScaleTransform; anything else makes
                // this cast throw.
                ScaleTransform scale = (ScaleTransform)Image.RenderTransform;
                scale.ScaleX += ScaleStep;
                if (ScaleStep < 0)
                {
                    if (scale.ScaleX <= ScaleStart)
                    {
                        scale.ScaleX = ScaleEnd;
                    }
                }
                else if (ScaleStep > 0)
                {
                    // A growing scale restarts at ScaleStart plus up to 0.2 at random, so repeated
                    // cycles do not stay in step. A ScaleStep of 0 matches neither branch and
                    // leaves the scale unchanged.
                    if (scale.ScaleX >= ScaleEnd)
                    {
                        scale.ScaleX = ScaleStart + Common.Random.NextDouble() * 0.2;
                    }
                }
                scale.ScaleY = scale.ScaleX;
                // Opacity follows the scale only, e.g. scale 0.1 gives 0.95, scale 1 gives 0.5,
                // and scale 2 gives 0.
                Image.Opacity = (2 - scale.ScaleX) * 0.5;
            }
        }
    }
}
