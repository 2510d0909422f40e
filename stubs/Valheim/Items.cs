// Stand-in for the game's assembly (assembly_valheim, Valheim): items and what holds them - ItemDrop
// (ItemData, SharedData), Inventory, ObjectDB, Recipe, Piece, PieceTable, CraftingStation, Container,
// DropTable, StatusEffect, SE_Burning, SEMan, Skills, Vector2i.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>An item lying in the world (and, as a prefab, the definition of that item).</summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
            Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21,
            TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23
        }

        public enum AnimationState
        {
            Unarmed = 0, OneHanded = 1, TwoHandedClub = 2, Bow = 3, Shield = 4, Torch = 5, LeftTorch = 6,
            Atgeir = 7, TwoHandedAxe = 8, FishingRod = 9, Crossbow = 10, Knives = 11, Staves = 12, Greatsword = 13,
            MagicItem = 14, DualAxes = 15
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_durabilityDrain;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public string m_ammoType = "";
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_alwaysRotate;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_perfectBlockAdrenaline;
            public float m_blockAdrenaline;
            public StatusEffect m_attackStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public Vector2i m_gridPos;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy of the item data that shares its SharedData (as the game's MemberwiseClone).</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Bow || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs
                || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Hands;
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Torch || t == ItemType.Tool;
        }

        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public HitData.DamageTypes GetDamage() { HitData.DamageTypes d = m_shared.m_damages; d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1)); return d; }
        /// <summary>
        /// skillFactor is ignored in this stub, so block power depends only on quality, unlike the
        /// game, which raises block power with the blocking skill.
        /// </summary>
        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public float m_spawnTime;

    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();

    public void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnTime = Time.time;
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_stack, -1) >= 0) Load(); else Save();
    }

    public void OnDestroy() { s_instances.Remove(this); }

    public static void OnCreateNew(ItemDrop item)
    {
        item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
        item.Save();
    }

    public static void OnCreateNew(GameObject go)
    {
        ItemDrop item = go.GetComponent<ItemDrop>();
        if (item != null) OnCreateNew(item);
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(s_durability, m_itemData.m_durability);
        zdo.Set(s_variant, m_itemData.m_variant);
        zdo.Set(s_dataCount, m_itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = Mathf.Min(zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack), Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, 1);
        m_itemData.m_durability = zdo.GetFloat(s_durability, m_itemData.m_durability);
        m_itemData.m_variant = zdo.GetInt(s_variant, 0);
        int n = zdo.GetInt(s_dataCount, 0);
        m_itemData.m_customData = new Dictionary<string, string>();
        for (int i = 0; i < n; i++) m_itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize)); Save(); }

    public bool CanPickup(bool autoPickupDelay = true) => !autoPickupDelay || Time.time - m_spawnTime > 0.5f;

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character is Player p && p.Pickup(gameObject, true, false);
    public bool UseItem(Humanoid user, ItemData item) => false;

    /// <summary>Drops an item into the world as its own object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public void Changed() => m_onChanged?.Invoke();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var item in m_inventory)
            if ((isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name)
                && (quality < 0 || item.m_quality == quality)) return item;
        return null;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private int FreeStackSpace(string name, int quality)
    {
        int free = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality) free += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return free;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = FreeStackSpace(item.m_shared.m_name, item.m_quality) + GetEmptySlots() * max;
        return room >= stack;
    }

    /// <summary>Adds amount of the prefab's item, filling stacks then free slots.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !CanAddItem(drop.m_itemData, amount)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
            foreach (var have in m_inventory)
            {
                if (left <= 0) break;
                if (have.m_shared.m_name != item.m_shared.m_name || have.m_quality != item.m_quality) continue;
                int put = Mathf.Min(left, max - have.m_stack);
                if (put <= 0) continue;
                have.m_stack += put;
                left -= put;
            }
        bool first = true;
        while (left > 0 && FindEmptySlot(out Vector2i pos))
        {
            ItemDrop.ItemData stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Mathf.Min(left, max);
            stack.m_gridPos = pos;
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        Changed();
        return true;
    }

    /// <summary>
    /// quality, variant, crafterID, crafterName and pickedUp are ignored in this stub, unlike the
    /// game, which gives the new item that quality, variant and crafter; the item returned is the
    /// first one with the prefab's shared name, which can be an older stack rather than the one
    /// just added.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null || !AddItem(prefab, stack)) return null;
        return GetItem(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            var item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }
}

