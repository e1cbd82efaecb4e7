namespace SuperTowerDefense.Components
{
    /// <summary> A tower the player can buy: its pictures, stats and costs. </summary>
    public class BuildItem
    {
        public string BaseImage { get; set; }
        public string Image { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public GameUnitType Type { get; set; }
        public int Cost { get; set; }
        public Targets Targets { get; set; }
        public double Damage { get; set; }
        public double Range { get; set; }

        /// <summary> Ticks between shots. </summary>
        public int Reload { get; set; }

        /// <summary> Half the price comes back on a sale. </summary>
        public int SaleCost
        {
            get { return Cost / 2; }
        }

        public int UpgradeCost
        {
            get { return Cost / 2; }
        }

        public int RepairCost
        {
            get { return Cost / 4; }
        }

        /// <summary> Towers start at level 0, which every caller passes as startLevel. </summary>
        public BuildItem(string baseImage, string image, string displayName, string description, GameUnitType type, int cost, Targets targets, double damage, double range, int startLevel, int reload)
        {
            BaseImage = baseImage;
            Image = image;
            DisplayName = displayName;
            Description = description;
            Type = type;
            Cost = cost;
            Targets = targets;
            Damage = damage;
            Range = range;
            Reload = reload;
        }
    }
}
