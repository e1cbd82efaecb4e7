/*
 * CpuPlayer is a Player whose Update first runs UpdateUnitDeployments and then the base Player
 * update.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SuperTowerDefense.Components
{
    public class CpuPlayer : Player
    {
        public CpuPlayer(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
        }

        public override void Update()
        {
            UpdateUnitDeployments();
            base.Update();
        }
    }
}
