/*
 * Draws a custom station screen over the game's 12-slot container grid whenever the open container
 * carries a StationContainer, and restores the grid when any other container is open. After each
 * UpdateContainer call, Postfix either reuses the existing overlay and only refreshes it through
 * UpdateStatus, or destroys it and runs Build to make a new one. Build creates a heat plane with
 * three scrolling procedural texture layers, per-row tints, a status legend, a power button cloned
 * from Take All, and a dim layer for the refinery. ApplyView collapses single-row views onto the
 * top row's slot positions. Static fields carry the remembered slot positions, the texture caches
 * and the Take All layout between calls.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoZo
{
    /// <summary>
    /// Harmony runs Postfix after every call of InventoryGui.UpdateContainer, so everything below
    /// is redone or refreshed on each of those calls.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class StationScreenPatch
    {
        /// <summary>
        /// Postfix looks the overlay up under the grid root by this exact name to decide whether it
        /// can reuse it or must rebuild it.
        /// </summary>
        private const string OverlayName = "EP_StationRows";

        /// <summary>
        /// Cached firepit sprite. _flameSearched keeps FindFlame from scanning every loaded sprite
        /// again after a search has already failed.
        /// </summary>
        private static Sprite _flame;
        private static bool _flameSearched;
        /// <summary>
        /// Holds each slot's anchoredPosition as it was the first time ApplyView saw it, which lets
        /// single-row views be undone. Weak keys mean an entry does not keep a destroyed element
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<InventoryElement, PosBox> _orig
            = new ConditionalWeakTable<InventoryElement, PosBox>();
        /// <summary>
        /// True while ApplyView has moved or hidden slots. The restore path skips walking the grid
        /// when it is false.
        /// </summary>
        private static bool _viewApplied;

        // anchor data of the game's Take All button, so the extra power button can mimic it
        private static Transform _takeParent;
        /// <summary>
        /// Filled by NoteTakeAllSpot. Build copies these onto the power button only when
        /// _takeParent is set.
        /// </summary>
        private static Vector2 _takeAnchorMin, _takeAnchorMax, _takePivot, _takeSize, _takePos;
        private static Vector3 _takeScale = Vector3.one;

        /// <summary>
        /// A class rather than a struct because ConditionalWeakTable values must be reference
        /// types.
        /// </summary>
        private class PosBox { public Vector2 Pos; }
        /// <summary>
        /// Hot is the heat plane colour at full glow, F1 to F3 tint the three flame layers, and
        /// FuelTint and OutTint colour the fuel and output row backgrounds.
        /// </summary>
        private struct Pal { public Color Hot, F1, F2, F3, FuelTint, OutTint; }
        /// <summary>
        /// The heat plane is lerped from HeatCold towards the palette's Hot colour by the current
        /// glow, so at zero heat it shows this dark translucent grey.
        /// </summary>
        private static readonly Color HeatCold = new Color(0.080f, 0.080f, 0.080f, 0.38f);
        /// <summary>
        /// The Hot colour used by the default fire palette.
        /// </summary>
        private static readonly Color HeatHot = new Color(1.000f, 0.360f, 0.080f, 0.27f);

        /// <summary>
        /// Runs in order: bail out on a missing grid, handle a non-station container, reuse a
        /// matching overlay, then otherwise rebuild. The reuse path is the one taken on most calls.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                InventoryGrid grid = __instance.ContainerGrid;
                if (grid == null || grid.m_gridRoot == null) return;
                RectTransform root = grid.m_gridRoot;
                Transform overlay = root.Find(OverlayName);

                // m_currentContainer is read by name through Harmony's Traverse reflection helper.
                Container cont = Traverse.Create(__instance).Field("m_currentContainer").GetValue<Container>();
                bool stationOpen = cont != null && cont.GetComponent<StationContainer>() != null;
                // Leaving a station undoes all station state: the static open-station markers, the
                // disabled Take All button, the moved slots, the overlay and the power button.
                if (!stationOpen)
                {
                    StationContainer.OpenStation = null;
                    StationContainer.OpenView = StationContainer.ViewMode.Main; // close resets the screen
                    // UpdateStatus turns Take All off while a station is hot, so it has to be
                    // turned back on here or it would stay off for ordinary chests.
                    if (__instance.m_takeAllButton != null && !__instance.m_takeAllButton.interactable)
                        __instance.m_takeAllButton.interactable = true;
                    // Slots are restored only when some container is open. ApplyView itself
                    // returns at once if nothing was moved.
                    if (cont != null) ApplyView(root, -1);
                    if (overlay != null) UnityEngine.Object.Destroy(overlay.gameObject);
                    // The power button lives beside Take All rather than under the overlay, so
                    // destroying the overlay does not remove it and it has to be found and
                    // destroyed separately.
                    Transform pb = PowerButtonParent(__instance) != null ? PowerButtonParent(__instance).Find("EP_PowerButton") : null;
                    if (pb != null) UnityEngine.Object.Destroy(pb.gameObject);
                    return;
                }

                StationContainer station = cont.GetComponent<StationContainer>();

                // An overlay is reused only if it belongs to this same station and no newer
                // pending view is waiting.
                if (overlay != null)
                {
                    OverlayOwner own = overlay.GetComponent<OverlayOwner>();
                    // A request counts as pending while its serial differs from the one the
                    // overlay was built with and Time.time has not passed PendingUntil. Build
                    // stores the serial, so a pending request triggers exactly one rebuild.
                    bool pending = own != null && StationContainer.PendingSerial != own.Serial && Time.time <= StationContainer.PendingUntil;
                    if (own != null && own.Station == station && !pending)
                    {
                        StationContainer.OpenStation = station;
                        StationContainer.OpenView = own.View;
                        // Reapplied on every call in case anything put the slots back. Main maps
                        // to -1, which restores the grid.
                        ApplyView(root, ViewRowOf(own.View));
                        SetTitle(__instance, station, own.View);
                        UpdateStatus(overlay, station);
                        return;
                    }
                    // DestroyImmediate rather than Destroy: a deferred destroy would leave the old
                    // overlay under the same name until the end of the frame, and root.Find could
                    // then return it instead of the new one.
                    UnityEngine.Object.DestroyImmediate(overlay.gameObject);
                }

                // The true argument includes inactive slots, which ApplyView may have hidden.
                InventoryElement[] elements = root.GetComponentsInChildren<InventoryElement>(true);
                // Any grid that does not have exactly 12 slots gets no overlay at all.
                if (elements.Length != 12) return; // vanilla grid only

                // Build measures slots through their anchoredPosition, so they must sit at their
                // original spots first.
                ApplyView(root, -1);
                // A requested view is honoured only for a refinery and only until PendingUntil.
                // Every other case opens on Main.
                StationContainer.ViewMode view = station.IsRefinery && Time.time <= StationContainer.PendingUntil
                    ? StationContainer.PendingView : StationContainer.ViewMode.Main;
                // Passing the current PendingSerial marks that request as consumed for the pending
                // check on later calls.
                Build(root, elements, __instance, station, view, StationContainer.PendingSerial);
                StationContainer.OpenStation = station;
                StationContainer.OpenView = view;
                ApplyView(root, ViewRowOf(view));
                SetTitle(__instance, station, view);
            }
            catch (Exception e)
            {
                // Any failure is logged as a warning, and the rest of this call's overlay work is
                // skipped.
                Plugin.Log.LogWarning("Station screen overlay: " + e.Message);
            }
        }

        private static int ViewRowOf(StationContainer.ViewMode view)
        {
            // Returns the grid row a single-row view shows, or -1 for Main, which shows all rows.
            // Input is used only when the view is neither Fuel nor Main.
            return view == StationContainer.ViewMode.Fuel ? StationContainer.RowFuel : (view == StationContainer.ViewMode.Input ? StationContainer.RowInput : -1);
        }

        private static void SetTitle(InventoryGui gui, StationContainer station, StationContainer.ViewMode view)
        {
            // Only a refinery gets view titles, and the Main view leaves the container name
            // untouched.
            if (!station.IsRefinery || gui.m_containerName == null) return;
            if (view == StationContainer.ViewMode.Input) gui.m_containerName.text = "Eitr Refinery: Softtissue";
            else if (view == StationContainer.ViewMode.Fuel) gui.m_containerName.text = "Eitr Refinery: Sap";
        }

        /// <summary>
        /// With row -1 this puts every slot back and activates it. With row 0 or more it shows only
        /// that row, drawn at the top row's spots. For example, with row 2 the slot at (1,2) is
        /// placed at the original position of (1,0), and every slot in the other rows is pushed
        /// 20000 units down and deactivated.
        /// </summary>
        private static void ApplyView(RectTransform root, int row) // -1 restore
        {
            if (row < 0 && !_viewApplied) return; // nothing was moved, don't walk the grid
            InventoryElement[] elements = root.GetComponentsInChildren<InventoryElement>(true);
            // Same guard as in Postfix: only the 12-slot grid is touched.
            if (elements.Length != 12) return;
            // Originals are stored before anything is moved in this call, and an element that
            // already has an entry keeps its first value, so later shifted positions never
            // overwrite it.
            foreach (InventoryElement e in elements)
                if (!_orig.TryGetValue(e, out _))
                    _orig.Add(e, new PosBox { Pos = e.transform.GetComponent<RectTransform>().anchoredPosition });

            if (row < 0)
            {
                foreach (InventoryElement e in elements)
                {
                    // The lookup cannot miss, because every element was added just above.
                    PosBox p; _orig.TryGetValue(e, out p);
                    e.transform.GetComponent<RectTransform>().anchoredPosition = p.Pos;
                    if (!e.gameObject.activeSelf) e.gameObject.SetActive(true);
                }
                _viewApplied = false;
                return;
            }

            _viewApplied = true;
            foreach (InventoryElement e in elements)
            {
                PosBox orig; _orig.TryGetValue(e, out orig);
                RectTransform rt = e.transform.GetComponent<RectTransform>();
                if (e.Position.y == row)
                {
                    // The slot in the same column of the top row supplies the display spot. If it
                    // is missing, the slot stays at its own original position.
                    InventoryElement anchor = At(elements, e.Position.x, 0);
                    PosBox ap = null;
                    if (anchor != null) _orig.TryGetValue(anchor, out ap);
                    rt.anchoredPosition = ap != null ? ap.Pos : orig.Pos;
                    if (!e.gameObject.activeSelf) e.gameObject.SetActive(true);
                }
                else
                {
                    // Moved far off-screen as well as deactivated.
                    rt.anchoredPosition = orig.Pos + new Vector2(0f, -20000f);
                    if (e.gameObject.activeSelf) e.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The checks run in order, and the first match wins. A refinery's Main view is violet and
        /// its Fuel view is green. A refinery in Input view falls through to the frost kiln check
        /// and then to the default fire palette. A frost kiln that is not a refinery is blue.
        /// </summary>
        private static Pal PaletteFor(StationContainer st, StationContainer.ViewMode view)
        {
            if (st != null && st.IsRefinery && view == StationContainer.ViewMode.Main) // refinery main view - violet
                return new Pal
                {
                    Hot = new Color(0.620f, 0.120f, 0.800f, 0.32f),
                    F1 = new Color(0.900f, 0.400f, 0.950f),
                    F2 = new Color(0.550f, 0.250f, 0.900f),
                    F3 = new Color(1.000f, 0.650f, 1.000f),
                    FuelTint = new Color(0.250f, 0.850f, 0.400f, 0.080f),
                    OutTint = new Color(0.400f, 0.650f, 0.650f, 0.050f)
                };

            if (st != null && st.IsRefinery && view != StationContainer.ViewMode.Input) // refinery sap view - green
                return new Pal
                {
                    Hot = new Color(0.100f, 0.780f, 0.550f, 0.27f),
                    F1 = new Color(0.600f, 1.000f, 0.750f),
                    F2 = new Color(0.150f, 0.900f, 0.650f),
                    F3 = new Color(0.750f, 1.000f, 0.900f),
                    FuelTint = new Color(0.250f, 0.850f, 0.400f, 0.080f),
                    OutTint = new Color(0.400f, 0.650f, 0.650f, 0.050f)
                };

            if (st != null && st.IsFrostKiln) // frost kiln - cold blue
                return new Pal
                {
                    Hot = new Color(0.250f, 0.650f, 0.950f, 0.30f),
                    F1 = new Color(0.650f, 0.900f, 1.000f),
                    F2 = new Color(0.300f, 0.650f, 1.000f),
                    F3 = new Color(0.850f, 0.970f, 1.000f),
                    FuelTint = new Color(0.550f, 0.850f, 1.000f, 0.070f),
                    OutTint = new Color(0.450f, 0.650f, 0.850f, 0.045f)
                };

            return new Pal
            {
                Hot = HeatHot,
                F1 = new Color(1.000f, 0.850f, 0.350f),
                F2 = new Color(1.000f, 0.650f, 0.200f),
                F3 = new Color(1.000f, 0.900f, 0.500f),
                FuelTint = new Color(1.000f, 0.820f, 0.150f, 0.065f),
                OutTint = new Color(0.450f, 0.650f, 0.850f, 0.045f)
            };
        }

        // centre of the slot the row's flames should fill, in grid-root space
        private static Vector2 DispCenter(InventoryElement[] elements, int x, int row, int viewRow)
        {
            // In a single-row view the row is displayed on the top row's spots, so the top-row
            // slot in that column gives the centre. Otherwise the slot's own centre is used. If no
            // slot is found, the result is Vector2.zero.
            InventoryElement dispEl = At(elements, x, viewRow >= 0 ? 0 : row);
            return dispEl != null ? CenterOf(dispEl.transform.GetComponent<RectTransform>()) : Vector2.zero;
        }

        internal static void NoteTakeAllSpot(InventoryGui gui)
        {
            // Copies the Take All button's parent and full rect layout so Build can place the
            // power button relative to that spot even if Take All moves later.
            if (gui == null || gui.m_takeAllButton == null) return;
            RectTransform rt = gui.m_takeAllButton.transform.GetComponent<RectTransform>();
            _takeParent = rt.parent;
            _takeAnchorMin = rt.anchorMin;
            _takeAnchorMax = rt.anchorMax;
            _takePivot = rt.pivot;
            _takeSize = rt.sizeDelta;
            _takeScale = rt.localScale;
            _takePos = rt.anchoredPosition;
        }

        private static Transform PowerButtonParent(InventoryGui gui)
        {
            // The recorded parent wins. Without a recording, the live Take All button's parent is
            // used, and the result is null when there is no button.
            if (_takeParent != null) return _takeParent;
            return gui != null && gui.m_takeAllButton != null ? gui.m_takeAllButton.transform.parent : null;
        }

        private static Vector2 CenterOf(RectTransform rt)
        {
            // anchoredPosition is the pivot's position, so the offset from pivot to centre is
            // added. Example: pivot (0,1) on a 70x70 slot gives +35 in x and -35 in y.
            return rt.anchoredPosition + new Vector2((0.5f - rt.pivot.x) * rt.rect.width, (0.5f - rt.pivot.y) * rt.rect.height);
        }

        /// <summary>
        /// Linear search by grid coordinates, not by list order. Returns null when no slot has that
        /// position.
        /// </summary>
        private static InventoryElement At(InventoryElement[] elements, int x, int y)
        {
            foreach (InventoryElement e in elements)
                if (e.Position.x == x && e.Position.y == y) return e;
            return null;
        }

        /// <summary>
        /// Refreshes an existing overlay on each reuse call: the status text, the Take All and
        /// power button states, and the heat plane's glow and flame layers, all driven by the
        /// station's current values.
        /// </summary>
        private static void UpdateStatus(Transform overlay, StationContainer station)
        {
            Transform ts = overlay.Find("EP_Status");
            TextMeshProUGUI tm = ts != null ? ts.GetComponent<TextMeshProUGUI>() : null;
            if (tm != null) tm.text = station != null ? station.StatusMessage() : "";

            OverlayOwner own = overlay.GetComponent<OverlayOwner>();
            // The view is read from the overlay's owner; without an owner it is treated as Main.
            StationContainer.ViewMode view = own != null ? own.View : StationContainer.ViewMode.Main;
            Pal pal = PaletteFor(station, view);
            bool sapMain = station != null && station.IsRefinery && view == StationContainer.ViewMode.Main;
            bool sapFuel = station != null && station.IsRefinery && view == StationContainer.ViewMode.Fuel;

            // Take All is locked while the station reports hot. Postfix unlocks it again once a
            // non-station container is open.
            if (station != null && InventoryGui.instance != null && InventoryGui.instance.m_takeAllButton != null)
                InventoryGui.instance.m_takeAllButton.interactable = !station.IsHot(); // no Take All while the station is hot

            Transform powerParent = PowerButtonParent(InventoryGui.instance);
            Transform pb = powerParent != null ? powerParent.Find("EP_PowerButton") : null;
            if (pb != null && station != null)
            {
                // The button is kept active here even when Build created it as a clone.
                if (!pb.gameObject.activeSelf) pb.gameObject.SetActive(true);
                Button pbButton = pb.GetComponent<Button>();
                if (pbButton != null)
                {
                    // The button can be pressed while power is on, to douse, or when the station
                    // reports that it can light.
                    bool usable = station.PowerOn || station.CanLight();
                    if (pbButton.interactable != usable) pbButton.interactable = usable;
                }
                string label = station.PowerOn ? "Douse" : "Light";
                // find the label by type, not position
                TMP_Text tt = pb.GetComponentInChildren<TMP_Text>(true);
                // Text is assigned only when it differs from the current value. If the button has
                // no TMP_Text, a legacy UI Text is tried instead.
                if (tt != null) { if (tt.text != label) tt.text = label; }
                else { Text t = pb.GetComponentInChildren<Text>(true); if (t != null && t.text != label) t.text = label; }
            }
            // In a refinery's Fuel view the station's heat level is replaced by 1 or 0, depending
            // only on whether the fuel row holds items.
            float heatLevel = station != null ? station.HeatLevel() : 0f;
            if (station != null && station.IsRefinery && own != null && own.View == StationContainer.ViewMode.Fuel)
                // fuel view: flames only while the fuel row holds items
                heatLevel = station.HasItemsInRow(StationContainer.RowFuel) ? 1f : 0f;

            // Build creates a single EP_Heat child, but every child with that name is updated.
            foreach (Transform child in overlay)
                if (child.name == "EP_Heat")
                {
                    Image img = child.GetComponent<Image>();
                    if (img == null) continue;

                    // Glow rises over heat 0 to 0.25, and flames only over 0.5 to 0.9, both eased
                    // by SmoothStep. Example: heat 0.7 gives glow 1 and flames SmoothStep of 0.5,
                    // which is 0.5.
                    float targetGlow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(heatLevel / 0.25f));
                    float targetFlame = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((heatLevel - 0.5f) / 0.4f));

                    HeatView hv = child.GetComponent<HeatView>();
                    // A HeatView added here starts at the current targets, so a rebuilt overlay
                    // does not fade in from zero.
                    if (hv == null) { hv = child.gameObject.AddComponent<HeatView>(); hv.Glow = targetGlow; hv.Flames = targetFlame; } // new plane starts at the current level

                    float dt = Time.deltaTime;
                    // Rising values climb slowly: a full 0 to 1 takes 3 seconds for glow and 4.5
                    // seconds for flames. Falling values drop to the target at once.
                    hv.Glow = targetGlow > hv.Glow ? Mathf.Min(targetGlow, hv.Glow + dt / 3f) : targetGlow;
                    hv.Flames = targetFlame > hv.Flames ? Mathf.Min(targetFlame, hv.Flames + dt / 4.5f) : targetFlame;
                    float glow = hv.Glow;
                    float flame = hv.Flames;

                    if (view == StationContainer.ViewMode.Input) flame = 0f; // input row never flares and never smokes

                    // At glow 0 the plane shows HeatCold, and at glow 1 it shows the palette's Hot
                    // colour.
                    img.color = Color.Lerp(HeatCold, pal.Hot, glow);

                    Transform flamesT = child.Find("EP_Flames");
                    RawImage fr = flamesT != null ? flamesT.GetComponent<RawImage>() : null;
                    // Every layer scrolls by shifting uvRect over a repeating texture. The uvRect
                    // size is the plane size divided by a texel scale, so the pattern keeps the
                    // same on-screen scale on any plane. Example: a 300-wide plane divided by 150
                    // gives 2 repeats across.
                    if (fr != null)
                    {
                        Vector2 fsz = ((RectTransform)child).sizeDelta;
                        if (sapFuel) // sap view - bubbling liquid
                        {
                            // Fuel view: a faint, slowly drifting liquid sheen reaching at most 15
                            // percent alpha.
                            fr.color = new Color(pal.F1.r, pal.F1.g, pal.F1.b, flame * 0.15f);
                            fr.uvRect = new Rect(
                                Time.time * 0.030f + Mathf.Sin(Time.time * 0.5f) * 0.03f,
                                -Time.time * 0.020f,
                                fsz.x / 130f, fsz.y / 130f);
                        }
                        else if (sapMain) // refinery main view - slow rising smoke
                        {
                            // Main view: the scale of 260 stretches the smoke pattern to half the
                            // density of the liquid's 130.
                            fr.color = new Color(pal.F1.r, pal.F1.g, pal.F1.b, flame * 0.16f);
                            fr.uvRect = new Rect(
                                Mathf.Sin(Time.time * 0.25f) * 0.05f,
                                -Time.time * 0.035f,
                                fsz.x / 260f, fsz.y / 260f);
                        }
                        else
                        {
                            // Default fire: the fastest upward scroll, at 0.14 per second, and the
                            // lowest alpha.
                            fr.color = new Color(pal.F1.r, pal.F1.g, pal.F1.b, flame * 0.09f);
                            fr.uvRect = new Rect(
                                Mathf.Sin(Time.time * 0.7f) * 0.06f,
                                -Time.time * 0.14f,
                                fsz.x / 150f, fsz.y / 150f);
                        }
                    }

                    Transform flames2T = child.Find("EP_Flames2");
                    RawImage f2 = flames2T != null ? flames2T.GetComponent<RawImage>() : null;
                    if (f2 != null)
                    {
                        Vector2 fsz = ((RectTransform)child).sizeDelta;
                        // st is the texel scale for this layer. The negative uvRect width mirrors
                        // the texture horizontally, so layer two does not line up with layer one.
                        float st = sapFuel ? 190f : (sapMain ? 340f : 210f);
                        f2.color = new Color(pal.F2.r, pal.F2.g, pal.F2.b,
                            flame * (sapFuel ? 0.12f : (sapMain ? 0.13f : 0.09f)));
                        // dr slows the drift for both refinery views.
                        float dr = sapMain || sapFuel ? 0.4f : 1f;
                        f2.uvRect = new Rect(
                            0.5f + Mathf.Cos(Time.time * 0.45f * dr) * 0.08f,
                            -Time.time * 0.09f * dr + 0.3f,
                            -fsz.x / st, fsz.y / st);
                    }

                    Transform flames3T = child.Find("EP_Flames3");
                    RawImage f3 = flames3T != null ? flames3T.GetComponent<RawImage>() : null;
                    if (f3 != null)
                    {
                        Vector2 fsz = ((RectTransform)child).sizeDelta;
                        float st = sapFuel ? 85f : (sapMain ? 180f : 95f);
                        f3.color = new Color(pal.F3.r, pal.F3.g, pal.F3.b,
                            flame * (sapFuel ? 0.10f : (sapMain ? 0.10f : 0.07f)));
                        // A third, finer layer offset by 0.25 and 0.6 so that its features fall
                        // between those of the other two.
                        float dr = sapMain || sapFuel ? 0.3f : 1f;
                        f3.uvRect = new Rect(
                            0.25f + Mathf.Sin(Time.time * 1.3f * dr) * 0.07f,
                            -Time.time * 0.26f * dr + 0.6f,
                            fsz.x / st, fsz.y / st);
                    }
                }
        }

        // flame one - coarse drifting blobs, no hard silhouette anywhere (no straight line may line up with any cell border), 128x128
        private static Texture2D FlameTexture()
        {
            // Built once and cached. Every sine term has whole-number frequencies in u and v, so
            // the 128x128 tile repeats without a seam under Repeat wrapping.
            if (_flameTex != null) return _flameTex;
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 128f;
                    float v = y / 128f;
                    // coarse displaced blobs: warping v by a wobbling function of u tears the silhouette on every row
                    float warp = 0.18f * Mathf.Sin(2f * Mathf.PI * (2f * v + u))
                               + 0.10f * Mathf.Sin(2f * Mathf.PI * (3f * v - 2f * u));
                    // The warp shifts the phase of three vertical bands differently on each row,
                    // which breaks them into blobs.
                    float val = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * (3f * u + warp));
                    float fadeX = 0.55f + 0.45f * Mathf.Sin(2f * Mathf.PI * (2f * v - u));
                    // The power of 2.2 narrows the bright part of each band. fadeX varies between
                    // 0.1 and 1 along a diagonal, so brightness changes across the tile.
                    float a = Mathf.Pow(val, 2.2f) * fadeX;
                    // Pixels are white, and only alpha carries the pattern, so the RawImage colour
                    // alone decides the hue.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
                }
            tex.Apply();
            _flameTex = tex;
            return tex;
        }

        /// <summary>
        /// Lazily built shared textures, one per layer style. Build assigns the same texture to all
        /// three RawImages of a plane.
        /// </summary>
        private static Texture2D _flameTex, _liquidTex, _smokeTex;

        // flame two - smooth folds with bright seams: liquid bulges and rounded blobs
        private static Texture2D LiquidTexture()
        {
            if (_liquidTex != null) return _liquidTex;
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 128f;
                    float v = y / 128f;
                    // drifting folds: a wavy main fold + a second fold + small ripples
                    float main = Mathf.Sin(2f * Mathf.PI * (2f * u + 0.25f * Mathf.Sin(2f * Mathf.PI * (v + u))));
                    float second = Mathf.Sin(2f * Mathf.PI * (2f * v - u + 0.25f * Mathf.Sin(2f * Mathf.PI * (2f * u - v))));
                    float ripple = Mathf.Sin(2f * Mathf.PI * (u + v + 0.2f * Mathf.Sin(6f * Mathf.PI * v)));
                    float fold = (main + second + ripple) / 3f;
                    // Alpha peaks where the three folds cancel. Example: fold 0 gives 1, while
                    // fold 0.5 gives 0.5 to the sixth power, about 0.016.
                    float a = Mathf.Pow(1f - Mathf.Abs(fold), 6f); // thin bright seams where the three folds cancel
                    float body = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * (u - 2f * v + 0.2f * main));
                    // The body term adds at most 0.25, so the seams dominate and the fill stays
                    // soft.
                    float flow = Mathf.Clamp01(0.25f * body + 0.90f * a); // soft fill, brightest along the seams
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, flow));
                }
            tex.Apply();
            _liquidTex = tex;
            return tex;
        }

        // flame three - big soft curls drifting up: two coarse sine swirls plus a ripple, squared so it's wispy rather than bumpy
        private static Texture2D SmokeTexture()
        {
            if (_smokeTex != null) return _smokeTex;
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 128f;
                    float v = y / 128f;
                    float d = 0.50f * Mathf.Sin(2f * Mathf.PI * (u + 0.3f * Mathf.Sin(2f * Mathf.PI * v)))
                            + 0.30f * Mathf.Sin(2f * Mathf.PI * (2f * v - u + 0.2f * Mathf.Sin(4f * Mathf.PI * u)))
                            + 0.20f * Mathf.Sin(2f * Mathf.PI * (3f * u + 2f * v + 0.15f * Mathf.Sin(6f * Mathf.PI * v)));
                    // The three weights add up to 1, so d lies between -1 and 1 and maps to
                    // between 0 and 1 before SmoothStep.
                    float val = Mathf.SmoothStep(0f, 1f, d * 0.5f + 0.5f); // plateaus at both ends - broad wisps, not tiny specks
                    // Squaring lowers the mid values, which thins the wisps.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, val * val));
                }
            tex.Apply();
            _smokeTex = tex;
            return tex;
        }

        /// <summary>
        /// Builds a fresh overlay under the grid root. The heat plane comes first, then per-row
        /// tints, fuel flame pictures, the status legend and the power button, then the refinery
        /// dim layer. The OverlayOwner it attaches records the station, view and serial that
        /// Postfix checks for reuse.
        /// </summary>
        private static void Build(RectTransform root, InventoryElement[] elements, InventoryGui gui,
            StationContainer station, StationContainer.ViewMode view, int serial)
        {
            int row = ViewRowOf(view);
            Pal pal = PaletteFor(station, view);
            // Views other than Main show no power button, so any existing one is removed.
            if (view != StationContainer.ViewMode.Main && gui != null && PowerButtonParent(gui) != null) // power button only in the main view
            {
                Transform oldPb = PowerButtonParent(gui).Find("EP_PowerButton");
                if (oldPb != null) UnityEngine.Object.DestroyImmediate(oldPb.gameObject);
            }
            GameObject overlay = new GameObject(OverlayName, typeof(RectTransform));
            // Station, view and serial are stored on the overlay so that Postfix can tell whether
            // it still matches.
            OverlayOwner own = overlay.AddComponent<OverlayOwner>();
            own.Station = station;
            own.View = view;
            own.Serial = serial;
            RectTransform ort = (RectTransform)overlay.transform;
            ort.SetParent(root, false);
            ort.anchorMin = Vector2.zero;
            ort.anchorMax = Vector2.one;
            ort.offsetMin = Vector2.zero;
            ort.offsetMax = Vector2.zero;
            // The overlay stretches over the whole grid root.
            ort.SetAsFirstSibling(); // draw under the slots

            Sprite flame = FindFlame();
            bool sapMain = station != null && station.IsRefinery && view == StationContainer.ViewMode.Main;
            bool sapFuel = station != null && station.IsRefinery && view == StationContainer.ViewMode.Fuel;
            // The refinery's Main view uses smoke, its Fuel view uses liquid, and every other case
            // uses the flame texture.
            Texture2D layerTex = sapMain ? SmokeTexture() : (sapFuel ? LiquidTexture() : FlameTexture());
            // The heat plane is skipped only for the Input view of a station that is not a
            // refinery.
            if (view != StationContainer.ViewMode.Input || (station != null && station.IsRefinery)) // input row never flares or smokes
            {
                // soft plane behind the slots - flames, fuel warmth and output tint
                float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
                foreach (InventoryElement e in elements)
                {
                    // single-row view: only the visible slots
                    if (row >= 0 && e.Position.y != row) continue;
                    RectTransform rt = e.transform.GetComponent<RectTransform>();
                    Vector2 c = DispCenter(elements, e.Position.x, e.Position.y, row);
                    minX = Mathf.Min(minX, c.x - rt.rect.width * 0.5f);
                    maxX = Mathf.Max(maxX, c.x + rt.rect.width * 0.5f);
                    minY = Mathf.Min(minY, c.y - rt.rect.height * 0.5f);
                    maxY = Mathf.Max(maxY, c.y + rt.rect.height * 0.5f);
                }
                // outer frame thickness - gap between the first two columns
                float frameSpace = 8f;
                InventoryElement e0col = At(elements, 0, 0), e1col = At(elements, 1, 0);
                if (e0col != null && e1col != null)
                {
                    float gap = Mathf.Abs(CenterOf(e1col.transform.GetComponent<RectTransform>()).x
                        - CenterOf(e0col.transform.GetComponent<RectTransform>()).x) - e0col.transform.GetComponent<RectTransform>().rect.width;
                    if (gap > 1f) frameSpace = gap;
                }
                // heat plane covering the visible slots, masking the flame layers
                InventoryElement heatEl0 = At(elements, 0, 0);
                if (heatEl0 != null)
                {
                    // The plane copies the anchors of slot (0,0), so it is positioned in the same
                    // anchor space as the slots.
                    Image hr = NewImage(ort, "EP_Heat", heatEl0.transform.GetComponent<RectTransform>());
                    hr.sprite = HeatSprite();
                    // Sliced drawing keeps the rounded corners of HeatSprite at a fixed size on
                    // planes of any size.
                    hr.type = Image.Type.Sliced;
                    hr.color = HeatCold;
                    // The Mask clips the three flame layers to the plane's rounded shape while
                    // still drawing the plane itself.
                    hr.gameObject.AddComponent<Mask>().showMaskGraphic = true; // cut off at the plane's edges
                    // Sibling order sets the draw order: Flames2 is drawn first, then Flames, then
                    // Flames3 on top. All three start with zero alpha until UpdateStatus sets
                    // their colours.
                    GameObject f2 = new GameObject("EP_Flames2", typeof(RectTransform));
                    RectTransform f2rt = (RectTransform)f2.transform;
                    f2rt.SetParent(hr.rectTransform, false);
                    f2rt.anchorMin = Vector2.zero;
                    f2rt.anchorMax = Vector2.one;
                    f2rt.offsetMin = Vector2.zero;
                    f2rt.offsetMax = Vector2.zero;
                    RawImage f2r = f2.AddComponent<RawImage>();
                    f2r.texture = layerTex;
                    f2r.raycastTarget = false;
                    f2r.color = new Color(1.0f, 0.650f, 0.200f, 0f);

                    GameObject f1 = new GameObject("EP_Flames", typeof(RectTransform));
                    RectTransform f1rt = (RectTransform)f1.transform;
                    f1rt.SetParent(hr.rectTransform, false);
                    f1rt.anchorMin = Vector2.zero;
                    f1rt.anchorMax = Vector2.one;
                    f1rt.offsetMin = Vector2.zero;
                    f1rt.offsetMax = Vector2.zero;
                    RawImage f1r = f1.AddComponent<RawImage>();
                    f1r.texture = layerTex;
                    f1r.raycastTarget = false;
                    f1r.color = new Color(1.0f, 0.850f, 0.350f, 0f);

                    GameObject f3 = new GameObject("EP_Flames3", typeof(RectTransform));
                    RectTransform f3rt = (RectTransform)f3.transform;
                    f3rt.SetParent(hr.rectTransform, false);
                    f3rt.anchorMin = Vector2.zero;
                    f3rt.anchorMax = Vector2.one;
                    f3rt.offsetMin = Vector2.zero;
                    f3rt.offsetMax = Vector2.zero;
                    RawImage f3r = f3.AddComponent<RawImage>();
                    f3r.texture = layerTex;
                    f3r.raycastTarget = false;
                    f3r.color = new Color(1.0f, 0.900f, 0.500f, 0f);

                    // The plane is centred on the bounding box and padded by frameSpace on every
                    // side.
                    hr.rectTransform.anchoredPosition = new Vector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f);
                    hr.rectTransform.sizeDelta = new Vector2(maxX - minX + frameSpace * 2f, maxY - minY + frameSpace * 2f);
                }
            }

            // per-row tints and flames
            for (int visRow = 0; visRow < StationContainer.Height; visRow++)
            {
                // A single-row view tints only its own row, and that row is drawn at the top row's
                // spots.
                if (row >= 0 && visRow != row) continue; // single-row view: skip the other rows
                int dispRow = row >= 0 ? 0 : visRow;
                InventoryElement first = At(elements, 0, dispRow);
                InventoryElement last = At(elements, 3, dispRow);
                // The row needs its column 0 and column 3 slots to place the legend and size the
                // tints.
                if (first == null || last == null) continue;
                RectTransform r0 = first.transform.GetComponent<RectTransform>();
                RectTransform r3 = last.transform.GetComponent<RectTransform>();
                Vector2 c0 = CenterOf(r0), c3 = CenterOf(r3);
                float w = r0.rect.width, h = r0.rect.height;

                // status legend above the top row
                if (visRow == 0 && view == StationContainer.ViewMode.Main)
                {
                    // The legend and the power button are made only once, on the first row of the
                    // Main view.
                    GameObject statusGo = new GameObject("EP_Status", typeof(RectTransform));
                    statusGo.SetActive(false); // inactive while being set up
                    RectTransform trt = (RectTransform)statusGo.transform;
                    trt.SetParent(ort, false);
                    trt.anchorMin = r0.anchorMin;
                    trt.anchorMax = r0.anchorMax;
                    trt.pivot = new Vector2(0.5f, 0f); // legend sits just above the row, its bottom edge near the row's top
                    // Example: a 70-tall slot centred at y 0 puts the legend's bottom edge 37
                    // units up, 2 above the row's top.
                    trt.anchoredPosition = new Vector2((c0.x + c3.x) * 0.5f, c0.y + h * 0.5f + 2f);
                    trt.sizeDelta = new Vector2(w * 4f, 24f); // band as wide as four slots
                    TextMeshProUGUI tm = statusGo.AddComponent<TextMeshProUGUI>();
                    // The legend borrows the container title's font when one is present.
                    if (gui != null && gui.m_containerName != null) tm.font = gui.m_containerName.font;
                    tm.fontSize = 16f;
                    tm.alignment = TextAlignmentOptions.Center;
                    tm.color = new Color(1f, 0.6f, 0.25f, 1f);
                    tm.raycastTarget = false;
                    tm.enableWordWrapping = false;
                    tm.text = "";
                    statusGo.SetActive(true);
                    if (gui != null && gui.m_takeAllButton != null)
                    {
                        Transform oldPb = PowerButtonParent(gui).Find("EP_PowerButton");
                        if (oldPb != null) UnityEngine.Object.DestroyImmediate(oldPb.gameObject);
                        // The clone copies the Take All button's visuals and is parented beside
                        // it.
                        GameObject pb = UnityEngine.Object.Instantiate(gui.m_takeAllButton.gameObject, PowerButtonParent(gui), false);
                        pb.name = "EP_PowerButton";
                        pb.SetActive(true); // the clone may come in inactive
                        // drop any UIGamePad component copied along with the clone
                        foreach (MonoBehaviour mb in pb.GetComponents<MonoBehaviour>())
                            if (mb != null && mb.GetType().Name == "UIGamePad") UnityEngine.Object.Destroy(mb);

                        RectTransform prt = (RectTransform)pb.transform;
                        RectTransform tar = (RectTransform)gui.m_takeAllButton.transform;
                        // A recorded Take All layout is used when available. In SalvagerCompat
                        // mode the button takes the exact Take All spot; otherwise it is placed
                        // one button height plus 6 below it.
                        if (_takeParent != null) // mirror what the game set on the Take All button
                        {
                            prt.anchorMin = _takeAnchorMin;
                            prt.anchorMax = _takeAnchorMax;
                            prt.pivot = _takePivot;
                            prt.sizeDelta = _takeSize;
                            prt.localScale = _takeScale;
                            // in compat mode the button keeps the Take All spot, otherwise it goes just below
                            prt.anchoredPosition = SalvagerCompat.Active
                                ? _takePos
                                : _takePos - new Vector2(0f, _takeSize.y + 6f);
                        }
                        else
                        {
                            prt.anchorMin = tar.anchorMin;
                            prt.anchorMax = tar.anchorMax;
                            prt.pivot = tar.pivot;
                            prt.sizeDelta = tar.sizeDelta;
                            prt.localScale = tar.localScale;
                            // Without a recording, the live Take All rect is copied, and the
                            // button is placed one rect height plus 6 below it.
                            prt.anchoredPosition = tar.anchoredPosition - new Vector2(0f, tar.rect.height + 6f);
                        }
                        Button pbButton = pb.GetComponent<Button>();
                        // A new event replaces all handlers copied from Take All, so a click only
                        // toggles power.
                        pbButton.onClick = new Button.ButtonClickedEvent();
                        pbButton.onClick.AddListener(() =>
                        {
                            // The container is looked up again at click time rather than captured,
                            // so the click acts on whichever station is open then.
                            Container c = Traverse.Create(gui).Field("m_currentContainer").GetValue<Container>();
                            StationContainer st = c != null ? c.GetComponent<StationContainer>() : null;
                            if (st != null) st.TogglePower();
                        });
                    }
                }

                // Rows whose kind is neither Fuel nor Output get no tint and no flame pictures.
                StationContainer.RowKind kind = station.KindOf(visRow);
                Color tint;
                if (kind == StationContainer.RowKind.Fuel) tint = pal.FuelTint;
                else if (kind == StationContainer.RowKind.Output) tint = pal.OutTint;
                else continue;

                for (int col = 0; col < StationContainer.Width; col++)
                {
                    InventoryElement el = At(elements, col, dispRow);
                    if (el == null) continue;
                    RectTransform rt = el.transform.GetComponent<RectTransform>();

                    // One tint rectangle per slot, each the size of the row's first slot and
                    // centred on its display slot.
                    Image bg = NewImage(ort, "EP_RowTint", r0);
                    bg.color = tint;
                    RectTransform brt = bg.rectTransform;
                    brt.anchoredPosition = CenterOf(rt);
                    brt.sizeDelta = new Vector2(w, h);
                }

                // fuel row flame pictures, not for the refinery or the frost kiln
                if (kind == StationContainer.RowKind.Fuel && flame != null && !station.IsRefinery && !station.IsFrostKiln)
                {
                    // Each fuel slot gets the firepit sprite at 90 percent of the slot size and 22
                    // percent alpha.
                    for (int col = 0; col < StationContainer.Width; col++)
                    {
                        InventoryElement el = At(elements, col, dispRow);
                        if (el == null) continue;
                        RectTransform rt = el.transform.GetComponent<RectTransform>();
                        Image img = NewImage(ort, "EP_Flame", r0);
                        img.sprite = flame;
                        img.preserveAspect = true;
                        img.color = new Color(1f, 1f, 1f, 0.22f);
                        RectTransform brt = img.rectTransform;
                        brt.anchoredPosition = CenterOf(rt);
                        brt.sizeDelta = new Vector2(w * 0.9f, h * 0.9f);
                    }
                }
            }
            // refinery main view: dim the top two rows, the bottom row stays bright
            if (station.IsRefinery && view == StationContainer.ViewMode.Main)
            {
                // The dim layer is a separate child of the grid root, placed after the slots so it
                // draws over them. It is referenced from OverlayOwner.Dim.
                GameObject dimGo = new GameObject("EP_Dim", typeof(RectTransform));
                RectTransform drt = (RectTransform)dimGo.transform;
                drt.SetParent(root, false);
                drt.anchorMin = Vector2.zero;
                drt.anchorMax = Vector2.one;
                drt.offsetMin = Vector2.zero;
                drt.offsetMax = Vector2.zero;
                drt.SetAsLastSibling(); // drawn over the slots
                own.Dim = dimGo;

                for (int r = 0; r < StationContainer.Height; r++)
                {
                    // The output row is not dimmed.
                    if (r == StationContainer.RowOutput) continue; // bottom row stays bright
                    for (int col = 0; col < StationContainer.Width; col++)
                    {
                        InventoryElement el = At(elements, col, r);
                        if (el == null) continue;
                        RectTransform rt = el.transform.GetComponent<RectTransform>();
                        Image dim = NewImage(drt, "EP_DimSlot", rt);
                        // Near-black at half alpha, covering each slot outside the output row.
                        dim.color = new Color(0.04f, 0.04f, 0.05f, 0.50f);
                        dim.rectTransform.anchoredPosition = CenterOf(rt);
                        dim.rectTransform.sizeDelta = new Vector2(rt.rect.width, rt.rect.height);
                    }
                }
            }
        }

        /// <summary>
        /// A centred pivot makes anchoredPosition the image's centre, which matches what CenterOf
        /// returns. raycastTarget is off so clicks still reach the slots underneath.
        /// </summary>
        private static Image NewImage(RectTransform parent, string name, RectTransform likeElement)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = likeElement.anchorMin;
            rt.anchorMax = likeElement.anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            Image img = go.AddComponent<Image>();
            img.raycastTarget = false;
            return img;
        }

        private static Sprite _heatSprite;

        /// <summary>
        /// Builds and caches a 64x64 rounded rectangle with a corner radius of 14, a soft one-pixel
        /// edge and a rim lit from the top-left. It is turned into a sprite with 9-slice borders.
        /// </summary>
        private static Sprite HeatSprite()
        {
            if (_heatSprite != null) return _heatSprite;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // rounded rectangle (corner radius 14)
                    float cx = Mathf.Clamp(x + 0.5f, 14f, 50f), cy = Mathf.Clamp(y + 0.5f, 14f, 50f);
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    // Example: pixel (0,0) has its centre 19.1 from the corner centre (14,14), so
                    // corner is -5.1 and the pixel ends up fully transparent.
                    float corner = 14f - Mathf.Sqrt(dx * dx + dy * dy);
                    float edge = Mathf.Min(Mathf.Min(x + 0.5f, 64 - x - 0.5f), Mathf.Min(y + 0.5f, 64 - y - 0.5f));
                    // dist is the distance inside the shape, and it goes negative outside the
                    // rounded corners.
                    float dist = (dx == 0f && dy == 0f) ? edge : Mathf.Min(corner, edge);
                    // The added 0.5 gives a one-pixel anti-aliased edge.
                    float alpha = Mathf.Clamp01(dist + 0.5f);
                    // shade: lit from the top-left near the rim, flat in the middle
                    float shade = 0.800f;
                    // Only pixels within 4 units of the edge are shaded. The interior keeps a flat
                    // 0.8.
                    if (dist < 4f)
                    {
                        Vector2 toOut = new Vector2(dx, dy);
                        // On a straight edge dx and dy are zero, so the outward direction is taken
                        // from the nearest of the four sides.
                        if (toOut.sqrMagnitude < 0.0001f) // straight edge: direction to the nearest side
                        {
                            float d1 = x + 0.5f, d2 = 64 - x - 0.5f, d3 = y + 0.5f, d4 = 64 - y - 0.5f;
                            float m = Mathf.Min(Mathf.Min(d1, d2), Mathf.Min(d3, d4));
                            toOut = m == d1 ? new Vector2(-1, 0f) : (m == d2 ? new Vector2(1f, 0f)
                                  : (m == d3 ? new Vector2(0f, -1f) : new Vector2(0f, 1f)));
                        }
                        toOut.Normalize();
                        // The light comes from up and to the left. Texture y increases upwards, so
                        // (-0.707, 0.707) points top-left.
                        float light = Vector2.Dot(toOut, new Vector2(-0.7071f, 0.7071f));
                        float fade = 1f - Mathf.Clamp01(dist / 4f);
                        // Pixels facing the light move towards 1 and those facing away move
                        // towards 0.45, weighted by how directly they face it and by how close
                        // they are to the edge.
                        shade = Mathf.Lerp(0.800f, light > 0f ? 1f : 0.45f, Mathf.Abs(light) * fade);
                    }
                    tex.SetPixel(x, y, new Color(shade, shade, shade, alpha));
                }
            tex.Apply();
            // The 16-pixel borders exceed the 14-pixel radius, so the corners stay unstretched
            // when sliced.
            _heatSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(16, 16, 16, 16)); // uniform borders in both axes
            return _heatSprite;
        }

        private static Sprite FindFlame()
        {
            // The lookup runs at most once. On a miss it keeps returning null, and Build then
            // draws no flame pictures.
            if (_flame != null || _flameSearched) return _flame;
            _flameSearched = true;
            // Scans every loaded Sprite for the exact name firepit and takes the first match.
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                if (s != null && s.name == "firepit") { _flame = s; break; }
            if (_flame == null)
                Plugin.Log.LogWarning("Flame sprite 'firepit' not found, Coal row has no flame picture.");
            return _flame;
        }
    }
}
