/*
 * Exercises station boxes end to end: scene loading that gives each station prefab a 4×3 container
 * and a StationContainer, which rows accept which items and how many, the Light/Douse cycle and
 * its status messages, run time and coal use, catch-up for time away, locking while hot or in the
 * refinery's main view, window reach, and moving a saved smelter's queue into the box. Every test
 * builds its own station through World.Place and drives it with clicks, item moves and simulated
 * frames. Results are read back from the box inventory, the station's ZDO and the last HUD
 * message. WithConfig restores any setting it changes, even when an assert fails.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static TorvoZo.Tests.World;

namespace TorvoZo.Tests;

public class StationTests
{
    [Fact]
    public void ZNetSceneAwakeGivesEachStationABox()
    {
        // Each added box must reuse the wood chest's background sprite and take its name from the
        // station's Smelter.
        Sprite bkg = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>().m_bkg;
        foreach (string name in Host.Stations)
        {
            Container c = ZNetScene.instance.GetPrefab(name).GetComponent<Container>();
            Assert.Equal((4, 3, Container.PrivacySetting.Public), (c.m_width, c.m_height, c.m_privacy));
            Assert.Equal(ZNetScene.instance.GetPrefab(name).GetComponent<Smelter>().m_name, c.m_name);
            Assert.Same(bkg, c.m_bkg);
            Assert.NotNull(c.GetComponent<StationContainer>());
        }
        Station s = Place("eitrrefinery");
        Assert.True(s.Sc.Ready);
        // The registry maps a box's inventory back to its StationContainer, which is how inventory
        // moves find the station they belong to.
        Assert.True(StationContainer.Registry.TryGetValue(s.Box, out StationContainer sc) && sc == s.Sc);

        // A later scene: with the screen off nothing is added; a station with its own box keeps it.
        ZNetScene loaded = ZNetScene.instance;
        var holder = new GameObject("held");
        holder.SetActive(false);
        var smelter = new GameObject("smelter", typeof(Smelter));
        var furnace = new GameObject("blastfurnace", typeof(Smelter), typeof(Container));
        smelter.transform.SetParent(holder.transform);
        furnace.transform.SetParent(holder.transform);
        // Adding a ZNetScene to the inactive holder and then switching the holder on runs its
        // Awake over the two prefabs; switching it off again stops it from doing more.
        void Wake() { var z = holder.AddComponent<ZNetScene>(); z.m_prefabs.AddRange(new[] { smelter, furnace }); holder.SetActive(true); holder.SetActive(false); }
        try
        {
            // With the screen setting off, Awake leaves the bare smelter without a Container.
            WithConfig(StationConfig.SmelterScreen, false, Wake);
            Assert.Null(smelter.GetComponent<Container>());
            // The first ZNetScene is destroyed so that the second Wake creates a fresh one whose
            // Awake runs with the setting back on.
            Object.Destroy(holder.GetComponent<ZNetScene>());
            Wake();
            Assert.NotNull(smelter.GetComponent<StationContainer>());
            // The furnace keeps its own three-wide Container and gets no StationContainer.
            Assert.Equal(3, furnace.GetComponent<Container>().m_width);
            Assert.Null(furnace.GetComponent<StationContainer>());
        }
        finally { ZNetScene.instance = loaded; Object.Destroy(holder); }
    }

    [Fact]
    public void SwitchesOpenTheBoxAndTheRefinerySpotsOpenTheirViews()
    {
        Station s = Place("smelter");
        foreach (Switch sw in new[] { s.Smelter.m_addOreSwitch, s.Smelter.m_addWoodSwitch, s.Smelter.m_emptyOreSwitch })
        {
            s.Open(sw);
            Assert.Same(s.Sc, StationContainer.OpenStation);
            Assert.Equal("Smelter", Gui.m_containerName.text);
            // Every smelter switch opens the same box under the station's name, and each hover
            // text starts with that name.
            Assert.StartsWith("Smelter\n", sw.GetHoverText());
        }
        Station r = Place("eitrrefinery");
        // A refinery spot's hover text names the item its view serves.
        Assert.StartsWith("Eitr refinery (Softtissue)", r.Smelter.m_addOreSwitch.GetHoverText());
        r.Open(r.Smelter.m_addOreSwitch);
        // Each spot selects a view and a row: Input shows row 0, Fuel shows row 1, and Main
        // returns -1 because it shows every row.
        Assert.Equal((StationContainer.ViewMode.Input, 0), (StationContainer.OpenView, r.Sc.ViewRow()));
        r.Open(r.Smelter.m_addWoodSwitch);
        Assert.Equal((StationContainer.ViewMode.Fuel, 1), (StationContainer.OpenView, r.Sc.ViewRow()));
        r.Open(r.Smelter.m_emptyOreSwitch);
        Assert.Equal((StationContainer.ViewMode.Main, -1), (StationContainer.OpenView, r.Sc.ViewRow()));
    }

    [Fact]
    public void ItemsGoToTheirOwnRowAndOthersAreRefused()
    {
        Station s = Place("smelter");
        s.Open();
        Give("CopperOre", 5); Give("Coal", 5); Give("Wood", 5); Give("Tin", 2);
        // Cell (2, 1) is in the fuel row, so ore is refused there; row 0 accepts it.
        Assert.False(s.DropOn(Bag, Held("CopperOre"), 5, 2, 1));       // not the ore's row
        Assert.True(s.DropOn(Bag, Held("CopperOre"), 5, 3, 0));
        s.Box.MoveItemToThis(Bag, Held("Coal"));                       // quick move finds the fuel row
        s.Box.MoveItemToThis(Bag, Held("Tin"));
        s.Box.MoveItemToThis(Bag, Held("Wood"));
        // Tin is taken into the input row, while Wood matches no row, so all five stay in the bag
        // and CanAddItem refuses it.
        Assert.Equal((5, 5, 2, 0), (s.Count("CopperOre", 0), s.Count("Coal", 1), s.Count("Tin", 0), s.Count("Wood")));
        Assert.Equal(5, Held("Wood").m_stack);
        Assert.False(s.Box.CanAddItem(Held("Wood")));
    }

    [Fact]
    public void SlotCapsHoldForDropsAndAdds()
    {
        // With input capped at 5 and fuel at 3, dropping 30 ore on (0, 0) lands only 5. Quick
        // moves then fill the rest of each row: ore 4 × 5 = 20 with 10 left in hand, coal 4 × 3 =
        // 12 with 8 left. A full fuel row refuses even one more coal.
        WithConfig(StationConfig.InputSlotMax, 5, () => WithConfig(StationConfig.FuelSlotMax, 3, () =>
        {
            Station s = Place("smelter");
            s.Open();
            Give("CopperOre", 30); Give("Coal", 20);
            Assert.True(s.DropOn(Bag, Held("CopperOre"), 30, 0, 0));
            Assert.Equal(5, s.At(0, 0).m_stack);
            s.Box.MoveItemToThis(Bag, Held("CopperOre"));
            s.Box.MoveItemToThis(Bag, Held("Coal"));
            Assert.Equal((20, 12, 10, 8), (s.Count("CopperOre", 0), s.Count("Coal", 1), Held("CopperOre").m_stack, Held("Coal").m_stack));
            Assert.False(s.Box.CanAddItem(Held("Coal"), 1));
        }));
        // With output cells capped at 1, six ore can finish only four bars in the four output
        // cells. Two ore stay in the input row, and the run stays powered and waits instead of
        // switching off.
        WithConfig(StationConfig.OutputSlotMax, 1, () =>
        {
            Station s = Place("smelter");
            s.Load(("CopperOre", 6), ("Coal", 20));
            s.Light();
            Run(6 * StationConfig.OreSeconds.Value + 2f, 0.5f);
            Assert.Equal(new[] { 1, 1, 1, 1 }, Enumerable.Range(0, 4).Select(x => s.At(x, 2).m_stack));
            Assert.True(s.Sc.PowerOn);                                  // a full output row holds the run
            Assert.Equal(2, s.Count("CopperOre", 0));
        });
        Station r = Place("eitrrefinery");
        r.Open(r.Smelter.m_addOreSwitch);
        Give("Softtissue", 40);
        // The refinery's input cap comes from its own setting, not from InputSlotMax.
        Assert.True(r.DropOn(Bag, Held("Softtissue"), 40, 1, 0));
        Assert.Equal(StationConfig.RefineryInputSlotMax.Value, r.At(1, 0).m_stack);
    }

    [Fact]
    public void PlaceStacksPutsEachItemInItsRowAndKeepsEquippedOnes()
    {
        Station s = Place("smelter");
        s.Open();
        Give("CopperOre", 10); Give("Coal", 5); Give("Wood", 3); Give("TinOre", 2);
        // An equipped item stays in the bag during Place Stacks, as does Wood, which matches no
        // row; the message counts only the 10 ore and 5 coal that moved.
        Me.EquipItem(Held("TinOre"));
        Gui.m_stackAllButton.Click();
        Assert.Equal((10, 5, 0, 0), (s.Count("CopperOre", 0), s.Count("Coal", 1), s.Count("Wood"), s.Count("TinOre")));
        Assert.Equal((3, 2), (Held("Wood").m_stack, Held("TinOre").m_stack));
        Assert.Equal("Stacked 15", Message);
        Gui.m_stackAllButton.Click();
        Assert.Equal("Nothing to stack", Message);
    }

    /// <summary>
    /// The status line explains why Light cannot start: an empty input row, Copper with no matching
    /// recipe, and then too little coal for two ore. While the button is disabled, clicking it
    /// leaves power off.
    /// </summary>
    [Fact]
    public void LightStartsTheFirstRunOrSaysWhyAndDouseLeavesItHot()
    {
        Station s = Place("smelter");
        s.Open();
        Run(0.2f);
        Assert.Equal("Nothing in the Input row", Status);
        Give("Copper", 1);
        Gui.m_stackAllButton.Click();
        Run(0.2f);
        Assert.Equal("Insufficient materials to continue recipe", Status);
        Give("CopperOre", 2); Give("Coal", 1);
        Gui.m_stackAllButton.Click();
        Run(0.2f);
        Assert.Equal("Not enough coal", Status);
        Assert.False(Power.interactable);
        Power.Click();
        Assert.False(s.Sc.PowerOn);
        Give("TinOre", 1); Give("Coal", 10);
        Gui.m_stackAllButton.Click();
        Run(0.2f);
        Assert.Equal("Press Light to start", Status);
        s.Light();
        // The run record kept in the station's ZDO lists bronze first, ahead of the plain ore
        // inputs.
        Assert.Equal("BRONZE|Copper|CopperOre|TinOre", s.Zdo.GetString("ep_item"));   // bronze first
        Run(3f);
        Assert.True(s.Sc.IsRunning());
        // Dousing stops the run and the power at once, but the box stays hot until the cool-down
        // has passed.
        Power.Click();                                                                 // Douse
        Assert.False(s.Sc.PowerOn || s.Sc.IsRunning());
        Assert.True(s.Sc.IsHot());
        Run(StationConfig.CoolDownSeconds.Value + 1f, 0.5f);
        Assert.False(s.Sc.IsHot());
    }

    [Fact]
    public void OreScrapAndBronzeRunsCostTheirTimeAndCoal()
    {
        Station s = Place("smelter");
        s.Load(("CopperOre", 1), ("Coal", 10));
        s.Light();
        // Two seconds short of OreSeconds no bar exists yet; one second past it, a single Copper
        // is in the output row and coal has gone from 10 to 8. With no input left, the station
        // switches itself off.
        Run(StationConfig.OreSeconds.Value - 2f, 0.5f);
        Assert.Equal(0, s.Count("Copper"));
        Run(3f, 0.5f);
        Assert.Equal((1, 10 - 2), (s.Count("Copper", 2), s.Count("Coal")));
        Assert.False(s.Sc.PowerOn);                                      // nothing left: switched off

        Station b = Place("smelter");
        b.Load(("Copper", 2), ("Tin", 1), ("Coal", 10));
        b.Light();
        // Two Copper and one Tin make three Bronze over three bar times; coal drops from 10 to 8.
        Run(3 * StationConfig.BarSeconds.Value + 1.5f, 0.5f);
        Assert.Equal((3, 0, 0, 8), (b.Count("Bronze", 2), b.Count("Copper"), b.Count("Tin"), b.Count("Coal")));
    }

    [Fact]
    public void TimeAwayIsCaughtUpToAnHour()
    {
        WithConfig(StationConfig.OreSeconds, 60f, () =>
        {
            Station s = Place("smelter");
            // 100 ore and 200 coal with 60-second runs. One 7200-second frame is caught up for
            // only 3600 seconds, which gives 60 bars and leaves 40 ore.
            s.Load(("CopperOre", 50), ("CopperOre", 50), ("Coal", 50), ("Coal", 50), ("Coal", 50), ("Coal", 50));
            s.Light();
            Run(1.5f);
            Engine.Frame(7200f);
            Assert.Equal(60, s.Count("Copper", 2));
            Assert.Equal(40, s.Count("CopperOre"));
        });
    }

    [Fact]
    public void BlockedSmokeWaitsAndInputsTakenOutDropTheCharge()
    {
        WithConfig(StationConfig.CoolDownSeconds, 0f, () =>
        {
            Station s = Place("smelter");
            s.Load(("CopperOre", 1), ("Coal", 4));
            s.Light();
            // With no cool-down the box cools as soon as the run stalls, so an input can be taken
            // out while the smoke is blocked.
            Run(10f, 0.5f);
            float progress = s.Zdo.GetFloat("ep_prog");
            Assert.True(progress >= 8f);
            s.Smelter.m_smokeSpawner.m_blocked = true;
            Run(10f, 0.5f);
            // While the smoke spawner is blocked, the stored progress stays the same and the
            // station reports that it is not running.
            Assert.Equal(progress, s.Zdo.GetFloat("ep_prog"), 0.01);
            Assert.False(s.Sc.IsRunning());
            Bag.MoveItemToThis(s.Box, s.At(0, 0));                        // cooled while waiting
            s.Smelter.m_smokeSpawner.m_blocked = false;
            Run(2f, 0.5f);
            // Once the input is gone and the smoke clears, the run record and progress are reset
            // and power goes off. All four coal are still there, so the dropped charge cost
            // nothing.
            Assert.Equal(("", 0f, false), (s.Zdo.GetString("ep_item"), s.Zdo.GetFloat("ep_prog"), s.Sc.PowerOn));
            Assert.Equal(4, s.Count("Coal"));
        });
    }

    [Fact]
    public void KilnsUseOneRowTheCharcoalKilnNeedsNoFuelAndTheFrostKilnTakesIce()
    {
        Station k = Place("charcoal_kiln");
        k.Load(("Wood", 2));
        // The charcoal kiln's single row counts as its fuel row, and the coal it makes never lands
        // in row 0.
        Assert.Equal(StationContainer.RowKind.Fuel, k.Sc.KindOf(0));
        k.Light();
        Run(2 * k.Smelter.m_secPerProduct + 1.5f, 0.5f);
        Assert.Equal((2, 0), (k.Count("Coal"), k.Count("Wood")));
        Assert.Equal(0, k.Count("Coal", 0));

        Station f = Place("piece_FrostKiln");
        f.Load(("Ice", 1));
        Run(0.2f);
        // One Ice is not enough to start. After topping up to four, two runs turn them into two
        // FrostCrystal, and moving items out while lit is refused with the kiln's own message.
        Assert.Equal("Not enough Ice", Status);
        Give("Ice", 3);
        Gui.m_stackAllButton.Click();
        f.Light();
        Run(1f);
        Bag.MoveAll(f.Box);
        Assert.Equal("Too cold to touch", Message);
        Run(2 * f.Smelter.m_secPerProduct + 0.5f, 0.5f);
        Assert.Equal((2, 0), (f.Count("FrostCrystal"), f.Count("Ice")));
    }

    [Fact]
    public void RefineryTurnsSofttissueAndSapIntoEitrAndLocksItsRowsInTheMainView()
    {
        Station r = Place("eitrrefinery");
        Give("Softtissue", 2); Give("Sap", 3);
        r.Open(r.Smelter.m_addOreSwitch);
        Gui.m_stackAllButton.Click();
        // Place Stacks in the Softtissue view takes only Softtissue and leaves the Sap in the bag.
        Assert.Equal((2, 0), (r.Count("Softtissue", 0), r.Count("Sap")));
        r.Open(r.Smelter.m_addWoodSwitch);
        Gui.m_stackAllButton.Click();
        r.Open(r.Smelter.m_emptyOreSwitch);
        r.Light();
        Run(1f);
        // While the refinery runs, taking out is refused with different messages in the main view
        // and in a single-row view.
        Bag.MoveAll(r.Box);
        Assert.Equal("Too acidic to touch", Message);
        r.Open(r.Smelter.m_addOreSwitch);
        Bag.MoveAll(r.Box);
        Assert.Equal("You'd lose your fingers", Message);
        r.Open(r.Smelter.m_emptyOreSwitch);
        Run(2 * StationConfig.RefinerySeconds.Value, 0.5f);
        // Two runs use both Softtissue but only two of the three Sap, leaving one Sap in row 1.
        Assert.Equal((2, 0, 1), (r.Count("Eitr", 2), r.Count("Softtissue"), r.Count("Sap", 1)));
        Run(StationConfig.CoolDownSeconds.Value + 1f, 0.5f);
        // Even when cool, the main view refuses both taking from and adding to the input and fuel
        // rows, and points to the spots instead.
        Bag.MoveItemToThis(r.Box, r.At(0, 1));
        Assert.Equal("Use the Softtissue and Sap spots to change these", Message);
        Give("Sap", 1);
        r.Box.MoveItemToThis(Bag, Held("Sap"));                              // adding is locked too
        Assert.Equal(1, r.Count("Sap"));
        Gui.m_takeAllButton.Click();
        // Take All in the main view takes only the two Eitr and leaves the locked Sap in place.
        Assert.Equal((0, 1, 2), (r.Count("Eitr"), r.Count("Sap"), Held("Eitr").m_stack));
    }

    [Fact]
    public void NothingLeavesAHotBoxButAddingWorks()
    {
        Station s = Place("smelter");
        s.Load(("CopperOre", 3), ("Coal", 10));
        s.Light();
        Run(2f);
        InventoryGrid grid = PlayerGrid();
        // While hot, every way out is refused: Move All, a single move, a drop on the player grid
        // and dropping to the ground. Nothing moves, and the bag stays empty.
        Bag.MoveAll(s.Box);
        Assert.Equal("Too hot to touch", Message);
        MessageHud.instance.m_lastMessage = "";
        Bag.MoveItemToThis(s.Box, s.At(0, 1));
        Assert.Equal("Too hot to touch", Message);
        Assert.False(grid.DropItem(s.Box, s.At(0, 1), 2, new Vector2i(5, 3)));
        Assert.False(Me.DropItem(s.Box, s.At(0, 1), 1));
        Assert.Equal((3, 10, 0), (s.Count("CopperOre") + s.Count("Copper"), s.Count("Coal"), Bag.GetAllItems().Count));
        Give("Coal", 5);
        // Adding still works while hot: 10 + 5 = 15 coal.
        s.Box.MoveItemToThis(Bag, Held("Coal"));
        Assert.Equal(15, s.Count("Coal"));
        // Three runs at two coal each leave 9 of the 15 coal; once the box is cool, Take All
        // empties it.
        Run(3 * StationConfig.OreSeconds.Value + StationConfig.CoolDownSeconds.Value + 2f, 0.5f);
        Gui.m_takeAllButton.Click();
        Assert.Equal((0, 3, 9), (s.Box.GetAllItems().Count, Held("Copper").m_stack, Held("Coal").m_stack));

        Station r = Place("eitrrefinery");                               // a cool single-row view takes only its row
        Give("Softtissue", 2); Give("Sap", 2);
        r.Open(r.Smelter.m_addOreSwitch);
        Gui.m_stackAllButton.Click();
        r.Open(r.Smelter.m_addWoodSwitch);
        Gui.m_stackAllButton.Click();
        // In the cool Sap view, Take All takes only the Sap row and leaves both Softtissue in the
        // box.
        Gui.m_takeAllButton.Click();
        Assert.Equal((2, 0), (r.Count("Softtissue"), r.Count("Sap")));
        Object.Destroy(grid.gameObject);
    }

    [Fact]
    public void WholeStackSwapsOntoOrOffABoxAreRefused()
    {
        Station s = Place("smelter");
        s.Open();
        Give("CopperOre", 5); Give("TinOre", 5); Give("CopperOre", 40);
        // The first Give lands its five CopperOre at bag cell (0, 0), so the whole stack moves.
        Assert.True(s.DropOn(Bag, Bag.GetItemAt(0, 0), 5, 0, 0));
        Assert.False(s.DropOn(Bag, Held("TinOre"), 5, 0, 0));              // whole stack onto other ore
        Assert.Equal(5, Held("TinOre").m_stack);
        // Held now finds the 40 stack, and dragging 10 of it merges into the 5 already there,
        // making 15.
        Assert.True(s.DropOn(Bag, Held("CopperOre"), 10, 0, 0));          // partial drag merges
        Assert.Equal(15, s.At(0, 0).m_stack);
        Give("Wood", 1);
        InventoryGrid grid = PlayerGrid();
        ItemDrop.ItemData wood = Held("Wood");
        // Dragging the box's whole stack onto the bag's Wood cell would swap the two, so the drop
        // is refused and the stack is untouched.
        Assert.False(grid.DropItem(s.Box, s.At(0, 0), 15, wood.m_gridPos));  // whole stack off the box onto wood
        Assert.Equal(15, s.At(0, 0).m_stack);
        Object.Destroy(grid.gameObject);
    }

    [Fact]
    public void TheFrostKilnsWindowStaysOpenToItsReach()
    {
        Station f = Place("piece_FrostKiln");
        f.Open();
        // The player stands 5 units from the frost kiln and the window stays open; at 6 units it
        // closes. Afterwards the window's close distance is back at 4.
        Me.transform.position = new Vector3(1.5f + 5f, 0f, 0f);
        Run(0.5f);
        Assert.True(Gui.IsContainerOpen());
        Me.transform.position = new Vector3(1.5f + 6f, 0f, 0f);
        Run(0.5f);
        Assert.False(Gui.IsContainerOpen());
        Run(0.2f);
        Assert.Equal(4f, Gui.m_autoCloseDistance);

        Station s = Place("smelter");
        s.Open();
        // At the same 5 units a smelter's window closes.
        Me.transform.position = new Vector3(1.5f + 5f, 0f, 0f);
        Run(0.5f);
        Assert.False(Gui.IsContainerOpen());
    }

    [Fact]
    public void ASavedSmeltersQueueFuelAndBarsMoveIntoTheBox()
    {
        // The ZDO mimics a saved smelter with 250.5 fuel, three queued ores and two copper waiting
        // to spawn. It is used for the next placed object.
        var zdo = new ZDO();
        zdo.Set(ZDOVars.s_fuel, 250.5f);
        zdo.Set(ZDOVars.s_queued, 3);
        zdo.Set("item0", "CopperOre"); zdo.Set("item1", "TinOre"); zdo.Set("item2", "CopperOre");
        zdo.Set(ZDOVars.s_spawnOre, "CopperOre");
        zdo.Set(ZDOVars.s_spawnAmount, 2);
        ZNetView.m_initZDO = zdo;
        Station s = Place("smelter");
        Run(0.3f);
        // Nothing moves in the first 0.3 seconds; by 0.8 seconds the queue, the whole fuel and the
        // pending bars are all in the box.
        Assert.Empty(s.Box.GetAllItems());
        Run(0.5f);
        Assert.Equal((2, 1, 200, 2), (s.Count("CopperOre", 0), s.Count("TinOre", 0), s.Count("Coal", 1), s.Count("Copper", 2)));
        // The 0.5 left over from the fuel stays in the ZDO, and the queue and spawn counts are
        // cleared.
        Assert.Equal((0.5f, 0, 0), (zdo.GetFloat(ZDOVars.s_fuel), zdo.GetInt(ZDOVars.s_queued), zdo.GetInt(ZDOVars.s_spawnAmount)));
        ItemDrop spilled = Object.FindObjectsOfType<ItemDrop>().Last();
        // Of the 250 whole coal, 200 fit the fuel row and the last 50 are spilled as one drop at
        // the smelter's output point.
        Assert.Equal(("Coal(Clone)", 50), (spilled.name, spilled.m_itemData.m_stack));
        Assert.Equal(s.Smelter.m_outputPoint.position.ToString(), spilled.transform.position.ToString());
    }
}
