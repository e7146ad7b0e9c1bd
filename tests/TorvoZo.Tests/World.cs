using System.Linq;
using TorvoZo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvoZo.Tests;

// The game as the example starts it, once for all tests; each test places its own station.
public static class World
{
    /// <summary>
    /// Starts the game once, before any test runs.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start() => Host.Start();

    public static Player Me => Player.m_localPlayer;
    public static InventoryGui Gui => InventoryGui.instance;
    public static Inventory Bag => Me.GetInventory();
    public static string Message => MessageHud.instance.m_lastMessage;

    /// <summary>
    /// Each test starts with the window closed, an empty bag and the player at the origin. By
    /// default the station is 1.5 m away.
    /// </summary>
    internal static Station Place(string prefab, float x = 1.5f)
    {
        Gui.CloseContainer();
        // The list is copied because `RemoveItem` changes it.
        foreach (ItemDrop.ItemData i in Bag.GetAllItems().ToArray()) Bag.RemoveItem(i);
        Me.transform.position = Vector3.zero;
        return new Station(Host.Place(prefab, new Vector3(x, 0f, 0f)));
    }

    public static void Give(string item, int amount) => Host.Give(item, amount);
    /// <summary>
    /// Returns the first stack of that item, and throws if there is none.
    /// </summary>
    public static ItemDrop.ItemData Held(string item) => Bag.GetAllItems().First(i => StationContainer.ItemName(i) == item);
    public static void Run(float seconds, float dt = 0.1f) => Engine.Run(seconds, dt);

    /// <summary>
    /// The old value is restored even if the body fails.
    /// </summary>
    public static void WithConfig<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, System.Action body)
    {
        T old = entry.Value;
        entry.Value = value;
        try { body(); }
        finally { entry.Value = old; }
    }

    // Runs frames until the condition holds, at most the given time.
    public static void RunUntil(System.Func<bool> done, float seconds)
    {
        // Steps 0.1 s at a time and stops early once the condition holds. The final assert reports
        // a timeout.
        for (float t = 0f; t < seconds && !done(); t += 0.1f) Engine.Frame(0.1f);
        Assert.True(done());
    }

    // The newest live instance of a prefab.
    public static T Newest<T>(string prefab) where T : Component =>
        Object.FindObjectsOfType<T>().LastOrDefault(c => c.name == prefab + "(Clone)");
    public static Transform Overlay => Gui.ContainerGrid.m_gridRoot.Find("EP_StationRows");
    public static string Status => Host.Status();

    // The player's side of the inventory window, where drags out of a box land.
    public static InventoryGrid PlayerGrid()
    {
        // The caller must destroy the returned object.
        var grid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        grid.m_gridRoot = (RectTransform)new GameObject("Root", typeof(RectTransform)).transform;
        grid.UpdateInventory(Bag);
        return grid;
    }
    public static Button Power => Host.PowerButton();
}

/// <summary>
/// A placed station together with its parts.
/// </summary>
internal class Station
{
    public readonly GameObject Go;
    public readonly StationContainer Sc;
    public readonly Smelter Smelter;
    public readonly Inventory Box;

    public Station(GameObject go)
    {
        Go = go;
        Sc = go.GetComponent<StationContainer>();
        Smelter = go.GetComponent<Smelter>();
        // `Box` is null when the object has no `Container`.
        Box = go.GetComponent<Container>()?.GetInventory();
    }

    // Closes the window first, as the player does before using another switch a moment later.
    public void Open(Switch sw = null)
    {
        World.Gui.CloseContainer();
        Engine.Run(1.1f);
        (sw ?? Smelter.m_emptyOreSwitch).Interact(World.Me, false, false);
        Engine.Run(0.2f);
    }

    // Opens the box, fills it with Place Stacks and lights it.
    public void Load(params (string Item, int Amount)[] items) => Load(null, items);

    public void Load(Switch sw, params (string Item, int Amount)[] items)
    {
        Open(sw);
        foreach (var (item, amount) in items) World.Give(item, amount);
        World.Gui.m_stackAllButton.Click();
    }

    // The refinery is filled through its two spots and lit from its main view.
    public void LoadRefinery(int tissue, int sap)
    {
        Load(Smelter.m_addOreSwitch, ("Softtissue", tissue));
        Load(Smelter.m_addWoodSwitch, ("Sap", sap));
        Open(Smelter.m_emptyOreSwitch);
    }

    public void Light()
    {
        // Lets frames run so the Power button matches the box before it is clicked.
        Engine.Run(0.2f);
        World.Power.Click();
    }

    public ZDO Zdo => Go.GetComponent<ZNetView>().GetZDO();

    // Lets a drag land on a cell of this box, as the window's grid does.
    public bool DropOn(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        // Points the window's grid at this box before the drop.
        World.Gui.ContainerGrid.UpdateInventory(Box);
        return World.Gui.ContainerGrid.DropItem(from, item, amount, new Vector2i(x, y));
    }

    public ItemDrop.ItemData At(int x, int y) => Box.GetItemAt(x, y);

    /// <summary>
    /// Row -1 counts every row.
    /// </summary>
    public int Count(string item, int row = -1) =>
        Box.GetAllItems().Where(i => StationContainer.ItemName(i) == item && (row < 0 || i.m_gridPos.y == row)).Sum(i => i.m_stack);
}
