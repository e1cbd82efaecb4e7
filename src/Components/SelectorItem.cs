using System;
using System.Windows;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
    /// <summary> A button in a choice of items: a click marks it and raises Selected. </summary>
    public class SelectorItem : Button
    {
        private readonly Target _mark = new Target() { Visibility = Visibility.Collapsed };

        /// <summary> The item this button stands for. </summary>
        public object Object { get; set; }

        public event EventHandler Selected;

        public SelectorItem(UIElement content)
        {
            Grid grid = new Grid();
            grid.Children.Add(content);
            grid.Children.Add(_mark);
            _mark.SetImage("../images/fSelected2.png");
            Content = grid;

            Click += new RoutedEventHandler(SelectorItem_Click);
        }

        public void ClearSelection()
        {
            _mark.Visibility = Visibility.Collapsed;
        }

        private void SelectorItem_Click(object sender, RoutedEventArgs e)
        {
            _mark.Visibility = Visibility.Visible;

            if (Selected != null)
            {
                Selected(this, EventArgs.Empty);
            }
        }
    }
}
