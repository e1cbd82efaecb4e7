/*
 * Plays its animation through the base update and deletes itself on the update where playback has
 * stopped.
 */
namespace SuperTowerDefense.Components
{
    public class Explosion : GameVisual
    {
        public Explosion(string image, int count, int frameDelay):base(image, count, frameDelay)
        {
            
        }

        public override void Update()
        {
            base.Update();
            if (PlayState == PlayState.Stopped)
            {
                Delete();
            }
        }
    }
}
