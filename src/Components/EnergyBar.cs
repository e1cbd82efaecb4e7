/*
 * Draws a fill bar: one rectangle whose width is the full bar width times Value over MaxValue,
 * clamped to the bar. SetSize reapplies Value so the fill follows a new size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SuperTowerDefense.Components
{
    /// <summary> A bar whose filled length shows Value against MaxValue. </summary>
    public class EnergyBar : Canvas
    {
        private readonly Rectangle _bar = new Rectangle();
        private Size _size = new Size(32, 4);
        private double _value = 1;

        public double MaxValue { get; set; }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // With the default width of 32 and MaxValue 1, a Value of 0.25 fills 8; a Value
                // over MaxValue stays at 32 and a negative one at 0.
                _bar.Width = _size.Width * Math.Max(0, Math.Min(1, _value / MaxValue));
            }
        }

        public EnergyBar()
        {
            MaxValue = 1;
            Children.Add(_bar);
            SetSize(_size);
        }

        public void SetBarBrush(Brush brush)
        {
            _bar.Fill = brush;
        }

        public void SetSize(Size size)
        {
            _size = size;
            Width = size.Width;
            Height = size.Height;
            _bar.Height = size.Height;
            Value = _value;
        }
    }
}
