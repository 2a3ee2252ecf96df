// The start: the game and BepInEx don't run here, so this program loads the plugin as BepInEx does,
// builds a small game on the stand-ins in stubs/, and plays the host's landings and a client's
// generation for each moon named.
using BepInEx;
using DunGen.Graph;
using Selrovan.RandomInteriors;
using System;
using System.IO;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Without a config folder there is nothing to load, so the usage goes to standard error
        // with exit code 2; moon names after the folder are optional.
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: dotnet run --project example -- <config folder> [moon ...]");
            return 2;
        }

        // The folder is made absolute and set before the plugin component is added, as BepInEx has
        // its paths in place before it loads a plugin.
        Paths.ConfigPath = Path.GetFullPath(args[0]);
        new GameObject().AddComponent<Plugin>();

        RoundManager round = new GameObject().AddComponent<RoundManager>();
        round.IsServer = true;
        // Each name's position becomes its interior ID, so Facility is 0 and Mine[v2]=x is 3; the
        // last name holds characters that can't stand in a config key as written.
        string[] flowNames = { "Facility", "Mansion", "Mineshaft", "Mine[v2]=x" };
        round.dungeonFlowTypes = new IndoorMapType[flowNames.Length];
        for (int i = 0; i < flowNames.Length; i++)
        {
            round.dungeonFlowTypes[i] = new IndoorMapType { dungeonFlow = new DungeonFlow { name = flowNames[i] } };
        }

        // The levels are in place before StartOfRound's Start runs the startup scan, as in the game.
        GameObject startObject = new GameObject();
        startObject.SetActive(false);
        StartOfRound start = startObject.AddComponent<StartOfRound>();
        start.IsServer = true;
        // In each IntWithRarity the first value indexes round.dungeonFlowTypes and the second is
        // its weight: Marsh offers Facility at 70 and Mansion at 30.
        start.levels = new SelectableLevel[]
        {
            MakeMoon(0, "Rocky", "Level1Rocky", new IntWithRarity(0, 100)),
            MakeMoon(1, "Marsh", "Level2Marsh", new IntWithRarity(0, 70), new IntWithRarity(1, 30)),
            MakeMoon(2, "Dune", "Level3Dune", new IntWithRarity(1, 50), new IntWithRarity(2, 50))
        };
        startObject.SetActive(true);

        // Counts only moons that were found, so skipped names leave no gap.
        int landing = 0;
        for (int i = 1; i < args.Length; i++)
        {
            string moonName = args[i];
            SelectableLevel moon = Array.Find(start.levels, delegate(SelectableLevel level) { return string.Equals(level.PlanetName, moonName, StringComparison.OrdinalIgnoreCase); });
            if (moon == null)
            {
                Console.WriteLine("No moon named " + moonName + ": skipped.");
                continue;
            }

            landing++;
            start.currentLevel = moon;
            // After StartGame, randomMapSeed holds the seed a client would be sent, which may
            // carry the plugin's pick.
            start.StartGame();
            int sentSeed = start.randomMapSeed;
            // Read now, since the client replay below overwrites currentDungeonType.
            string hostGenerated = DescribeFloor(round);

            round.IsServer = false;
            // With -1, DescribeFloor reports nothing if the client call sets no interior, instead
            // of echoing the host's.
            round.currentDungeonType = -1;
            round.GenerateNewLevelClientRpc(sentSeed, moon.levelID);
            round.IsServer = true;

            Console.WriteLine("Landing " + landing + " on " + moon.PlanetName + ": seed " + sentSeed + ", host generated " + hostGenerated + ", client generated " + DescribeFloor(round));
        }

        UnityEngine.Object.Destroy(round);
        return 0;
    }

    private static SelectableLevel MakeMoon(int levelId, string planetName, string sceneName, params IntWithRarity[] nativeInteriors)
    {
        return new SelectableLevel { levelID = levelId, PlanetName = planetName, sceneName = sceneName, dungeonFlowTypes = nativeInteriors };
    }

    private static string DescribeFloor(RoundManager round)
    {
        if (round.currentDungeonType < 0) return "nothing";
        // For example, ID 1 gives "Mansion (ID 1)".
        return round.dungeonFlowTypes[round.currentDungeonType].dungeonFlow.name + " (ID " + round.currentDungeonType + ")";
    }
}
