using System;
using System.Xml;

namespace SuperTowerDefense.Components
{
    /// <summary> One unit of an attack wave: its type, the ticks before it comes, and its start cell. </summary>
    public class WaveUnit
    {
        public GameUnitType Type { get; set; }
        public int Delay { get; set; }
        public int StartGridX { get; set; }
        public int StartGridY { get; set; }

        public WaveUnit(GameUnitType type, int delay, int startGridX, int startGridY)
        {
            Type = type;
            Delay = delay;
            StartGridX = startGridX;
            StartGridY = startGridY;
        }

        /// <summary> Reads a Unit element; its delay is halved like the wave's. </summary>
        public WaveUnit(XmlReader reader)
            : this((GameUnitType)Enum.Parse(typeof(GameUnitType), reader.GetAttribute("Type"), true),
                int.Parse(reader.GetAttribute("Delay")) >> 1,
                int.Parse(reader.GetAttribute("StartGridX")),
                int.Parse(reader.GetAttribute("StartGridY")))
        {
        }

        public WaveUnit Clone()
        {
            return new WaveUnit(Type, Delay, StartGridX, StartGridY);
        }
    }
}
