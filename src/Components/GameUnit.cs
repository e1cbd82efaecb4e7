/*
 * Represents a unit on the map. It is either a static tower base that hands aiming and firing to
 * its first child turret, or a moving unit that follows a waypoint path built from path-finding
 * cells. The range check and enemy picking run only on ticks where the owner's index matches
 * Common.UpdateNibble; turning, moving and firing run on every other tick unless the unit is dead
 * or waiting. Decisions that need the wider game go out through events such as SelectEnemy and
 * CheckCellIsEmpty, whose handlers set the enemy or cancel a move. Kills credited to the owner
 * raise its Level, which shortens reload time and enlarges the health bar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
    public class GameUnit : CharacterEx
    {
        /// <summary>
        /// Waypoints in pixel coordinates, ordered from start to end. The head is the next point to
        /// reach, and it is removed once the unit comes within 3 pixels of it.
        /// </summary>
        private List<Point> _path = new List<Point>();

        /// <summary>
        /// The heading the unit turns toward: the direction to the enemy while tracking, or to the
        /// next waypoint while moving.
        /// </summary>
        private double _targetAngle;

        private bool _hasTargetToMoveTo;

        private int _timeOnPath;

        /// <summary>
        /// Movement multiplier: 0.1 while the unit is turning more than 20 degrees, otherwise 1.
        /// </summary>
        private double _speedMod = 1;

        /// <summary>
        /// Cleared whenever the enemy changes or a new enemy is requested, so any cached visibility
        /// result gets recomputed.
        /// </summary>
        private bool _canSeeTargetCalculated;
        private bool _randomizeAngle;

        /// <summary>
        /// Created only by CreateRangeVisual and null until then.
        /// </summary>
        private System.Windows.Shapes.Ellipse _rangeVisual;

        /// <summary>
        /// While this is above zero, Update only counts it down and skips movement, firing, health
        /// and frame updates.
        /// </summary>
        private int _stopWaitTimer;

        private int _level = 1;

        private Target _selected;

        public event GameVisualEventHandler SelectTarget;

        public event GameVisualEventHandler SelectEnemy;

        public event GameVisualEventHandler CheckExists;

        /// <summary>
        /// CalculateMoveGround raises this without a null check, so a moving unit needs a
        /// subscriber.
        /// </summary>
        public event GameVisualEventHandler CheckCellIsEmpty;

        public event GameVisualEventHandler CanSeeTarget;

        public event GameVisualEventHandler ShouldAttackStaticUnit;

        public List<Point> Path
        {
            get { return _path; }
        }

        public double TurningSpeedX
        {
            // Degrees turned per tick while tracking. For example, TurningSpeed 3 gives (3 + 2) *
            // 2 = 10.
            get { return (TurningSpeed + 2) * 2; }
        }

        public GameUnitType Type
        {
            get;
            set;
        }

        public GameUnitMovementType MovementType
        {
            get;
            set;
        }

        public Targets GroundAirType
        {
            get;
            set;
        }

        public Targets Targets
        {
            get;
            set;
        }

        public CpuState State
        {
            get;
            set;
        }

        public int PickNewEnemySpeed
        {
            get;
            set;
        }

        public int StayOnPathTime
        {
            get;
            set;
        }

        public int MoveAndFire
        {
            get;
            set;
        }

        public int ConsecutiveFiring
        {
            get;
            set;
        }

        public int MaxFiringAtCurrentTarget
        {
            get;
            set;
        }

        public int ChanceGrabPowerups
        {
            get;
            set;
        }

        public int ChanceShootDestructibles
        {
            get;
            set;
        }

        public int ChanceGetOtherPlayers
        {
            get;
            set;
        }

        public int ChanceRetaliate
        {
            get;
            set;
        }

        public List<GameUnit> ChildUnits
        {
            get;
            set;
        }

        public double Range
        {
            get;
            set;
        }

        public GameUnit Owner
        {
            get;
            set;
        }

        public GameUnit Root
        {
            get;
            set;
        }

        public int WaveNo
        {
            get;
            set;
        }

        public int UnitNo
        {
            get;
            set;
        }

        public bool FirstPath
        {
            get;
            set;
        }

        public BuildItem BuildItem
        {
            get;
            set;
        }

        public int Kills
        {
            get;
            set;
        }

        public override int ReloadSpeed
        {
            get
            {
                // Every two levels cut reload time by one tick: level 1 cuts 0, level 5 cuts 2 (so
                // 20 becomes 18), and level 9 cuts 4.
                return base.ReloadSpeed - (_level >> 1);
            }
            set
            {
                base.ReloadSpeed = value;
            }
        }

        public override double Defense
        {
            get
            {
                return base.Defense;
            }
            set
            {
                base.Defense = value;
            }
        }

        public double ExplosionScale
        {
            get;
            set;
        }

        public int Level
        {
            get
            {
                return _level;
            }
            set
            {
                _level = value;
                // The level is clamped only at the top: anything above 9 becomes 9, while lower
                // values pass through unchanged.
                if (_level >= 9)
                {
                    _level = 9;
                }

                // The health bar maximum and the displayed number are both level + 1, so Level 3
                // shows 4.
                _health.MaxValue = _level + 1;
                _lv.Text = (_level + 1).ToString();

                this.UpdateLvPosition();
            }
        }

        public GameUnit(string image, int count, int frameDelay):base(image, count, frameDelay)
        {
            // The defaults describe a ground tower with range 100 that starts in the Tracking
            // state.
            this.Type = GameUnitType.None;
            this.MovementType = GameUnitMovementType.Static;
            this.GroundAirType = Targets.Ground;
            this.Targets = Targets.Ground;
            this.State = CpuState.Tracking;
            this.ChildUnits = new List<GameUnit>();
            this.Range = 100;
            this.Owner = null;
            this.Root = null;
            this.Defense = 0.02;
            this.FirstPath = true;
            this.BuildItem = null;
            this.ExplosionScale = 1;

            // The selection marker starts hidden and is added as a child so it moves with the
            // unit; SetSelected toggles it.
            _selected = new Target();
            _selected.Visibility = Visibility.Collapsed;
            _selected.SetImage("../images/fSelectedFriend.png");
            this.Children.Add(_selected);
        }

        public void AddKill()
        {
            Kills += 1;

            // The unit levels up on every 50th kill (50, 100, ...), subject to the Level cap of 9.
            if (Kills % 50 == 0)
            {
                this.Level+=1;
            }
        }

        public void SetWaitTime()
        {
            // Faster units wait less. Speed.X 2 gives 30 - 10 = 20 ticks; Speed.X 6 gives 0, which
            // is raised to the floor of 5.
            _stopWaitTimer = 30 - (int)(this.Speed.X * 5);
            if (_stopWaitTimer <= 5)
            {
                _stopWaitTimer = 5;
            }
        }

        public void SetSelected(bool selected)
        {
            if (selected)
            {
                _selected.Visibility = Visibility.Visible;
            }
            else
            {
                _selected.Visibility = Visibility.Collapsed;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            this.ChildUnits.Clear();
            this.Path.Clear();
            this.Owner = null;
            this.Root = null;
        }

        public void CreateRangeVisual(double range)
        {
            // The diameter is twice the range, so the circle's radius equals the range. The circle
            // starts hidden.
            this._rangeVisual = new System.Windows.Shapes.Ellipse
            {
                Fill = null,
                StrokeThickness = 2,
                Width = range * 2,
                Height = range * 2,
                Visibility = Visibility.Collapsed
            };

            this.SetRangeMarkerType(true);
            // Inserted first among the children so it draws behind the unit.
            this.Children.Insert(0, this._rangeVisual);
        }

        /// <summary>
        /// CreateRangeVisual must have run first, because this sets the stroke on _rangeVisual
        /// directly.
        /// </summary>
        public void SetRangeMarkerType(bool green)
        {
            if (green)
            {
                _rangeVisual.Stroke = Application.Current.Resources["RangerBorderGreen"] as System.Windows.Media.Brush;
            }
            else
            {
                _rangeVisual.Stroke = Application.Current.Resources["RangerBorderRed"] as System.Windows.Media.Brush;
            }
        }

        public void AddChildUnit(GameUnit unit)
        {
            this.ChildUnits.Add(unit);
            // A child turret hides its own health bar and becomes a visual child of this unit.
            unit.HealthVisibility = Visibility.Collapsed;
            this.Children.Add(unit);
        }

        public override void UpdateZ() 
        {
            if (GroundAirType == Targets.Air)
            {
                z = 9999;
            }
            else
            {
                base.UpdateZ();
            }
        }

        public override void Update()
        {
            this.UpdateThisTurn = this.TurnToUpdate();

            // A static unit that owns itself is a tower base. It updates only its health and
            // visibility, then hands aiming and firing to ChildUnits[0], so it needs at least one
            // child.
            if (MovementType == GameUnitMovementType.Static && Owner == this)
            {
                UpdateHealth();
                this.UpdateHiddenState();
                this.ChildUnits[0].UpdateChild();
                return;
            }

            if (!this.IsDead)
            {
                // A unit told to wait (see SetWaitTime) does nothing else until the timer runs
                // out.
                if (_stopWaitTimer > 0)
                {
                    _stopWaitTimer--;
                }
                else
                {
                    switch (this.MovementType)
                    {
                        case GameUnitMovementType.Static:
                            CalculateTracking();
                            break;
                        case GameUnitMovementType.Moving:
                            switch (this.GroundAirType)
                            {
                                case Targets.Ground:
                                    CalculateMoveGround();
                                    break;
                                case Targets.Air:
                                    // Air units use the same path movement as ground units.
                                    CalculateMoveAir();
                                    break;
                            }

                            break;
                    }

                    UpdateFiring();

                    UpdateHealth();

                    UpdateFrame();
                }
            }

            // This runs even for dead or waiting units.
            this.UpdateZ();
        }

        public void UpdateChild()
        {
            this.UpdateHiddenState();
            CalculateTracking();
            UpdateFiring();
        }

        public void CalculateTracking()
        {
            Common.StaticUnitsUpdated++;

            if (WeaponType == WeaponType.None)
            {
                return;
            }

            if (Enemy != null)
            {
                if (!Enemy.IsDead)
                {
                    // Range is measured from the Owner's position, and only on the owner's update
                    // turn. On other ticks the enemy is kept even if it has left range.
                    if (Owner.UpdateThisTurn)
                    {
                        double dist = Common.GetDistanceBetweenPoints(Owner.x, Owner.y, Enemy.x, Enemy.y);
                        if (dist >= Range)
                        {
                            Enemy = null;
                            return;
                        }
                    }

                    // The angle is measured from the Owner, so a turret aims from its base's
                    // position rather than its own.
                    _targetAngle = Common.CalculateAngle(new Point(Owner.x, Owner.y), new Point(Enemy.x, Enemy.y));

                    double diffAngle = Common.CalculateDifferenceBetweenAngles(Rotation, _targetAngle);
                    // The unit turns by TurningSpeedX per tick until it is within that much of the
                    // target angle, then fires. For example, with a step of 10 and a gap of 25
                    // that closes by 10 per turn, it turns on two ticks and fires on the third.
                    if (diffAngle > this.TurningSpeedX)
                    {
                        _randomizeAngle = true;
                        this.Rotation += this.TurningSpeedX;
                    }
                    else if (diffAngle < -this.TurningSpeedX)
                    {
                        _randomizeAngle = true;
                        this.Rotation -= this.TurningSpeedX;
                    }
                    else
                    {
                        // we are in position to fire just shoot
                        _randomizeAngle = false;
                        Fire(false);
                    }
                }
                else
                {
                    // A dead enemy is cleared here; a new one is picked on a later owner update
                    // turn.
                    this.SetEnemy(null);
                }
            }
            else
            {
                if (Owner.UpdateThisTurn)
                {
                    this.PickNewEnemy();
                }
            }
        }

        public override void Hit(Bullet bullet)
        {
            base.Hit(bullet);

            if (!this.IsDead)
            {
                Common.Random.Next(this.ChanceRetaliate);
            }
        }

        public override void EnemyDied()
        {
            this.Enemy = null;
            this.PickNewEnemy();
            // The kill is credited to the Owner, so a turret's kills level up its base.
            this.Owner.AddKill();
        }

        public override void SetEnemy(Destructable enemy)
        {
            _canSeeTargetCalculated = false;
            base.SetEnemy(enemy);
        }

        public void PickNewEnemy()
        {
            // Does nothing without a subscriber; the handler is expected to set the new enemy.
            if (this.SelectEnemy != null)
            {
                GameVisualEventArgs e = new GameVisualEventArgs();
                this.SelectEnemy(this, e);
                _canSeeTargetCalculated = false;
            }
        }

        public void SetPath(CellRef endCell)
        {
            // Walks the cell chain from the end back through Parent links, inserting at the front
            // so the list runs from start to end. Each cell maps to pixels as X * 32 - 32, so cell
            // (3, 1) becomes (64, 0).
            CellRef cell = endCell; 
            if (endCell == null)
            {
                ChangeState(CpuState.Tracking);
            }

            _path.Clear();
            while (cell != null)
            {
                _path.Insert(0, new Point(cell.X * 32 - 32, cell.Y * 32 - 32));
                cell = cell.Parent;
            }

            // On the first path, the unit is placed on the start point and, if there is a next
            // point, turned to face it.
            if (this.FirstPath && _path.Count > 0)
            {
                x = _path[0].X;
                y = _path[0].Y;
                if (_path.Count > 1)
                {
                    this.Rotation = Common.CalculateAngle(new Point(x, y), _path[1]);
                    _targetAngle = Rotation;
                    this.Direction = GetDirection(new Point(0, -1));
                }
            }

            // The start point is dropped when more points follow, so the head is the first point
            // to move toward. A one-point path keeps its only point.
            if (_path.Count > 1)
            {
                _path.RemoveAt(0);
            }
            
            MoveToNewTarget();
            this.FirstPath = false;
        }

        public void MoveToNewTarget()
        {
            // Sets the unit to Moving and restarts it. The next CalculateMoveGround aims it at the
            // head waypoint once the cell check passes.
            _hasTargetToMoveTo = true;
            _timeOnPath = 0;
            ChangeState(CpuState.Moving);
            
            this.Start();
        }

        public void CalculateMoveAir()
        {
            CalculateMoveGround();
        }

        public void CalculateMoveGround()
        {
            Common.MovingUnitsUpdated++;

            // With no waypoints left, the unit looks for an enemy and does not move.
            if (_path.Count == 0)
            {
                this.PickNewEnemy();
                return;
            }

            double diffAngle = 0;
            
            if (this.Rotation != this._targetAngle)
            {
                diffAngle = Common.CalculateDifferenceBetweenAngles(Rotation, this._targetAngle);
                // The direction is rebuilt from the current rotation only when the rotation still
                // differs from the target angle by more than a tiny tolerance.
                if (diffAngle > 0.0001 || diffAngle < -0.0001)
                {
                    this.Direction = GetDirection(new Point(0, -1));
                }
            }

            if (!IsStopped)
            {
                // The step uses the rotation from before this tick's turn; the turn below affects
                // the next tick's step.
                Point newPos = GetNextPosition(new Point(0, -1), Rotation, false);

                x = newPos.X;
                y = newPos.Y;
            }

            // The unit turns at most 20 degrees per tick and moves at a tenth of its speed while
            // doing so. Within 20 degrees, it snaps to the target angle and returns to full speed.
            if (diffAngle > 20)
            {
                this.Rotation += 20;
                _speedMod = 0.1;
            }
            else if (diffAngle < -20)
            {
                this.Rotation -= 20;
                _speedMod = 0.1;
            }
            else
            {
                _speedMod = 1;

                this.Rotation = this._targetAngle;



                if (_path.Count > 0)
                {
                    GameVisualEventArgs e = new GameVisualEventArgs();
                    // If the handler sets Cancel, the unit stops and ShouldAttackStaticUnit is
                    // raised with no event data. Otherwise the unit re-aims at the next waypoint
                    // and resumes if it was stopped.
                    this.CheckCellIsEmpty(this, e);

                    if (!e.Cancel)
                    {
                        // move to next cell space
                        if (_path.Count > 0)
                        {
                            this._targetAngle = Common.CalculateAngle(new Point(x, y), _path[0]);

                            if (this.IsStopped)
                            {
                                // was waiting for cell come clear, resume!
                                this.Start();
                            }
                        }
                    }
                    else
                    {
                        if (this.ShouldAttackStaticUnit != null)
                        {
                            this.ShouldAttackStaticUnit(this, null);
                        }

                        this.Stop();
                    }
                }
            }

            if (Direction.X != 0 || Direction.Y != 0)
            {
                // accelerate up to full speed
                Acceleration += 0.05;
                // Acceleration rises by 0.05 per tick while there is a direction, reaching full
                // speed 20 ticks after starting from zero.
                if (Acceleration > 1)
                {
                    Acceleration = 1;
                }
            }
        }

        public void SelectNextTarget(List<GameUnit> targets)
        {
            // Takes the first unit in the list; an empty list leaves the enemy unchanged.
            if (targets.Count > 0)
            {
                SetEnemy(targets[0]);
            }
        }

        protected override Point GetNextPosition(Point dir, double rotation, bool forcedCheck)
        {
            Point newPos = new Point(x, y);

            // The step is direction times speed times acceleration times the turn modifier. For
            // example, direction (1, 0), Speed.X 2, acceleration 0.5 and modifier 1 move x by 1.
            Point posToMoveTo = new Point(
                x + (Direction.X * (Speed.X * Acceleration)) * _speedMod,
                y + (Direction.Y * (Speed.Y * Acceleration)) * _speedMod);
            
            GameVisualEventArgs args = new GameVisualEventArgs();
            
            // When the step lands near a waypoint, CheckPosition removes that waypoint and reports
            // the position as invalid, so the unit holds its current place for that tick.
            bool validPos = CheckPosition(ref posToMoveTo, 1);
            if (!IsDead)
            {
                args.NewPosition = posToMoveTo;
                // Listeners hear about the proposed position whether or not it is applied. A dead
                // unit skips this and stays put.
                RaiseCanCharacterMove(args);

                if (validPos)
                {
                    newPos = new Point(posToMoveTo.X, posToMoveTo.Y);
                    Rotation = rotation;
                }
            }

            return newPos;
        }

        public void SetRangeVisualState(System.Windows.Visibility visibility)
        {
            if (this._rangeVisual != null)
            {
                this._rangeVisual.Visibility = visibility;
            }
        }

        public int GetUpdateNibble()
        {
            if (this.Owner != null)
            {
                // Returns the low two bits of the owner's index, or 0 when there is no owner.
                return (this.Owner.Index & 3);
            }

            return 0;
        }

        private bool TurnToUpdate()
        {
            // Owner must be set. All units sharing an owner share its turn, which comes round when
            // the owner's low four index bits match Common.UpdateNibble.
            return (this.Owner.Index & 15) == Common.UpdateNibble;
        }

        private void ChangeState(CpuState newState)
        {
            this.State = newState;
        }

        protected override void CannotFireTargetBlocked()
        {
            // A blocked line of fire makes the unit look for a new enemy.
            PickNewEnemy();
        }

        protected override bool CheckPosition(ref Point newPosition, double scope)
        {
            bool validPos = true;

            if (_path.Count > 0)
            {
                // A 3-pixel box around the next waypoint counts as arrival. For example, waypoint
                // (64, 0) accepts a proposed position of (62.5, 1).
                if (newPosition.X >= _path[0].X - 3 && newPosition.X <= _path[0].X + 3
                    && newPosition.Y >= _path[0].Y - 3 && newPosition.Y <= _path[0].Y + 3)
                {
                    newPosition.X = _path[0].X;
                    newPosition.Y = _path[0].Y;
                    _path.RemoveAt(0);
                    validPos = false;
                }
            }

            return validPos;
        }

        protected override void OnSizeChanged()
        {
            base.OnSizeChanged();
            UpdateRangeVisual();

            // Centres the 40-pixel selection marker on the unit; a 32-pixel unit gets an offset of
            // -4.
            Canvas.SetLeft(_selected, -((40 - this.Width) * 0.5));
            Canvas.SetTop(_selected, -((40 - this.Height) * 0.5));
        }

        private void UpdateRangeVisual()
        {
            if (_rangeVisual != null)
            {
                // Centres the range circle on the unit. For example, range 100 gives a 200-pixel
                // circle, offset by -84 around a 32-pixel unit.
                Canvas.SetLeft(_rangeVisual, -((_rangeVisual.Width - this.Width) * 0.5));
                Canvas.SetTop(_rangeVisual, -((_rangeVisual.Height - this.Height) * 0.5));
            }
        }
    }
}
