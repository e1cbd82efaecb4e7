namespace SuperTowerDefense.Components
{
    public enum GameUnitType
    {
        None,
        Base,
        Cannon,
        AntiAir,
        BigCannon,
        LaserCannon,
        MachineGun,
        MissileTurret,
        PlasmaCannon,
        Tank1,
        Tank2,
        Tank3,
        Buggy1,
        Buggy2,
        Launcher1,
        Trike1,
        Bike1,
        MiscUnit1,
        MiscUnit2,
        Glider,
        Fighter
    }

    public enum GameUnitMovementType { Static, Moving }

    /// <summary> What a unit is (Ground or Air) and what a weapon can hit. </summary>
    public enum Targets { All, Ground, Air }

    public enum CpuState { Tracking, Moving }

    public enum WeaponType { None, MachineGun, Rocket, CannonShell, BigCannonShell, Laser, Plasma, AntiAir }

    /// <summary> What fills a path-finding cell. </summary>
    public enum GridElement { Empty, Object, Unit, Destructable, Bonus }

    public enum PlayState { Forward, Backward, Stopped }

    public enum LoopState { PlayOnce, Loop }

    public enum SoundType { MachineGun, Rocket, CannonShell, Laser, AntiAir, Hit, Explosion }

    public enum PowerupType { }
}
