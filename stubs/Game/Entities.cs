// Stand-in for the game's entities and the table that holds them. Nothing here moves or grows, as no
// game loop runs; each entity keeps its fields and is written to the stand-in's save file.
using System.Collections.Generic;
using System.IO;
using GameLibrary;
using Microsoft.Xna.Framework;

namespace Game
{
    public abstract class GameEntity
    {
        protected GameEntity(Vector3 position)
        {
            Position = position;
        }

        public Vector3 Position { get; private set; }
        internal uint Id { get; set; }

        /// <summary>
        /// The map cell at Position, or null outside the map.
        /// </summary>
        public Cell Cell()
        {
            return GnomanEmpire.Instance.Map.CellAt(Position);
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(Kind);
            writer.Write(Id);
            WriteVector(writer, Position);
            WriteFields(writer);
        }

        internal static GameEntity Read(BinaryReader reader)
        {
            byte kind = reader.ReadByte();
            uint id = reader.ReadUInt32();
            Vector3 position = ReadVector(reader);
            GameEntity entity;
            switch (kind)
            {
                case Grass.KindCode:
                    entity = new Grass(position);
                    break;
                case Mineral.KindCode:
                    entity = new Mineral(position, reader.ReadInt32());
                    break;
                case Liquid.KindCode:
                    entity = new Liquid(position, reader.ReadInt32(), reader.ReadSingle(), ReadVector(reader), reader.ReadBoolean(), reader.ReadBoolean());
                    break;
                case Tree.KindCode:
                    entity = Tree.Read(position, reader);
                    break;
                case Character.KindCode:
                    entity = new Character(position, (RaceID)reader.ReadInt32(), reader.ReadInt32());
                    break;
                default:
                    throw new InvalidDataException("Unknown entity kind " + kind + ".");
            }
            entity.Id = id;
            return entity;
        }

        private static Vector3 ReadVector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        protected static void WriteVector(BinaryWriter writer, Vector3 vector)
        {
            writer.Write(vector.X);
            writer.Write(vector.Y);
            writer.Write(vector.Z);
        }

        internal abstract byte Kind { get; }

        protected abstract void WriteFields(BinaryWriter writer);
    }

    public class Grass : GameEntity
    {
        internal const byte KindCode = 1;

        public Grass(Vector3 position)
            : base(position)
        {
        }

        internal override byte Kind
        {
            get { return KindCode; }
        }

        protected override void WriteFields(BinaryWriter writer)
        {
        }
    }

    public class Mineral : GameEntity
    {
        internal const byte KindCode = 2;

        public Mineral(Vector3 position, int materialID)
            : base(position)
        {
            MaterialID = materialID;
        }

        public int MaterialID { get; private set; }

