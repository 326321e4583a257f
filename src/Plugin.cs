/*
 * On Awake it stores the instance and logger, binds and migrates every setting, and adds the
 * settings window component. It then applies all Harmony patches in the assembly and injects
 * translations. OnDestroy removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using CyroTec.Features;

namespace CyroTec
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fenrebex.cyrotec";
        public const string Name = "CyroTec";
        public const string Version = "0.17.6";
        public const string Flavor = "";

        internal static Plugin Instance;

        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BindAll(Config);
            gameObject.AddComponent<SettingsWindow>();

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            L10n.Init();

            Log.LogInfo($"{Name} {Version} loaded");
        }

        internal static void BindAll(ConfigFile config)
        {
            // General binds first so it can read the raw compass offset before Compass.BindConfig
            // claims it.
            General.BindConfig(config);
            SkillXpBars.BindConfig(config);
            WeightDisplay.BindConfig(config);
            FoodDecay.BindConfig(config);
            FoodCallout.BindConfig(config);
            BuffReminder.BindConfig(config);
            BuildMaterials.BindConfig(config);
            BuildSupport.BindConfig(config);
            CraftingTabs.BindConfig(config);
            NewRecipes.BindConfig(config);
            DayNightBar.BindConfig(config);
            Compass.BindConfig(config);
            BuffIcons.BindConfig(config);
            RestedCountdown.BindConfig(config);
            SaveCountdown.BindConfig(config);
            AmmoWarning.BindConfig(config);
            StatsWindow.BindConfig(config);
            DeathRecap.BindConfig(config);
            BossRecap.BindConfig(config);
            BenchPins.BindConfig(config);
            AutoRepair.BindConfig(config);
            // Runs last because it writes entries owned by Compass and BuildSupport, which must
            // already be bound.
            General.Migrate();
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under this plugin's Guid.
            _harmony?.UnpatchAll(Guid);
        }
    }
}
