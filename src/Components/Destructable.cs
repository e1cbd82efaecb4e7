/*
 * Adds damage, reward values and a 32-pixel grid position to Collidable. Hit lowers Strength by
 * the bullet's Strength and raises Destroyed, with the bullet as Source, once Strength is at or
 * below zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
	public class Destructable : Collidable
	{
		public event GameVisualEventHandler Destroyed;
		public int Value { get; set; }
		public int Money { get; set; }
		public virtual double Strength { get; set; }
		public virtual double Defense { get; set; }
		public bool IsDead { get; set; }
		public GameVisual Child { get; set; }
		
		public int GridX
		{
			get
			{
				// Grid cells are 1-based: x 0 gives cell 1, and the setter maps cell 1 back to x
				// 0.
				return (int)Math.Round((x + 32) / 32);
			}
			set
			{
				x = value * 32 - 32;
			}
		}
		
		public int GridY
		{
			get
			{
				return (int)Math.Round((y + 32) / 32);
			}
			set
			{
				y = value * 32 - 32;
			}
		}
		
		public int GCost { get; set; }
		
		public Destructable(string image, int count, int frameDelay) : base(image, count, frameDelay)
		{
			MoveSteps = 1;
			Strength = .5;
			Child = null;
			
			Value = 0;
			GCost = 0;
			Money = 0;
			Defense = .1;
		}
		
		/// <summary> Causes damage </summary>
		/// <param name="bullet">The bullet or missile to use</param>
		public virtual void Hit(Bullet bullet)
		{
			GameVisualEventArgs ev = new GameVisualEventArgs();
			
			Strength -= bullet.Strength;

			// Fires again on each later hit, and Hit does not set IsDead.
			if (Strength <= 0 && Destroyed != null)
			{
				ev.Source = bullet;
				Destroyed(this, ev);
			}
		}
	}
}
