/*
 * Runs one playable level of a tower-defence game on a Silverlight canvas. The constructor pulls
 * named layers from a level UserControl by reflection, then Load reads "levels/N.xml" into a
 * 32-pixel path-finding grid, places the human and CPU players, and builds the enemy's wave list.
 * Once running, the host calls Update each tick. Units raise events (fire, move, die, pick a
 * target, ask about cells), and the handlers here answer them using the shared PathFindingMap, the
 * _units (human towers) and _enemyUnits (deployed attackers) lists, and the visual layers. Game
 * end goes through a countdown: SetGameOver starts it, and Update raises GameOver when it reaches
 * zero.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using Liquid;
using System.Windows.Markup;
using System.Xml;
using Liquid.Components;
using System.Reflection;

#endregion

namespace SuperTowerDefense.Components
{
	/// <summary>
	/// Canvas that owns every object in the level. It turns unit events into grid updates, path
	/// requests, bullets, explosions, debris, sounds, score and money.
	/// </summary>
	public class Level : Canvas
	{
		/// <summary>
		/// Grid of CellContent indexed [column, row]. Load fills it, and it is then kept current as
		/// units move, are placed, are sold or die.
		/// </summary>
		PathFindingMap _pathFindingMap = new PathFindingMap();
		/// <summary>
		/// Set only when the game-over countdown reaches zero; IsGameOver is also true while the
		/// countdown runs.
		/// </summary>
		bool _gameOver = false;
		/// <summary>
		/// Players still alive. unit_CharacterDied removes a player, and the end-of-game checks
		/// test whether the local player is still in this list.
		/// </summary>
		List<Player> _players = new List<Player>();
		List<CellRef> _campsites = new List<CellRef>();
		List<Collidable> _borders = new List<Collidable>();
		/// <summary>
		/// The level's XAML control, whose named parts supply the drawing layers below.
		/// </summary>
		UserControl _levelUC = null;
		/// <summary>
		/// Layer holding players, towers, attackers and bullets; Update walks its children, and
		/// unit_CheckExists treats membership here as the unit being alive.
		/// </summary>
		Canvas _objects;
		Canvas _testing;
		/// <summary>
		/// Layer for explosions and debris. Update keeps animating it during the game-over
		/// countdown.
		/// </summary>
		Canvas _overlay;
		/// <summary>
		/// Bottom layer, where dirt marks are left under destroyed units.
		/// </summary>
		Canvas _background;
		InkPresenter _tracks;
		StackPanel _pathFinding;
		HumanPlayer _localPlayer;
		CpuPlayer _localEnemy;
		/// <summary>
		/// Running counter assigned to each new bullet's Index.
		/// </summary>
		int _nextBulletIndex = 0;
		/// <summary>
		/// Ticks left before GameOver is raised. Zero means no countdown is running.
		/// </summary>
		int _gameOverTimer = 0;
        List<TankTrack> _tankTrackTicks = new List<TankTrack>();
        int _levelNo;
        Canvas _soundsCanvas;
        /// <summary>
        /// Number of instances of each sound source playing at once; PlaySound caps it at 4 and
        /// sound_MediaEnded lowers it.
        /// </summary>
        Dictionary<string, int> _soundsPlaying = new Dictionary<string, int>();
        /// <summary>
        /// Idle MediaElements per sound source, reused by PlaySound instead of creating new ones.
        /// </summary>
        Dictionary<string, List<MediaElement>> _soundSpares = new Dictionary<string, List<MediaElement>>();
        /// <summary>
        /// Towers placed by the human; AddUnit fills it and enemy targeting chooses from it.
        /// </summary>
        List<GameUnit> _units = new List<GameUnit>();
        /// <summary>
        /// Attackers deployed by the CPU player. Tower targeting and re-pathing work over this
        /// list.
        /// </summary>
        List<GameUnit> _enemyUnits = new List<GameUnit>();

        /// <summary>
        /// Raised when the local player dies or only one player is left. The handlers below invoke
        /// these events directly, so subscribers must be attached first.
        /// </summary>
        public event EventHandler LastHumanDied;
        public event EventHandler GameOver;
        public event EventHandler UpdatePanel;
        public event EventHandler NewWave;

        public bool IsGameOver
        {
            // True from the moment SetGameOver starts the countdown, so objects stop updating
            // before GameOver is raised.
            get
            {
                if (_gameOverTimer > 0)
                    return true;
                return _gameOver;
            }
        }

        public PathFindingMap PathFindingMap
        {
            get { return _pathFindingMap; }
        }

        public int LevelNo
        {
            get { return _levelNo; }
        }

        public HumanPlayer LocalPlayer
        {
            get { return _localPlayer; }
        }

        public CpuPlayer LocalEnemy
        {
            get { return _localEnemy; }
        }

        public Color TrackColor
        {
            get;
            set;
        }

        public bool UseReflections
        {
            get;
            set;
        }

        public bool UseShadows
        {
            get;
            set;
        }

        public int ShadowOffset
        {
            get;
            set;
        }

        public double ShadowOpacity
        {
            get;
            set;
        }

        public bool ShowTracks
        {
            get;
            set;
        }

        public bool PlayerWon
        {
            get;
            set;
        }

        public bool Paused
        {
            get;
            set;
        }

        /// <summary>
        /// Builds the level for levelNo. Passing an existing HumanPlayer carries that player over
        /// instead of creating a new one.
        /// </summary>
        public Level(UserControl levelUC,
            Canvas soundCanvas,
            int levelNo,
            HumanPlayer currentPlayer,
            Color trackColor)
		{
            string url = "levels/" + levelNo.ToString() + ".xml";
            _soundsCanvas = soundCanvas;
            TrackColor = trackColor;
            _levelNo = levelNo;
            PlayerWon = false;
			this.Paused = false;
			this.UseLayoutRounding = true;
			_levelUC = levelUC;
			// Each named part must exist as a public property of the level control; GetProperty
			// fails otherwise. The layers must be set before Load, which adds players to _objects.
			_background = (Canvas)GetProperty(levelUC, "BackgroundRoot");
			_tracks = (InkPresenter)GetProperty(levelUC, "Tracks");
			_objects = (Canvas)GetProperty(levelUC, "Objects");
			_testing = (Canvas)GetProperty(levelUC, "Testing");
			_overlay = (Canvas)GetProperty(levelUC, "Overlay");
			_pathFinding = (StackPanel)GetProperty(levelUC, "PathFinding");

			// The level control's layers become visible only after the control is added as a child
			// of this canvas.
			this.Children.Add(_levelUC);

			Load(url, currentPlayer);
		}

        /// <summary>
        /// Lets the host refresh its panel with the local player's state once it has subscribed to
        /// UpdatePanel.
        /// </summary>
        public void Ready()
        {
            UpdatePanel(_localPlayer, EventArgs.Empty);
        }

		#region Level Initializing

		/// <summary>
		/// Streams the level XML in document order. Level attributes set rendering options and
		/// starting money, each Wave element becomes an AttackWave, and each Row's Data string
		/// becomes one grid row, one character per cell. After reading, it fixes the walkable cell
		/// types, starts every player moving, and appends eight harder copies of the waves.
		/// </summary>
		public void Load(string url, HumanPlayer currentPlayer)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.XmlResolver = new XmlXapResolver();
			using XmlReader reader = XmlReader.Create(url);
			// Tracks the pixel position alongside column and row, 32 pixels per cell.
			Point point = new Point(-32, -32);

			int row = 0;
			int column = 0;
			Collidable cell;
			string cellImageText;
            GridElement currentType = GridElement.Empty;
            AttackWave wave;
            // Used by Row parsing when the human player is placed, so the Level element's
            // StartMoney must come before the row holding '1'.
            int startMoney = 0;

            List<AttackWave> originalWaves = new List<AttackWave>();

            reader.MoveToContent();

			// do/while, so the node MoveToContent lands on is examined before Read moves on.
			do
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "Level")
				{
					if (reader.GetAttribute("UseShadows") != null)
					{
						this.UseShadows = bool.Parse(reader.GetAttribute("UseShadows"));
					}

					if (reader.GetAttribute("ShadowOffset") != null)
					{
						this.ShadowOffset = int.Parse(reader.GetAttribute("ShadowOffset"));
					}

					if (reader.GetAttribute("ShadowOpacity") != null)
					{
						this.ShadowOpacity = double.Parse(reader.GetAttribute("ShadowOpacity"), CultureInfo.InvariantCulture);
					}

					if (reader.GetAttribute("UseReflections") != null)
					{
						this.UseReflections = bool.Parse(reader.GetAttribute("UseReflections"));
					}

					if (reader.GetAttribute("ShowTracks") != null)
					{
						this.ShowTracks = bool.Parse(reader.GetAttribute("ShowTracks"));
					}

					if (reader.GetAttribute("StartMoney") != null)
					{
						startMoney = int.Parse(reader.GetAttribute("StartMoney"));
					}
				}
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Wave")
				{
					// AttackWave reads its own attributes from the reader positioned on the Wave
					// element.
					wave = new AttackWave(reader);
					originalWaves.Add(wave);

					// The CPU's countdown to its first wave comes from the first wave's Delay.
					// _localEnemy must already exist here, so the row holding '2' has to come
					// before the first Wave element.
					if (originalWaves.Count == 1)
					{
						this._localEnemy.TicksUntilNextWave = originalWaves[0].Delay;
					}
				}
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Row")
				{
					// Each character is one cell. Rows are numbered from 0 in the order they
					// appear, and columns from 0 within the row.
					string text = reader.GetAttribute("Data");
					point.X = 0;
					column = 0;

					foreach (Char value in text)
					{
						cellImageText = string.Empty;
						cell = null;

						switch (value)
						{
							case '1':
								currentType = GridElement.Unit;
								// With no carried-over player a new one is created; otherwise the
								// existing player is reset and placed with this level's starting
								// money.
								if (currentPlayer == null)
								{
									AddHumanPlayer(1, column, row, startMoney);
								}
								else
								{
									currentPlayer.ResetForNewLevel();
									ConfigureHumanPlayer(1, currentPlayer, column, row, startMoney);
								}
								break;
							case '2':
                                currentType = GridElement.Unit;
                                AddCpuPlayer(2, column, row);
								break;
							case 'X':
								currentType = GridElement.Empty;
								break;
							case 'B':
								cellImageText = "Bottom";
								currentType = GridElement.Object;
								break;
							case 'b':
								cellImageText = "Bottom2";
								currentType = GridElement.Object;
								break;
							case 'T':
								cellImageText = "Top";
								currentType = GridElement.Object;
								break;
							case 't':
								cellImageText = "Top2";
								currentType = GridElement.Object;
								break;
							case 'L':
								cellImageText = "Left";
								currentType = GridElement.Object;
								break;
							case 'l':
								cellImageText = "Left2";
								currentType = GridElement.Object;
								break;
							case 'R':
								cellImageText = "Right";
								currentType = GridElement.Object;
								break;
							case 'r':
								cellImageText = "Right2";
								currentType = GridElement.Object;
								break;
							case '[':
								cellImageText = "TopLeft";
								currentType = GridElement.Object;
								break;
							case ']':
								cellImageText = "TopRight";
								currentType = GridElement.Object;
								break;
							case '{':
								cellImageText = "BottomLeft";
								currentType = GridElement.Object;
								break;
							case '}':
								cellImageText = "BottomRight";
								currentType = GridElement.Object;
								break;
							case '(':
								cellImageText = "BottomLeft2";
								currentType = GridElement.Object;
								break;
							case ')':
								cellImageText = "BottomRight2";
								currentType = GridElement.Object;
								break;
							case '$':
								cellImageText = "Solid2";
								currentType = GridElement.Object;
								break;
							case '%':
								cellImageText = "Solid1";
								currentType = GridElement.Object;
								break;
							// Blocks movement like the other wall pieces but has no image, so it
							// is an invisible wall.
							case ':':
								currentType = GridElement.Object;
								break;
							case ',':
								cellImageText = "TopLeft2";
								currentType = GridElement.Object;
								break;
							case '.':
								cellImageText = "TopRight2";
								currentType = GridElement.Object;
								break;
							// 'X' and any character not listed leave the cell empty and walkable.
							default:
								currentType = GridElement.Empty;
								break;
						}

						if (cellImageText.Length > 0)
						{
							// Only characters mapped to an image get a Collidable; its image lives
							// under the folder for this level number.
							cell = new Collidable("../images/" + _levelNo.ToString() + "/" + cellImageText, 1, 1);
						}

						if (cell != null)
						{
							// Grid column c is drawn at pixel (c-1)*32, so column 1 starts at x 0.
							// Elsewhere, (pixel+32)/32 reverses this: x 64 gives (64+32)/32 =
							// column 3.
							cell.x = (column - 1) * 32;
							cell.y = (row - 1) * 32;
							cell.UpdateZ();
						}

						// Every character writes a cell, including player start positions, which
						// are marked as Unit.
						_pathFindingMap.Grid[column, row] = new CellContent(currentType, cell);

						point.X = point.X + 32;
						column++;
					}

					point.Y = point.Y + 32;
					row++;
				}
			}
			while (reader.Read());

			// Only Empty, Bonus and Unit cells can be walked. Object walls and Destructable towers
			// block paths unless unit_SelectEnemy adds Destructable for a moment.
			_pathFindingMap.WalkableTypes.Clear();
			_pathFindingMap.WalkableTypes.Add(GridElement.Empty);
			_pathFindingMap.WalkableTypes.Add(GridElement.Bonus);
			_pathFindingMap.WalkableTypes.Add(GridElement.Unit);

			// Players pick their first target only after the whole grid is built.
			foreach (var player in this._players)
			{
				if (player != null)
				{
					player.MoveToNewTarget();
				}
			}

            //Create Addition Waves

            //Set some variables

            double multiplier = 1.0;

            // The original waves come first, so they are played before any copies.
            this._localEnemy.Waves.AddRange(originalWaves);

            AttackWave currentWave;
            int extra;
            // Eight cycles, each with level 1 to 8 and a speed multiplier of 1.0, 1.2 … 2.4.
            // Copies start at wave index 50, so they are made only when the file defines more than
            // 50 waves.
            for (int cycle = 0; cycle < 8; cycle++)
            {
                int newlevel = cycle + 1;
                for (int waveNo = 50; waveNo < originalWaves.Count; waveNo++)
                {
                    currentWave = originalWaves[waveNo].Clone();
                    currentWave.SpeedMultiplier = multiplier;
                    currentWave.Level = newlevel;

                    this._localEnemy.Waves.Add(currentWave);

                    int newIndex = this._localEnemy.Waves.Count - 1;
                    // Each copy gets 2×level extra units, all cloned from its first unit. A
                    // fighter wave gets 4×level extras and its delay lowered by 10×level. For
                    // example, at level 3 a fighter wave with delay 100 becomes 70 and gains 12
                    // extra fighters.
                    extra = newlevel * 2;
                    if (currentWave.Units[0].Type == GameUnitType.Fighter)
                    {
                        extra = extra + newlevel * 2;
                        currentWave.Delay = currentWave.Delay - newlevel * 10;
                        // Only a negative delay is raised to 1, so a delay of exactly 0 is kept.
                        if (currentWave.Delay < 0)
                            currentWave.Delay = 1;
                    }

                    for (int i = 0; i < extra; i++)
                    {
                        var unit = this._localEnemy.Waves[newIndex].Units[0].Clone();
                        if (unit.Type == GameUnitType.Fighter)
                        {
                            // Cloned fighters also get 2×level fewer ticks of delay, with a floor
                            // of 1.
                            unit.Delay = unit.Delay - newlevel * 2;
                            if (unit.Delay <= 0)
                                unit.Delay = 1;
                        }
                        this._localEnemy.Waves[newIndex].Units.Add(unit);
                    }

                    // The wave's delay grows by 40×level after the fighter cut. In the level-3
                    // example, 70 becomes 190.
                    currentWave.Delay = currentWave.Delay + newlevel * 40;
                }

                multiplier = multiplier + 0.2;
            }

		}

		/// <summary>
		/// Registers a tower placed by the human. It hides the range circle, hooks events on the
		/// tower and its children, adds it to _units and the objects layer, and marks its cell
		/// Destructable, which blocks enemy paths.
		/// </summary>
		public void AddUnit(GameUnit unit)
		{
			unit.SetRangeVisualState(Visibility.Collapsed);
			unit.Index = Common.NextUnitIndex;
			ConfigureUnitEvents(unit);

			foreach (GameUnit visual in unit.ChildUnits)
			{
				ConfigureUnitEvents(visual);
			}

            ApplyShadow(unit);
            _units.Add(unit);
			_objects.Children.Add(unit);
			unit.UpdateZ();
            _pathFindingMap.Set(unit.GridX, unit.GridY, new CellContent(GridElement.Destructable, unit));
        }

		public Powerup CreatePowerup(PowerupType type)
		{
			Powerup powerup = null;
			
			return powerup;
		}

		/// <summary>
		/// Turns on shadows for the unit and, recursively, every child unit when the level uses
		/// shadows. A unit that already has a shadow is left as it is, and its own ShadowOffset is
		/// used.
		/// </summary>
		public void ApplyShadow(GameUnit unit)
		{
			if (UseShadows && !unit.IsShadowEnabled())
			{
				unit.SetShadowEnabledState(true, unit.ShadowOffset, ShadowOpacity);
			}

			foreach (GameUnit child in unit.ChildUnits)
			{
				ApplyShadow(child);
			}
		}

		/// <summary>
		/// Creates the CPU opponent at its start cell. It has no weapon of its own and deploys
		/// attack units through DeployUnit, which ConfigureUnitEvents hooks. The last CPU player
		/// added becomes _localEnemy.
		/// </summary>
		public void AddCpuPlayer(int index, int gridX, int gridY)
		{
			CpuPlayer player = Creator.CreateCpuPlayer();
			player.Index = index;
			player.WeaponType = WeaponType.None;
            player.GridX = gridX;
            player.GridY = gridY;
            // Six collision probes inside the 32-pixel cell: four inset corners plus the middle of
            // the top and bottom edges.
            player.CollisionPoints = new Point[6];
            player.CollisionPoints[0] = new Point(3, 2);
            player.CollisionPoints[1] = new Point(27, 2);
            player.CollisionPoints[2] = new Point(3, 30);
            player.CollisionPoints[3] = new Point(27, 30);
            player.CollisionPoints[4] = new Point(15, 0);
            player.CollisionPoints[5] = new Point(15, 32);
			ConfigureUnitEvents(player);

			foreach (GameUnit unit in player.ChildUnits)
			{
				ConfigureUnitEvents(unit);
			}

			ApplyShadow(player);
			_players.Add(player);
			_objects.Children.Add(player);
			_localEnemy = player;
		}

		/// <summary>
		/// Creates a fresh local human player. The shadow is applied before the shared setup that
		/// places the player and hooks its events.
		/// </summary>
		public void AddHumanPlayer(int index, int gridX, int gridY, int startMoney)
		{
			HumanPlayer player = Creator.CreateHumanPlayer();

            player.ID = "Human";
            player.ServerID = -1;
            player.IsRemote = false;
            player.IsEnemy = false;

            player.CollisionPoints = new Point[6];
            player.CollisionPoints[0] = new Point(3, 2);
            player.CollisionPoints[1] = new Point(27, 2);
            player.CollisionPoints[2] = new Point(3, 30);
            player.CollisionPoints[3] = new Point(27, 30);
            player.CollisionPoints[4] = new Point(15, 0);
            player.CollisionPoints[5] = new Point(15, 32);

            ApplyShadow(player);
			ConfigureHumanPlayer(index, player, gridX, gridY, startMoney);
		}

		/// <summary>
		/// Setup shared by new and carried-over human players. It sets money and position, hooks
		/// events on the player and children, and makes the player _localPlayer.
		/// </summary>
		private void ConfigureHumanPlayer(int index, HumanPlayer player, int gridX, int gridY, int startMoney)
		{
			player.Money = startMoney;
			player.Index = index;
			player.GridX = gridX;
			player.GridY = gridY;
			ConfigureUnitEvents(player);

			foreach (GameUnit unit in player.ChildUnits)
			{
				ConfigureUnitEvents(unit);
			}

			_players.Add(player);
			_objects.Children.Add(player);
			_localPlayer = player;
		}

		/// <summary>
		/// Connects every unit event to this level's handlers; players also get deployment and
		/// new-wave events. DeconfigureUnitEvents must remove exactly this set.
		/// </summary>
		private void ConfigureUnitEvents(GameUnit unit)
		{
			unit.MoveStart += new GameVisualEventHandler(unit_MoveStart);
			unit.MoveEnd += new GameVisualEventHandler(unit_MoveEnd);
			unit.CanCharacterMove += new GameVisualEventHandler(unit_CanCharacterMove);
			unit.WeaponFire += new GameVisualEventHandler(unit_WeaponFire);
			unit.CharacterDied += new GameVisualEventHandler(unit_CharacterDied);
			unit.SelectEnemy += new GameVisualEventHandler(unit_SelectEnemy);
			unit.CharacterSelected += new GameVisualEventHandler(unit_CharacterSelected);
			unit.CheckExists += new GameVisualEventHandler(unit_CheckExists);
			unit.CheckCellIsEmpty += new GameVisualEventHandler(unit_CheckCellIsEmpty);
			unit.CanSeeTarget += new GameVisualEventHandler(unit_CanSeeTarget);
            unit.ShouldAttackStaticUnit += new GameVisualEventHandler(unit_ShouldAttackStaticUnit);
            unit.RemoveElement += new GameVisualEventHandler(unit_RemoveElement);
			
			if (unit is Player)
			{
				Player player = (Player)unit;
				player.DeployUnit += new EventHandler(player_DeployUnit);
                player.NewWave += new EventHandler(player_NewWave);
			}
		}

        /// <summary>
        /// Removes a unit asked to leave, disposes it, and clears any attacker's reference to it so
        /// no one keeps targeting it.
        /// </summary>
        void unit_RemoveElement(object sender, GameVisualEventArgs e)
        {
            GameUnit u = (GameUnit)sender;
            this._units.Remove(u);
            this._objects.Children.Remove(u);
            u.Dispose();
            foreach (GameUnit enemy in this._enemyUnits)
            {
                if (enemy.Enemy == u)
                {
                    enemy.SetEnemy(null);
                }
            }
        }

        void unit_ShouldAttackStaticUnit(object sender, GameVisualEventArgs e)
        {
            AttackStaticUnit((GameUnit)sender);
        }

        void player_NewWave(object sender, EventArgs e)
        {
            NewWave(sender, e);
        }

		/// <summary>
		/// Removing a freshly created delegate works because delegates with the same target and
		/// method compare equal.
		/// </summary>
		private void DeconfigureUnitEvents(GameUnit unit)
		{
			unit.MoveStart -= new GameVisualEventHandler(unit_MoveStart);
			unit.MoveEnd -= new GameVisualEventHandler(unit_MoveEnd);
			unit.CanCharacterMove -= new GameVisualEventHandler(unit_CanCharacterMove);
			unit.WeaponFire -= new GameVisualEventHandler(unit_WeaponFire);
			unit.CharacterDied -= new GameVisualEventHandler(unit_CharacterDied);
			unit.SelectEnemy -= new GameVisualEventHandler(unit_SelectEnemy);
			unit.CharacterSelected -= new GameVisualEventHandler(unit_CharacterSelected);
			unit.CheckExists -= new GameVisualEventHandler(unit_CheckExists);
			unit.CheckCellIsEmpty -= new GameVisualEventHandler(unit_CheckCellIsEmpty);
			unit.CanSeeTarget -= new GameVisualEventHandler(unit_CanSeeTarget);
            unit.ShouldAttackStaticUnit -= new GameVisualEventHandler(unit_ShouldAttackStaticUnit);
            unit.RemoveElement -= new GameVisualEventHandler(unit_RemoveElement);

			if (unit is Player)
			{
				Player player = (Player)unit;
				player.DeployUnit -= new EventHandler(player_DeployUnit);
                player.NewWave -= new EventHandler(player_NewWave);
			}
		}

        /// <summary>
        /// Spawns the next unit from a deploying player and sends it at the local player. Air units
        /// fly directly; ground units go through path finding.
        /// </summary>
        void player_DeployUnit(object sender, EventArgs e)
		{
			Player player = (Player)sender;
            GameUnit unit = player.CreateNextUnit();
            GameUnit enemyTarget = _localPlayer;

            // CreateNextUnit may return null when nothing is due, and then nothing is added.
            if (unit != null)
			{
				unit.Index = Common.NextUnitIndex;
				unit.SetEnemy(enemyTarget);
                unit.WaveNo = player.WaveNo;
                unit.UnitNo = player.UnitNo;
                ConfigureUnitEvents(unit);
                switch (unit.GroundAirType)
                {
                    case Targets.Air:
                        // Flying units get a two-node path from their own cell straight to the
                        // target's cell, ignoring walls.
                        CellRef targetRef = new CellRef(enemyTarget.GridX, enemyTarget.GridY);
                        targetRef.Parent = new CellRef(unit.GridX, unit.GridY);
                        unit.SetPath(targetRef);
                        break;
                    case Targets.Ground:
                        // Ground units get a target and route from the same logic used for
                        // re-targeting.
                        unit_SelectEnemy(unit, new GameVisualEventArgs());
                        break;
                }
                _objects.Children.Add(unit);
                // Attackers go into _enemyUnits, not _units, so towers can target them and other
                // attackers won't.
                this._enemyUnits.Add(unit);
                ApplyShadow(unit);
			}
		}

        /// <summary>
        /// Called when a tower is placed at (gridX, gridY). Each ground attacker whose remaining
        /// path passes through that cell is re-routed; one match is enough, hence the break.
        /// </summary>
        public void UnitPlaced(int gridX, int gridY)
        {
            foreach (var enemy in this._enemyUnits)
            {
                if (enemy.GroundAirType != Targets.Air)
                {
                    for (int i = 0; i < enemy.Path.Count; i++)
                    {
                        // Converts a path point's pixel position back to a grid cell, rounding to
                        // the nearest cell.
                        int pathGridX = (int)Math.Round((enemy.Path[i].X + 32) / 32);
                        int pathGridY = (int)Math.Round((enemy.Path[i].Y + 32) / 32);
                        if (gridX == pathGridX && gridY == pathGridY)
                        {
                            unit_SelectEnemy(enemy, new GameVisualEventArgs());
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refunds the tower's sale cost and frees its cell. The CellContent returned by Get is
        /// changed in place, so the grid sees the change at once.
        /// </summary>
        public void SellUnit(GameUnit unit)
        {
            // Empty the cell
            _localPlayer.Money += unit.BuildItem.SaleCost;
            unit.Delete();
            CellContent c = _pathFindingMap.Get(unit.GridX, unit.GridY);
            c.Type = GridElement.Empty;
            c.Content = null;
        }

        /// <summary>
        /// Re-routes every ground attacker, for example after a tower dies and opens a gap.
        /// </summary>
        private void UpdateUnitPaths()
        {
            foreach (var enemy in this._enemyUnits)
            {
                if (enemy.GroundAirType != Targets.Air)
                {
                    unit_SelectEnemy(enemy, new GameVisualEventArgs());
                }
            }
        }

		private void unit_MoveEnd(object sender, GameVisualEventArgs e)
		{
		}

		private void unit_MoveStart(object sender, GameVisualEventArgs e)
		{
		}

		/// <summary>
		/// Frees the unit's grid cell only if the cell still holds this unit, so a cell another
		/// unit has since taken is left alone. Air units never occupy cells.
		/// </summary>
		private void SetGameUnitCellEmpty(GameUnit unit)
		{
            if (unit.GroundAirType == Targets.Air)
                return;
			if (_pathFindingMap.Get(unit.GridX, unit.GridY).Content == unit)
			{
				_pathFindingMap.Set(unit.GridX, unit.GridY, CellContent.Empty());
			}
		}

		/// <summary>
		/// Moves a ground unit's claim from its current cell to the cell under newPosition. The new
		/// cell is claimed only if empty, so a unit can be left with no cell while another holds
		/// the one it enters.
		/// </summary>
		private void SetGameUnitCellOccupied(GameUnit unit, Point newPosition)
		{
            if (unit.GroundAirType == Targets.Air)
                return;
            var gridRef = new CellRef() { X = (int)Math.Round((newPosition.X + 32) / 32), Y = (int)Math.Round((newPosition.Y + 32) / 32) };

			if (_pathFindingMap.Get(unit.GridX, unit.GridY).Content == unit)
			{
				_pathFindingMap.Set(unit.GridX, unit.GridY, CellContent.Empty());
			}

			if (_pathFindingMap.Get(gridRef.X, gridRef.Y).Type == GridElement.Empty)
			{
				_pathFindingMap.Set(gridRef.X, gridRef.Y, new CellContent(GridElement.Unit, unit));
			}
		}

		/// <summary>
		/// One game tick. It does nothing while paused, runs the level control's own Update by
		/// reflection, and counts down to game over. Effects keep animating during the countdown,
		/// while units and bullets stop.
		/// </summary>
		public void Update()
		{
			if (this.Paused)
			{
				return;
			}

			// Per-tick statistics counters kept in Common are zeroed before the objects update.
			Common.BulletsUpdated = 0;
			Common.StaticUnitsUpdated = 0;
			Common.MovingUnitsUpdated = 0;

			if (_levelUC != null)
			{
				InvokeObjectMethod(_levelUC, "Update", null);
			}

			if (_gameOverTimer > 0)
			{
				_gameOverTimer--;

				if (_gameOverTimer == 0)
				{
					// The human won when still among the remaining players. With none left the
					// human lost.
					if (_players.Count > 0)
					{
						PlayerWon = _players.Contains(_localPlayer);
						// The first remaining player is passed as the event's sender.
						GameOver(_players[0], EventArgs.Empty);
					}
					else
					{
						PlayerWon = false;
						GameOver(null, EventArgs.Empty);
					}

					_gameOver = true;
				}
			}

			GameVisual visual;

			// Walks backwards because visuals can remove themselves from the layer during their
			// Update.
			for (int i = _overlay.Children.Count - 1; i >= 0; i--)
			{
				visual = (GameVisual)_overlay.Children[i];
				visual.Update();
			}

			if (this.IsGameOver)
			{
				return;
			}

			for (int i = _objects.Children.Count - 1; i >= 0; i--)
			{
				// One Update can remove several children at once, such as a death that also
				// removes its bullet, so the index is checked again before use.
				if (_objects.Children.Count > i)
				{
					if (_objects.Children[i] is GameVisual)
					{
						visual = (GameVisual)_objects.Children[i];
						visual.Update();
					}
				}
			}

			// Old entries in the path ignore list are dropped once per tick.
			UpdateIgnoredPathCells();
		}

		/// <summary>
		/// Tears the level down. It empties the layers and player lists and unhooks the local
		/// player, so a carried-over player no longer calls into this level.
		/// </summary>
		public void Cleanup()
		{
			this._objects.Children.Clear();
			this._overlay.Children.Clear();
			this._pathFindingMap = null;
			this._players.Clear();
			this._campsites.Clear();

			if (_localPlayer != null)
			{
				DeconfigureUnitEvents(_localPlayer);

				foreach (GameUnit unit in _localPlayer.ChildUnits)
				{
					DeconfigureUnitEvents(unit);
				}

				_localPlayer = null;
			}
		}

		/// <summary>
		/// Handles a destructible that has been destroyed. It removes the object with a big or
		/// scaled explosion, credits score and money to the player whose unit fired the fatal
		/// bullet, frees its cell and leaves dirt.
		/// </summary>
		private void destructable_Destroyed(object sender, GameVisualEventArgs e)
		{
			Destructable destructable = (Destructable)sender;
			this._objects.Children.Remove(destructable);

			if (destructable is Player)
			{
				CreateBigExplosion(destructable, destructable.x, destructable.y, 1.5);
			}
			else
			{
				double scale = 1;

				if (destructable is GameUnit)
				{
					scale = ((GameUnit)destructable).ExplosionScale;
				}

				CreateNormalExplosion(destructable, destructable.x, destructable.y, scale, WeaponType.None);
			}

			if (e.Source is Bullet)
			{
				Bullet bullet = (Bullet)e.Source;
				bullet.Owner.EnemyDied();

				if (bullet.Owner.Owner is Player)
				{
                    ((Player)bullet.Owner.Owner).Score += destructable.Value;
					((Player)bullet.Owner.Owner).Money += destructable.Money;
				}

				UpdatePanel(_localPlayer, EventArgs.Empty);
			}

			this._pathFindingMap.Grid[destructable.GridX, destructable.GridY] = CellContent.Empty();
			this.AddDirt(destructable);
		}

		/// <summary>
		/// Leaves a half-transparent scorch mark on the background layer at the destroyed object's
		/// spot, using the larger image for players.
		/// </summary>
		private void AddDirt(Destructable destructable)
		{
			Dirt dirt;

			if (destructable is Player)
			{
				dirt = new Dirt("../images/dirt2", 1, 1) { x = destructable.x, y = destructable.y, Opacity = 0.5 };
			}
			else
			{
				dirt = new Dirt("../images/dirt", 1, 1) { x = destructable.x, y = destructable.y, Opacity = 0.5 };
			}

			this._background.Children.Add(dirt);
		}

		/// <summary>
		/// Starts the 150-tick countdown. IsGameOver becomes true at once; GameOver is raised when
		/// Update counts it down to zero.
		/// </summary>
		public void SetGameOver()
		{
			_gameOverTimer = 150;
		}

		/// <summary>
		/// Central death handler. It frees the cell, shows the explosion and plays the sound,
		/// re-paths attackers when a tower dies, removes the unit from every list, pays the killer
		/// and ends the game when the result is decided.
		/// </summary>
		private void unit_CharacterDied(object sender, GameVisualEventArgs e)
		{
			GameUnit unit = (GameUnit)sender;

			SetGameUnitCellEmpty(unit);

			if (unit is Player)
			{
				CreateBigExplosion(unit, unit.x, unit.y, 2.5);
			}
			else
			{
				CreateNormalExplosion(unit, unit.x, unit.y, unit.ExplosionScale, WeaponType.None);
			}

            PlaySound(SoundType.Explosion, "../sounds/exp1.mp3");


            // A dead tower may open a shorter route, so every ground attacker looks for a new
            // path.
            if (unit.Root == _localPlayer)
            {
                UpdateUnitPaths();
            }

			if (!_gameOver && unit is Player)
			{
				_players.Remove((Player)unit);

                // The game ends when the human is gone or one player is left. With one human and
                // one CPU, losing either leaves a count of 1.
                if (!_players.Contains(_localPlayer) || _players.Count == 1)
                {
                    SetGameOver();
                    this.LastHumanDied(this, EventArgs.Empty);
                }


                AddDirt(unit);
			}

            this._objects.Children.Remove(unit);
            if (this._units.Contains(unit))
            {
                this._units.Remove(unit);
            }
            if (this._enemyUnits.Contains(unit))
            {
                this._enemyUnits.Remove(unit);
            }

			if (e.Source is Bullet)
			{
				Bullet bullet = (Bullet)e.Source;
				bullet.Owner.EnemyDied();

				// The killer's player gets the unit's value plus 10% of the unit's distance from
				// the local player. A kill 300 pixels away adds 30 points.
				if (bullet.Owner.Root is Player)
				{
                    double distanceBonus = Common.GetDistanceBetweenPoints(unit.x, unit.y, this._localPlayer.x, this._localPlayer.y) * 0.1;
					((Player)bullet.Owner.Root).Score += unit.Value + (int)distanceBonus;
					((Player)bullet.Owner.Root).Money += unit.Money;
				}

				UpdatePanel(_localPlayer, EventArgs.Empty);
			}

            unit.Dispose();
            // Any tower or attacker still aiming at the dead unit loses its target.
            foreach (GameUnit enemy in this._units)
            {
                if (enemy.Enemy == unit)
                {
                    enemy.SetEnemy(null);
                }
            }
            foreach (GameUnit enemy in this._enemyUnits)
            {
                if (enemy.Enemy == unit)
                {
                    enemy.SetEnemy(null);
                }
            }

            // Victory check: the CPU has played its last wave and no attackers remain. The
            // countdown then ends with the local player still in _players, so PlayerWon becomes
            // true.
            if (!IsGameOver && _localEnemy.WaveNo == _localEnemy.Waves.Count
                && _enemyUnits.Count == 0)
            {
                SetGameOver();
            }
		}

		/// <summary>
		/// A unit the user selects becomes the local player's target.
		/// </summary>
		private void unit_CharacterSelected(object sender, GameVisualEventArgs e)
		{
			_localPlayer.SetEnemy((Character)sender);
		}

		/// <summary>
		/// Drops a unit's target once that target is no longer on the objects layer.
		/// </summary>
		private void unit_CheckExists(object sender, GameVisualEventArgs e)
		{
			GameUnit unit = (GameUnit)sender;

			if (!this._objects.Children.Contains(unit.Enemy))
			{
				unit.Enemy = null;
			}
		}

		/// <summary>
		/// Setting Cancel tells the unit that line of sight from its cell to the target's cell is
		/// blocked on the grid.
		/// </summary>
		private void unit_CanSeeTarget(object sender, GameVisualEventArgs e)
		{
			GameUnit unit = (GameUnit)sender;
			Destructable destructable = (Destructable)e.Source;

			e.Cancel = !this._pathFindingMap.TestLOS(unit.GridX, unit.GridY, destructable.GridX, destructable.GridY);
		}

		/// <summary>
		/// Before stepping into the next path cell, a ground unit waits if another occupant of that
		/// cell is closer than 25 pixels. It only waits while it has a target, and the check is
		/// skipped on the last step.
		/// </summary>
		private void unit_CheckCellIsEmpty(object sender, GameVisualEventArgs e)
		{
            GameUnit unit = (GameUnit)sender;

            if (unit.Path.Count <= 1 || unit.GroundAirType == Targets.Air)
            {
                return;
            }

            int nextGridX;
            int nextGridY;

            Point nextPoint = unit.Path[0];

            // Truncates rather than rounds, unlike UnitPlaced and SetGameUnitCellOccupied.
            nextGridX = (int)((nextPoint.X + 32) / 32);
            nextGridY = (int)((nextPoint.Y + 32) / 32);

            if (nextGridX < 0 || nextGridY < 0)
                return;

            var nextCell = this._pathFindingMap.Get(nextGridX, nextGridY);
            if (nextCell.Type != GridElement.Empty
                && nextCell.Content != unit)
            {
                var origDistance = Common.GetDistanceBetweenPoints(unit.x, unit.y, nextCell.Content.x, nextCell.Content.y);
                if (origDistance < 25 && unit.Enemy != null)
                {
                    unit.SetWaitTime();
                }
            }
		}

		/// <summary>
		/// Random check for whether an attacker should go after a tower. It only passes with more
		/// than 10 towers, and odds rise with wave number and tower count. With 30 waves, wave 5
		/// and 12 towers, Next(90) &lt; 29 succeeds about 29 times in 90.
		/// </summary>
		private bool ShouldAttackStaticUnit()
		{
			return Common.Random.Next(_localEnemy.Waves.Count * 3) < _localEnemy.WaveNo + (_units.Count * 2) && _units.Count > 10;
		}

		/// <summary>
		/// Picks a target and route for a unit. An attacker (not owned by the human) usually heads
		/// for the local player; if walled in, it heads for the tower blocking the shortest route.
		/// Towers pick the nearest attacker in range. Attackers sent to fight a tower, or with no
		/// route at all, pick the nearest tower.
		/// </summary>
		private void unit_SelectEnemy(object sender, GameVisualEventArgs e)
		{
			GameUnit unit = (GameUnit)sender;
			List<GameUnit> list = new List<GameUnit>();
			double range;
			CellRef targetRef;
            CellRef firstDestructable = null;
            CellRef last = null;
			if (!(unit.Root is HumanPlayer) && !ShouldAttackStaticUnit())
			{
				targetRef = this._pathFindingMap.FindPath(unit.GridX, unit.GridY, _localPlayer.GridX, _localPlayer.GridY);

                // Cells on other attackers' recent routes may be what blocks this search, so the
                // ignore list is cleared and the search tried once more.
                if (targetRef == null && this._pathFindingMap.PathFindingIgnore.Count > 0)
                {
                    //Clear the ignore list
                    this._pathFindingMap.PathFindingIgnore.Clear();
                    targetRef = this._pathFindingMap.FindPath(unit.GridX, unit.GridY, _localPlayer.GridX, _localPlayer.GridY);
                }

                if (targetRef == null)
				{
                    //There isn't anywhere us big boys can go.
                    //Check for the shortest long way around then..

                    this._pathFindingMap.WalkableTypes.Add(GridElement.Destructable);
                    // With towers made walkable for this one search, the route may pass through
                    // them. The extra false argument changes FindPath's behaviour in a way not
                    // visible here.
                    targetRef = this._pathFindingMap.FindPath(unit.GridX, unit.GridY, _localPlayer.GridX, _localPlayer.GridY, false);

                    last = targetRef;

                    // Follows Parent links from the goal back to the start. The last tower met is
                    // the one nearest the unit, and it becomes the target.
                    while (last != null)
                    {
                        if (this._pathFindingMap.Grid[last.X, last.Y].Type == GridElement.Destructable)
                        {
                            //This is a destructable that is the shortest point
                            firstDestructable = last;
                        }
                        last = last.Parent;
                    }
                    // Towers are blocking again before any other search runs.
                    this._pathFindingMap.WalkableTypes.Remove(GridElement.Destructable);
                    targetRef = firstDestructable;

                    if (targetRef != null)
                    {
                        //Make this then the target
                        unit.SetEnemy((Destructable)this._pathFindingMap.Grid[firstDestructable.X, firstDestructable.Y].Content);
                        unit.SetPath(targetRef);
                        return;
                    }
				}
				else
				{
                    // Cells of the route just found, except both end cells, go on the ignore list.
                    // UpdateIgnoredPathCells drops them after 100 ticks.
                    List<CellRef> paths = targetRef.GetPath();
                    if (paths.Count > 0)
                    {
                        paths.RemoveAt(0);
                    }
                    if (paths.Count > 0)
                    {
                        paths.RemoveAt(paths.Count - 1);
                    }

                    this._pathFindingMap.PathFindingIgnore.AddRange(paths);
				}

                if (targetRef != null)
                {
                    unit.SetEnemy(_localPlayer);
                    unit.SetPath(targetRef);
                    return;
                }
			}

			// A tower measures range from its owner's position and keeps only attackers it can
			// hit: all kinds, or the same ground/air kind.
			if (unit.Root == _localPlayer)
			{
                foreach (GameUnit item in _enemyUnits)
				{
                    if (unit.Targets == Targets.All || unit.Targets == item.GroundAirType)
                    {
                        range = Common.GetDistanceBetweenPoints(unit.Owner.x, unit.Owner.y, item.x, item.y);

                        if (range < unit.Range)
                        {
                            item.GCost = Common.GetDistanceValue(unit.Owner.GridX, unit.Owner.GridY, item.GridX, item.GridY);
                            list.Add(item);
                        }
                    }
				}
			}
			else
			{
                // Attackers left here consider every tower, at any distance.
                foreach (GameUnit item in _units)
				{
                    item.GCost = Common.GetDistanceValue(unit.GridX, unit.GridY, item.GridX, item.GridY);
                    list.Add(item);
				}
			}

			// GCost is written onto the shared units just above and then used as the sort key, so
			// the nearest comes first. Each call overwrites the previous values.
			list.Sort(new Comparison<GameUnit>(SortDestructablesByDistanceCallback));
			unit.SelectNextTarget(list);

            if (unit.Root != _localPlayer && unit.Enemy != null)
            {
                targetRef = this._pathFindingMap.FindPath(unit.GridX, unit.GridY, unit.Enemy.GridX, unit.Enemy.GridY);
                unit.SetPath(targetRef);
			}
		}

        /// <summary>
        /// Walks backwards so removing an expired entry does not skip the next one; entries older
        /// than 100 ticks expire.
        /// </summary>
        private void UpdateIgnoredPathCells()
        {
            for (int index = this._pathFindingMap.PathFindingIgnore.Count - 1; index >= 0; index--)
            {
                if (Common.Ticks - this._pathFindingMap.PathFindingIgnore[index].TickCreated > 100)
                {
                    this._pathFindingMap.PathFindingIgnore.RemoveAt(index);
                }
            }
        }

		/// <summary>
		/// For moving units that pass the random check, switches the target to the nearest tower
		/// and routes there. Towers never re-path.
		/// </summary>
		private void AttackStaticUnit(GameUnit unit)
		{
			if (unit.MovementType == GameUnitMovementType.Moving
				&& ShouldAttackStaticUnit())
			{
				List<GameUnit> list = new List<GameUnit>();

                foreach (GameUnit item in _units)
				{
					item.GCost = Common.GetDistanceValue(unit.GridX, unit.GridY, item.GridX, item.GridY);
					list.Add(item);
				}

				list.Sort(new Comparison<GameUnit>(SortDestructablesByDistanceCallback));
				unit.SelectNextTarget(list);

				if (unit.Root != _localPlayer && unit.Enemy != null)
				{
					CellRef targetRef = this._pathFindingMap.FindPath(unit.GridX, unit.GridY, unit.Enemy.GridX, unit.Enemy.GridY);
					unit.SetPath(targetRef);
				}
			}
		}

		/// <summary>
		/// Ascending grid distance, nearest first.
		/// </summary>
		private int SortDestructablesByDistanceCallback(Destructable a, Destructable b)
		{
			return a.GCost.CompareTo(b.GCost);
		}

		/// <summary>
		/// Fires from the centre of the unit's owner along the unit's heading, refreshes the panel
		/// for human shots, and plays the weapon's sound. Plasma fire is silent.
		/// </summary>
		private void unit_WeaponFire(object sender, GameVisualEventArgs e)
		{
			GameUnit unit = (GameUnit)sender;

			CreateWeaponFire(unit,
				unit.WeaponType,
				unit.Owner.x + (unit.Owner.Width * 0.5),
				unit.Owner.y + (unit.Owner.Height * 0.5),
				unit.GetDirection(new Point(0, -1)),
				unit.Rotation);

			if (unit is HumanPlayer)
			{
                UpdatePanel(_localPlayer, EventArgs.Empty);
			}

			unit.GetUpdateNibble();

			switch (unit.WeaponType)
			{
				case WeaponType.MachineGun:
                    PlaySound(SoundType.MachineGun, "../sounds/bullet.mp3");
					break;
				case WeaponType.Rocket:
					PlaySound(SoundType.Rocket, "../sounds/missile.mp3");
					break;
				case WeaponType.CannonShell:
				case WeaponType.BigCannonShell:
					PlaySound(SoundType.CannonShell, "../sounds/hit.mp3");
					break;
                case WeaponType.Laser:
                    PlaySound(SoundType.Laser, "../sounds/laser.mp3");
                    break;
                case WeaponType.AntiAir:
                    PlaySound(SoundType.AntiAir, "../sounds/antiair.mp3");
                    break;
			}
		}

        /// <summary>
        /// Plays a sound effect, at most 4 copies of the same source at once. Finished players are
        /// kept per source and restarted from zero; otherwise a new auto-playing MediaElement is
        /// added to the sounds canvas.
        /// </summary>
        public void PlaySound(SoundType tag, string source)
        {
            if (!_soundsPlaying.ContainsKey(source))
            {
                _soundsPlaying.Add(source, 0);
            }

            if (Common.IsSfxEnabled && _soundsPlaying[source] < 4)
			{
                if (!_soundSpares.ContainsKey(source))
                {
                    _soundSpares.Add(source, new List<MediaElement>());
                }

                MediaElement sound;
                if (_soundSpares[source].Count > 0)
                {
                    sound = _soundSpares[source][0];
                    _soundSpares[source].RemoveAt(0);
                    sound.Position = new TimeSpan(0);
                    sound.Play();
                }
                else
                {
                    sound = new MediaElement()
                    {
                        AutoPlay = true,
                        Source = new Uri("../sounds/" + source, UriKind.Relative),
                        Tag = source
                    };

                    // The source key in Tag sends the element back to the right pool when playback
                    // ends.
                    sound.MediaEnded += new System.Windows.RoutedEventHandler(sound_MediaEnded);
                    _soundsCanvas.Children.Add(sound);
                }
                _soundsPlaying[source]++;
			}
		}

        /// <summary>
        /// Marks one instance of the source as finished and makes its element available for reuse.
        /// </summary>
        void sound_MediaEnded(object sender, System.Windows.RoutedEventArgs e)
        {
            MediaElement sound = (MediaElement)sender;
            string tag = sound.Tag.ToString();
            this._soundSpares[tag].Add(sound);
            this._soundsPlaying[tag]--;
        }

		/// <summary>
		/// Builds the projectile for a weapon type with its image, damage strength and size, sets
		/// its speed from Bullet.GetWeaponSpeed, and launches it at the firing unit's current
		/// target.
		/// </summary>
		private Bullet CreateWeaponFire(GameUnit unit, WeaponType type, double x, double y, Point dir, double rotation)
		{
			Bullet item = null;
			double bulletSpeed;

			if (type == WeaponType.None)
			{
				return null;
			}

			switch (type)
			{
				case WeaponType.MachineGun:
					item = new Bullet("../images/bullet", 1, 1);
					item.Strength = 0.0175;
					item.Width = 2;
					item.Height = 2;
					break;
				case WeaponType.Rocket:
					item = new Rocket("../images/rocket", 1, 1);
					item.Strength = 0.14;
					item.Width = 30;
					item.Height = 32;
					break;
				case WeaponType.CannonShell:
					item = new Bullet("../images/shell2", 1, 1);
					item.Strength = 0.07;
                    item.Width = 6;
                    item.Height = 6;
					break;
				case WeaponType.BigCannonShell:
					item = new Bullet("../images/shell", 1, 1);
					item.Strength = 0.115;
                    item.Width = 6;
                    item.Height = 6;
					break;
                case WeaponType.Laser:
                    item = new Bullet("../images/laser", 1, 1);
                    item.Strength = 0.08;
                    item.Width = 2;
                    item.Height = 8;
                    break;
				case WeaponType.Plasma:
					item = new Bullet("../images/plasma", 1, 1);
					item.Strength = 0.09;
					item.Width = 8;
					item.Height = 8;
					break;
                case WeaponType.AntiAir:
                    item = new Bullet("../images/bullet", 1, 1);
                    item.Strength = 0.185;
                    item.Width = 4;
                    item.Height = 4;
                    break;
			}

			bulletSpeed = Bullet.GetWeaponSpeed(type);
			item.Speed = new Point(bulletSpeed, bulletSpeed);
			item.Type = type;

			if (item != null)
			{
				item.Direction = dir;
				item.Rotation = rotation;
				item.x = x;
				item.y = y;
                item.CollisionPoints = new Point[1];
                // One collision probe at the projectile's top-centre.
                item.CollisionPoints[0] = new Point(item.Width * 0.5, 0);
				item.CanElementMove += new GameVisualEventHandler(visual_CanElementMove);
				item.Owner = unit;
				item.Index = _nextBulletIndex;
				item.Target = unit.Enemy;
				_nextBulletIndex++;
				// Inserted at the front, so bullets are drawn under units and, because Update
				// walks backwards, updated after them.
				this._objects.Children.Insert(0, item);

				// Rockets start from the owner's top-left corner instead of its centre.
				if (type == WeaponType.Rocket)
				{
					item.x = unit.Owner.x;
					item.y = unit.Owner.y;
				}

				item.ItemsInPath = new List<Collidable>();
			}

			return item;
		}

		/// <summary>
		/// Before each bullet move, tests only against the bullet's own target. On a hit the bullet
		/// is removed and exploded, and damage, explosion, sound and panel update happen only if
		/// the target is still alive.
		/// </summary>
		private void visual_CanElementMove(object sender, GameVisualEventArgs e)
		{
			Bullet bullet = (Bullet)sender;

			if (bullet.Target.HitTest(bullet))
			{
				GameUnit target = (GameUnit)bullet.Target;

				this._objects.Children.Remove(bullet);

				bullet.Explode(bullet.Target);
				bullet.Target = null;

				if (!target.IsDead)
				{
					target.WeaponHit(bullet);
					CreateExplosion(bullet.x, bullet.y, 0, bullet.GetExplosionScale(), bullet.Type);
					PlayBulletHitSound(bullet);
                    UpdatePanel(_localPlayer, EventArgs.Empty);
                }
			}
		}

		/// <summary>
		/// Only rockets make an impact sound; other weapons sound only when fired.
		/// </summary>
		private void PlayBulletHitSound(Bullet bullet)
		{
			if (bullet.Type == WeaponType.Rocket)
			{
                PlaySound(SoundType.Hit, "../sounds/hit.mp3");
			}
		}

		private void CreateNormalExplosion(Destructable destructable, double x, double y, double scale, WeaponType weaponType)
		{
			CreateDebris(destructable, x, y);
			CreateExplosion(x, y, 0, scale, weaponType);
		}

		/// <summary>
		/// Debris plus four explosions, one per diagonal, each 10–14 pixels from the centre and
		/// delayed 0–14 ticks at random.
		/// </summary>
		private void CreateBigExplosion(Destructable destructable, double x, double y, double scale)
		{
			Random random = Common.Random;
			CreateDebris(destructable, x, y);

			CreateExplosion(x - (10 + random.Next(5)), y - (10 + random.Next(5)), random.Next(15), scale, WeaponType.None);
			CreateExplosion(x + (10 + random.Next(5)), y - (10 + random.Next(5)), random.Next(15), scale, WeaponType.None);
			CreateExplosion(x - (10 + random.Next(5)), y + (10 + random.Next(5)), random.Next(15), scale, WeaponType.None);
			CreateExplosion(x + (10 + random.Next(5)), y + (10 + random.Next(5)), random.Next(15), scale, WeaponType.None);
		}

		/// <summary>
		/// Throws debris pieces from a dying unit onto the overlay. There are 3–5 pieces, or 6–8
		/// for players. Pieces use the unit's "_1_expN" images; a static unit's first piece is its
		/// first child's image, and some pieces are marked to explode on impact.
		/// </summary>
		private void CreateDebris(Destructable destructable, double x, double y)
		{
			if (!(destructable is GameUnit))
			{
				return;
			}

			Debris item;
			GameUnit unit = (GameUnit)destructable;
			int total = 3 + Common.Random.Next(3);
			int index;
			List<string> images = new List<string>();
			bool isMoving = false;
			bool main = false;
			bool explodeOnImpact = false;

			// A player gets three more pieces, all using image 1, each exploding on impact.
			if (destructable is Player)
			{
				total += 3;
			}

			// For a moving unit, the first piece has an even chance of being image 1 and becoming
			// the exploding main piece. The others use images 2 or 3.
			if (unit.MovementType == GameUnitMovementType.Moving)
			{
				isMoving = true;
			}
			else
			{
				// A static unit first sheds its first child, which becomes the main piece that
				// explodes on impact. Its other pieces use images 1 or 2.
				if (unit.ChildUnits.Count > 0)
				{
					images.Add(unit.ChildUnits[0].OriginalImageString);
				}

				isMoving = false;
				explodeOnImpact = true;
				main = true;
			}

			for (int i = 0; i < total; i++)
			{
				if (destructable is Player)
				{
					index = 1;
				}
				else
				{
					if (isMoving)
					{
						if (i == 0 && Common.Random.Next(2) == 0)
						{
							index = 1;
							explodeOnImpact = true;
							main = true;
						}
						else
						{
							index = Common.Random.Next(2) + 2;
						}
					}
					else
					{
						index = Common.Random.Next(2) + 1;
					}
				}

				images.Add(destructable.OriginalImageString + "_1_exp" + index.ToString());
			}

			foreach (string image in images)
			{
				item = new Debris(image, 1, 1);
				// Horizontal jitter of −5 to −1 pixels.
				item.x = x + Common.Random.Next(5) - 5;
				item.y = y;
				// Spin between −10 and +10, and a direction of a quarter of the unit's own heading
				// plus up to ±0.5 random drift.
				item.RotationSpeed = (Common.Random.NextDouble() * 20) - 10.0;
				item.Direction = new Point((destructable.Direction.X * 0.25) + ((Common.Random.NextDouble() * 1.0) - 0.5),
					(destructable.Direction.Y * 0.25) + ((Common.Random.NextDouble() * 1.0) - 0.5));
				item.Speed = new Point(destructable.Speed.X * 2 + Common.Random.NextDouble() * 10, destructable.Speed.Y * 2 + Common.Random.NextDouble() * 10);
				item.RemoveElement += new GameVisualEventHandler(exp_RemoveElement);
				item.CreateExplosion += new EventHandler(debris_CreateExplosion);

				if (destructable is Player)
				{
					item.ExplodeOnImpact = true;
					item.Main = true;
				}

				// The flags are used up by the first piece they apply to, so only one piece gets
				// each.
				if (explodeOnImpact)
				{
					explodeOnImpact = false;
					item.ExplodeOnImpact = true;
				}

				if (main)
				{
					item.Main = true;
					main = false;
				}

				this._overlay.Children.Add(item);
			}
		}

		/// <summary>
		/// Explosion when debris lands. A main piece gets scale 0.6–0.8. Other pieces mostly (6
		/// times in 10) get the small hit-style burst; otherwise they get a tiny large-style blast
		/// moved 16 pixels up and left.
		/// </summary>
		private void debris_CreateExplosion(object sender, EventArgs e)
		{
			Debris debris = (Debris)sender;
			double scale = 0.2 + (Common.Random.NextDouble() * 0.2);
			double x = debris.x;
			double y = debris.y;
			WeaponType type = WeaponType.None;

			if (debris.Main)
			{
				scale += 0.4;
			}
			else
			{
				if (Common.Random.Next(10) <= 5)
				{
					type = WeaponType.MachineGun;
					scale = 1.0;
				}
				else
				{
					x = x - 16;
					y = y - 16;
				}
			}

			CreateExplosion(x, y, 0, scale, type);
		}

		/// <summary>
		/// Adds an explosion animation to the overlay and returns it. Hit-type weapons use the
		/// small half-transparent image at fixed scale 1, centred 8 pixels back. Everything else
		/// uses the large image centred 32 pixels back, with the explosionOffset value as the
		/// second constructor argument.
		/// </summary>
		private Explosion CreateExplosion(double x, double y, int wait, double scale, WeaponType type)
		{
			Explosion item;
			string image = "exp";
			int explosionOffset = 16;
			int offset = 32;
			double opacity = 1.0;

			switch (type)
			{
				case WeaponType.CannonShell:
				case WeaponType.BigCannonShell:
				case WeaponType.MachineGun:
                case WeaponType.Laser:
                case WeaponType.Plasma:
                case WeaponType.AntiAir:
					image = "exp2";
					explosionOffset = 4;
					offset = 8;
					scale = 1.0;
					opacity = 0.5;
					break;
			}

			item = new Explosion("../images/" + image, explosionOffset, 1);
			item.Opacity = opacity;
			item.ScaleTransform.ScaleX = scale;
			item.ScaleTransform.ScaleY = scale;
			item.x = x - offset;
			item.y = y - offset;

			// Larger blasts move right and down by 10 per unit of scale; scale 2.5 moves 25
			// pixels.
			if (scale > 1)
			{
				item.x += 10 * scale;
				item.y += 10 * scale;
			}

			item.Wait = wait;
			item.RemoveElement += new GameVisualEventHandler(exp_RemoveElement);
			this._overlay.Children.Add(item);
			return item;
		}

		/// <summary>
		/// Shared removal for explosions and debris, both of which live on the overlay.
		/// </summary>
		private void exp_RemoveElement(object sender, GameVisualEventArgs e)
		{
			GameVisual visual = (GameVisual)sender;
			this._overlay.Children.Remove(visual);
		}

		/// <summary>
		/// Runs before each move. It updates the unit's grid claim for the new position, and a unit
		/// touching its target crashes into it: the target takes the unit as a hit and the unit
		/// dies.
		/// </summary>
		private void unit_CanCharacterMove(object sender, GameVisualEventArgs e)
		{
			GameUnit unit = (GameUnit)sender;

			SetGameUnitCellOccupied(unit, e.NewPosition);

			if (unit.Enemy != null && unit.Enemy.HitTest(unit))
			{
                ((Character)unit.Enemy).WeaponHit(unit);
				unit.Died(unit.Enemy);
				SetGameUnitCellEmpty(unit);
				UpdatePanel(_localPlayer, EventArgs.Empty);
			}
		}

		public void MainPage_KeyDown(object sender, KeyEventArgs e)
		{
			if (!_gameOver && !_localPlayer.IsDead)
			{

			}
		}

		public void MainPage_KeyUp(object sender, KeyEventArgs e)
		{
			if (!_gameOver && !_localPlayer.IsDead)
			{

			}
		}

		/// <summary>
		/// Debug view: shows a point image for each entry on the testing layer, replacing what was
		/// there.
		/// </summary>
		private void DrawPoints(List<Point> points)
		{
			this._testing.Children.Clear();
			Image image;

			foreach (Point point in points)
			{
				image = new Image();
				image.Source = new BitmapImage(new Uri("../images/point.png", UriKind.Relative));
				image.Stretch = Stretch.None;

				this._testing.Children.Add(image);
			}
		}

		/// <summary>
		/// Debug view: shades each point of the unit's path with a translucent cyan 32-pixel
		/// square.
		/// </summary>
		private void DrawTarget(GameUnit player)
		{
			_testing.Children.Clear();
			Rectangle item;

			foreach (Point p in player.Path)
			{
				item = new Rectangle()
				{
					Fill = new SolidColorBrush(Color.FromArgb(64, 0, 255, 255)),
					Width = 32,
					Height = 32
				};

				Canvas.SetLeft(item, p.X);
				Canvas.SetTop(item, p.Y);
				_testing.Children.Add(item);
			}
		}

		/// <summary>
		/// Debug view of the grid for columns 0–22 and rows 0–14. Empty cells are green, walls red
		/// and anything else black; each inner panel stacks the 23 columns of one row.
		/// </summary>
		private void ShowPathFindingMap(PathFindingMap map)
		{
			Rectangle square;
			Color color;

			_pathFinding.Children.Clear();
			_pathFinding.Opacity = 0.5;

			for (int j = 0; j < 15; j++)
			{
				StackPanel row = new StackPanel();
				row.Orientation = Orientation.Vertical;

				_pathFinding.Children.Add(row);

				for (int i = 0; i < 23; i++)
				{
					switch (map.Grid[i, j].Type)
					{
						case GridElement.Empty:
							color = Colors.Green;
							break;
						case GridElement.Object:
							color = Colors.Red;
							break;
						default:
							color = Colors.Black;
							break;
					}

					square = new Rectangle()
					{
						Width = 32,
						Height = 32,
						Fill = new SolidColorBrush(color)
					};

					row.Children.Add(square);
				}
			}
		}

		#endregion

		/// <summary>
		/// Calls a public method by name on the object via reflection. It fails if no such public
		/// method exists.
		/// </summary>
		private void InvokeObjectMethod(object instance, string methodName, object[] parameters)
		{
			Type type = instance.GetType();
			MethodInfo method = type.GetMethod(methodName);
			method.Invoke(instance, parameters);
		}

		/// <summary>
		/// Reads a public property by name via reflection. The constructor uses it to fetch the
		/// level control's named layers.
		/// </summary>
		private object GetProperty(object obj, string propertyName)
		{
			Type type = obj.GetType();
			PropertyInfo prop = type.GetProperty(propertyName);
			return prop.GetValue(obj, null);
		}
	}
}
