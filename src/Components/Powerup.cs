namespace SuperTowerDefense.Components
{
    /// <summary> A pick-up on the map; no level creates one yet (see Level.CreatePowerup). </summary>
    public class Powerup
    {
    }
}
