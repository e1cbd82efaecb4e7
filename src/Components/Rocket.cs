namespace SuperTowerDefense.Components
{
    /// <summary> The missile turret's shot: a bullet whose sprite turns to face its target. </summary>
    public class Rocket : Bullet
    {
        public Rocket(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
        }
    }
}
