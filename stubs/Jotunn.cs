// Stand-in for Jotunn, the Valheim modding library: a small working replacement of the parts the
// plugin calls. Cloned item prefabs, custom items and smelter conversions are registered into the
// game stand-in's ObjectDB, ZNetScene and stations, with the events the plugin listens to.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        private void Awake() => new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneHooks
    {
        private static void Prefix() => PrefabManager.Instance.VanillaPrefabsReady();
        private static void Postfix(ZNetScene __instance) => ItemManager.Instance.RegisterPrefabs(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBHooks
    {
        private static void Postfix(ObjectDB __instance) => ItemManager.Instance.RegisterItems(__instance);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public static class Smelters
    {
        public const string Smelter = "smelter";
        public const string BlastFurnace = "blastfurnace";
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }

        internal void Apply(ItemDrop item)
        {
            if (Name != null) item.m_itemData.m_shared.m_name = Name;
            if (Description != null) item.m_itemData.m_shared.m_description = Description;
        }
    }

    public class SmelterConversionConfig
    {
        public string Station { get; set; } = Smelters.Smelter;
        public string FromItem { get; set; }
        public string ToItem { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            itemConfig.Apply(ItemDrop);
        }
    }

    public class CustomItemConversion
    {
        public SmelterConversionConfig Config { get; }
        public CustomItemConversion(SmelterConversionConfig config) { Config = config; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        // Raised once, when the game's own prefabs can be looked up.
        public static event Action OnVanillaPrefabsAvailable;
        private GameObject _holder;
        private bool _raised;

        internal void VanillaPrefabsReady()
        {
            // Raised only on the first call here; Jotunn raises it each time the game's prefabs
            // load again, as on every return to the main menu.
            if (_raised) return;
            _raised = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name) =>
            Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == name && g.transform.parent?.name == "_Prefabs");

        // A copy of a game prefab under its own name, kept inactive like a prefab.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (_holder == null)
            {
                _holder = new GameObject("_Prefabs");
                _holder.SetActive(false);
            }
            // An unknown base name makes Instantiate throw here; Jotunn logs an error and returns
            // null.
            GameObject clone = Object.Instantiate(GetPrefab(baseName), _holder.transform, false);
            clone.name = name;
            return clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        // Raised each time the custom items have been added to ObjectDB.
        public static event Action OnItemsRegistered;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomItemConversion> _conversions = new List<CustomItemConversion>();

        public bool AddItem(CustomItem item)
        {
            // Always accepted here, duplicates included; Jotunn refuses an item that was already
            // added, logs it and returns false.
            _items.Add(item);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion conversion)
        {
            _conversions.Add(conversion);
            return true;
        }

        internal void RegisterPrefabs(ZNetScene scene)
        {
            foreach (CustomItem item in _items)
                if (!scene.m_prefabs.Contains(item.ItemPrefab)) scene.m_prefabs.Add(item.ItemPrefab);
        }

        internal void RegisterItems(ObjectDB db)
        {
            foreach (CustomItem item in _items)
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            foreach (CustomItemConversion conversion in _conversions)
            {
                SmelterConversionConfig c = conversion.Config;
                Smelter station = PrefabManager.Instance.GetPrefab(c.Station)?.GetComponent<Smelter>();
                ItemDrop from = db.GetItemPrefab(c.FromItem)?.GetComponent<ItemDrop>();
                ItemDrop to = db.GetItemPrefab(c.ToItem)?.GetComponent<ItemDrop>();
                if (station == null || from == null || to == null) continue;
                if (!station.m_conversion.Any(x => x.m_from == from))
                    station.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
            }
            OnItemsRegistered?.Invoke();
        }
    }
}
