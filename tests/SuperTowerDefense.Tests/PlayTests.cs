/*
 * Plays the game end to end the way a player would. Each test builds a fresh Game, which starts
 * the app through Plugin, then moves it forward with Tick, Click, Ok, Press and mouse events, and
 * checks named texts, visibilities and money. Private state such as _level, _canPlace, _players
 * and _soundsPlaying is read or changed by reflection, so renaming those fields breaks these
 * tests. The high-score service and the working directory are set up once for the whole run, so a
 * score or a settings file written by one test can still be seen by a later one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SuperTowerDefense.Components;
using Xunit;

namespace SuperTowerDefense.Tests
{
    /// <summary> What a player does, through the game as the host starts and drives it. </summary>
    public class PlayTests
    {
        /// <summary>
        /// Gives an empty array while no table has arrived yet, so WaitFor can poll it safely
        /// before the service answers; otherwise it returns the texts of the TextBlocks in the
        /// first panel of the container.
        /// </summary>
        private static string[] TableRows(Game game)
        {
            var container = game.Named<Grid>("highscoresTableContainer");
            return container.Children.Count == 0 ? new string[0]
                : ((Panel)container.Children[0]).Children.Cast<TextBlock>().Select(t => t.Text).ToArray();
        }

        [Fact]
        public void TitleScreenFadesInTheLogoDropsRocksAndShowsUserAndScores()
        {
            // The random suffix makes the name unique, so the row found later can only come from
            // this test's post to the shared service.
            string user = "dave" + Guid.NewGuid().ToString("N").Substring(0, 4);
            // The form's key is worked out from the score and the name length: the name is "dave"
            // plus 4 characters, 8 in all, so 4200 × 40 = 168000, and shifted right by 3 that is
            // 21000.
            int key = (4200 * (user.Length * 5)) >> 3;
            // Level 2 is the map the start dialog test shows as "Canyon Pass", which is the map
            // name the row is expected to carry.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", user }, { "gamePageID", "580" }, { "score", "4200" }, { "key", key.ToString() }, { "level", "2" } });
            // Result blocks until the post has finished, and EnsureSuccessStatusCode throws on a
            // non-success status, so the score exists before any Game asks for the table.
            new HttpClient().PostAsync(Game.Website + "App_CMS/services/Game.asmx/RegisterHighscore", form).Result.EnsureSuccessStatusCode();

            // Without the "un" init parameter, the login text shows Guest.
            Assert.Equal("Guest", new Game().Named<TextBlock>("userLogin").Text);
            var game = new Game("alice");
            Assert.Equal("alice", game.Named<TextBlock>("userLogin").Text);

            // The logo fade takes exactly 30 frames: after 29 frames it is still partly
            // transparent and no rock has fallen, and the 30th frame brings full opacity, the full
            // bottom scale and the first rock.
            game.Tick(29);
            Assert.True(game.Named<Image>("LogoTopImage").Opacity < 1);
            Assert.Empty(game.Named<Canvas>("RockFalls").Children);
            game.Tick();
            // The precision of 6 digits allows for rounding in the frame-counted storyboard
            // progress.
            Assert.Equal(1, game.Named<Image>("LogoTopImage").Opacity, 6);
            Assert.Equal(1, game.Named<ScaleTransform>("LogoBottomScale").ScaleX, 6);
            var rock = game.Named<Canvas>("RockFalls").Children[0];
            double top = Canvas.GetTop(rock);
            game.Tick();
            // A larger Canvas top means the rock has moved down during that one frame.
            Assert.True(Canvas.GetTop(rock) > top);

            // The table comes back from the HTTP service, so frames run until a row shows the
            // name, the score padded to 8 digits and the map name.
            Assert.True(game.WaitFor(() => TableRows(game).Any(r => r.Contains(user + " 00004200 Canyon Pass"))));
        }

        [Fact]
        public void TheStartDialogNamesTheMapsAndOkLoadsTheChosenOne()
        {
            var game = new Game();
            // These are the same 31 frames that StartMap waits before it clicks the start button.
            game.Tick(31);
            game.Click("startGame");
            var name = game.Named<TextBlock>("MapPreviewName");
            Assert.Equal("Green Valley", name.Text);
            // A press on the right arrow moves to the next map and one on the left arrow moves
            // back; 11 frames let the preview change before its name is read. The test ends on map
            // 2.
            Plugin.MouseDown(game.Named<UIElement>("MapPreviewRight"), new Point());
            game.Tick(11);
            Assert.Equal("Canyon Pass", name.Text);
            Plugin.MouseDown(game.Named<UIElement>("MapPreviewLeft"), new Point());
            game.Tick(11);
            Assert.Equal("Green Valley", name.Text);
            Plugin.MouseDown(game.Named<UIElement>("MapPreviewRight"), new Point());
            game.Tick(11);

            // After OK, a single frame is enough to load the chosen map and show GameRoot.
            game.Ok("startGameDialog");
            game.Tick();
            Assert.Equal(2, game.Level.LevelNo);
            Assert.Equal(Visibility.Visible, game.Named<Grid>("GameRoot").Visibility);
            // On map 2 the player's base stands in grid cell 11,7 and the CPU's in cell 22,14.
            Assert.Equal(new[] { 11, 7 }, new[] { game.Level.LocalPlayer.GridX, game.Level.LocalPlayer.GridY });
            Assert.Equal(new[] { 22, 14 }, new[] { game.Level.LocalEnemy.GridX, game.Level.LocalEnemy.GridY });
            Assert.Equal("$1100", game.Named<TextBlock>("ElementCredits").Text);
            Assert.Equal("00000000", game.Named<TextBlock>("ElementScore").Text);
            Assert.Equal("0", game.Named<TextBlock>("ElementWaveNo").Text);
            Assert.Equal("9.96s", game.Named<TextBlock>("ElementWaveFutureCountdown").Text);
            Assert.Equal(6, game.Named<Canvas>("ElementWaveFuture").Children.Count);
        }

        [Fact]
        public void TowersAreBuiltOnOpenGroundWithMoneyAndEnemiesReroute()
        {
            var game = new Game();
            game.StartMap(1);
            // Build item 0 is the machine gun, which costs $150.
            game.Select(0);
            Assert.Equal("Machine Gun", game.Named<TextBlock>("ElementUnitName").Text);
            Assert.Equal("0.23s", game.Named<TextBlock>("ElementReload").Text);
            Assert.Equal("$150", game.Named<TextBlock>("ElementCost").Text);

            var root = game.Named<UIElement>("GameRoot");
            // The point (165, 69) falls in grid cell 6,3 (floor(165/32)+1, floor(69/32)+1), and
            // the game refuses a tower there.
            Plugin.MouseMove(root, new Point(165, 69));
            Assert.False(game.Field<bool>("_canPlace"));
            // The point (100, 100) is cell 4,4, the same cell Place(4, 4) presses at (112, 112).
            // With 100 the $150 tower can't be paid for; with 1000 it can.
            game.Level.LocalPlayer.Money = 100;
            Plugin.MouseMove(root, new Point(100, 100));
            Assert.False(game.Field<bool>("_canPlace"));
            game.Level.LocalPlayer.Money = 1000;
            Plugin.MouseMove(root, new Point(100, 100));
            Assert.True(game.Field<bool>("_canPlace"));
            // The marker uses the very brush held in the application resources, not a copy of it.
            Assert.Same(Application.Current.Resources["RangerGreen"], game.Field<System.Windows.Shapes.Rectangle>("_toPlaceMarker").Fill);
            Assert.IsType<SolidColorBrush>(Application.Current.Resources["RangerGreen"]);

            GameUnit tower = game.Place(4, 4);
            Assert.NotNull(tower);
            Assert.True(tower.IsShadowEnabled());
            Assert.Equal(GridElement.Destructable, game.Level.PathFindingMap.Get(4, 4).Type);
            // 1000 − 150 = 850, and the credits text follows the new money at once.
            Assert.Equal(850, game.Level.LocalPlayer.Money);
            Assert.Equal("$850", game.Named<TextBlock>("ElementCredits").Text);

            game.Click("ElementSendWaveButton");
            game.Tick(2);
            GameUnit enemy = game.Enemies[0];
            // Grid cells are found as (coordinate + 32) / 32 in integers, which undoes Place's (g
            // − 1) × 32 + 16; for example, 112 gives 144 / 32 = 4. Building on a point the enemy
            // is about to reach must make it find a path without that point, and the path still
            // ends at the base's x.
            Point ahead = enemy.Path[3];
            int gridX = (int)(ahead.X + 32) / 32, gridY = (int)(ahead.Y + 32) / 32;
            Assert.NotNull(game.Place(gridX, gridY));
            Assert.DoesNotContain(ahead, enemy.Path);
            Assert.Equal(game.Level.LocalPlayer.x, enemy.Path.Last().X);
        }

        [Fact]
        public void EveryMapStartsAndItsFirstWaveComesIn()
        {
            // Maps 1 to 5 are each started in a fresh Game, and on each one exactly one unit, a
            // 32-wide bike, is out two frames after the wave is sent.
            for (int map = 1; map <= 5; map++)
            {
                var game = new Game();
                game.StartMap(map);
                Assert.Equal(map, game.Level.LevelNo);
                game.Click("ElementSendWaveButton");
                game.Tick(2);
                GameUnit unit = game.Enemies.Single();
                Assert.Equal("../images/bike1", unit.OriginalImageString);
                Assert.Equal(32, unit.Width);
            }
        }

        [Fact]
        public void TheCpuDeploysWavesAndRepeatsThemHarder()
        {
            var game = new Game();
            game.StartMap(5);
            CpuPlayer cpu = game.Level.LocalEnemy;
            // Map 5 has a list of 55 waves followed by 8 repeats of its last five waves, 95 waves
            // in all.
            Assert.Equal(55 + 5 * 8, cpu.Waves.Count);
            // Wave 68 = 55 + 5·2 + 3 is position 3 of the third repeat, and it is compared with
            // wave 53, position 3 of the last five waves in the list. Likewise wave 69 is compared
            // with wave 54, which is position 4.
            AttackWave original = cpu.Waves[53], copy = cpu.Waves[55 + 5 * 2 + 3];
            Assert.Equal(3, copy.Level);
            Assert.Equal(1.4, copy.SpeedMultiplier, 9);
            Assert.Equal(original.Units.Count + 6, copy.Units.Count);
            Assert.Equal(original.Delay + 120, copy.Delay);
            AttackWave fighters = cpu.Waves[55 + 5 * 2 + 4];
            Assert.Equal(GameUnitType.Fighter, fighters.Units[0].Type);
            Assert.Equal(cpu.Waves[54].Units.Count + 12, fighters.Units.Count);
            Assert.Equal(cpu.Waves[54].Delay + 90, fighters.Delay);

            // The first unit appears exactly when the countdown runs out, and the wave counter
            // then shows 1.
            game.Tick(cpu.TicksUntilNextWave - 1);
            Assert.Empty(game.Enemies);
            game.Tick();
            Assert.Single(game.Enemies);
            Assert.Equal("1", game.Named<TextBlock>("ElementWaveNo").Text);
            // Each later unit of the wave comes out after the first unit's Delay in ticks.
            game.Tick(cpu.Waves[0].Units[0].Delay - 1);
            Assert.Single(game.Enemies);
            game.Tick();
            Assert.Equal(2, game.Enemies.Count);

            int preview = game.Named<Canvas>("ElementWaveFuture").Children.Count;
            // Two units are already out, so count − 2 more units come at Delay ticks each, plus
            // one frame to close the wave. For example, 10 units with Delay 20 need 161 frames.
            // The preview then shows one more wave, and the countdown restarts from wave 1's
            // Delay.
            game.Tick(cpu.Waves[0].Units[0].Delay * (cpu.Waves[0].Units.Count - 2) + 1);
            Assert.Equal(1, cpu.WaveNo);
            Assert.Equal(preview + 1, game.Named<Canvas>("ElementWaveFuture").Children.Count);
            Assert.Equal(cpu.Waves[1].Delay, cpu.TicksUntilNextWave);
            // Sending by hand starts the next wave in the very next frame, without waiting for the
            // countdown.
            game.Click("ElementSendWaveButton");
            game.Tick();
            Assert.Equal("2", game.Named<TextBlock>("ElementWaveNo").Text);
        }

        [Fact]
        public void GroundUnitsWalkAroundWallsAndTowersAirUnitsFlyStraight()
        {
            var game = new Game();
            game.StartMap(1);
            var map = game.Level.PathFindingMap;
            game.Click("ElementSendWaveButton");
            game.Tick();
            GameUnit walker = game.Enemies[0];
            // No point of the walker's path lies on an Object cell, using the same point-to-cell
            // formula as the build test.
            Assert.All(walker.Path, p => Assert.NotEqual(GridElement.Object, map.Get((int)(p.X + 32) / 32, (int)(p.Y + 32) / 32).Type));
            Assert.NotEmpty(map.PathFindingIgnore);
            // The walker is allowed 3000 frames to reach the base; when it gets there it dies and
            // takes the base's HP below 1.
            Assert.True(game.TickUntil(() => walker.IsDead, 3000));
            Assert.True(game.Level.LocalPlayer.HP < 1);

            var air = game.Level.LocalEnemy;
            // These settings set up the first unit of wave index 4 to come out on the next frame.
            // On map 1 that unit flies, so its path is just the base's point.
            air.WaveNo = 4;
            air.UnitNo = 0;
            air.TicksUntilNextWave = 1;
            game.Tick();
            GameUnit glider = game.Enemies.Last();
            Assert.Equal(Targets.Air, glider.GroundAirType);
            Assert.Equal(new[] { new Point(game.Level.LocalPlayer.x, game.Level.LocalPlayer.y) }, glider.Path);

            game = new Game();
            game.StartMap(1);
            map = game.Level.PathFindingMap;
            game.Level.LocalPlayer.Money = 5000;
            game.Select(0);
            // Towers are built only on the border of cells 17–20 × 6–9, 12 cells in all, which
            // costs 12 × 150 = 1800 of the 5000. The inner 2 × 2 cells stay open.
            for (int x = 17; x <= 20; x++)
            {
                for (int y = 6; y <= 9; y++)
                {
                    if (x == 17 || x == 20 || y == 6 || y == 9)
                    {
                        Assert.NotNull(game.Place(x, y));
                    }
                }
            }
            game.Click("ElementSendWaveButton");
            game.Tick();
            GameUnit blocked = game.Enemies.Last();
            // Destructable is the type a placed tower gives its cell, so the new unit's Enemy is
            // expected to be one of the ring's towers.
            Assert.Equal(GridElement.Destructable, map.Get(blocked.Enemy.GridX, blocked.Enemy.GridY).Type);
        }

        [Fact]
        public void TowersTurnFireAndKillForScoreMoneyAndKills()
        {
            var game = new Game();
            game.StartMap(1);
            game.Level.LocalPlayer.Money = 20000;
            // Build item 4 is placed in seven cells of column 3, paid for by the 20000 credits set
            // above.
            game.Select(4);
            var towers = new List<GameUnit>();
            foreach (int y in new[] { 2, 4, 6, 7, 9, 11, 13 })
            {
                towers.Add(game.Place(3, y));
            }
            int money = game.Level.LocalPlayer.Money;
            game.Click("ElementSendWaveButton");
            // Each stage gets its own frame limit: first a turret turns, then bullets are updated,
            // then a kill adds to the score and money and counts on a tower.
            Assert.True(game.TickUntil(() => towers.Any(t => t.ChildUnits[0].Rotation != 0), 600));
            Assert.True(game.TickUntil(() => Common.BulletsUpdated > 0, 600));
            Assert.True(game.TickUntil(() => game.Level.LocalPlayer.Score > 0, 3000));
            Assert.True(game.Level.LocalPlayer.Money > money);
            Assert.True(towers.Sum(t => t.Kills) >= 1);
        }

        [Fact]
        public void APlacedTowerIsSelectedUpgradedRepairedAndSold()
        {
            var game = new Game();
            game.StartMap(1);
            game.Select(0);
            GameUnit tower = game.Place(4, 4);
            // The point (100, 100) is cell 4,4, so this press selects the tower just built there.
            game.Press(100, 100);
            Assert.Equal(Visibility.Visible, game.Named<Grid>("ElementUnitViewStats").Visibility);
            Assert.Equal("0.23s", game.Named<TextBlock>("ElementViewReload").Text);
            Assert.Equal("100/100", game.Named<TextBlock>("ElementViewHealth").Text);
            // The sale value is half of the $150 cost, and Repair is disabled while health is
            // full.
            Assert.Equal("Sell $75", game.Named<TextBlock>("ElementSaleValue").Text);
            Assert.False(game.Named<Button>("ElementRepairButton").IsEnabled);

            game.Click("ElementUpgradeButton");
            Assert.Equal(1, tower.Level);
            Assert.Equal("200/200", game.Named<TextBlock>("ElementViewHealth").Text);
            // The upgrade lowers money from 850 to 775, so it costs 75.
            Assert.Equal(775, game.Level.LocalPlayer.Money);

            tower.HP = 1.5;
            game.Press(100, 100);
            game.Press(100, 100);
            game.Click("ElementRepairButton");
            Assert.Equal(2, tower.HP);
            // The repair brings HP from 1.5 up to 2, and money falls from 775 to 738, a cost of
            // 37.
            Assert.Equal(738, game.Level.LocalPlayer.Money);

            game.Click("ElementSellButton");
            // Selling gives back 75 (738 + 75 = 813), empties the cell and hides the unit view.
            Assert.Equal(813, game.Level.LocalPlayer.Money);
            Assert.Equal(GridElement.Empty, game.Level.PathFindingMap.Get(4, 4).Type);
            Assert.Equal(Visibility.Collapsed, game.Named<Grid>("ElementUnitViewStats").Visibility);
        }

        [Fact]
        public void TheGameMenuPausesContinuesHelpsAndQuits()
        {
            var game = new Game();
            game.StartMap(1);
            game.Click("ElementGameMenuButton");
            Assert.True(game.Level.Paused);
            int countdown = game.Level.LocalEnemy.TicksUntilNextWave;
            // While paused, frames don't move the wave countdown at all.
            game.Tick(10);
            Assert.Equal(countdown, game.Level.LocalEnemy.TicksUntilNextWave);
            game.Click("continueGame");
            Assert.False(game.Level.Paused);
            Assert.Equal(Visibility.Collapsed, game.Named<Liquid.Dialog>("gameMenuDialog").Visibility);

            game.Click("ElementGameMenuButton");
            game.Click("helpGame");
            // The help dialog keeps the game paused until its OK is pressed.
            Assert.Equal(Visibility.Visible, game.Named<Liquid.Dialog>("helpDialog").Visibility);
            Assert.True(game.Level.Paused);
            game.Ok("helpDialog");
            Assert.False(game.Level.Paused);

            game.Click("ElementGameMenuButton");
            game.Click("quitGame");
            Assert.Equal(Visibility.Collapsed, game.Named<Grid>("GameRoot").Visibility);
            Assert.Equal(Visibility.Visible, game.Named<Grid>("GameFront").Visibility);
            // After quitting, the title fades back in over 15 frames, reaching full opacity.
            game.Tick(15);
            Assert.Equal(1, game.Named<Grid>("GameFront").Opacity, 6);
        }

        private static void LoseTheBase(Game game)
        {
            // With the base's HP this low, the first unit that arrives kills it.
            game.Level.LocalPlayer.HP = 0.0001;
            game.Click("ElementSendWaveButton");
            Assert.True(game.TickUntil(() => game.Level.LocalPlayer.IsDead, 3000));
            // The game-over screen appears exactly 150 frames after the base dies: it is still
            // hidden after 149 and visible after the 150th. It names the wave number that is being
            // shown.
            game.Tick(149);
            Assert.Equal(Visibility.Collapsed, game.Named<Grid>("gameOver").Visibility);
            game.Tick();
            Assert.Equal(Visibility.Visible, game.Named<Grid>("gameOver").Visibility);
            Assert.Equal("YOU REACHED WAVE " + game.Named<TextBlock>("ElementWaveNo").Text, game.Named<TextBlock>("yourWaveNo").Text);
        }

        [Fact]
        public void WhenTheBaseFallsALoggedInScoreIsSavedAndShown()
        {
            string user = "carol" + Guid.NewGuid().ToString("N").Substring(0, 4);
            var game = new Game(user);
            // The title's own table comes in first, so it cannot land after the saved score's answer.
            Assert.True(game.WaitFor(() => game.Named<Grid>("highscoresTableContainer").Children.Count > 0));
            game.StartMap(1);
            // A fixed score gives a row that can be predicted: 1234 shown with 8 digits, then the
            // name of map 1.
            game.Level.LocalPlayer.Score = 1234;
            LoseTheBase(game);
            Assert.True(game.WaitFor(() => TableRows(game).Any(r => r.Contains(user + " 00001234 Green Valley"))));

            // For a logged-in user, the game-over button leads to the high-score panel, and
            // submitting it returns to the title.
            game.Click("gameoverButton");
            Assert.Equal(Visibility.Visible, game.Named<Grid>("youHaveAHighScore").Visibility);
            Assert.Equal("00001234", game.Named<TextBlock>("yourHighScore").Text);
            game.Click("highscoreSubmitButton");
            Assert.Equal(Visibility.Visible, game.Named<Grid>("GameFront").Visibility);
        }

        [Fact]
        public void AGuestIsAskedToLogInAndGoesBackToTheTitle()
        {
            var game = new Game();
            game.StartMap(1);
            LoseTheBase(game);
            // For a guest, the button opens the finish popup instead, and its OK goes back to the
            // title.
            game.Click("gameoverButton");
            Assert.Equal(Visibility.Visible, game.Named<Liquid.Dialog>("FinishPopup").Visibility);
            Assert.Equal("Please login to save your scores, thanks for playing!", game.Named<TextBlock>("gameOverPopupMessage").Text);
            game.Ok("FinishPopup");
            Assert.Equal(Visibility.Visible, game.Named<Grid>("GameFront").Visibility);
            Assert.Equal(Visibility.Collapsed, game.Named<Grid>("gameOver").Visibility);
        }

        [Fact]
        public void BeatingEveryWaveEndsTheGameWon()
        {
            var game = new Game();
            game.StartMap(1);
            CpuPlayer cpu = game.Level.LocalEnemy;
            // Only the first wave is kept, so its units are the last enemies of the game.
            cpu.Waves.RemoveRange(1, cpu.Waves.Count - 1);
            // As a map whose CPU row comes before the base's would order them.
            ((List<Player>)typeof(Level).GetField("_players", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.Level)).Reverse();
            game.Click("ElementSendWaveButton");
            // WaveNo reaching 1 means the single wave has been deployed in full, with no enemies
            // left to come.
            Assert.True(game.TickUntil(() => cpu.WaveNo == 1));
            foreach (var enemy in game.Enemies.ToArray())
            {
                Assert.False(game.Level.IsGameOver);
                // The game stays running until the last of these units dies.
                enemy.Died(game.Level.LocalPlayer);
            }
            Assert.True(game.Level.IsGameOver);
            // These are the same 150 frames as on a loss before the game-over screen shows, this
            // time with PlayerWon set.
            game.Tick(150);
            Assert.True(game.Level.PlayerWon);
            Assert.Equal(Visibility.Visible, game.Named<Grid>("gameOver").Visibility);
        }

        [Fact]
        public void MoreGamesNavigatesToTheGamesPage()
        {
            var game = new Game();
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // This host writes navigations to the console as "navigate: " followed by the address.
            // The console is put back in the finally block, so later output is not captured even
            // if the click throws.
            Console.SetOut(output);
            try
            {
                game.Click("moreGames");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("navigate: http://www.games.example/games.aspx", output.ToString().Trim());
        }

        [Fact]
        public void MusicPlaysOnTitleAndInGameAndSoundsFreeTheirSlots()
        {
            var game = new Game();
            var gameMusic = game.Named<MediaElement>("ElementGameMusic");
            var frontMusic = game.Named<MediaElement>("ElementFrontMusic");
            int frontEnds = 0, gameEnds = 0;
            frontMusic.MediaEnded += (sender, e) => frontEnds++;
            gameMusic.MediaEnded += (sender, e) => gameEnds++;
            game.Tick(5);
            // In this host the title music ends and restarts at least twice in 5 frames, which the
            // test takes as proof that it loops.
            Assert.True(frontEnds >= 2, "the title music plays and loops");

            game.StartMap(1);
            double front = frontMusic.Volume;
            game.Tick(20);
            Assert.Equal(0.22, gameMusic.Volume, 6);
            // During the 20 frames the title music loses 0.2 of its volume while the game music
            // rises, reaching 0.5 by 100 frames later.
            Assert.Equal(front - 0.2, frontMusic.Volume, 6);
            game.Tick(100);
            Assert.Equal(0.5, gameMusic.Volume, 6);
            int ends = gameEnds;
            frontEnds = 0;
            game.Tick(5);
            Assert.True(gameEnds >= ends + 2, "the game music loops");
            // While a map is running, only the game music loops; the title music produces no more
            // ends.
            Assert.Equal(0, frontEnds);

            var sounds = game.Named<Canvas>("ElementSounds");
            var playing = (Dictionary<string, int>)typeof(Level).GetField("_soundsPlaying", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.Level);
            int before = sounds.Children.Count;
            for (int i = 0; i < 6; i++)
            {
                game.Level.PlaySound(SoundType.Hit, "test.mp3");
            }
            // Six plays of the same sound add only 4 elements.
            Assert.Equal(before + 4, sounds.Children.Count);
            game.Tick(2);
            // After two frames the finished plays have freed their slots, so the count for the
            // name is back to 0. A new play counts 1 without adding an element.
            Assert.Equal(0, playing["test.mp3"]);
            game.Level.PlaySound(SoundType.Hit, "test.mp3");
            Assert.Equal(1, playing["test.mp3"]);
            Assert.Equal(before + 4, sounds.Children.Count);

            game.Click("ElementGameMenuButton");
            game.Click("quitGame");
            // 101 frames after quitting, the game music has stopped and the title music loops
            // again.
            game.Tick(101);
            ends = gameEnds;
            frontEnds = 0;
            game.Tick(5);
            Assert.Equal(ends, gameEnds);
            Assert.True(frontEnds >= 2, "the title music plays again");
        }

        [Fact]
        public void SnowAndVentSmokeMoveEveryTick()
        {
            var game = new Game();
            game.StartMap(3);
            // Map 3's snow flakes move both left and top on every frame.
            var flake = ((Canvas)((FrameworkElement)game.Level.Children[0]).FindName("flakes")).Children[0];
            double left = Canvas.GetLeft(flake), top = Canvas.GetTop(flake);
            game.Tick();
            Assert.NotEqual(left, Canvas.GetLeft(flake));
            Assert.NotEqual(top, Canvas.GetTop(flake));

            game = new Game();
            game.StartMap(5);
            var puff = ((Canvas)((FrameworkElement)game.Level.Children[0]).FindName("flakes")).Children[1];
            double scale = ((ScaleTransform)puff.RenderTransform).ScaleX;
            game.Tick();
            Assert.NotEqual(scale, ((ScaleTransform)puff.RenderTransform).ScaleX);
            // The vent puff's scale changes each frame, and its opacity follows (2 − scale) × 0.5;
            // for example, a scale of 1.2 gives an opacity of 0.4.
            Assert.Equal((2 - ((ScaleTransform)puff.RenderTransform).ScaleX) * 0.5, puff.Opacity, 9);
        }

        [Fact]
        public void FirstPlayAndInstanceIdCarryOverToTheNextStart()
        {
            // The settings file sits in the working directory Game set up. With it deleted, the
            // next start counts as the first play and creates a new GUID instance id.
            File.Delete("isolated-settings.txt");
            new Game();
            Assert.True(Common.IsFirstPlay);
            string id = Common.InstanceID;
            Assert.True(Guid.TryParse(id, out _));

            // Clearing the id in memory shows that the next start reads it back from the settings
            // file, and that start no longer counts as the first play.
            Common.InstanceID = string.Empty;
            new Game();
            Assert.False(Common.IsFirstPlay);
            Assert.Equal(id, Common.InstanceID);
        }
    }
}
