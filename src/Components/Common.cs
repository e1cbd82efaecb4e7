using System;
using System.Windows;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
    /// <summary>
    /// Shared game state: the tick counters, the settings from the page, and the angle and
    /// distance helpers. Angles are in degrees, 0 faces up and they grow clockwise.
    /// </summary>
    public static class Common
    {
        private static int _nextUnitIndex = 0;

        public static Random Random = new Random();

        public static int Ticks = 0;
        public static int UpdateNibble = 0;
        public static int SmallUpdateNibble = 0;

        public static int StaticUnitsUpdated = 0;
        public static int MovingUnitsUpdated = 0;
        public static int BulletsUpdated = 0;

        public static string Username = string.Empty;
        public static string InstanceID = string.Empty;
        public static bool IsFirstPlay = true;
        public static bool IsMusicEnabled = true;
        public static bool IsSfxEnabled = true;

        /// <summary> The site; App replaces it with the page's "website" parameter. </summary>
        public static string WebsiteURL = "http://www.games.example/";
        public static string MusicWebsiteURL = "http://www.games.example/";

        /// <summary> Each read gives the next number. </summary>
        public static int NextUnitIndex
        {
            get { return ++_nextUnitIndex; }
        }

        public static void PlayMusic(MediaElement media)
        {
            if (IsMusicEnabled)
            {
                media.Play();
            }
        }

        public static string GetLevelName(int levelNo)
        {
            switch (levelNo)
            {
                case 1:
                    return "Green Valley";
                case 2:
                    return "Canyon Pass";
                case 3:
                    return "Frozen Lake";
                case 4:
                    return "Snow Fields";
                case 5:
                    return "Ice Vents";
                default:
                    return string.Empty;
            }
        }

        /// <summary> Brings an angle into 0 (inclusive) to 360 (exclusive). </summary>
        public static double NormalizeAngle(double angle)
        {
            angle = angle % 360;
            if (angle < 0)
            {
                angle += 360;
            }
            return angle;
        }

        /// <summary> The heading from one point to another: 0 is up, 90 is right. </summary>
        public static double CalculateAngle(Point from, Point to)
        {
            return NormalizeAngle(Math.Atan2(to.X - from.X, from.Y - to.Y) * 180 / Math.PI);
        }

        /// <summary> The signed turn from current to target, -180 to 180; positive turns clockwise. </summary>
        public static double CalculateDifferenceBetweenAngles(double current, double target)
        {
            double difference = NormalizeAngle(target - current);
            if (difference > 180)
            {
                difference -= 360;
            }
            return difference;
        }

        public static double GetDistanceBetweenPoints(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary> The grid cost between two cells: 10 for each step across or down. </summary>
        public static int GetDistanceValue(int gridX1, int gridY1, int gridX2, int gridY2)
        {
            return (Math.Abs(gridX2 - gridX1) + Math.Abs(gridY2 - gridY1)) * 10;
        }

        /// <summary> The unit vector from a to b; zero when they are the same point. </summary>
        public static Point GetDirectionBetweenPoints(Point a, Point b)
        {
            double length = GetDistanceBetweenPoints(a.X, a.Y, b.X, b.Y);
            if (length == 0)
            {
                return new Point(0, 0);
            }
            return new Point((b.X - a.X) / length, (b.Y - a.Y) / length);
        }
    }
}
