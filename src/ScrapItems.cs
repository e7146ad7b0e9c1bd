using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace TorvoZo
{
    // Scrap that smelts back into its bar: each is a copy of a game scrap item under its own name,
    // added with its conversion once the game's prefabs can be cloned.
    internal static class TinScrap
    {
        public static void Register() => ScrapItem.Register("EP_TinScrap", "CopperScrap", "Tin scrap", Smelters.Smelter, "Tin");
    }

    internal static class SilverScrap
    {
        public static void Register() => ScrapItem.Register("EP_SilverScrap", "IronScrap", "Silver scrap", Smelters.Smelter, "Silver");
    }

    internal static class FlametalScrap
    {
        public static void Register() => ScrapItem.Register("EP_FlametalScrap", "BlackMetalScrap", "Flametal scrap", Smelters.BlastFurnace, "FlametalNew");
    }

    internal static class ScrapItem
    {
        internal static void Register(string name, string basePrefab, string displayName, string station, string bar)
        {
            void Add()
            {
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
                ItemManager.Instance.AddItem(new CustomItem(name, basePrefab, new ItemConfig { Name = displayName }));
                ItemManager.Instance.AddItemConversion(new CustomItemConversion(
                    new SmelterConversionConfig { Station = station, FromItem = name, ToItem = bar }));
            }
            PrefabManager.OnVanillaPrefabsAvailable += Add;
        }
    }
}
