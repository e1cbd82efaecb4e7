/*
 * A projectile that steers toward its Target on every update. It rotates its sprite only for
 * weapon types that need it, stays invisible for its first few updates and deletes itself after a
 * fixed lifetime. The Type setter decides the rotation, Owner supplies the explosion scale, and
 * GetWeaponSpeed is a static speed lookup for each weapon.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace SuperTowerDefense.Components
{
    public class Bullet : GameVisual
    {
        private int _delay;
        private WeaponType _type;
        /// <summary>
        /// This is set only through the Type setter, so assigning Type is what turns rotation on or
        /// off.
        /// </summary>
        private bool _applyRotation;

        /// <summary>
        /// Counts updates; once it passes 200 the bullet deletes itself, even if it never hit
        /// anything.
        /// </summary>
        private int _ticksAlive;

        public WeaponType Type
        {
            get 
            {
                return _type;
            }

            set 
            {
                _type = value;

                switch (value)
                {
                    case WeaponType.BigCannonShell:
                    case WeaponType.Rocket:
                    case WeaponType.Laser:
                        _applyRotation = true;
                        break;
                    default:
                        _applyRotation = false;
                        break;
                }
            }
        }

        public GameUnit Owner
        {
            get;
            set;
        }

        public double Strength
        {
            get;
            set;
        }

        public Destructable Target
        {
            get;
            set;
        }

        public double TargetAngle
        {
            get;
            set;
        }

        public int GridX
        {
            get
            {
                // Converts a pixel position to a grid cell using 32-pixel cells and a one-cell
                // offset. For example, x = 64 gives (64 + 32) / 32 = 3, and setting GridX = 3 puts
                // x back at 64.
                return (int)Math.Round((this.x + 32) / 32);
            }
            set
            {
                this.x = (value * 32) - 32;
            }
        }

        public int GridY
        {
            get
            {
                return (int)Math.Round((this.y + 32) / 32);
            }
            set
            {
                this.y = (value * 32) - 32;
            }
        }

        public List<Collidable> ItemsInPath
        {
            get;
            set;
        }

        public Bullet(string image, int count, int frameDelay):base(image, count, frameDelay)
        {
            this.Owner = null;
            this.MoveSteps = 4;
            this.Strength = 0.5;
            // The bullet starts hidden. Update counts _delay down from 3 to 0, so the bullet first
            // appears on its third update.
            this.Opacity = 0;
            this._delay = 3;
            this.Target = null;
            this.TargetAngle = 0;
            this.UpdateZ();
        }

        public static double GetWeaponSpeed(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.MachineGun:
                    return 14;
                case WeaponType.Rocket:
                    return 10;
                case WeaponType.CannonShell:
                    return 10;
                case WeaponType.BigCannonShell:
                    return 14;
                case WeaponType.Laser:
                    return 16;
                case WeaponType.Plasma:
                    return 8;
                case WeaponType.AntiAir:
                    return 16;
            }

            // Any weapon type not listed above gets the default speed of 2.
            return 2;
        }

        public override void Update()
        {
            this.UpdateHiddenState();

            // Only bullets whose index has the same low five bits as Common.UpdateNibble are
            // marked for this turn, which spreads the work over 32 groups.
            this.UpdateThisTurn = (this.Index & 31) == Common.UpdateNibble;

            Common.BulletsUpdated++;
            this.MoveNoChecks();

            if (_delay > 0)
            {
                _delay--;
                if (_delay == 0)
                {
                    this.Opacity = 1;
                }
            }

            this._ticksAlive += 1;
            if (this._ticksAlive > 200)
            {
                // A bullet lives for 200 updates and is deleted on the 201st.
                this.Delete();
            }
        }

        public virtual void MoveNoChecks()
        {
            if (this._applyRotation)
            {
                // Target must be set before the first update, because both the rotation and the
                // direction read Target.Center.
                this.Rotation = Common.CalculateAngle(
                    new Point(this.x, this.y),
                    this.Target.Center);
            }

            // The direction is re-aimed at the target's current centre on every update, so the
            // bullet follows a moving target.
            base.Direction = Common.GetDirectionBetweenPoints(new Point(this.x, this.y), this.Target.Center);
            this.Move();
        }

        public double GetExplosionScale()
        {
            double scale = 1;

            // Owner must be set. A machine-gun owner gives 0.3; every other weapon gives 1.
            switch (this.Owner.WeaponType)
            {
                case WeaponType.MachineGun:
                    scale = 0.3;
                    break;
            }

            return scale;
        }

        public virtual void Explode(GameVisual hit)
        {
        }

        public override void UpdateZ()
        {
            // A fixed high z value, so bullets draw above ground units.
            this.z = 9999;
        }
    }
}
