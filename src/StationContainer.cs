/*
 * Turns a game smelting piece into a station whose work runs through its own 4×3 container grid
 * instead of the game's hidden fuel and ore queue. The pieces handled are the smelter, the
 * charcoal kiln, the frost kiln and the eitr refinery. Start reads the piece's conversions,
 * rewires its switches to open the container, and registers the inventory in a shared table so
 * static helpers can find the station from an inventory alone. Each Tick, the network owner
 * advances the current run one second per step, using the run state kept in ZDO keys. A finished
 * run takes its input units and fuel from the input and fuel rows and adds the product to the
 * output cells. LateUpdate turns the ZDO heat state into light, glow, particle, sound and animator
 * levels on every client. MigrateLegacy runs once shortly after Start and moves any fuel, queue or
 * finished items the game had stored into the grid.
 */
using System.Collections.Generic;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TorvoZo
{
    /// <summary>
    /// Component placed on a station object; it needs a Smelter and a Container on the same object,
    /// and without either it does nothing.
    /// </summary>
    internal class StationContainer : MonoBehaviour
    {
        /// <summary>
        /// The grid is 4 columns by 3 rows; every row scan in this class walks columns 0 to Width-1
        /// of one row.
        /// </summary>
        public const int Width = 4, Height = 3;
        /// <summary>
        /// Row meanings for the forge-style stations; the kilns reinterpret them through KindOf and
        /// FirstOutputRow, so rows 1 and 2 both take output there.
        /// </summary>
        public const int RowInput = 0, RowFuel = 1, RowOutput = 2;

        /// <summary>
        /// Maps each registered inventory back to its station, so static helpers that only receive
        /// an Inventory can look up the station. A ConditionalWeakTable does not keep its keys
        /// alive.
        /// </summary>
        internal static readonly ConditionalWeakTable<Inventory, StationContainer> Registry =
            new ConditionalWeakTable<Inventory, StationContainer>();
        /// <summary>
        /// True only while AddToOutput is writing into the grid; the finally block there resets it
        /// even if a write throws.
        /// </summary>
        internal static bool MachineWrite;

        /// <summary>
        /// Set when a refinery switch is used: the serial goes up by one per use and the deadline
        /// is one second after that use.
        /// </summary>
        internal static int PendingSerial;
        internal static float PendingUntil;
        /// <summary>
        /// The station whose window is open; ViewRow, MainLocked, ViewMoveAll and HotBlock compare
        /// it with this instance before reading OpenView.
        /// </summary>
        internal static StationContainer OpenStation;

        private Smelter _smelter;
        private Container _container;
        private Inventory _registered;
        private ZNetView _nview;
        /// <summary>
        /// Reflection handles to the Smelter's private roof, smoke and state updates. They are
        /// created once in Start and invoked on every Tick.
        /// </summary>
        private Traverse _updateRoof, _updateSmoke, _updateState;
        /// <summary>
        /// Handles to the Smelter's private roof and smoke flags, read by RoofOrSmokeBlocked after
        /// Tick has run the game's own updates.
        /// </summary>
        private Traverse _haveRoof, _blockedSmoke;
        /// <summary>
        /// Prefab names accepted into the input row. RowFor checks membership, and Start fills the
        /// set from the conversions plus the extra cases.
        /// </summary>
        private readonly HashSet<string> _inputs = new HashSet<string>();
        /// <summary>
        /// Prefab name of the fuel item; it stays empty for both kilns, so RowFor never sends
        /// anything to the fuel row on them.
        /// </summary>
        private string _fuelName = "";

        /// <summary>
        /// Shared by all stations, so each log key is written once per prefab for the whole
        /// process; the "close:" prefix keeps the reach log apart from the model log.
        /// </summary>
        private static readonly HashSet<string> _modelLogged = new HashSet<string>();

        /// <summary>
        /// Gates TogglePower and LateUpdate. It stays false when Start returns early or finds no
        /// net view or fuel item.
        /// </summary>
        internal bool Ready { get; private set; }

        private void Start()
        {
            _smelter = GetComponent<Smelter>();
            _container = GetComponent<Container>();
            // Without both components the station stays unregistered and not Ready, and no switch
            // is rewired.
            if (_smelter == null || _container == null)
            {
                return;
            }

            // Every conversion with a source contributes that source's prefab name; conversions
            // without a source are skipped here.
            foreach (Smelter.ItemConversion conv in _smelter.m_conversion)
            {
                if (conv != null && conv.m_from != null)
                {
                    _inputs.Add(conv.m_from.gameObject.name);
                }
            }

            // The smelter also takes bars, so they can go into bronze.
            string prefab = PrefabName();
            // PrefabName strips "(Clone)", so the comparisons below work on spawned instances.
            if (prefab == "smelter")
            {
                _inputs.Add("Copper");
                _inputs.Add("Tin");
            }
            // IsFrostKiln is set first because IsKiln includes it.
            IsFrostKiln = prefab == "piece_FrostKiln";
            IsKiln = prefab == "charcoal_kiln" || IsFrostKiln;
            IsRefinery = prefab == "eitrrefinery";
            // An item can be both an input and the fuel, as it is for the frost kiln.
            if (IsFrostKiln && _smelter.m_fuelItem != null)
            {
                // Because IsKiln skips the fuel check in RowFor, this makes the frost kiln route
                // its ice to the input row.
                _inputs.Add(_smelter.m_fuelItem.gameObject.name);
            }
            // For kilns BuildRun always sets Coal to 0, so the empty fuel name never blocks a run.
            _fuelName = !IsKiln && _smelter.m_fuelItem != null ? _smelter.m_fuelItem.gameObject.name : "";
            _nview = GetComponent<ZNetView>();

            _updateRoof = Traverse.Create(_smelter).Method("UpdateRoof");
            _updateSmoke = Traverse.Create(_smelter).Method("UpdateSmoke");
            _updateState = Traverse.Create(_smelter).Method("UpdateState");
            _haveRoof = Traverse.Create(_smelter).Field("m_haveRoof");
            _blockedSmoke = Traverse.Create(_smelter).Field("m_blockedSmoke");

            // A kiln needs no fuel item; any other station is only Ready when it has one.
            Ready = _nview != null && (IsKiln || _fuelName.Length > 0);
            _registered = _container.GetInventory();
            if (_registered != null)
            {
                // ConditionalWeakTable.Add throws on a key already present, so any earlier entry
                // for this inventory is removed first and the newest station wins.
                Registry.Remove(_registered);
                Registry.Add(_registered, this);
            }
            // The refinery's two add switches open single-row views. The other stations' switches
            // all open the main window.
            if (IsRefinery)
            {
                WireView(_smelter.m_addOreSwitch, ViewMode.Input, "Softtissue");
                WireView(_smelter.m_addWoodSwitch, ViewMode.Fuel, "Sap");
            }
            else
            {
                Wire(_smelter.m_addOreSwitch);
                Wire(_smelter.m_addWoodSwitch);
            }
            // The empty switch always opens the main window, on the refinery too.
            Wire(_smelter.m_emptyOreSwitch);
            if (IsFrostKiln)
            {
                // The frost kiln's window may stay open as far out as its farthest switch plus a
                // margin.
                AutoCloseDistance = ReachOf(
                    _smelter.m_addOreSwitch, _smelter.m_addWoodSwitch, _smelter.m_emptyOreSwitch);
                if (_modelLogged.Add("close:" + prefab))
                {
                    Plugin.Log.LogInfo("Window stays open up to " + AutoCloseDistance.ToString("F1") +
                        " m from the centre of " + prefab + ".");
                }
            }
            // Delayed half a second and called by method name, so the name string must keep
            // matching MigrateLegacy.
            Invoke("MigrateLegacy", 0.5f);
            // HashSet.Add returns false for a prefab already seen, so the full model dump appears
            // once per prefab.
            if (_modelLogged.Add(prefab))
            {
                Plugin.Log.LogInfo("Station model log for " + prefab + ":");
                LogModel();
            }
        }

        // True when this is a charcoal kiln or the frost kiln, which share the single-row form.
        internal bool IsKiln { get; private set; }
        internal bool IsFrostKiln { get; private set; }
        // How far the player may walk before the window closes itself, for the frost kiln only.
        internal float AutoCloseDistance { get; private set; }

        /// <summary>
        /// Returns the distance from the station's centre to its farthest non-null switch, plus 2.5
        /// m. For example, switches 1.2 m and 1.8 m away give 4.3 m, and all-null switches give 2.5
        /// m.
        /// </summary>
        private float ReachOf(params Switch[] switches)
        {
            float most = 0f;
            foreach (Switch sw in switches)
            {
                if (sw != null)
                {
                    most = Mathf.Max(most, Vector3.Distance(transform.position, sw.transform.position));
                }
            }
            // Measured from the middle of the kiln, not from the switches themselves.
            return most + 2.5f;
        }

        // Softtissue and Sap are only changed by using the spot that admits them.
        internal bool IsRefinery { get; private set; }

        /// <summary>
        /// Main is the full grid; Input and Fuel are the refinery's single-row windows.
        /// </summary>
        internal enum ViewMode { Main, Input, Fuel }
        /// <summary>
        /// PendingView is what the next opened window should show; OpenView is what the open window
        /// shows.
        /// </summary>
        internal static ViewMode PendingView = ViewMode.Main;
        internal static ViewMode OpenView = ViewMode.Main;

        // Which row of this station is showing in the open window, or -1 for the main one.
        internal int ViewRow()
        {
            // A station whose window is not open reports -1, whatever OpenView holds.
            if (OpenStation != this)
            {
                return -1;
            }
            if (OpenView == ViewMode.Input)
            {
                return RowInput;
            }
            if (OpenView == ViewMode.Fuel)
            {
                return RowFuel;
            }
            return -1;
        }

        // Ore and fuel carry their own stack sizes; the output row keeps the global one.
        internal int CapFor(int row, int itemMaxStack)
        {
            // Only the refinery's input and fuel rows use their own settings; every other row and
            // station goes through StationConfig.SlotCap.
            if (IsRefinery && row == RowInput)
            {
                return Capped(StationConfig.RefineryInputSlotMax.Value, itemMaxStack);
            }
            if (IsRefinery && row == RowFuel)
            {
                return Capped(StationConfig.RefineryFuelSlotMax.Value, itemMaxStack);
            }
            return StationConfig.SlotCap(row, itemMaxStack);
        }

        /// <summary>
        /// Example: a setting of 30 with an item max of 50 gives 30; a setting of 80 gives 50; a
        /// setting of 0 or less gives 50.
        /// </summary>
        private static int Capped(int cfg, int itemMaxStack)
        {
            // 0 keeps the item's normal stack size.
            return cfg <= 0 ? itemMaxStack : Mathf.Min(cfg, itemMaxStack);
        }

        /// <summary>
        /// Grows the switch's solid colliders by the factor so the spot is easier to hit. Factors
        /// up to 1.001 leave it untouched, and trigger colliders are skipped.
        /// </summary>
        private static void EnlargeColliders(GameObject go, float factor)
        {
            if (go == null || factor <= 1.001f) return;
            try
            {
                Collider[] cols = go.GetComponentsInChildren<Collider>(true);
                foreach (Collider col in cols)
                {
                    if (col.isTrigger) continue;
                    // Box, sphere and capsule colliders are scaled in place, so repeated calls on
                    // the same object compound the growth.
                    if (col is BoxCollider bc) bc.size = bc.size * factor;
                    else if (col is SphereCollider sc) sc.radius *= factor;
                    else if (col is CapsuleCollider cc) { cc.radius *= factor; cc.height *= factor; }
                    else if (col is MeshCollider mc && mc.sharedMesh != null)
                    {
                        // A mesh collider is kept as it is, and a box covering its mesh bounds,
                        // scaled by the factor, is added beside it on the same object.
                        Bounds b = mc.sharedMesh.bounds;
                        BoxCollider cover = col.gameObject.AddComponent<BoxCollider>();
                        cover.center = b.center;
                        cover.size = b.size * factor;
                    }
                    Plugin.Log.LogInfo("Softtissue spot: enlarged " + col.GetType().Name + " on " +
                        col.gameObject.name + " x" + factor.ToString());
                }
            }
            catch (System.Exception ex)
            {
                // Any failure is logged and leaves the remaining colliders as they were.
                Plugin.Log.LogWarning("Could not enlarge the Softtissue spot: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces both switch callbacks. Using the switch records which row the next window
        /// should show, then opens the container.
        /// </summary>
        private void WireView(Switch sw, ViewMode view, string what)
        {
            if (sw == null)
            {
                return;
            }
            if (view == ViewMode.Input)
            {
                EnlargeColliders(sw.gameObject, StationConfig.RefinerySoftSwitchSize.Value);
            }
            sw.m_onUse = (caller, user, item) =>
            {
                // Using the switch with an item in hand returns false, so nothing opens.
                if (item != null || _container == null)
                {
                    return false;
                }
                PendingView = view;
                // The serial and the one-second deadline mark this open request so it can be told
                // apart from earlier ones.
                PendingSerial++;
                PendingUntil = Time.time + 1.0f;
                return _container.Interact(user, false, false);
            };

            sw.m_onHover = () =>
            {
                // Falls back to the refinery's localisation key when the smelter has no name; the
                // hover text names which spot this is.
                string name = _smelter != null && !string.IsNullOrEmpty(_smelter.m_name) ? _smelter.m_name : "$piece_eitrrefinery";
                return Localization.instance.Localize(name + " (" + what + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
            };
        }

        /// <summary>
        /// Locks the refinery's input and fuel rows only while its main window is the one open; the
        /// output row always stays free.
        /// </summary>
        internal bool MainLocked(int row)
        {
            return IsRefinery && OpenStation == this && OpenView == ViewMode.Main
                && row != RowOutput;
        }

        /// <summary>
        /// Kilns put output in rows 1 and 2, because row 0 is their only input row; the other
        /// stations use row 2 alone.
        /// </summary>
        private int FirstOutputRow
        {
            get { return IsKiln ? RowFuel : RowOutput; }
        }

        // Moves every item of a station into a non-station inventory.
        internal static bool MoveEverything(Inventory from, Inventory to)
        {
            // Only moves from a registered station into an inventory that is not a station; any
            // other pair returns false and leaves the move to the caller.
            StationContainer sc;
            if (from == null || to == null || !Registry.TryGetValue(from, out sc))
            {
                return false;
            }
            if (Registry.TryGetValue(to, out sc))
            {
                return false;
            }
            // The item list is copied first because RemoveItem changes the inventory while the
            // loop is reading it.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(from.GetAllItems());
            foreach (ItemDrop.ItemData it in items)
            {
                // An item AddItem refuses stays in the station; the method still returns true.
                if (to.AddItem(it))
                {
                    from.RemoveItem(it);
                }
            }

            return true;
        }

        internal static bool LockBlock(Inventory from, ItemDrop.ItemData item)
        {
            StationContainer sc;
            // Returns true, meaning the move is refused, only for an item in a row MainLocked
            // reports as locked.
            if (from == null || item == null || !Registry.TryGetValue(from, out sc) || !sc.MainLocked(item.m_gridPos.y))
            {
                return false;
            }
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Use the Softtissue and Sap spots to change these");
            }
            return true;
        }
        // Moving everything out of a single-row window only takes the row it shows.
        internal static bool ViewMoveAll(Inventory from, Inventory to)
        {
            // Returns false, leaving the normal move-all, for a non-station source, a station
            // target, or an ordinary main window.
            StationContainer sc;
            if (from == null || to == null || !Registry.TryGetValue(from, out sc))
            {
                return false;
            }
            StationContainer dest;
            if (Registry.TryGetValue(to, out dest))
            {
                return false;
            }
            int row = sc.ViewRow();
            // The refinery's main window moves only its output row, so the input and fuel rows
            // stay where they are.
            if (row < 0 && sc.IsRefinery && OpenStation == sc && OpenView == ViewMode.Main)
            {
                row = RowOutput;                             // tissue and sap stay put
            }
            if (row < 0)
            {
                return false;                                // the main window moves like the game's
            }
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(from.GetAllItems());
            foreach (ItemDrop.ItemData it in items)
            {
                // Only items in the chosen row move; items AddItem refuses stay behind.
                if (it.m_gridPos.y == row && to.AddItem(it))
                {
                    from.RemoveItem(it);
                }
            }
            return true;
        }

        // What a row holds; the kilns use the single-row form.
        internal RowKind KindOf(int row)
        {
            // On a kiln row 0 is Fuel and rows 1 and 2 are Output. Elsewhere row 0 is Plain, row 1
            // Fuel and row 2 Output; other numbers fall to Plain.
            if (IsKiln)
            {
                return row == RowInput ? RowKind.Fuel : RowKind.Output;
            }

            switch (row)
            {
                case RowOutput: return RowKind.Output;
                case RowFuel: return RowKind.Fuel;
                default: return RowKind.Plain;
            }
        }

        internal enum RowKind { Plain, Fuel, Output }

        // Which objects, animators and materials the station model consists of.
        // Written to the log once per model.
        private void LogModel()
        {
            // Diagnostic only: writes the smelter's state objects, animator parameters and clips,
            // and each material's shader and emission. An exception ends the dump with a warning.
            try
            {
                Smelter s = _smelter;
                Plugin.Log.LogInfo("Forge model: enabled=" + NameOf(s.m_enabledObject) +
                    ", disabled=" + NameOf(s.m_disabledObject) +
                    ", haveFuel=" + NameOf(s.m_haveFuelObject) +
                    ", haveOre=" + NameOf(s.m_haveOreObject) +
                    ", noOre=" + NameOf(s.m_noOreObject));
                if (s.m_animators != null)
                {
                    foreach (Animator an in s.m_animators)
                    {
                        if (an == null) continue;
                        List<string> ps = new List<string>();
                        foreach (AnimatorControllerParameter p in an.parameters)
                        {
                            ps.Add(p.name + ":" + p.type.ToString());
                        }
                        List<string> clips = new List<string>();
                        if (an.runtimeAnimatorController != null)
                        {
                            foreach (AnimationClip c in an.runtimeAnimatorController.animationClips)
                            {
                                clips.Add(c.name);
                            }
                        }
                        Plugin.Log.LogInfo("Forge model animator: " + PathOf(an.transform) +
                            ", controller " + (an.runtimeAnimatorController != null ? an.runtimeAnimatorController.name : "none") +
                            ", params [" + string.Join(", ", ps.ToArray()) +
                            "], clips [" + string.Join(", ", clips.ToArray()) + "]");
                    }
                }
                Renderer[] rends = GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in rends)
                {
                    // Particle renderers are left out; only mesh-style renderers have their
                    // materials listed.
                    if (r is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        // Emission is reported only for materials that have the property, with
                        // whether the keyword is turned on.
                        string emission = m.HasProperty("_EmissionColor")
                            ? "emission " + m.GetColor("_EmissionColor").ToString() + (m.IsKeywordEnabled("_EMISSION") ? " (on)" : " (off)")
                            : "no emission";
                        Plugin.Log.LogInfo("Forge model renderer: " + PathOf(r.transform) +
                            ", material " + m.name + ", shader " + m.shader.name + ", " + emission);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Forge model log failed: " + ex.Message);
            }
        }

        private static string NameOf(GameObject go)
        {
            return go != null ? go.name : "none";
        }

        private string PathOf(Transform t)
        {
            // Builds the path from the station root down to t, without the root's own name. For
            // example, t named Glow under Fire gives "Fire/Glow".
            string path = t.name;
            Transform p = t.parent;
            // If t is not under this station, the walk goes on up to the scene root.
            while (p != null && p != transform)
            {
                path = p.name + "/" + path;
                p = p.parent;
            }
            return path;
        }

        private void OnDestroy()
        {
            // Drops the registry entry so the inventory no longer resolves to a destroyed station.
            if (_registered != null)
            {
                Registry.Remove(_registered);
            }
            // The fire's renderers were given their own material copies; they go with the station.
            foreach (GlowRef g in _glowMeshes)
            {
                // These materials came from Renderer.materials, which hands out per-renderer
                // copies, so this station owns them and destroys them itself.
                foreach (Material m in g.Mats) if (m != null) Destroy(m);
            }
            foreach (PartRef pr in _parts)
            {
                // Particle entries without material copies have nothing to free.
                if (pr.Mats == null) continue;
                foreach (Material m in pr.Mats) if (m != null) Destroy(m);
            }
        }

        private string PrefabName()
        {
            // Example: "smelter(Clone)" gives "smelter".
            return gameObject.name.Replace("(Clone)", "").Trim();
        }

        private void Wire(Switch sw)
        {
            if (sw == null)
            {
                return;
            }
            // Used for every switch on stations other than the refinery, and for the refinery's
            // empty switch.
            sw.m_onUse = OnUse;
            sw.m_onHover = OnHover;
        }

        private bool OnUse(Switch caller, Humanoid user, ItemDrop.ItemData item)
        {
            // Using the switch with an item in hand returns false, so the game's add-item use is
            // not carried out here.
            if (item != null || _container == null)
            {
                return false;
            }
            // Opens the container with both of Interact's flags false.
            return _container.Interact(user, false, false);
        }

        private string OnHover()
        {
            // Falls back to the smelter's localisation key when the piece has no name.
            string name = _smelter != null && !string.IsNullOrEmpty(_smelter.m_name) ? _smelter.m_name : "$piece_smelter";
            return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
        }

        // ---------------------------------------------------------------------
        // One-shot move of a pre-existing smelter's hidden fields onto the panel.
        // Runs on the owner only, and only if there is something to move.
        // ---------------------------------------------------------------------

        private void MigrateLegacy()
        {
            // Only the valid owner converts, so the ZDO fields are changed from one place.
            try
            {
                ZNetView nview = GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || _container == null || _smelter == null)
                {
                    return;
                }
                Inventory inv = _container.GetInventory();
                if (inv == null)
                {
                    return;
                }

                ZDO zdo = nview.GetZDO();
                // Only whole fuel units become items. For example, fuel 7.6 places 7 fuel items
                // and leaves 0.6 in the ZDO.
                float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                int whole = Mathf.FloorToInt(fuel);
                int queued = zdo.GetInt(ZDOVars.s_queued, 0);
                int spawn = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
                // A station with no whole fuel, no queue and no finished items is left alone.
                if (whole <= 0 && queued <= 0 && spawn <= 0)
                {
                    return;
                }

                if (whole > 0)
                {
                    Place(inv, _smelter.m_fuelItem, whole, false);
                }

                // Queued items were stored as a running list of names. Count them back up.
                Dictionary<string, int> counts = new Dictionary<string, int>();
                // Queued names sit under the keys "item0" up to "item{queued-1}". Example:
                // CopperOre, CopperOre, TinOre count up to CopperOre 2 and TinOre 1.
                for (int i = 0; i < queued; i++)
                {
                    string name = zdo.GetString("item" + i, "");
                    if (string.IsNullOrEmpty(name)) continue;
                    int n;
                    counts.TryGetValue(name, out n);
                    counts[name] = n + 1;
                }
                foreach (KeyValuePair<string, int> kv in counts)
                {
                    // A queued name with no matching conversion is logged and dropped, not placed.
                    Smelter.ItemConversion conv = FindConversion(kv.Key);
                    if (conv == null || conv.m_from == null)
                    {
                        Plugin.Log.LogWarning("Smelter conversion: unknown queued item " + kv.Key + " x" + kv.Value + ", skipped.");
                        continue;
                    }
                    // Non-output placement goes through AddToRow, so each item lands in the row
                    // RowFor picks for it.
                    Place(inv, conv.m_from, kv.Value, false);
                }

                if (spawn > 0)
                {
                    // Finished items are recorded by the name of their source; the product of that
                    // conversion goes to the output cells.
                    Smelter.ItemConversion done = FindConversion(zdo.GetString(ZDOVars.s_spawnOre, ""));
                    if (done != null && done.m_to != null)
                    {
                        Place(inv, done.m_to, spawn, true);
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Smelter conversion: unknown finished item, skipped.");
                    }
                }

                // The ZDO is cleared only after all the placements. The fractional fuel stays, and
                // each queued name key is blanked.
                zdo.Set(ZDOVars.s_fuel, fuel - whole);
                for (int i = 0; i < queued; i++)
                {
                    zdo.Set("item" + i, "");
                }
                zdo.Set(ZDOVars.s_queued, 0, false);
                zdo.Set(ZDOVars.s_bakeTimer, 0f);
                zdo.Set(ZDOVars.s_spawnOre, "");
                zdo.Set(ZDOVars.s_spawnAmount, 0, false);
                // The container's private Save persists the new grid contents.
                Traverse.Create(_container).Method("Save").GetValue();

                Plugin.Log.LogInfo("Converted a smelter's contents into the station screen: " +
                    whole + " coal, " + queued + " queued, " + spawn + " finished.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Smelter conversion failed: " + ex);
            }
        }

        private Smelter.ItemConversion FindConversion(string fromName)
        {
            // A null or empty name finds nothing.
            if (string.IsNullOrEmpty(fromName))
            {
                return null;
            }
            foreach (Smelter.ItemConversion conv in _smelter.m_conversion)
            {
                // Matches on the source prefab's name; the first matching conversion is returned.
                if (conv != null && conv.m_from != null && conv.m_from.gameObject.name == fromName)
                {
                    return conv;
                }
            }
            // The frost kiln queues its ice as the fuel item, with a conversion that has no source.
            if (IsFrostKiln && _smelter.m_fuelItem != null && fromName == _smelter.m_fuelItem.gameObject.name)
            {
                foreach (Smelter.ItemConversion conv in _smelter.m_conversion)
                {
                    if (conv != null && conv.m_from == null && conv.m_to != null)
                    {
                        return conv;
                    }
                }
            }
            return null;
        }

        // Puts items straight into an inventory, spilling to the floor if there is no room.
        private void Place(Inventory inv, ItemDrop prefab, int count, bool output)
        {
            // A missing prefab or a count of 0 or less places nothing.
            if (prefab == null || count <= 0)
            {
                return;
            }
            // A fresh copy of the prefab's item data carries the whole count as one stack. The add
            // calls lower m_stack by what they place.
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_dropPrefab = prefab.gameObject;
            item.m_stack = count;
            if (output)
            {
                AddToOutput(inv, item);
            }
            else
            {
                AddToRow(inv, item);
            }
            // Whatever is still on the item is dropped at the smelter's output point, or half a
            // metre above the station when it has none.
            if (item.m_stack > 0)
            {
                Transform point = _smelter.m_outputPoint;
                Vector3 pos = point != null ? point.position : transform.position + Vector3.up * 0.5f;
                Quaternion rot = point != null ? point.rotation : Quaternion.identity;
                Plugin.Log.LogInfo("Smelter conversion: no room for " + item.m_stack + " " + prefab.gameObject.name + ", dropped in front of the smelter.");
                ItemDrop.DropItem(item, 0, pos, rot);
            }
        }

        // Fills matching output stacks first, then empty output cells; what does not fit stays on the item.
        internal void AddToOutput(Inventory inv, ItemDrop.ItemData item)
        {
            // Pass 0 tops up same-type stacks and pass 1 fills empty cells, in rows FirstOutputRow
            // to 2 and columns left to right. Example with a cap of 50 and 70 items: a cell
            // holding 40 takes 10, the next empty cell takes 50, and the one after takes 10.
            MachineWrite = true;
            try
            {
                int cap = StationConfig.SlotCap(RowOutput, item.m_shared.m_maxStackSize);
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int row = FirstOutputRow; row <= RowOutput; row++)
                    {
                        for (int col = 0; col < Width && item.m_stack > 0; col++)
                        {
                            ItemDrop.ItemData slot = inv.GetItemAt(col, row);
                            if (pass == 0 && (slot == null || !slot.IsSameType(item)))
                            {
                                continue;
                            }
                            if (pass == 1 && slot != null)
                            {
                                continue;
                            }
                            // The cap is per cell, so a same-type stack already at the cap adds no
                            // space.
                            int space = cap - (slot != null ? slot.m_stack : 0);
                            if (space > 0)
                            {
                                StationPatches.AddAt(inv, item, Mathf.Min(space, item.m_stack), col, row);
                            }
                        }
                    }
                }
            }
            finally
            {
                MachineWrite = false;
            }
        }

        // ---------------------------------------------------------------------
        // Power. The Light button starts a run; switching off while running
        // leaves the station hot for the cool-down time.
        // ---------------------------------------------------------------------

        private const string KeyItem = "ep_item", KeyProgress = "ep_prog", KeyTime = "ep_time", KeyOn = "ep_on", KeyActive = "ep_active", KeyHotUntil = "ep_hot";

        /// <summary>
        /// Read from the ZDO, so every client sees the same power state.
        /// </summary>
        internal bool PowerOn
        {
            get { return _nview != null && _nview.IsValid() && _nview.GetZDO().GetInt(KeyOn, 0) != 0; }
        }

        internal void TogglePower()
        {
            // Does nothing unless the station is Ready and networked.
            if (!Ready || _nview == null || !_nview.IsValid())
            {
                return;
            }
            if (!_nview.IsOwner())
            {
                // Ownership is claimed first so the ZDO writes below come from this client.
                _nview.ClaimOwnership();
            }
            ZDO zdo = _nview.GetZDO();
            if (!PowerOn)
            {
                Inventory inv = _container != null ? _container.GetInventory() : null;
                // Lighting needs a run that can start right now. If none can, power stays off and
                // the failure time is recorded.
                if (inv == null || !StartNext(zdo, inv))
                {
                    _lightFailUntil = Time.time + 6f;
                    return;
                }
                // StartNext has already stored the run signature and zero progress. Nothing is
                // taken from the grid until a run completes.
                zdo.Set(KeyOn, 1);
                PlayAddEffects();
                return;
            }
            // Counts as running when the last Tick stepped or a run is stored.
            bool running = zdo.GetInt(KeyActive, 0) == 1 || zdo.GetString(KeyItem, "").Length > 0;
            zdo.Set(KeyOn, 0);
            // Switching off drops the current run and its progress; its inputs were never taken,
            // so nothing is lost from the grid.
            zdo.Set(KeyItem, "");
            zdo.Set(KeyProgress, 0f);
            zdo.Set(KeyActive, 0);
            if (running)
            {
                // Only a station that was running stays hot. Example: a 30 s cool-down sets the
                // deadline 30 × 10,000,000 ticks past the current network time.
                zdo.Set(KeyHotUntil, ZNet.instance.GetTime().Ticks + (long)(StationConfig.CoolDownSeconds.Value * System.TimeSpan.TicksPerSecond));
            }
        }

        private void PlayAddEffects()
        {
            try
            {
                // Plays the game's ore- and fuel-added effects; failures are only logged.
                PlayList(_smelter.m_oreAddedEffects);
                PlayList(_smelter.m_fuelAddedEffects);
                Traverse t = Traverse.Create(_smelter).Field("m_addedOreTime");
                // m_addedOreTime is set only when the Smelter has that field.
                if (t.FieldExists())
                {
                    t.SetValue(Time.time);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Add effects failed: " + ex.Message);
            }
        }

        private void PlayList(EffectList list)
        {
            // Skips lists with no effect prefabs.
            if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0)
            {
                return;
            }
            list.Create(transform.position, transform.rotation, null, 1f);
        }

        internal bool HasItemsInRow(int row)
        {
            Inventory inv = _container != null ? _container.GetInventory() : null;
            if (inv == null) return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Counts only stacks greater than zero in that row.
                if (item.m_gridPos.y == row && item.m_stack > 0) return true;
            }
            return false;
        }

        internal bool IsRunning()
        {
            // KeyActive is 1 only when the last Tick on the owner made progress.
            return _nview != null && _nview.IsValid() && _nview.GetZDO().GetInt(KeyActive, 0) == 1;
        }

        internal bool IsHot()
        {
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
            {
                return false;
            }
            ZDO zdo = _nview.GetZDO();
            // Hot while stepping, and after that until the stored hot-until time passes.
            if (zdo.GetInt(KeyActive, 0) == 1)
            {
                return true;
            }
            return ZNet.instance.GetTime().Ticks < zdo.GetLong(KeyHotUntil, 0L);
        }

        // 0 while cold, 1 while cooking, falling back to 0 over the cool-down time.
        internal static void FireTargets(float heat, out float glow, out float flames)
        {
            // The glow comes up first, the flames over the upper half of the heat.
            glow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(heat / 0.5f));
            // Example: heat 0.25 gives glow 0.5 and flames 0; heat 0.7 gives glow 1 and flames
            // 0.5; heat 0.9 or more gives flames 1.
            flames = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((heat - 0.5f) / 0.4f));
        }

        // Animation speeds while winding the station's animation up and down.
        private const float SlowestSpeed = 0.2f;
        /// <summary>
        /// StartSpeed is the animator speed at spin 0 while winding up, and also the speed an
        /// animator is reset to once it rests.
        /// </summary>
        private const float StartSpeed = 0.35f;
        // How close to either end the clip counts as at rest.
        private const float RestTolerance = 0.012f;
        // Longest time the clip may coast to its rest after the station stops.
        private const float CoastLimit = 25f;

        /// <summary>
        /// _spinHeld turns true once ApplySpin drives the animators, and false again when every
        /// animator has reached rest after a stop.
        /// </summary>
        private bool _spinHeld;
        /// <summary>
        /// Set on each LateUpdate to whether the station is not working, so the speed and activef
        /// curves switch between winding up and winding down.
        /// </summary>
        private bool _downPhase;
        private const float CoastSeconds = 3.5f;
        private const float CoastFloor = 0.1f;
        private const float MaxSpeedChange = 0.5f;
        /// <summary>
        /// Deadline for the coast, or -1 when no coast is timing.
        /// </summary>
        private float _coastEnd = -1f;
        /// <summary>
        /// Last speed given to each animator, so GlideSpeed can limit how fast it changes.
        /// </summary>
        private readonly Dictionary<Animator, float> _animSpeed = new Dictionary<Animator, float>();
        /// <summary>
        /// Time of the previous ApplySpin, or -1 before the first; it measures the rate-limit step.
        /// </summary>
        private float _lastApplyT = -1f;

        private bool Working()
        {
            // Same test as IsRunning.
            return _nview != null && _nview.IsValid() && _nview.GetZDO().GetInt(KeyActive, 0) == 1;
        }

        private void GlideSpeed(Animator an, float target, float step, bool noSpeedUp)
        {
            float cur;
            // The first touch, or any touch while spin is not held, sets the target speed at once.
            if (!_animSpeed.TryGetValue(an, out cur) || !_spinHeld)
            {
                cur = target;                                // first touch snaps, nothing was animated
            }
            // While coasting the speed may only fall, so a clip near its end is never sped up
            // again.
            if (noSpeedUp && target > cur)
            {
                target = cur;
            }
            // Example: current 0.6, target 1 and step 0.01 give 0.61.
            cur = Mathf.MoveTowards(cur, target, step);
            _animSpeed[an] = cur;
            an.speed = cur;
        }

        // Value given to the animators' activef parameter.
        private float HeldActiveF(bool coasting)
        {
            // The refinery's activef ramps from 0 to 1 as spin goes from 0 to 0.1 while winding
            // up, and stays at 1 while winding down or coasting. The others follow spin, and use
            // 0.2 while coasting.
            if (IsRefinery)
            {
                return !_downPhase && !coasting ? Mathf.Clamp01(_spin / CoastFloor) : 1f;
            }
            return coasting ? SlowestSpeed : Mathf.Clamp01(_spin);
        }

        private void ApplySpin()
        {
            // A spin below zero means LateUpdate has not set it yet.
            if (_spin < 0f || _smelter == null || _smelter.m_animators == null) return;
            // Releasing means spin has run down to about zero and the station is not working.
            bool releasing = _spin <= 0.01f && !Working();
            if (releasing && _spinHeld && _coastEnd < 0f)
            {
                // The coast deadline is set once, when a release begins after the animators were
                // held.
                _coastEnd = Time.time + CoastLimit;
            }
            if (!releasing)
            {
                _coastEnd = -1f;
            }
            bool holding = false;
            // Speed steps are capped at 0.5/s, so the step for a frame is 0.5 × dt.
            float frameStep = _lastApplyT < 0f ? 0f : MaxSpeedChange * Mathf.Max(0f, Time.time - _lastApplyT);
            _lastApplyT = Time.time;
            foreach (Animator an in _smelter.m_animators)
            {
                if (an == null) continue;
                bool[] pa;
                // The test for an "active" bool and an "activef" float is done once per animator
                // and cached; pa[0] is the bool and pa[1] the float.
                if (!_animHas.TryGetValue(an, out pa))
                {
                    pa = new bool[2];
                    foreach (AnimatorControllerParameter p in an.parameters)
                    {
                        if (p.name == "active" && p.type == AnimatorControllerParameterType.Bool) pa[0] = true;
                        if (p.name == "activef" && p.type == AnimatorControllerParameterType.Float) pa[1] = true;
                    }
                    _animHas[an] = pa;
                }
                // Animators with neither parameter are not touched.
                if (!pa[0] && !pa[1])
                {
                    continue;
                }
                if (!releasing)
                {
                    if (pa[0]) an.SetBool("active", true);
                    if (pa[1]) an.SetFloat("activef", HeldActiveF(false));
                    // Winding up, the speed lerps from 0.35 to 1 with spin, so spin 0.5 gives
                    // 0.675. Winding down it follows spin but never drops below 0.2.
                    GlideSpeed(an, _downPhase ? Mathf.Max(SlowestSpeed, _spin) : Mathf.Lerp(StartSpeed, 1f, _spin), frameStep, false);
                    _spinHeld = true;
                    continue;
                }
                if (!_spinHeld)
                {
                    continue;
                }
                // After the station stops, the clip coasts on to its resting point;
                // once there, or after the coast limit, it is switched off.
                AnimatorStateInfo st = an.GetCurrentAnimatorStateInfo(0);
                // Fractional part of the normalised time, meaning how far the clip is through its
                // current loop.
                float norm = st.normalizedTime - Mathf.Floor(st.normalizedTime);
                // The clip counts as at rest within 0.012 of either end of its loop or while it is
                // in a transition. Otherwise it keeps coasting until the deadline.
                if (!(norm < RestTolerance || norm > 1 - RestTolerance || an.IsInTransition(0)) && Time.time < _coastEnd)
                {
                    if (pa[0]) an.SetBool("active", true);
                    if (pa[1]) an.SetFloat("activef", HeldActiveF(true));
                    float clipLen = st.length * Mathf.Max(0.01f, an.speed);
                    float coastNow = 1f - norm;
                    // Aims to finish the rest of the loop in about 3.5 s, clamped to 0.1–0.6.
                    // Example: 0.7 of the loop left on a 2 s clip gives 0.4.
                    GlideSpeed(an, Mathf.Clamp(coastNow * clipLen / CoastSeconds, CoastFloor, 0.6f), frameStep, true);
                    holding = true;
                }
                else
                {
                    // An animator at rest is reset and forgotten, so the next start snaps its
                    // speed again.
                    an.speed = StartSpeed;
                    _animSpeed.Remove(an);
                    if (pa[0]) an.SetBool("active", false);
                    if (pa[1]) an.SetFloat("activef", 0f);
                }
            }
            // The hold ends only when no animator is still coasting.
            if (releasing && !holding)
            {
                _spinHeld = false;
                _coastEnd = -1f;
            }
        }

        private void LateUpdate()
        {
            // Nothing runs until the station is Ready and the smelter has an enabled object to
            // drive.
            if (!Ready || _smelter == null || _smelter.m_enabledObject == null)
            {
                return;
            }
            bool working = Working();
            if (_spin < 0f)
            {
                // The first frame takes the current state as it is, so a station loaded while
                // working does not wind up from zero.
                _spin = working ? 1f : 0f;
            }
            // Both times are at least 0.1 s. With a 4 s wind-up, spin rises 0.25 per second.
            float upTime = Mathf.Max(0.1f, StationConfig.WindUpSeconds.Value);
            float downTime = Mathf.Max(0.1f, StationConfig.WindDownMatchesCoolDown.Value
                ? StationConfig.CoolDownSeconds.Value : StationConfig.WindDownSeconds.Value);
            _downPhase = !working;
            _spin = working ? Mathf.Min(1f, _spin + Time.deltaTime / upTime) : Mathf.Max(0f, _spin - Time.deltaTime / downTime);
            if (StationConfig.WindAnimation.Value)
            {
                ApplySpin();
            }

            float glow, flames;
            FireTargets(HeatLevel(), out glow, out flames);
            if (_glowShown < 0f)
            {
                _glowShown = glow;
                _flamesShown = flames;
            }
            float dt = Time.deltaTime;
            // Shown flames rise by at most one third per second and drop to their target at once.
            _flamesShown = flames > _flamesShown ? Mathf.Min(flames, _flamesShown + dt / 3f) : flames;
            if (glow > _glowShown)
            {
                // While warming up from cold, the glow waits for the flames to come up.
                float gate = flames > 0.01f && _glowShown < 0.05f ? Mathf.Clamp01((_flamesShown - 0.35f) / 0.3f) : 1f;
                _glowShown = Mathf.Min(glow, _glowShown + dt / 4f * gate);
            }
            else
            {
                // The glow drops to its target at once.
                _glowShown = glow;
            }

            GameObject fire = _smelter.m_enabledObject;
            // Collection waits for the fire object to be active; until then the rest of the frame
            // is skipped.
            if (!_fireInit)
            {
                if (!fire.activeInHierarchy)
                {
                    return;
                }
                CollectFire(fire);
                _fireInit = true;
            }

            foreach (LightRef lr in _lights)
            {
                if (lr.L == null) continue;
                // Each light is scaled from the intensity recorded at collection, not from its
                // current value.
                float intensity = lr.Orig * _glowShown;
                if (lr.Flicker)
                {
                    lr.Base.SetValue(intensity);
                }
                else
                {
                    lr.L.intensity = intensity;
                }
            }

            foreach (GlowRef g in _glowMeshes)
            {
                if (g.R == null) continue;
                // A glow mesh is hidden once the glow drops to 0.01 or below.
                g.R.enabled = _glowShown > 0.01f;
                for (int i = 0; i < g.Mats.Length; i++)
                {
                    if (g.Mats[i] == null) continue;
                    for (int p = 0; p < g.Props.Length; p++)
                    {
                        if (g.Props[p] != null && g.Mats[i].HasProperty(g.Props[p]))
                        {
                            Color o = g.Orig[i][p];
                            // All four channels, alpha included, are scaled from the recorded
                            // colour.
                            g.Mats[i].SetColor(g.Props[p], new Color(o.r * _glowShown, o.g * _glowShown, o.b * _glowShown, o.a * _glowShown));
                        }
                    }
                }
            }

            foreach (Traverse t in _fireSounds)
            {
                t.SetValue(_flamesShown * StationConfig.FireCrackleVolume.Value);
            }
            // With the wind animation on, loop sounds follow spin; without it they follow the
            // shown flames.
            float loopLevel = StationConfig.WindAnimation.Value ? Mathf.Clamp01(_spin) : Mathf.Clamp01(_flamesShown);
            foreach (Traverse t in _loopSounds)
            {
                t.SetValue(loopLevel * StationConfig.RefineryLoopVolume.Value);
            }
            foreach (AudioSource src in _loopSources)
            {
                if (src == null) continue;
                float vol = loopLevel * StationConfig.RefineryLoopVolume.Value;
                src.volume = vol;
                if (StationConfig.WindAnimation.Value)
                {
                    // Loop pitch goes from 0.6 at rest to 1 at full spin.
                    src.pitch = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(_spin));
                }
                // A loop source is started only when it is audible, active, enabled and not
                // already playing.
                if (vol > 0.01f && fire.activeInHierarchy && src.enabled && !src.isPlaying)
                {
                    src.Play();
                }
            }

            foreach (PartRef pr in _parts)
            {
                if (pr.P == null) continue;
                // Particles named for glow, heat or ember follow the glow; all others follow the
                // flames.
                float level = pr.IsGlow ? _glowShown : _flamesShown;
                if (pr.Backdrop)
                {
                    // Backdrop particles reach full strength at a heat of 0.25 and never go above
                    // the shown glow.
                    level = Mathf.Min(_glowShown, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(HeatLevel() / 0.25f)));
                }
                ParticleSystem.EmissionModule em = pr.P.emission;
                // Emission is scaled from the rate recorded at collection and turned off below
                // 0.02.
                em.rateOverTimeMultiplier = pr.Rate * level;
                em.enabled = level > 0.02f;
                // Only particles that got material copies have their renderer and colours driven.
                if (pr.Mats == null) continue;
                ParticleSystemRenderer r = pr.P.GetComponent<ParticleSystemRenderer>();
                if (r != null)
                {
                    r.enabled = level > 0.01f;
                }
                for (int i = 0; i < pr.Mats.Length; i++)
                {
                    if (pr.Mats[i] == null) continue;
                    for (int p = 0; p < pr.Props.Length; p++)
                    {
                        if (pr.Props[p] != null && pr.Mats[i].HasProperty(pr.Props[p]))
                        {
                            Color o = pr.Orig[i][p];
                            pr.Mats[i].SetColor(pr.Props[p], new Color(o.r * level, o.g * level, o.b * level, o.a * level));
                        }
                    }
                }
            }

            foreach (AudioSource src in _fireSources)
            {
                if (src == null) continue;
                // Only looping sources are restarted, and only once the shown flames pass 0.05.
                if (_flamesShown > 0.05f && fire.activeInHierarchy && src.enabled && src.loop && !src.isPlaying)
                {
                    src.Play();
                }
                float baseVol;
                if (!_fireBase.TryGetValue(src, out baseVol))
                {
                    // Sources with no recorded base volume use 0.8.
                    baseVol = 0.8f;
                }
                // The mute flag is cleared every frame and the volume set from the flames, config
                // and base volume.
                src.mute = false;
                src.volume = Mathf.Clamp01(_flamesShown) * StationConfig.FireCrackleVolume.Value * baseVol;
            }

            if (IsFrostKiln)
            {
                WatchFrostSound(fire);
            }
        }

        // Light intensity goes through each light's flicker base field, so the
        // game's own flicker keeps running on top of our scale.
        private bool _fireInit;
        private readonly List<LightRef> _lights = new List<LightRef>();
        private readonly List<AudioSource> _fireSources = new List<AudioSource>();
        private readonly Dictionary<AudioSource, float> _fireBase = new Dictionary<AudioSource, float>();
        /// <summary>
        /// Orig is the starting intensity, taken from the flicker base when Flicker is true and
        /// from the light otherwise.
        /// </summary>
        private class LightRef { public Light L; public Traverse Base; public float Orig; public bool Flicker; }
        private readonly List<PartRef> _parts = new List<PartRef>();
        /// <summary>
        /// -1 until the first LateUpdate, which takes the targets as they stand.
        /// </summary>
        private float _glowShown = -1f;
        private float _flamesShown = -1f;

        // Refuses taking items out of a station while it is hot.
        internal static bool HotBlock(Inventory from, Inventory to)
        {
            // Moves within the same inventory and moves out of non-stations are never blocked.
            if (from == null || from == to) return false;
            StationContainer sc;
            if (!Registry.TryGetValue(from, out sc) || !sc.IsHot()) return false;
            if (Player.m_localPlayer != null)
            {
                // The message depends on the station; on the refinery it also depends on whether
                // its input view is the one open.
                string msg = sc.IsFrostKiln ? "Too cold to touch" : "Too hot to touch";
                if (sc.IsRefinery)
                {
                    msg = OpenStation == sc && OpenView == ViewMode.Input ? "You'd lose your fingers" : "Too acidic to touch";
                }
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
            }
            // Returning true refuses the move.
            return true;
        }
        // Materials the mesh emission can be tinted through.
        private readonly List<GlowRef> _glowMeshes = new List<GlowRef>();
        /// <summary>
        /// Orig holds, for each material, one colour per property in Props. Properties a material
        /// lacks keep the default colour and are skipped when applied.
        /// </summary>
        private class GlowRef { public Renderer R; public Material[] Mats; public string[] Props; public List<Color[]> Orig = new List<Color[]>(); }
        private static readonly string[] ColorProps = new string[] { "_TintColor", "_EmissionColor" };
        private float _lightFailUntil = -1f;
        private readonly List<AudioSource> _loopSources = new List<AudioSource>();
        private readonly List<Traverse> _loopSounds = new List<Traverse>();
        private readonly List<Traverse> _fireSounds = new List<Traverse>();
        /// <summary>
        /// -1 until the first LateUpdate; 0 is fully wound down and 1 fully wound up.
        /// </summary>
        private float _spin = -1f;
        /// <summary>
        /// Per-animator cache of whether "active" and "activef" exist, filled on first use by
        /// ApplySpin.
        /// </summary>
        private readonly Dictionary<Animator, bool[]> _animHas = new Dictionary<Animator, bool[]>();

        // Colour properties of the kiln particles that follow the heat.
        private static readonly string[] PartColorProps = new string[] { "_TintColor", "_Color", "_EmissionColor" };
        /// <summary>
        /// Mats, Orig and Props are only filled for the frost kiln's particles and the kilns'
        /// backdrop; other particles only have their emission rate scaled.
        /// </summary>
        private class PartRef { public ParticleSystem P; public float Rate; public bool IsGlow; public Material[] Mats; public List<Color[]> Orig; public string[] Props; public bool Backdrop; }

        /// <summary>
        /// Whether the fire object was active on the previous call, for spotting its rising edge.
        /// </summary>
        private bool _fireWasOn;
        /// <summary>
        /// _soundLogs counts the full dumps, _soundChanges the change lines, and _soundKey holds
        /// the last state that was logged.
        /// </summary>
        private int _soundLogs;
        private int _soundChanges;
        private string _soundKey = "";

        // Logs the frost kiln's fire sounds whenever their state changes, and picks
        // up sources that appear when the fire object comes alive.
        private void WatchFrostSound(GameObject fire)
        {
            // Only the frost kiln calls this, once per LateUpdate.
            bool on = fire.activeInHierarchy;
            // Only on the rising edge of the fire object.
            bool began = on && !_fireWasOn;
            // Logged only when the state changes, and at most 60 times.
            string key = on.ToString() + "|" + PowerOn.ToString();
            foreach (AudioSource src in _fireSources)
            {
                if (src == null) continue;
                // The key joins each source's blend, range, playing flag and parent name, so any
                // change in these counts as a new state.
                key += "|" + src.spatialBlend.ToString("0.0") + "|" + src.maxDistance.ToString("0") + "|" + src.isPlaying.ToString()
                    + "|" + (src.transform.parent == null ? "root" : src.transform.parent.name);
            }
            // The counter only goes up when the key differs, because the comparison comes first.
            if (key != _soundKey && _soundChanges++ < 60)
            {
                _soundKey = key;
                System.Text.StringBuilder line = new System.Text.StringBuilder("Frost Kiln sound change: object " + (on ? "on" : "off") + ", lit " + PowerOn.ToString() + ", heat " + HeatLevel().ToString("0.00") + ", flames " + _flamesShown.ToString("0.00"));
                foreach (AudioSource src in _fireSources)
                {
                    if (src != null)
                    {
                        line.Append(" [").Append(src.name).Append(" blend ").Append(src.spatialBlend.ToString("0.0"))
                            .Append(" max ").Append(src.maxDistance.ToString("0")).Append(" playing ").Append(src.isPlaying)
                            .Append(" vol ").Append(src.volume.ToString("0.00")).Append(" dist ").Append(Vector3.Distance(src.transform.position, transform.position).ToString("0.0"))
                            .Append(" enabled ").Append(src.enabled).Append("]");
                    }
                }
                Plugin.Log.LogInfo(line.ToString());
            }
            _fireWasOn = on;
            if (!began)
            {
                return;
            }
            // Sources that appear when the fire comes alive are registered now, so their
            // volume follows the fire like the others.
            _fireSources.RemoveAll(s => s == null);
            foreach (AudioSource a in fire.GetComponentsInChildren<AudioSource>(true))
            {
                if (!_fireSources.Contains(a))
                {
                    _fireSources.Add(a);
                    Plugin.Log.LogInfo("Frost Kiln sound: picked up source " + a.name);
                }
            }
            // The full dump is limited to the first eight rising edges.
            if (_soundLogs++ >= 8)
            {
                return;
            }
            // Every source under the kiln, plus nearby frost sounds outside it.
            System.Text.StringBuilder txt = new System.Text.StringBuilder("Frost Kiln sound, lit #" + _soundLogs.ToString() + ": ");
            foreach (AudioSource a in transform.GetComponentsInChildren<AudioSource>(true))
            {
                txt.Append("[").Append(a.name).Append(" blend ").Append(a.spatialBlend.ToString("0.0"))
                    .Append(" min ").Append(a.minDistance.ToString("0")).Append(" max ").Append(a.maxDistance.ToString("0"))
                    .Append(" vol ").Append(a.volume.ToString("0.00")).Append(" playing ").Append(a.isPlaying).Append("] ");
            }
            // Also lists sources outside the kiln within 8 m whose object or clip name contains
            // "frost".
            foreach (AudioSource a in FindObjectsOfType<AudioSource>())
            {
                if (a == null || a.transform.IsChildOf(transform)) continue;
                string n = a.name + (a.clip != null ? a.clip.name : "");
                if (!n.ToLowerInvariant().Contains("frost") || Vector3.Distance(a.transform.position, transform.position) >= 8f) continue;
                txt.Append("LOOSE[").Append(a.name).Append(" blend ").Append(a.spatialBlend.ToString("0.0"))
                    .Append(" playing ").Append(a.isPlaying).Append("] ");
            }
            Plugin.Log.LogInfo(txt.ToString());

        }

        // Gathers the lights, loop sounds, glowing meshes and particle systems
        // under the station's fire object.
        private void CollectFire(GameObject fire)
        {
            // Lights with a LightFlicker are driven through its base field, so their starting
            // value is read from there.
            foreach (Light l in fire.GetComponentsInChildren<Light>(true))
            {
                LightFlicker lf = l.GetComponent<LightFlicker>();
                LightRef lr = new LightRef { L = l, Flicker = lf != null };
                if (lr.Flicker)
                {
                    lr.Base = Traverse.Create(lf).Field("m_baseIntensity");
                    lr.Orig = lr.Base.GetValue<float>();
                }
                else
                {
                    lr.Orig = l.intensity;
                }
                _lights.Add(lr);
            }
            // Loop sounds are driven through their volume modifier.
            foreach (ZSFX sfx in fire.GetComponentsInChildren<ZSFX>(true))
            {
                // Only ZSFX objects with a volume modifier field are used.
                Traverse t = Traverse.Create(sfx).Field("m_volumeModifier");
                if (t.FieldExists())
                {
                    // On the refinery these are loop sounds driven by spin or flames. On other
                    // stations they are fire sounds driven by the flames.
                    if (IsRefinery)
                    {
                        _loopSounds.Add(t);
                        AudioSource la = sfx.GetComponent<AudioSource>();
                        if (la != null)
                        {
                            _loopSources.Add(la);
                        }
                    }
                    else
                    {
                        _fireSounds.Add(t);
                        AudioSource a = sfx.GetComponent<AudioSource>();
                        if (a != null)
                        {
                            _fireSources.Add(a);
                            // Base volume: fixed for the frost kiln, the middle of the game's range otherwise.
                            float gameBase = IsFrostKiln ? 0.8f : (sfx.m_minVol + sfx.m_maxVol) * 0.5f;
                            _fireBase[a] = gameBase;
                            Plugin.Log.LogInfo("Fire loop " + sfx.name + " on " + name + ": game volume " + sfx.m_minVol.ToString("0.00") + " to " + sfx.m_maxVol.ToString("0.00") + ", base " + gameBase.ToString("0.00"));
                        }
                    }
                    // The frost kiln's loop sources are only logged here, to show how the game set
                    // them up.
                    if (IsFrostKiln)
                    {
                        AudioSource crackleSrc = sfx.GetComponent<AudioSource>();
                        if (crackleSrc != null)
                        {
                            Plugin.Log.LogInfo("Frost Kiln loop source before: spatialBlend " +
                                crackleSrc.spatialBlend.ToString("0.00") + ", min " + crackleSrc.minDistance.ToString("0.0") +
                                ", max " + crackleSrc.maxDistance.ToString("0.0") + ", rolloff " +
                                crackleSrc.rolloffMode.ToString() + ", volume " + crackleSrc.volume.ToString("0.00") +
                                ", loop " + crackleSrc.loop.ToString());
                        }
                        TimedDestruction killer = sfx.GetComponent<TimedDestruction>();
                        Plugin.Log.LogInfo("Frost Kiln loop " + sfx.name + ": maxVol " + sfx.m_maxVol.ToString("0.00") +
                            ", fadeIn " + sfx.m_fadeInDuration.ToString("0.0") + ", fadeOut " + sfx.m_fadeOutDuration.ToString("0.0") +
                            ", fadeOutOnAwake " + sfx.m_fadeOutOnAwake.ToString() +
                            ", timedDestruction " + (killer != null ? "timeout " + Traverse.Create(killer).Field("m_timeout").GetValue<float>().ToString() + " onAwake " + Traverse.Create(killer).Field("m_triggerOnAwake").GetValue<bool>().ToString() : "none"));
                    }
                }
            }
            foreach (MeshRenderer mr in fire.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Renderer.materials hands back per-renderer copies; OnDestroy destroys them.
                GlowRef g = new GlowRef { R = mr, Mats = mr.materials, Props = ColorProps };
                List<string> found = new List<string>();
                for (int i = 0; i < g.Mats.Length; i++)
                {
                    // One colour slot per tinting property, filled only where the material has
                    // that property.
                    Color[] orig = new Color[ColorProps.Length];
                    for (int p = 0; p < ColorProps.Length; p++)
                    {
                        if (g.Mats[i] != null && g.Mats[i].HasProperty(ColorProps[p]))
                        {
                            orig[p] = g.Mats[i].GetColor(ColorProps[p]);
                            found.Add(ColorProps[p]);
                        }
                    }
                    g.Orig.Add(orig);
                }
                string shader = g.Mats.Length > 0 && g.Mats[0] != null ? g.Mats[0].shader.name : "none";
                Plugin.Log.LogInfo("Forge fire mesh " + mr.name + ": shader " + shader + ", colour properties: " + (found.Count > 0 ? string.Join(", ", found.ToArray()) : "none found"));
                _glowMeshes.Add(g);
            }
            foreach (ParticleSystem ps in fire.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Names are compared in lower case.
                string pn = ps.name.ToLowerInvariant();
                PartRef pr = new PartRef
                {
                    P = ps,
                    Rate = ps.emission.rateOverTimeMultiplier,
                    IsGlow = pn.Contains("glow") || pn.Contains("heat") || pn.Contains("ember"),
                    // The kiln's flare follows the heat on its own low curve.
                    Backdrop = IsKiln && pn.Contains("flare")
                };
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                // Only these particles get their own material copies and recorded colours;
                // OnDestroy frees those copies too.
                if (IsFrostKiln || pr.Backdrop)
                {
                    if (r != null)
                    {
                        pr.Mats = r.materials;
                        pr.Props = PartColorProps;
                        pr.Orig = new List<Color[]>();
                        foreach (Material m in pr.Mats)
                        {
                            Color[] o = new Color[PartColorProps.Length];
                            for (int p = 0; p < PartColorProps.Length; p++)
                            {
                                if (m != null && m.HasProperty(PartColorProps[p])) o[p] = m.GetColor(PartColorProps[p]);
                            }
                            pr.Orig.Add(o);
                        }
                        Plugin.Log.LogInfo((IsFrostKiln ? "Frost Kiln" : "Kiln") + " particle " + ps.name + ": rate " + pr.Rate.ToString("0.0") + ", max " +
                            ps.main.maxParticles.ToString() + ", lifetime " + ps.main.startLifetime.constantMax.ToString("0.0") + ", shader " +
                            (pr.Mats.Length > 0 && pr.Mats[0] != null ? pr.Mats[0].shader.name : "none"));
                    }
                }
                _parts.Add(pr);
            }
            Plugin.Log.LogInfo("Forge fire: " + _lights.Count + " light(s), " + _parts.Count + " particle effect(s) under " + fire.name);
            // Logs the whole fire tree with two more spaces of indent at each level.
            LogTree(fire.transform, "  ");
        }

        // Structure of a model's fire tree, written to the log.
        private static void LogTree(Transform t, string indent)
        {
            // Lists every component except the Transform, then recurses into each child.
            List<string> comps = new List<string>();
            foreach (Component c in t.GetComponents<Component>())
            {
                if (c == null || c is Transform) continue;
                comps.Add(c.GetType().Name);
            }
            Plugin.Log.LogInfo("Forge fire tree:" + indent + t.name +
                (comps.Count > 0 ? " [" + string.Join(", ", comps.ToArray()) + "]" : ""));
            foreach (Transform c in t)
            {
                LogTree(c, indent + "  ");
            }
        }

        // Tracks the station's own heat state instead of the game's fuel value.
        internal float HeatLevel()
        {
            // Without a valid net view or network time the station counts as cold.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
            {
                return 0f;
            }
            ZDO zdo = _nview.GetZDO();
            if (zdo.GetInt(KeyActive, 0) == 1)
            {
                // Full heat while the last Tick made progress.
                return 1f;
            }
            long until = zdo.GetLong(KeyHotUntil, 0L);
            long now = ZNet.instance.GetTime().Ticks;
            if (until <= now)
            {
                return 0f;
            }
            // Example: a 60 s cool-down with 15 s left gives 0.25. Cool-downs under one second
            // count as one second.
            float span = Mathf.Max(1f, StationConfig.CoolDownSeconds.Value) * System.TimeSpan.TicksPerSecond;
            return Mathf.Clamp01((until - now) / span);
        }

        // ---------------------------------------------------------------------
        // The ticking pass that does the cooking.
        // ---------------------------------------------------------------------


        internal void Tick()
        {
            // On every client the game's roof, smoke and state updates run and the animator is
            // driven. Only the owner cooks.
            if (_nview == null || !_nview.IsValid() || _container == null)
            {
                return;
            }

            // Mirror the game's own roof/smoke check, so roofing a station stops it the
            // same way it stops the game's smelter and charcoal kiln.
            _updateRoof.GetValue();
            // The smoke update only runs when the smelter has a smoke spawner.
            if (_smelter.m_smokeSpawner != null)
            {
                _updateSmoke.GetValue();
            }
            _updateState.GetValue();
            if (StationConfig.WindAnimation.Value)
            {
                ApplySpin();
            }

            if (!_nview.IsOwner())
            {
                return;
            }

            Inventory inv = _container.GetInventory();
            if (inv == null)
            {
                return;
            }

            ZDO zdo = _nview.GetZDO();
            System.DateTime now = ZNet.instance.GetTime();
            // The first Tick finds no stored time and uses the current one, so its gap is 0.
            long lastTicks = zdo.GetLong(KeyTime, now.Ticks);
            zdo.Set(KeyTime, now.Ticks);
            double gap = (now - new System.DateTime(lastTicks)).TotalSeconds;
            if (gap < 0) gap = 0;
            // The gap is clamped to between 0 and an hour, so a clock step back does nothing and a
            // long absence catches up at most 3600 steps.
            if (gap > 3600) gap = 3600;

            // Each step is one second of cooking and at least one step runs per call. Example: a
            // gap of 0.4 s gives 1 step and 5.7 s gives 5.
            int steps = Mathf.Max(1, Mathf.FloorToInt((float)gap));
            bool didStep = false;
            bool movedOutput = false;
            bool exhausted = false;
            for (int i = 0; i < steps; i++)
            {
                StepResult r = Step(zdo, inv, ref movedOutput);
                if (r == StepResult.Progressed)
                {
                    didStep = true;
                    continue;
                }
                // The loop stops at the first step that makes no progress. Only an idle step while
                // powered switches the station off; a blocked step leaves power on.
                exhausted = r == StepResult.Idle && PowerOn;
                break;
            }

            if (exhausted)
            {
                // Nothing left that can be cooked: switch off.
                zdo.Set(KeyOn, 0);
                zdo.Set(KeyItem, "");
                zdo.Set(KeyProgress, 0f);
            }
            // Active means at least one step progressed this call, and each such call pushes the
            // hot-until time forward by the cool-down.
            zdo.Set(KeyActive, didStep ? 1 : 0);
            if (didStep)
            {
                zdo.Set(KeyHotUntil, now.Ticks + (long)(StationConfig.CoolDownSeconds.Value * System.TimeSpan.TicksPerSecond));
            }

            // The contents changed: save the container.
            if (movedOutput)
            {
                // The container is saved only when a run completed during this call.
                Traverse.Create(_container).Method("Save").GetValue();
            }
        }

        private bool RoofOrSmokeBlocked()
        {
            // These flags are the ones the game's roof and smoke updates set, and Tick runs those
            // updates before any step.
            bool haveRoof = _haveRoof.GetValue<bool>();
            bool blockedSmoke = _blockedSmoke.GetValue<bool>();
            // Blocked when a roof is needed but missing, or when the smoke is blocked.
            return (_smelter.m_requiresRoof && !haveRoof) || blockedSmoke;
        }

        // ---------------------------------------------------------------------
        // Per-unit cost and the combine into one output portion.
        // ---------------------------------------------------------------------

        private static void UnitCost(string name, out float secs, out float coal)
        {
            // Scrap is matched anywhere in the name, so any scrap item takes the scrap cost. Exact
            // bar names take the bar cost, and everything else the ore cost.
            if (name.Contains("Scrap"))
            {
                secs = StationConfig.ScrapSeconds.Value; coal = StationConfig.ScrapCoal.Value;
            }
            else if (name == "Copper" || name == "Tin")
            {
                secs = StationConfig.BarSeconds.Value; coal = StationConfig.BarCoal.Value;
            }
            else
            {
                secs = StationConfig.OreSeconds.Value; coal = StationConfig.OreCoal.Value;
            }
        }

        private static ItemDrop BronzePrefab()
        {
            // Returns null when the object database is not loaded yet or has no Bronze prefab.
            if (ObjectDB.instance == null)
            {
                return null;
            }
            GameObject go = ObjectDB.instance.GetItemPrefab("Bronze");
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        private class Run
        {
            /// <summary>
            /// One entry per unit; a name listed twice needs two units.
            /// </summary>
            public readonly List<string> Inputs = new List<string>();
            public float Seconds;
            /// <summary>
            /// Fuel units taken when the run completes; on the refinery this counts sap.
            /// </summary>
            public int Coal;
            public ItemDrop.ItemData Product;
            /// <summary>
            /// Number of products made; only bronze runs change it from 1.
            /// </summary>
            public int Count = 1;
        }

        /// <summary>
        /// A bronze run is stored in KeyItem as this prefix followed by its unit names, for example
        /// "BRONZE|CopperOre|CopperOre|TinOre".
        /// </summary>
        private const string BronzeTag = "BRONZE|";

        // The kilns use the game's time per product and no fuel; the frost kiln takes
        // several units per product. Forge runs add up a time and coal cost per input unit.
        // Everything else keeps one input per output.
        private Run BuildRun(string cur)
        {
            // A name with no conversion, or one whose conversion has no product, gives null, and
            // callers treat that as nothing to cook.
            if (IsKiln)
            {
                Smelter.ItemConversion conv = FindConversion(cur);
                if (conv == null || conv.m_to == null)
                {
                    return null;
                }
                Run kiln = new Run();
                // Example: a frost kiln with 3 fuel per product builds three units of its ice, and
                // the game's time per product is used, at least 1 s.
                int units = IsFrostKiln ? Mathf.Max(1, _smelter.m_fuelPerProduct) : 1;
                for (int i = 0; i < units; i++)
                {
                    kiln.Inputs.Add(cur);
                }
                kiln.Product = conv.m_to.m_itemData.Clone();
                kiln.Product.m_dropPrefab = conv.m_to.gameObject;
                kiln.Product.m_stack = kiln.Count;
                kiln.Seconds = Mathf.Max(1f, _smelter.m_secPerProduct);
                kiln.Coal = 0;
                return kiln;
            }
            if (IsRefinery)
            {
                // No bronze and no scrap here.
                Smelter.ItemConversion conv = FindConversion(cur);
                if (conv == null || conv.m_to == null)
                {
                    return null;
                }
                Run item = new Run();
                item.Inputs.Add(cur);
                item.Product = conv.m_to.m_itemData.Clone();
                item.Product.m_dropPrefab = conv.m_to.gameObject;
                item.Product.m_stack = item.Count;
                item.Seconds = StationConfig.RefinerySeconds.Value;
                item.Coal = StationConfig.RefinerySap.Value;
                return item;
            }
            Run run = new Run();
            if (cur.StartsWith(BronzeTag))
            {
                // Empty parts from a trailing or doubled separator are skipped.
                foreach (string part in cur.Substring(BronzeTag.Length).Split(new [] { '|' }))
                {
                    if (part.Length > 0)
                    {
                        run.Inputs.Add(part);
                    }
                }
                ItemDrop bronze = BronzePrefab();
                if (bronze == null)
                {
                    return null;
                }
                run.Product = bronze.m_itemData.Clone();
                run.Product.m_dropPrefab = bronze.gameObject;
                // The bronze count comes from config, clamped to 1–3.
                run.Count = Mathf.Clamp(StationConfig.BronzeOutput.Value, 1, 3);
            }
            else
            {
                Smelter.ItemConversion conv = FindConversion(cur);
                if (conv == null || conv.m_to == null)
                {
                    return null;
                }
                run.Inputs.Add(cur);
                run.Product = conv.m_to.m_itemData.Clone();
                run.Product.m_dropPrefab = conv.m_to.gameObject;
            }
            if (run.Inputs.Count == 0)
            {
                return null;
            }
            run.Product.m_stack = run.Count;

            // Cost per unit, by kind rather than a flat rate.
            float secs = 0f;
            float coal = 0f;
            // Time and coal are summed across all units. A bronze run of two copper ore and one
            // tin ore costs three ore units.
            foreach (string n in run.Inputs)
            {
                float s, c;
                UnitCost(n, out s, out c);
                secs += s;
                coal += c;
            }
            run.Seconds = secs;
            // Fractional coal costs are summed first and rounded up once for the whole run.
            run.Coal = Mathf.CeilToInt(coal - 0.001f);
            return run;
        }

        // Two Copper units and one Tin unit from the input row become Bronze.
        // Declines unless the row holds that combination.
        private bool TryPlanBronze(Inventory inv, out List<string> units)
        {
            // Scans the input row left to right, taking up to two copper-family units and one
            // tin-family unit. Example: CopperScrap ×1, CopperOre ×5 and TinOre ×1 give
            // CopperScrap, CopperOre, TinOre.
            units = new List<string>();
            int copper = 0, tin = 0;
            for (int col = 0; col < Width; col++)
            {
                ItemDrop.ItemData item = inv.GetItemAt(col, RowInput);
                if (item == null)
                {
                    continue;
                }
                string name = ItemName(item);
                bool isCopper = CopperFamily.Contains(name);
                bool isTin = TinFamily.Contains(name);
                if (!isCopper && !isTin)
                {
                    continue;
                }
                // Each unit in a stack is checked in turn, so one stack can fill both copper
                // places.
                for (int i = 0; i < item.m_stack; i++)
                {
                    if (isCopper && copper < 2)
                    {
                        units.Add(name);
                        copper++;
                    }
                    else if (isTin && tin < 1)
                    {
                        units.Add(name);
                        tin++;
                    }
                }
            }
            // When it declines, units may still hold a partial list, which callers ignore.
            return copper == 2 && tin == 1;
        }

        /// <summary>
        /// Ore, scrap and bars of the same metal all count towards bronze and may be mixed.
        /// </summary>
        private static readonly HashSet<string> CopperFamily = new HashSet<string> { "CopperOre", "CopperScrap", "Copper" };
        private static readonly HashSet<string> TinFamily = new HashSet<string> { "TinOre", "EP_TinScrap", "Tin" };

        // Status line for the open window; empty while running normally.
        internal string StatusMessage()
        {
            // Without a valid net view, container or inventory there is no status.
            if (_nview == null || !_nview.IsValid() || _container == null)
            {
                return "";
            }
            Inventory inv = _container.GetInventory();
            if (inv == null)
            {
                return "";
            }
            ZDO zdo = _nview.GetZDO();
            // While off, the status names what stops lighting, or prompts to light.
            if (!PowerOn)
            {
                string why = Problem(inv, true);
                return why.Length > 0 ? why : "Press Light to start";
            }
            // While a run is active or stored, the status line is empty.
            if (zdo.GetInt(KeyActive, 0) == 1 || zdo.GetString(KeyItem, "").Length > 0)
            {
                return "";
            }
            // On but idle: the reason is shown, except that an empty input row gives no text.
            return Problem(inv, false);
        }

        // True when a run could start right now.
        internal bool CanLight()
        {
            if (_nview == null || !_nview.IsValid() || _container == null)
            {
                return false;
            }
            Inventory inv = _container.GetInventory();
            // Lighting is possible exactly when Problem finds nothing wrong.
            return inv != null && Problem(inv, true).Length == 0;
        }

        /// <summary>
        /// Follows StartNext's order: bronze first, then each input cell left to right. It returns
        /// an empty string as soon as any run could start.
        /// </summary>
        private string Problem(Inventory inv, bool sayEmpty)
        {
            bool hasAny = false;
            for (int col = 0; col < Width; col++)
            {
                if (inv.GetItemAt(col, RowInput) != null)
                {
                    hasAny = true;
                    break;
                }
            }
            if (!hasAny)
            {
                return sayEmpty ? (IsRefinery ? "No Softtissue loaded" : "Nothing in the Input row") : "";
            }

            // Fuel is counted by prefab name in the fuel row only.
            int fuel = CountIn(inv, RowFuel, _fuelName);
            bool shortCoal = false, missingItem = false;

            List<string> units;
            bool bronzePossible = TryPlanBronze(inv, out units);
            if (bronzePossible)
            {
                Run bz = BuildRun(BronzeTag + string.Join("|", units.ToArray()));
                if (bz != null)
                {
                    if (fuel >= bz.Coal)
                    {
                        return "";
                    }
                    shortCoal = true;
                }
            }
            for (int col = 0; col < Width; col++)
            {
                ItemDrop.ItemData item = inv.GetItemAt(col, RowInput);
                if (item == null)
                {
                    continue;
                }
                string n = ItemName(item);
                // When bronze is possible, copper and tin cells are not judged one by one.
                if (bronzePossible && (CopperFamily.Contains(n) || TinFamily.Contains(n)))
                {
                    continue;
                }
                Run run = BuildRun(n);
                if (run == null)
                {
                    continue;
                }
                // Only the frost kiln can fail here with items present, because its run needs
                // several units of one item.
                if (!HasInputs(inv, run.Inputs))
                {
                    missingItem = true;
                    continue;
                }
                if (fuel >= run.Coal)
                {
                    return "";
                }
                shortCoal = true;
            }

            // A coal shortfall is reported before missing items; anything else gets the general
            // message.
            if (shortCoal)
            {
                return IsRefinery ? "Not enough Sap" : "Not enough coal";
            }
            if (missingItem && IsFrostKiln)
            {
                return "Not enough Ice";
            }
            return "Insufficient materials to continue recipe";
        }

        // Finish effects found once among the game's prefabs.
        private static EffectList _doneEffects;
        /// <summary>
        /// Shared by every station, and looked up once on the first finish of any non-kiln station.
        /// </summary>
        private static EffectList _hissEffects;
        private static bool _doneChecked;
        private static bool _hissWarned;
        // Pitch and volume used instead of the finish settings while the refinery plays its sounds.
        private static float _pitchOverride = -1f;
        /// <summary>
        /// Both are -1 when unset; ShapeSound then uses the finish settings.
        /// </summary>
        private static float _gainOverride = -1f;

        // The refinery plays the finish sounds with its own pitch and volume.
        private void PlayDoneEffects()
        {
            // Only the refinery sets the overrides; the finally block clears them even if playing
            // throws.
            if (IsRefinery)
            {
                _pitchOverride = StationConfig.RefineryPitch.Value;
                _gainOverride = StationConfig.RefineryVolume.Value;
            }
            try { PlayDoneEffectsCore(); }
            finally { _pitchOverride = -1f; _gainOverride = -1f; }
        }

        // The configured finish sound choices.

        private bool CfgBubbling
        {
            // Bubbling may be chosen on every station, the refinery included.
            get { return StationConfig.FinishBubbling.Value; }
        }

        private bool CfgCookingDone
        {
            // The cooking-done sound is never used on the refinery.
            get { return !IsRefinery && StationConfig.FinishCookingDone.Value; }
        }

        private string CfgHiss
        {
            get
            {
                // The refinery uses its own prefab setting; the others use the finish hiss
                // setting, and a missing setting counts as empty.
                return IsRefinery ? (StationConfig.RefineryThudPrefab.Value ?? "").Trim() :
                    ((StationConfig.FinishHissPrefab != null ? StationConfig.FinishHissPrefab.Value : "") ?? "").Trim();
            }
        }


        private void PlayDoneEffectsCore()
        {
            // Kilns play the game's produce effects, shaped, and nothing else.
            if (IsKiln)
            {
                GameObject[] puffs = _smelter.m_produceEffects.Create(transform.position, transform.rotation, null, 1f);
                if (puffs != null)
                {
                    foreach (GameObject g in puffs)
                    {
                        ShapeSound(g, 1f);
                    }
                }
                return;
            }
            // The scan runs once for the whole process, and a failure leaves the caches as far as
            // they got.
            if (!_doneChecked)
            {
                _doneChecked = true;
                try
                {
                    Plugin.Log.LogInfo("Smelter produce effects: " + DescribeEffects(_smelter.m_produceEffects));
                    // Every sound among the scene's prefabs that may be a hiss, logged once,
                    // so the right one can be picked by name.
                    if (ZNetScene.instance != null)
                    {
                        List<string> candidates = new List<string>();
                        foreach (GameObject p in ZNetScene.instance.m_prefabs)
                        {
                            if (p == null) continue;
                            string n = p.name.ToLowerInvariant();
                            // Only prefabs whose names start with "sfx_" and contain one of the
                            // listed words are logged.
                            if (!n.StartsWith("sfx_")) continue;
                            if (n.Contains("hiss") || n.Contains("steam") || n.Contains("sizzle") ||
                                n.Contains("extinguish") || n.Contains("quench") || n.Contains("boil") ||
                                n.Contains("bubbl") || n.Contains("fizz")) candidates.Add(p.name);
                        }
                        Plugin.Log.LogInfo("Possible hiss sounds: " + (candidates.Count > 0
                            ? string.Join(", ", candidates.ToArray()) : "(none found)"));
                    }
                    // The cooking stations' done effects, logged once; the meat rack's is preferred.
                    if (ZNetScene.instance != null)
                    {
                        foreach (GameObject p in ZNetScene.instance.m_prefabs)
                        {
                            if (p == null) continue;
                            CookingStation cs = p.GetComponent<CookingStation>();
                            if (cs == null || cs.m_doneEffect == null || cs.m_doneEffect.m_effectPrefabs.Length == 0) continue;
                            Plugin.Log.LogInfo("Cooking done effect: " + p.name + " -> " + DescribeEffects(cs.m_doneEffect));
                            // The first cooking station found is kept until a meat rack replaces
                            // it.
                            if (_hissEffects == null || p.name.ToLowerInvariant().Contains("meatrack"))
                            {
                                _hissEffects = cs.m_doneEffect;
                            }
                        }
                    }
                    GameObject cauldronGo = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_cauldron") : null;
                    CraftingStation cauldron = cauldronGo != null ? cauldronGo.GetComponent<CraftingStation>() : null;
                    if (cauldron == null)
                    {
                        Plugin.Log.LogWarning("Cauldron not found, keeping the smelter's own finish effects.");
                    }
                    else
                    {
                        Plugin.Log.LogInfo("Cauldron craft effects: " + DescribeEffects(cauldron.m_craftItemEffects));
                        Plugin.Log.LogInfo("Cauldron done effects: " + DescribeEffects(cauldron.m_craftItemDoneEffects));
                        // The cauldron's craft effects are preferred and its done effects are the
                        // fallback; with neither, the cache stays empty.
                        if (cauldron.m_craftItemEffects != null && cauldron.m_craftItemEffects.m_effectPrefabs.Length > 0)
                        {
                            _doneEffects = cauldron.m_craftItemEffects;
                        }
                        else if (cauldron.m_craftItemDoneEffects != null && cauldron.m_craftItemDoneEffects.m_effectPrefabs.Length > 0)
                        {
                            _doneEffects = cauldron.m_craftItemDoneEffects;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("Finish effects lookup failed: " + ex.Message);
                }
            }
            if (CfgBubbling)
            {
                // Without cauldron effects the smelter's produce effects are played instead, and
                // left unshaped.
                GameObject[] puffs = (_doneEffects ?? _smelter.m_produceEffects).Create(transform.position, transform.rotation, null, 1f);
                if (_doneEffects != null && puffs != null)
                {
                    foreach (GameObject g in puffs)
                    {
                        ShapeSound(g, 1f);
                    }
                }
            }
            if (CfgCookingDone && _hissEffects != null)
            {
                GameObject[] once = _hissEffects.Create(transform.position, transform.rotation, null, 1f);
                if (once != null)
                {
                    foreach (GameObject g in once)
                    {
                        ShapeSound(g, 1f);
                    }
                }
            }
            // Stations other than the smelter and the refinery also play the game's produce
            // effects and stop there, without the named hiss.
            if (PrefabName() != "smelter" && !IsRefinery)
            {
                _smelter.m_produceEffects.Create(transform.position, transform.rotation, null, 1f);
                return;
            }
            string prefab = CfgHiss;
            // The named prefab is spawned and shaped; a missing prefab is warned about once per
            // process.
            if (prefab.Length > 0 && ZNetScene.instance != null)
            {
                GameObject p = ZNetScene.instance.GetPrefab(prefab);
                if (p != null)
                {
                    ShapeSound(UnityEngine.Object.Instantiate(p, transform.position, transform.rotation), 1f);
                    return;
                }
                if (!_hissWarned)
                {
                    _hissWarned = true;
                    Plugin.Log.LogWarning("FinishHissPrefab '" + prefab + "' not found.");
                }
            }
        }

        // Reshapes one spawned sound to the configured pitch, gain and fast fade.
        internal static void ShapeSound(GameObject go, float volume)
        {
            // Example: a 2 s clip at pitch 0.5 plays for 4 s, so it fades in over 0.3 s and fades
            // out over the last 0.7 s, starting at 3.3 s. ZSFX objects without clips count as 1.5
            // s long.
            if (go == null)
            {
                return;
            }
            // The pitch is clamped to 0.1–1, so the sound is never raised.
            float pitch = Mathf.Clamp(_pitchOverride > 0 ? _pitchOverride : StationConfig.FinishSoundPitch.Value, 0.1f, 1f);
            volume *= _gainOverride >= 0 ? _gainOverride : StationConfig.FinishSoundVolume.Value;
            foreach (ZSFX sfx in go.GetComponentsInChildren<ZSFX>(true))
            {
                float longest = 0f;
                foreach (AudioClip clip in sfx.m_audioClips)
                {
                    if (clip != null)
                    {
                        longest = Mathf.Max(longest, clip.length);
                    }
                }
                if (longest <= 0f)
                {
                    longest = 1.5f;
                }
                float played = longest / pitch;
                sfx.m_fadeInDuration = Mathf.Min(0.3f, played * 0.2f);
                sfx.m_fadeOutDuration = Mathf.Min(0.7f, played * 0.35f);
                sfx.m_fadeOutOnAwake = true;         // the fast fade runs even when the prefab's own fade is off
                sfx.m_fadeOutDelay = Mathf.Max(0f, played - sfx.m_fadeOutDuration);
                sfx.m_minPitch = pitch;
                sfx.m_maxPitch = pitch;
                // The gain multiplies the spawned object's own volume range.
                sfx.m_minVol *= volume;
                sfx.m_maxVol *= volume;
                // Mostly non-spatial sounds are made positional, so they fade with distance.
                AudioSource au = sfx.GetComponent<AudioSource>();
                if (au != null && au.spatialBlend < 0.5f)
                {
                    au.spatialBlend = 1f;
                    au.minDistance = Mathf.Max(au.minDistance, 3f);
                    au.maxDistance = Mathf.Max(au.maxDistance, 30f);
                    au.rolloffMode = AudioRolloffMode.Linear;
                }
            }
        }

        private static string DescribeEffects(EffectList list)
        {
            // Null or empty lists describe as "(none)".
            if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0)
            {
                return "(none)";
            }
            List<string> names = new List<string>();
            foreach (EffectList.EffectData e in list.m_effectPrefabs)
            {
                names.Add(e.m_prefab != null ? e.m_prefab.name : "null");
            }
            return string.Join(", ", names.ToArray());
        }

        // ---------------------------------------------------------------------
        // Recipe lookup and consumption from this container's own rows.
        // ---------------------------------------------------------------------


        private bool HasInputs(Inventory inv, List<string> inputs)
        {
            // Counts how many units of each name the run needs. Example: CopperOre, CopperOre,
            // TinOre needs 2 CopperOre and 1 TinOre in the input row.
            Dictionary<string, int> need = new Dictionary<string, int>();
            foreach (string n in inputs)
            {
                int c;
                need.TryGetValue(n, out c);
                need[n] = c + 1;
            }
            foreach (KeyValuePair<string, int> kv in need)
            {
                if (CountIn(inv, RowInput, kv.Key) < kv.Value)
                {
                    return false;
                }
            }
            return true;
        }

        private int CountIn(Inventory inv, int row, string prefabName)
        {
            // Adds up every stack with that prefab name across the row's four cells.
            int total = 0;
            for (int col = 0; col < Width; col++)
            {
                ItemDrop.ItemData item = inv.GetItemAt(col, row);
                if (item != null && ItemName(item) == prefabName)
                {
                    total += item.m_stack;
                }
            }
            return total;
        }

        private void TakeFrom(Inventory inv, int row, string prefabName, int amount)
        {
            // Takes from cells left to right until the amount is met; a shortfall is not reported.
            for (int col = 0; col < Width && amount > 0; col++)
            {
                ItemDrop.ItemData item = inv.GetItemAt(col, row);
                if (item == null || ItemName(item) != prefabName)
                {
                    continue;
                }
                int take = Mathf.Min(amount, item.m_stack);
                inv.RemoveItem(item, take);
                amount -= take;
            }
        }

        private int OutputRoom(Inventory inv, ItemDrop.ItemData sample)
        {
            // Uses the same cells and cap as AddToOutput, so a room count at least the run's count
            // means the whole product fits.
            int cap = StationConfig.SlotCap(RowOutput, sample.m_shared.m_maxStackSize);
            int room = 0;
            for (int row = FirstOutputRow; row <= RowOutput; row++)
            {
                for (int col = 0; col < Width; col++)
                {
                    ItemDrop.ItemData slot = inv.GetItemAt(col, row);
                    if (slot == null)
                    {
                        room += cap;
                    }
                    else if (slot.IsSameType(sample))
                    {
                        room += Mathf.Max(0, cap - slot.m_stack);
                    }
                }
            }
            return room;
        }

        // First run that has its inputs and enough fuel, starting with bronze.
        private bool StartNext(ZDO zdo, Inventory inv)
        {
            // Only records the run signature with zero progress; nothing is taken from the grid
            // until Step completes the run.
            int fuel = CountIn(inv, RowFuel, _fuelName);

            List<string> units;
            bool bronzePossible = TryPlanBronze(inv, out units);
            if (bronzePossible)
            {
                string sig = BronzeTag + string.Join("|", units.ToArray());
                Run bz = BuildRun(sig);
                // A possible bronze run is started first whenever the fuel covers it.
                if (bz != null && fuel >= bz.Coal)
                {
                    zdo.Set(KeyItem, sig);
                    zdo.Set(KeyProgress, 0f);
                    return true;
                }
            }
            for (int col = 0; col < Width; col++)
            {
                ItemDrop.ItemData item = inv.GetItemAt(col, RowInput);
                if (item == null)
                {
                    continue;
                }
                string name = ItemName(item);
                // When bronze is possible but short of fuel, copper and tin cells are still
                // skipped, so only other inputs can start.
                if (bronzePossible && (CopperFamily.Contains(name) || TinFamily.Contains(name)))
                {
                    continue;
                }
                Run run = BuildRun(name);
                if (run == null || fuel < run.Coal || !HasInputs(inv, run.Inputs))
                {
                    continue;
                }
                zdo.Set(KeyItem, name);
                zdo.Set(KeyProgress, 0f);
                return true;
            }
            return false;
        }

        private StepResult Step(ZDO zdo, Inventory inv, ref bool changed)
        {
            // Each call is one second of cooking.
            if (!PowerOn)
            {
                return StepResult.Idle;
            }
            if (RoofOrSmokeBlocked())
            {
                // Matches the game's own behaviour: progress waits, resumes when clear.
                return StepResult.Blocked;
            }

            string cur = zdo.GetString(KeyItem, "");
            // A stored single copper or tin run is dropped, progress and all, as soon as a bronze
            // set is available, so bronze takes over.
            if (cur.Length > 0 && !cur.StartsWith(BronzeTag) && PowerOn)
            {
                if (CopperFamily.Contains(cur) || TinFamily.Contains(cur))
                {
                    List<string> units;
                    if (TryPlanBronze(inv, out units))
                    {
                        zdo.Set(KeyItem, "");
                        zdo.Set(KeyProgress, 0f);
                        cur = "";
                    }
                }
            }
            if (cur.Length == 0)
            {
                if (!PowerOn || !StartNext(zdo, inv))
                {
                    return StepResult.Idle;
                }
                cur = zdo.GetString(KeyItem, "");
            }

            // The run is rebuilt from its signature each step, so config changes take effect
            // during a run.
            Run run = BuildRun(cur);
            if (run == null || !HasInputs(inv, run.Inputs) || CountIn(inv, RowFuel, _fuelName) < run.Coal)
            {
                // Inputs or fuel were removed by hand; drop the partial charge.
                zdo.Set(KeyItem, "");
                zdo.Set(KeyProgress, 0f);
                return StepResult.Idle;
            }
            float prog = zdo.GetFloat(KeyProgress, 0f);

            // A run that already finished keeps waiting here, without adding time, until the
            // output has room.
            if (prog >= run.Seconds && OutputRoom(inv, run.Product) < run.Count)
            {
                return StepResult.Blocked;
            }

            // Example: a 30 s run progresses on steps 1 to 29 and completes on step 30.
            prog += 1f;
            if (prog < run.Seconds)
            {
                zdo.Set(KeyProgress, prog);
                return StepResult.Progressed;
            }

            if (OutputRoom(inv, run.Product) < run.Count)
            {
                // Full output: hold at the point where the output portion is ready.
                zdo.Set(KeyProgress, run.Seconds);
                return StepResult.Blocked;
            }

            // Each unit takes one item of its name from the input row, then the run's fuel is
            // taken from the fuel row.
            foreach (string n in run.Inputs)
            {
                TakeFrom(inv, RowInput, n, 1);
            }
            TakeFrom(inv, RowFuel, _fuelName, run.Coal);
            // Product comes from a fresh copy made by BuildRun, and OutputRoom has already checked
            // that all of it fits.
            AddToOutput(inv, run.Product);
            PlayDoneEffects();
            zdo.Set(KeyItem, "");
            zdo.Set(KeyProgress, 0f);
            changed = true;
            return StepResult.Progressed;
        }

        /// <summary>
        /// Idle means nothing to cook, Blocked means waiting on roof, smoke or output room, and
        /// Progressed means a second passed or a run finished.
        /// </summary>
        private enum StepResult { Idle, Blocked, Progressed }

        internal static string ItemName(ItemDrop.ItemData item)
        {
            // Items without a drop prefab have an empty name, which no row accepts.
            return item == null || item.m_dropPrefab == null ? "" : item.m_dropPrefab.name;
        }

        // Routed by what the item is, not by where it came from, so dragging a
        // spare into the wrong slot still lands it where the game will use it.
        internal int RowFor(ItemDrop.ItemData item)
        {
            // The fuel check comes first, so on stations other than kilns the fuel item goes to
            // the fuel row even if it is also listed as an input.
            string name = ItemName(item);
            if (name.Length == 0)
            {
                return -1;
            }
            if (!IsKiln && name == _fuelName)
            {
                return RowFuel;
            }

            // Any other item has no row and returns -1.
            return _inputs.Contains(name) ? RowInput : -1;
        }

        // 0 for anything that has no row, which makes the patch refuse cleanly.
        internal int FreeRoom(Inventory inv, ItemDrop.ItemData item)
        {
            // Room is 0 when the item has no row, its row is not the one showing, or the row is
            // locked.
            int row = RowFor(item);
            if (row < 0)
            {
                return 0;
            }
            int view = ViewRow();
            if (view >= 0 && row != view)
            {
                return 0;
            }
            if (MainLocked(row))
            {
                return 0;
            }
            // Example: with a cap of 50, a row holding 20 CopperOre, two empty cells and a TinOre
            // cell has 130 room for CopperOre.
            int cap = CapFor(row, item.m_shared.m_maxStackSize);
            int room = 0;
            for (int col = 0; col < Width; col++)
            {
                ItemDrop.ItemData slot = inv.GetItemAt(col, row);
                if (slot == null)
                {
                    room += cap;
                }
                else if (slot.IsSameType(item))
                {
                    room += Mathf.Max(0, cap - slot.m_stack);
                }
            }
            return room;
        }

        // Matching stacks first, then empty cells.
        internal bool AddToRow(Inventory inv, ItemDrop.ItemData item)
        {
            // The same checks as FreeRoom apply, so items refused there are refused here too.
            int row = RowFor(item);
            if (row < 0)
            {
                return false;
            }
            int view = ViewRow();
            if (view >= 0 && row != view)
            {
                return false;
            }
            if (MainLocked(row))
            {
                return false;
            }
            // Pass 0 tops up same-type stacks and pass 1 fills empty cells, offering the whole
            // remaining stack each time; the cap applied is left to StationPatches.AddAt.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int col = 0; col < Width && item.m_stack > 0; col++)
                {
                    ItemDrop.ItemData slot = inv.GetItemAt(col, row);
                    if (pass == 0 && (slot == null || !slot.IsSameType(item)))
                    {
                        continue;
                    }
                    if (pass == 1 && slot != null)
                    {
                        continue;
                    }

                    StationPatches.AddAt(inv, item, item.m_stack, col, row);
                }
            }
            // True only when all of the stack was placed; any remainder stays on the item for the
            // caller.
            return item.m_stack <= 0;
        }
    }
}
