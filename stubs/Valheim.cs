// Stand-in for the game Valheim's classes (assembly_valheim): a plain single-player host. Inventory
// does the real grid work; ZDOs hold values keyed as the game keys them; ZNet's clock follows the
// engine's time. Only what the plugin calls is here. The game's content is in ValheimContent.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>
    /// This stub hashes with a different formula from Valheim's GetStableHashCode. Keys stay
    /// consistent within this process but do not equal the game's values for the same strings.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_spawnOre = "SpawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    private T Get<T>(int hash, T fallback) => _values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    public float GetFloat(string name, float d = 0f) => Get(name.GetStableHashCode(), d);
    public float GetFloat(int hash, float d = 0f) => Get(hash, d);
    public int GetInt(string name, int d = 0) => Get(name.GetStableHashCode(), d);
    public int GetInt(int hash, int d = 0) => Get(hash, d);
    public long GetLong(string name, long d = 0L) => Get(name.GetStableHashCode(), d);
    public string GetString(string name, string d = "") => Get(name.GetStableHashCode(), d);
    public string GetString(int hash, string d = "") => Get(hash, d);
    public void Set(string name, float value) => _values[name.GetStableHashCode()] = value;
    public void Set(int hash, float value) => _values[hash] = value;
    public void Set(string name, int value) => _values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => _values[hash] = value;
    public void Set(string name, long value) => _values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => _values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => _values[hash] = value;
}

