using System.Windows;

namespace SuperTowerDefense.Components
{
    /// <summary>
    /// A character that moves: it starts and stops, speeds up, and asks before each step whether
    /// the move is allowed.
    /// </summary>
    public class CharacterEx : Character
    {
        public event GameVisualEventHandler MoveStart;
        public event GameVisualEventHandler MoveEnd;
        public event GameVisualEventHandler CanCharacterMove;

        /// <summary> 0 at rest up to 1 at full speed. </summary>
        public double Acceleration { get; set; }

        public bool IsStopped { get; private set; }

        public CharacterEx(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
            IsStopped = true;
        }

        public void Start()
        {
            IsStopped = false;

            if (MoveStart != null)
            {
                MoveStart(this, new GameVisualEventArgs());
            }
        }

        public void Stop()
        {
            IsStopped = true;

            if (MoveEnd != null)
            {
                MoveEnd(this, new GameVisualEventArgs());
            }
        }

        public void RaiseCanCharacterMove(GameVisualEventArgs e)
        {
            if (CanCharacterMove != null)
            {
                CanCharacterMove(this, e);
            }
        }

        /// <summary> One step along Direction at the current speed, if CheckPosition allows it. </summary>
        protected virtual Point GetNextPosition(Point dir, double rotation, bool forcedCheck)
        {
            Point newPos = new Point(x + Direction.X * Speed.X * Acceleration, y + Direction.Y * Speed.Y * Acceleration);

            if (!CheckPosition(ref newPos, 1))
            {
                return new Point(x, y);
            }

            return newPos;
        }

        protected virtual bool CheckPosition(ref Point newPosition, double scope)
        {
            return true;
        }

        protected virtual void CannotFireTargetBlocked()
        {
        }
    }
}