        internal override byte Kind
        {
            get { return KindCode; }
        }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write(MaterialID);
        }
    }

    public class Liquid : GameEntity
    {
        internal const byte KindCode = 3;
        private readonly int liquidType;
        private readonly float amount;
        private readonly Vector3 flow;
        private readonly bool isSource;
        private readonly bool settled;

        /// <summary>
        /// The editor makes water with liquidType 13 and amount 1, and a spring with isSource true.
        /// </summary>
        public Liquid(Vector3 position, int liquidType, float amount, Vector3 flow, bool isSource, bool settled)
            : base(position)
        {
            this.liquidType = liquidType;
            this.amount = amount;
            this.flow = flow;
            this.isSource = isSource;
            this.settled = settled;
        }

        internal override byte Kind
        {
            get { return KindCode; }
        }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write(liquidType);
            writer.Write(amount);
            WriteVector(writer, flow);
            writer.Write(isSource);
            writer.Write(settled);
        }
    }

    public class Tree : GameEntity
    {
        internal const byte KindCode = 4;
        // The game's own names for the material and the apple tree flag; the editor sets both by
        // reflection.
        private int c316d2a7d426f30a469819830855eb50c;
        private bool c4a19a2f291d2fa728bd9d768e5fd8910;

        /// <summary>
        /// A tree of material 33 (apple), 17 (birch) or 15 (pine).
        /// </summary>
        internal Tree(Vector3 position, int material)
            : base(position)
        {
            c316d2a7d426f30a469819830855eb50c = material;
            c4a19a2f291d2fa728bd9d768e5fd8910 = material == 33;
        }

        public int Material
        {
            get { return c316d2a7d426f30a469819830855eb50c; }
        }

        internal override byte Kind
        {
            get { return KindCode; }
        }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write(c316d2a7d426f30a469819830855eb50c);
            writer.Write(c4a19a2f291d2fa728bd9d768e5fd8910);
        }

        internal static Tree Read(Vector3 position, BinaryReader reader)
        {
            Tree tree = new Tree(position, reader.ReadInt32());
            tree.c4a19a2f291d2fa728bd9d768e5fd8910 = reader.ReadBoolean();
            return tree;
        }
    }

    public class Character : GameEntity
    {
        internal const byte KindCode = 5;

        public Character(Vector3 position, RaceID raceID, int factionID)
            : base(position)
        {
            RaceID = raceID;
            FactionID = factionID;
        }

        public RaceID RaceID { get; private set; }
        public int FactionID { get; private set; }
        /// <summary>
        /// The pasture that holds this animal, or null.
        /// </summary>
        public Pasture Pasture { get; internal set; }

        internal override byte Kind
        {
            get { return KindCode; }
        }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write((int)RaceID);
            writer.Write(FactionID);
        }
    }

    public class Pasture
    {
        public Pasture()
        {
            Animals = new List<Character>();
        }

        internal List<Character> Animals { get; private set; }

        internal void PastureAnimal(Character animal)
        {
            Animals.Add(animal);
            animal.Pasture = this;
        }

        public void UnpastureAnimal(Character animal)
        {
            Animals.Remove(animal);
            animal.Pasture = null;
        }
    }

    public class GameEntityManager
    {
        // The game's own name for its table of every entity by id; the editor reads it by reflection.
        private readonly Dictionary<uint, GameEntity> ceb031ddd44ad942449931ffd587e4056 = new Dictionary<uint, GameEntity>();
        private uint nextId = 1;

        /// <summary>
        /// Gives the entity an id, adds it to the table and places it in its cell.
        /// </summary>
        public void SpawnEntityImmediate(GameEntity entity)
        {
            entity.Id = nextId++;
            Add(entity);
        }

        /// <summary>
        /// The game places such an entity on its next update; no game loop runs here, so it is
        /// placed at once.
        /// </summary>
        public void SpawnEntity(GameEntity entity)
        {
            SpawnEntityImmediate(entity);
        }

        /// <summary>
        /// Takes the entity out of the table and out of its cell.
        /// </summary>
        public void DeleteEntityImmediate(GameEntity entity)
        {
            ceb031ddd44ad942449931ffd587e4056.Remove(entity.Id);
            Cell cell = entity.Cell();
            if (cell != null)
                cell.Remove(entity);
        }

        internal GameEntity Find(uint id)
        {
            GameEntity entity;
            ceb031ddd44ad942449931ffd587e4056.TryGetValue(id, out entity);
            return entity;
        }

        internal void Clear()
        {
            ceb031ddd44ad942449931ffd587e4056.Clear();
            nextId = 1;
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(ceb031ddd44ad942449931ffd587e4056.Count);
            foreach (GameEntity entity in ceb031ddd44ad942449931ffd587e4056.Values)
                entity.Write(writer);
        }

        internal void Read(BinaryReader reader)
        {
            Clear();
            for (int i = reader.ReadInt32(); i > 0; i--)
            {
                GameEntity entity = GameEntity.Read(reader);
                Add(entity);
                if (entity.Id >= nextId)
                    nextId = entity.Id + 1;
            }
        }

        private void Add(GameEntity entity)
        {
            ceb031ddd44ad942449931ffd587e4056[entity.Id] = entity;
            Cell cell = entity.Cell();
            if (cell != null)
            {
                // A cell holds one ore, one floor cover and one liquid; the one pushed out is gone.
                GameEntity pushedOut = cell.Place(entity);
                if (pushedOut != null)
                    ceb031ddd44ad942449931ffd587e4056.Remove(pushedOut.Id);
            }
        }
    }
}
