// Stand-in for the game's content: the vanilla prefabs, items, recipes, sprites and UI that the
// plugin looks up by name, built as plain objects under an inactive "_Prefabs" holder so that
// they do not run. Art is blank: materials hold a colour, sprites and clips hold only a name.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds, on the first call to Load, a fixed set of item, station, chest, sound, recipe, player
/// and inventory-window objects under one inactive holder; later calls return at once without
/// adding duplicates. Each object made through Prefab is also appended to NetworkPrefabs, items go
/// to Items and crafting recipes to Recipes, and display names are written into
/// Localization.instance under their token keys. Items are created first because Convert, Cost and
/// Recipe find them by name with First, which throws if the name is not yet in Items. A station's
/// token comes from its name with underscores and "piece" removed and the rest lower-cased, so
/// "piece_FrostKiln" becomes "piece_frostkiln".
/// </summary>
public static class GameContent
{
    // What ZNetScene and ObjectDB are given by the game's scene.
    public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static GameObject PlayerPrefab, InventoryGuiPrefab;
    private static Transform _holder;

    public static void Load()
    {
        if (_holder != null) return;
        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        _holder = holder.transform;
        new Sprite { name = "firepit" };
        Words(("KEY_Use", "E"), ("piece_container_open", "Open"), ("msg_stackall", "Stacked"), ("msg_stackall_none", "Nothing to stack"));

        foreach (var (name, words, stack) in new[] {
            ("CopperOre", "Copper ore", 50), ("TinOre", "Tin ore", 50), ("CopperScrap", "Copper scrap", 50),
            ("IronScrap", "Scrap iron", 50), ("SilverOre", "Silver ore", 50), ("BlackMetalScrap", "Black metal scrap", 50),
            ("FlametalOreNew", "Flametal ore", 50), ("Copper", "Copper", 50), ("Tin", "Tin", 50), ("Iron", "Iron", 50),
            ("Silver", "Silver", 50), ("Bronze", "Bronze", 50), ("BlackMetal", "Black metal", 50), ("FlametalNew", "Flametal", 50),
            ("Coal", "Coal", 50), ("Wood", "Wood", 50), ("Stone", "Stone", 50), ("SurtlingCore", "Surtling core", 20),
            ("Softtissue", "Soft tissue", 50), ("Sap", "Sap", 50), ("Eitr", "Refined eitr", 50), ("Ice", "Ice", 50),
            ("FrostCrystal", "Frost crystal", 50), ("BronzeNails", "Bronze nails", 100) })
        {
            GameObject go = Prefab(name, typeof(ItemDrop));
            ItemDrop.ItemData data = go.GetComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            data.m_shared.m_maxStackSize = stack;
            data.m_dropPrefab = go;
            Words((name.ToLowerInvariant().Insert(0, "item_"), words));
            Items.Add(go);
        }

        GameObject sfxAdd = Sfx("sfx_smelter_add", 0.5f), sfxProduce = Sfx("sfx_smelter_produce", 1f);
        GameObject sfxKiln = Sfx("sfx_kiln_produce", 1.5f), sfxBubble = Sfx("sfx_cauldron_bubble", 2f);
        GameObject sfxDone = Sfx("sfx_cooking_done", 1f);
        Sfx("sfx_build_hammer_stone", 0.5f);

        Station("smelter", "Smelter", "Coal", 30f, 2, Convert(("CopperOre", "Copper"), ("TinOre", "Tin"), ("CopperScrap", "Copper"),
            ("IronScrap", "Iron"), ("SilverOre", "Silver")), sfxAdd, sfxProduce, animated: false, smoke: true, reach: 1f, ("Stone", 50), ("SurtlingCore", 5));
        Station("blastfurnace", "Blast furnace", "Coal", 30f, 2, Convert(("BlackMetalScrap", "BlackMetal"), ("FlametalOreNew", "FlametalNew")),
            sfxAdd, sfxProduce, animated: true, smoke: true, reach: 1.2f, ("Stone", 30), ("SurtlingCore", 5));
        Station("charcoal_kiln", "Charcoal kiln", null, 20f, 1, Convert(("Wood", "Coal")), sfxAdd, sfxKiln,
            animated: false, smoke: true, reach: 1f, ("Stone", 20), ("SurtlingCore", 5));
        Station("eitrrefinery", "Eitr refinery", "Sap", 40f, 1, Convert(("Softtissue", "Eitr")), sfxAdd, sfxProduce,
            animated: true, smoke: false, reach: 1.5f, ("BlackMetal", 20), ("SurtlingCore", 10));
        Station("piece_FrostKiln", "Frost kiln", "Ice", 20f, 2, Convert((null, "FrostCrystal")), sfxAdd, sfxKiln,
            animated: false, smoke: false, reach: 3f, ("Stone", 20), ("SurtlingCore", 3));

        GameObject chest = Prefab("piece_chest_wood", typeof(ZNetView), typeof(Container));
        Container box = chest.GetComponent<Container>();
        box.m_name = "$piece_chestwood";
        box.m_width = 5;
        box.m_bkg = new Sprite { name = "woodchest_bkg" };
        Words(("piece_chestwood", "Chest"));
        CraftingStation cauldron = Prefab("piece_cauldron", typeof(CraftingStation)).GetComponent<CraftingStation>();
        cauldron.m_name = "$piece_cauldron";
        cauldron.m_craftItemEffects = Effects(sfxBubble);
        Prefab("piece_cookingstation", typeof(CookingStation)).GetComponent<CookingStation>().m_doneEffect = Effects(sfxDone);
        CraftingStation forge = Prefab("forge", typeof(CraftingStation)).GetComponent<CraftingStation>();
        forge.m_name = "$piece_forge";
        Recipe("Recipe_Bronze", "Bronze", 1, forge, ("Copper", 2), ("Tin", 1));
        Recipe("Recipe_Bronze5", "Bronze", 5, forge, ("Copper", 10), ("Tin", 5));
        Recipe("Recipe_BronzeNails", "BronzeNails", 10, forge, ("Bronze", 1));

        PlayerPrefab = new GameObject("Player", typeof(Player));
        PlayerPrefab.transform.SetParent(_holder, false);
        InventoryGuiPrefab = BuildInventoryGui();
    }

