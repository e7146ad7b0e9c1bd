using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace TorvoZo
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    // Loads after the salvager when it is installed.
    [BepInDependency("DallaNo.EnigmasItemSalvager", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This is also the Harmony id and the name of the plugin's config file. Changing it leaves
        /// old settings behind and breaks UnpatchSelf matching.
        /// </summary>
        public const string PluginGuid = "DallaNo.TorvoZo";
        public const string PluginName = "Enigma's Enhanced Forging";
        /// <summary>
        /// With Minor strictness, players whose major.minor differs from this value are not let in
        /// together. A patch-number change does not block them.
        /// </summary>
        public const string PluginVersion = "0.1.2";

        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            // This is set first so every later step in Awake can log.
            Log = Logger;

            // Config must exist before anything that reads it.
            StationConfig.Bind(Config);

            // Items must be registered before recipes and pieces reference them.
            TinScrap.Register();
            SilverScrap.Register();
            FlametalScrap.Register();
            BuildCosts.Register();
            ForgeBronze.Register();

            // Patches are filed under PluginGuid, so UnpatchSelf in OnDestroy removes only this
            // plugin's patches.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            // Adjusts the salvager's patches to work alongside this plugin's windows.
            SalvagerCompat.Apply(_harmony);

            // This runs after SalvagerCompat.Apply, so any patches it adds through this instance
            // are listed as well.
            foreach (var method in _harmony.GetPatchedMethods())
            {
                Log.LogInfo($"Patched: {method.DeclaringType?.Name}.{method.Name}");
            }

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            // The null check covers Awake stopping before the Harmony instance was made.
            _harmony?.UnpatchSelf();
        }
    }

    // ---------------------------------------------------------------------
    // Config
    //
    // The cost of each station is the game's own, multiplied by a number the
    // server can set.
    // ---------------------------------------------------------------------

    internal static class StationConfig
    {
        // Build cost multipliers, per station. Need a game restart.
        public static ConfigEntry<float> SmelterCostMultiplier;
        public static ConfigEntry<float> KilnCostMultiplier;
        public static ConfigEntry<float> BlastFurnaceCostMultiplier;
        public static ConfigEntry<float> RefineryCostMultiplier;
        public static ConfigEntry<float> FrostKilnCostMultiplier;

        // Smelter screen
        public static ConfigEntry<bool> SmelterScreen;
        public static ConfigEntry<int> InputSlotMax;
        public static ConfigEntry<int> FuelSlotMax;
        public static ConfigEntry<int> OutputSlotMax;

        // Run times and fuel cost, seconds and items for one.
        public static ConfigEntry<float> OreSeconds;
        public static ConfigEntry<float> OreCoal;
        public static ConfigEntry<float> ScrapSeconds;
        public static ConfigEntry<float> ScrapCoal;
        // Bronze is its own run with its own pair.
        public static ConfigEntry<float> BarSeconds;
        public static ConfigEntry<float> BarCoal;

        // Cool-down: while a smelter is working, or for this many seconds after it stops,
        // nothing can be taken out of it. Adding ingredients is never blocked.
        public static ConfigEntry<float> CoolDownSeconds;
        // What a finished bar comes out with (the cost does not change, only the yield).
        public static ConfigEntry<int> BronzeOutput;
        public static ConfigEntry<bool> RemoveForgeBronzeRecipe;

        // Finish sound: played when a bar comes out.
        public static ConfigEntry<float> FinishSoundPitch;
        public static ConfigEntry<float> FinishSoundVolume;   // volume for the finish sounds; the fire sound has its own
        public static ConfigEntry<float> FireCrackleVolume;
        public static ConfigEntry<string> FinishHissPrefab;  // empty to disable
        // Optional: turn either sound off to test an alternative on its own.
        public static ConfigEntry<bool> FinishBubbling;
        public static ConfigEntry<bool> FinishCookingDone;

        // Eitr Refinery screen.
        public static ConfigEntry<int> RefineryInputSlotMax;
        public static ConfigEntry<int> RefineryFuelSlotMax;
        public static ConfigEntry<float> RefinerySeconds;  // per item - game default 40
        public static ConfigEntry<int> RefinerySap;        // per item - game default 1
        public static ConfigEntry<float> RefineryPitch;
        public static ConfigEntry<float> RefineryVolume;
        public static ConfigEntry<float> RefineryLoopVolume;  // the running sound the refinery plays itself while grinding
        // How machine animations (and the refinery's running sound) use time, both ways.
        public static ConfigEntry<bool> WindAnimation;
        public static ConfigEntry<float> WindUpSeconds;
        public static ConfigEntry<float> WindDownSeconds;
        public static ConfigEntry<bool> WindDownMatchesCoolDown;
        // The finish thud, and the Softtissue spot on top of the refinery.
        public static ConfigEntry<string> RefineryThudPrefab;
        public static ConfigEntry<float> RefinerySoftSwitchSize;

        public static void Bind(ConfigFile cfg)
        {
            // Build cost multipliers. 1 is the game's own cost.
            AcceptableValueRange<float> cost = new AcceptableValueRange<float>(1f, 10f);
            SmelterCostMultiplier = cfg.Bind("Build cost", "SmelterCostMultiplier", 3f,
                new ConfigDescription("Multiplies every ingredient in the Smelter's build cost. 1 is the game's own cost. The windows hold far more than the vanilla stations, so fewer are needed. Needs a game restart to change.", cost));
            // The saved key is "CharcoalKilnCostMultiplier", not the field name. Renaming the key
            // drops any value users already set.
            KilnCostMultiplier = cfg.Bind("Build cost", "CharcoalKilnCostMultiplier", 3f,
                new ConfigDescription("Multiplies every ingredient in the Charcoal Kiln's build cost. 1 is the game's own cost. Needs a game restart to change.", cost));
            BlastFurnaceCostMultiplier = cfg.Bind("Build cost", "BlastFurnaceCostMultiplier", 3f,
                new ConfigDescription("Multiplies every ingredient in the Blast Furnace's build cost. 1 is the game's own cost. Needs a game restart to change.", cost));
            RefineryCostMultiplier = cfg.Bind("Build cost", "EitrRefineryCostMultiplier", 2f,
                new ConfigDescription("Multiplies every ingredient in the Eitr Refinery's build cost. 1 is the game's own cost. Needs a game restart to change.", cost));
            FrostKilnCostMultiplier = cfg.Bind("Build cost", "FrostKilnCostMultiplier", 3f,
                new ConfigDescription("Multiplies every ingredient in the Frost Kiln's build cost. 1 is the game's own cost. Needs a game restart to change.", cost));

            SmelterScreen = cfg.Bind("Stations", "SmelterScreen", true,
                "Replace the Smelter's add ore and add coal switches with an inventory screen (input, coal and output rows). Needs a game restart to change.");

            // 0 means a full stack.
            AcceptableValueRange<int> cap = new AcceptableValueRange<int>(0, 200);
            InputSlotMax = cfg.Bind("Stations", "InputSlotMax", 0,
                new ConfigDescription("Most items one slot of the Input row can hold. 0 means a full stack.", cap));
            FuelSlotMax = cfg.Bind("Stations", "FuelSlotMax", 0,
                new ConfigDescription("Most items one slot of the Coal row can hold. 0 means a full stack.", cap));
            OutputSlotMax = cfg.Bind("Stations", "OutputSlotMax", 0,
                new ConfigDescription("Most items one slot of the Output row can hold. 0 means a full stack.", cap));

            // The key names repeat the Stations ones, but they sit under the "Refinery" section,
            // so they are separate entries. 4 slots × 25 = 100 Softtissue, and at 40 seconds each
            // that is 4000 s, about 67 minutes.
            RefineryInputSlotMax = cfg.Bind("Refinery", "InputSlotMax", 25,
                new ConfigDescription("Most Softtissue one slot of the Eitr Refinery's Softtissue box can hold. 4 slots, so 25 is 100 Softtissue, about an hour of refining. 0 means a full stack.",
                    cap));
            RefineryFuelSlotMax = cfg.Bind("Refinery", "SapSlotMax", 25,
                new ConfigDescription("Most Sap one slot of the Eitr Refinery's Sap box can hold. 4 slots, so 25 is 100 Sap, about an hour of refining. 0 means a full stack.",
                    cap));
            // The game's refinery: every 40 seconds it takes 1 Sap and 1 Softtissue and
            // makes 1 Eitr.
            RefinerySeconds = cfg.Bind("Refinery", "SecondsPerEitr", 40f,
                new ConfigDescription("Seconds to refine one Softtissue into Eitr (the game's own value is 40).",
                    new AcceptableValueRange<float>(1f, 600f)));
            // The range lets Sap per Eitr be set to 0.
            RefinerySap = cfg.Bind("Refinery", "SapPerEitr", 1,
                new ConfigDescription("Sap used to refine one Softtissue (the game's own value is 1).",
                    new AcceptableValueRange<int>(0, 20)));

            // Sounds: pitch sets both the tone and the speed, matching the smelter's finish sound.
            RefineryPitch = cfg.Bind("Refinery", "FinishSoundPitch", 0.5f,
                new ConfigDescription("Pitch and speed of the finish sounds when an Eitr comes out of the refinery. 1 is the original, lower is slower and deeper.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            RefineryVolume = cfg.Bind("Refinery", "FinishSoundVolume", 1f,
                new ConfigDescription("Volume of the refinery's finish sounds (bubbling and the cooking-done hiss).",
                    new AcceptableValueRange<float>(0f, 1f)));
            RefineryLoopVolume = cfg.Bind("Refinery", "RunningSoundVolume", 1f,
                new ConfigDescription("Volume of the refinery's own running sound while it refines (0 is silent).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // A thud played with the bubbling, giving a stronger "it is done" cue.
            RefineryThudPrefab = cfg.Bind("Refinery", "FinishThudPrefab", "sfx_build_hammer_stone",
                "Name of the sound prefab played with the bubbling when an Eitr comes out (a hammer thud by default; try sfx_build_hammer_wood, sfx_build_hammer_metal or sfx_build_hammer_default). Leave empty for none.");
            // The lower bound of 1 keeps the spot from ever shrinking below the game's own size.
            RefinerySoftSwitchSize = cfg.Bind("Refinery", "SofttissueSpotSize", 2.5f,
                new ConfigDescription("How much bigger the click area of the Softtissue spot (top of the refinery) is than the game's own, so it is not lost to the refinery's body. 1 is the original. Needs a game restart to change.",
                    new AcceptableValueRange<float>(1f, 6f)));

            // The wheels of the refinery and the blast furnace, and the refinery's own loop sound
            // wind up after it is lit and wind down after it stops, instead of being on or off.
            // The wind-down follows the cool-down by default, so a machine comes to rest when the
            // contents are ready.
            WindAnimation = cfg.Bind("Animation", "WindUpAndDown", true,
                "Machine animations (Blast Furnace wheels, the refinery's grinding) and the refinery's running sound speed up when the machine starts and slow down when it stops, instead of switching on and off.");
            WindUpSeconds = cfg.Bind("Animation", "WindUpSeconds", 4f,
                new ConfigDescription("Seconds for a machine to reach full speed after it is lit.",
                    new AcceptableValueRange<float>(0.1f, 60f)));
            WindDownMatchesCoolDown = cfg.Bind("Animation", "WindDownMatchesCoolDown", true,
                "When on, a machine slows down over the whole cool-down time, so it comes to rest just as the contents cool and can be taken. When off, WindDownSeconds is used instead.");
            // With WindDownMatchesCoolDown on, CoolDownSeconds sets the wind-down instead, and
            // that can be 0.
            WindDownSeconds = cfg.Bind("Animation", "WindDownSeconds", 10f,
                new ConfigDescription("Seconds for a machine to slow to a stop after it is doused or runs out. Only used when WindDownMatchesCoolDown is off.",
                    new AcceptableValueRange<float>(0.1f, 120f)));

            ConfigDescription seconds = new ConfigDescription(
                "Seconds to melt one item into a bar.",
                new AcceptableValueRange<float>(1f, 600f));
            ConfigDescription coal = new ConfigDescription(
                "Coal used to melt one item.",
                new AcceptableValueRange<float>(0f, 20f));
            // Each entry gets its own description text but shares the range held by the seconds or
            // coal description above.
            OreSeconds = cfg.Bind("Smelting", "OreSeconds", 30f,
                new ConfigDescription("Seconds to melt one ore into a bar.", seconds.AcceptableValues));
            OreCoal = cfg.Bind("Smelting", "OreCoal", 2f,
                new ConfigDescription("Coal used to melt one ore.", coal.AcceptableValues));
            ScrapSeconds = cfg.Bind("Smelting", "ScrapSeconds", 15f,
                new ConfigDescription("Seconds to melt one scrap into a bar (already smelted once, so faster).", seconds.AcceptableValues));
            ScrapCoal = cfg.Bind("Smelting", "ScrapCoal", 1f,
                new ConfigDescription("Coal used to melt one scrap.", coal.AcceptableValues));
            BarSeconds = cfg.Bind("Smelting", "BarSeconds", 10f,
                new ConfigDescription("Seconds to alloy one bar into Bronze (used by the Bronze run).", seconds.AcceptableValues));
            // Bronze is made only in the Smelter: the vanilla Forge crafting recipes for Bronze are removed.
            RemoveForgeBronzeRecipe = cfg.Bind("Smelting", "RemoveForgeBronzeRecipe", true,
                "Remove the vanilla Forge crafting recipes for Bronze, so Bronze can only be made in the Smelter. Needs a game restart to change.");
            // The range is 1 to 3, matching the 3 items a run uses, so one run never makes more
            // bars than it takes in.
            BronzeOutput = cfg.Bind("Smelting", "BronzeOutput", 3,
                new ConfigDescription(
                    "Bronze bars made by one Bronze run (2 copper-family items plus 1 tin-family item). The cost is the same whatever you pick; only the yield changes.",
                    new AcceptableValueRange<int>(1, 3)));

            // A value of 0 still blocks taking items while the smelter is working. It only removes
            // the wait afterwards.
            CoolDownSeconds = cfg.Bind("Smelting", "CoolDownSeconds", 20f,
                new ConfigDescription(
                    "While a smelter is working, and for this many seconds after it stops, everything inside is too hot to take out. Adding items is always allowed.",
                    new AcceptableValueRange<float>(0f, 600f)));

            FinishSoundPitch = cfg.Bind("Sound", "FinishSoundPitch", 0.5f,
                new ConfigDescription(
                    "Pitch and speed of the bubbling sound when a bar comes out. 1 is the original, lower is slower and deeper.",
                    new AcceptableValueRange<float>(0.1f, 1f)));

            FinishSoundVolume = cfg.Bind("Sound", "FinishSoundVolume", 1f,
                new ConfigDescription(
                    "Volume of the sounds played when a bar comes out (bubbling, done chime). Separate from the fire crackle.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FireCrackleVolume = cfg.Bind("Sound", "FireCrackleVolume", 1f,
                new ConfigDescription(
                    "Volume of the fire crackling while a forge is lit. Separate from the finish sounds.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FinishHissPrefab = cfg.Bind("Sound", "FinishHissPrefab", "sfx_kiln_produce",
                "Name of an extra sound prefab played with the bubbling when a bar comes out (a steam puff). Leave empty for none.");

            FinishBubbling = cfg.Bind("Sound", "FinishBubbling", true,
                "Play the cauldron bubbling when a bar comes out. Turn off (with FinishCookingDone) to test an extra sound on its own via FinishHissPrefab.");
            FinishCookingDone = cfg.Bind("Sound", "FinishCookingDone", true,
                "Play the meat rack 'done' sound when a bar comes out.");

            // The worked numbers for a Bronze run of 3 input bars: 3 × 0.6667 ≈ 2 coal, and at
            // BarSeconds 10, 3 × 10 = 30 seconds.
            BarCoal = cfg.Bind("Smelting", "BarCoal", 0.6667f,
                new ConfigDescription(
                    "Coal used to alloy one bar into Bronze (used by the Bronze run).",
                    coal.AcceptableValues));
        }

        // Most items one slot of a row can hold: row 0 is input, 1 is fuel, any other is
        // output. 0 is the full stack; otherwise the configured number, never above the
        // stack size.
        public static int SlotCap(int row, int itemMaxStack)
        {
            // Any row that is neither the input nor the fuel row falls through to OutputSlotMax.
            int configured = row == StationContainer.RowInput ? InputSlotMax.Value : row == StationContainer.RowFuel ? FuelSlotMax.Value : OutputSlotMax.Value;
            // Worked numbers: a setting of 0 with a stack of 50 gives 50, 25 gives 25, and 200
            // with a stack of 30 gives 30. The cap never goes above the item's own stack size.
            return configured <= 0 ? itemMaxStack : Mathf.Min(configured, itemMaxStack);
        }
    }
}
