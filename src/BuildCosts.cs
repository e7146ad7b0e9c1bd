/*
 * Scales the build cost of five stations by their config multipliers and, when its setting is on,
 * removes the forge's Bronze recipes. Each of the two works from a Jotunn event that its Register
 * call subscribes to, so Register must run before that event is raised.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace TorvoZo
{
    // Each station's build cost is the game's own multiplied by its setting, once the game's prefabs are ready.
    internal static class BuildCosts
    {
        internal static void Register() => PrefabManager.OnVanillaPrefabsAvailable += Apply;

        private static void Apply()
        {
            // Unsubscribing first makes this run only once; a second run would multiply amounts
            // that are already scaled.
            PrefabManager.OnVanillaPrefabsAvailable -= Apply;
            Multiply("smelter", StationConfig.SmelterCostMultiplier);
            Multiply("charcoal_kiln", StationConfig.KilnCostMultiplier);
            Multiply("blastfurnace", StationConfig.BlastFurnaceCostMultiplier);
            Multiply("eitrrefinery", StationConfig.RefineryCostMultiplier);
            Multiply("piece_FrostKiln", StationConfig.FrostKilnCostMultiplier);
        }

        private static void Multiply(string prefabName, ConfigEntry<float> multiplier)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // A prefab that is missing, or that has no Piece, is skipped without a log.
            if (piece == null) return;
            foreach (Piece.Requirement req in piece.m_resources)
            {
                // Mathf.RoundToInt rounds halves to the even integer: 5 at 0.5 gives 2, 3 at 0.5
                // gives 2, and 2 at 0.1 gives 0. A low multiplier can therefore make a requirement
                // free.
                req.m_amount = Mathf.RoundToInt(req.m_amount * multiplier.Value);
            }
        }
    }

    // With RemoveForgeBronzeRecipe on, the forge's Bronze recipes go, so Bronze is made only in the smelter.
    internal static class ForgeBronze
    {
        internal static void Register() => ItemManager.OnItemsRegistered += Remove;

        private static void Remove()
        {
            if (!StationConfig.RemoveForgeBronzeRecipe.Value || ObjectDB.instance == null) return;
            // Recipes match on the result prefab's name and the station's unlocalized name. The
            // null checks keep incomplete recipes from throwing, and the count only feeds the log.
            int removed = ObjectDB.instance.m_recipes.RemoveAll(r => r != null && r.m_item != null && r.m_item.gameObject.name == "Bronze"
                && r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_forge");
            Plugin.Log.LogInfo("Removed " + removed + " forge recipe(s) for Bronze.");
        }
    }
}