    private static void Words(params (string Key, string Text)[] words)
    {
        foreach (var (key, text) in words) Localization.instance.m_translations[key] = text;
    }

    private static GameObject Item(string name) => Items.First(i => i.name == name);

    private static GameObject Prefab(string name, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(_holder, false);
        NetworkPrefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    private static EffectList Effects(GameObject prefab) =>
        new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };

    private static GameObject Sfx(string name, float clipLength)
    {
        GameObject go = Prefab(name, typeof(AudioSource), typeof(ZSFX), typeof(TimedDestruction));
        go.GetComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = name, length = clipLength } };
        Traverse.Create(go.GetComponent<TimedDestruction>()).Field("m_timeout").SetValue(clipLength + 1f);
        Traverse.Create(go.GetComponent<TimedDestruction>()).Field("m_triggerOnAwake").SetValue(true);
        return go;
    }

    private static List<Smelter.ItemConversion> Convert(params (string From, string To)[] pairs) =>
        pairs.Select(p => new Smelter.ItemConversion
        {
            m_from = p.From != null ? Item(p.From).GetComponent<ItemDrop>() : null,
            m_to = Item(p.To).GetComponent<ItemDrop>()
        }).ToList();

    private static Piece.Requirement[] Cost((string Item, int Amount)[] cost) =>
        cost.Select(c => new Piece.Requirement { m_resItem = Item(c.Item).GetComponent<ItemDrop>(), m_amount = c.Amount }).ToArray();

    private static void Recipe(string name, string item, int amount, CraftingStation station, params (string, int)[] cost) =>
        Recipes.Add(new Recipe { name = name, m_item = Item(item).GetComponent<ItemDrop>(), m_amount = amount, m_craftingStation = station, m_resources = Cost(cost) });

    private static Material Glow(string name, string property, Color color)
    {
        var m = new Material(new Shader { name = "Custom/Lit" }) { name = name };
        m.SetColor(property, color);
        m.EnableKeyword("_EMISSION");
        return m;
    }

    // A station: switches around it, a fire object (light, glowing mesh, particles, crackle loop),
    // smoke, animators where the game has them, effects and a build cost.
    private static void Station(string name, string words, string fuel, float secPerProduct, int fuelPerProduct,
        List<Smelter.ItemConversion> conversions, GameObject addSfx, GameObject produceSfx, bool animated, bool smoke, float reach,
        params (string, int)[] cost)
    {
        string token = "piece_" + name.Replace("_", "").Replace("piece", "").ToLowerInvariant();
        Words((token, words));
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Smelter));
        go.GetComponent<Piece>().m_name = "$" + token;
        go.GetComponent<Piece>().m_resources = Cost(cost);
        Smelter s = go.GetComponent<Smelter>();
        s.m_name = "$" + token;
        s.m_addOreSwitch = Child(go, "add_ore", new Vector3(reach, 1f, 0f), typeof(Switch), typeof(BoxCollider)).GetComponent<Switch>();
        s.m_addWoodSwitch = Child(go, "add_fuel", new Vector3(-reach, 1f, 0f), typeof(Switch), typeof(BoxCollider)).GetComponent<Switch>();
        s.m_emptyOreSwitch = Child(go, "empty_ore", new Vector3(0f, 1f, reach), typeof(Switch), typeof(BoxCollider)).GetComponent<Switch>();
        s.m_outputPoint = Child(go, "output", new Vector3(0f, 0.5f, 1.5f)).transform;
        s.m_disabledObject = Child(go, "_disabled", Vector3.zero);
        GameObject fire = Child(go, "_enabled", Vector3.zero);
        fire.SetActive(false);
        s.m_enabledObject = fire;
        Child(fire, "Point light", Vector3.up, typeof(Light), typeof(LightFlicker)).GetComponent<Light>().intensity = 2f;
        Child(fire, "fire_mesh", Vector3.zero, typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterials =
            new[] { Glow("fire_glow", "_EmissionColor", new Color(1f, 0.5f, 0.1f)) };
        Child(fire, "flames", Vector3.up, typeof(ParticleSystem), typeof(ParticleSystemRenderer)).GetComponent<ParticleSystem>().m_rateOverTime = 20f;
        Child(fire, "glow", Vector3.up, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        if (name.Contains("Kiln") || name.Contains("kiln"))
            Child(fire, "flare", Vector3.up, typeof(ParticleSystem), typeof(ParticleSystemRenderer)).GetComponent<ParticleSystemRenderer>().sharedMaterials =
                new[] { Glow("flare", "_TintColor", new Color(1f, 0.6f, 0.2f, 0.5f)) };
        GameObject loop = Child(fire, name == "eitrrefinery" ? "sfx_refinery_loop" : "sfx_fire_loop", Vector3.zero, typeof(AudioSource), typeof(ZSFX));
        loop.GetComponent<AudioSource>().loop = true;
        loop.GetComponent<ZSFX>().m_minVol = 0.6f;
        loop.GetComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = "fire_loop", length = 4f } };
        if (smoke) s.m_smokeSpawner = Child(go, "smoke", new Vector3(0f, 3f, 0f), typeof(SmokeSpawner)).GetComponent<SmokeSpawner>();
        if (animated)
        {
            Animator a = Child(go, "wheel", Vector3.zero, typeof(Animator)).GetComponent<Animator>();
            a.runtimeAnimatorController = new RuntimeAnimatorController
            {
                name = name + "_controller",
                animationClips = new[] { new AnimationClip { name = "spin", length = 2f } }
            };
            a.parameters = new[]
            {
                new AnimatorControllerParameter { name = "active", type = AnimatorControllerParameterType.Bool },
                new AnimatorControllerParameter { name = "activef", type = AnimatorControllerParameterType.Float }
            };
            s.m_animators = new[] { a };
        }
        s.m_fuelItem = fuel != null ? Item(fuel).GetComponent<ItemDrop>() : null;
        s.m_maxFuel = fuel != null ? 20 : 0;
        s.m_secPerProduct = secPerProduct;
        s.m_fuelPerProduct = fuelPerProduct;
        s.m_conversion = conversions;
        s.m_oreAddedEffects = Effects(addSfx);
        s.m_fuelAddedEffects = Effects(addSfx);
        s.m_produceEffects = Effects(produceSfx);
    }

    private static Button TextButton(GameObject panel, string name, string label, Vector2 at)
    {
        GameObject go = Child(panel, name, Vector3.zero, typeof(RectTransform), typeof(Image), typeof(Button));
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
        rt.sizeDelta = new Vector2(160f, 40f);
        rt.anchoredPosition = at;
        Child(go, "Text", Vector3.zero, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = label;
        return go.GetComponent<Button>();
    }

    // The inventory window's container panel: the grid, its name, Take All and Place Stacks.
    private static GameObject BuildInventoryGui()
    {
        var root = new GameObject("InventoryGui", typeof(RectTransform));
        root.transform.SetParent(_holder, false);
        GameObject panel = Child(root, "Container", Vector3.zero, typeof(RectTransform));
        GameObject grid = Child(panel, "ContainerGrid", Vector3.zero, typeof(RectTransform), typeof(InventoryGrid));
        grid.GetComponent<InventoryGrid>().m_gridRoot = (RectTransform)Child(grid, "Root", Vector3.zero, typeof(RectTransform)).transform;
        InventoryGui gui = root.AddComponent<InventoryGui>();
        gui.ContainerGrid = grid.GetComponent<InventoryGrid>();
        gui.m_containerName = Child(panel, "container_name", Vector3.zero, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        gui.m_takeAllButton = TextButton(panel, "TakeAll", "Take all", new Vector2(-90f, -30f));
        gui.m_stackAllButton = TextButton(panel, "StackAll", "Place stacks", new Vector2(-90f, -80f));
        return root;
    }
}
