/*
 * Describes one wave of attackers and builds it from a Wave element in XML. A wave with a Loop
 * attribute records only that number. Otherwise, a Type attribute makes Count identical units with
 * a fixed score and money per type, spread over the listed start grid cells; without Type, each
 * nested Unit element becomes its own WaveUnit. Clone gives a copy whose unit list holds cloned
 * units, so changing one wave's units does not touch the other's.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace SuperTowerDefense.Components
{
	public class AttackWave
	{
		public List<WaveUnit> Units { get; set; }
		public int UnitScore { get; set; }
		public int UnitMoney { get; set; }
		public int Delay { get; set; }
		public int Loop { get; set; }
		public double SpeedMultiplier { get; set; }
		public int Level { get; set; }

		/// <summary> Create a simple Wave </summary>
		public AttackWave()
		{
			Units = new List<WaveUnit>();
			SpeedMultiplier = 1;
		}
		
		/// <summary> Create an AttackWave using a Xml Reader </summary>
		public AttackWave(XmlReader reader)
		{
			Units = new List<WaveUnit>();
			// In the Loop form, Delay and SpeedMultiplier stay 0 and Units stays empty.
			Loop = 0;
			
			if (reader.GetAttribute("Loop") != null)
			{
				Loop = int.Parse(reader.GetAttribute("Loop"));
			}
			else
			{
				// Both lists are read with one shared index that wraps on the X list's length, so
				// StartGridY needs at least as many entries as StartGridX.
				string[] xPoints = reader.GetAttribute("StartGridX").Split(',');
				string[] yPoints = reader.GetAttribute("StartGridY").Split(',');
				// The delay read from XML is halved by the shift, so 100 becomes 50. Unit delays
				// are halved the same way.
				Delay = int.Parse(reader.GetAttribute("Delay")) >> 1;
				SpeedMultiplier = 1;

				if (reader.GetAttribute("Type") != null)
				{
					// Matching ignores case, and a name that is not a GameUnitType throws.
					GameUnitType type = (GameUnitType)Enum.Parse(typeof(GameUnitType), reader.GetAttribute("Type"), true);
					
					// Types not listed here leave UnitScore and UnitMoney at 0.
					switch (type)
					{
						case GameUnitType.Bike1:
							UnitScore = 200;
							UnitMoney = 40;
							break;
						case GameUnitType.Buggy1:
							UnitScore = 260;
							UnitMoney = 55;
							break;
						case GameUnitType.Buggy2:
							UnitScore = 360;
							UnitMoney = 75;
							break;
						case GameUnitType.Fighter:
							UnitScore = 450;
							UnitMoney = 110;
							break;
						case GameUnitType.Glider:
							UnitScore = 320;
							UnitMoney = 65;
							break;
						case GameUnitType.Launcher1:
							UnitScore = 350;
							UnitMoney = 90;
							break;
						case GameUnitType.MiscUnit1:
							UnitScore = 320;
							UnitMoney = 70;
							break;
						case GameUnitType.MiscUnit2:
							UnitScore = 450;
							UnitMoney = 100;
							break;
						case GameUnitType.Tank1:
							UnitScore = 400;
							UnitMoney = 100;
							break;
						case GameUnitType.Tank2:
							UnitScore = 550;
							UnitMoney = 130;
							break;
						case GameUnitType.Tank3:
							UnitScore = 320;
							UnitMoney = 70;
							break;
						case GameUnitType.Trike1:
							UnitScore = 240;
							UnitMoney = 40;
							break;
					}
					
					int count = int.Parse(reader.GetAttribute("Count"));
					int unitDelay = int.Parse(reader.GetAttribute("UnitDelay"));
					int i, j;
					int xp, yp;
					
					// With Count 5 and three start cells, units go to cells 0, 1, 2, 0, 1.
					for (i = 0, j = 0; i < count; i++)
					{
						xp = int.Parse(xPoints[j]);
						yp = int.Parse(yPoints[j++]);
					
						if (j >= xPoints.Length) { j = 0; }
						
						Units.Add(new WaveUnit(type, unitDelay >> 1, xp, yp));
					}
				}
				else
				{
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element && reader.Name == "Unit")
						{
							Units.Add(new WaveUnit(reader));
						}
						else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Wave")
						{
							// Steps past the closing Wave tag so the caller's reader continues at
							// the next node.
							reader.Read();
							break;
						}
					}
				}
			}
		}
		
		public AttackWave Clone()
		{
			AttackWave clone = new AttackWave();
			
			foreach (var item in Units)
			{
				clone.Units.Add(item.Clone());
			}
			
			clone.UnitScore = UnitScore;
			clone.UnitMoney = UnitMoney;
			clone.Delay = Delay;
			clone.Loop = Loop;
			clone.SpeedMultiplier = SpeedMultiplier;
			clone.Level = this.Level;
			
			return clone;
		}
	}
}
