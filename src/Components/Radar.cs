/*
 * A unit whose sprite turns 2 degrees on every update before the normal unit update runs.
 */
namespace SuperTowerDefense.Components
{
    public class Radar : GameUnit
    {
        public Radar(string image, int count, int frameDelay):base(image, count, frameDelay)
        {
        }

        public override void Update()
        {
            this.Rotation += 2;
            base.Update();
        }
    }
}
