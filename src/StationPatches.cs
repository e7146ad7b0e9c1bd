/*
 * Attaches a container to five smelting station prefabs, then hands the game's smelter and
 * inventory calls to that station's StationContainer. After ZNetScene.Awake, each matching prefab
 * without a Container gets one sized from StationContainer, plus a StationContainer component.
 * From then on, once a station reports Ready, its UpdateSmelter and IsActive calls are answered by
 * it. Inventory moves, drops, adds, drag-swaps and stack-all on registered station inventories
 * pass the LockBlock, HotBlock, row and cap checks first. While a station box is shown, the
 * panel's auto-close distance is raised, and it is restored afterwards.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace TorvoZo;

internal static class StationPatches
{
    // Places an item at a grid cell through Inventory's five-argument AddItem; the method is private,
    // hence the cached delegate.
    internal static bool AddAt(Inventory inv, ItemDrop.ItemData item, int amount, int x, int y) =>
        _addAt(inv, item, amount, x, y, false);

    /// <summary>
    /// AddAt passes false for the last bool, so its writes still go through AddItemAtPatch's row
    /// and cap checks unless StationContainer.MachineWrite is set.
    /// </summary>
    private static readonly Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool> _addAt =
        AccessTools.MethodDelegate<Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool>>(
            AccessTools.Method(typeof(Inventory), "AddItem",
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }));
}

// --- Registration: every station prefab gets its container ---

[HarmonyPatch(typeof(ZNetScene), "Awake")]
static class ZNetSceneAwakePatch
{
    /// <summary>
    /// Runs after Awake has filled m_prefabs; any exception is logged and not rethrown, so scene
    /// setup carries on without station screens.
    /// </summary>
    private static void Postfix(ZNetScene __instance)
    {
        if (StationConfig.SmelterScreen is not { Value: true }) return; // not created when the config is absent
        try
        {
            // The background is looked up once before the loop, so every attached container gets
            // the same sprite, which stays null when no prefab container has one.
            var bkg = SharedBackground(__instance);
            foreach (var prefab in __instance.m_prefabs)
                if (prefab != null) AttachStation(prefab, bkg);
        }
        catch (Exception e) { Plugin.Log.LogError("Station screen setup failed: " + e); }
    }

    // The background of the first prefab container that has one, shared by every station panel.
    private static Sprite SharedBackground(ZNetScene scene)
    {
        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            var container = prefab.GetComponent<Container>();
            if (container != null && container.m_bkg != null) return container.m_bkg;
        }
        return null;
    }

    private static void AttachStation(GameObject prefab, Sprite bkg)
    {
        // Only these five prefab names are changed; every other prefab returns untouched.
        if (prefab.name is not ("smelter" or "blastfurnace" or "charcoal_kiln" or "eitrrefinery" or "piece_FrostKiln")) return;
        if (prefab.GetComponent<Container>() != null) return; // station already has a box, keep its screen
        var container = prefab.AddComponent<Container>();
        var smelter = prefab.GetComponent<Smelter>();
        // Falls back to "$piece_smelter" when the prefab has no Smelter or its name is empty.
        container.m_name = smelter != null && !string.IsNullOrEmpty(smelter.m_name) ? smelter.m_name : "$piece_smelter";
        container.m_width = StationContainer.Width;
        container.m_height = StationContainer.Height;
        container.m_bkg = bkg;
        container.m_privacy = Container.PrivacySetting.Public;
        prefab.AddComponent<StationContainer>();
        Plugin.Log.LogInfo("Station screen added to " + prefab.name);
    }
}

// --- Smelter hooks ---

[HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
static class SmelterUpdatePatch
{
    /// <summary>
    /// Returning false skips the game's UpdateSmelter, and Tick runs in its place; stations without
    /// a StationContainer, or not yet Ready, return true and run the original.
    /// </summary>
    private static bool Prefix(Smelter __instance)
    {
        var sc = __instance.GetComponent<StationContainer>();
        if (sc == null || !sc.Ready) return true; // held-back instances run unpatched
        sc.Tick();
        return false;
    }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.IsActive))]
static class SmelterIsActivePatch
{
    /// <summary>
    /// Overrides the result only for Ready stations: they count as active while running or while
    /// HeatLevel is above zero.
    /// </summary>
    private static void Postfix(Smelter __instance, ref bool __result)
    {
        var sc = __instance.GetComponent<StationContainer>();
        if (sc == null || !sc.Ready) return;
        __result = sc.IsRunning() || sc.HeatLevel() > 0f; // keep the crackle/fire alive
    }
}

// --- Hot-row and lock guards ---

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
[HarmonyPriority(Priority.First)]
static class HotMoveAllPatch
{
    /// <summary>
    /// Guards run in order, and the first that handles the move stops the original MoveAll; only
    /// when MoveEverything also declines does the game's MoveAll run. Priority.First puts this
    /// prefix ahead of other prefixes.
    /// </summary>
    private static bool Prefix(Inventory __instance, Inventory fromInventory)
    {
        if (StationContainer.HotBlock(fromInventory, __instance)) return false;
        if (StationContainer.ViewMoveAll(fromInventory, __instance)) return false;
        return !StationContainer.MoveEverything(fromInventory, __instance);
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
    new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
static class HotQuickMovePatch
{
    // The single-item quick move goes ahead only when neither LockBlock nor HotBlock claims it.
    private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item) =>
        !StationContainer.LockBlock(fromInventory, item) && !StationContainer.HotBlock(fromInventory, __instance);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
    new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
static class HotMoveToSlotPatch
{
    // Same two guards as the quick move, but a refusal also forces __result to false so callers
    // see the move as failed.
    private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
    {
        if (!StationContainer.LockBlock(fromInventory, item) && !StationContainer.HotBlock(fromInventory, __instance))
            return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
static class HotDropPatch
{
    /// <summary>
    /// HotBlock gets null as the target, since a drop to the ground has no receiving inventory.
    /// </summary>
    private static bool Prefix(Inventory inventory, ItemDrop.ItemData item, ref bool __result)
    {
        if (!StationContainer.LockBlock(inventory, item) && !StationContainer.HotBlock(inventory, null)) return true;
        __result = false;
        return false;
    }
}

// --- Inventory routing ---

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem),
    new[] { typeof(ItemDrop.ItemData), typeof(int) })]
static class CanAddItemPatch
{
    // Station inventories answer from FreeRoom instead; a stack of 0 or less means the item's
    // whole stack, so stack 0 on a stack of 20 needs FreeRoom of at least 20.
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
    {
        if (!StationContainer.Registry.TryGetValue(__instance, out var sc)) return true;
        __result = sc.FreeRoom(__instance, item) >= (stack <= 0 ? item.m_stack : stack);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
static class AddItemAutoPatch
{
    // Both the auto and positioned AddItem overloads go to AddToRow for station inventories, so
    // the second overload's position is ignored.
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (!StationContainer.Registry.TryGetValue(__instance, out var sc)) return true;
        __result = sc.AddToRow(__instance, item);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
static class AddItemPosPatch
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (!StationContainer.Registry.TryGetValue(__instance, out var sc)) return true;
        __result = sc.AddToRow(__instance, item);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
static class AddItemAtPatch
{
    // A player placement into a station inventory must target the item's own row, match the viewed
    // row when ViewRow is 0 or more, and not land in a MainLocked row.
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, int x, int y,
        bool skipValidPositionCheck, ref bool __result)
    {
        if (skipValidPositionCheck || StationContainer.MachineWrite) return true; // machine & internal writes
        if (!StationContainer.Registry.TryGetValue(__instance, out var sc)) return true;
        int viewRow = sc.ViewRow();
        if (y != sc.RowFor(item) || (viewRow >= 0 && y != viewRow) || sc.MainLocked(y))
        {
            __result = false;
            return false;
        }
        // The amount is clamped to the room left under the row cap: with a cap of 50 and 30
        // already in the cell, free is 20, so a drag of 35 becomes 20. Because amount is by ref,
        // the original method adds the reduced count.
        int cap = sc.CapFor(y, item.m_shared.m_maxStackSize);
        var existing = __instance.GetItemAt(x, y);
        int free = cap - (existing?.m_stack ?? 0);
        if (free <= 0)
        {
            __result = false;
            return false;
        }
        if (amount > free) amount = free;
        return true;
    }
}

// --- Drag-swap onto or off a station box ---
// Stack merges and partial drags go through; a whole-stack swap with another item is refused.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
static class DropItemSwapPatch
{
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
        int amount, Vector2i pos, ref bool __result)
    {
        var toInv = __instance.GetInventory();
        // Handled only when one side of the drag is a registered station inventory.
        if (toInv == null || fromInventory == null) return true;
        if (!StationContainer.Registry.TryGetValue(toInv, out _)
            && !StationContainer.Registry.TryGetValue(fromInventory, out _)) return true;
        var swap = toInv.GetItemAt(pos.x, pos.y);
        // A drop onto an empty cell, or onto the same item, is left to the game.
        if (swap == null || swap == item) return true;
        // Passed through when the target is the same stackable item (max stack not 1) with
        // matching quality where quality applies, or when only part of the stack is dragged; so
        // only a whole-stack drag onto a different item is refused.
        if ((swap.m_shared.m_name == item.m_shared.m_name
                && (item.m_shared.m_maxQuality <= 1 || swap.m_quality == item.m_quality)
                && swap.m_shared.m_maxStackSize != 1)
            || item.m_stack != amount)
            return true;
        __result = false;
        return false;
    }
}

// Stack all into a station box: each item goes only to its own row.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
static class StackAllPatch
{
    /// <summary>
    /// Replaces StackAll for station inventories and needs the local player to check equipped
    /// items; with no player the original runs.
    /// </summary>
    private static bool Prefix(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
    {
        if (!StationContainer.Registry.TryGetValue(__instance, out var sc)) return true;
        var player = Player.m_localPlayer;
        if (player == null) return true;
        int before = __instance.CountItems(null);
        // Iterates over a copy because RemoveItem changes fromInventory's list during the loop.
        foreach (var item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            int row = sc.RowFor(item);
            // Items with no row (RowFor below 0) and equipped items are skipped.
            if (row < 0 || player.IsItemEquiped(item)) continue;
            int view = sc.ViewRow();
            if (view >= 0 && row != view) continue; // browsing another generic box: its rows only
            if (sc.MainLocked(row)) continue;
            // AddItem here goes through AddItemAutoPatch and so through AddToRow; the item is
            // removed from the source only when that add reports success.
            if (__instance.AddItem(item)) fromInventory.RemoveItem(item);
        }
        // The count is the difference in item totals: 12 before and 30 after reports 18.
        int stacked = __instance.CountItems(null) - before;
        if (message)
            player.Message(MessageHud.MessageType.Center,
                stacked > 0 ? "$msg_stackall " + stacked : "$msg_stackall_none", 0, null);
        __result = stacked;
        return false;
    }
}

// Keeps the panel open out to the station's own close distance while its box is shown.
[HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
static class StationCloseDistancePatch
{
    /// <summary>
    /// _raised marks that the game's distance is currently replaced; _saved keeps the value to
    /// restore.
    /// </summary>
    private static bool _raised;
    private static float _saved;

    private static void Prefix(InventoryGui __instance)
    {
        try
        {
            // The current container is read through reflection each frame; any failure is logged
            // as a warning and the distance is left as it was.
            var container = Traverse.Create(__instance).Field("m_currentContainer").GetValue<Container>();
            var sc = container != null ? container.GetComponent<StationContainer>() : null;
            float distance = sc != null ? sc.AutoCloseDistance : 0f;
            if (distance > 0f)
            {
                // The value is saved only on the first raise, so moving between stations never
                // saves an already raised distance as the original.
                if (!_raised)
                {
                    _saved = __instance.m_autoCloseDistance;
                    _raised = true;
                }
                // Takes the larger of the two, so the distance is never lowered: saved 4 and
                // station 6 gives 6, while station 3 keeps 4.
                __instance.m_autoCloseDistance = Mathf.Max(_saved, distance);
            }
            else if (_raised)
            {
                // Restored once no station box is shown, and _raised is cleared so the next
                // station saves afresh.
                __instance.m_autoCloseDistance = _saved;
                _raised = false;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Station close distance: " + e.Message); }
    }
}
