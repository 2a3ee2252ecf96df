using BepInEx;
using DunGen.Graph;
using HarmonyLib;
using Selrovan.RandomInteriors;
using System;
using System.IO;
using UnityEngine;
using Xunit;

// The plugin's state is static, as in the game, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selrovan.RandomInteriors.Tests
{
    /// <summary>
    /// Loads the plugin as the example does, on a config folder of its own, and builds a small game
    /// on the stand-ins. Global IDs: 0 Facility, 1 Mansion, 2 an empty entry, 3 "Mine[v2]=x",
    /// 4 Mineshaft. Moons: 0 Rocky (Facility), 1 Marsh (Facility, Mansion), 2 Dune (Mansion, Mine).
    /// </summary>
    internal sealed class World
    {
        /// <summary>
        /// The seed of the host's last GenerateNewLevelClientRpc call: the one the clients receive.
        /// </summary>
        private static int _sentSeed;

        internal readonly string Folder;
        internal readonly RoundManager Round;
        internal readonly StartOfRound Start;

        static World()
        {
            new Harmony("Selrovan.RandomInteriors.Tests").Patch(
                AccessTools.Method(typeof(RoundManager), "GenerateNewLevelClientRpc"),
                postfix: new HarmonyMethod(typeof(World), "RecordSentSeed"));
        }

        internal World(string config = null, string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "RandomInteriorsTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            if (config != null) File.WriteAllText(ConfigPath, config);

            // The game loads the plugin once; a test that loads it again first undoes the patches.
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            Paths.ConfigPath = Folder;
            new GameObject().AddComponent<Plugin>();

            Round = new GameObject().AddComponent<RoundManager>();
            Round.IsServer = true;
            Round.dungeonFlowTypes = new IndoorMapType[] { Flow("Facility"), Flow("Mansion"), new IndoorMapType(), Flow("Mine[v2]=x"), Flow("Mineshaft") };

            GameObject startObject = new GameObject();
            startObject.SetActive(false);
            Start = startObject.AddComponent<StartOfRound>();
            Start.IsServer = true;
            Start.levels = new SelectableLevel[]
            {
                Moon(0, "Rocky", "Level1Rocky", new IntWithRarity(0, 100)),
                Moon(1, "Marsh", "Level2Marsh", new IntWithRarity(0, 70), new IntWithRarity(1, 30)),
                Moon(2, "Dune", "Level3Dune", new IntWithRarity(1, 50), new IntWithRarity(3, 50))
            };
            startObject.SetActive(true);
        }

        internal string ConfigPath { get { return Path.Combine(Folder, "Selrovan.RandomInteriors.cfg"); } }
        internal string HistoryPath { get { return Path.Combine(Folder, "Selrovan.RandomInteriors.history.txt"); } }
        internal string[] ConfigLines { get { return File.ReadAllLines(ConfigPath); } }

        /// <summary>
        /// The host's landing with a chosen seed. Returns the seed that the clients receive.
        /// </summary>
        internal int Land(int moonIndex, int seed)
        {
            Round.LoadNewLevel(seed, Start.levels[moonIndex]);
            return _sentSeed;
        }

        /// <summary>
        /// A client's generation of the landing the host sent.
        /// </summary>
        internal int GenerateAsClient(int sentSeed, int moonIndex)
        {
            Round.IsServer = false;
            Round.currentDungeonType = -1;
            Round.GenerateNewLevelClientRpc(sentSeed, moonIndex);
            Round.IsServer = true;
            return Round.currentDungeonType;
        }

        private static void RecordSentSeed(int randomSeed)
        {
            _sentSeed = randomSeed;
        }

        internal static IndoorMapType Flow(string name)
        {
            return new IndoorMapType { dungeonFlow = new DungeonFlow { name = name } };
        }

        private static SelectableLevel Moon(int levelId, string planetName, string sceneName, params IntWithRarity[] nativeInteriors)
        {
            return new SelectableLevel { levelID = levelId, PlanetName = planetName, sceneName = sceneName, dungeonFlowTypes = nativeInteriors };
        }
    }
}
