// Stand-in for the game's map: its cells as Levels[z][y][x], z 0 at the top, and how the stand-in's
// save file keeps them. The world generator is in MapGenerator.cs.
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;

namespace Game
{
    public partial class Map
    {
        public Map()
        {
            Levels = new Cell[0][][];
        }

        public int WorldSeed { get; private set; }
        public int MapWidth { get; private set; }
        public int MapHeight { get; private set; }
        public int MapDepth { get; private set; }
        /// <summary>
        /// The z of the ground; deeper levels have larger z.
        /// </summary>
        public int SurfaceLevel { get; private set; }
        public Cell[][][] Levels { get; private set; }

        internal Cell CellAt(Vector3 position)
        {
            return CellAt((int)position.X, (int)position.Y, (int)position.Z);
        }

        internal Cell CellAt(int x, int y, int z)
        {
            if (x < 0 || y < 0 || z < 0 || x >= MapWidth || y >= MapHeight || z >= MapDepth)
                return null;
            return Levels[z][y][x];
        }

        /// <summary>
        /// Makes visible every cell reached from start through cells without a wall, and the walls
        /// that bound them. A floor closes the way to the level below it. The flag is kept from the
        /// game's signature; the stand-in has no use for it.
        /// </summary>
        public void PropagateVisibility(Vector3 start, bool flag)
        {
            bool[,,] reached = new bool[MapDepth, MapHeight, MapWidth];
            Queue<Vector3> open = new Queue<Vector3>();
            Reach((int)start.X, (int)start.Y, (int)start.Z, reached, open);
            while (open.Count > 0)
            {
                Vector3 next = open.Dequeue();
                int x = (int)next.X;
                int y = (int)next.Y;
                int z = (int)next.Z;
                Reach(x - 1, y, z, reached, open);
                Reach(x + 1, y, z, reached, open);
                Reach(x, y - 1, z, reached, open);
                Reach(x, y + 1, z, reached, open);
                if (!Levels[z][y][x].HasFloor())
                    Reach(x, y, z + 1, reached, open);
                if (z > 0 && !Levels[z - 1][y][x].HasFloor())
                    Reach(x, y, z - 1, reached, open);
            }
        }

        private void Reach(int x, int y, int z, bool[,,] reached, Queue<Vector3> open)
        {
            Cell cell = CellAt(x, y, z);
            if (cell == null || reached[z, y, x])
                return;
            reached[z, y, x] = true;
            cell.IsVisible = true;
            if (!cell.HasWall())
                open.Enqueue(new Vector3(x, y, z));
        }

        /// <summary>
        /// Drops the cells, the entities and the pastures.
        /// </summary>
        public void DeleteMap()
        {
            Levels = new Cell[0][][];
            MapWidth = 0;
            MapHeight = 0;
            MapDepth = 0;
            GnomanEmpire.Instance.EntityManager.Clear();
            GnomanEmpire.Instance.World.Pastures.Clear();
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(WorldSeed);
            writer.Write(MapWidth);
            writer.Write(MapHeight);
            writer.Write(MapDepth);
            writer.Write(SurfaceLevel);
            foreach (Cell[][] level in Levels)
                foreach (Cell[] row in level)
                    foreach (Cell cell in row)
                        cell.Write(writer);
        }

        internal void Read(BinaryReader reader)
        {
            WorldSeed = reader.ReadInt32();
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            int depth = reader.ReadInt32();
            SurfaceLevel = reader.ReadInt32();
            SetSize(width, height, depth);
            for (int z = 0; z < depth; z++)
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        Levels[z][y][x] = Cell.Read(reader);
        }

        private void SetSize(int width, int height, int depth)
        {
            MapWidth = width;
            MapHeight = height;
            MapDepth = depth;
            Levels = new Cell[depth][][];
            for (int z = 0; z < depth; z++)
            {
                Levels[z] = new Cell[height][];
                for (int y = 0; y < height; y++)
                    Levels[z][y] = new Cell[width];
            }
        }
    }
}