/// <summary>The item and status effect registry: prefabs by name and hash, recipes, terrain operations.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    [NonSerialized] public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    [NonSerialized] public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>Rebuilds the lookups by hash from the lists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        m_terrainOpsByHash.Clear();
        foreach (TerrainOp op in m_terrainOps)
            if (op != null) m_terrainOpsByHash[op.gameObject.name.GetStableHashCode()] = op;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;

    public bool TryGetTerrainOp(int hash, out TerrainOp op) => m_terrainOpsByHash.TryGetValue(hash, out op);

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

/// <summary>Something a character may attack that is not a character (a base of Piece).</summary>
public class StaticTarget : MonoBehaviour
{
}

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_noClipping;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public long m_creator;

    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public void OnDestroy() { s_allPieces.Remove(this); }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsPlacedByPlayer() => m_creator != 0L;

    /// <summary>The children tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
            if (t != transform && t.CompareTag("snappoint")) points.Add(t);
    }

    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece p in s_allPieces)
        {
            if (p == null || !p.gameObject.activeInHierarchy || Player.IsPlacementGhost(p.gameObject)) continue;
            if (Vector3.Distance(point, p.transform.position) > radius) continue;
            pieces?.Add(p);
            p.GetSnapPoints(points);
        }
    }

    public void DropResources()
    {
        foreach (Requirement r in m_resources)
        {
            if (r.m_resItem == null || !r.m_recover) continue;
            ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}

/// <summary>The hammer's build menu: prefabs sorted into categories, one selected.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    [NonSerialized] public List<List<Piece>> m_availablePieces = new List<List<Piece>>();
    [NonSerialized] public int m_selectedCategory;
    [NonSerialized] public Vector2Int[] m_selectedPiece = new Vector2Int[32];
    public const int c_columns = 15;

    /// <summary>The pieces the player may build (enabled, and known to the player or free), by
    /// category; categories past Piece.PieceCategory.Max (added by mods) get lists of their own.</summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        // player and hideUnavailable are ignored in this stub, unlike the game, which with
        // hideUnavailable leaves out pieces whose resources the player lacks.
        m_availablePieces.Clear();
        int categories = (int)Piece.PieceCategory.Max;
        foreach (GameObject go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && (int)p.m_category < 100) categories = Mathf.Max(categories, (int)p.m_category + 1);
        }
        for (int i = 0; i < categories; i++) m_availablePieces.Add(new List<Piece>());
        if (m_selectedPiece.Length < categories) Array.Resize(ref m_selectedPiece, categories);
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            if (!noPlacementCost && (knownRecipies == null || !knownRecipies.Contains(piece.m_name))) continue;
            int cat = (int)piece.m_category;
            if (cat < 0 || cat >= m_availablePieces.Count) cat = 0;
            m_availablePieces[cat].Add(piece);
        }
    }

    public bool GetPieceIndex(Piece p, out Vector2Int index, out int category)
    {
        for (int c = 0; c < m_availablePieces.Count; c++)
        {
            int i = m_availablePieces[c].IndexOf(p);
            if (i >= 0) { index = new Vector2Int(i % c_columns, i / c_columns); category = c; return true; }
        }
        index = Vector2Int.zero;
        category = 0;
        return false;
    }

    public void SetCategory(int index) => m_selectedCategory = Mathf.Clamp(index, 0, Mathf.Max(0, Mathf.Max(m_availablePieces.Count, (int)Piece.PieceCategory.Max) - 1));
    public void SetSelected(Vector2Int p)
    {
        if (m_selectedCategory >= m_selectedPiece.Length) Array.Resize(ref m_selectedPiece, m_selectedCategory + 1);
        m_selectedPiece[m_selectedCategory] = p;
    }

    public Piece GetSelectedPiece()
    {
        if (m_selectedCategory >= m_availablePieces.Count) return null;
        var list = m_availablePieces[m_selectedCategory];
        Vector2Int sel = m_selectedCategory < m_selectedPiece.Length ? m_selectedPiece[m_selectedCategory] : Vector2Int.zero;
        int i = sel.y * c_columns + sel.x;
        return i >= 0 && i < list.Count ? list[i] : null;
    }

    public GameObject GetSelectedPrefab() { Piece p = GetSelectedPiece(); return p != null ? p.gameObject : null; }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_allStations.Add(this);
    }

    public void OnDestroy() { m_allStations.Remove(this); }

    public int GetLevel(bool checkExtensions = true) => 1 + StationExtension.CountNear(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in m_allStations)
            if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild) return s;
        return null;
    }
}

