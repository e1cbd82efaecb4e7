/*
 * Factory methods that assemble the players, the placed turrets and the moving units from images
 * and fixed stats. Each turret is a root GameUnit with a child piece that holds the weapon, range
 * and targets. Root is set to the owning player and Owner to the unit that holds the piece. Moving
 * units are single GameUnits whose speed, collision corners, strength, shadow and z-order all come
 * from a few numbers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SuperTowerDefense.Components
{
    public static class Creator
    {
        public static HumanPlayer CreateHumanPlayer()
        {
            HumanPlayer humanPlayer = new HumanPlayer("../images/base2", 1, 1);
            Radar radar = new Radar("../images/radar", 1, 1);

            // The player is its own Root and Owner, so it heads its own unit tree.
            humanPlayer.Root = humanPlayer;
            humanPlayer.Owner = humanPlayer;
            humanPlayer.ShadowOffset = 8;
            humanPlayer.ShadowImage = "../images/base2_shadow_1.png";
            humanPlayer.z = 8;

            radar.Root = humanPlayer;
            radar.Owner = humanPlayer;
            radar.Range = 10;
            radar.x = 16;
            radar.y = 16;
            radar.ShadowOffset = 8;
            radar.ShadowImage = "../images/radar_shadow_1.png";

            // The radar is a child of the player with a range of 10, placed at (16,16).
            humanPlayer.AddChildUnit(radar);
            // The health bar brush comes from the application resource "EnergyBarBlue"; the "as"
            // cast gives null if that resource is not a Brush.
            humanPlayer._health.SetBarBrush(Application.Current.Resources["EnergyBarBlue"] as Brush);
            humanPlayer._health.SetSize(new Size(64, 6));
            return humanPlayer;
        }

        /// <summary>
        /// The CPU player gets only an image, its own Root and Owner, and a z of 8, with no child
        /// units.
        /// </summary>
        public static CpuPlayer CreateCpuPlayer()
        {
            CpuPlayer cpuPlayer = new CpuPlayer("../images/turret1", 1, 1);

            cpuPlayer.Root = cpuPlayer;
            cpuPlayer.Owner = cpuPlayer;
            cpuPlayer.z = 8;
            
            return cpuPlayer;
        }
        #region PlayerUnits
        /// <summary>
        /// The cannon's range is fixed at 150, while the other turrets take theirs from item.Range.
        /// </summary>
        public static GameUnit CreateCannon(Player owner, BuildItem item)
        {
            return CreateStaticUnit(owner, WeaponType.CannonShell, 1, 1, 4, 6, 150, 0, item.Reload, Targets.Ground, 0.04, 1.1);
        }

        public static GameUnit CreateMissileTurret(Player owner, BuildItem item)
        {
            return CreateStaticUnit(owner, WeaponType.Rocket, 2, 3, 4, 6, item.Range, 0, item.Reload, Targets.All, 0.03, 1.2);
        }

        public static GameUnit CreateMachineGun(Player owner, BuildItem item)
        {
            return CreateStaticUnit(owner, WeaponType.MachineGun, 2, 2, 4, 6, item.Range, 0, item.Reload, Targets.All, 0.02, 0.8);
        }

        public static GameUnit CreateBigCannon(Player owner, BuildItem item)
        {
            return CreateStaticUnit(owner, WeaponType.BigCannonShell, 4, 4, 4, 6, item.Range, -8, item.Reload, Targets.Ground, 0.02, 1.3);
        }

        public static GameUnit CreateLaserCannon(Player owner, BuildItem item)
        {
            return CreateStaticUnit(owner, WeaponType.Laser, 5, 5, 4, 6, item.Range, 0, item.Reload, Targets.All, 0.02, 1.1);
        }

        public static GameUnit CreateAntiAir(Player owner, BuildItem item)
        {
            return CreateStaticUnit(owner, WeaponType.AntiAir, 2, 6, 4, 6, item.Range, 0, item.Reload, Targets.Air, 0.03, 0.8);
        }

        public static GameUnit CreatePlasmaCannon(Player owner, BuildItem item)
        {
            return CreateStaticUnit(owner, WeaponType.Plasma, 7, 7, 4, 6, item.Range, 0, item.Reload, Targets.Ground, 0.04, 1);
        }

        /// <summary>
        /// rootNo and pieceNo pick image files, e.g. rootNo 4 and pieceNo 4 give
        /// "../images/turret4" and "../images/turret4b", with shadows "turret4_shadow_1.png" and
        /// "turret4b_shadow_1.png".
        /// </summary>
        public static GameUnit CreateStaticUnit(Player owner, WeaponType weapon, int rootNo, int pieceNo, double rootShadowOffset, double pieceShadowOffset, double range, double pieceOffset, int reload, Targets targets, double defense, double explosionScale)
        {
            GameUnit root = new GameUnit("../images/turret" + rootNo, 1, 1);
            GameUnit piece = new GameUnit("../images/turret" + pieceNo + "b", 1, 1);

            root.Root = owner;
            // The root owns itself and the piece is owned by the root, while Root on both points
            // at the player.
            root.Owner = root;
            root.ShadowOffset = rootShadowOffset;
            root.ShadowImage = "../images/turret" + rootNo + "_shadow_1.png";
            root.ReloadSpeed = reload;
            // Only the root gets Defense, Level and a z of 9. The piece gets the weapon, range and
            // targets.
            root.Defense = defense;
            root.ExplosionScale = explosionScale;
            root.Level = 0;
            root.z = 9;

            piece.Root = owner;
            piece.Owner = root;
            piece.Range = range;
            piece.WeaponType = weapon;
            piece.Targets = targets;
            piece.ShadowOffset = pieceShadowOffset;
            piece.ShadowImage = "../images/turret" + pieceNo + "b_shadow_1.png";
            piece.ReloadSpeed = reload;
            piece.ExplosionScale = explosionScale;
            // The same offset is used for top and left, so a pieceOffset of -8 shifts the piece 8
            // pixels up and 8 to the left inside its parent.
            Canvas.SetTop(piece, pieceOffset);
            Canvas.SetLeft(piece, pieceOffset);

            root.AddChildUnit(piece);
            // The range circle is drawn around the root, sized from the piece's range.
            root.CreateRangeVisual(piece.Range);

            return root;
        }
        #endregion
        #region EnemyUnits
        public static GameUnit CreateTank()
        {
            return CreateMovingUnit("tank", 4, 2, 0.5, Targets.Ground, 0.6, new Rect(3, 2, 26, 28), 1.2);
        }

        public static GameUnit CreateTank2()
        {
            return CreateMovingUnit("tank2", 4, 2, 0.58, Targets.Ground, 0.5, new Rect(3, 2, 26, 28), 1.2);
        }

        public static GameUnit CreateTank3()
        {
            return CreateMovingUnit("tank3", 1, 1, 0.13, Targets.Ground, 0.6, new Rect(0, 2, 16, 22), 1);
        }

        public static GameUnit CreateBuggy1()
        {
            return CreateMovingUnit("buggy1", 1, 1, 0.03, Targets.Ground, 0.6, new Rect(0, 2, 12, 13), 0.8);
        }

        public static GameUnit CreateBuggy2()
        {
            return CreateMovingUnit("buggy2", 1, 1, 0.52, Targets.Ground, 0.5, new Rect(0, 2, 25, 25), 1.3);
        }

        public static GameUnit CreateLauncher1()
        {
            return CreateMovingUnit("launcher1", 1, 1, 0.5, Targets.Ground, 0.6, new Rect(3, 2, 26, 28), 1);
        }

        public static GameUnit CreateMiscUnit1()
        {
            return CreateMovingUnit("misc1", 1, 1, 0.125, Targets.Ground, 0.85, new Rect(0, 2, 13, 18), 0.9);
        }

        public static GameUnit CreateMiscUnit2()
        {
            return CreateMovingUnit("misc2", 1, 1, 0.6, Targets.Ground, 0.5, new Rect(0, 2, 20, 28), 1.1);
        }

        public static GameUnit CreateTrike1()
        {
            return CreateMovingUnit("trike1", 1, 1, 0.0125, Targets.Ground, 1.15, new Rect(3, 2, 26, 28), 0.8);
        }

        public static GameUnit CreateGlider()
        {
            return CreateMovingUnit("plane1", 1, 1, 0.02, Targets.Air, 1, new Rect(3, 2, 26, 28), 0.9);
        }

        public static GameUnit CreateFighter()
        {
            return CreateMovingUnit("plane2", 1, 1, 0.125, Targets.Air, 1.5, new Rect(3, 2, 26, 28), 1.1);
        }

        public static GameUnit CreateBike1()
        {
            return CreateMovingUnit("bike1", 1, 1, 0.009, Targets.Ground, 1.2, new Rect(3, 2, 26, 28), 0.6);
        }

        /// <summary>
        /// frameCount and frameDelay are passed to GameUnit for animation, and the unit loops its
        /// frames.
        /// </summary>
        public static GameUnit CreateMovingUnit(string baseName, int frameCount, int frameDelay, double defense, Targets groundAirType, double speed, Rect collisionPoints, double explosionScale)
        {
            GameUnit unit = new GameUnit("../images/" + baseName, frameCount, frameDelay);

            unit.LoopState = LoopState.Loop;
            unit.MovementType = GameUnitMovementType.Moving;
            unit.WeaponType = WeaponType.MachineGun;
            unit.GroundAirType = groundAirType;
            // The speed value is doubled on both axes, e.g. tank 0.6 gives (1.2, 1.2).
            unit.Speed = new Point(speed * 2, speed * 2);

            // The four collision points are the rectangle's corners, e.g. Rect(3,2,26,28) gives
            // (3,2), (29,2), (3,30) and (29,30).
            unit.CollisionPoints = new Point[4];
            unit.CollisionPoints[0] = new Point(collisionPoints.Left, collisionPoints.Top);
            unit.CollisionPoints[1] = new Point(collisionPoints.Right, collisionPoints.Top);
            unit.CollisionPoints[2] = new Point(collisionPoints.Left, collisionPoints.Bottom);
            unit.CollisionPoints[3] = new Point(collisionPoints.Right, collisionPoints.Bottom);

            unit.Defense = defense;
            // Strength is half of defense, e.g. 0.5 gives 0.25.
            unit.Strength = defense * 0.5;
            // A range of 10000 lets the unit fire at anything on the map.
            unit.Range = 10000;
            // A random bit below 0.01 is added, so explosions of the same unit type differ
            // slightly.
            unit.ExplosionScale = explosionScale + Common.Random.NextDouble() * 0.01;
            // Air units get a larger shadow offset (10 instead of 2), which sets their shadow
            // further off.
            unit.ShadowOffset = groundAirType == Targets.Air ? 10 : 2;
            unit.ShadowImage = "../images/" + baseName + "_shadow_1.png";
            // Air units get a z of 9999, so they draw above ground units at 9 and turrets at 8 or
            // 9.
            unit.z = groundAirType == Targets.Air ? 9999 : 9;

            return unit;
        }
        #endregion
    }
}
