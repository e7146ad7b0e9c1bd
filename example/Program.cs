/*
 * Runs a scripted session of the plugin and prints what a player would see at each step.
 * Host.Start must run first: it loads the content and both plugins, builds the game root whose
 * Awake calls set ZNetScene.instance, ObjectDB.instance and MessageHud.instance, and spawns the
 * inventory window and the player. Place, Give, Contents, Status and PowerButton all read those
 * instances. Main then places each station, stocks the player and opens the smelter's box. After
 * that it stacks into the box, turns the smelter on, lets time pass and takes the output back.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using TorvoZo;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// What BepInEx and the game do before a player plays: load the plugins, wake the world, place the stations.
public static class Host
{
    /// <summary>
    /// Main treats index 0 as the smelter, so the smelter must stay first.
    /// </summary>
    public static readonly string[] Stations = { "smelter", "blastfurnace", "charcoal_kiln", "eitrrefinery", "piece_FrostKiln" };

    public static void Start()
    {
        GameContent.Load();
        Chainloader.LoadPlugin(typeof(Jotunn.Main));
        Chainloader.LoadPlugin(typeof(Plugin));

        var game = new GameObject("_GameMain");
        // The root stays inactive while its components are added, so Unity holds back their Awake
        // until SetActive(true). By then ZNetScene's prefabs and ObjectDB's items and recipes are
        // already filled in.
        game.SetActive(false);
        game.AddComponent<ZNet>();
        game.AddComponent<ZNetScene>().m_prefabs.AddRange(GameContent.NetworkPrefabs);
        ObjectDB db = game.AddComponent<ObjectDB>();
        db.m_items.AddRange(GameContent.Items);
        db.m_recipes.AddRange(GameContent.Recipes);
        game.AddComponent<MessageHud>();
        game.SetActive(true);
        Object.Instantiate(GameContent.InventoryGuiPrefab);
        Object.Instantiate(GameContent.PlayerPrefab, Vector3.zero, Quaternion.identity);
        Engine.Frame(0.1f);
    }

    public static GameObject Place(string prefab, Vector3 at)
    {
        GameObject station = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        Engine.Frame(0.1f);
        return station;
    }

    // Puts items in the player's inventory, as picking them up does.
    public static void Give(string item, int amount)
    {
        // Clone copies the prefab's item data shallowly, so the shared data stays common while the
        // stack set here belongs to the copy alone.
        ItemDrop drop = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
        ItemDrop.ItemData data = drop.m_itemData.Clone();
        data.m_stack = amount;
        Player.m_localPlayer.GetInventory().AddItem(data);
    }

    /// <summary>
    /// Each item prints as its localized name, "x" and its stack, then its cell, e.g. "x5 @(0,0)"
    /// for five in the top-left cell. An empty inventory gives an empty string.
    /// </summary>
    public static string Contents(Inventory inv) =>
        string.Join(", ", inv.GetAllItems().Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} x{i.m_stack} @({i.m_gridPos.x},{i.m_gridPos.y})"));

    /// <summary>
    /// The null-conditional chain gives null instead of throwing until the plugin's overlay, with
    /// its status text, exists under the container grid.
    /// </summary>
    public static string Status() =>
        InventoryGui.instance.ContainerGrid.m_gridRoot.Find("EP_StationRows")?.Find("EP_Status")?.GetComponent<TextMeshProUGUI>().text;

    /// <summary>
    /// Gives null while no power button sits beside Take All, and Label passes that null on as the
    /// label.
    /// </summary>
    public static Button PowerButton() =>
        InventoryGui.instance.m_takeAllButton.transform.parent.Find("EP_PowerButton")?.GetComponent<Button>();
}

public static class Program
{
    public static void Main()
    {
        Host.Start();
        // Station i goes on a circle of radius 2 at an angle of i radians. For example, 0 gives
        // (2, 0, 0) and 1 gives about (1.08, 0, 1.68), so every station is within the window's
        // auto-close distance of 4 from the player at the origin.
        GameObject[] placed = Host.Stations.Select((s, i) => Host.Place(s, new Vector3(2f * Mathf.Cos(i), 0f, 2f * Mathf.Sin(i)))).ToArray();
        Console.WriteLine("Placed: " + string.Join(", ", placed.Select(p => p.name)));

        Host.Give("CopperOre", 5);
        Host.Give("Coal", 20);
        Player player = Player.m_localPlayer;
        InventoryGui gui = InventoryGui.instance;
        Smelter smelter = placed[0].GetComponent<Smelter>();
        Console.WriteLine("Player: " + Host.Contents(player.GetInventory()));
        Console.WriteLine("Hover: " + smelter.m_addOreSwitch.GetHoverText().Replace("\n", " | "));
        // Passing hold as false makes this a single press. The window name is read only after
        // Engine.Run, because InventoryGui writes m_containerName in its Update while a container
        // is open.
        smelter.m_addOreSwitch.Interact(player, false, false);
        Engine.Run(0.2f);
        Console.WriteLine("Window: " + gui.m_containerName.text + ", status \"" + Host.Status() + "\", button " + Label());

        // The click runs InventoryGui's stack-all handler, which moves only items the box already
        // holds. It reports through Player.Message, so m_lastMessage carries the result.
        gui.m_stackAllButton.Click();
        Engine.Frame(0.1f);
        Inventory box = placed[0].GetComponent<Container>().GetInventory();
        Console.WriteLine("Place Stacks: \"" + MessageHud.instance.m_lastMessage + "\"; box: " + Host.Contents(box));
        Console.WriteLine("Status \"" + Host.Status() + "\", button " + Label());

        Host.PowerButton().Click();
        Engine.Run(5f);
        Light light = smelter.m_enabledObject.GetComponentInChildren<Light>();
        Transform overlay = gui.ContainerGrid.m_gridRoot.Find("EP_StationRows");
        Image heat = overlay.Find("EP_Heat").GetComponent<Image>();
        // Groups the overlay's children by name, so repeated rows print as one entry with a count,
        // e.g. "EP_Status x1".
        Console.WriteLine("Overlay: " + string.Join(", ", overlay.Cast<Transform>().GroupBy(t => t.name).Select(g => g.Key + " x" + g.Count())));
        Console.WriteLine($"After Light: button {Label()}, Take All usable {gui.m_takeAllButton.interactable}, fire on {smelter.m_enabledObject.activeSelf}, " +
            $"light {light.intensity:F2}, heat plane {heat.color}, flames {smelter.m_enabledObject.GetComponentInChildren<ParticleSystem>().emission.rateOverTimeMultiplier:F1}/s, " +
            $"crackle volume {smelter.m_enabledObject.GetComponentInChildren<AudioSource>().volume:F2}");
        // Together with the 5 s above, this gives the 155 s that the next line prints.
        Engine.Run(150f);
        Console.WriteLine("After 155 s: box: " + Host.Contents(box));
        // Moves the box's first item straight to the player, as a quick move does. Indexing [0]
        // throws if the box is empty.
        player.GetInventory().MoveItemToThis(box, box.GetAllItems()[0]);
        Console.WriteLine("Quick move while hot: \"" + MessageHud.instance.m_lastMessage + "\", Take All usable " + gui.m_takeAllButton.interactable);
        // The light and heat plane fetched earlier are read again after these 25 s, so the next
        // prints show whether the station has cooled.
        Engine.Run(25f);
        gui.m_takeAllButton.Click();
        Engine.Frame(0.1f);
        Console.WriteLine($"Cooled: light {light.intensity:F2}, heat plane {heat.color}");
        Console.WriteLine("Take All: box: [" + Host.Contents(box) + "]; player: " + Host.Contents(player.GetInventory()));
    }

    /// <summary>
    /// Gives null when the power button is absent.
    /// </summary>
    private static string Label() => Host.PowerButton()?.GetComponentInChildren<TMP_Text>().text;
}
