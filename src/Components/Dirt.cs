namespace SuperTowerDefense.Components
{
    /// <summary> The scorch mark left on the ground where something was destroyed. </summary>
    public class Dirt : GameVisual
    {
        public Dirt(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
        }
    }
}
