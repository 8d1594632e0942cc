// Stand-in for the game's world generator: a plain world computed from the options' seed, with
// something in it for each of the editor's jobs. It is not the game's terrain.
using System;
using GameLibrary;
using Microsoft.Xna.Framework;

namespace Game
{
    public class CreateWorldOptions
    {
        public DifficultySetting DifficultySettings { get; set; }
        /// <summary>
        /// How close together the hills stand, per cell.
        /// </summary>
        public double GroundFrequency { get; set; }
        /// <summary>
        /// How many levels the highest hills rise above the surface.
        /// </summary>
        public double GroundHeight { get; set; }
        /// <summary>
        /// How many layers of ever smaller hills make up the ground.
        /// </summary>
        public int GroundOctave { get; set; }
        public string KingdomName { get; set; }
        /// <summary>
        /// Where the map lies in the endless ground.
        /// </summary>
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public int Seed { get; set; }
        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public int SizeZ { get; set; }

        public void ResetTerrainDefaults()
        {
            GroundFrequency = 0.03;
            GroundHeight = 4;
            GroundOctave = 3;
        }
    }

    public partial class Map
    {
        private const int Dirt = 2;
        private const int Water = 13;
        private const int NeutralFactionID = 0;
        private const int PlayerFactionID = 1;
        private const int EnemyFactionID = 2;
        // Apple, birch and pine.
        private static readonly int[] TreeMaterials = { 33, 17, 15 };
        // Coal, copper, malachite, tin, iron, lead, silver, gold and platinum.
        private static readonly int[] OreMaterials = { 18, 19, 20, 21, 23, 25, 26, 27, 29 };

        /// <summary>
        /// Makes a SizeX x SizeY x SizeZ world from the options and makes it the loaded game, to be
        /// saved under the kingdom's name. The ground is at z 25 with hills above it, rock with ore
        /// lies below it, and caves open at z 26 and 27.
        /// </summary>
        public void GenerateMap(CreateWorldOptions options)
        {
            GnomanEmpire empire = GnomanEmpire.Instance;
            Random random = new Random(options.Seed);
            DeleteMap();
            WorldSeed = options.Seed;
            SurfaceLevel = 25;
            SetSize(options.SizeX, options.SizeY, options.SizeZ);
            empire.World.DifficultySettings = options.DifficultySettings;
            empire.World.AIDirector.PlayerFaction.Name = options.KingdomName;
            empire.World.AIDirector.NeutralFaction.Name = "Wildlife";
            empire.StartNewGame(options.KingdomName + ".sav");

            int[,] ground = new int[MapHeight, MapWidth];
            for (int y = 0; y < MapHeight; y++)
            {
                for (int x = 0; x < MapWidth; x++)
                {
                    ground[y, x] = SurfaceLevel - HillHeight(options, x, y);
                    for (int z = 0; z < MapDepth; z++)
                        Levels[z][y][x] = MakeCell(z, ground[y, x]);
                }
            }

            DigCaves(random, ground);
            LayOre(random, options.DifficultySettings.MetalAmount);
            PlaceLife(random, options.DifficultySettings, ground);
            PropagateVisibility(new Vector3(0, 0, 0), false);
        }

        /// <summary>
        /// Air above the ground, a dirt floor on it, dirt in the hills and rock below the surface,
        /// one kind of rock every 8 levels.
        /// </summary>
        private Cell MakeCell(int z, int ground)
        {
            if (z < ground)
                return new Cell(0, 0, Cell.Traits.None);
            if (z == ground)
                return new Cell(0, Dirt, Cell.Traits.NaturalFloor);
            int material = z <= SurfaceLevel ? Dirt : 4 + (z - SurfaceLevel - 1) / 8 % 4;
            return new Cell(material, material, Cell.Traits.NaturalWall | Cell.Traits.NaturalFloor);
        }

        /// <summary>
        /// Levels above the surface: the ground rises where layered value noise passes one half.
        /// </summary>
        private static int HillHeight(CreateWorldOptions options, int x, int y)
        {
            double sum = 0;
            double total = 0;
            double amplitude = 1;
            double frequency = options.GroundFrequency;
            for (int octave = 0; octave < options.GroundOctave; octave++)
            {
                sum += amplitude * Noise(options.Seed + octave, (x + options.OffsetX) * frequency, (y + options.OffsetY) * frequency);
                total += amplitude;
                amplitude /= 2;
                frequency *= 2;
            }
            if (total == 0)
                return 0;
            return (int)(options.GroundHeight * Math.Max(0, 2 * sum / total - 1));
        }

        private static double Noise(int seed, double x, double y)
        {
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            double top = Blend(Lattice(seed, x0, y0), Lattice(seed, x0 + 1, y0), x - x0);
            double bottom = Blend(Lattice(seed, x0, y0 + 1), Lattice(seed, x0 + 1, y0 + 1), x - x0);
            return Blend(top, bottom, y - y0);
        }

        private static double Blend(double from, double to, double part)
        {
            return from + (to - from) * part;
        }

        /// <summary>
        /// A value from 0 to 1 for each whole point, the same for the same seed.
        /// </summary>
        private static double Lattice(int seed, int x, int y)
        {
            unchecked
            {
                uint hash = (uint)seed * 374761393u + (uint)x * 668265263u + (uint)y * 2246822519u;
                hash = (hash ^ (hash >> 13)) * 1274126177u;
                return (hash ^ (hash >> 16)) / 4294967296.0;
            }
        }

