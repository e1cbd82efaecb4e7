using System;
using System.Windows;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
    /// <summary>
    /// Something that fights: it has health shown on a bar, a weapon that reloads, an enemy, and it
    /// dies when its health runs out.
    /// </summary>
    public class Character : Destructable
    {
        public EnergyBar _health;
        protected TextBlock _lv;

        private int _reloadCount;

        public event GameVisualEventHandler CharacterDied;
        public event GameVisualEventHandler CharacterSelected;
        public event GameVisualEventHandler WeaponFire;

        public double HP { get; set; }
        public WeaponType WeaponType { get; set; }

        /// <summary> Ticks between two shots. </summary>
        public virtual int ReloadSpeed { get; set; }

        public Destructable Enemy { get; set; }

        public int ServerID { get; set; }
        public bool IsRemote { get; set; }
        public bool IsEnemy { get; set; }

        public Visibility HealthVisibility
        {
            get { return _health.Visibility; }
            set
            {
                _health.Visibility = value;
                _lv.Visibility = value;
            }
        }

        public Character(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
            HP = 1;
            WeaponType = WeaponType.None;

            _health = new EnergyBar();
            Canvas.SetTop(_health, -6);
            Children.Add(_health);

            _lv = new TextBlock() { FontSize = 9, Text = "1" };
            Children.Add(_lv);
        }

        public virtual void SetEnemy(Destructable enemy)
        {
            Enemy = enemy;
        }

        public virtual void EnemyDied()
        {
            Enemy = null;
        }

        /// <summary> Raises WeaponFire once the reload count has run out, then restarts it. </summary>
        public void Fire(bool ignoreReload)
        {
            if (_reloadCount > 0 && !ignoreReload)
            {
                return;
            }

            _reloadCount = ReloadSpeed;

            if (WeaponFire != null)
            {
                WeaponFire(this, new GameVisualEventArgs());
            }
        }

        public void UpdateFiring()
        {
            if (_reloadCount > 0)
            {
                _reloadCount--;
            }
        }

        public void UpdateHealth()
        {
            _health.Value = HP;
        }

        /// <summary> Slowly regains health, up to the bar's maximum. </summary>
        public void UpdateEnergyRecovery()
        {
            if (!IsDead && HP < _health.MaxValue)
            {
                HP = Math.Min(_health.MaxValue, HP + 0.0001);
            }
        }

        /// <summary> Puts the level label in the bottom right corner. </summary>
        public void UpdateLvPosition()
        {
            Canvas.SetLeft(_lv, double.IsNaN(Width) ? 24 : Width - 8);
            Canvas.SetTop(_lv, double.IsNaN(Height) ? 20 : Height - 12);
        }

        public void WeaponHit(Bullet bullet)
        {
            TakeDamage(bullet.Strength, bullet);
        }

        /// <summary> A unit that crashes into this one hits it with its own strength. </summary>
        public void WeaponHit(GameUnit unit)
        {
            TakeDamage(unit.Strength, unit);
        }

        /// <summary> Defense stops its share of the strength; the rest comes off HP. </summary>
        private void TakeDamage(double strength, object source)
        {
            if (IsDead)
            {
                return;
            }

            HP -= strength * (1 - Defense);
            if (HP <= 0)
            {
                HP = 0;
                Died(source);
            }
        }

        public virtual void Died(object source)
        {
            IsDead = true;

            if (CharacterDied != null)
            {
                CharacterDied(this, new GameVisualEventArgs() { Source = source });
            }
        }
    }
}
