/*
 * Simple data holders: a high-score record, a named component with an ID and a dictionary of
 * string variables, and a user built either from an ID and name or from an XML element's
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace SuperTowerDefense.Components
{
    public class Highscore
    {
        public string Username
        {
            get;
            set;
        }

        public int Score
        {
            get;
            set;
        }

        public DateTime Date
        {
            get;
            set;
        }

        public int Level
        {
            get;
            set;
        }

        public Highscore()
        {
        }
    }
    
    public class GameComponent
    {
        public int ID
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public Dictionary<string, string> Variables
        {
            get;
            set;
        }

        public GameComponent()
        {
            // Defaults to ID -1, an empty name and an empty dictionary, so Variables is never null
            // after construction.
            this.ID = -1;
            this.Name = string.Empty;
            this.Variables = new Dictionary<string, string>();
        }

        public GameComponent(int id, string name)
        {
            this.ID = id;
            this.Name = name;
            this.Variables = new Dictionary<string, string>();
        }

        public override string ToString()
        {
            // The component prints as its name.
            return this.Name;
        }
    }

    public class GameUser : GameComponent
    {
        public bool IsLocal
        {
            get;
            set;
        }

        public bool IsCpu
        {
            get;
            set;
        }

        public GameUser(int id, string name) : base (id, name)
        {
            this.IsLocal = false;
            this.IsCpu = false;
        }

        public GameUser(XmlReader reader)
        {
            // Reads the ID from attribute "i" and the name from "n". A missing or non-numeric "i"
            // makes Int32.Parse throw.
            this.ID = Int32.Parse(reader.GetAttribute("i"));
            this.Name = reader.GetAttribute("n");
            this.IsLocal = false;
            this.IsCpu = false;
        }
    }
}
