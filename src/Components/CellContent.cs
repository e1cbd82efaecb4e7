namespace SuperTowerDefense.Components
{
    /// <summary> One cell of the path-finding grid: what kind of thing fills it, and the thing. </summary>
    public class CellContent
    {
        public GridElement Type { get; set; }
        public Collidable Content { get; set; }

        public CellContent(GridElement type, Collidable content)
        {
            Type = type;
            Content = content;
        }

        public static CellContent Empty()
        {
            return new CellContent(GridElement.Empty, null);
        }
    }
}
