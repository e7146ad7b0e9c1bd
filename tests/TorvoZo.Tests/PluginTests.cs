/*
 * Checks that the plugin loads through the BepInEx chainloader, owns its Harmony patches and
 * writes its config. It also checks that tin scrap smelts, that build costs are multiplied and
 * that the forge bronze recipes are removed. The nested Salvager plugin patches Inventory.MoveAll,
 * which lets the last test check that SalvagerCompat orders that plugin's prefix after this
 * plugin's, but only when that plugin is actually loaded.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static TorvoZo.Tests.World;

namespace TorvoZo.Tests;

public class PluginTests
{
    [Fact]
    public void PluginLoadsPatchesAndWritesItsConfig()
    {
        Assert.NotNull(World.Me);
        Assert.IsType<Plugin>(Chainloader.PluginInfos[Plugin.PluginGuid].Instance);
        // Harmony lists the plugin GUID among the owners of UpdateSmelter's patches.
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Smelter), "UpdateSmelter")).Owners);
        string cfg = System.IO.File.ReadAllText(System.IO.Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"));
        Assert.Contains("[Build cost]", cfg);
        Assert.Contains("SmelterCostMultiplier = 3", cfg);
    }

    [Fact]
    public void TinScrapSmeltsIntoTinInAPlacedSmelter()
    {
        Station s = Place("smelter");
        Assert.Equal("Tin scrap", ObjectDB.instance.GetItemPrefab("EP_TinScrap").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        s.Load(("EP_TinScrap", 1), ("Coal", 2));
        s.Light();
        // The two extra seconds give margin past one scrap cycle.
        Run(StationConfig.ScrapSeconds.Value + 2f, 0.5f);
        Assert.Equal(1, s.Count("Tin", StationContainer.RowOutput));
        Assert.Equal(0, s.Count("EP_TinScrap"));
        // One of the two coal remains, so one scrap used one coal.
        Assert.Equal(1, s.Count("Coal"));
    }

    [Fact]
    public void StationBuildCostIsMultiplied()
    {
        Piece.Requirement[] cost = ZNetScene.instance.GetPrefab("smelter").GetComponent<Piece>().m_resources;
        Assert.Equal(new[] { 150, 15 }, cost.Select(r => r.m_amount));
        Assert.Equal(40, ZNetScene.instance.GetPrefab("eitrrefinery").GetComponent<Piece>().m_resources[0].m_amount);
        // A placed instance carries the multiplied cost too, not just the prefab.
        Assert.Equal(150, Place("smelter").Go.GetComponent<Piece>().m_resources[0].m_amount);
    }

    [Fact]
    public void ForgeBronzeRecipesAreRemovedAndStayWithTheSettingOff()
    {
        // This rereads ObjectDB.instance on each call, so it sees whichever database is current.
        static string[] Recipes() => ObjectDB.instance.m_recipes.Select(r => r.name).ToArray();
        Assert.Equal(new[] { "Recipe_BronzeNails" }, Recipes());
        ObjectDB loaded = ObjectDB.instance;
        StationConfig.RemoveForgeBronzeRecipe.Value = false;
        try
        {
            var world = new GameObject("reload");
            // On an inactive GameObject, Unity defers Awake until activation, so the recipes are
            // already filled when the new ObjectDB wakes.
            world.SetActive(false);
            world.AddComponent<ObjectDB>().m_recipes.AddRange(GameContent.Recipes);
            world.SetActive(true);
            Assert.Equal(new[] { "Recipe_Bronze", "Recipe_Bronze5", "Recipe_BronzeNails" }, Recipes());
            Object.Destroy(world);
        }
        finally
        {
            // The setting and the original database are restored even on failure, so later tests
            // keep the one-recipe state.
            StationConfig.RemoveForgeBronzeRecipe.Value = true;
            ObjectDB.instance = loaded;
        }
    }

    // The salvager, as far as it matters here: it patches a method the plugin also patches.
    [BepInPlugin("DallaNo.EnigmasItemSalvager", "Enigma's Item Salvager", "1.0.0")]
    public class Salvager : BaseUnityPlugin
    {
        /// <summary>
        /// This stays null until the prefix runs. It then records whether an earlier prefix had
        /// already skipped the original method.
        /// </summary>
        public static bool? SawRunOriginal;
        private void Awake() => new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveAll)),
            prefix: new HarmonyMethod(typeof(Salvager), nameof(Prefix)));
        private static void Prefix(bool __runOriginal) => SawRunOriginal = __runOriginal;
    }

    [Fact]
    public void SalvagerPatchesRunAfterThePluginsOnlyWhenItIsLoaded()
    {
        // The plugin's private Harmony instance is read by name, so SalvagerCompat works on the
        // same owner the plugin patched with.
        var ours = Traverse.Create(Chainloader.PluginInfos[Plugin.PluginGuid].Instance).Field<Harmony>("_harmony").Value;
        var moveAll = AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveAll));
        var foreign = new Harmony("someone.else");
        foreign.Patch(moveAll, prefix: new HarmonyMethod(typeof(Salvager), "Prefix"));
        SalvagerCompat.Apply(ours);
        Assert.False(SalvagerCompat.Active);
        // A prefix from an unrelated owner gets no ordering, and Active stays false.
        Assert.Empty(Harmony.GetPatchInfo(moveAll).Prefixes.Single(p => p.owner == "someone.else").after);
        foreign.UnpatchAll("someone.else");

        var salvager = Chainloader.LoadPlugin(typeof(Salvager));
        try
        {
            SalvagerCompat.Apply(ours);
            Assert.True(SalvagerCompat.Active);
            Patch moved = Harmony.GetPatchInfo(moveAll).Prefixes.Single(p => p.owner == "DallaNo.EnigmasItemSalvager");
            // Once the salvager plugin is registered, its prefix is set to run after this
            // plugin's.
            Assert.Equal(new[] { Plugin.PluginGuid }, moved.after);
            Station s = Place("smelter");
            s.Load(("CopperOre", 1), ("Coal", 2));
            s.Light();
            Run(1f);
            Bag.MoveAll(s.Box);
            Assert.False(Salvager.SawRunOriginal); // the hot guard had already refused
        }
        finally
        {
            // The patch, the registry entry and the object are all removed so other tests don't
            // see the salvager plugin.
            new Harmony("DallaNo.EnigmasItemSalvager").UnpatchAll("DallaNo.EnigmasItemSalvager");
            Chainloader.PluginInfos.Remove("DallaNo.EnigmasItemSalvager");
            Object.Destroy(salvager);
        }
    }
}
