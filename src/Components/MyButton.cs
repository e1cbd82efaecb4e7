using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
    /// <summary> The game's button, as the pages' markup names it. </summary>
    public class MyButton : Button
    {
    }
}
