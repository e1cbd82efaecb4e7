using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SuperTowerDefense.Components
{
    /// <summary> A selection mark: one image drawn over what it marks. </summary>
    public class Target : Grid
    {
        private readonly Image _image = new Image() { Stretch = Stretch.None };

        public Target()
        {
            Children.Add(_image);
        }

        public void SetImage(string path)
        {
            _image.Source = new BitmapImage(new Uri(path, UriKind.Relative));
        }
    }
}
