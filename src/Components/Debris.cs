using System;
using System.Windows;

namespace SuperTowerDefense.Components
{
    /// <summary>
    /// A piece thrown out by a blast: it flies out, slows and spins until it lands, then asks for
    /// an explosion when it explodes on impact, and removes itself.
    /// </summary>
    public class Debris : GameVisual
    {
        public double RotationSpeed { get; set; }
        public bool ExplodeOnImpact { get; set; }
        public bool Main { get; set; }

        public event EventHandler CreateExplosion;

        public Debris(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
        }

        public override void Update()
        {
            UpdateHiddenState();

            x += Direction.X * Speed.X;
            y += Direction.Y * Speed.Y;
            Rotation += RotationSpeed;
            Speed = new Point(Speed.X * 0.85, Speed.Y * 0.85);

            if (Math.Abs(Speed.X) + Math.Abs(Speed.Y) < 1)
            {
                if (ExplodeOnImpact && CreateExplosion != null)
                {
                    CreateExplosion(this, EventArgs.Empty);
                }

                Delete();
            }
        }
    }
}
