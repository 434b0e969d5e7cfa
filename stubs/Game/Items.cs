// Stand-in for the game's items and world objects: dropped items with their data and stacking,
// inventories, the item and status-effect database, recipes, build pieces, breakable props and the
// ward that guards access.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public sealed class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
        public sealed class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public Skills.SkillType m_skillType;
            public float m_upgradeChance = 1f;
            public float m_breakChance;
            public int m_successUpgradeSteps = 1;
            public bool m_useDurability = true;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public bool m_projectileToolTip = true;
            public Attack m_attack = new Attack();
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int s_dataCount = "dataCount".GetStableHashCode();
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        if (!m_itemData.m_dropPrefab) m_itemData.m_dropPrefab = PrefabOf(m_itemData);
        if (m_nview && m_nview.IsValid()) Load();
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) AutoStackItems();
    }

    /// <summary>The database prefab whose item shares this item's definition.</summary>
    private static GameObject PrefabOf(ItemData item) => item.m_dropPrefab ? item.m_dropPrefab :
        ObjectDB.instance?.m_items.FirstOrDefault(p => p && p.GetComponent<ItemDrop>() is { } drop && drop.m_itemData.m_shared == item.m_shared);

    /// <summary>Writes the stack, quality and custom data to the object data.</summary>
    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(s_dataCount, m_itemData.m_customData.Count);
        var index = 0;
        foreach (var pair in m_itemData.m_customData)
        {
            zdo.Set(("data_" + index).GetStableHashCode(), pair.Key);
            zdo.Set(("data__" + index++).GetStableHashCode(), pair.Value);
        }
    }

    private void Load()
    {
        var zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        for (var index = 0; index < zdo.GetInt(s_dataCount); index++)
            m_itemData.m_customData[zdo.GetString(("data_" + index).GetStableHashCode())] = zdo.GetString(("data__" + index).GetStableHashCode());
    }

    public bool RemoveOne()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        if (m_itemData.m_stack <= 1)
        {
            m_nview.Destroy();
            return true;
        }
        m_itemData.m_stack--;
        Save();
        return true;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var prefab = PrefabOf(item);
        if (!prefab) return null;
        var drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    /// <summary>Merges nearby stacks of the same item this peer owns into this one, while there is room.</summary>
    public void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize) return;
        foreach (ItemDrop other in s_instances.ToArray())
        {
            if (other == this || !other || !other.m_nview.IsOwner()) continue;
            if (other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name) continue;
            if (Vector3.Distance(other.transform.position, transform.position) > 4f) continue;
            var room = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (other.m_itemData.m_stack > room || other.m_itemData.m_quality != m_itemData.m_quality) continue;
            m_itemData.m_stack += other.m_itemData.m_stack;
            Save();
            other.m_nview.Destroy();
        }
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;
    public int m_width, m_height;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            if (amount <= 0) return;
            var taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) =>
        m_inventory.FirstOrDefault(item => item.m_shared.m_name == name && item.m_quality == quality &&
                                           item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize);

    private ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    private Vector2i FindEmptySlot()
    {
        for (var y = 0; y < m_height; y++)
            for (var x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>Fills free stacks of the same item first, then takes an empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                var free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                var moved = Math.Min(free.m_shared.m_maxStackSize - free.m_stack, item.m_stack);
                free.m_stack += moved;
                item.m_stack -= moved;
            }
            if (item.m_stack == 0) return true;
        }
        var slot = FindEmptySlot();
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>Puts the item in the given slot when it is empty, else onto a free stack of the same item.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            return true;
        }
        var free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
        if (free == null || free.m_stack + item.m_stack > free.m_shared.m_maxStackSize) return false;
        free.m_stack += item.m_stack;
        item.m_stack = 0;
        return true;
    }

    /// <summary>Moves amount of the item into slot (x, y): an empty slot, or a stack of the same item.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowStack)
    {
        amount = Math.Min(amount, item.m_stack);
        var existing = GetItemAt(x, y);
        if (existing != null)
        {
            if (!allowStack || !existing.IsSameType(item) || existing.m_quality != item.m_quality) return false;
            var moved = Math.Min(existing.m_shared.m_maxStackSize - existing.m_stack, amount);
            if (moved <= 0) return false;
            existing.m_stack += moved;
            item.m_stack -= moved;
            return true;
        }
        var copy = item.Clone();
        copy.m_stack = amount;
        copy.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(copy);
        item.m_stack -= amount;
        return true;
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item && item.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(effect => effect && effect.name.GetStableHashCode() == nameHash);
}

public sealed class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public sealed class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        /// <summary>Needed only to upgrade the item, not to craft it.</summary>
        public bool m_upgraderResource;
    }

    public string m_name = "";
    public string m_description = "";
    public string m_category = "";
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long creator) => m_nview.GetZDO().Set(ZDOVars.s_creator, creator);
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

public sealed class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public sealed class TreeBase : MonoBehaviour { }
public sealed class TreeLog : MonoBehaviour { }

/// <summary>A breakable thing with health in its object data; it is removed when that runs out.</summary>
public abstract class Breakable : MonoBehaviour
{
    public float m_health = 100f;
    protected ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    protected void Hurt(float amount)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        var health = zdo.GetFloat(ZDOVars.s_health, m_health) - amount;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
    }
}

public sealed class WearNTear : Breakable, IDestructible
{
    public void Damage(HitData hit) => Hurt(hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe);
}

public sealed class Destructible : Breakable, IDestructible
{
    public GameObject m_spawnWhenDamaged;
    public GameObject m_spawnWhenDestroyed;
    public void Damage(HitData hit) => Hurt(hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe);
}

public sealed class MineRock5 : Breakable, IDestructible
{
    public void Damage(HitData hit) => Hurt(hit.m_damage.m_pickaxe);
}

public sealed class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>False inside a ward whose builder is not the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // Unlike the game's ward, which lets in players on its permitted list and does not block
        // while it is switched off, every ward here whose creator is not the local player blocks;
        // flash and wardCheck are ignored. With no local player the id is 0L, so only wards whose
        // piece reports creator 0L, such as ones not placed by a player, let the point through.
        var player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !s_allAreas.Any(area => area && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius &&
                                       (!area.m_piece || area.m_piece.GetCreator() != player));
    }
}

/// <summary>The game's inventory window; mods open their containers beside it.</summary>
public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}
