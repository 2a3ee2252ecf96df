/*
 * Picks which interior a moon generates, encodes that choice into the shared map seed so clients
 * can read it, and briefly narrows the level's DungeonFlow list to the chosen flow. On the server,
 * TryPrepareGeneration does one of three things: it decodes an already encoded seed, reuses a
 * pending host choice for the same seed and moon, or calls TryComputeAndStoreHostSelection. It
 * then writes the encoded seed back into StartOfRound.randomMapSeed. Clients only decode. Each
 * successful TryPrepareGeneration must be paired with RestoreGeneration, which puts the original
 * choices back and, after a successful host generation, records the interior in the persisted
 * no-repeat history held in SeenThisCycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrovan.RandomInteriors
{
    internal static class SelectionManager
    {
        // Negative seeds are previously impossible because StartOfRound creates randomMapSeed with Random.Range(0, 100000000).
        // The low 19 bits retain the original random seed, while bits 19-30 carry the selected global DungeonFlow ID.
        private const int MarkerBit = 31;
        /// <summary>
        /// Example layout: sourceSeed 1234567 with ID 5 keeps 1234567 &amp; 0x7FFFF = 185991 in the
        /// low bits, adds 5 &lt;&lt; 19 = 2621440, and sets bit 31, giving a negative int.
        /// </summary>
        private const int SeedBits = 19;
        private const int IndexBits = 12;
        private const int SeedMask = (1 << SeedBits) - 1;
        private const int IndexMask = (1 << IndexBits) - 1;
        /// <summary>
        /// The 12 index bits hold IDs 0 to 4095; a larger ID is masked on encode and decodes to a
        /// different value.
        /// </summary>
        private const int MaxInteriorId = IndexMask;
        /// <summary>
        /// Holds "GlobalId|Name" keys from GetInteriorKey, compared case-insensitively; entries are
        /// added only in RestoreGeneration, after a host generation succeeds.
        /// </summary>
        private static readonly HashSet<string> SeenThisCycle = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// int.MinValue means nothing has been logged yet; TryPrepareGeneration uses this field to
        /// skip repeating the assignment log line for a seed it has already reported.
        /// </summary>
        private static int _lastProcessedSeed = int.MinValue;
        /// <summary>
        /// Host choice made before the seed was encoded, matched by source seed and moon instance
        /// so it is not applied to another level or seed.
        /// </summary>
        private static PendingHostSelection _pendingHostSelection;

        /// <summary>
        /// Snapshot taken by TryPrepareGeneration and handed to RestoreGeneration, so the level's
        /// original dungeonFlowTypes array can be put back after generation.
        /// </summary>
        internal sealed class GenerationState
        {
            internal SelectableLevel Level;
            internal IntWithRarity[] OriginalChoices;
            internal bool ReplacedChoices;
            internal bool IsHostGeneration;
            internal string SelectedInteriorKey;
        }

        internal sealed class PendingHostSelection
        {
            internal int SourceSeed;
            internal int GlobalInteriorId;
            internal int MoonInstanceId;
        }

        /// <summary>
        /// Clears the in-memory cycle and the pending choice, and resets the log sentinel. When
        /// no-repeat is enabled it also saves the now empty set, so the stored history is
        /// overwritten too.
        /// </summary>
        internal static void ResetHistory(string reason)
        {
            SeenThisCycle.Clear();
            _pendingHostSelection = null;
            _lastProcessedSeed = int.MinValue;
            if (Plugin.DontRepeatInteriors.Value)
            {
                PersistentHistoryStore.Save(SeenThisCycle);
            }
            Plugin.Log.LogInfo("[Random Interiors] Interior no-repeat history reset: " + reason);
        }

        internal static bool IsEncodedSeed(int seed)
        {
            // Bit 31 is the sign bit, so any negative seed counts as encoded.
            return (seed & (1 << MarkerBit)) != 0;
        }

        internal static int EncodeSeed(int sourceSeed, int globalInteriorId)
        {
            return (1 << MarkerBit) | ((globalInteriorId & IndexMask) << SeedBits) | (sourceSeed & SeedMask);
        }

        internal static int DecodeInteriorId(int encodedSeed)
        {
            // Casting to uint makes the shift logical, so the marker bit does not fill the index
            // with ones. For the example above, 0x80000000 >> 19 gives 4096, plus 5, and masking
            // with 4095 leaves 5.
            return unchecked((int)((uint)encodedSeed >> SeedBits)) & IndexMask;
        }

        /// <summary>
        /// Returns the stored host choice only if both the source seed and the moon's instance ID
        /// match; otherwise globalInteriorId stays -1.
        /// </summary>
        internal static bool TryGetPendingHostSelection(int sourceSeed, int moonInstanceId, out int globalInteriorId)
        {
            globalInteriorId = -1;
            if (_pendingHostSelection == null)
            {
                return false;
            }

            if (_pendingHostSelection.SourceSeed != sourceSeed ||
                _pendingHostSelection.MoonInstanceId != moonInstanceId)
            {
                return false;
            }

            globalInteriorId = _pendingHostSelection.GlobalInteriorId;
            return true;
        }

        /// <summary>
        /// Selection step for the host. Every failure returns false with encodedSeed equal to the
        /// input seed, so native generation is left alone. On success the choice is stored as the
        /// pending selection but is not marked seen; that happens after generation, in
        /// RestoreGeneration.
        /// </summary>
        internal static bool TryComputeAndStoreHostSelection(RoundManager roundManager, int sourceSeed, out int encodedSeed, out int globalInteriorId)
        {
            encodedSeed = sourceSeed;
            globalInteriorId = -1;

            if (roundManager == null || roundManager.currentLevel == null)
            {
                return false;
            }

            EnsurePersistenceLoaded();
            RuntimeRegistry.Scan(false);
            RuntimeRegistry.MoonInfo moon = RuntimeRegistry.FindMoon(roundManager.currentLevel);
            if (moon == null)
            {
                Plugin.Log.LogWarning("[Random Interiors] Current moon was not present in the scanned moon registry. Native generation will be preserved.");
                return false;
            }

            // A moon without a config entry is treated as Randomize.
            RuntimeRegistry.MoonSetting moonMode = moon.Config == null ? RuntimeRegistry.MoonSetting.Randomize : moon.Config.Value;
            if (moonMode == RuntimeRegistry.MoonSetting.DoNotRandomize)
            {
                Plugin.Log.LogInfo("[Random Interiors] Moon '" + moon.Name + "' is configured as 'Don't Randomize on This Moon'; native interior generation will be used.");
                return false;
            }

            List<RuntimeRegistry.InteriorInfo> candidates = BuildCandidates(moonMode, moon);
            if (candidates.Count == 0)
            {
                if (moonMode == RuntimeRegistry.MoonSetting.NativeOnly)
                {
                    Plugin.Log.LogWarning("[Random Interiors] Moon '" + moon.Name + "' is set to native-only, but none of its native interiors are currently included. Native generation will be preserved for safety.");
                }
                else
                {
                    Plugin.Log.LogWarning("[Random Interiors] No interiors are currently included in global randomization. Native generation will be preserved for safety.");
                }
                return false;
            }

            // This compares the number of candidates with the 4096 values the index field can
            // hold.
            if (candidates.Count > (MaxInteriorId + 1))
            {
                Plugin.Log.LogError("[Random Interiors] The global interior registry contains more than " + (MaxInteriorId + 1) + " entries. The seed synchronization format cannot safely encode that many entries; native generation will be preserved.");
                return false;
            }

            List<RuntimeRegistry.InteriorInfo> selectableCandidates = candidates;
            int previouslySeenCount = SeenThisCycle.Count;
            if (Plugin.DontRepeatInteriors.Value)
            {
                // Dropping keys that are no longer candidates stops excluded or removed interiors
                // from blocking the end of a cycle.
                PruneSeen(candidates);
                List<RuntimeRegistry.InteriorInfo> unseen = candidates
                    .Where(delegate(RuntimeRegistry.InteriorInfo info) { return !SeenThisCycle.Contains(GetInteriorKey(info)); })
                    .ToList();

                // Once every candidate has been seen, the history is cleared and the full list is
                // used, which starts a new cycle. The cleared set is saved only when a later
                // generation records its result.
                if (unseen.Count == 0)
                {
                    SeenThisCycle.Clear();
                    unseen = candidates;
                    Plugin.Log.LogInfo("[Random Interiors] Every currently included interior has been seen. Starting a new no-repeat cycle.");
                }

                selectableCandidates = unseen;
            }

            // Seeding from the source seed XOR the moon-name hash makes the pick repeatable for
            // the same seed, moon and selectable list. It also gives different moons different
            // picks for one seed.
            System.Random selector = new System.Random(sourceSeed ^ StableStringHash(moon.Name));
            RuntimeRegistry.InteriorInfo chosen = selectableCandidates[selector.Next(selectableCandidates.Count)];
            Plugin.Log.LogInfo("[Random Interiors] Moon '" + moon.Name + "': " + candidates.Count + " eligible interiors, " + selectableCandidates.Count + " currently selectable after no-repeat filtering, " + previouslySeenCount + " interior(s) already recorded in the saved cycle. Chosen: '" + chosen.Name + "' [ID " + chosen.GlobalId + "]. Source seed: " + sourceSeed + ".");

            globalInteriorId = chosen.GlobalId;
            encodedSeed = EncodeSeed(sourceSeed, globalInteriorId);
            _pendingHostSelection = new PendingHostSelection
            {
                SourceSeed = sourceSeed,
                GlobalInteriorId = globalInteriorId,
                MoonInstanceId = roundManager.currentLevel.GetInstanceID()
            };
            return true;
        }

        /// <summary>
        /// explicitEncodedSeed defaults to int.MinValue, meaning "not supplied"; the seed is then
        /// read from StartOfRound.randomMapSeed, or 0 with no instance. Returns true only after
        /// replacing the level's flow choices, and the returned state must then go to
        /// RestoreGeneration.
        /// </summary>
        internal static bool TryPrepareGeneration(
            RoundManager roundManager,
            out GenerationState state,
            out int globalInteriorId,
            bool isServer,
            int explicitEncodedSeed = int.MinValue)
        {
            state = null;
            globalInteriorId = -1;

            if (roundManager == null || roundManager.currentLevel == null)
            {
                return false;
            }

            EnsurePersistenceLoaded();
            int moonInstanceId = roundManager.currentLevel.GetInstanceID();
            int rawSeed = explicitEncodedSeed != int.MinValue
                ? explicitEncodedSeed
                : (StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0);

            int selectedGlobalId = -1;

            // An encoded seed is used as-is on both host and client; its ID is taken without
            // consulting the pending selection or re-running selection.
            if (IsEncodedSeed(rawSeed))
            {
                selectedGlobalId = DecodeInteriorId(rawSeed);
            }
            else if (isServer && TryGetPendingHostSelection(rawSeed, moonInstanceId, out selectedGlobalId))
            {
                // A pending choice for this seed and moon is encoded and written back, so
                // generation and clients see the interior the host already chose.
                int pendingEncodedSeed = EncodeSeed(rawSeed, selectedGlobalId);
                if (StartOfRound.Instance != null)
                {
                    StartOfRound.Instance.randomMapSeed = pendingEncodedSeed;
                }
                rawSeed = pendingEncodedSeed;
            }
            else if (isServer)
            {
                int computedEncodedSeed;
                if (!TryComputeAndStoreHostSelection(roundManager, rawSeed, out computedEncodedSeed, out selectedGlobalId))
                {
                    return false;
                }
                rawSeed = computedEncodedSeed;
                if (StartOfRound.Instance != null)
                {
                    StartOfRound.Instance.randomMapSeed = computedEncodedSeed;
                }
            }
            else
            {
                // Without the marker bit a client cannot learn the host's pick, so it returns
                // false instead of selecting locally.
                Plugin.Log.LogError("[Random Interiors] Client reached dungeon generation without a synchronized host interior selection. Native generation is being preserved to avoid guessing and making the desync worse.");
                return false;
            }

            RuntimeRegistry.InteriorInfo selectedInterior;
            // The ID is looked up in this machine's registry; a missing entry or one with no Flow
            // aborts before the level is touched.
            if (!RuntimeRegistry.TryGetInterior(selectedGlobalId, out selectedInterior) || selectedInterior.Flow == null)
            {
                Plugin.Log.LogError("[Random Interiors] Synchronized interior ID " + selectedGlobalId + " could not be resolved in this client's global DungeonFlow pool. Native generation will be preserved.");
                return false;
            }

            RuntimeRegistry.MoonInfo moon = RuntimeRegistry.FindMoon(roundManager.currentLevel);
            if (moon == null)
            {
                Plugin.Log.LogWarning("[Random Interiors] Current moon was not found during floor preparation. Native generation will be preserved.");
                return false;
            }

            // The moon setting is checked again here because an encoded seed skips the host
            // selection path, which also checks it.
            if (moon.Config != null && moon.Config.Value == RuntimeRegistry.MoonSetting.DoNotRandomize)
            {
                Plugin.Log.LogInfo("[Random Interiors] Moon '" + moon.Name + "' is not randomized; its native interior selection will be used.");
                return false;
            }

            IntWithRarity[] originalChoices = roundManager.currentLevel.dungeonFlowTypes;
            // A level with no flow choices is left untouched, so there is never an empty array to
            // restore.
            if (originalChoices == null || originalChoices.Length == 0)
            {
                Plugin.Log.LogWarning("[Random Interiors] Current moon '" + moon.Name + "' has no DungeonFlow choices for the base generator to consume. Native generation will be preserved.");
                return false;
            }

            state = new GenerationState
            {
                Level = roundManager.currentLevel,
                OriginalChoices = originalChoices,
                IsHostGeneration = isServer,
                ReplacedChoices = true,
                SelectedInteriorKey = GetInteriorKey(selectedInterior)
            };

            // A single entry with rarity 100 leaves the base generator one option, whose ID is the
            // selected global ID.
            roundManager.currentLevel.dungeonFlowTypes = new IntWithRarity[]
            {
                new IntWithRarity(selectedGlobalId, 100, null)
            };

            // Clients log only when the seed differs from the last one logged; the host logs every
            // time.
            bool shouldLogAssignment = _lastProcessedSeed != rawSeed || isServer;
            if (shouldLogAssignment)
            {
                Plugin.Log.LogInfo("[Random Interiors] Landing on '" + moon.Name + "': forcing interior '" + selectedInterior.Name + "' (global DungeonFlow ID " + selectedGlobalId + ").");
                _lastProcessedSeed = rawSeed;
            }

            return true;
        }

        internal static void RestoreGeneration(GenerationState state, bool generationSucceeded)
        {
            // There is nothing to undo when preparation failed (null state) or never replaced the
            // choices.
            if (state == null || !state.ReplacedChoices || state.Level == null)
            {
                return;
            }

            state.Level.dungeonFlowTypes = state.OriginalChoices;
            // Only a successful host generation counts toward the no-repeat cycle, and the set is
            // saved right after the key is added.
            if (generationSucceeded && state.IsHostGeneration && Plugin.DontRepeatInteriors.Value && !string.IsNullOrEmpty(state.SelectedInteriorKey))
            {
                SeenThisCycle.Add(state.SelectedInteriorKey);
                PersistentHistoryStore.Save(SeenThisCycle);
            }
        }

        private static void EnsurePersistenceLoaded()
        {
            // With no-repeat disabled, the stored history is neither loaded nor used.
            if (!Plugin.DontRepeatInteriors.Value)
            {
                return;
            }

            PersistentHistoryStore.Load(SeenThisCycle);
        }

        private static List<RuntimeRegistry.InteriorInfo> BuildCandidates(RuntimeRegistry.MoonSetting moonMode, RuntimeRegistry.MoonInfo moon)
        {
            List<RuntimeRegistry.InteriorInfo> candidates = new List<RuntimeRegistry.InteriorInfo>();

            for (int i = 0; i < RuntimeRegistry.Interiors.Count; i++)
            {
                RuntimeRegistry.InteriorInfo interior = RuntimeRegistry.Interiors[i];
                if (!RuntimeRegistry.IsInteriorIncluded(interior.GlobalId))
                {
                    continue;
                }

                // NativeOnly keeps only interiors listed as native to this moon; other modes keep
                // every included interior.
                if (moonMode == RuntimeRegistry.MoonSetting.NativeOnly && !moon.NativeInteriorIds.Contains(interior.GlobalId))
                {
                    continue;
                }

                candidates.Add(interior);
            }

            return candidates;
        }

        private static void PruneSeen(List<RuntimeRegistry.InteriorInfo> activeCandidates)
        {
            HashSet<string> activeKeys = new HashSet<string>(activeCandidates.Select(GetInteriorKey), StringComparer.OrdinalIgnoreCase);
            SeenThisCycle.RemoveWhere(delegate(string key) { return !activeKeys.Contains(key); });
        }

        private static string GetInteriorKey(RuntimeRegistry.InteriorInfo interior)
        {
            // Example: ID 7 named "Facility" gives "7|Facility". Including the ID keeps two
            // interiors with the same name apart.
            return interior.GlobalId + "|" + interior.Name;
        }

        private static int StableStringHash(string text)
        {
            unchecked
            {
                // Null text hashes to the starting value 23. Example: "AB" gives 23*31+65 = 778,
                // then 778*31+66 = 24184; longer inputs wrap silently under unchecked.
                int hash = 23;
                if (text == null)
                {
                    return hash;
                }

                for (int i = 0; i < text.Length; i++)
                {
                    // The hash depends only on the characters, so the host gets the same result
                    // for the same moon name every time.
                    hash = (hash * 31) + text[i];
                }
                return hash;
            }
        }
    }

}
