// Stand-in for the game's world: the factions' names, the difficulty settings and the pastures.
using System.Collections.Generic;
using System.IO;

namespace Game
{
    public class World
    {
        public World()
        {
            AIDirector = new AIDirector();
            DifficultySettings = new DifficultySetting(GameMode.Normal);
            Pastures = new List<Pasture>();
        }

        public AIDirector AIDirector { get; private set; }
        public DifficultySetting DifficultySettings { get; set; }
        internal List<Pasture> Pastures { get; private set; }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(AIDirector.PlayerFaction.Name);
            writer.Write(AIDirector.NeutralFaction.Name);
            DifficultySettings.Write(writer);
        }

        internal void Read(BinaryReader reader)
        {
            AIDirector.PlayerFaction.Name = reader.ReadString();
            AIDirector.NeutralFaction.Name = reader.ReadString();
            DifficultySettings = DifficultySetting.Read(reader);
        }

        internal void WritePastures(BinaryWriter writer)
        {
            writer.Write(Pastures.Count);
            foreach (Pasture pasture in Pastures)
            {
                writer.Write(pasture.Animals.Count);
                foreach (Character animal in pasture.Animals)
                    writer.Write(animal.Id);
            }
        }

        internal void ReadPastures(BinaryReader reader, GameEntityManager entities)
        {
            Pastures.Clear();
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                Pasture pasture = new Pasture();
                Pastures.Add(pasture);
                for (int j = reader.ReadInt32(); j > 0; j--)
                {
                    // An animal deleted without leaving its pasture is no longer there.
                    Character animal = entities.Find(reader.ReadUInt32()) as Character;
                    if (animal != null)
                        pasture.PastureAnimal(animal);
                }
            }
        }
    }

    public class AIDirector
    {
        public AIDirector()
        {
            PlayerFaction = new Faction();
            NeutralFaction = new Faction();
        }

        public Faction PlayerFaction { get; private set; }
        public Faction NeutralFaction { get; private set; }
    }

    public class Faction
    {
        public Faction()
        {
            Name = "";
        }

        public string Name { get; set; }
    }
}
