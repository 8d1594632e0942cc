// Stand-in for the game's difficulty settings: the values of each preset, the races a world allows,
// and how they are kept in the stand-in's save file.
using System;
using System.Collections.Generic;
using System.IO;
using GameLibrary;

namespace Game
{
    public enum GameMode
    {
        Peaceful,
        Easy,
        Normal,
        Hard,
        SuddenDeath,
        Custom
    }

    public class DifficultySetting
    {
        private readonly HashSet<RaceID> barredRaces = new HashSet<RaceID>();

        public GameMode Difficulty { get; set; }
        public int MetalAmount { get; set; }
        public int MetalDepth { get; set; }
        public float AttackRate { get; set; }
        public float AttackSize { get; set; }
        public float EnemyStrength { get; set; }
        /// <summary>
        /// The enemies' strength as the game has it now; it starts at EnemyStrength.
        /// </summary>
        public float RawEnemyStrength { get; set; }
        public bool IncreaseOverTime { get; set; }

        public DifficultySetting(GameMode mode)
        {
            Difficulty = mode;
            MetalAmount = 2;
            MetalDepth = 2;
            AttackRate = 1f;
            AttackSize = 1f;
            EnemyStrength = 1f;
            switch (mode)
            {
                case GameMode.Peaceful:
                    // Every race after Emu is an enemy race.
                    foreach (RaceID race in Enum.GetValues(typeof(RaceID)))
                    {
                        if (race > RaceID.Emu)
                            AllowRace(race, false);
                    }
                    break;
                case GameMode.Easy:
                    AttackSize = 0.75f;
                    EnemyStrength = 0.75f;
                    break;
                case GameMode.Hard:
                    AttackRate = 1.5f;
                    AttackSize = 1.25f;
                    EnemyStrength = 1.25f;
                    break;
                case GameMode.SuddenDeath:
                    AttackRate = 2f;
                    IncreaseOverTime = true;
                    break;
            }
            RawEnemyStrength = EnemyStrength;
        }

        public bool IsRaceAllowed(RaceID race)
        {
            return !barredRaces.Contains(race);
        }

        public void AllowRace(RaceID race, bool allowed)
        {
            if (allowed)
                barredRaces.Remove(race);
            else
                barredRaces.Add(race);
        }

        public string DifficultyString()
        {
            switch (Difficulty)
            {
                case GameMode.Peaceful:
                    return "Peaceful";
                case GameMode.Easy:
                    return "Easy";
                case GameMode.Normal:
                    return "Normal";
                case GameMode.Hard:
                    return "Hard";
                case GameMode.SuddenDeath:
                    return "Sudden Death";
                default:
                    return "Custom";
            }
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write((int)Difficulty);
            writer.Write(MetalAmount);
            writer.Write(MetalDepth);
            writer.Write(AttackRate);
            writer.Write(AttackSize);
            writer.Write(EnemyStrength);
            writer.Write(RawEnemyStrength);
            writer.Write(IncreaseOverTime);
            writer.Write(barredRaces.Count);
            foreach (RaceID race in barredRaces)
                writer.Write((int)race);
        }

        internal static DifficultySetting Read(BinaryReader reader)
        {
            DifficultySetting settings = new DifficultySetting((GameMode)reader.ReadInt32());
            settings.MetalAmount = reader.ReadInt32();
            settings.MetalDepth = reader.ReadInt32();
            settings.AttackRate = reader.ReadSingle();
            settings.AttackSize = reader.ReadSingle();
            settings.EnemyStrength = reader.ReadSingle();
            settings.RawEnemyStrength = reader.ReadSingle();
            settings.IncreaseOverTime = reader.ReadBoolean();
            settings.barredRaces.Clear();
            for (int i = reader.ReadInt32(); i > 0; i--)
                settings.barredRaces.Add((RaceID)reader.ReadInt32());
            return settings;
        }
    }
}