/// <summary>A station's upgrade piece (anvils for the forge); each within range adds a level.</summary>
public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public void Awake() { if (GetComponent<ZNetView>() is ZNetView v && v.IsValid()) m_allExtensions.Add(this); }
    public void OnDestroy() { m_allExtensions.Remove(this); }

    public static int CountNear(CraftingStation station)
    {
        int n = 0;
        foreach (StationExtension e in m_allExtensions)
            if (e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == station.m_name
                && Vector3.Distance(e.transform.position, station.transform.position) < e.m_maxStationDistance) n++;
        return n;
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        // The inventory always starts empty here, unlike the game, which loads a container's items
        // from its saved network data.
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    public string GetHoverName() => m_name;
    /// <summary>
    /// Only refuses a held press and opens nothing, unlike the game, where interacting opens the
    /// container in the inventory screen.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>What something drops: each entry with a chance, an amount range and a weight.</summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable() { }

    public bool IsEmpty() => m_drops.Count == 0;

    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        foreach (var kv in GetDropListItems())
            for (int i = 0; i < kv.Value; i++) list.Add(kv.Key);
        return list;
    }

    public List<KeyValuePair<GameObject, int>> GetDropListItems()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        var pool = new List<DropData>(m_drops);
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (var d in pool) total += d.m_weight;
            float pick = UnityEngine.Random.Range(0f, total);
            int idx = 0;
            for (float acc = 0f; idx < pool.Count - 1; idx++) { acc += pool[idx].m_weight; if (pick <= acc) break; }
            DropData dd = pool[idx];
            if (dd.m_item != null)
                list.Add(new KeyValuePair<GameObject, int>(dd.m_item, Mathf.Max(1, UnityEngine.Random.Range(dd.m_stackMin, dd.m_stackMax + 1))));
            if (m_oneOfEach) pool.RemoveAt(idx);
        }
        return list;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    [NonSerialized] public Character m_character;
    [NonSerialized] public float m_time;
    [NonSerialized] public int m_nameHash;

    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    public StatusEffect Clone() { var se = (StatusEffect)MemberwiseClone(); se.m_time = 0f; return se; }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() { m_time = 0f; }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void Stop() { }
}

/// <summary>Burning: the fire damage a character took is dealt over the effect's time, once a second.</summary>
public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    [NonSerialized] public float m_timer;
    [NonSerialized] public float m_fireDamageLeft;
    [NonSerialized] public float m_fireDamagePerHit;

    public bool AddFireDamage(float damage)
    {
        int ticks = Mathf.Max(1, Mathf.CeilToInt(m_ttl / m_damageInterval));
        m_fireDamageLeft += damage;
        m_fireDamagePerHit = m_fireDamageLeft / ticks;
        m_time = 0f;
        return true;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_fireDamageLeft <= 0f) return;
        m_timer = 0f;
        float amount = Mathf.Min(m_fireDamagePerHit, m_fireDamageLeft);
        m_fireDamageLeft -= amount;
        var hit = new HitData();
        hit.m_point = m_character.GetCenterPoint();
        hit.m_damage.m_fire = amount;
        m_character.ApplyDamage(hit, true, false);
    }

    public override bool IsDone() => base.IsDone() || m_fireDamageLeft <= 0f;
}

/// <summary>A character's running status effects.</summary>
public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        StatusEffect source = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return source != null ? AddStatusEffect(source, resetTime) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        StatusEffect se = statusEffect.Clone();
        se.m_nameHash = statusEffect.NameHash();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            if (i >= m_statusEffects.Count) continue;
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }
}

/// <summary>A player's skill levels (0..100); each raise fills an accumulator up to the next level.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += (m_info != null ? m_info.m_increseStep : 1f) * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    [NonSerialized] public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    [NonSerialized] public Player m_player;

    public void Awake() { m_player = GetComponent<Player>(); }

    /// <summary>The definition of a skill the game knows (null for unknown types).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef d in m_skills) if (d.m_skill == type) return d;
        return null;
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill s)) return s;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        s = new Skill(def);
        m_skillData[skillType] = s;
        return s;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill s = GetSkill(skillType);
        if (s != null && s.Raise(factor) && m_player != null && m_player == Player.m_localPlayer)
            m_player.Message(MessageHud.MessageType.TopLeft, "Skill improved " + skillType + " (" + (int)s.m_level + ")");
    }

    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType)?.m_level ?? 0f;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;
}
