// Stand-in for the game's main object: no rendering, no sound and no game loop. It holds the loaded
// world, map and entities, and reads and writes the stand-in's own save file.
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Xna.Framework;

namespace Game
{
    public class GnomanEmpire
    {
        private const string SaveFormat = "Game stand-in save 1";
        private static readonly GnomanEmpire instance = new GnomanEmpire();
        private bool singlePlayer;
        private bool demoOver;
        private bool gameOver;

        public static GnomanEmpire Instance
        {
            get { return instance; }
        }

        public AudioManager AudioManager { get; private set; }
        public GraphicsDeviceManager Graphics { get; private set; }
        public GameEntityManager EntityManager { get; private set; }
        public World World { get; private set; }
        public Map Map { get; private set; }
        /// <summary>
        /// The file name, in the Worlds folder, that LoadGame read and SaveGame writes.
        /// </summary>
        public string CurrentWorld { get; private set; }

        /// <summary>
        /// Makes the parts of the game, with an empty world and map.
        /// </summary>
        protected void Initialize()
        {
            AudioManager = new AudioManager();
            Graphics = new GraphicsDeviceManager();
            EntityManager = new GameEntityManager();
            World = new World();
            Map = new Map();
        }

        /// <summary>
        /// The folder sub beside the program, ending in a separator. The game writes folders with
        /// '\'; where that is not the separator, it is read as one.
        /// </summary>
        public static string SaveFolderPath(string sub)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sub.Replace('\\', Path.DirectorySeparatorChar));
        }

        public bool IsSinglePlayer()
        {
            return singlePlayer;
        }

        public bool IsDemoOver()
        {
            return demoOver;
        }

        public bool IsGameOver()
        {
            return gameOver;
        }

        /// <summary>
        /// Makes the world that Map.GenerateMap has just built the loaded game, saved as worldName.
        /// </summary>
        internal void StartNewGame(string worldName)
        {
            singlePlayer = true;
            demoOver = false;
            gameOver = false;
            CurrentWorld = worldName;
        }

        /// <summary>
        /// Reads fileName from the Worlds folder. The flag is kept from the game's signature; the
        /// stand-in has no use for it.
        /// </summary>
        public void LoadGame(string fileName, bool flag)
        {
            using (FileStream file = File.OpenRead(SaveFolderPath("Worlds\\") + fileName))
            using (GZipStream zip = new GZipStream(file, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(zip))
            {
                if (reader.ReadString() != SaveFormat)
                    throw new InvalidDataException(fileName + " is not a save of the game stand-in.");
                singlePlayer = reader.ReadBoolean();
                demoOver = reader.ReadBoolean();
                gameOver = reader.ReadBoolean();
                World.Read(reader);
                Map.Read(reader);
                EntityManager.Read(reader);
                World.ReadPastures(reader, EntityManager);
            }
            CurrentWorld = fileName;
        }

        /// <summary>
        /// Writes the whole state back to CurrentWorld in the Worlds folder. The flag is kept from
        /// the game's signature; the stand-in has no use for it.
        /// </summary>
        public void SaveGame(bool flag)
        {
            using (FileStream file = File.Create(SaveFolderPath("Worlds\\") + CurrentWorld))
            using (GZipStream zip = new GZipStream(file, CompressionMode.Compress))
            using (BinaryWriter writer = new BinaryWriter(zip))
            {
                writer.Write(SaveFormat);
                writer.Write(singlePlayer);
                writer.Write(demoOver);
                writer.Write(gameOver);
                World.Write(writer);
                Map.Write(writer);
                EntityManager.Write(writer);
                // Pastures name their animals by id, so they come after the entities.
                World.WritePastures(writer);
            }
        }
    }

    /// <summary>
    /// Plays nothing; it keeps the music volume.
    /// </summary>
    public class AudioManager
    {
        public AudioManager()
        {
            MusicVolume = 0.5f;
        }

        public float MusicVolume { get; private set; }

        public void SetMusicVolume(float volume)
        {
            MusicVolume = volume;
        }
    }
}
