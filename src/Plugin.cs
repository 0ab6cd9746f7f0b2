/*
 * On load this binds every setting into static fields read by the rest of the mod, logs a few of
 * them, patches each Harmony-annotated class in this assembly, and creates one persistent object
 * carrying the director and the voice mimic. The order matters: Log and the config fields are
 * filled before the patches and components come into being, so code in them that reads these
 * fields finds them set.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VashtaNerada
{
    // The plug-in that BepInEx creates: binds the config, applies the Harmony patches and starts the director.
    [BepInPlugin(Guid, "Vashta Nerada", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plug-in id, which also names the config file, and as the
        /// Harmony instance id, so changing it starts a fresh config file.
        /// </summary>
        public const string Guid = "vashtanerada";

        /// <summary>
        /// Static so other classes, such as VoiceMimic, can log through Plugin.Log.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> SpawnChance;
        internal static ConfigEntry<int> BaseCount;
        internal static ConfigEntry<int> MaxPerLevel;
        internal static ConfigEntry<float> TeleportInterval;
        internal static ConfigEntry<float> DarknessRadius;
        internal static ConfigEntry<float> TouchRadius;
        internal static ConfigEntry<float> PossessionSeconds;
        internal static ConfigEntry<bool> ReplaceEnemy;
        internal static ConfigEntry<bool> DebugMarkers;
        internal static ConfigEntry<float> HuskWalkSpeed;
        internal static ConfigEntry<float> HuskRunSpeed;
        internal static ConfigEntry<float> HuskGiveUpSeconds;
        internal static ConfigEntry<float> StalkSeconds;
        internal static ConfigEntry<float> StalkChance;
        internal static ConfigEntry<float> DoppelChance;

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Turns the mod on or off.");
            // A default here is used only when the config file lacks the entry; a value already
            // stored in the file wins over a changed default.
            SpawnChance = Config.Bind("General", "SpawnChance", 0.5f, "Chance that a map is infested (1 = every map).");
            BaseCount = Config.Bind("General", "BaseCount", 2, "Hidden ones on the first infested map.");
            MaxPerLevel = Config.Bind("General", "MaxPerLevel", 12, "Most hidden ones on one map (0 = no cap).");
            TeleportInterval = Config.Bind("General", "TeleportInterval", 90f, "Seconds between the shadows' moves towards the players.");
            DarknessRadius = Config.Bind("General", "DarknessRadius", 5f, "Metres around a hidden one where lights go dark.");
            TouchRadius = Config.Bind("General", "TouchRadius", 0.8f, "Metres from a hidden one at which a player is possessed.");
            PossessionSeconds = Config.Bind("General", "PossessionSeconds", 20f, "Seconds a possession lasts before the end.");
            ReplaceEnemy = Config.Bind("General", "ReplaceEnemy", false, "On an infested map, one enemy is removed.");
            DebugMarkers = Config.Bind("General", "DebugMarkers", false, "Shows a red marker on each hidden one.");
            HuskWalkSpeed = Config.Bind("Husks", "HuskWalkSpeed", 1.4f, "Walking speed of a husk (m/s).");
            HuskRunSpeed = Config.Bind("Husks", "HuskRunSpeed", 4.5f, "Running speed of a husk after extraction (m/s).");
            HuskGiveUpSeconds = Config.Bind("Husks", "HuskGiveUpSeconds", 90f, "Seconds without a catch before a husk falls apart (0 = never).");
            StalkSeconds = Config.Bind("Husks", "StalkSeconds", 60f, "Seconds a stalking husk pretends to be a player.");
            StalkChance = Config.Bind("Husks", "StalkChance", 0.5f, "Chance that a new husk stalks first.");
            DoppelChance = Config.Bind("Husks", "DoppelChance", 0.25f, "Chance per level of a possessed copy after extraction.");
            // The file path is logged so it is visible which config file the values were read
            // from.
            Log.LogInfo($"Config {Config.ConfigFilePath}: SpawnChance {SpawnChance.Value}, BaseCount {BaseCount.Value}, MaxPerLevel {MaxPerLevel.Value}, Enabled {Enabled.Value}.");

            // PatchAll scans the whole assembly, so any class with Harmony patch attributes is
            // applied here without being listed.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            GameObject host = new GameObject("VashtaNerada");
            // Without DontDestroyOnLoad the host and both components would be destroyed on the
            // next scene load, ending the director between levels.
            DontDestroyOnLoad(host);
            host.AddComponent<NeradaDirector>();
            // Adding the component runs its Awake at once, so VoiceMimic.Current is set before
            // this method returns.
            host.AddComponent<VoiceMimic>();
            Log.LogInfo("Vashta Nerada loaded.");
        }
    }
}
