/*
 * Adds a point list to GameVisual; the private UpdatePoints fills it with the corners of the
 * current Width-by-Height box, centred on 0,0.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
	public class Collidable : GameVisual
	{
		public List<Point> Points { get; set; }
		
		public Collidable(string image, int count, int frameDelay) : base(image, count, frameDelay)
		{
			Points = new List<Point>();
		}
		
		private void UpdatePoints()
		{
			double hW = Width * .5;
			double hH = Height * .5;
			
			Points.Clear();
			// Order is top-left, top-right, bottom-left, bottom-right.
			Points.Add(new Point(-hW, -hH));
			Points.Add(new Point( hW, -hH));
			Points.Add(new Point(-hW,  hH));
			Points.Add(new Point( hW,  hH));
		}
	}
}
