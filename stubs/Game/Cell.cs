// Stand-in for one cell of the game's map: what its wall and floor are made of, what it is, and the
// entities it holds. It is kept small, as a new world holds millions of cells.
using System;
using System.Collections.Generic;
using System.IO;

namespace Game
{
    public class Cell
    {
        [Flags]
        internal enum Traits : byte
        {
            None = 0,
            NaturalWall = 1,
            NaturalFloor = 2,
            Stairs = 4,
            Ramp = 8,
            Axle = 16,
            Visible = 32
        }

        private static readonly Character[] NoCharacters = new Character[0];
        private ushort wall;
        private ushort floor;
        private Traits traits;
        // Made only when a character comes into the cell.
        private List<Character> characters;
        private GameEntity embeddedWall;
        private GameEntity embeddedFloor;
        private Liquid liquid;

        internal Cell(int wall, int floor, Traits traits)
        {
            this.wall = (ushort)wall;
            this.floor = (ushort)floor;
            this.traits = traits;
        }

        /// <summary>
        /// The material of the wall, 0 for none. Natural rock is 4 and up.
        /// </summary>
        public int Wall
        {
            get { return wall; }
        }

        /// <summary>
        /// The material of the floor, 0 for none. 2 is dirt.
        /// </summary>
        public int Floor
        {
            get { return floor; }
        }

        public bool IsVisible
        {
            get { return Has(Traits.Visible); }
            set { traits = value ? traits | Traits.Visible : traits & ~Traits.Visible; }
        }

        public IList<Character> Characters
        {
            get { return characters != null ? (IList<Character>)characters : NoCharacters; }
        }

        /// <summary>
        /// The entity set into the wall: an ore Mineral, or null.
        /// </summary>
        public GameEntity EmbeddedWall
        {
            get { return embeddedWall; }
        }

        public Liquid Liquid
        {
            get { return liquid; }
        }

        public bool HasWall()
        {
            return wall != 0;
        }

        public bool HasFloor()
        {
            return floor != 0;
        }

        public bool HasNaturalWall()
        {
            return HasWall() && Has(Traits.NaturalWall);
        }

        public bool HasNaturalFloor()
        {
            return HasFloor() && Has(Traits.NaturalFloor);
        }

        public bool HasEmbeddedWall()
        {
            return embeddedWall != null;
        }

        /// <summary>
        /// True where something covers the floor: grass.
        /// </summary>
        public bool HasEmbeddedFloor()
        {
            return embeddedFloor != null;
        }

        public bool HasStairs()
        {
            return Has(Traits.Stairs);
        }

        public bool HasRamp()
        {
            return Has(Traits.Ramp);
        }

        public bool HasAxle()
        {
            return Has(Traits.Axle);
        }

        /// <summary>
        /// Deletes the cell's liquid.
        /// </summary>
        public void RemoveLiquid()
        {
            if (liquid != null)
                GnomanEmpire.Instance.EntityManager.DeleteEntityImmediate(liquid);
        }

        private bool Has(Traits trait)
        {
            return (traits & trait) != 0;
        }

        /// <summary>
        /// Puts the entity where it belongs in the cell and returns the one it pushed out, if any.
        /// A tree stands on the cell and takes no place in it.
        /// </summary>
        internal GameEntity Place(GameEntity entity)
        {
            GameEntity pushedOut = null;
            if (entity is Character)
            {
                if (characters == null)
                    characters = new List<Character>();
                characters.Add((Character)entity);
            }
            else if (entity is Mineral)
            {
                pushedOut = embeddedWall;
                embeddedWall = entity;
            }
            else if (entity is Grass)
            {
                pushedOut = embeddedFloor;
                embeddedFloor = entity;
            }
            else if (entity is Liquid)
            {
                pushedOut = liquid;
                liquid = (Liquid)entity;
            }
            return pushedOut;
        }

        internal void Remove(GameEntity entity)
        {
            if (characters != null && entity is Character)
                characters.Remove((Character)entity);
            if (embeddedWall == entity)
                embeddedWall = null;
            if (embeddedFloor == entity)
                embeddedFloor = null;
            if (liquid == entity)
                liquid = null;
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(wall);
            writer.Write(floor);
            writer.Write((byte)traits);
        }

        internal static Cell Read(BinaryReader reader)
        {
            int wall = reader.ReadUInt16();
            int floor = reader.ReadUInt16();
            return new Cell(wall, floor, (Traits)reader.ReadByte());
        }
    }
}
