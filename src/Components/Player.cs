/*
 * A player's base unit that also drives the attack waves. Update refreshes the player's own
 * energy, health and frame, then updates each child unit. UpdateUnitDeployments, called once per
 * tick, counts down delays and raises DeployUnit and NewWave. WaveNo and UnitNo point at the next
 * unit to deploy, and CreateNextUnit builds that unit from the wave data, so a DeployUnit handler
 * that calls it builds the unit being deployed.
 */
using Liquid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SuperTowerDefense.Components
{
    public class Player: GameUnit
    {
        /// <summary>
        /// Ticks until the next unit deploys. It starts at 50, so the first unit of the first wave
        /// appears on the 50th call unless TicksUntilNextWave is set.
        /// </summary>
        private int _ticksTillNextDeploy;
        /// <summary>
        /// Countdown to the next wave, decremented on every call and reloaded with each wave's
        /// Delay. It does not trigger anything by itself.
        /// </summary>
        private int _ticksTillNextWave;

        public int Score
        {
            get;
            set;
        }

        public List<AttackWave> Waves
        {
            get;
            set;
        }

        public int TicksUntilNextWave
        {
            get
            {
                return _ticksTillNextWave;
            }
            set
            {
                _ticksTillNextWave = value;
                // Setting this also resets the deploy countdown, so the next unit appears after
                // the same number of ticks.
                _ticksTillNextDeploy = value;
            }
        }

        public event EventHandler DeployUnit;

        public event EventHandler NewWave;

        public Player(string image, int count, int frameDelay):base(image, count, frameDelay)
        {
            this.Waves = new List<AttackWave>();

            this.Type = GameUnitType.Base;
            this.Score = 0;
            this.Strength = 1;
            this.Money = 0;

            this.WaveNo = 0;
            this.UnitNo = 0;
            this._ticksTillNextDeploy = 50;
            this._ticksTillNextWave = 0;
        }

        public override void Update()
        {
            this.UpdateEnergyRecovery();
            UpdateHealth();
            UpdateFrame();

            foreach (GameUnit child in this.ChildUnits)
            {
                child.Update();
            }

            this.UpdateZ();
        }

        public void UpdateUnitDeployments()
        {
            if (_ticksTillNextWave > 0)
            {
                _ticksTillNextWave--;
            }

            // Once every wave has run, each call raises NewWave again.
            if (WaveNo < Waves.Count)
            {
                // wave still valid
                if (UnitNo < Waves[WaveNo].Units.Count)
                {
                    // units still valid
                    if (_ticksTillNextDeploy > 0)
                    {
                        _ticksTillNextDeploy--;
                        // A unit deploys on the call that brings the counter from 1 to 0, so a
                        // delay of 3 deploys on the third call.
                        if (_ticksTillNextDeploy == 0)
                        {
                            // Raised before UnitNo advances, so the handler sees the index of the
                            // unit being deployed. DeployUnit and NewWave are raised without a
                            // null check, so both need subscribers.
                            DeployUnit(this, EventArgs.Empty);
                            UnitNo += 1;
                            // The first unit of a wave waits the wave's Delay; each later unit
                            // waits its own Delay. This means the Delay of the unit at index 0 is
                            // never read here.
                            if (UnitNo < Waves[WaveNo].Units.Count)
                            {
                                // The next delay is read from the unit about to deploy.
                                _ticksTillNextDeploy = Waves[WaveNo].Units[UnitNo].Delay;
                            }
                        }
                    }
                }
                else
                {
                    // With every unit of the wave deployed, this moves to the next wave and loads
                    // its Delay into both countdowns.
                    WaveNo += 1;
                    UnitNo = 0;
                    NewWave(this, EventArgs.Empty);

                    if (WaveNo < Waves.Count)
                    {
                        _ticksTillNextDeploy = Waves[WaveNo].Delay;
                        _ticksTillNextWave = Waves[WaveNo].Delay;
                    }
                }
            }
            else
            {
                NewWave(this, EventArgs.Empty);
            }
        }

        public string GetWaveUnitImage(int waveNo)
        {
            string img = string.Empty;
            int currentWaveNo = waveNo;
            // Returns an empty string past the last wave, or for a type that has no image.
            if (currentWaveNo >= Waves.Count)
            {
                return img;
            }

            if (Waves[currentWaveNo].Loop != 0)
            {
                // A nonzero Loop offsets the wave index by that amount before the unit at the
                // current UnitNo is looked up.
                currentWaveNo += Waves[currentWaveNo].Loop;
            }

            switch (Waves[currentWaveNo].Units[UnitNo].Type)
            {
                case GameUnitType.Tank1:
                    img = "tank";
                    break;
                case GameUnitType.Tank2:
                    img = "tank2";
                    break;
                case GameUnitType.Tank3:
                    img = "tank3";
                    break;
                case GameUnitType.Buggy1:
                    img = "buggy1";
                    break;
                case GameUnitType.Buggy2:
                    img = "buggy2";
                    break;
                case GameUnitType.Launcher1:
                    img = "launcher1";
                    break;
                case GameUnitType.Trike1:
                    img = "trike1";
                    break;
                case GameUnitType.Bike1:
                    img = "bike1";
                    break;
                case GameUnitType.MiscUnit1:
                    img = "misc1";
                    break;
                case GameUnitType.MiscUnit2:
                    img = "misc2";
                    break;
                case GameUnitType.Glider:
                    img = "plane1";
                    break;
                case GameUnitType.Fighter:
                    img = "plane2";
                    break;
            }

            return img;
        }

        public GameUnit CreateNextUnit()
        {
            GameUnit newUnit = null;

            // Builds the unit at WaveNo and UnitNo; a type not listed below returns null.
            switch (Waves[WaveNo].Units[UnitNo].Type)
            {
                case GameUnitType.Tank1:
                    newUnit = Creator.CreateTank();
                    break;
                case GameUnitType.Tank2:
                    newUnit = Creator.CreateTank2();
                    break;
                case GameUnitType.Tank3:
                    newUnit = Creator.CreateTank3();
                    break;
                case GameUnitType.Buggy1:
                    newUnit = Creator.CreateBuggy1();
                    break;
                case GameUnitType.Buggy2:
                    newUnit = Creator.CreateBuggy2();
                    break;
                case GameUnitType.Launcher1:
                    newUnit = Creator.CreateLauncher1();
                    break;
                case GameUnitType.Trike1:
                    newUnit = Creator.CreateTrike1();
                    break;
                case GameUnitType.Bike1:
                    newUnit = Creator.CreateBike1();
                    break;
                case GameUnitType.MiscUnit1:
                    newUnit = Creator.CreateMiscUnit1();
                    break;
                case GameUnitType.MiscUnit2:
                    newUnit = Creator.CreateMiscUnit2();
                    break;
                case GameUnitType.Glider:
                    newUnit = Creator.CreateGlider();
                    break;
                case GameUnitType.Fighter:
                    newUnit = Creator.CreateFighter();
                    break;
            }

            if (newUnit != null)
            {
                newUnit.Root = this;
                // The player becomes both Root and Owner, so the unit's update turn follows the
                // player's index.
                newUnit.Owner = this;
                newUnit.GridX = Waves[WaveNo].Units[UnitNo].StartGridX;
                newUnit.GridY = Waves[WaveNo].Units[UnitNo].StartGridY;

                newUnit._health.SetBarBrush(Application.Current.Resources["EnergyBarRed"] as System.Windows.Media.Brush);

                newUnit.Level = Waves[WaveNo].Level;
                // HP is 1 + Level after the Level setter's cap. For example, wave level 12 gives
                // Level 9 and HP 10, matching the bar's maximum of level + 1.
                newUnit.HP = 1 + newUnit.Level;
                // The score value adds 50 per level, so UnitScore 100 at level 2 gives 200.
                newUnit.Value = Waves[WaveNo].UnitScore + (Waves[WaveNo].Level * 50);
                newUnit.Money = Waves[WaveNo].UnitMoney;
                // Both speed components are scaled by the wave's multiplier.
                newUnit.Speed = new Point(newUnit.Speed.X * Waves[WaveNo].SpeedMultiplier, newUnit.Speed.Y * Waves[WaveNo].SpeedMultiplier);
            }

            return newUnit;
        }
    }

    public class HumanPlayer : Player
    {
        public HumanPlayer(string image, int count, int frameDelay):base(image, count, frameDelay)
        {
        }

        public override void Reset()
        {
            base.Reset();
        }
        
        /// <summary>
        /// Resets HP to 1 (or maxValue if health bar is set)
        /// </summary>
        public void ResetForNewLevel()
        {
            HP = 1;
            if (this._health != null)
            {
                HP = _health.MaxValue;
                _health.Value = _health.MaxValue;
            }
        }

        public override void Update()
        {
            base.Update();
        }

        public override void Died(object source)
        {
            base.Died(source);
        }
    }
}
