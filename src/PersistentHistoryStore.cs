using System;
using System.Collections.Generic;
using System.IO;

namespace Selrovan.RandomInteriors
{
    /// <summary>
    /// Keeps the no-repeat cycle between runs in a text file beside the config file, one interior
    /// key a line. A failed read or write is logged and the game goes on.
    /// </summary>
    internal static class PersistentHistoryStore
    {
        private const string FileName = "Selrovan.RandomInteriors.history.txt";

        /// <summary>
        /// The plugin load whose history has been read. Save keeps the file current, and the set in
        /// memory is cleared when a cycle ends, so the file is read only once a load.
        /// </summary>
        private static Plugin _loadedFor;

        internal static void Load(HashSet<string> seen)
        {
            if (_loadedFor == Plugin.Instance)
            {
                return;
            }

            _loadedFor = Plugin.Instance;
            seen.Clear();
            try
            {
                string path = GetPath();
                if (!File.Exists(path))
                {
                    return;
                }

                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.Length > 0) seen.Add(line);
                }
                Plugin.Log.LogInfo("[Random Interiors] Loaded " + seen.Count + " interior(s) of the saved no-repeat cycle.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Random Interiors] Could not read the no-repeat history: " + ex.Message);
            }
        }

        internal static void Save(HashSet<string> seen)
        {
            try
            {
                string path = GetPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, seen);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Random Interiors] Could not save the no-repeat history: " + ex.Message);
            }
        }

        private static string GetPath()
        {
            return Path.Combine(Path.GetDirectoryName(Plugin.Instance.Config.ConfigFilePath), FileName);
        }
    }
}
