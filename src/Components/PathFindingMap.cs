using System;
using System.Collections.Generic;

namespace SuperTowerDefense.Components
{
    /// <summary>
    /// The level's grid of 23 columns by 15 rows, and the search for a route across it. Ground
    /// units may enter cells whose type is in WalkableTypes; a cell off the grid is blocked.
    /// </summary>
    public class PathFindingMap
    {
        public const int Columns = 23;
        public const int Rows = 15;

        public CellContent[,] Grid { get; private set; }
        public List<GridElement> WalkableTypes { get; private set; }

        /// <summary> Cells that a search treats as blocked, so that later units take other routes. </summary>
        public List<CellRef> PathFindingIgnore { get; private set; }

        public PathFindingMap()
        {
            Grid = new CellContent[Columns, Rows];
            WalkableTypes = new List<GridElement>();
            PathFindingIgnore = new List<CellRef>();

            for (int i = 0; i < Columns; i++)
            {
                for (int j = 0; j < Rows; j++)
                {
                    Grid[i, j] = CellContent.Empty();
                }
            }
        }

        private static bool IsOnGrid(int x, int y)
        {
            return x >= 0 && y >= 0 && x < Columns && y < Rows;
        }

        public CellContent Get(int x, int y)
        {
            if (!IsOnGrid(x, y))
            {
                return new CellContent(GridElement.Object, null);
            }
            return Grid[x, y];
        }

        public void Set(int x, int y, CellContent content)
        {
            if (IsOnGrid(x, y))
            {
                Grid[x, y] = content;
            }
        }

        private bool IsWalkable(int x, int y, bool useIgnoreList)
        {
            if (!IsOnGrid(x, y) || !WalkableTypes.Contains(Grid[x, y].Type))
            {
                return false;
            }
            return !useIgnoreList || !PathFindingIgnore.Exists(c => c.X == x && c.Y == y);
        }

        /// <summary>
        /// A* search in four directions from (x1,y1) to (x2,y2). The goal may be entered whatever
        /// fills it. Returns the goal cell, whose Parent chain leads back to the start, or null
        /// when no route exists.
        /// </summary>
        public CellRef FindPath(int x1, int y1, int x2, int y2, bool useIgnoreList = true)
        {
            int[] stepX = { 0, 1, 0, -1 };
            int[] stepY = { -1, 0, 1, 0 };
            List<CellRef> open = new List<CellRef>();
            Dictionary<int, CellRef> seen = new Dictionary<int, CellRef>();
            HashSet<int> closed = new HashSet<int>();

            CellRef start = new CellRef(null, y1 * Columns + x1, x1, y1, 0, Common.GetDistanceValue(x1, y1, x2, y2));
            open.Add(start);
            seen[start.Index] = start;

            while (open.Count > 0)
            {
                CellRef current = open[0];
                foreach (CellRef cell in open)
                {
                    if (cell.FCost < current.FCost)
                    {
                        current = cell;
                    }
                }

                if (current.X == x2 && current.Y == y2)
                {
                    return current;
                }

                open.Remove(current);
                closed.Add(current.Index);

                for (int i = 0; i < 4; i++)
                {
                    int nx = current.X + stepX[i];
                    int ny = current.Y + stepY[i];
                    int index = ny * Columns + nx;

                    if (closed.Contains(index) || !((nx == x2 && ny == y2) || IsWalkable(nx, ny, useIgnoreList)))
                    {
                        continue;
                    }

                    int gCost = current.GCost + 10;
                    CellRef known;
                    if (seen.TryGetValue(index, out known))
                    {
                        if (gCost < known.GCost)
                        {
                            known.GCost = gCost;
                            known.Parent = current;
                        }
                        continue;
                    }

                    CellRef next = new CellRef(current, index, nx, ny, gCost, Common.GetDistanceValue(nx, ny, x2, y2));
                    seen[index] = next;
                    open.Add(next);
                }
            }

            return null;
        }

        /// <summary> True when no Object cell lies on the straight line between the two cells. </summary>
        public bool TestLOS(int x1, int y1, int x2, int y2)
        {
            int dx = Math.Abs(x2 - x1);
            int dy = -Math.Abs(y2 - y1);
            int sx = x1 < x2 ? 1 : -1;
            int sy = y1 < y2 ? 1 : -1;
            int error = dx + dy;
            int x = x1;
            int y = y1;

            while (x != x2 || y != y2)
            {
                if ((x != x1 || y != y1) && Get(x, y).Type == GridElement.Object)
                {
                    return false;
                }

                int e2 = 2 * error;
                if (e2 >= dy)
                {
                    error += dy;
                    x += sx;
                }
                if (e2 <= dx)
                {
                    error += dx;
                    y += sy;
                }
            }

            return true;
        }
    }
}
