/*
 * Level 3 view that exposes its named XAML panels and drives a snowfall overlay. Setup fills the
 * flakes canvas with 40 flake images at random spots inside 670 by 416, each wrapped in a
 * repeating, moving WeatherElement. Update advances every element once per call.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SuperTowerDefense.Components;

namespace SuperTowerDefense.levels
{
	public partial class Lv3 : UserControl
	{
		public Canvas BackgroundRoot { get { return background; } }
		public Canvas Objects { get { return objects; } }
		public Canvas Overlay { get { return overlay; } }
		public Canvas Testing { get { return testing; } }
		public StackPanel PathFinding { get { return pathFinding; } }
		public InkPresenter Tracks { get { return tracks; } }
		
		List<WeatherElement> Elements = new List<WeatherElement>();
		
		public Lv3()
		{
			InitializeComponent();
			
			// Runs after InitializeComponent, which creates the flakes canvas that Setup fills.
			Setup();
		}
		
		private void Setup()
		{
			Image flake;
			WeatherElement item;
			double speed;
			int flakeImageNo;
			
			// snow
			for (int i = 0; i < 40; i++)
			{
				flakeImageNo = 1;
				speed = Common.Random.NextDouble() + 6;
				
				// Speed lies in [6, 7), so about half the flakes use the second image.
				if (speed < 6.5)
				{
					flakeImageNo = 2;
				}
				
				flake = new Image()
				{	Source = new BitmapImage(new Uri("../images/backgrounds/flakes" + flakeImageNo + ".png", UriKind.Relative)),
					Stretch = Stretch.None,
				};
				
				Canvas.SetLeft(flake, Common.Random.Next(670));
				Canvas.SetTop(flake, Common.Random.Next(416));
				flakes.Children.Add(flake);
				
				item = new WeatherElement()
				{	Image = flake,
					Direction = new Point(-1 - speed, 1 + speed),
					Repeat = true,
					UseMovement = true,
				};
				
				Elements.Add(item);
			}
		}
		
		public void Update()
		{
			foreach (var item in Elements)
			{
				item.Update();
			}
		}
	}
}
