using HarmonyLib;
using System;

namespace Selrovan.RandomInteriors
{
    /// <summary>
    /// Runs the startup discovery once the game's managers are in place. Every peer runs it, so a
    /// client knows the interiors that the host's seed names.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class StartOfRoundStartPatch
    {
        private static void Postfix()
        {
            RuntimeRegistry.Scan(true);
        }
    }

    /// <summary>
    /// The host puts its pick into the seed before the call reaches the clients, so every peer
    /// receives the same choice inside the seed.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "GenerateNewLevelClientRpc")]
    internal static class GenerateNewLevelClientRpcPatch
    {
        private static void Prefix(RoundManager __instance, ref int randomSeed)
        {
            if (!__instance.IsServer || SelectionManager.IsEncodedSeed(randomSeed))
            {
                return;
            }

            int encodedSeed;
            int globalInteriorId;
            if (SelectionManager.TryComputeAndStoreHostSelection(__instance, randomSeed, out encodedSeed, out globalInteriorId))
            {
                randomSeed = encodedSeed;
            }
        }
    }

    /// <summary>
    /// Forces the picked interior while the floor generates. The finalizer puts the moon's own list
    /// back even when generation throws, and only a generation that completed counts toward the
    /// no-repeat cycle. An exception goes on as it was.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
    internal static class GenerateNewFloorPatch
    {
        private static void Prefix(RoundManager __instance, out SelectionManager.GenerationState __state)
        {
            int globalInteriorId;
            SelectionManager.TryPrepareGeneration(__instance, out __state, out globalInteriorId, __instance.IsServer);
        }

        private static void Finalizer(Exception __exception, SelectionManager.GenerationState __state)
        {
            SelectionManager.RestoreGeneration(__state, __exception == null);
        }
    }

    /// <summary>
    /// Leaving the game destroys the RoundManager, so the registry is not trusted until the next scan.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "OnDestroy")]
    internal static class RoundManagerOnDestroyPatch
    {
        private static void Postfix()
        {
            RuntimeRegistry.MarkNotReady();
        }
    }
}
