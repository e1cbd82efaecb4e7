using System.Collections.Generic;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
    /// <summary> The high-score table: one row per score, with rank, user, score, map and date. </summary>
    public class Highscores : StackPanel
    {
        public void Build(List<Highscore> highscores)
        {
            Children.Clear();

            for (int i = 0; i < highscores.Count; i++)
            {
                Highscore score = highscores[i];
                Children.Add(new TextBlock()
                {
                    Text = (i + 1).ToString() + ". " + score.Username + " " + score.Score.ToString().PadLeft(8, '0') + " "
                        + Common.GetLevelName(score.Level) + " " + score.Date.ToString("yyyy-MM-dd")
                });
            }
        }
    }
}
