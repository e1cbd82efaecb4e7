using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace SuperTowerDefense.Components
{
	public class GameVisual : Canvas
	{
		protected Canvas _main = new Canvas();
		protected int MoveSteps { get; set; }
		
		public string ID { get; set; }
		
		private List<Point> _transformedPoints = new List<Point>();
		public List<Point> TransformedPoints { get { return _transformedPoints; } }
		public ScaleTransform ScaleTransform { get; set; }
		public RotateTransform RotationTransform { get; set; }
		
		public ScaleTransform ShadowScaleTransform { get; set; }
		public RotateTransform ShadowRotationTransform { get; set; }
		
		/// <summary> The play state of the GameVisual </summary>
		public PlayState PlayState { get; set; }
		/// <summary> The loop state of the GameVisual </summary>
		public LoopState LoopState { get; set; }
		/// <summary> List of frame numbers that specify the frames to be played </summary>
		public List<int> Frames { get; set; }
		/// <summary> The current frame being displayed </summary>
		public int CurrentFrame { get; set; }
		
		Image _shadow;
		public string ShadowImage { get; set; }
		
		int _initialHideCounter;

		public int Index { get; set; }
		public double ShadowOffset { get; set; }
		public double ShadowOpacity { get; set; }
		
		public Point Center
		{
			get
			{
				// The centre assumes Width and Height are set. They stay unset until the first
				// frame image has loaded.
				return new Point(x + Width * .5, y + Height * .5);
			}
		}
		
		public virtual double x
		{
			get
			{
				return Canvas.GetLeft(this);
			}
			set
			{
				// NaN positions are ignored, so the element keeps its last position.
				if (!double.IsNaN(value))
				{
					Canvas.SetLeft(this, value);
				}
			}
		}
		
		public virtual double y
		{
			get
			{
				return Canvas.GetTop(this);
			}
			set
			{
				if (!double.IsNaN(value))
				{
					Canvas.SetTop(this, value);
				}
			}
		}
		
		public int z
		{
			get
			{
				return Canvas.GetZIndex(this);
			}
			set
			{
				Canvas.SetZIndex(this, value);
			}
		}
		
		public virtual double Rotation
		{
			get
			{
				return RotationTransform.Angle;
			}
			set
			{
				// The shadow's rotation always follows the sprite's normalized angle.
				RotationTransform.Angle = Common.NormalizeAngle(value);
				ShadowRotationTransform.Angle = RotationTransform.Angle;
			}
		}
		
		public event GameVisualEventHandler CanElementMove;
		public event GameVisualEventHandler RemoveElement;
		
		public Point Direction { get; set; }
		public Point Speed { get; set; }
		public double TurningSpeed { get; set; }
		public Point[] CollisionPoints { get; set; }
		
		public int Wait { get; set; }
		public string OriginalImageString { get; set; }

		public bool UpdateThisTurn { get; set; }
		public bool SmallUpdateThisTurn { get; set; }
		
		public GameVisual(string image, int count, int frameDelay)
		{
			_main = new Canvas();
			// This transform is only a placeholder. It is replaced below with the
			// rotate-then-scale group.
			_main.RenderTransform = new RotateTransform();
			
			Children.Add(_main);
			
			OriginalImageString = image;
			CollisionPoints = null;
			MoveSteps = 1;
			
			Frames = new List<int>();
			CurrentFrame = 0;
			PlayState = PlayState.Forward;
			LoopState = LoopState.PlayOnce;
			
			ScaleTransform = new ScaleTransform();
			ShadowRotationTransform = new RotateTransform();
			RotationTransform = new RotateTransform();
			
			ShadowImage = string.Empty;
			Wait = 0;
			Index = 0;
			ShadowOffset = 0;
			
			ResetVisual(image, count, frameDelay);

			TransformGroup matrix = new TransformGroup();
			matrix.Children.Add(RotationTransform);
			matrix.Children.Add(ScaleTransform);
			_main.RenderTransform = matrix;

			// The sprite starts invisible. It becomes visible one UpdateHiddenState call after its
			// image has loaded, which hides the frame drawn before its size is known.
			_main.Opacity = 0;
			Reset();
			
			CacheMode = new BitmapCache();
		}
		
		/// <summary>
		/// Returns the two ends of the centre line along the longer side. A square uses the
		/// vertical line.
		/// </summary>
		public void GetHitTestCenters(out Point a, out Point b)
		{
			if (Width > Height)
			{
				a = new Point(x, y + Height * .5);
				b = new Point(x + Width, a.Y);
			}
			else
			{
				a = new Point(x + Width * .5, y);
				b = new Point(a.X, y + Height);
			}
		}
		
		public bool IsShadowEnabled()
		{
			return _shadow != null && Children.Contains(_shadow);
		}

		public void SetShadowEnabledState(bool state, double offset, double opacity)
		{
			// Without a shadow image path, the call does nothing, whatever state is asked for.
			if (ShadowImage.Length == 0)
			{
				return;
			}

			if (state)
			{
				if (_shadow == null)
				{
					_shadow = new Image()
					{	Source = new BitmapImage(new Uri(ShadowImage, UriKind.Relative)),
						Stretch = Stretch.None,
						Opacity = opacity,
					};

					Canvas.SetLeft(_shadow, 2);
					Canvas.SetTop(_shadow, offset);
					_shadow.RenderTransform = ShadowRotationTransform;
					// The shadow goes at index 0 of this canvas, so it draws behind _main.
					Children.Insert(0, _shadow);
				}
			}
			else if (_shadow != null)
			{
				Children.Remove(_shadow);
				_shadow = null;
			}
		}
		
		/// <summary> Sets the visual of the game GameVisual. </summary>
		/// <param name="image">Path to the image</param>
		/// <param name="count">Number of frames</param>
		/// <param name="frameDelay">Delay between frames</param>
		public void ResetVisual(string image, int count, int frameDelay)
		{
			_main.Children.Clear();
			
			Frames = new List<int>();
			CurrentFrame = 0;
			PlayState = PlayState.Forward;
			LoopState = LoopState.PlayOnce;
			Wait = 0;
			
			// An empty path leaves the sprite with no images and no frames, so UpdateFrame returns
			// at once.
			if (image.Length == 0)
			{
				return;
			}
			
			// Loads image_1.png through image_N.png. Only the first starts visible, and each later
			// frame is shown by UpdateFrame.
			for (int i = 1; i <= count; i++)
			{
				Image img = AddImage(image + "_" + i + ".png", false);
				
				if (i == 1)
				{
					img.Visibility = Visibility.Visible;
				}
			}
			
			Add1TimeAnimation(count, frameDelay);
		}
		
		/// <summary>
		/// Each frame index is repeated frameDelay times. For example, a count of 3 with a delay of
		/// 2 gives 0,0,1,1,2,2. A delay of 0 adds nothing.
		/// </summary>
		public void Add1TimeAnimation(int count, int frameDelay)
		{
			for (int i = 0; i < count; i++)
			{
				for (int j = 0; j < frameDelay; j++)
				{
					Frames.Add(i);
				}
			}
		}
		
		public virtual void Reset()
		{
			Direction = new Point(0, 0);
			Speed = new Point(0, 0);
			TurningSpeed = 1;
			
			UpdateThisTurn = true;
		}
		
		public virtual void Update()
		{
			Move();
			UpdateFrame();
		}
		
		public virtual void UpdateHiddenState()
		{
			if (_initialHideCounter > 0)
			{
				_initialHideCounter--;
				if (_initialHideCounter == 0)
				{
					_main.Opacity = 1;
				}
			}
		}
		
		/// <summary> Updates the frame of the game GameVisual. </summary>
		public virtual void UpdateFrame()
		{
			UpdateHiddenState();
			
			if (Frames.Count == 0)
			{
				return;
			}
			
			// Frame numbers index _main.Children directly, so the frame images must be the first
			// children, in order.
			UIElement shownFrame = _main.Children[Frames[CurrentFrame]];
			
			// A nonzero Wait holds the current frame for that many calls.
			if (Wait == 0)
			{
				switch (PlayState)
				{
					case PlayState.Forward:
						if (CurrentFrame < Frames.Count - 1)
						{
							CurrentFrame++;
						}
						else
						{
							if (LoopState == LoopState.Loop)
							{
								CurrentFrame = 0;
							}
							else
							{
								// When playback stops, CurrentFrame stays on its last value, so
								// that frame remains shown.
								PlayState = PlayState.Stopped;
							}
						}
						break;
						
					case PlayState.Backward:
						if (CurrentFrame > 0)
						{
							CurrentFrame--;
						}
						else
						{
							if (LoopState == LoopState.Loop)
							{
								CurrentFrame = Frames.Count - 1;
							}
							else
							{
								PlayState = PlayState.Stopped;
							}
						}
						break;
				}
			}
			else
			{
				Wait--;
				
				if (Wait < 0)
				{
					Wait = 0;
				}
			}
			
			UIElement nextFrame = _main.Children[Frames[CurrentFrame]];
			
			// Visibility changes only when the shown image actually changes.
			if (shownFrame != nextFrame)
			{
				shownFrame.Visibility = Visibility.Collapsed;
				nextFrame.Visibility = Visibility.Visible;
			}
		}
		
		/// <summary> Moves the GameVisual object and updates direction </summary>
		public virtual void Move()
		{
			GameVisualEventArgs ev;
			
			// With a zero direction, no move is tried and no event is raised.
			if (Direction.X != 0 || Direction.Y != 0)
			{
				ev = new GameVisualEventArgs();
				
				// Without a CanElementMove handler, the sprite never moves. A handler may cancel
				// the move or change NewPosition.
				if (CanElementMove != null)
				{
					// Speed scales each axis separately.
					ev.NewPosition = new Point(x + (Direction.X * Speed.X), y + (Direction.Y * Speed.Y));
					CanElementMove(this, ev);
				
					if (!ev.Cancel)
					{
						x = ev.NewPosition.X;
						y = ev.NewPosition.Y;
					}
				}
			}
		}
		
		/// <summary> Performs a simple test to see if two GameVisuals have hit. </summary>
		/// <param name="element">The GameVisual to test hit with.</param>
		public bool RoughHitTest(GameVisual element)
		{
			double xpos = x + Width * .5;
			double ypos = y + Height * .5;
			
			// True when this sprite's centre lies inside a box three times the element's size,
			// centred on the element.
			return (element != null && xpos >= element.x - element.Width && xpos < element.x + element.Width * 2 && ypos >= element.y - element.Height && ypos < element.y + element.Height * 2);
		}
		
		/// <summary> Performs a precise hit test with another GameVisual </summary>
		/// <param name="element">The GameVisual</param>
		public bool HitTest(GameVisual element)
		{
			Rect rect1 = new Rect(x, y, Width, Height);
			// The element's box is shifted 5 up and left, but only 5 is added to its size. Its
			// right and bottom edges therefore stay where they were. For example, x 100 with width
			// 20 gives the range 95 to 120.
			Rect rect2 = new Rect(element.x - 5, element.y - 5, element.Width + 5, element.Height + 5);
			
			// Tests whether any corner of either box lies inside the other. Edges use an inclusive
			// start and an exclusive end.
			if ((rect2.Left >= rect1.Left) && (rect2.Left < rect1.Right) &&
				(rect2.Top >= rect1.Top) && (rect2.Top < rect1.Bottom))
			{
				return true;
			}
			else if ((rect2.Right >= rect1.Left) && (rect2.Right < rect1.Right) &&
				(rect2.Top >= rect1.Top) && (rect2.Top < rect1.Bottom))
			{
				return true;
			}
			else if ((rect2.Left >= rect1.Left) && (rect2.Left < rect1.Right) &&
				(rect2.Bottom >= rect1.Top) && (rect2.Bottom < rect1.Bottom))
			{
				return true;
			}
			else if ((rect2.Right >= rect1.Left) && (rect2.Right < rect1.Right) &&
				(rect2.Bottom >= rect1.Top) && (rect2.Bottom < rect1.Bottom))
			{
				return true;
			}
			else if ((rect1.Left >= rect2.Left) && (rect1.Left < rect2.Right) &&
				(rect1.Top >= rect2.Top) && (rect1.Top < rect2.Bottom))
			{
				return true;
			}
			else if ((rect1.Right >= rect2.Left) && (rect1.Right < rect2.Right) &&
				(rect1.Top >= rect2.Top) && (rect1.Top < rect2.Bottom))
			{
				return true;
			}
			else if ((rect1.Left >= rect2.Left) && (rect1.Left < rect2.Right) &&
				(rect1.Bottom >= rect2.Top) && (rect1.Bottom < rect2.Bottom))
			{
				return true;
			}
			else if ((rect1.Right >= rect2.Left) && (rect1.Right < rect2.Right) &&
				(rect1.Bottom >= rect2.Top) && (rect1.Bottom < rect2.Bottom))
			{
				return true;
			}
			
			return false;
		}
		
		/// <summary> Checks if the specified point is in the area of the current </summary>
		/// <param name="p">The point</param>
		public bool HitTest(Point p)
		{
			return (p.X >= x && p.X < x + Width) && (p.Y >= y && p.Y < y + Height);
		}
		
		/// <summary> Performs a collision detection using the TransformCollisionPoints </summary>
		/// <param name="element">The GameVisual to test with</param>
		/// <param name="startPointIndex">Sets the index of the start collision point.</param>
		/// <param name="length">Sets the end collision point index.</param>
		public int HitTest(UIElement element, int startPointIndex, int length)
		{
			Point pos = new Point(Canvas.GetLeft(element), Canvas.GetTop(element));
			Size size;
			
			if (element is GameVisual)
			{
				// GameVisual sizes come from Width and Height. Other elements use their laid-out
				// actual size.
				size = new Size((double)element.GetValue(Canvas.WidthProperty), (double)element.GetValue(Canvas.HeightProperty));
			}
			else
			{
				size = new Size((double)element.GetValue(Canvas.ActualWidthProperty), (double)element.GetValue(Canvas.ActualHeightProperty));
			}
			
			return HitTest(pos, size, startPointIndex, length);
		}

		/// <summary> Performs a collision detection using the TransformCollisionPoints </summary>
		/// <param name="pos">The position to test with</param>
		/// <param name="size">The size of the object to test with</param>
		/// <param name="startPointIndex">Sets the index of the start collision point.</param>
		/// <param name="length">Sets the end collision point index.</param>
		public int HitTest(Point pos, Size size, int startPointIndex, int length)
		{
			GetTransformedCollisionPoints(startPointIndex, length);
			
			// Returns the hit point's index relative to startPointIndex, -1 when no point hits, or
			// 999 when more than one point hits.
			int result = -1;
			int j = 0;
			int hit = 0;
			
			for (int i = startPointIndex; i < startPointIndex + length; i++)
			{
				// Reads _transformedPoints with absolute indices, so it relies on the list set by
				// UpdateTransformedPoints covering every collision point.
				var item = _transformedPoints[i];
				
				if (item.X + x >= pos.X && item.X + x < pos.X + size.Width &&
					item.Y + y >= pos.Y && item.Y + y < pos.Y + size.Height)
				{
					result = j;
					hit++;
				}
				
				j++;
			}
			
			if (hit > 1)
			{
				result = 999;
			}

			return result;
		}

		/// <summary> Updates the transformed points </summary>
		public void UpdateTransformedPoints()
		{
			_transformedPoints = GetTransformedCollisionPoints(0, CollisionPoints.Length);
		}
		
		/// <summary> Gets the transformed collision points relative to its rotation </summary>
		/// <returns> The collision points </returns>
		public List<Point> GetTransformedCollisionPoints()
		{
			return GetTransformedCollisionPoints(0, CollisionPoints.Length);
		}
		
		/// <summary> Gets the transformed collision points relative to its rotation </summary>
		/// <param name="startPointIndex">Sets the index of the start collision point.</param>
		/// <param name="length">Sets the end collision point index.</param>
		/// <returns> The collision points </returns>
		public List<Point> GetTransformedCollisionPoints(int startPointIndex, int length)
		{
			Point3 point3;
			
			// The 2D point is treated as X and Z in 3D and rotated about Y by the negative angle.
			// This matches the screen rotation.
			Matrix3D rotationMatrix = MatrixUtility.CreateRotationY(MatrixUtility.DegToRad(-Rotation));
			List<Point> result = new List<Point>();
			
			double halfWidth = Width * .5;
			double halfHeight = Height * .5;
			
			for (int i = startPointIndex; i < startPointIndex + length; i++)
			{
				Point point = CollisionPoints[i];
				// Points are rotated about the sprite's centre, then shifted back to top-left
				// coordinates.
				point3 = new Point3(point.X - halfWidth, 0, point.Y - halfHeight);
				point3 = MatrixUtility.ApplyMatrixToVector(point3, rotationMatrix);
				
				result.Add(new Point(point3.X + halfWidth, point3.Z + halfHeight));
			}

			return result;
		}
		
		/// <summary>
		/// Rotates an offset by the sprite's angle. No position is added, so the result is a
		/// direction only.
		/// </summary>
		public Point GetDirection(Point offset)
		{
			Point3 p = new Point3(offset.X, 0, offset.Y);
			Matrix3D m = MatrixUtility.CreateRotationY(MatrixUtility.DegToRad(-Rotation));
			p = MatrixUtility.ApplyMatrixToVector(p, m);
			
			return new Point(p.X, p.Z);
		}
		
		/// <summary> Adds a child image to the game GameVisual </summary>
		/// <param name="image">Path to the image</param>
		/// <param name="prepend">Add to the back of the game GameVisual</param>
		public Image AddImage(string image, bool prepend)
		{
			BitmapImage bitmap = new BitmapImage(new Uri(image, UriKind.Relative));
			Image img = new Image()
			{	Source = bitmap,
				Stretch = Stretch.None,
				Visibility = Visibility.Collapsed,
			};
			
			img.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(img_ImageFailed);
			img.ImageOpened += new EventHandler<RoutedEventArgs>(img_ImageOpened);
			
			if (!prepend)
			{
				_main.Children.Add(img);
			}
			else
			{
				_main.Children.Insert(0, img);
			}
			
			return img;
		}
		
		private void img_ImageFailed(object sender, ExceptionRoutedEventArgs e)
		{
		}
		
		public void Delete()
		{
			if (RemoveElement != null)
			{
				RemoveElement(this, new GameVisualEventArgs());
			}
		}
		
		protected virtual void OnSizeChanged()
		{
			
		}
		
		public virtual void UpdateZ()
		{
			// The draw order grows with y weighted by 17 plus x. For example, (10, 20) gives 350.
			Canvas.SetZIndex(this, (int)(y * 17 + x));
		}
		
		public override string ToString()
		{
			return ID;
		}
		
		public virtual void Dispose()
		{
			_transformedPoints.Clear();
			_main.Children.Clear();
			Frames.Clear();
			CollisionPoints = null;
			
			Children.Clear();
		}

		private void img_ImageOpened(object sender, RoutedEventArgs e)
		{
			Image img = (Image)sender;
			BitmapImage bmp = (BitmapImage)img.Source;
			
			// Each opened frame image resets the sprite's size to that image's pixel size.
			Width = bmp.PixelWidth;
			Height = bmp.PixelHeight;
			
			_main.Width = bmp.PixelWidth;
			_main.Height = bmp.PixelHeight;
			
			if (_shadow != null)
			{
				_shadow.Width = bmp.PixelWidth;
				_shadow.Height = bmp.PixelHeight;
				_shadow.RenderTransformOrigin = new Point(.5, .5);
			}
			
			_main.RenderTransformOrigin = new Point(.5, .5);
			// The scale centre is set from the loaded size. Before any image opens, it stays at
			// the top-left corner.
			ScaleTransform.CenterX = Width * .5;
			ScaleTransform.CenterY = Height * .5;
			
			OnSizeChanged();
			
			// A counter of 1 makes the next UpdateHiddenState call show the sprite.
			_initialHideCounter = 1;
		}
	}
}
