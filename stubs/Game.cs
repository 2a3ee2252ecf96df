// Stand-in for the game's own classes, which no registry serves: its moons, its interiors (DunGen
// dungeon flows) and the two managers that land on a moon and generate its floor. Only the members
// that the plugin, its patches, the example and the tests call. The floor's generation is reduced
// to the weighted pick of one interior from the moon's list, seeded by the map seed.
using DunGen.Graph;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject
    {
    }
}

public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
}

public class IntWithRarity
{
    public int id;
    public int rarity;

    public IntWithRarity(int id, int rarity, AnimationCurve curve = null)
    {
        this.id = id;
        this.rarity = rarity;
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public IntWithRarity[] dungeonFlowTypes;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int randomMapSeed;

    private void Awake()
    {
        Instance = this;
    }

    // The methods that the plugin patches are kept from being inlined into their callers, or the
    // patches would not run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    /// <summary>
    /// The host's landing: a new map seed, and the level load that sends it to every peer.
    /// </summary>
    public void StartGame()
    {
        if (!IsServer) return;
        randomMapSeed = new System.Random().Next(0, 100000000);
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public IndoorMapType[] dungeonFlowTypes;
    public int currentDungeonType = -1;

    private void Awake()
    {
        Instance = this;
    }

    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        if (!IsServer) return;
        currentLevel = newLevel;
        // Called directly: the stand-in has no network to send the call to the clients.
        GenerateNewLevelClientRpc(randomSeed, newLevel.levelID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewLevelClientRpc(int randomSeed, int levelID)
    {
        StartOfRound.Instance.randomMapSeed = randomSeed;
        currentLevel = StartOfRound.Instance.levels[levelID];
        GenerateNewFloor();
    }

    /// <summary>
    /// Picks the interior from the moon's list by rarity. The flow generated is
    /// dungeonFlowTypes[currentDungeonType].dungeonFlow.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        IntWithRarity[] choices = currentLevel.dungeonFlowTypes;
        int total = 0;
        foreach (IntWithRarity choice in choices) total += choice.rarity;

        int roll = new System.Random(StartOfRound.Instance.randomMapSeed).Next(total);
        foreach (IntWithRarity choice in choices)
        {
            if (roll < choice.rarity)
            {
                currentDungeonType = choice.id;
                return;
            }
            roll -= choice.rarity;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        base.OnDestroy();
    }
}
