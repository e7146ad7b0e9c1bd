/*
 * Records the take-all button spot when InventoryGui wakes, and declares components that hold
 * overlay state and heat glow and flame values.
 */
using HarmonyLib;
using UnityEngine;

namespace TorvoZo;

[HarmonyPatch(typeof(InventoryGui), "Awake")]
static class NoteTakeAllPatch
{
    private static void Postfix(InventoryGui __instance) => StationScreenPatch.NoteTakeAllSpot(__instance);
}

class OverlayOwner : MonoBehaviour
{
    public StationContainer Station;
    public StationContainer.ViewMode View;
    public int Serial;
    public GameObject Dim;
    /// <summary>
    /// Destroying the owner also removes its Dim object.
    /// </summary>
    private void OnDestroy()
    {
        if (Dim != null) Destroy(Dim);
    }
}

class HeatView : MonoBehaviour
{
    public float Glow;
    public float Flames;
}
