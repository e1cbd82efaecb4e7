/*
 * Barrel is a Destructable that passes its image and frame settings to the base and sets MoveSteps
 * to 1 and Strength to 0.5.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SuperTowerDefense.Components
{
    public class Barrel : Destructable
    {
        public Barrel(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
            MoveSteps = 1;
            Strength = 0.5;
        }
    }
}
