/*
 * Runs the game's single page: the front screen (logo, falling rocks, map chooser, highscore
 * table) and the in-game view built around a Level. A per-frame Rendering handler, OnTick,
 * advances the level, the help bubble, the wave preview strip, the map carousel, the rocks and the
 * music fades, so most animation here is driven by tick counters rather than timers. Mouse
 * handlers turn the cursor position into a 32-pixel grid cell to preview, place, select, upgrade,
 * repair or sell units, with every cost checked against the local player's money. Starting a game
 * builds a Level from the chosen map, wires its events and key handlers and swaps the music;
 * ending one returns to the front screen. Highscores and game plays are posted to a web service,
 * and each highscore reply rebuilds the table.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SuperTowerDefense.Components;
using Liquid.Components;
using System.Xml;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace SuperTowerDefense
{
    public partial class MainPage : UserControl
    {
		#region Variables

		/// <summary>
		/// The running level; null until the first game starts, and replaced by OnGameStart. Most
		/// handlers return early while it is null.
		/// </summary>
		private Level _level;
        /// <summary>
        /// Blur applied to the level when the game ends, so the game-over overlay stands out.
        /// </summary>
        private BlurEffect _levelBlur;
        private List<Highscore> _highscores = new List<Highscore>();
        /// <summary>
        /// One-based level number chosen in the start dialog (selected map index plus one);
        /// OnGameStart falls back to level 1 for any other value.
        /// </summary>
        private int _currentLevelNumber;
        private HumanPlayer _currentPlayer;

        private bool _shownNotLoggedInDialog = false;

        /// <summary>
        /// Ticks remaining in the game music fade-out; volume drops 0.01 on each tick while this
        /// stays positive.
        /// </summary>
        private int _fadeoutTimer = 0;
        /// <summary>
        /// Ticks remaining in the game music fade-in, counted down by UpdateMusic.
        /// </summary>
        private int _gameMusicFadeinTimer = 0;
        /// <summary>
        /// Ticks remaining in the front-screen music fade-out.
        /// </summary>
        private int _frontMusicFadeoutTimer = 0;
        private MusicState _gameMusicState = MusicState.Stopped;
        private MusicState _frontMusicState = MusicState.Playing;
        /// <summary>
        /// Target volume for fade-ins and for restarting the front music, read from the game music
        /// element at the end of the constructor, before any fade changes it.
        /// </summary>
        private double _defaultVolume;

        private Highscores highscoresTable;

        /// <summary>
        /// Build panel item currently selected; clicking it again deselects it.
        /// </summary>
        private SelectorItem _selected;
        /// <summary>
        /// Unit instance that follows the cursor as a placement preview; it is added to GameRoot
        /// while a build item is selected and removed on placement or deselection.
        /// </summary>
        private GameUnit _toPlace = null;
        /// <summary>
        /// 32x32 square snapped to the grid cell under the cursor, coloured green or red to show
        /// whether placement is allowed.
        /// </summary>
        private Rectangle _toPlaceMarker;
        /// <summary>
        /// Falling rock decorations on the loading screen, advanced every tick by OnTick.
        /// </summary>
        private readonly List<WeatherElement> _rockElements = new List<WeatherElement>();

        /// <summary>
        /// Build item matching _toPlace; its cost is charged when the unit is placed.
        /// </summary>
        private BuildItem _toBuild;

        /// <summary>
        /// Set by UpdateItemPlaceIcons on each mouse move; a click only places a unit while this is
        /// true.
        /// </summary>
        private bool _canPlace = false;
        /// <summary>
        /// Placed unit whose stats are shown in the details panel, with its range drawn.
        /// </summary>
        private GameUnit _selectedUnit;
        /// <summary>
        /// Static unit in the grid cell under the cursor, or null; a click selects it instead of
        /// placing.
        /// </summary>
        private GameUnit _unitUnderCursor;

        /// <summary>
        /// Ticks until another game play may be recorded; RecordGamePlay sets it to 200 and OnTick
        /// counts it down.
        /// </summary>
        private int _ticksSinceLastRecordGameStart = 0;

        /// <summary>
        /// Per-tick change of help bubble opacity: positive fades in, negative fades out, zero
        /// holds.
        /// </summary>
        private double _bubbleFadeDirection = 0;
        /// <summary>
        /// Which help text SetupBubble shows; 0 to 2 are real bubbles, any other value hides the
        /// bubble for good.
        /// </summary>
        private int _bubbleIndex = 0;
        /// <summary>
        /// Once true, help bubbles are never shown again for the life of the page, even in later
        /// games.
        /// </summary>
        private bool _helpShown = false;
        /// <summary>
        /// Ticks a fully visible bubble stays up before it starts fading out.
        /// </summary>
        private int _ticksTillBubbleFadeout = 0;

        /// <summary>
        /// Zero-based index of the map shown in the start dialog carousel, kept between 0 and 4 by
        /// the arrow handlers.
        /// </summary>
        private int _selectedMap = 0;
        /// <summary>
        /// Current horizontal offset of the map preview strip; each map is 161 pixels wide.
        /// </summary>
        private double _mapMoveX = 0;
        /// <summary>
        /// Carousel motion: -1 slides toward the next map, +1 toward the previous one, 0 means idle
        /// and arrow clicks are accepted.
        /// </summary>
        private double _mapMoveDirection = 0;
        /// <summary>
        /// Offset at which the current slide stops and the selected map index changes.
        /// </summary>
        private double _mapMoveStopX = 0;

        #endregion

		#region Constructor

		/// <summary>
		/// Sets up the page: loads highscores, creates the placement marker, hooks the per-frame
		/// loop and input, starts the logo fade, resolves the username and prepares music and
		/// stored settings.
		/// </summary>
		public MainPage()
        {
            InitializeComponent();
            // Highscores are requested first; the reply arrives asynchronously and fills the table
            // later.
            LoadHighscores();

            // The marker matches the 32-pixel grid cell and is positioned by Margin, which is why
            // it aligns to the top-left.
            _toPlaceMarker = new Rectangle() { StrokeThickness = 1, Visibility = Visibility.Collapsed, Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };

            //Set up the game loop
            CompositionTarget.Rendering += new EventHandler(this.CompositionTarget_Rendering);
            // The logo animation's Completed event is wired further down; it still fires, because
            // the storyboard completes on a later frame.
            BeginFadeLogoIn();

            // A non-empty "un" application resource becomes the logged-in username; otherwise
            // Common.Username keeps its existing value.
            if (Application.Current.Resources.Contains("un") && Application.Current.Resources["un"].ToString().Length > 0)
            {
                Common.Username = Application.Current.Resources["un"].ToString();
            }

            if (Common.Username.Length > 0)
            {
                userLogin.Text = Common.Username;
            }
            else
            {
                // An empty username is shown as a guest, and highscore saving is skipped later for
                // such players.
                userLogin.Text = "Guest";
            }

            GameRoot.MouseLeave += new MouseEventHandler(this.GameRoot_MouseLeave);
            GameRoot.MouseMove += new MouseEventHandler(this.GameRoot_MouseMove);
            GameRoot.MouseLeftButtonDown += new MouseButtonEventHandler(this.GameRoot_MouseLeftButtonDown);
            
            FadeLogoIn.Completed += new EventHandler(this.FadeLogoIn_Completed);
            FadeGameIn.Completed += new EventHandler(this.FadeGameIn_Completed);

            // The dialogs get OK buttons styled with white 16pt Arial text.
            this.startGameDialog.OkButtonContent = CreateDialogButtonContent("OK");
            this.helpDialog.OkButtonContent = CreateDialogButtonContent("OK");
            this.FinishPopup.OkButtonContent = CreateDialogButtonContent("OK");

            ElementGameMusic.Source = new Uri(Common.MusicWebsiteURL + "music/GT25-TheRattler-AComposer.mp3", UriKind.Absolute);
            ElementGameMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);

            ElementFrontMusic.Source = new Uri(Common.MusicWebsiteURL + "music/OS02-Funkabotit-BComposer.mp3", UriKind.Absolute);
            // The front music reuses the game music end handler, which restarts whichever element
            // raised the event, so both tracks loop.
            ElementFrontMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);
            ElementFrontMusic.MediaOpened += new RoutedEventHandler(ElementFrontMusic_MediaOpened);

            // First play is true only when the stored flag does not exist yet; it is written
            // straight away, so every later launch sees false.
            Common.IsFirstPlay = (StorageHandler.Get(StorageHandler.FirstPlay) == null);
            StorageHandler.Set(StorageHandler.FirstPlay, false);

            // A random GUID is stored once as this installation's ID and read back on every launch
            // for game-play records.
            if (StorageHandler.Get(StorageHandler.InstanceIDName) == null)
            {
                //Set an instance ID
                StorageHandler.Set(StorageHandler.InstanceIDName, Guid.NewGuid().ToString());
            }
            if (StorageHandler.Get(StorageHandler.InstanceIDName) != null)
            {
                Common.InstanceID = StorageHandler.Get(StorageHandler.InstanceIDName).ToString();
            }

            // Captured before OnGameStart sets the game music volume to 0 for its fade-in.
            _defaultVolume = ElementGameMusic.Volume;
        }

		#endregion

		#region Private Methods

		/// <summary>
		/// Starts the help sequence at bubble 0, fully transparent so it can fade in; it does
		/// nothing once the help has been shown.
		/// </summary>
		private void ShowFirstHelpBubble()
        {
            if (!_helpShown)
            {
                helpBubble.Opacity = 0;
                helpBubble.Visibility = Visibility.Visible;
                _bubbleIndex = 0;
                SetupBubble();
            }
        }

        /// <summary>
        /// Forces the current bubble to fade out at once: the countdown of 1 expires on the next
        /// tick, and index 20 is past the last bubble, so when the fade reaches zero the increment
        /// lands in the default branch and hides help for good.
        /// </summary>
        private void CloseHelpBubble()
        {
            _ticksTillBubbleFadeout = 1;
            _bubbleIndex = 20;
        }

        /// <summary>
        /// Shows the text and position for the bubble at _bubbleIndex and starts a fade-in at 0.05
        /// per tick (20 ticks to full opacity). Any index outside 0 to 2 hides the bubble and ends
        /// the sequence.
        /// </summary>
        private void SetupBubble()
        {
            switch(_bubbleIndex)
            {
                case 0:
                    helpBubbleText.Text = "Welcome Commander, this is your base.  Place units around your base to defend from incoming enemies.";
                    _bubbleFadeDirection = 0.05;
                    // On level 3 the bubble sits to the left of the base, so the pointer is
                    // mirrored (ScaleX -1 around its centre) and the text and close-button margins
                    // swap sides; elsewhere it sits 50 pixels to the right of the base.
                    if(_level.LevelNo == 3)
                    {
                        helpBubble.Margin = new Thickness(_level.LocalPlayer.x - 320, _level.LocalPlayer.y + 2, 0, 0);
                        leftBubblePointer.RenderTransform = new ScaleTransform() { ScaleX = -1, CenterX = 160 };
                        helpBubbleText.Margin = new Thickness(7, 7, 27, 7);
                        helpClose.Margin = new Thickness(283, 4, 0, 0);
                    }
                    else
                    {
                        helpBubble.Margin = new Thickness(_level.LocalPlayer.x + 50, _level.LocalPlayer.y + 2, 0, 0);
                        helpBubbleText.Margin = new Thickness(27, 7, 7, 7);
                        leftBubblePointer.RenderTransform = new ScaleTransform() { ScaleX = 1, CenterX = 160 };
                        helpClose.Margin = new Thickness(304, 4, 0, 0);
                    }

                    break;
                case 1:
                    helpBubbleText.Text = "These are the units you can build, each one has different capabilities and costs.  When selected place on the map above.";
                    _bubbleFadeDirection = 0.05;
                    // Bubbles 1 and 2 use fixed positions near the bottom of the screen, pointing
                    // at the build panel and the wave preview.
                    helpBubble.Margin = new Thickness(246, 448, 0, 0);
                    leftBubblePointer.RenderTransform = new ScaleTransform() { ScaleX = 1, CenterX = 160 };
                    helpBubbleText.Margin = new Thickness(27, 7, 7, 7);
                    helpClose.Margin = new Thickness(304, 4, 0, 0);

                    break;
                case 2:
                    helpBubbleText.Text = "This is the enemy wave preview, these are the enemies that will be attacking shortly.  The higher the wave, the harder it gets.";
                    
                    _bubbleFadeDirection = 0.05;
                    helpBubble.Margin = new Thickness(208, 438, 0, 0);
                    leftBubblePointer.RenderTransform = new ScaleTransform() { ScaleX = -1, CenterX = 160 };
                    helpBubbleText.Margin = new Thickness(7, 7, 27, 7);
                    helpClose.Margin = new Thickness(283, 4, 0, 0);

                    break;
                default:
                    helpBubble.Visibility = Visibility.Collapsed;
                    _helpShown = true;
                    break;
            }
        }

        /// <summary>
        /// Runs once per tick while a level exists. A full cycle is: fade in for 20 ticks, hold for
        /// 180, fade out for 20, then move to the next bubble via SetupBubble.
        /// </summary>
        private void UpdateHelpBubble()
        {
            if(_helpShown)
            {
                return;
            }

            if(_bubbleFadeDirection != 0)
            {
                helpBubble.Opacity += _bubbleFadeDirection;
                // Reaching zero opacity while fading out is what advances to the next bubble.
                if(helpBubble.Opacity <= 0)
                {
                    helpBubble.Opacity = 0;
                    _bubbleIndex++;
                    SetupBubble();
                }
                else if(helpBubble.Opacity >= 1)
                {
                    helpBubble.Opacity = 1;
                    // Reaching full opacity stops the fade and starts the 180-tick hold.
                    _ticksTillBubbleFadeout = 180;
                    _bubbleFadeDirection = 0;
                }
            }
            // The hold countdown only switches to fade-out when it reaches exactly zero, and that
            // happens once per hold.
            if(_ticksTillBubbleFadeout > 0)
            {
                _ticksTillBubbleFadeout--;
                if(_ticksTillBubbleFadeout == 0)
                {
                    _bubbleFadeDirection = -0.05;
                }
                 
            }
        }

        /// <summary>
        /// Advances the music fades by one tick. With music disabled it returns at once, so fade
        /// states and timers freeze until it is enabled again.
        /// </summary>
        private void UpdateMusic()
        {
            if (Common.IsMusicEnabled == false)
            {
                return;
            }

            // Fade-out lowers the volume by 0.01 per tick and stops the element when the timer
            // runs out; from the 100 ticks used here the volume drops by about one.
            if (_gameMusicState == MusicState.FadingOut)
            {
                _fadeoutTimer--;
                if (_fadeoutTimer <= 0)
                {
                    _fadeoutTimer = 0;
                    _gameMusicState = MusicState.Stopped;
                    ElementGameMusic.Stop();
                }
                else
                {
                    //fade out music
                    ElementGameMusic.Volume -= 0.01;
                }
            }
            else if (_gameMusicState == MusicState.FadingIn)
            {
                // Fade-in raises the volume by 0.01 per tick, never above _defaultVolume, and
                // switches to Playing when the timer runs out.
                _gameMusicFadeinTimer--;
                if (_gameMusicFadeinTimer <= 0)
                {
                    _gameMusicFadeinTimer = 0;
                    _gameMusicState = MusicState.Playing;
                }
                else
                {
                    //fade in music
                    ElementGameMusic.Volume += 0.01;
                    if (ElementGameMusic.Volume >= _defaultVolume)
                    {
                        ElementGameMusic.Volume = _defaultVolume;
                    }
                }
            }

            // The front track only ever fades out here; it is restarted at full volume by
            // highscoreSubmitButton_Click.
            if (_frontMusicState == MusicState.FadingOut)
            {
                _frontMusicFadeoutTimer--;
                if (_frontMusicFadeoutTimer <= 0)
                {
                    _frontMusicFadeoutTimer = 0;
                    _frontMusicState = MusicState.Stopped;
                    ElementFrontMusic.Stop();
                }
                else
                {
                    //fade out music
                    ElementFrontMusic.Volume -= 0.01;
                }
            }
        }

        /// <summary>
        /// Restarts whichever media element finished, so the game and front tracks both loop.
        /// </summary>
        private void ElementGameMusic_MediaEnded(object sender, RoutedEventArgs e)
        {
            Common.PlayMusic((MediaElement)sender);
        }

        /// <summary>
        /// Starts the front music as soon as its source has loaded.
        /// </summary>
        private void ElementFrontMusic_MediaOpened(object sender, RoutedEventArgs e)
        {
            Common.PlayMusic(ElementFrontMusic);
        }

        /// <summary>
        /// Builds the white Arial text used as dialog OK button content.
        /// </summary>
        private object CreateDialogButtonContent(string text)
        {
            TextBlock content = new TextBlock() { Text = text, FontFamily = new FontFamily("Arial"), FontSize = 16, Foreground = new SolidColorBrush(Colors.White) };

            return content;
        }

        /// <summary>
        /// Once the game has faded in, the front screen is collapsed so it no longer takes input.
        /// </summary>
        void FadeGameIn_Completed(object sender, EventArgs e)
        {
            GameFront.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs when the logo has faded in, and rebuilds the rock field from scratch each time.
        /// </summary>
        private void FadeLogoIn_Completed(object sender, EventArgs e)
        {
            //We are now at game loading screen
            RockFalls.Children.Clear();
            Image img;

            // Each rock picks one of three images, a random scale between 0 and 1 on each axis,
            // and a random position within 546 by 200 pixels.
            const int maxRockNo = 30;

            WeatherElement rock;

            for (int i = 0; i < maxRockNo; i++)
            {
                int rockAsset = Common.Random.Next(3) + 1;

                // Size is between 16 and 17 and sets the speed: for example 16.5 gives a drift of
                // 6.6 pixels sideways and 17.5 down per step.
                double dynamicRockSize = Common.Random.NextDouble() + 16; 
                img = new Image() { Source = new BitmapImage(new Uri("../images/backgrounds/rock" + rockAsset.ToString() + ".png", UriKind.Relative)), Stretch = Stretch.None};
                ScaleTransform scale = new ScaleTransform() { ScaleX = Common.Random.NextDouble() , ScaleY = Common.Random.NextDouble()  };
                img.RenderTransform = scale;

                double xPos = Common.Random.Next(546);
                Canvas.SetLeft(img, xPos);
                Canvas.SetTop(img, Common.Random.Next(200));

                RockFalls.Children.Add(img);

                // Rocks on the right half (x above 273, half of 546) drift right and the rest
                // drift left, so they spread outward; they do not repeat once they fall away.
                rock = new WeatherElement() { Image = img, Direction = new Point((xPos>273?1:-1)*((dynamicRockSize*0.4)), 1+dynamicRockSize), Repeat = false, UseMovement=true };
                _rockElements.Add(rock);
            }
        }

        /// <summary>
        /// Resets both logo halves to invisible and 1.5x scale before starting the storyboard, so
        /// each replay starts from the same state.
        /// </summary>
        private void BeginFadeLogoIn()
        {
            LogoTopImage.Opacity = 0;
            LogoBottomImage.Opacity = 0;

            LogoBottomScale.ScaleX = 1.5;
            LogoBottomScale.ScaleY = 1.5;
            LogoTopScale.ScaleX = 1.5;
            LogoTopScale.ScaleY = 1.5;

            FadeLogoIn.Begin();
            
        }

        /// <summary>
        /// Takes the marker colours from application resources: green when the cell can take the
        /// unit, red when it cannot.
        /// </summary>
        private void SetPlaceMarkerColor(bool green)
        {
            if (green == true)
            {
                _toPlaceMarker.Fill = Application.Current.Resources["RangerGreen"] as Brush;
                _toPlaceMarker.Stroke = Application.Current.Resources["RangerBorderGreen"] as Brush;
            }
            else
            {
                _toPlaceMarker.Fill = Application.Current.Resources["RangerRed"] as Brush;
                _toPlaceMarker.Stroke = Application.Current.Resources["RangerBorderRed"] as Brush;
            }
            
        }

        /// <summary>
        /// Re-enables the OK button, which is disabled after each game start, and resets the map
        /// chooser to the first map before showing the dialog.
        /// </summary>
        private void startGame_Click(object sender, RoutedEventArgs e)
        {
            ((Button)startGameDialog.GetButton("ok")).IsEnabled = true;   
            InitPreviewMap();
            startGameDialog.ShowAsModal();
        }

        /// <summary>
        /// A click on a static unit toggles its selection; otherwise it places the pending unit if
        /// the last mouse move marked the cell valid, or it clears any selected unit.
        /// </summary>
        private void GameRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_level == null)
            {
                return;
            }

            if (_unitUnderCursor != null)
            {
                if (_unitUnderCursor == _selectedUnit)
                {
                    ClearSelectedUnit();
                }
                else
                {
                    // Selecting a unit clears any build item selection, so the panel switches from
                    // buy stats to the unit's view stats.
                    ClearSelectedUnit();
                    _selectedUnit = _unitUnderCursor;
                    _selectedUnit.SetSelected(true);
                    _selectedUnit.SetRangeVisualState(Visibility.Visible);
                    ClearItemSelection();
                    ShowSelectedUnitDetails();
                }
            }
            else
            {
                if (_toPlace != null && _canPlace)
                {
                    //Get the grid position
                    Point p = e.GetPosition(GameRoot);

                    // Pixels map to one-based grid cells of 32 pixels: for example x = 70 gives
                    // cell 70 / 32 = 2, plus 1 = 3.
                    int gridX = (int)(p.X / 32) + 1;
                    int gridY = (int)(p.Y / 32) + 1;

                    if (_level.PathFindingMap.Get(gridX, gridY).Type == GridElement.Empty || _level.PathFindingMap.Get(gridX, gridY).Type == GridElement.Object)
                    {
                        //It's OK to build here
                        GameUnit unit = CreateUnit(_toBuild);
                        // The unit is placed at the marker's snapped position, not the raw cursor,
                        // so it lines up with the grid.
                        unit.x = _toPlaceMarker.Margin.Left;
                        unit.y = _toPlaceMarker.Margin.Top;

                        _level.AddUnit(unit);
                        _level.LocalPlayer.Money -= _toBuild.Cost;

                        GameRoot.Children.Remove(_toPlace);
                        _toPlace = null;
                        _toPlaceMarker.Visibility = Visibility.Collapsed;

                        // _selected is cleared before item_Selected is called again with the same
                        // item; with it still set, the call would hit the toggle branch and
                        // deselect. The result is a fresh preview of the same unit type, ready for
                        // another placement.
                        SelectorItem item = _selected;
                        _selected.ClearSelection();
                        _selected = null;
                        item_Selected(item, EventArgs.Empty);

                        // Refreshes money, score and affordability of the build items after the
                        // charge.
                        _level_UpdatePanel(_level.LocalPlayer, EventArgs.Empty);
                        UpdateSelectorItems();

                        // Tells the level which cell is now occupied.
                        _level.UnitPlaced(unit.GridX, unit.GridY);
                    }
                    else
                    {
                        // If the cell type changed since the last mouse move, the preview is
                        // recomputed at this point instead.
                        UpdateItemPlaceIcons(p);
                    }
                }
                else if (_selectedUnit != null)
                {
                    ClearSelectedUnit();
                }
            }
        }

        /// <summary>
        /// Removes the highlight and range display from the selected unit and hides its details; it
        /// does nothing when no unit is selected.
        /// </summary>
        private void ClearSelectedUnit()
        {
            if (_selectedUnit != null)
            {
                _selectedUnit.SetSelected(false);
                _selectedUnit.SetRangeVisualState(Visibility.Collapsed);
                _selectedUnit = null;
                SetViewDetailsVisibility(Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Hides the preview and marker and blocks placement whenever the pointer leaves the play
        /// area; the level's last-human-died event reuses this.
        /// </summary>
        void GameRoot_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_toPlace != null)
            {
                _toPlace.Visibility = Visibility.Collapsed;
            }
            _toPlaceMarker.Visibility = Visibility.Collapsed;
            _canPlace = false;
        }

        void GameRoot_MouseMove(object sender, MouseEventArgs e)
        {
            UpdateItemPlaceIcons(e.GetPosition(GameRoot));
        }

        /// <summary>
        /// Recomputes, for the cell under point p, whether the preview is shown, whether placement
        /// is allowed and which static unit is under the cursor. Nothing is shown while no level
        /// exists or the game is over.
        /// </summary>
        void UpdateItemPlaceIcons(Point p)
        {
            bool valid = false;
            CellContent cell;
            bool occupyingSpace = false;
            GameUnit unitUnderCursor = null;
            int pGridX = 0, pGridY = 0;

            if (_level != null)
            {
                if (!_level.IsGameOver)
                {
                    int gridX = (int)(p.X / 32) + 1;
                    int gridY = (int)(p.Y / 32) + 1;

                    cell = _level.PathFindingMap.Get(gridX, gridY);

                    if (_level.LocalPlayer != null)
                    {
                        pGridX = _level.LocalPlayer.GridX;
                        pGridY = _level.LocalPlayer.GridY;

                        // The local player's base covers a 2x2 block of cells from (GridX, GridY)
                        // to (GridX + 1, GridY + 1), and the preview is hidden over any of them.
                        if ((gridX == pGridX && gridY == pGridY) ||
                            (gridX == pGridX + 1 && gridY == pGridY) ||
                            (gridX == pGridX && gridY == pGridY + 1) ||
                            (gridX == pGridX + 1 && gridY == pGridY + 1)
                        )
                        {
                            occupyingSpace = true;
                            if (_toPlace != null)
                            {
                                _toPlace.Visibility = Visibility.Collapsed;
                                _toPlaceMarker.Visibility = Visibility.Collapsed;
                            }
                        }
                    }

                    // Only static units block the cell and become clickable; moving units under
                    // the cursor are ignored.
                    if (cell.Content is GameUnit)
                    {
                        GameUnit u = (GameUnit)cell.Content;
                        if (u.MovementType == GameUnitMovementType.Static)
                        {
                            occupyingSpace = true;
                            if (_toPlace != null)
                            {
                                _toPlace.Visibility = Visibility.Collapsed;
                                _toPlaceMarker.Visibility = Visibility.Collapsed;
                            }
                            unitUnderCursor = u;
                        }
                    }

                    if (occupyingSpace == false)
                    {
                        if (_toPlace != null)
                        {
                            _toPlace.Visibility = Visibility.Visible;
                            // The preview image is centred on the cursor (offset by half of 32),
                            // while the marker below snaps to the cell.
                            _toPlace.Margin = new Thickness(p.X - 16, p.Y - 16, 0, 0);
                            _toPlace.SetRangeVisualState(Visibility.Visible);
                            _toPlace.IsHitTestVisible = false;
                            _toPlaceMarker.Visibility = Visibility.Visible;

                            // Placement is valid only when the player can afford the item and the
                            // cell type is Empty.
                            if (_level.LocalPlayer.Money >= _toBuild.Cost && _level.PathFindingMap.Get(gridX, gridY).Type == GridElement.Empty)
                            {
                                valid = (cell.Type == GridElement.Empty || cell.Type == GridElement.Object);
                            }
                            else
                            {
                                valid = false;
                            }

                            _canPlace = valid;
                            SetPlaceMarkerColor(valid);
                            _toPlace.SetRangeMarkerType(valid);
                            // Cell 3 gives a marker offset of (3 - 1) * 32 = 64 pixels.
                            _toPlaceMarker.Margin = new Thickness((gridX - 1) * 32, (gridY - 1) * 32, 0, 0);
                            _toPlaceMarker.IsHitTestVisible = false;
                        }
                    }
                }
            }

            // Stores the static unit found this time, or null, for the next click.
            if (_unitUnderCursor != unitUnderCursor)
            {
                if (_unitUnderCursor != null)
                {
                    _unitUnderCursor = null;
                }
                _unitUnderCursor = unitUnderCursor;
            }
        }

        /// <summary>
        /// Called once per rendered frame, so a tick is one frame.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            OnTick(sender, e);
        }

        /// <summary>
        /// One game tick. Level logic, the wave strip and help only run while a level exists;
        /// rocks, the map carousel, global counters and music always advance.
        /// </summary>
        private void OnTick(object sender, System.EventArgs e)
        {
            if (_level != null)
            {
                _level.Update();
                UpdateWaveFuture(_level.LocalEnemy);
                UpdateHelpBubble();
            }
            foreach (WeatherElement el in _rockElements)
            {
                el.Update();
            }

            UpdatePreviewMap();

            Common.Ticks ++;
            // Ticks & 15 cycles through 0 to 15 and Ticks & 3 through 0 to 3; for example at tick
            // 37 they are 5 and 1.
            Common.UpdateNibble = Common.Ticks & 15;
            Common.SmallUpdateNibble = Common.Ticks & 3;
            UpdateMusic();

            if(_ticksSinceLastRecordGameStart > 0)
            {
                _ticksSinceLastRecordGameStart--;
            }
            // Shows how many static units, moving units and bullets were updated.
            debugging.Text = "Static: " + Common.StaticUnitsUpdated.ToString() + ", Moving: " + Common.MovingUnitsUpdated.ToString() + ", Bullets: " + Common.BulletsUpdated.ToString();
        }

        /// <summary>
        /// Tears down any previous level, then builds the chosen level, wires its events and input,
        /// shows the game view and cross-fades the music.
        /// </summary>
        private void OnGameStart()
        {
            if (this._level != null)
            {
                // Key handlers are detached before Cleanup so the old level stops receiving input
                // before it is torn down.
                this.KeyDown -= new KeyEventHandler(_level.MainPage_KeyDown);
                this.KeyUp -= new KeyEventHandler(_level.MainPage_KeyUp);
                _level.Cleanup();
                this._level = null;
            }

            // The game play record is sent at most once per 200 ticks, so restarting quickly does
            // not post again.
            RecordGamePlay();
            PopulateBuildItemsPanel();
            // Level numbers 1 to 5 map to their own map class and colour; any other value falls
            // back to level 1.
            switch (_currentLevelNumber)
            {
                case 1:
                    this._level = new Level(new SuperTowerDefense.levels.Lv1(), ElementSounds, 1, _currentPlayer, Color.FromArgb(32, 41, 21, 0));
                    break;
                case 2:
                    this._level = new Level(new SuperTowerDefense.levels.Lv2(), ElementSounds, 2, _currentPlayer, Color.FromArgb(32, 41, 21, 0));
                    break;
                case 3:
                    this._level = new Level(new SuperTowerDefense.levels.Lv3(), ElementSounds, 3, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                case 4:
                    this._level = new Level(new SuperTowerDefense.levels.Lv4(), ElementSounds, 4, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                case 5:
                    this._level = new Level(new SuperTowerDefense.levels.Lv5(), ElementSounds, 5, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                default:
                    this._level = new Level(new SuperTowerDefense.levels.Lv1(), ElementSounds, 1, _currentPlayer, Color.FromArgb(32, 41, 21, 0));
                    break;
            }

            _level.LastHumanDied += new EventHandler(_level_LastHumanDied);
            _level.GameOver += new EventHandler(_level_GameOver);
            _level.UpdatePanel += new EventHandler(_level_UpdatePanel);
            _level.NewWave += new EventHandler(_level_NewWave);
            // Ready is called only after all event handlers are attached.
            _level.Ready();

            InitWaveFuture(_level.LocalEnemy);
            
            GameRoot.Children.Add(this._level);
            // The marker is removed and re-added after the level so it is the last child and draws
            // above the level.
            if(GameRoot.Children.Contains(_toPlaceMarker))
            {
                GameRoot.Children.Remove(_toPlaceMarker);
            }
            GameRoot.Children.Add(_toPlaceMarker);

            //Attach key input to level
            this.KeyDown += new KeyEventHandler(_level.MainPage_KeyDown);
            this.KeyUp += new KeyEventHandler(_level.MainPage_KeyUp);

            GameRoot.Visibility = Visibility.Visible;

            // Game music starts silent and fades in over 100 ticks, while the front music fades
            // out over 50.
            ElementGameMusic.Volume = 0;
            _gameMusicState = MusicState.FadingIn;
            _gameMusicFadeinTimer = 100;

            Common.PlayMusic(ElementGameMusic);

            _frontMusicFadeoutTimer = 50;
            _frontMusicState = MusicState.FadingOut;

            ShowFirstHelpBubble();
        }

        /// <summary>
        /// When a new wave starts, the wave that is now four ahead is appended to the preview
        /// strip.
        /// </summary>
        void _level_NewWave(object sender, EventArgs e)
        {
            Player p = (Player)sender;
            AddNextWaveToWaveFuture(p);
        }

        void _level_LastHumanDied(object sender, System.EventArgs e)
        {
            GameRoot_MouseLeave(sender, null);
        }

        /// <summary>
        /// On game over the level is blurred, the wave reached is shown, logged-in players have
        /// their score submitted, and the game music fades out over 100 ticks.
        /// </summary>
        void _level_GameOver(object sender, System.EventArgs e)
        {
            _levelBlur = new BlurEffect(){ Radius = 5};
            _level.Effect = _levelBlur;
            gameOver.Visibility = Visibility.Visible;
            yourWaveNo.Text = "YOU REACHED WAVE " + ElementWaveNo.Text;

            if (Common.Username.Length > 0)
            {
                SaveHighscore(_level.LocalPlayer.Score);
            }

            _gameMusicState = MusicState.FadingOut;
            _fadeoutTimer = 100;
        }

        /// <summary>
        /// Money and score only change for the human player, so only its updates refresh the
        /// credits and build items; the selected unit details are refreshed for any sender.
        /// </summary>
        void _level_UpdatePanel(object sender, System.EventArgs e)
        {
            if (sender is HumanPlayer)
            {
                UpdateCreditsAndScore();
                UpdateSelectorItems();
            }

            UpdateSelectedUnitDetails();
        }

        void UpdateCreditsAndScore()
        {
            // The score is zero-padded to 8 digits, for example 1234 becomes 00001234.
            ElementScore.Text = _level.LocalPlayer.Score.ToString().PadLeft(8, '0');
            ElementCredits.Text = "$" + _level.LocalPlayer.Money.ToString();
        }

        /// <summary>
        /// Rebuilds the build panel with a fixed set of six turrets, each shown as a 40x40 item
        /// with a base image, a turret image on top and a caption.
        /// </summary>
        private void PopulateBuildItemsPanel()
        {
            List<BuildItem> buildables = new List<BuildItem>();

            int column = 0;
            int row = 0;
            SelectorItem item;

            Grid container;
            TextBlock tb;
            
            buildables.Add(new BuildItem("turret2_1.png", "turret2b_1.png", "Machine Gun", string.Empty, GameUnitType.MachineGun, 150, Targets.All, 0.14, 150, 0, 7));
            buildables.Add(new BuildItem("turret1_1.png", "turret1b_1.png", "Cannon", string.Empty, GameUnitType.Cannon, 300, Targets.Ground, 0.35, 150, 0, 20));
            buildables.Add(new BuildItem("turret2_1.png", "turret3b_1.png", "Missile Turret", string.Empty, GameUnitType.MissileTurret, 1200, Targets.All, 0.6, 150, 0, 50));
            buildables.Add(new BuildItem("turret4_1.png", "turret4b_1.png", "Big Cannon", string.Empty, GameUnitType.BigCannon, 1500, Targets.Ground, 0.6, 250, 0, 50));
            buildables.Add(new BuildItem("turret5_1.png", "turret5b_1.png", "Laser Cannon", string.Empty, GameUnitType.LaserCannon, 950, Targets.Ground, 0.2, 150, 0, 14));
            buildables.Add(new BuildItem("turret2_1.png", "turret6b_1.png", "Anti-Air Cannon", string.Empty, GameUnitType.AntiAir, 550, Targets.Air, 0.35, 180, 0, 18));

            ElementBuildItemsPanel.Children.Clear();

            foreach (BuildItem buildable in buildables)
            {
                container = new Grid();

                Image image = new Image() {Source = new BitmapImage(new Uri("../images/" + buildable.BaseImage, UriKind.Relative)), Width=24, Height=24, Stretch=Stretch.Fill, VerticalAlignment=VerticalAlignment.Top };
                container.Children.Add(image);

                image = new Image() { Source = new BitmapImage(new Uri("../images/" + buildable.Image, UriKind.Relative)), Width = 24, Height = 24, Stretch = Stretch.Fill, VerticalAlignment = VerticalAlignment.Top };
                item = new SelectorItem(container) { Object = buildable, Width = 40, Height=40, Margin = new Thickness(0,0,1,0) };
                container.Children.Add(image);

                tb = new TextBlock();
                tb.FontFamily = new FontFamily("Arial");
                tb.FontSize = 9;
                tb.Text = buildable.DisplayName;
                tb.VerticalAlignment = VerticalAlignment.Bottom;
                tb.HorizontalAlignment = HorizontalAlignment.Stretch;
                tb.TextAlignment = TextAlignment.Center;
                tb.TextWrapping = TextWrapping.Wrap;
                tb.Foreground = Application.Current.Resources["UnitItemTextColor"] as Brush; 
                container.Children.Add(tb);
                
                // Items are laid out in a grid of 40-pixel cells, with 7 columns before wrapping;
                // the six items here fill x = 0 to 200 on row 0.
                item.SetValue(Canvas.LeftProperty, (double)(column * 40));
                item.SetValue(Canvas.TopProperty, (double)(row * 40));

                column++;
                if (column > 6)
                {
                    column = 0;
                    row++;
                }

                item.Selected += new EventHandler(item_Selected);
                ToolTipService.SetToolTip(item, buildable.DisplayName);
                ElementBuildItemsPanel.Children.Add(item);
            }

            // Starts with no item selected, so the details panel is hidden, and greys out anything
            // the player cannot afford.
            SetDetailsVisibility(Visibility.Collapsed);
            UpdateSelectorItems();
        }

        /// <summary>
        /// Every child of the build panel must be a SelectorItem holding a BuildItem. Items the
        /// player cannot afford are faded to half opacity and stop taking clicks; nothing changes
        /// while no level exists.
        /// </summary>
        private void UpdateSelectorItems()
        {
            BuildItem buildable;
            SelectorItem item;
            foreach (UIElement o in ElementBuildItemsPanel.Children)
            {
                item = (SelectorItem)o;
                buildable = (BuildItem)item.Object;
                if (_level != null)
                {
                    if (_level.LocalPlayer.Money >= buildable.Cost)
                    {
                        item.IsHitTestVisible = true;
                        item.Opacity = 1;
                    }
                    else
                    {
                        item.IsHitTestVisible = false;
                        item.Opacity = 0.5;
                    }
                }
            }
        }

        /// <summary>
        /// Deselects any build item and removes its preview from the play area.
        /// </summary>
        private void ClearItemSelection()
        {
            if (_selected != null)
            {
                _selected.ClearSelection();
                _selected = null;
            }

            if (_toPlace != null)
            {
                GameRoot.Children.Remove(_toPlace);
                _toPlace = null;
            }

            SetDetailsVisibility(Visibility.Collapsed);
        }

        /// <summary>
        /// Clicking the selected item again deselects it. Clicking another item replaces the
        /// preview with a new unit of that type and shows its buy stats, unless no level exists or
        /// the game is over.
        /// </summary>
        void item_Selected(object sender, EventArgs e)
        {
            if (_selected == sender)
            {
                ClearItemSelection();
            }
            else
            {
                if (_selected != null)
                {
                    _selected.ClearSelection();
                }

                if (_level != null)
                {
                    if (!_level.IsGameOver)
                    {
                        _selected = (SelectorItem)sender;

                        if (_toPlace != null)
                        {
                            GameRoot.Children.Remove(_toPlace);
                        }

                        _toBuild = (BuildItem)_selected.Object;
                        _toPlace = CreateUnit(_toBuild);
                        _toPlace.HorizontalAlignment = HorizontalAlignment.Left;
                        _toPlace.VerticalAlignment = VerticalAlignment.Top;
                        // The preview's first child is hidden and the whole preview stays
                        // collapsed until a mouse move shows it over a free cell.
                        _toPlace.Children[0].Visibility = Visibility.Collapsed;
                        _toPlace.Visibility = Visibility.Collapsed;
                        GameRoot.Children.Add(_toPlace);

                        // The reload tick count is shown in seconds at 30 ticks per second, so 15
                        // shows as 0.5s.
                        double reload = _toBuild.Reload / 30.0;

                        ElementUnitName.Text = _toBuild.DisplayName;
                        ElementTargets.Text = _toBuild.Targets.ToString();
                        // Damage is shown multiplied by 100, so 0.35 shows as 35.
                        ElementDamage.Text = (_toBuild.Damage * 100).ToString();
                        ElementRange.Text = _toBuild.Range.ToString();
                        ElementReload.Text = Math.Round(reload, 2).ToString() + "s";
                        ElementCost.Text = "$" + _toBuild.Cost.ToString();

                        ClearSelectedUnit();
                        SetViewDetailsVisibility(Visibility.Collapsed);
                        SetDetailsVisibility(Visibility.Visible);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the view panel from the selected unit, if any, and always refreshes credits and
        /// score. Health is shown scaled by 100, and upgrades are enabled only below level 9 when
        /// affordable.
        /// </summary>
        private void UpdateSelectedUnitDetails()
        {
            if (_selectedUnit != null)
            {
                double reload = _selectedUnit.ReloadSpeed / 30.0;
                double maxHealth = _selectedUnit._health.MaxValue * 100;
                ElementUnitName.Text = _selectedUnit.BuildItem.DisplayName;
                ElementViewReload.Text = Math.Round(reload, 2).ToString() + "s";
                ElementViewKills.Text = _selectedUnit.Kills.ToString();
                ElementViewHealth.Text = Math.Round(_selectedUnit.HP * 100).ToString() + "/" + maxHealth.ToString();
                ElementViewLevel.Text = _selectedUnit.Level.ToString();
                ElementSaleValue.Text = "Sell $" + _selectedUnit.BuildItem.SaleCost.ToString();
                ElementUpgradeCost.Text = "$" + _selectedUnit.BuildItem.UpgradeCost.ToString();
                ElementRepairCost.Text = "$" + _selectedUnit.BuildItem.RepairCost.ToString();

                ElementUpgradeButton.IsEnabled = ((_level.LocalPlayer.Money >= _selectedUnit.BuildItem.UpgradeCost) && (_selectedUnit.Level < 9));
                // Repair needs the unit to be below full health and the player to afford the
                // repair cost.
                ElementRepairButton.IsEnabled = ((_level.LocalPlayer.Money >= _selectedUnit.BuildItem.RepairCost) && (_selectedUnit.HP < _selectedUnit._health.MaxValue));
                
            }

            UpdateCreditsAndScore();
        }

        private void ShowSelectedUnitDetails()
        {
            UpdateSelectedUnitDetails();
            SetViewDetailsVisibility(Visibility.Visible);   
        }

        /// <summary>
        /// View stats (for a placed unit) and buy stats (for a build item) share the same panel;
        /// this one shows or hides the view set and always hides the buy stats.
        /// </summary>
        private void SetViewDetailsVisibility(Visibility visibility)
        {
            ElementUnitViewStats.Visibility = visibility;
            ElementSellButton.Visibility = visibility;
            ElementUnitBuyStats.Visibility = Visibility.Collapsed;
            ElementUnitName.Visibility = visibility;
        }

        /// <summary>
        /// Counterpart of SetViewDetailsVisibility: shows or hides the buy stats and always hides
        /// the view stats and sell button.
        /// </summary>
        private void SetDetailsVisibility(Visibility visibility)
        {
            ElementUnitBuyStats.Visibility = visibility;
            ElementUnitName.Visibility = visibility;
            ElementUnitViewStats.Visibility = Visibility.Collapsed;
            ElementSellButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Creates a unit owned by the local player for the given build item, falling back to a
        /// cannon for unmatched types. The unit keeps the build item, which the details panel and
        /// costs read later.
        /// </summary>
        private GameUnit CreateUnit(BuildItem item)
        {
            GameUnit unit = null;
            switch (item.Type)
            {
                case GameUnitType.Cannon:
                    unit = Creator.CreateCannon(_level.LocalPlayer, item);
                    break;
                case GameUnitType.AntiAir:
                    unit = Creator.CreateAntiAir(_level.LocalPlayer, item);
                    break;
                case GameUnitType.BigCannon:
                    unit = Creator.CreateBigCannon(_level.LocalPlayer, item);
                    break;
                case GameUnitType.LaserCannon:
                    unit = Creator.CreateLaserCannon(_level.LocalPlayer, item);
                    break;
                case GameUnitType.MachineGun:
                    unit = Creator.CreateMachineGun(_level.LocalPlayer, item);
                    break;
                case GameUnitType.MissileTurret:
                    unit = Creator.CreateMissileTurret(_level.LocalPlayer, item);
                    break;
                case GameUnitType.PlasmaCannon:
                    unit = Creator.CreatePlasmaCannon(_level.LocalPlayer, item);
                    break;
                default:
                    unit = Creator.CreateCannon(_level.LocalPlayer, item);
                    break;
            }

            unit._health.SetBarBrush(Application.Current.Resources["EnergyBarBlue"] as Brush);
            unit.BuildItem = item;
            return unit;
        }

        /// <summary>
        /// Refreshes the countdown and wave number, and scrolls the preview strip one pixel left
        /// per tick while it holds more than six children.
        /// </summary>
        private void UpdateWaveFuture(Player player)
        {
            int currentWave = player.WaveNo + 1;
            double dx = 0;

            if (player.Waves.Count > 0)
            {
                // Ticks convert to milliseconds at about 33.3 each: 95 ticks give 3166 ms, so 3
                // seconds and 166 ms, cut to 16 hundredths, shown as 3.16s.
                int tms = (int)(player.TicksUntilNextWave*33.33334);
                int secs = (tms / 1000);
                tms -= (secs * 1000);
                tms /= 10;

                ElementWaveFutureCountdown.Text = secs.ToString() + "." + tms.ToString().PadLeft(2,'0') + "s";
                
            }

            // During the countdown the current wave number is shown; once it reaches zero the next
            // number is shown.
            if (player.TicksUntilNextWave > 0)
            {
                ElementWaveNo.Text = (currentWave- 1).ToString();
            }
            else
            {
                ElementWaveNo.Text = currentWave.ToString();
            }

            if (ElementWaveFuture.Children.Count > 6)
            {
                // Child 0 is the fixed selection frame and is never moved. The loop runs from the
                // end down to 1, so removing child 1 once it is 30 pixels off-screen happens last
                // and does not shift any child still to be visited.
                for (int i = ElementWaveFuture.Children.Count - 1; i >= 1; i--)
                {
                    dx = Canvas.GetLeft(ElementWaveFuture.Children[i]);
                    dx -= 1.00;
                    Canvas.SetLeft(ElementWaveFuture.Children[i], dx);
                    if (i == 1 && dx <= -30)
                    {
                        ElementWaveFuture.Children.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the unit image of wave WaveNo + 4 at x = 150, the slot just after the five
        /// initial 30-pixel slots; nothing is added past the last wave or for waves without an
        /// image.
        /// </summary>
        private void AddNextWaveToWaveFuture(Player player)
        {
            int waveNo = player.WaveNo + 4;
            if (waveNo < player.Waves.Count)
            {
                string imgname = player.GetWaveUnitImage(waveNo);
                if (imgname.Length > 0)
                {
                    CreateWaveFutureUnit(imgname, 150);
                }
            }
        }

        /// <summary>
        /// Resets the strip to the selection frame plus up to five upcoming waves. Waves without an
        /// image are skipped without taking a slot, so the images stay packed 30 pixels apart.
        /// </summary>
        private void InitWaveFuture(Player player)
        {
            int currentWave = player.WaveNo;
            double dx = 0;
            int waveNo = 0;
            ElementWaveFuture.Children.Clear();

            Target selectedLayer = new Target() {Visibility=Visibility.Visible};
            selectedLayer.Width = 30;
            selectedLayer.Height = 30;
            selectedLayer.SetImage("../images/fSelected2.png");
            ElementWaveFuture.Children.Add(selectedLayer);

            for (int i = 0; i < 5; i++)
            {
                waveNo = currentWave + i;
                string imgname = player.GetWaveUnitImage(waveNo);
                if (imgname.Length > 0)
                {
                    CreateWaveFutureUnit(imgname, dx);
                    dx += 30;
                }
            }
        }

        /// <summary>
        /// Adds a 30x30 image of the named unit to the strip at x; an empty name adds nothing.
        /// </summary>
        private void CreateWaveFutureUnit(string unitName, double x)
        {
            Image img;
            if (unitName.Length > 0)
            {
                Grid container = new Grid();
                container.Width = 30;
                container.Height = 30;
                img = new Image() { Source = new BitmapImage(new Uri("../images/" + unitName + "_1.png", UriKind.Relative)), MaxWidth = 30, MaxHeight = 30, Stretch = Stretch.None };
                container.Children.Add(img);
                Canvas.SetLeft(container, x);
                ElementWaveFuture.Children.Add(container);
            }
        }

        private void moreGames_Click(object sender, RoutedEventArgs e)
        {

            System.Windows.Browser.HtmlPage.Window.Navigate(new Uri("http://www.games.example/games.aspx", UriKind.Absolute));
        }

        /// <summary>
        /// Only the OK result starts a game; the OK button stays disabled until startGame_Click
        /// opens the dialog again.
        /// </summary>
        private void startGameDialog_Closed(object sender, Liquid.DialogEventArgs e)
        {
            if (startGameDialog.Result == Liquid.DialogButtons.Ok)
            {
                _currentLevelNumber = _selectedMap + 1;
                OnGameStart();
                ((Button)startGameDialog.GetButton("ok")).IsEnabled = false;
                FadeGameIn.Begin();
            }
        }

        /// <summary>
        /// Returns the carousel to the first map with no motion in progress.
        /// </summary>
        private void InitPreviewMap()
        {
            _selectedMap = 0;
            _mapMoveDirection = 0;
            _mapMoveX = 0;
            Canvas.SetLeft(MapPreview, _mapMoveX);
            SetPreviewMapText();
        }

        private void SetPreviewMapText()
        {
            MapPreviewName.Text = Common.GetLevelName(_selectedMap + 1);
        }

        /// <summary>
        /// Slides the carousel 16 pixels per tick. For example, going from 0 toward -161 passes
        /// -160 after 10 ticks and reaches -176 on the 11th, which is clamped to -161. The map
        /// index and name change only when the slide finishes.
        /// </summary>
        void UpdatePreviewMap()
        {
            if (_mapMoveDirection < 0)
            {
                _mapMoveX += (_mapMoveDirection * 16);
                if (_mapMoveX <= _mapMoveStopX)
                {
                    _mapMoveDirection = 0;
                    _selectedMap += 1;
                    _mapMoveX = _mapMoveStopX;
                    SetPreviewMapText();
                }
            }
            else if (_mapMoveDirection > 0)
            {
                _mapMoveX += (_mapMoveDirection * 16);
                if (_mapMoveX >= _mapMoveStopX)
                {
                    _mapMoveDirection = 0;
                    _selectedMap -= 1;
                    _mapMoveX = _mapMoveStopX;
                    SetPreviewMapText();
                }
            }
            Canvas.SetLeft(MapPreview, _mapMoveX);
        }

        /// <summary>
        /// Slides toward the previous map, only when idle and not already on the first map.
        /// </summary>
        private void MapPreviewLeft_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mapMoveDirection == 0 && _selectedMap > 0)
            {
                _mapMoveDirection = 1;
                _mapMoveStopX = (_mapMoveX + 161);
            }
        }

        /// <summary>
        /// Slides toward the next map, only when idle and not already on the last of the five maps
        /// (index 4).
        /// </summary>
        private void MapPreviewRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mapMoveDirection == 0 && _selectedMap < 4)
            {
                _mapMoveDirection = -1;
                _mapMoveStopX = (_mapMoveX - 161);
            }
        }

        /// <summary>
        /// The arrow under the pointer turns yellow and returns to white when the pointer leaves.
        /// </summary>
        private void MapPreview_MouseEnter(object sender, MouseEventArgs e)
        {
            Polygon p = (Polygon)sender;
            p.Fill = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
        }

        private void MapPreview_MouseLeave(object sender, MouseEventArgs e)
        {
            Polygon p = (Polygon)sender;
            p.Fill = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }

        /// <summary>
        /// Setting the countdown to 1 makes the next wave arrive on the level's next update.
        /// </summary>
        private void ElementSendWaveButton_Click(object sender, RoutedEventArgs e)
        {
            _level.LocalEnemy.TicksUntilNextWave = 1;
        }

        /// <summary>
        /// Opening the game menu pauses the level; continue resumes it.
        /// </summary>
        private void ElementGameMenuButton_Click(object sender, RoutedEventArgs e)
        {
            gameMenuDialog.ShowAsModal();
            _level.Paused = true;
        }

        private void continueGame_Click(object sender, RoutedEventArgs e)
        {
            gameMenuDialog.Close();
            _level.Paused = false;
        }

        /// <summary>
        /// The level stays paused while help is shown; closing the help dialog resumes it.
        /// </summary>
        private void helpGame_Click(object sender, RoutedEventArgs e)
        {
            gameMenuDialog.Close();
            helpDialog.ShowAsModal();
        }

        /// <summary>
        /// Quitting fades out the game music and returns to the front screen through the same path
        /// as submitting a highscore; no score is saved here.
        /// </summary>
        private void quitGame_Click(object sender, RoutedEventArgs e)
        {
            _gameMusicState = MusicState.FadingOut;
            _fadeoutTimer = 100;
            gameMenuDialog.Close();
            
            highscoreSubmitButton_Click(this, null);
        }

        /// <summary>
        /// Pauses the level. A logged-in player with a positive score gets the highscore panel;
        /// anyone else gets a popup, and closing it returns to the front screen.
        /// </summary>
        private void gameoverButton_Click(object sender, RoutedEventArgs e)
        {
            _level.Paused = true;

            if (Common.Username.Length > 0 && _level.LocalPlayer.Score > 0)
            {
                yourHighScore.Text = _level.LocalPlayer.Score.ToString().PadLeft(8, '0');
                youHaveAHighScore.Visibility = Visibility.Visible;
                gameOver.Visibility = Visibility.Collapsed;
            }
            else
            {
                gameOverPopupMessage.Text = "Please login to save your scores, thanks for playing!";
                FinishPopup.ShowAsModal();
            }
        }

        /// <summary>
        /// Hides every game overlay, fades the front screen back in from zero opacity, replays the
        /// logo and restarts the front music at the default volume.
        /// </summary>
        private void highscoreSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            youHaveAHighScore.Visibility = Visibility.Collapsed;
            gameOver.Visibility = Visibility.Collapsed;
            GameRoot.Visibility = Visibility.Collapsed;
            GameFront.Visibility = Visibility.Visible;
            GameFront.Opacity = 0.00;
            FadeGameOut.Begin();
            BeginFadeLogoIn();
            ElementFrontMusic.Volume = _defaultVolume;
            Common.PlayMusic(ElementFrontMusic);
        }

        /// <summary>
        /// Replaces the displayed table with a new one built from the current _highscores list.
        /// </summary>
        private void DrawHighscoreTable()
        {
            highscoresTable = new Highscores();
            highscoresTable.Build(_highscores);
            this.highscoresTableContainer.Children.Clear();
            this.highscoresTableContainer.Children.Add(highscoresTable);
        }

        /// <summary>
        /// Requests the highscore list for all levels (level -1); the reply is parsed by
        /// EndGetHighscores.
        /// </summary>
        private void LoadHighscores()
        {
            Comms comms = new Comms(new Uri(Common.WebsiteURL + "App_CMS/services/Game.asmx/FetchHighscores"), "POST", false, new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("gamePageID", "580"), new KeyValuePair<string, string>("level", "-1") });
            comms.ResponseComplete += new HttpResponseCompleteEventHandler(EndGetHighscores);
            comms.Execute(null);
        }

        /// <summary>
        /// Posts the score with a check key, level number and username, only for a positive score
        /// and a non-empty username. The reply is handled like a fetch, so the table is rebuilt
        /// from it.
        /// </summary>
        private void SaveHighscore(int score)
        {
            // For example, a score of 1000 with a 4-letter username gives 1000 * 20 = 20000,
            // shifted right 3 bits to 2500.
            int key = (score * (Common.Username.Length * 5)) >> 3;
            
            if (score > 0 && Common.Username.Length > 0)
            {
                Comms comms = new Comms(new Uri(Common.WebsiteURL + "App_CMS/services/Game.asmx/RegisterHighscore"), "POST", false, new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("username", Common.Username), new KeyValuePair<string, string>("gamePageID", "580"), new KeyValuePair<string, string>("score", score.ToString()), new KeyValuePair<string, string>("key", key.ToString()), new KeyValuePair<string, string>("level", _level.LevelNo.ToString()) });
                comms.ResponseComplete += new HttpResponseCompleteEventHandler(EndGetHighscores);
                comms.Execute(null);
            }
        }

        /// <summary>
        /// Posts one game play record with the username and installation ID, then blocks further
        /// records for 200 ticks.
        /// </summary>
        private void RecordGamePlay()
        {
            if (_ticksSinceLastRecordGameStart <= 0)
            {
                Comms comms = new Comms(new Uri(Common.WebsiteURL + "App_CMS/services/Game.asmx/RegisterGamePlay"), "POST", false, new KeyValuePair<string, string>[] { new KeyValuePair<string, string>("username", Common.Username), new KeyValuePair<string, string>("gamePageID", "580"), new KeyValuePair<string, string>("instanceID", Common.InstanceID) });
                comms.ResponseComplete += new HttpResponseCompleteEventHandler(EndRecordGamePlay);
                comms.Execute(null);
                _ticksSinceLastRecordGameStart = 200;
            }
        }

        private void EndRecordGamePlay(HttpResponseCompleteEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the highscore list from each "s" element of the XML reply and redraws the
        /// table; a missing or malformed date, score or level attribute makes the parse calls
        /// throw.
        /// </summary>
        private void EndGetHighscores(HttpResponseCompleteEventArgs e)
        {
            XmlReader reader = XmlReader.Create(new StringReader(e.Response));
            _highscores.Clear();

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "s")
                {
                    Highscore hs = new Highscore();
                    hs.Username = reader.GetAttribute("user");
                    hs.Date = DateTime.Parse(reader.GetAttribute("date"));
                    hs.Score = int.Parse(reader.GetAttribute("score"));
                    hs.Level = int.Parse(reader.GetAttribute("level"));
                    _highscores.Add(hs);
                }
            }
            reader.Close();

            DrawHighscoreTable();
        }

        private void helpDialog_Closed(object sender, Liquid.DialogEventArgs e)
        {
            _level.Paused = false;
        }

        /// <summary>
        /// Raises the selected unit's level and health by one and charges the upgrade cost; a dead
        /// unit is left unchanged.
        /// </summary>
        private void ElementUpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedUnit != null)
            {
                if (!_selectedUnit.IsDead)
                {
                    _selectedUnit.Level += 1;
                    _selectedUnit.HP += 1;
                    _level.LocalPlayer.Money -= _selectedUnit.BuildItem.UpgradeCost;
                    UpdateSelectedUnitDetails();
                }
            }
        }

        /// <summary>
        /// Restores the selected unit to full health and charges the repair cost, unless the unit
        /// is dead.
        /// </summary>
        private void ElementRepairButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedUnit != null)
            {
                if (!_selectedUnit.IsDead)
                {
                    _selectedUnit.HP = _selectedUnit._health.MaxValue;
                    _level.LocalPlayer.Money -= _selectedUnit.BuildItem.RepairCost;
                    UpdateSelectedUnitDetails();
                }
            }
        }

        /// <summary>
        /// Closing the game-over popup returns to the front screen.
        /// </summary>
        private void FinishPopup_Closed(object sender, Liquid.DialogEventArgs e)
        {
            highscoreSubmitButton_Click(sender, null);
        }

        /// <summary>
        /// Sells the selected unit through the level, refreshes the credits while it is still
        /// selected, then clears the selection.
        /// </summary>
        private void ElementSellButton_Click(object sender, RoutedEventArgs e)
        {
            if (this._selectedUnit != null)
            {
                if (!_selectedUnit.IsDead)
                {
                    _level.SellUnit(_selectedUnit);
                    UpdateSelectedUnitDetails();
                    ClearSelectedUnit();
                }
            }
        }

        /// <summary>
        /// The close button on the help bubble fades it out and ends the help sequence.
        /// </summary>
        private void helpClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloseHelpBubble();
        }
		#endregion
	}
}