// Single player: every view is valid and owned here.
public class ZNetView : MonoBehaviour
{
    // The saved ZDO the next instance loads, as ZNetScene hands it over when it creates a saved object.
    public static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO();
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// Ownership is always reported and ClaimOwnership does nothing here. In Valheim, ownership
    /// belongs to one peer and ClaimOwnership takes it over.
    /// </summary>
    public bool IsOwner() => true;
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() { }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime s_worldStart = new DateTime(2026, 1, 1);
    private void Awake() => instance = this;
    /// <summary>
    /// Time here is the engine's Time.time added to a fixed start. Valheim's ZNet gives the world's
    /// synced network time, which also counts time while the game is closed.
    /// </summary>
    public DateTime GetTime() => s_worldStart.AddSeconds(Time.time);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Replaces each $token that has a translation; others stay as they are.
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string s) ? s : m.Value);
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool IsSameType(ItemData other) =>
            other != null && other.m_shared.m_name == m_shared.m_name && other.m_quality == m_quality;
    }

    public ItemData m_itemData = new ItemData();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    /// <summary>
    /// The name and background are ignored here, while Valheim's Inventory keeps them. This stub
    /// also raises no change callback when items are added or removed.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) => m_inventory.Where(i => name == null || i.m_shared.m_name == name).Sum(i => i.m_stack);

    private Vector2i? EmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    private int Room(ItemDrop.ItemData item)
    {
        int empty = m_width * m_height - m_inventory.Count;
        return empty * item.m_shared.m_maxStackSize +
            m_inventory.Where(i => i != item && i.IsSameType(item)).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack <= 0 ? item.m_stack : stack);

    // Tops up stacks of the same item, then puts the rest into the first empty cell.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData slot in m_inventory.ToArray())
        {
            if (item.m_stack <= 0) break;
            if (slot == item || !slot.IsSameType(item)) continue;
            int move = Math.Min(item.m_stack, slot.m_shared.m_maxStackSize - slot.m_stack);
            if (move <= 0) continue;
            slot.m_stack += move;
            item.m_stack -= move;
        }
        if (item.m_stack <= 0) return true;
        Vector2i? cell = EmptySlot();
        if (cell == null) return false;
        item.m_gridPos = cell.Value;
        m_inventory.Add(item);
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, false);

    // Puts amount of item at a cell, merging with what is there; the source item keeps the rest.
    private bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            item.m_stack -= amount;
            return true;
        }
        if (!at.IsSameType(item)) return false;
        int move = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
        if (move <= 0) return false;
        at.m_stack += move;
        item.m_stack -= move;
        return move == amount;
    }

    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        bool added = AddItem(item, amount, x, y, false);
        if (item.m_stack <= 0) fromInventory.RemoveItem(item);
        return added;
    }

    // Moves what the other inventory holds of the items this one already has.
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_equipped || !m_inventory.Any(i => i.IsSameType(item))) continue;
            int before = item.m_stack;
            if (AddItem(item)) fromInventory.RemoveItem(item);
            moved += before - Math.Max(0, item.m_stack);
        }
        if (message && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        return moved;
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    // One element a cell, 70 apart, laid out again when the inventory's size changes.
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        InventoryElement[] elements = m_gridRoot.GetComponentsInChildren<InventoryElement>(true);
        if (elements.Length == inventory.GetWidth() * inventory.GetHeight()) return;
        foreach (InventoryElement e in elements) Object.Destroy(e.gameObject);
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                var go = new GameObject("Element", typeof(RectTransform));
                var rt = (RectTransform)go.transform;
                rt.SetParent(m_gridRoot, false);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(64f, 64f);
                rt.anchoredPosition = new Vector2(35f + x * 70f, -35f - y * 70f);
                go.AddComponent<InventoryElement>().Position = new Vector2i(x, y);
            }
    }

    // A drag released on a cell: a whole stack onto another kind of item swaps the two.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && (!at.IsSameType(item) || at.m_shared.m_maxStackSize == 1) && item.m_stack == amount)
        {
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, at, at.m_stack, item.m_gridPos.x, item.m_gridPos.y);
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public TMP_Text m_containerName;
    public InventoryGrid ContainerGrid;
    public float m_autoCloseDistance = 4f;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateContainer(Player.m_localPlayer);
    }

    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            CloseContainer();
            return;
        }
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetHoverName());
        ContainerGrid.UpdateInventory(m_currentContainer.GetInventory());
    }

    public void Show(Container container) => m_currentContainer = container;
    public bool IsContainerOpen() => m_currentContainer != null;
    public void CloseContainer() => m_currentContainer = null;

    private void OnTakeAll()
    {
        if (m_currentContainer != null) Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    private void OnStackAll()
    {
        if (m_currentContainer != null) m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    // The message on screen now: the last one shown.
    public string m_lastMessage = "";
    private void Awake() => instance = this;
    /// <summary>
    /// This stub only stores the localized text of the last message; nothing is queued or drawn,
    /// unlike Valheim's MessageHud.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_lastMessage = Localization.instance.Localize(text);
}

public class Character : MonoBehaviour
{
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;
    public void EquipItem(ItemDrop.ItemData item) => item.m_equipped = true;

    // Drops amount of the item in front of the character.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0) return false;
        amount = Math.Min(amount, item.m_stack);
        item.m_equipped = false;
        inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(item, amount, transform.position + Vector3.forward, Quaternion.identity);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private void Awake() => m_localPlayer = this;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Amount and icon are dropped here, whereas Valheim's Player passes them on to MessageHud.
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Anyone can open the container here. Valheim's Container also checks access rights and
        // whether another player is using it.
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    // Writes the contents to the ZDO, one "name:stack:x:y" a cell.
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_items, string.Join(";", m_inventory.GetAllItems().Select(i =>
            (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + ":" + i.m_stack + ":" + i.m_gridPos.x + ":" + i.m_gridPos.y)));
    }
}

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
    public string GetHoverText() => m_onHover != null ? m_onHover() : "";
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Parent, scale and variant are ignored, so effects spawn unparented at full size. Valheim's
    /// EffectList applies them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

// What the game finds with a sphere test above the chimney: here the world says it.
public class SmokeSpawner : MonoBehaviour
{
    public bool m_blocked;
    public bool IsBlocked() => m_blocked;
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public Switch m_addOreSwitch, m_addWoodSwitch, m_emptyOreSwitch;
    public Transform m_outputPoint;
    public GameObject m_enabledObject, m_disabledObject, m_haveFuelObject, m_haveOreObject, m_noOreObject;
    public Animator[] m_animators = new Animator[0];
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10, m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_requiresRoof;
    public SmokeSpawner m_smokeSpawner;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
    private ZNetView m_nview;
    private bool m_haveRoof;
    private bool m_blockedSmoke;
    private float m_addedOreTime = -1000f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    // The stand-in's world has no roofs over the stations.
    private void UpdateRoof() => m_haveRoof = false;
    private void UpdateSmoke() => m_blockedSmoke = m_smokeSpawner != null && m_smokeSpawner.IsBlocked();
    private bool CanProcess() => (!m_requiresRoof || m_haveRoof) && !m_blockedSmoke;

