/*
 * Keeps a registry of the game's global interiors (dungeon flows) and its moons, each tied to a
 * BepInEx config entry that says whether the interior may be picked and how the moon's interior is
 * chosen. Scan reads the global flow list and the level list, gives every entry a cleaned, unique
 * config key, binds its setting and carries over older text values, then swaps the new lists and
 * lookups in together and saves the config. It also records which global interiors each moon lists
 * itself. Lookups such as TryGetInterior, FindMoon and IsInteriorIncluded read whatever the last
 * successful scan left behind, so Scan must run first.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;

namespace Selrovan.RandomInteriors
{
    internal static class RuntimeRegistry
    {
        // -------------------------------------------------------------------
        // Legacy values retained for one-way migration from older local configs.
        // Current configuration stores enum symbols instead.
        // -------------------------------------------------------------------
        internal const string IncludeInterior = "Include Interior In Randomization";
        internal const string ExcludeInterior = "Exclude Interior From Randomization";
        internal const string RandomizeMoon = "Randomize";
        internal const string DontRandomizeMoon = "Don't Randomize on This Moon";
        internal const string NativeOnlyMoon = "Only Randomize Native Interiors";

        /// <summary>
        /// Stored in the config as its symbol text ("Include" or "Exclude"); Include is the default
        /// for every newly bound interior.
        /// </summary>
        internal enum InteriorSetting
        {
            Include,
            Exclude
        }

        /// <summary>
        /// Default is Randomize; NativeOnly limits the choice to interiors the moon itself lists,
        /// which Scan collects in MoonInfo.NativeInteriorIds.
        /// </summary>
        internal enum MoonSetting
        {
            Randomize,
            DoNotRandomize,
            NativeOnly
        }

        /// <summary>
        /// True only after a scan that found at least one usable interior; MarkNotReady and any
        /// scan exception set it back to false.
        /// </summary>
        internal static bool IsReady { get; private set; }
        /// <summary>
        /// Rises by one each time Scan finishes swapping in new data; early returns and exceptions
        /// thrown before the swap leave it unchanged, so a caller can compare it to tell whether
        /// the registry has been rebuilt.
        /// </summary>
        internal static int ScanGeneration { get; private set; }
        /// <summary>
        /// Replaced as a whole by each scan rather than edited in place, so a caller holding the
        /// old list keeps a consistent snapshot.
        /// </summary>
        internal static List<InteriorInfo> Interiors { get; private set; } = new List<InteriorInfo>();
        internal static List<MoonInfo> Moons { get; private set; } = new List<MoonInfo>();

        /// <summary>
        /// Serialises whole scans so two rebuilds cannot interleave; the lookup methods below do
        /// not take this lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Keyed by the index into RoundManager.dungeonFlowTypes, which is also the id moons use in
        /// their weighted dungeon lists.
        /// </summary>
        private static readonly Dictionary<int, InteriorInfo> InteriorsById = new Dictionary<int, InteriorInfo>();
        private static readonly Dictionary<string, MoonInfo> MoonsByKey = new Dictionary<string, MoonInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each of these is replaced with a space before other sanitising, so it cannot end up
        /// inside a config key.
        /// </summary>
        private static readonly char[] InvalidConfigCharacters = { '=', '\\', '"', '\'', '[', ']' };

        /// <summary>
        /// One usable global interior: its index in the game's flow array, the flow asset, a
        /// display name, and its bound config setting.
        /// </summary>
        internal sealed class InteriorInfo
        {
            internal int GlobalId;
            internal DunGen.Graph.DungeonFlow Flow;
            internal string Name;
            internal string ConfigKey;
            internal ConfigEntry<InteriorSetting> Config;
        }

        /// <summary>
        /// One moon and its config setting; NativeInteriorIds holds only ids that matched a usable
        /// global interior in the same scan.
        /// </summary>
        internal sealed class MoonInfo
        {
            internal SelectableLevel Level;
            internal string Name;
            internal string ConfigKey;
            internal ConfigEntry<MoonSetting> Config;
            internal HashSet<int> NativeInteriorIds = new HashSet<int>();
        }

        /// <summary>
        /// Only clears the flag; the lists and lookups from the last scan stay in place until the
        /// next Scan replaces them.
        /// </summary>
        internal static void MarkNotReady()
        {
            IsReady = false;
        }

        /// <summary>
        /// forceLog turns on the warnings for early exits and the per-interior listing; without it,
        /// only errors and the case of finding no interiors are logged.
        /// </summary>
        internal static void Scan(bool forceLog)
        {
            lock (SyncRoot)
            {
                try
                {
                    RoundManager round = RoundManager.Instance;
                    StartOfRound start = StartOfRound.Instance;

                    // Both singletons must exist; returning here leaves the previous registry and
                    // IsReady untouched.
                    if (round == null || start == null)
                    {
                        if (forceLog)
                        {
                            Plugin.Log.LogWarning("[Random Interiors] Scan skipped because RoundManager or StartOfRound is not ready yet.");
                        }
                        return;
                    }

                    IndoorMapType[] flows = round.dungeonFlowTypes;
                    SelectableLevel[] levels = start.levels;

                    if (flows == null || flows.Length == 0)
                    {
                        if (forceLog)
                        {
                            Plugin.Log.LogWarning("[Random Interiors] No global DungeonFlow entries are available yet. The mod will keep trying during startup.");
                        }
                        return;
                    }

                    List<InteriorInfo> newInteriors = new List<InteriorInfo>();
                    Dictionary<int, InteriorInfo> newInteriorsById = new Dictionary<int, InteriorInfo>();
                    HashSet<string> usedInteriorConfigKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // The loop index i is the interior's global id, so skipped null slots leave
                    // gaps in the ids instead of renumbering later flows.
                    for (int i = 0; i < flows.Length; i++)
                    {
                        IndoorMapType flowType = flows[i];
                        if (flowType == null) continue;

                        DunGen.Graph.DungeonFlow flow = flowType.dungeonFlow;
                        if (flow == null) continue;

                        // A flow with a blank name gets a placeholder built from its index, e.g.
                        // index 4 gives "Unnamed DungeonFlow 4", so its key is still stable.
                        string name = string.IsNullOrWhiteSpace(flow.name) ? "Unnamed DungeonFlow " + i : flow.name;
                        string configKey = MakeInteriorConfigKey(name, i);
                        // Keys already include the index, but sanitising and the 180-character
                        // limit can make two keys match, so each is checked against those taken in
                        // this scan.
                        configKey = MakeUniqueConfigKey(configKey, usedInteriorConfigKeys);

                        ConfigEntry<InteriorSetting> entry;
                        // A failed bind drops only this interior; it gets no id entry, so moons
                        // that list it will not count it as native.
                        if (!TryBindInteriorConfig(configKey, out entry))
                        {
                            Plugin.Log.LogError("[Random Interiors] Could not create the config entry for DungeonFlow ID " + i + " (" + name + "). That interior will be skipped for randomization, but discovery will continue.");
                            continue;
                        }

                        InteriorInfo info = new InteriorInfo
                        {
                            GlobalId = i,
                            Flow = flow,
                            Name = name,
                            ConfigKey = configKey,
                            Config = entry
                        };

                        // The key is recorded only after a successful bind, so a failed bind does
                        // not reserve its key.
                        usedInteriorConfigKeys.Add(configKey);
                        newInteriors.Add(info);
                        newInteriorsById[i] = info;
                    }

                    List<MoonInfo> newMoons = new List<MoonInfo>();
                    Dictionary<string, MoonInfo> newMoonsByKey = new Dictionary<string, MoonInfo>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> usedMoonConfigKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (levels != null)
                    {
                        for (int i = 0; i < levels.Length; i++)
                        {
                            SelectableLevel level = levels[i];
                            if (level == null) continue;

                            // Blank planet or scene names get placeholders so the key, e.g.
                            // "Unnamed Moon 2 - no scene name - Moon Index 2", stays stable.
                            string moonName = string.IsNullOrWhiteSpace(level.PlanetName) ? "Unnamed Moon " + i : level.PlanetName;
                            string sceneName = string.IsNullOrWhiteSpace(level.sceneName) ? "no scene name" : level.sceneName;
                            string configKey = MakeMoonConfigKey(moonName, sceneName, i);
                            configKey = MakeUniqueConfigKey(configKey, usedMoonConfigKeys);

                            ConfigEntry<MoonSetting> entry;
                            if (!TryBindMoonConfig(configKey, out entry))
                            {
                                Plugin.Log.LogError("[Random Interiors] Could not create the config entry for moon " + moonName + " (index " + i + "). That moon will be skipped, but discovery will continue.");
                                continue;
                            }

                            MoonInfo moon = new MoonInfo
                            {
                                Level = level,
                                Name = moonName,
                                ConfigKey = configKey,
                                Config = entry
                            };

                            usedMoonConfigKeys.Add(configKey);

                            // Interiors are scanned first because native ids are checked against
                            // this scan's newInteriorsById; ids missing from it are logged when
                            // zero or above and silently skipped when negative.
                            if (level.dungeonFlowTypes != null)
                            {
                                for (int j = 0; j < level.dungeonFlowTypes.Length; j++)
                                {
                                    IntWithRarity weighted = level.dungeonFlowTypes[j];
                                    if (newInteriorsById.ContainsKey(weighted.id))
                                    {
                                        moon.NativeInteriorIds.Add(weighted.id);
                                    }
                                    else if (weighted.id >= 0)
                                    {
                                        Plugin.Log.LogDebug("[Random Interiors] Moon '" + moonName + "' references global DungeonFlow ID " + weighted.id + ", but that global entry is not currently valid.");
                                    }
                                }
                            }

                            newMoons.Add(moon);
                            newMoonsByKey[configKey] = moon;
                        }
                    }

                    // New data is built off to the side and swapped in only here, so an exception
                    // earlier in the scan leaves the old lists and lookups as they were.
                    Interiors = newInteriors;
                    Moons = newMoons;

                    // The lookup dictionaries are readonly fields, so they are cleared and
                    // refilled from the new maps instead of being replaced.
                    InteriorsById.Clear();
                    foreach (KeyValuePair<int, InteriorInfo> pair in newInteriorsById)
                    {
                        InteriorsById[pair.Key] = pair.Value;
                    }

                    MoonsByKey.Clear();
                    foreach (KeyValuePair<string, MoonInfo> pair in newMoonsByKey)
                    {
                        MoonsByKey[pair.Key] = pair.Value;
                    }

                    // A scan that finds moons but no interiors still replaces the data yet leaves
                    // the registry not ready.
                    IsReady = newInteriors.Count > 0;
                    ScanGeneration++;

                    // Saving writes newly bound entries and migrated values to disk; a failed save
                    // is only logged and does not change IsReady.
                    try
                    {
                        Plugin.Instance.Config.Save();
                    }
                    catch (Exception saveEx)
                    {
                        Plugin.Log.LogWarning("[Random Interiors] Config save failed during scan: " + saveEx.Message);
                    }

                    // When no interiors were found the summary is logged even without forceLog, so
                    // an empty registry shows up in the log.
                    if (forceLog || !IsReady)
                    {
                        Plugin.Log.LogInfo("[Random Interiors] Registry scan complete: " + Interiors.Count + " usable global interiors and " + Moons.Count + " moons discovered. Scan #" + ScanGeneration + ".");
                    }

                    if (forceLog)
                    {
                        for (int i = 0; i < Interiors.Count; i++)
                        {
                            InteriorInfo interior = Interiors[i];
                            Plugin.Log.LogInfo("[Random Interiors] Interior ID " + interior.GlobalId + ": " + interior.Name + " -> " + (interior.Config == null ? "(no config)" : interior.Config.Value.ToString()) + " | Key: " + interior.ConfigKey);
                        }

                        Plugin.Log.LogInfo("[Random Interiors] Moon configuration entries registered: " + Moons.Count + ".");
                    }
                }
                catch (Exception ex)
                {
                    // Any unexpected exception leaves the registry not ready and is logged instead
                    // of reaching the caller.
                    IsReady = false;
                    Plugin.Log.LogError("[Random Interiors] Registry scan failed safely: " + ex);
                }
            }
        }

        /// <summary>
        /// Returns false and leaves config null if binding throws; Scan then skips the interior.
        /// </summary>
        private static bool TryBindInteriorConfig(string configKey, out ConfigEntry<InteriorSetting> config)
        {
            config = null;

            try
            {
                // The raw stored text is read from disk before Bind, so an older descriptive value
                // can still be seen and carried over.
                string legacyValue = ReadConfigValue("Interiors", configKey);
                config = Plugin.Instance.Config.Bind(
                    "Interiors",
                    configKey,
                    InteriorSetting.Include,
                    new ConfigDescription(
                        "Controls whether this interior is available to Random Interiors. Include = this interior may be selected; Exclude = this interior will never be selected."));

                // Preserve older configs once. The migration never overwrites the
                // enum value when it is already stored as a valid symbol.
                InteriorSetting legacy;
                // Migrates only when the stored text converts, the bound value still equals the
                // default Include, and the stored text is not already "Include"; e.g. "Exclude
                // Interior From Randomization" yields Exclude and is written back as the symbol,
                // while a stored "Exclude" symbol is left as it is.
                if (TryConvertLegacyInteriorSetting(legacyValue, out legacy) && config.Value == InteriorSetting.Include && !string.Equals(legacyValue, InteriorSetting.Include.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    config.Value = legacy;
                }

                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Random Interiors] Interior config bind failed for key '" + configKey + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same bind and migrate pattern as the interior version, under the "Moons" section with
        /// Randomize as the default.
        /// </summary>
        private static bool TryBindMoonConfig(string configKey, out ConfigEntry<MoonSetting> config)
        {
            config = null;

            try
            {
                string legacyValue = ReadConfigValue("Moons", configKey);
                config = Plugin.Instance.Config.Bind(
                    "Moons",
                    configKey,
                    MoonSetting.Randomize,
                    new ConfigDescription(
                        "Controls dungeon selection for this moon. Randomize = use the global included interior pool. DoNotRandomize = keep the moon's native interior selection. NativeOnly = randomize only among this moon's native interiors."));

                // Preserve older configs once.
                MoonSetting legacy;
                // Migrates the descriptive moon values, e.g. "Don't Randomize on This Moon"
                // becomes DoNotRandomize, but only while the bound value is still the default
                // Randomize.
                if (TryConvertLegacyMoonSetting(legacyValue, out legacy) && config.Value == MoonSetting.Randomize && !string.Equals(legacyValue, MoonSetting.Randomize.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    config.Value = legacy;
                }

                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Random Interiors] Moon config bind failed for key '" + configKey + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts the older descriptive phrase or the current enum symbol, ignoring case; blank or
        /// unknown text returns false with setting left at Include.
        /// </summary>
        private static bool TryConvertLegacyInteriorSetting(string value, out InteriorSetting setting)
        {
            setting = InteriorSetting.Include;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (string.Equals(value, IncludeInterior, StringComparison.OrdinalIgnoreCase) || string.Equals(value, InteriorSetting.Include.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                setting = InteriorSetting.Include;
                return true;
            }

            if (string.Equals(value, ExcludeInterior, StringComparison.OrdinalIgnoreCase) || string.Equals(value, InteriorSetting.Exclude.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                setting = InteriorSetting.Exclude;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps each of the three older phrases or their enum symbols, ignoring case; anything else
        /// returns false with setting left at Randomize.
        /// </summary>
        private static bool TryConvertLegacyMoonSetting(string value, out MoonSetting setting)
        {
            setting = MoonSetting.Randomize;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (string.Equals(value, RandomizeMoon, StringComparison.OrdinalIgnoreCase) || string.Equals(value, MoonSetting.Randomize.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                setting = MoonSetting.Randomize;
                return true;
            }

            if (string.Equals(value, DontRandomizeMoon, StringComparison.OrdinalIgnoreCase) || string.Equals(value, MoonSetting.DoNotRandomize.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                setting = MoonSetting.DoNotRandomize;
                return true;
            }

            if (string.Equals(value, NativeOnlyMoon, StringComparison.OrdinalIgnoreCase) || string.Equals(value, MoonSetting.NativeOnly.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                setting = MoonSetting.NativeOnly;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when the file is missing, the key is absent, or reading fails.
        /// </summary>
        private static string ReadConfigValue(string section, string configKey)
        {
            // Read only the first matching stored entry and do not write, reload,
            // save, or touch BepInEx's ConfigFile cache.
            try
            {
                string configPath = Plugin.Instance.Config.ConfigFilePath;
                if (string.IsNullOrEmpty(configPath) || !System.IO.File.Exists(configPath))
                {
                    return null;
                }

                string currentSection = string.Empty;
                string[] lines = System.IO.File.ReadAllLines(configPath, System.Text.Encoding.UTF8);

                for (int i = 0; i < lines.Length; i++)
                {
                    string trimmed = lines[i].Trim();

                    // A trimmed line wrapped in brackets starts a new section; lines before the
                    // first header have an empty section name and never match.
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                        continue;
                    }

                    if (!string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) || trimmed.Length == 0 || trimmed.StartsWith("#"))
                    {
                        continue;
                    }

                    // The separator must be exactly " = " with spaces and must not be the first
                    // thing on the line; e.g. "Foo - Global ID 3 = Exclude" gives key "Foo -
                    // Global ID 3" and value "Exclude".
                    int separator = trimmed.IndexOf(" = ", StringComparison.Ordinal);
                    if (separator <= 0)
                    {
                        continue;
                    }

                    string key = trimmed.Substring(0, separator).Trim();
                    // Keys are compared ignoring case, matching the case-insensitive key sets used
                    // in Scan.
                    if (!string.Equals(key, configKey, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return trimmed.Substring(separator + 3).Trim();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("[Random Interiors] Could not read legacy config value for '" + configKey + "': " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads the dictionary filled by the last completed scan; it returns false before any scan
        /// or for an id that was skipped.
        /// </summary>
        internal static bool TryGetInterior(int globalId, out InteriorInfo interior)
        {
            return InteriorsById.TryGetValue(globalId, out interior);
        }

        /// <summary>
        /// Linear search that compares Level by reference, so it finds only the exact
        /// SelectableLevel object seen in the last scan; returns null for null or unknown levels.
        /// </summary>
        internal static MoonInfo FindMoon(SelectableLevel level)
        {
            if (level == null) return null;

            for (int i = 0; i < Moons.Count; i++)
            {
                if (Moons[i].Level == level)
                {
                    return Moons[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Unknown ids and interiors without a config count as excluded, so callers can test any id
        /// without checking it first.
        /// </summary>
        internal static bool IsInteriorIncluded(int globalId)
        {
            InteriorInfo interior;
            if (!InteriorsById.TryGetValue(globalId, out interior) || interior.Config == null)
            {
                return false;
            }

            return interior.Config.Value == InteriorSetting.Include;
        }

        /// <summary>
        /// Adding the global index keeps keys apart for flows that share a name, e.g. "Facility -
        /// Global ID 0".
        /// </summary>
        private static string MakeInteriorConfigKey(string name, int index)
        {
            return SanitizeConfigKey(name) + " - Global ID " + index;
        }

        private static string MakeMoonConfigKey(string name, string sceneName, int index)
        {
            return SanitizeConfigKey(name) + " - " + SanitizeConfigKey(sceneName) + " - Moon Index " + index;
        }

        /// <summary>
        /// The key is sanitised again, then numbered suffixes are tried in order: if "A" is taken,
        /// "A - 2", then "A - 3" and so on until one is free.
        /// </summary>
        private static string MakeUniqueConfigKey(string proposedKey, HashSet<string> usedKeys)
        {
            string baseKey = SanitizeConfigKey(proposedKey);
            if (baseKey.Length == 0)
            {
                baseKey = "Unnamed";
            }

            string key = baseKey;
            int duplicateNumber = 2;

            while (usedKeys.Contains(key))
            {
                key = baseKey + " - " + duplicateNumber;
                duplicateNumber++;
            }

            return key;
        }

        /// <summary>
        /// Turns any text into a key made only of ASCII letters, digits, space, hyphen, underscore
        /// and dot, with no doubled spaces, trimmed ends and at most 180 characters; blank input or
        /// an empty result becomes "Unnamed".
        /// </summary>
        private static string SanitizeConfigKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unnamed";
            }

            string cleaned = value.Trim();

            for (int i = 0; i < InvalidConfigCharacters.Length; i++)
            {
                cleaned = cleaned.Replace(InvalidConfigCharacters[i].ToString(), " ");
            }

            cleaned = cleaned.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");

            var builder = new System.Text.StringBuilder(cleaned.Length);
            for (int i = 0; i < cleaned.Length; i++)
            {
                char c = cleaned[i];
                // Only ASCII ranges are tested, so accented letters and other non-ASCII characters
                // become underscores.
                bool letterOrDigit = c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9';
                bool allowed = letterOrDigit || c == ' ' || c == '-' || c == '_' || c == '.';
                builder.Append(allowed ? c : '_');
            }

            string result = builder.ToString();
            // Repeats until no double space remains; e.g. "Level1Flow [v2]" becomes "Level1Flow
            // v2 " after bracket replacement, then "Level1Flow v2 ", then "Level1Flow v2" after
            // the trim below.
            while (result.Contains("  "))
            {
                result = result.Replace("  ", " ");
            }

            result = result.Trim(' ', '.', '_', '-');
            if (result.Length == 0)
            {
                return "Unnamed";
            }

            // The cut can leave a trailing separator, so the end is trimmed again; that trim can
            // shorten the key below 180 characters.
            if (result.Length > 180)
            {
                result = result.Substring(0, 180).TrimEnd(' ', '.', '_', '-');
            }

            return result;
        }
    }
}
