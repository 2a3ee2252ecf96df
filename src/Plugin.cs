using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;

namespace Selrovan.RandomInteriors
{
    /// <summary>
    /// The class that BepInEx starts. It holds the log and the global setting that the static
    /// selection code reads, and applies the patches that join that code to the game.
    /// </summary>
    [BepInPlugin(PluginGuid, "Random Interiors", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "Selrovan.RandomInteriors";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> DontRepeatInteriors;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            DontRepeatInteriors = Config.Bind(
                "General",
                "Dont Repeat Interiors",
                true,
                "When true, an interior is not picked again until every eligible interior has been picked once. The cycle is kept between runs.");
            // A cycle built under the other setting means nothing under the new one, so it starts over.
            DontRepeatInteriors.SettingChanged += delegate(object sender, EventArgs args)
            {
                SelectionManager.ResetHistory("the Dont Repeat Interiors setting changed.");
            };

            new Harmony(PluginGuid).PatchAll();
            Log.LogInfo("[Random Interiors] Plugin " + PluginGuid + " is loaded.");
        }
    }
}
