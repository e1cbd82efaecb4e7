/*
 * CellRef is one grid cell in a path search: the cost from the start (GCost), an estimated cost to
 * the goal (HCost) and a Parent link, so that the chain from any goal cell back to the start is
 * the found path. GetPath walks that chain and stamps each cell with the current Common.Ticks in
 * TickCreated.
 */
using System;
using System.Collections.Generic;

namespace SuperTowerDefense.Components
{
    public class CellRef
    {
        public int Index { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public CellRef Parent { get; set; }

        public int GCost { get; set; }
        public int HCost { get; set; }
        /// <summary>
        /// The usual score for choosing the next cell to expand, e.g. GCost 14 and HCost 30 give
        /// 44.
        /// </summary>
        public int FCost
        {
            get { return (GCost + HCost); }
        }

        public Destructable Element { get; set; }

        /// <summary>
        /// used to check when path should be regenerated
        /// </summary>
        public int TickCreated { get; set; }


        public CellRef()
        {
            Index = 0;
            X = 0;
            Y = 0;
            Parent = null;
            GCost = 0;
            HCost = 0;
            TickCreated = 0;
        }
        public CellRef(int x, int y)
        {
            X = x;
            Y = y;
            TickCreated = 0;
        }

        public CellRef(CellRef parent, int index, int x, int y, int gCost, int hCost)
        {
            Parent = parent;
            Index = index;
            X = x;
            Y = y;
            GCost = gCost;
            HCost = hCost;
            TickCreated = 0;
        }

        /// <summary>
        /// Copies position, costs and Parent, but not Element, and resets TickCreated to 0.
        /// </summary>
        public CellRef(CellRef source)
        {
            Parent = source.Parent;
            Index = source.Index;
            X = source.X;
            Y = source.Y;
            GCost = source.GCost;
            HCost = source.HCost;
            TickCreated = 0;
        }

        /// <summary>
        /// Returns the cells ordered from the start cell, the one with no Parent, to this cell.
        /// </summary>
        public List<CellRef> GetPath()
        {
            List<CellRef> list = new List<CellRef>();

            // build a list with all ancestors until parent is null
            CellRef cellRef = this;
            while (cellRef != null)
            {
                cellRef.TickCreated = Common.Ticks;
                // Inserting at the front while walking toward the ancestors reverses the chain
                // into start-first order.
                list.Insert(0, cellRef);
                cellRef = cellRef.Parent;
            }
            return list;
        }

        public override string ToString()
        {
            return X.ToString()  + "," + Y.ToString();
        }
    }
}
