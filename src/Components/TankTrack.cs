/*
 * Holds one ink Stroke together with the tick number given when it was created; both properties
 * can be replaced later.
 */
using System.Windows;
using System.Windows.Ink;

namespace SuperTowerDefense.Components
{
    public class TankTrack
    {
        public int TickCreated
        {
            get;
            set;
        }

        public Stroke Stroke
        {
            get;
            set;
        }

        public TankTrack(int tick, Stroke stroke)
        {
            this.TickCreated = tick;
            this.Stroke = stroke;
        }
    }
}