    public bool IsActive()
    {
        ZDO zdo = m_nview.GetZDO();
        return (m_maxFuel == 0 || zdo.GetFloat(ZDOVars.s_fuel) > 0f) && zdo.GetInt(ZDOVars.s_queued) > 0 && CanProcess();
    }

    private void UpdateState()
    {
        bool active = IsActive();
        m_enabledObject.SetActive(active);
        if (m_disabledObject != null) m_disabledObject.SetActive(!active);
        foreach (Animator a in m_animators)
        {
            a.SetBool("active", active);
            a.SetFloat("activef", active ? 1f : 0f);
        }
    }

    // The game's own smelting from the ZDO queue: one product every m_secPerProduct, dropped in front.
    private void UpdateSmelter()
    {
        if (!m_nview.IsValid()) return;
        UpdateRoof();
        UpdateSmoke();
        UpdateState();
        ZDO zdo = m_nview.GetZDO();
        if (!IsActive()) return;
        // Each call adds exactly one second. Valheim's smelter measures the world time elapsed
        // since its last update, so time that passes while the station is unloaded counts there
        // but not in this stub.
        float timer = zdo.GetFloat(ZDOVars.s_bakeTimer) + 1f;
        zdo.Set(ZDOVars.s_bakeTimer, timer < m_secPerProduct ? timer : 0f);
        if (timer < m_secPerProduct) return;
        int queued = zdo.GetInt(ZDOVars.s_queued);
        ItemConversion conv = m_conversion.FirstOrDefault(c => c.m_from == null || c.m_from.name == zdo.GetString("item0"));
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set(ZDOVars.s_queued, queued - 1);
        // One whole fuel unit is used per product and m_fuelPerProduct plays no part here. In
        // Valheim, fuel use follows m_fuelPerProduct.
        if (m_maxFuel > 0) zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel) - 1f);
        if (conv != null) ItemDrop.DropItem(conv.m_to.m_itemData, 1, m_outputPoint.position, Quaternion.identity);
        m_produceEffects.Create(transform.position, transform.rotation);
    }
}

public class CookingStation : MonoBehaviour
{
    public EffectList m_doneEffect = new EffectList();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
}

// Scales its light around a base intensity with a small flicker.
public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    private Light m_light;
    private float m_baseIntensity = 1f;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_baseIntensity = m_light.intensity;
    }

    private void Update() => m_light.intensity = m_baseIntensity * (1f + m_flickerIntensity * Mathf.Sin(Time.time * m_flickerSpeed));
}

// A sound effect: plays its first clip at the middle of its pitch and volume ranges, with fades.
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
    public float m_fadeInDuration, m_fadeOutDuration, m_fadeOutDelay;
    public bool m_fadeOutOnAwake;
    private float m_volumeModifier = 1f;
    private AudioSource m_audioSource;
    private float m_baseVol, m_age;

    private void Start()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_audioClips.Length > 0) m_audioSource.clip = m_audioClips[0];
        m_audioSource.pitch = (m_minPitch + m_maxPitch) * 0.5f;
        m_baseVol = (m_minVol + m_maxVol) * 0.5f;
        m_audioSource.volume = m_baseVol * m_volumeModifier;
        m_audioSource.Play();
    }

    private void Update()
    {
        m_age += Time.deltaTime;
        float fade = m_fadeInDuration > 0f ? Mathf.Clamp01(m_age / m_fadeInDuration) : 1f;
        if (m_fadeOutOnAwake && m_age > m_fadeOutDelay)
            fade *= 1f - Mathf.Clamp01((m_age - m_fadeOutDelay) / Mathf.Max(0.01f, m_fadeOutDuration));
        m_audioSource.volume = m_baseVol * m_volumeModifier * fade;
    }
}

public class TimedDestruction : MonoBehaviour
{
    [SerializeField] private float m_timeout = 1f;
    [SerializeField] private bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake) Invoke(nameof(DestroyNow), m_timeout);
    }

    public void DestroyNow() => Object.Destroy(gameObject);
}
