/*
 * Checks the game's rules through its public API: grid path search and line of sight on a
 * PathFindingMap, wave parsing from XML, a CPU player's deployment timing, angle maths, damage and
 * death, and the score from a kill in a running game. Each test builds its own map, player or
 * game, so no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using SuperTowerDefense.Components;
using Xunit;

namespace SuperTowerDefense.Tests
{
    /// <summary> The rules that play rests on. </summary>
    public class RuleTests
    {
        /// <summary>
        /// Only Empty cells start out walkable, so any cell set to another type blocks a search
        /// until its type is added to WalkableTypes.
        /// </summary>
        private static PathFindingMap OpenMap()
        {
            var map = new PathFindingMap();
            map.WalkableTypes.Add(GridElement.Empty);
            return map;
        }

        /// <summary>
        /// FindPath returns the goal cell, or null when no route exists. Passing null through lets
        /// a test assert on the result instead of failing inside GetPath.
        /// </summary>
        private static List<CellRef> Route(CellRef goal)
        {
            return goal == null ? null : goal.GetPath();
        }

        [Fact]
        public void PathSearchGoesAroundWallsAndFailsWhenWalledIn()
        {
            var map = OpenMap();
            // A wall at column 5 over rows 0 to 13 leaves row 14 as the only way across, so the
            // route is forced round the bottom.
            for (int y = 0; y < 14; y++)
            {
                map.Set(5, y, new CellContent(GridElement.Object, null));
            }
            var route = Route(map.FindPath(2, 2, 8, 2));
            Assert.Equal(new[] { 2, 2 }, new[] { route[0].X, route[0].Y });
            Assert.Equal(new[] { 8, 2 }, new[] { route.Last().X, route.Last().Y });
            for (int i = 1; i < route.Count; i++)
            {
                Assert.Equal(1, Math.Abs(route[i].X - route[i - 1].X) + Math.Abs(route[i].Y - route[i - 1].Y));
                Assert.Equal(GridElement.Empty, map.Get(route[i].X, route[i].Y).Type);
            }
            Assert.Contains(route, c => c.X == 5 && c.Y == 14);
            // Going from (2,2) down to row 14 takes 12 steps, across from column 2 to 8 takes 6,
            // and back up to row 2 takes 12, so there are 30 moves.
            Assert.Equal(12 + 6 + 12, route.Count - 1);

            // A Destructable cell in the gap closes the only opening while Destructable is not
            // walkable.
            map.Set(5, 14, new CellContent(GridElement.Destructable, null));
            Assert.Null(map.FindPath(2, 2, 8, 2));
            map.WalkableTypes.Add(GridElement.Destructable);
            Assert.NotNull(map.FindPath(2, 2, 8, 2));
            // A path is still found when the goal (5,3) is itself an Object cell.
            Assert.NotNull(map.FindPath(2, 2, 5, 3));
            // Cells at column -1 and column 23 read as Object.
            Assert.Equal(GridElement.Object, map.Get(-1, 3).Type);
            Assert.Equal(GridElement.Object, map.Get(23, 3).Type);
        }

        [Fact]
        public void TheIgnoreListSendsSearchesOtherWaysUnlessTurnedOff()
        {
            var map = OpenMap();
            var straight = Route(map.FindPath(2, 5, 8, 5));
            Assert.All(straight, c => Assert.Equal(5, c.Y));

            // Only the inner cells of the straight route are ignored, so the search must leave row
            // 5 between the ends.
            map.PathFindingIgnore.AddRange(straight.Skip(1).Take(straight.Count - 2));
            var other = Route(map.FindPath(2, 5, 8, 5));
            Assert.DoesNotContain(other.Skip(1).Take(other.Count - 2), c => c.Y == 5);
            // The false argument stops the search from using the ignore list, so the route is as
            // short as the straight one again.
            Assert.Equal(straight.Count - 1, Route(map.FindPath(2, 5, 8, 5, false)).Count - 1);

            for (int x = 0; x < PathFindingMap.Columns; x++)
            {
                map.PathFindingIgnore.Add(new CellRef(x, 7));
            }
            // Ignoring all of row 7 cuts row 5 off from row 9 unless the ignore list is turned
            // off.
            Assert.Null(map.FindPath(2, 5, 2, 9));
            Assert.NotNull(map.FindPath(2, 5, 2, 9, false));
        }

        [Fact]
        public void LineOfSightIsCutOnlyByObjects()
        {
            var map = OpenMap();
            // A Destructable cell on the diagonal does not block sight; only an Object cell at
            // (5,5) does.
            map.Set(5, 5, new CellContent(GridElement.Destructable, null));
            Assert.True(map.TestLOS(2, 2, 8, 8));
            map.Set(5, 5, new CellContent(GridElement.Object, null));
            Assert.False(map.TestLOS(2, 2, 8, 8));
            Assert.False(map.TestLOS(8, 8, 2, 2));
            Assert.True(map.TestLOS(2, 3, 8, 3));
            // A line that starts on the Object cell is not blocked by it.
            Assert.True(map.TestLOS(5, 5, 8, 8));
        }

        private static AttackWave ReadWave(string xml)
        {
            // The trailing Next element lets the check below confirm that reading a wave stops
            // inside the document rather than running off its end.
            var reader = XmlReader.Create(new StringReader("<Level>\n" + xml + "\n<Next />\n</Level>"));
            reader.ReadToFollowing("Wave");
            var wave = new AttackWave(reader);
            Assert.True(reader.ReadState == ReadState.Interactive);
            return wave;
        }

        [Fact]
        public void WavesAreReadInTheirTypeUnitAndLoopForms()
        {
            // Delay 300 becomes 150 and UnitDelay 61 becomes 30, so the values are halved and
            // rounded down. The start lists 1,2 and 3,4 are used in turn over the 5 units.
            AttackWave typed = ReadWave("<Wave Type=\"tank1\" Count=\"5\" UnitDelay=\"61\" Delay=\"300\" StartGridX=\"1,2\" StartGridY=\"3,4\" />");
            Assert.Equal(150, typed.Delay);
            Assert.Equal(new[] { 400, 100 }, new[] { typed.UnitScore, typed.UnitMoney });
            Assert.Equal(5, typed.Units.Count);
            Assert.All(typed.Units, u => Assert.Equal(GameUnitType.Tank1, u.Type));
            Assert.All(typed.Units, u => Assert.Equal(30, u.Delay));
            Assert.Equal(new[] { 1, 2, 1, 2, 1 }, typed.Units.Select(u => u.StartGridX));
            Assert.Equal(new[] { 3, 4, 3, 4, 3 }, typed.Units.Select(u => u.StartGridY));

            // In the Unit form, each unit's own start cell takes the place of the wave's, and its
            // Delay is halved as well (20 to 10, 41 to 20).
            var reader = XmlReader.Create(new StringReader("<Level>\n<Wave Delay=\"100\" StartGridX=\"1\" StartGridY=\"1\">\n<Unit Type=\"Glider\" Delay=\"20\" StartGridX=\"4\" StartGridY=\"0\" />\n<Unit Type=\"Bike1\" Delay=\"41\" StartGridX=\"0\" StartGridY=\"6\" />\n</Wave>\n<Next />\n</Level>"));
            reader.ReadToFollowing("Wave");
            var units = new AttackWave(reader);
            Assert.Equal(new[] { GameUnitType.Glider, GameUnitType.Bike1 }, units.Units.Select(u => u.Type));
            Assert.Equal(new[] { 10, 20 }, units.Units.Select(u => u.Delay));
            Assert.Equal(new[] { 4, 0 }, units.Units.Select(u => u.StartGridX));
            // After the constructor, one Read reaches Next, so the reader is left at the end of
            // the Wave element.
            reader.Read();
            Assert.Equal("Next", reader.Name);

            // A Loop wave has no units.
            AttackWave loop = ReadWave("<Wave Loop=\"-3\" />");
            Assert.Equal(-3, loop.Loop);
            Assert.Empty(loop.Units);
            // An unknown unit type makes reading fail with ArgumentException.
            Assert.Throws<ArgumentException>(() => ReadWave("<Wave Type=\"Submarine\" Count=\"1\" UnitDelay=\"1\" Delay=\"1\" StartGridX=\"1\" StartGridY=\"1\" />"));
        }

        [Fact]
        public void APlayerDeploysEachUnitAfterItsWavesDelays()
        {
            var player = new CpuPlayer("", 0, 0);
            var log = new List<string>();
            int tick = 0;
            player.DeployUnit += (s, e) => log.Add(tick + ":deploy " + player.WaveNo + "." + player.UnitNo);
            player.NewWave += (s, e) => log.Add(tick + ":wave " + player.WaveNo);
            player.Waves.Add(new AttackWave() { Delay = 3, Units = { new WaveUnit(GameUnitType.Bike1, 2, 0, 0), new WaveUnit(GameUnitType.Bike1, 9, 0, 0) } });
            player.Waves.Add(new AttackWave() { Delay = 4, Units = { new WaveUnit(GameUnitType.Tank1, 1, 0, 0) } });
            // With the countdown at 3, the first unit deploys at tick 3. The second unit's delay
            // of 9 gives tick 12. Wave 1 starts one tick later at 13, and its Delay of 4 puts its
            // unit at 17. Wave 2 then starts at 18.
            player.TicksUntilNextWave = 3;
            for (tick = 1; tick <= 18; tick++)
            {
                player.UpdateUnitDeployments();
            }
            Assert.Equal(new[] { "3:deploy 0.0", "12:deploy 0.1", "13:wave 1", "17:deploy 1.0", "18:wave 2" }, log.Take(5));
            Assert.Equal(0, player.TicksUntilNextWave);
        }

        [Fact]
        public void AnglesAreClockwiseFromUpAndDifferencesAreSigned()
        {
            var origin = new Point(10, 10);
            // An angle of 0 points up (toward smaller y) and 90 points toward larger x, so angles
            // turn clockwise.
            Assert.Equal(0, Common.CalculateAngle(origin, new Point(10, 0)), 9);
            Assert.Equal(90, Common.CalculateAngle(origin, new Point(20, 10)), 9);
            Assert.Equal(180, Common.CalculateAngle(origin, new Point(10, 20)), 9);
            Assert.Equal(270, Common.CalculateAngle(origin, new Point(0, 10)), 9);
            Assert.Equal(270, Common.NormalizeAngle(-90), 9);
            // The difference is the signed shortest turn from the first angle to the second: 350
            // to 10 is +20 and 10 to 350 is -20.
            Assert.Equal(20, Common.CalculateDifferenceBetweenAngles(350, 10), 9);
            Assert.Equal(-20, Common.CalculateDifferenceBetweenAngles(10, 350), 9);
            Assert.Equal(-90, Common.CalculateDifferenceBetweenAngles(90, 0), 9);

            // A rotation of 90 turns the up vector (0,-1) to face the same way as the direction
            // from the origin to (20,10).
            var visual = new GameVisual("", 0, 0) { Rotation = Common.CalculateAngle(origin, new Point(20, 10)) };
            Point facing = visual.GetDirection(new Point(0, -1));
            Point toward = Common.GetDirectionBetweenPoints(origin, new Point(20, 10));
            Assert.Equal(toward.X, facing.X, 6);
            Assert.Equal(toward.Y, facing.Y, 6);
            Assert.Equal(50, Common.GetDistanceValue(1, 1, 4, 3));

            // With a field of view of pi/2, M22 is cot(pi/4), which is 1. M11 divides this by the
            // aspect ratio 2, giving 0.5.
            var projection = MatrixUtility.CreateProjection(Math.PI / 2, 2, 1, 100);
            Assert.Equal(0.5, projection.M11, 9);
            Assert.Equal(1, projection.M22, 9);
        }

        [Fact]
        public void DefenseStopsItsShareOfAHitAndTheLastHitKillsOnce()
        {
            GameUnit tank = Creator.CreateTank();
            var deaths = new List<object>();
            tank.CharacterDied += (s, e) => deaths.Add(e.Source);
            var bullet = new Bullet("", 0, 0) { Strength = 0.5 };
            tank.WeaponHit(bullet);
            // Half of the bullet's 0.5 strength gets through, so HP falls from 1 to 0.75.
            Assert.Equal(1 - 0.5 * (1 - 0.5), tank.HP, 9);
            Assert.Empty(deaths);

            GameUnit crasher = Creator.CreateTank2();
            // A unit can be the source of a hit. At strength 2 it kills the tank and is the source
            // reported in the death event.
            crasher.Strength = 2;
            tank.WeaponHit(crasher);
            Assert.True(tank.IsDead);
            Assert.Equal(new object[] { crasher }, deaths);
            // Hitting a dead unit again does not raise CharacterDied a second time.
            tank.WeaponHit(bullet);
            Assert.Single(deaths);

            var human = new HumanPlayer("", 0, 0) { HP = 0.5 };
            // Recovery raises HP when it is below 1 and leaves it at 1 once full.
            human.UpdateEnergyRecovery();
            Assert.True(human.HP > 0.5);
            human.HP = 1;
            human.UpdateEnergyRecovery();
            Assert.Equal(1, human.HP);
        }

        [Fact]
        public void AKillScoresTheUnitsValuePlusATenthOfItsDistanceFromTheBase()
        {
            var game = new Game();
            game.StartMap(1);
            game.Select(0);
            GameUnit tower = game.Place(4, 4);
            // After the wave is sent, 20 ticks give the first enemy time to appear in
            // game.Enemies.
            game.Click("ElementSendWaveButton");
            game.Tick(20);
            GameUnit enemy = game.Enemies[0];
            Player human = game.Level.LocalPlayer;
            int score = human.Score, money = human.Money;
            double distance = Common.GetDistanceBetweenPoints(enemy.x, enemy.y, human.x, human.y);
            // The bullet's owner is the tower's child unit, yet the kill is counted on the tower
            // itself.
            enemy.WeaponHit(new Bullet("", 0, 0) { Strength = 100, Owner = tower.ChildUnits[0] });
            // The score rises by the unit's Value plus a tenth of its distance from the player,
            // cut to an int. For example, at distance 57 that adds 5.
            Assert.Equal(score + enemy.Value + (int)(distance * 0.1), human.Score);
            Assert.Equal(money + enemy.Money, human.Money);
            Assert.Equal(200, enemy.Value);
            Assert.Equal(1, tower.Kills);
            Assert.DoesNotContain(enemy, game.Enemies);
            var overlay = (System.Windows.Controls.Canvas)((FrameworkElement)game.Level.Children[0]).FindName("overlay");
            Assert.Contains(overlay.Children, c => c is Explosion);
            Assert.Contains(overlay.Children, c => c is Debris);
            // The explosion and debris remove themselves from the overlay within 200 ticks.
            Assert.True(game.TickUntil(() => !overlay.Children.Any(c => c is Explosion || c is Debris), 200));

            // Adding 49 kills makes 50 in all, and the tower is still at level 1.
            for (int i = 1; i < 50; i++)
            {
                tower.AddKill();
            }
            Assert.Equal(1, tower.Level);
        }
    }
}