        /// <summary>
        /// Round caves at z 26 and 27, open above a rock floor; every third is full of water. Stairs
        /// lead down from the ground into the first.
        /// </summary>
        private void DigCaves(Random random, int[,] ground)
        {
            GameEntityManager entities = GnomanEmpire.Instance.EntityManager;
            int top = SurfaceLevel + 1;
            int bottom = Math.Min(SurfaceLevel + 2, MapDepth - 1);
            int caves = Math.Max(3, MapWidth * MapHeight / 1024);
            for (int i = 0; i < caves; i++)
            {
                int centerX = random.Next(MapWidth);
                int centerY = random.Next(MapHeight);
                int radius = random.Next(3, 7);
                for (int y = centerY - radius; y <= centerY + radius; y++)
                {
                    for (int x = centerX - radius; x <= centerX + radius; x++)
                    {
                        int dx = x - centerX;
                        int dy = y - centerY;
                        if (dx * dx + dy * dy > radius * radius)
                            continue;
                        for (int z = top; z <= bottom; z++)
                        {
                            Cell cell = CellAt(x, y, z);
                            // A cell that an earlier cave opened stays as it is.
                            if (cell == null || !cell.HasWall())
                                continue;
                            Levels[z][y][x] = new Cell(0, z == bottom ? cell.Floor : 0, z == bottom ? Cell.Traits.NaturalFloor : Cell.Traits.None);
                            if (i % 3 == 1)
                                entities.SpawnEntityImmediate(new Liquid(new Vector3(x, y, z), Water, 1f, new Vector3(0f, 0f, 0f), false, false));
                        }
                    }
                }
                if (i == 0)
                {
                    for (int z = ground[centerY, centerX]; z < bottom; z++)
                        Levels[z][centerY][centerX] = new Cell(0, 0, Cell.Traits.Stairs);
                }
            }
        }

        /// <summary>
        /// Veins of the nine ores in the natural rock below the surface; MetalAmount (1 to 3) sets
        /// how many.
        /// </summary>
        private void LayOre(Random random, int metalAmount)
        {
            GameEntityManager entities = GnomanEmpire.Instance.EntityManager;
            int rockLevels = MapDepth - SurfaceLevel - 1;
            if (rockLevels <= 0)
                return;
            int veins = MapWidth * MapHeight * rockLevels / 2000 * metalAmount;
            for (int i = 0; i < veins; i++)
            {
                int material = OreMaterials[random.Next(OreMaterials.Length)];
                int x = random.Next(MapWidth);
                int y = random.Next(MapHeight);
                int z = SurfaceLevel + 1 + random.Next(rockLevels);
                for (int length = random.Next(3, 9); length > 0; length--)
                {
                    Cell cell = CellAt(x, y, z);
                    if (cell != null && cell.HasNaturalWall() && cell.Wall >= 4 && !cell.HasEmbeddedWall())
                        entities.SpawnEntityImmediate(new Mineral(new Vector3(x, y, z), material));
                    x += random.Next(3) - 1;
                    y += random.Next(3) - 1;
                }
            }
        }

        /// <summary>
        /// Trees, gnomes and a merchant, animals of three kinds with the first half of each kind in
        /// the player's pasture, and enemies of each race that the difficulty allows.
        /// </summary>
        private void PlaceLife(Random random, DifficultySetting settings, int[,] ground)
        {
            GameEntityManager entities = GnomanEmpire.Instance.EntityManager;
            for (int y = 0; y < MapHeight; y++)
            {
                for (int x = 0; x < MapWidth; x++)
                {
                    if (random.Next(30) == 0 && !Levels[ground[y, x]][y][x].HasStairs())
                        entities.SpawnEntityImmediate(new Tree(new Vector3(x, y, ground[y, x]), TreeMaterials[random.Next(TreeMaterials.Length)]));
                }
            }

            for (int i = 0; i < 7; i++)
                entities.SpawnEntityImmediate(new Character(GroundSpot(random, ground), RaceID.Gnome, PlayerFactionID));
            entities.SpawnEntityImmediate(new Character(GroundSpot(random, ground), RaceID.GnomeMerchant, NeutralFactionID));

            int animals = Math.Max(4, MapWidth * MapHeight / 2048);
            foreach (RaceID race in new RaceID[] { RaceID.Alpaca, RaceID.Emu, RaceID.Yak })
            {
                Pasture pasture = new Pasture();
                GnomanEmpire.Instance.World.Pastures.Add(pasture);
                for (int i = 0; i < animals; i++)
                {
                    bool pastured = i < animals / 2;
                    Character animal = new Character(GroundSpot(random, ground), race, pastured ? PlayerFactionID : NeutralFactionID);
                    entities.SpawnEntityImmediate(animal);
                    if (pastured)
                        pasture.PastureAnimal(animal);
                }
            }

            // Every race after Emu is an enemy race.
            int enemyRaces = RaceID.Zombie - RaceID.Emu;
            int enemies = Math.Max(enemyRaces, MapWidth * MapHeight / 1024);
            for (int i = 0; i < enemies; i++)
            {
                RaceID race = RaceID.Emu + 1 + i % enemyRaces;
                if (settings.IsRaceAllowed(race))
                    entities.SpawnEntityImmediate(new Character(GroundSpot(random, ground), race, EnemyFactionID));
            }
        }

        private Vector3 GroundSpot(Random random, int[,] ground)
        {
            int x = random.Next(MapWidth);
            int y = random.Next(MapHeight);
            return new Vector3(x, y, ground[y, x]);
        }
    }
}
