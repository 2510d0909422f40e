// Stand-in for the game's assembly (assembly_valheim, Valheim): the game's own content that the mod
// names - items, weapons and their projectiles and explosions, pieces and the hammer's build menu,
// creatures, rocks and trees, terrain operations, effects, status effects, recipes and locations.
// Each is a plain object with the components and fields the mod reads, built from tables below and
// kept under the inactive prefab holder.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

/// <summary>Removes its object after m_timeout seconds (effects).</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 2f;
    public bool m_triggerOnAwake = true;
    public void Awake() { if (m_triggerOnAwake) Invoke("DestroyNow", m_timeout); }
    public void DestroyNow()
    {
        ZNetView v = GetComponent<ZNetView>();
        if (v != null && v.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public static class StandInPrefabs
{
    public static Transform Holder;
    /// <summary>Every prefab with a ZNetView (ZNetScene.m_prefabs).</summary>
    public static readonly List<GameObject> NetPrefabs = new List<GameObject>();
    /// <summary>Prefabs without a ZNetView that ZNetScene still knows by name (effects, terrain operations).</summary>
    public static readonly List<GameObject> OtherPrefabs = new List<GameObject>();
    /// <summary>The item prefabs (ObjectDB.m_items).</summary>
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    public static readonly List<TerrainOp> TerrainOps = new List<TerrainOp>();
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();
    public static readonly Dictionary<string, GameObject> ByName = new Dictionary<string, GameObject>();
    public static GameObject PlayerPrefab;
    public static GameObject LocationProxyPrefab;
    public static PieceTable HammerTable;
    public static SpawnSystem.SpawnSystemList SpawnList = new SpawnSystem.SpawnSystemList();

    static Mesh s_cube;
    static Material s_material;
    /// <summary>
    /// LayerMask.NameToLayer gives -1 for a layer the project does not define, so any such name
    /// falls back to layer 0 (Default) here rather than to the game's own layer.
    /// </summary>
    static int L(string layer) => Mathf.Max(0, LayerMask.NameToLayer(layer));

    public static GameObject Get(string name) => ByName.TryGetValue(name, out GameObject go) ? go : null;

    // --- plumbing ---------------------------------------------------------------------------------

    static GameObject New(string name, Transform parent, string layer = "Default")
    {
        var go = new GameObject(name);
        go.layer = L(layer);
        go.transform.SetParent(parent, false);
        return go;
    }

    static GameObject Prefab(string name, string layer, bool net = true, bool persistent = true)
    {
        GameObject go = New(name, Holder, layer);
        if (net)
        {
            ZNetView v = go.AddComponent<ZNetView>();
            v.m_persistent = persistent;
            NetPrefabs.Add(go);
        }
        else OtherPrefabs.Add(go);
        ByName[name] = go;
        return go;
    }

    static GameObject Model(Transform parent, string name, Vector3 localPos, Vector3 scale, string layer = null)
    {
        GameObject m = New(name, parent, layer ?? LayerMask.LayerToName(parent.gameObject.layer));
        m.transform.localPosition = localPos;
        m.transform.localScale = scale;
        m.AddComponent<MeshFilter>().sharedMesh = s_cube;
        m.AddComponent<MeshRenderer>().sharedMaterial = s_material;
        return m;
    }

    static BoxCollider Box(GameObject go, Vector3 size, Vector3 center)
    {
        var b = go.AddComponent<BoxCollider>();
        b.size = size;
        b.center = center;
        return b;
    }

    static Sprite Icon(string name)
    {
        // Every icon is an untouched 4x4 texture named after its prefab or skill, with none of the
        // game's artwork.
        var tex = new Texture2D(4, 4);
        Sprite s = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    static HitData.DamageModifiers OnlyTakes(bool chop, bool pickaxe, bool other)
    {
        var n = HitData.DamageModifier.Normal;
        var x = HitData.DamageModifier.Immune;
        return new HitData.DamageModifiers
        {
            m_blunt = other ? n : x, m_slash = other ? n : x, m_pierce = other ? n : x, m_fire = other ? n : x,
            m_frost = other ? n : x, m_lightning = other ? n : x, m_poison = other ? n : x, m_spirit = other ? n : x,
            m_chop = chop ? n : HitData.DamageModifier.Ignore, m_pickaxe = pickaxe ? n : HitData.DamageModifier.Ignore,
        };
    }

    // --- the build -----------------------------------------------------------------------------------

    public static void Build(Transform holder)
    {
        Holder = holder;
        // The cube mesh gets bounds but no vertices or triangles, so every model built from it
        // renders nothing, unlike the game's prefabs, which carry real meshes.
        s_cube = new Mesh { name = "Cube" };
        s_cube.bounds = new Bounds(Vector3.zero, Vector3.one);
        s_material = new Material(Shader.Find("Standard")) { name = "StandIn" };

        BuildStatusEffects();
        BuildEffects();
        BuildTerrainOps();
        BuildProjectilesAndExplosions();
        BuildItems();
        BuildPieces();
        BuildWorldObjects();
        BuildCreatures();
        BuildPlayer();
        BuildRecipes();
        BuildLocations();
    }

    static void BuildStatusEffects()
    {
        var burning = ScriptableObject.CreateInstance<SE_Burning>();
        burning.name = "Burning"; burning.m_name = "Burning"; burning.m_ttl = 5f;
        var wet = ScriptableObject.CreateInstance<StatusEffect>();
        wet.name = "Wet"; wet.m_name = "Wet"; wet.m_ttl = 120f;
        var rested = ScriptableObject.CreateInstance<StatusEffect>();
        rested.name = "Rested"; rested.m_name = "Rested"; rested.m_ttl = 480f;
        StatusEffects.AddRange(new[] { burning, wet, rested });
    }

    /// <summary>Visual and sound effects: a particle system (or a sound) that goes away after a while.</summary>
    static void BuildEffects()
    {
        string[] vfx = { "vfx_torch_hit", "vfx_arbalest_fire", "fx_turret_fire", "vfx_sledge_iron_hit", "vfx_RockHit", "vfx_HitSparks",
            "vfx_Place_wood", "vfx_FireAddFuel", "vfx_oozebomb_explosion", "vfx_bombdynamite_explosion" };
        string[] sfx = { "sfx_arbalest_fire", "sfx_sledge_iron_hit", "sfx_FireAddFuel", "sfx_rock_hit", "sfx_bomb_explode", "sfx_build_hammer_wood" };
        foreach (string n in vfx)
        {
            GameObject go = Prefab(n, "Default", net: false);
            go.AddComponent<ParticleSystem>();
            go.AddComponent<ParticleSystemRenderer>();
            go.AddComponent<TimedDestruction>().m_timeout = 2f;
        }
        foreach (string n in sfx)
        {
            GameObject go = Prefab(n, "Default", net: false);
            go.AddComponent<AudioSource>();
            go.AddComponent<ZSFX>();
            go.AddComponent<TimedDestruction>().m_timeout = 2f;
        }
    }

    static TerrainOp Op(string name, Action<TerrainOp.Settings> set)
    {
        GameObject go = Prefab(name, "Default", net: false);
        TerrainOp op = go.AddComponent<TerrainOp>();
        set(op.m_settings);
        return op;
    }

    static void BuildTerrainOps()
    {
        TerrainOps.Add(Op("digg_v2", s => { s.m_level = false; s.m_raise = true; s.m_raiseDelta = -0.5f; s.m_raiseRadius = 1.5f; s.m_square = false; s.m_smooth = true; s.m_smoothRadius = 2f; }));
        TerrainOps.Add(Op("raise_v2", s => { s.m_raise = true; s.m_raiseDelta = 0.5f; s.m_raiseRadius = 1.5f; s.m_square = false; }));
        TerrainOps.Add(Op("path_v2", s => { s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = 1.5f; }));
        TerrainOps.Add(Op("paved_road_v2", s => { s.m_paintType = TerrainModifier.PaintType.Paved; s.m_paintRadius = 1.5f; }));
        TerrainOps.Add(Op("mud_road_v2", s => { s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = 1.5f; }));
        TerrainOps.Add(Op("cultivate_v2", s => { s.m_paintType = TerrainModifier.PaintType.Cultivate; s.m_paintRadius = 1.5f; }));
        TerrainOps.Add(Op("digg_bombdynamite", s => { s.m_raise = true; s.m_raiseDelta = -2f; s.m_raiseRadius = 3f; s.m_square = false; s.m_smooth = true; s.m_smoothRadius = 4f; s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = 4f; }));
    }

    static GameObject MakeProjectile(string name, float gravity, float ttl, GameObject spawnOnHit)
    {
        GameObject go = Prefab(name, "Default", net: true, persistent: false);
        Projectile p = go.AddComponent<Projectile>();
        p.m_gravity = gravity;
        p.m_ttl = ttl;
        p.m_spawnOnHit = spawnOnHit;
        p.m_visual = Model(go.transform, "visual", Vector3.zero, new Vector3(0.1f, 0.1f, 0.4f));
        go.AddComponent<ZSyncTransform>();
        return go;
    }

    static GameObject MakeExplosion(string name, float radius, HitData.DamageTypes damage, int toolTier, bool dig)
    {
        GameObject go = Prefab(name, "Default", net: true, persistent: false);
        Aoe aoe = go.AddComponent<Aoe>();
        aoe.m_radius = radius;
        aoe.m_damage = damage;
        aoe.m_toolTier = toolTier;
        aoe.m_useAttackSettings = false;
        aoe.m_ttl = 0.5f;
        aoe.m_hitInterval = -1f;
        aoe.m_hitOwner = true;
        aoe.m_hitFriendly = true;
        aoe.m_attackForce = 20f;
        GameObject fx = New("particles", go.transform);
        fx.AddComponent<ParticleSystem>();
        fx.AddComponent<ParticleSystemRenderer>();
        go.AddComponent<AudioSource>();
        if (dig)
        {
            GameObject d = New("digg", go.transform);
            TerrainOp op = d.AddComponent<TerrainOp>();
            op.m_settings.m_raise = true; op.m_settings.m_raiseDelta = -1.5f; op.m_settings.m_raiseRadius = 2.5f; op.m_settings.m_square = false;
        }
        return go;
    }

    static void BuildProjectilesAndExplosions()
    {
        GameObject ooze = MakeExplosion("oozebomb_explosion", 3f, new HitData.DamageTypes { m_blunt = 10f, m_poison = 40f }, 0, false);
        GameObject bile = MakeExplosion("bilebomb_explosion", 4f, new HitData.DamageTypes { m_blunt = 20f, m_fire = 60f }, 0, false);
        MakeExplosion("bombdynamite_explosion", 4f, new HitData.DamageTypes { m_blunt = 100f, m_pickaxe = 150f, m_fire = 20f }, 4, true);
        MakeProjectile("oozebomb_projectile", 10f, 10f, ooze);
        MakeProjectile("bilebomb_projectile", 10f, 10f, bile);
        GameObject arrow = MakeProjectile("bow_projectile", 5f, 10f, null);
        arrow.GetComponent<Projectile>().m_stayAfterHitStatic = true;
        arrow.GetComponent<Projectile>().m_stayTTL = 5f;
        GameObject bolt = MakeProjectile("arbalest_projectile_bolt_iron", 2f, 10f, null);
        bolt.GetComponent<Projectile>().m_stayAfterHitStatic = true;
        bolt.GetComponent<Projectile>().m_stayTTL = 5f;
    }

    /// <summary>An item prefab: ItemDrop with its shared data, a body, a collider, its hand model
    /// ("attach") and the sparkle every dropped item shows.</summary>
    static GameObject Item(string prefab, string name, ItemType type, int stack, float weight, Action<ItemDrop.ItemData.SharedData> setup = null)
    {
        GameObject go = Prefab(prefab, "item", net: true);
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = Mathf.Max(0.1f, weight);
        Box(go, new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0f, 0.15f, 0f));
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>();
        Model(go.transform, "model", new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f));
        GameObject attach = New("attach", go.transform);
        Model(attach.transform, "mesh", Vector3.zero, new Vector3(0.1f, 0.1f, 0.5f));
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = name;
        s.m_description = name + ".";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_icons = new[] { Icon(prefab) };
        s.m_skillType = SkillType.None;
        s.m_attack = new Attack();
        s.m_secondaryAttack = new Attack();
        setup?.Invoke(s);
        Items.Add(go);
        return go;
    }

    static Attack Melee(string animation, float range, float stamina, Attack.AttackType type = Attack.AttackType.Horizontal) =>
        new Attack { m_attackType = type, m_attackAnimation = animation, m_attackRange = range, m_attackStamina = stamina, m_attackHeight = 1f };

    static Attack Ranged(string animation, GameObject projectile, float velocity, float stamina) =>
        new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackAnimation = animation, m_attackProjectile = projectile,
            m_projectileVel = velocity, m_projectileVelMin = velocity * 0.5f, m_projectileAccuracy = 1f, m_projectileAccuracyMin = 10f,
            m_attackStamina = stamina, m_attackHeight = 1.5f, m_attackRange = 0.6f,
        };

    static void BuildItems()
    {
        // materials: prefab, name, weight, stack
        var materials = new (string, string, float, int)[]
        {
            ("Wood", "$item_wood", 2f, 50), ("FineWood", "Fine wood", 2f, 50), ("Blackwood", "Ashwood", 2f, 50), ("YggdrasilWood", "Yggdrasil wood", 2f, 50),
            ("Stone", "Stone", 2f, 50), ("Flint", "Flint", 1f, 50), ("Resin", "Resin", 0.3f, 100), ("Coal", "Coal", 2f, 50),
            ("SulfurStone", "Sulfur", 1f, 50), ("Obsidian", "Obsidian", 2f, 50), ("Grausten", "Grausten", 2f, 50), ("BlackMarble", "Black marble", 2f, 50),
            ("Copper", "Copper", 1f, 30), ("CopperOre", "Copper ore", 10f, 30), ("Tin", "Tin", 1f, 30), ("TinOre", "Tin ore", 10f, 30),
            ("Bronze", "Bronze", 1f, 30), ("Iron", "Iron", 1f, 30), ("IronScrap", "Scrap iron", 10f, 30), ("Silver", "Silver", 1f, 30),
            ("BlackMetal", "Black metal", 1f, 30), ("FlametalNew", "Flametal", 1f, 30), ("Chain", "Chain", 1f, 10),
            ("LeatherScraps", "Leather scraps", 0.5f, 50), ("DeerHide", "Deer hide", 1f, 50), ("LoxPelt", "Lox pelt", 1f, 20), ("SealHide", "Seal hide", 1f, 20),
            ("Feathers", "Feathers", 0.1f, 50), ("BoneFragments", "Bone fragments", 0.5f, 50), ("Ooze", "Ooze", 0.5f, 50),
            ("Entrails", "Entrails", 0.5f, 50), ("GreydwarfEye", "Greydwarf eye", 0.2f, 50), ("RawMeat", "Boar meat", 1f, 20),
            ("TrophyGreydwarf", "Greydwarf trophy", 1f, 20), ("Guck", "Guck", 1f, 50), ("AsksvinHide", "Asksvin hide", 1f, 50),
        };
        foreach (var (prefab, name, weight, stack) in materials)
            Item(prefab, name, ItemType.Material, stack, weight);

        Item("KnifeFlint", "Flint knife", ItemType.OneHandedWeapon, 1, 0.3f, s =>
        {
            s.m_skillType = SkillType.Knives; s.m_damages = new HitData.DamageTypes { m_slash = 8f, m_pierce = 8f }; s.m_attackForce = 10f;
            s.m_attack = Melee("knife_stab", 1.8f, 5f); s.m_secondaryAttack = Melee("knife_secondary", 1.8f, 10f);
            s.m_animationState = ItemDrop.ItemData.AnimationState.Knives; s.m_useDurability = true; s.m_maxDurability = 100f;
        });
        Item("Club", "Club", ItemType.OneHandedWeapon, 1, 2f, s =>
        {
            s.m_skillType = SkillType.Clubs; s.m_damages = new HitData.DamageTypes { m_blunt = 12f }; s.m_attackForce = 30f;
            s.m_attack = Melee("swing_axe", 2f, 6f); s.m_secondaryAttack = Melee("mace_secondary", 2f, 12f);
            s.m_blockPower = 10f; s.m_useDurability = true;
        });
        Item("Torch", "Torch", ItemType.Torch, 1, 1f, s =>
        {
            s.m_skillType = SkillType.Clubs; s.m_damages = new HitData.DamageTypes { m_blunt = 4f, m_fire = 14f };
            s.m_attack = Melee("swing_axe", 1.8f, 6f); s.m_animationState = ItemDrop.ItemData.AnimationState.Torch;
            s.m_useDurability = true; s.m_durabilityDrain = 0.028f;
        });
        Item("AxeStone", "Stone axe", ItemType.OneHandedWeapon, 1, 2f, s =>
        {
            s.m_skillType = SkillType.Axes; s.m_damages = new HitData.DamageTypes { m_slash = 12f, m_chop = 20f }; s.m_toolTier = 0;
            s.m_attack = Melee("swing_axe", 2f, 8f);
        });
        Item("PickaxeAntler", "Antler pickaxe", ItemType.TwoHandedWeapon, 1, 2f, s =>
        {
            s.m_skillType = SkillType.Pickaxes; s.m_damages = new HitData.DamageTypes { m_pierce = 5f, m_pickaxe = 20f }; s.m_toolTier = 2;
            s.m_attack = Melee("swing_pickaxe", 2.2f, 10f, Attack.AttackType.Vertical); s.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedAxe;
        });
        Item("PickaxeIron", "Iron pickaxe", ItemType.TwoHandedWeapon, 1, 2f, s =>
        {
            s.m_skillType = SkillType.Pickaxes; s.m_damages = new HitData.DamageTypes { m_pierce = 10f, m_pickaxe = 35f }; s.m_toolTier = 3;
            s.m_attack = Melee("swing_pickaxe", 2.2f, 10f, Attack.AttackType.Vertical); s.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedAxe;
        });
        Item("ShieldWood", "Wood shield", ItemType.Shield, 1, 4f, s =>
        {
            s.m_skillType = SkillType.Blocking; s.m_blockPower = 10f; s.m_blockPowerPerLevel = 5f; s.m_timedBlockBonus = 1.5f;
            s.m_animationState = ItemDrop.ItemData.AnimationState.Shield;
        });
        Item("Bow", "Crude bow", ItemType.Bow, 1, 1f, s =>
        {
            s.m_skillType = SkillType.Bows; s.m_ammoType = "$ammo_arrows"; s.m_damages = new HitData.DamageTypes { m_pierce = 22f };
            s.m_attack = Ranged("bow_fire", null, 50f, 1f); s.m_attack.m_bowDraw = true;
            s.m_animationState = ItemDrop.ItemData.AnimationState.Bow;
        });
        Item("CrossbowArbalest", "Arbalest", ItemType.Bow, 1, 4f, s =>
        {
            s.m_skillType = SkillType.Crossbows; s.m_ammoType = "$ammo_bolts"; s.m_damages = new HitData.DamageTypes { m_pierce = 140f };
            s.m_attack = Ranged("crossbow_fire", null, 200f, 1f); s.m_attack.m_requiresReload = true; s.m_attack.m_reloadTime = 3.3f;
            s.m_attack.m_reloadAnimation = "reload_crossbow"; s.m_attack.m_recoilPushback = 2f; s.m_attack.m_projectileAccuracy = 0f; s.m_attack.m_projectileAccuracyMin = 2f;
            s.m_attack.m_attackOriginJoint = "RightHand";
            s.m_animationState = ItemDrop.ItemData.AnimationState.Crossbow;
        });
        Item("ArrowWood", "Wood arrow", ItemType.Ammo, 100, 0.1f, s =>
        {
            s.m_ammoType = "$ammo_arrows"; s.m_damages = new HitData.DamageTypes { m_pierce = 22f };
            s.m_attack = new Attack { m_attackProjectile = Get("bow_projectile") };
        });
        Item("ArrowIron", "Iron arrow", ItemType.Ammo, 100, 0.1f, s =>
        {
            s.m_ammoType = "$ammo_arrows"; s.m_damages = new HitData.DamageTypes { m_pierce = 42f };
            s.m_attack = new Attack { m_attackProjectile = Get("bow_projectile") };
        });
        Item("BoltIron", "Iron bolt", ItemType.Ammo, 100, 0.1f, s =>
        {
            s.m_ammoType = "$ammo_bolts"; s.m_damages = new HitData.DamageTypes { m_pierce = 42f };
            s.m_attack = new Attack { m_attackProjectile = Get("arbalest_projectile_bolt_iron") };
        });
        Item("BombOoze", "Ooze bomb", ItemType.OneHandedWeapon, 20, 0.5f, s =>
        {
            s.m_skillType = SkillType.None; s.m_damages = new HitData.DamageTypes { m_poison = 40f };
            s.m_attack = Ranged("throw_bomb", Get("oozebomb_projectile"), 20f, 10f); s.m_attack.m_consumeItem = true;
            s.m_attack.m_launchAngle = -5f; s.m_attack.m_projectileAccuracy = 5f; s.m_attack.m_projectileAccuracyMin = 5f;
            s.m_attack.m_attackOriginJoint = "RightHand";
        });
        Item("BombBile", "Bile bomb", ItemType.OneHandedWeapon, 20, 0.5f, s =>
        {
            s.m_skillType = SkillType.None; s.m_damages = new HitData.DamageTypes { m_fire = 60f };
            s.m_attack = Ranged("throw_bomb", Get("bilebomb_projectile"), 20f, 10f); s.m_attack.m_consumeItem = true;
            s.m_attack.m_attackOriginJoint = "RightHand";
        });
        Item("SaddleAsksvin", "Asksvin saddle", ItemType.Misc, 1, 10f);
        Item("Hammer", "Hammer", ItemType.Tool, 1, 2f, s =>
        {
            s.m_skillType = SkillType.Swords; s.m_attack = Melee("swing_hammer", 2f, 0f); s.m_attack.m_attackType = Attack.AttackType.None;
            s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
        });
        // creature weapons (given to creatures as their default items)
        foreach (var (prefab, damage) in new[] { ("Greyling_attack", 5f), ("Greydwarf_attack", 10f), ("Skeleton_attack", 20f), ("Draugr_attack", 25f),
                     ("Boar_attack", 10f), ("Troll_attack", 60f), ("Blob_attack", 10f), ("Writhan_attack", 40f), ("Asksvin_attack", 60f), ("PlayerUnarmed", 6f) })
            Item(prefab, prefab, ItemType.OneHandedWeapon, 1, 0f, s =>
            {
                s.m_skillType = prefab == "PlayerUnarmed" ? SkillType.Unarmed : SkillType.None;
                s.m_damages = new HitData.DamageTypes { m_blunt = damage };
                s.m_attack = Melee("attack", 2f, 0f); s.m_attackForce = 20f;
                s.m_animationState = ItemDrop.ItemData.AnimationState.Unarmed;
            });
    }

    static GameObject PieceObject(string prefab, string name, Vector3 size, string layer, (string, int)[] cost, CraftingStation station, float health)
    {
        GameObject go = Prefab(prefab, layer, net: true);
        Box(go, size, new Vector3(0f, size.y * 0.5f, 0f));
        Model(go.transform, "New", new Vector3(0f, size.y * 0.5f, 0f), size);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_description = name + ".";
        piece.m_icon = Icon(prefab);
        piece.m_craftingStation = station;
        var reqs = new List<Piece.Requirement>();
        foreach (var (item, amount) in cost)
            reqs.Add(new Piece.Requirement { m_resItem = Get(item).GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
        piece.m_resources = reqs.ToArray();
        WearNTear wnt = go.AddComponent<WearNTear>();
        wnt.m_health = health;
        return go;
    }

    static CraftingStation Station(GameObject go, string name, float range)
    {
        CraftingStation cs = go.AddComponent<CraftingStation>();
        cs.m_name = name;
        cs.m_icon = Icon(name);
        cs.m_rangeBuild = range;
        return cs;
    }

    static void SnapPoints(GameObject go, Vector3 size)
    {
        float hx = size.x * 0.5f, hz = size.z * 0.5f;
        foreach (Vector3 p in new[] { new Vector3(-hx, 0f, -hz), new Vector3(hx, 0f, -hz), new Vector3(-hx, 0f, hz), new Vector3(hx, 0f, hz) })
        {
            GameObject sp = New("_snappoint", go.transform);
            sp.transform.localPosition = p;
            sp.tag = "snappoint";
        }
    }

    static void BuildPieces()
    {
        var wbSize = new Vector3(2f, 1f, 1f);
        GameObject workbench = PieceObject("piece_workbench", "Workbench", wbSize, "piece", new[] { ("Wood", 10) }, null, 600f);
        CraftingStation wb = Station(workbench, "Workbench", 20f);
        workbench.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
        SnapPoints(workbench, wbSize);

        GameObject forge = PieceObject("forge", "Forge", new Vector3(2f, 1.5f, 1.5f), "piece", new[] { ("Stone", 4), ("Coal", 4), ("Wood", 10), ("Copper", 6) }, wb, 1000f);
        Station(forge, "Forge", 20f);
        forge.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
        GameObject anvils = PieceObject("forge_ext1", "Smith's anvil", new Vector3(1f, 1f, 0.6f), "piece", new[] { ("Wood", 5), ("Bronze", 5) }, wb, 400f);
        anvils.AddComponent<StationExtension>().m_craftingStation = forge.GetComponent<CraftingStation>();
        anvils.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;

        GameObject blackforge = PieceObject("blackforge", "Black forge", new Vector3(2.5f, 2f, 2f), "piece", new[] { ("Copper", 10), ("Grausten", 10), ("BlackMarble", 10) }, wb, 1200f);
        Station(blackforge, "Black forge", 20f);
        blackforge.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;

        var chestSize = new Vector3(1.2f, 0.8f, 0.8f);
        GameObject chest = PieceObject("piece_chest_wood", "Chest", chestSize, "piece", new[] { ("Wood", 10) }, wb, 400f);
        Container c = chest.AddComponent<Container>();
        c.m_name = "Chest"; c.m_width = 5; c.m_height = 2;
        chest.GetComponent<Piece>().m_category = Piece.PieceCategory.Furniture;
        SnapPoints(chest, chestSize);

        GameObject wall = PieceObject("woodwall", "Wood wall", new Vector3(2f, 2f, 0.2f), "piece", new[] { ("Wood", 2) }, wb, 400f);
        wall.GetComponent<Piece>().m_category = Piece.PieceCategory.BuildingWorkbench;
        SnapPoints(wall, new Vector3(2f, 0f, 0.2f));
        GameObject beam = PieceObject("wood_beam", "Wood beam", new Vector3(2f, 0.25f, 0.25f), "piece", new[] { ("Wood", 1) }, wb, 200f);
        beam.GetComponent<Piece>().m_category = Piece.PieceCategory.BuildingWorkbench;
        GameObject fire = PieceObject("fire_pit", "Campfire", new Vector3(1.2f, 0.3f, 1.2f), "piece", new[] { ("Stone", 5), ("Wood", 2) }, null, 100f);
        fire.GetComponent<Piece>().m_category = Piece.PieceCategory.Misc;

        BuildCart(wb);

        GameObject tableGo = New("_HammerPieceTable", Holder);
        HammerTable = tableGo.AddComponent<PieceTable>();
        HammerTable.m_pieces.AddRange(new[] { workbench, forge, anvils, blackforge, chest, wall, beam, fire, Get("Cart") });
        Get("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = HammerTable;
    }

    /// <summary>The cart: a Vagon on a body, with its pull point in front, two wheels, a load and a container.</summary>
    static void BuildCart(CraftingStation wb)
    {
        GameObject cart = PieceObject("Cart", "Cart", new Vector3(1.6f, 0.8f, 2.2f), "vehicle", new[] { ("Wood", 20), ("Bronze", 10) }, wb, 1000f);
        cart.GetComponent<Piece>().m_category = Piece.PieceCategory.Misc;
        // the cart's body collider sits on a child, as in the game's cart, not on the root
        UnityEngine.Object.DestroyImmediate(cart.GetComponent<BoxCollider>());
        Box(New("Colliders", cart.transform, "vehicle"), new Vector3(1.6f, 0.8f, 2.2f), new Vector3(0f, 0.4f, 0f));
        Rigidbody body = cart.AddComponent<Rigidbody>();
        body.mass = 20f;
        body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        cart.AddComponent<ZSyncTransform>();
        Vagon v = cart.AddComponent<Vagon>();
        GameObject attach = New("AttachPoint", cart.transform);
        attach.transform.localPosition = new Vector3(0f, 0.8f, 1.9f);
        v.m_attachPoint = attach.transform;
        GameObject l0 = New("LineAttach0", cart.transform); l0.transform.localPosition = new Vector3(0.3f, 0.8f, 1.9f);
        GameObject l1 = New("LineAttach1", cart.transform); l1.transform.localPosition = new Vector3(-0.3f, 0.8f, 1.9f);
        v.m_lineAttachPoints0 = l0.transform;
        v.m_lineAttachPoints1 = l1.transform;
        var wheels = new List<Rigidbody>();
        foreach (float x in new[] { -0.9f, 0.9f })
        {
            GameObject w = New(x < 0 ? "Wheel1" : "Wheel2", cart.transform, "vehicle");
            w.transform.localPosition = new Vector3(x, 0.5f, 0f);
            Rigidbody wb2 = w.AddComponent<Rigidbody>();
            wb2.isKinematic = true;
            wb2.useGravity = false;
            Model(w.transform, "wheel_mesh", Vector3.zero, new Vector3(0.1f, 1f, 1f));
            wheels.Add(wb2);
        }
        v.m_wheels = wheels.ToArray();
        GameObject handle = New("handle", cart.transform, "vehicle");
        handle.transform.localPosition = new Vector3(0f, 0.8f, 1.5f);
        Box(handle, new Vector3(0.8f, 0.1f, 0.6f), Vector3.zero);
        GameObject load = New("load", cart.transform);
        v.m_loadVis.Add(new Vagon.LoadData { m_gameobject = Model(load.transform, "load_mesh", new Vector3(0f, 1f, 0f), new Vector3(1f, 0.4f, 1.4f)), m_minPercentage = 0.1f });
        GameObject containerGo = New("Container", cart.transform, "vehicle");
        Container c = containerGo.AddComponent<Container>();
        c.m_name = "Cart"; c.m_width = 6; c.m_height = 3;
        v.m_container = c;
    }

    /// <summary>Rocks, trees, deposits, fires: what the ground holds.</summary>
    static void BuildWorldObjects()
    {
        // Pickable_SulfurRock: a sulfur lump picked by hand; it also breaks like a rock.
        GameObject sulfur = Prefab("Pickable_SulfurRock", "Default_small");
        Box(sulfur, new Vector3(0.6f, 0.4f, 0.6f), new Vector3(0f, 0.2f, 0f));
        GameObject visual = Model(sulfur.transform, "visual", new Vector3(0f, 0.2f, 0f), new Vector3(0.6f, 0.4f, 0.6f));
        Pickable pick = sulfur.AddComponent<Pickable>();
        pick.m_itemPrefab = Get("SulfurStone");
        pick.m_amount = 2;
        pick.m_hideWhenPicked = visual;
        pick.m_respawnTimeMinutes = 240f;
        pick.m_extraDrops = new DropTable { m_drops = new List<DropTable.DropData> { new DropTable.DropData { m_item = Get("Stone"), m_stackMin = 1, m_stackMax = 1, m_weight = 1f } }, m_dropChance = 0.5f };
        Destructible sd = sulfur.AddComponent<Destructible>();
        sd.m_health = 20f;
        sd.m_damages = OnlyTakes(false, true, false);
        sulfur.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = new DropTable
        { m_drops = new List<DropTable.DropData> { new DropTable.DropData { m_item = Get("SulfurStone"), m_stackMin = 1, m_stackMax = 2, m_weight = 1f } } };

        // MineRock5 outcrops: pieces as child colliders, each with its own health.
        MineRock5Prefab("rock4_copper", "Copper deposit", "CopperOre", 4, 1);
        MineRock5Prefab("LavaRock", "Lava rock", "Grausten", 3, 2);
        MineRock5Prefab("rock1_mountain", "Rock", "Stone", 3, 0);

        GameObject tin = Prefab("MineRock_Tin", "static_solid");
        Box(tin, new Vector3(1.5f, 1f, 1.5f), new Vector3(0f, 0.5f, 0f));
        Model(tin.transform, "visual", new Vector3(0f, 0.5f, 0f), new Vector3(1.5f, 1f, 1.5f));
        MineRock mr = tin.AddComponent<MineRock>();
        mr.m_name = "Tin"; mr.m_health = 60f; mr.m_minToolTier = 1; mr.m_damageModifiers = OnlyTakes(false, true, false);
        mr.m_dropItems = Drops(("TinOre", 3, 5));

        GameObject small = Prefab("Rock_3", "static_solid");
        Box(small, new Vector3(1f, 0.8f, 1f), new Vector3(0f, 0.4f, 0f));
        Model(small.transform, "visual", new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 1f));
        Destructible rd = small.AddComponent<Destructible>();
        rd.m_health = 50f; rd.m_damages = OnlyTakes(false, true, false);
        small.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(("Stone", 2, 4));

        foreach (string treeName in new[] { "Beech1", "Birch1", "Pine" })
        {
            GameObject tree = Prefab(treeName, "static_solid");
            var cap = tree.AddComponent<CapsuleCollider>();
            cap.radius = 0.35f; cap.height = 10f; cap.center = new Vector3(0f, 5f, 0f);
            Model(tree.transform, "trunk", new Vector3(0f, 5f, 0f), new Vector3(0.7f, 10f, 0.7f));
            TreeBase tb = tree.AddComponent<TreeBase>();
            tb.m_health = 40f; tb.m_damageModifiers = OnlyTakes(true, false, false);
            tb.m_dropWhenDestroyed = Drops(("Wood", 5, 10));
        }
        GameObject log = Prefab("beech_log", "Default");
        Box(log, new Vector3(0.6f, 0.6f, 5f), Vector3.zero);
        TreeLog tl = log.AddComponent<TreeLog>();
        tl.m_damages = OnlyTakes(true, false, false);
        tl.m_dropWhenDestroyed = Drops(("Wood", 5, 10));

        GameObject fireGo = Prefab("Fire", "Default", net: true, persistent: false);
        fireGo.AddComponent<Fire>();
        fireGo.AddComponent<ParticleSystem>();
        fireGo.AddComponent<Light>();

        // a draugr pile: a spawner of draugr (also a child of the swamp locations)
        GameObject pile = Prefab("Spawner_DraugrPile", "static_solid");
        Box(pile, new Vector3(2f, 1f, 2f), new Vector3(0f, 0.5f, 0f));
        Model(pile.transform, "visual", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 2f));
        Destructible pd = pile.AddComponent<Destructible>();
        pd.m_health = 100f;
        pile.AddComponent<SpawnArea>();

        GameObject proxy = Prefab("LocationProxy", "Default", net: true);
        proxy.AddComponent<LocationProxy>();
        LocationProxyPrefab = proxy;
    }

    static DropTable Drops(params (string item, int min, int max)[] drops)
    {
        var t = new DropTable { m_dropMin = drops.Length, m_dropMax = drops.Length, m_oneOfEach = true };
        foreach (var (item, min, max) in drops)
            t.m_drops.Add(new DropTable.DropData { m_item = Get(item), m_stackMin = min, m_stackMax = max, m_weight = 1f });
        return t;
    }

    static void MineRock5Prefab(string name, string display, string ore, int pieces, int minTier)
    {
        GameObject rock = Prefab(name, "static_solid");
        MineRock5 mr = rock.AddComponent<MineRock5>();
        mr.m_name = display;
        mr.m_health = 40f;
        mr.m_minToolTier = minTier;
        mr.m_damageModifiers = OnlyTakes(false, true, false);
        mr.m_dropItems = Drops((ore, 1, 2), ("Stone", 0, 1));
        GameObject areas = New("___MineRock5 m_meshFilter", rock.transform, "static_solid");
        for (int i = 0; i < pieces; i++)
        {
            float a = i * Mathf.PI * 2f / pieces;
            GameObject piece = Model(areas.transform, "piece" + i, new Vector3(Mathf.Cos(a) * 0.8f, 0.6f, Mathf.Sin(a) * 0.8f), new Vector3(1.2f, 1.2f, 1.2f), "static_solid");
            Box(piece, Vector3.one, Vector3.zero);
        }
    }

    /// <summary>A creature: body, capsule, AI, hands, drops; all take no chop or pickaxe damage.</summary>
    static GameObject Creature(string prefab, string name, float health, Character.Faction faction, float speed, float runSpeed, string weapon,
        (string item, int min, int max, float chance)[] drops, float height = 1.8f)
    {
        GameObject go = Prefab(prefab, "character", net: true);
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = 50f;
        body.constraints = RigidbodyConstraints.FreezeRotation;
        var cap = go.AddComponent<CapsuleCollider>();
        cap.radius = Mathf.Min(0.5f, height * 0.3f); cap.height = height; cap.center = new Vector3(0f, height * 0.5f, 0f);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        GameObject visual = New("Visual", go.transform, "character");
        visual.AddComponent<Animator>();
        Model(visual.transform, "body", new Vector3(0f, height * 0.5f, 0f), new Vector3(0.6f, height, 0.6f), "character");
        GameObject right = New("RightHand", visual.transform, "character"); right.transform.localPosition = new Vector3(0.35f, height * 0.55f, 0.2f);
        GameObject left = New("LeftHand", visual.transform, "character"); left.transform.localPosition = new Vector3(-0.35f, height * 0.55f, 0.2f);
        GameObject eye = New("EyePos", go.transform, "character"); eye.transform.localPosition = new Vector3(0f, height * 0.9f, 0f);
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_rightHand = right.transform;
        vis.m_leftHand = left.transform;
        Humanoid h = go.AddComponent<Humanoid>();
        h.m_name = name;
        h.m_health = health;
        h.m_faction = faction;
        h.m_speed = speed;
        h.m_walkSpeed = speed * 0.5f;
        h.m_runSpeed = runSpeed;
        h.m_eye = eye.transform;
        h.m_visual = visual;
        h.m_damageModifiers = OnlyTakes(false, false, true);
        if (weapon != null) h.m_defaultItems = new[] { Get(weapon) };
        go.AddComponent<MonsterAI>();
        CharacterDrop cd = go.AddComponent<CharacterDrop>();
        foreach (var (item, min, max, chance) in drops)
            cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(item), m_amountMin = min, m_amountMax = max, m_chance = chance });
        return go;
    }

    static void BuildCreatures()
    {
        Creature("Greyling", "Greyling", 20f, Character.Faction.ForestMonsters, 3f, 6f, "Greyling_attack", new[] { ("Resin", 1, 1, 1f) }, 1.2f);
        Creature("Greydwarf", "Greydwarf", 40f, Character.Faction.ForestMonsters, 3f, 6f, "Greydwarf_attack", new[] { ("Stone", 1, 1, 0.5f), ("GreydwarfEye", 1, 1, 0.5f) });
        Creature("Skeleton", "Skeleton", 40f, Character.Faction.Undead, 3f, 6f, "Skeleton_attack", new[] { ("BoneFragments", 1, 2, 1f) });
        Creature("Draugr", "Draugr", 100f, Character.Faction.Undead, 2.5f, 5f, "Draugr_attack", new[] { ("Entrails", 1, 2, 1f) });
        Creature("Boar", "Boar", 10f, Character.Faction.AnimalsVeg, 3f, 7f, "Boar_attack", new[] { ("RawMeat", 1, 2, 1f), ("LeatherScraps", 1, 1, 1f) }, 0.8f)
            .AddComponent<Tameable>();
        Creature("Deer", "Deer", 10f, Character.Faction.AnimalsVeg, 4f, 9f, null, new[] { ("DeerHide", 1, 2, 1f) }, 1.4f);
        Creature("Troll", "Troll", 600f, Character.Faction.ForestMonsters, 4f, 8f, "Troll_attack", new[] { ("TrophyGreydwarf", 1, 1, 0.1f) }, 4f);
        Creature("Blob", "Blob", 50f, Character.Faction.Undead, 2f, 3f, "Blob_attack", new[] { ("Ooze", 1, 2, 1f) }, 0.8f);
        Creature("BlobElite", "Oozer", 150f, Character.Faction.Undead, 2f, 3f, "Blob_attack", new[] { ("Ooze", 2, 3, 1f) }, 1.6f);
        Creature("Writhan", "Writhan", 300f, Character.Faction.Demon, 3f, 6f, "Writhan_attack", new[] { ("Grausten", 1, 2, 1f) }, 2f);

        GameObject asksvin = Creature("Asksvin", "Asksvin", 400f, Character.Faction.MountainMonsters, 3f, 11f, "Asksvin_attack", new[] { ("AsksvinHide", 1, 2, 1f) }, 2f);
        asksvin.GetComponent<Humanoid>().m_turnSpeed = 200f;
        Tameable tame = asksvin.AddComponent<Tameable>();
        tame.m_saddleItem = Get("SaddleAsksvin").GetComponent<ItemDrop>();
        GameObject saddle = New("Saddle", asksvin.transform, "character");
        saddle.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        // Above the back, where the camera's ray meets it before the body.
        Box(saddle, new Vector3(0.8f, 0.6f, 1.0f), new Vector3(0f, 0.35f, 0f));
        Sadle sadle = saddle.AddComponent<Sadle>();
        sadle.m_hoverText = "Asksvin saddle";
        GameObject seat = New("AttachPoint", saddle.transform, "character");
        seat.transform.localPosition = new Vector3(0f, 0.2f, 0f);
        sadle.m_attachPoint = seat.transform;
        sadle.m_detachOffset = new Vector3(-1.5f, -1f, 0f);
        tame.m_saddle = sadle;

        var spawns = new (string, Heightmap.Biome, int)[]
        {
            ("Greydwarf", Heightmap.Biome.BlackForest, 2), ("Skeleton", Heightmap.Biome.BlackForest, 1), ("Blob", Heightmap.Biome.Swamp, 2),
            ("Draugr", Heightmap.Biome.Swamp, 1), ("Asksvin", Heightmap.Biome.AshLands, 2), ("Writhan", Heightmap.Biome.AshLands, 1),
        };
        foreach (var (prefab, biome, max) in spawns)
            SpawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_name = prefab, m_prefab = Get(prefab), m_biome = biome, m_maxSpawned = max, m_spawnInterval = 60f, m_spawnChance = 50f });
        Get("Spawner_DraugrPile").GetComponent<SpawnArea>().m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = Get("Draugr") });
    }

    static void BuildPlayer()
    {
        GameObject go = Creature("Player", "Player", 25f, Character.Faction.Players, 4f, 7f, null, new (string, int, int, float)[0]);
        UnityEngine.Object.DestroyImmediate(go.GetComponent<CharacterDrop>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MonsterAI>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<Humanoid>());
        go.GetComponent<ZNetView>().m_persistent = false;
        Player p = go.AddComponent<Player>();
        p.m_name = "Player";
        p.m_health = 25f;
        p.m_faction = Character.Faction.Players;
        p.m_speed = 4f; p.m_walkSpeed = 1.6f; p.m_runSpeed = 7f; p.m_jumpForce = 8f;
        p.m_eye = go.transform.Find("EyePos");
        p.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        p.m_visual = go.transform.Find("Visual").gameObject;
        // The player's model is a humanoid rig (its bones are only looks, so none are built here).
        p.m_visual.GetComponent<Animator>().avatar = Avatar.StandInCreate("PlayerAvatar", true);
        p.m_damageModifiers = OnlyTakes(false, false, true);
        p.m_unarmedWeapon = Get("PlayerUnarmed").GetComponent<ItemDrop>();
        go.GetComponent<VisEquipment>().m_isPlayer = true;
        Skills skills = go.AddComponent<Skills>();
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (t != SkillType.None && t != SkillType.All) skills.m_skills.Add(new Skills.SkillDef { m_skill = t, m_icon = Icon(t.ToString()), m_description = t.ToString() });
        PlayerPrefab = go;
    }

    static void Recipe(string item, string station, int level, params (string, int)[] cost)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item;
        r.m_item = Get(item).GetComponent<ItemDrop>();
        r.m_amount = item.StartsWith("Arrow") || item.StartsWith("Bolt") ? 20 : 1;
        r.m_craftingStation = station != null ? Get(station).GetComponent<CraftingStation>() : null;
        r.m_minStationLevel = level;
        var reqs = new List<Piece.Requirement>();
        foreach (var (res, amount) in cost) reqs.Add(new Piece.Requirement { m_resItem = Get(res).GetComponent<ItemDrop>(), m_amount = amount });
        r.m_resources = reqs.ToArray();
        Recipes.Add(r);
    }

    static void BuildRecipes()
    {
        Recipe("Hammer", null, 1, ("Wood", 3), ("Stone", 2));
        Recipe("Torch", null, 1, ("Wood", 1), ("Resin", 1));
        Recipe("Club", null, 1, ("Wood", 6));
        Recipe("AxeStone", null, 1, ("Wood", 5), ("Stone", 4));
        Recipe("KnifeFlint", "piece_workbench", 1, ("Wood", 2), ("Flint", 4));
        Recipe("PickaxeAntler", "piece_workbench", 1, ("Wood", 10), ("Flint", 5));
        Recipe("PickaxeIron", "forge", 2, ("Wood", 3), ("Iron", 20));
        Recipe("ShieldWood", "piece_workbench", 1, ("Wood", 10), ("Resin", 4));
        Recipe("Bow", "piece_workbench", 1, ("Wood", 10), ("LeatherScraps", 8));
        Recipe("ArrowWood", "piece_workbench", 1, ("Wood", 8));
        Recipe("ArrowIron", "forge", 1, ("Wood", 8), ("Iron", 1), ("Feathers", 2));
        Recipe("CrossbowArbalest", "forge", 3, ("FineWood", 10), ("Iron", 15), ("Chain", 1));
        Recipe("BoltIron", "forge", 1, ("Wood", 8), ("Iron", 1));
        Recipe("BombOoze", "piece_workbench", 2, ("Ooze", 3), ("LeatherScraps", 3), ("Resin", 3));
        Recipe("SaddleAsksvin", "blackforge", 1, ("AsksvinHide", 5), ("FlametalNew", 2));
    }

    // --- locations -----------------------------------------------------------------------------------

    static GameObject LocationRoot(string name, float exterior, Heightmap.Biome biome)
    {
        GameObject go = New(name, Holder);
        Location loc = go.AddComponent<Location>();
        loc.m_exteriorRadius = exterior;
        ByName[name] = go;
        Locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(go), m_biome = biome,
            m_exteriorRadius = exterior, m_interiorRadius = 30f,
        });
        return go;
    }

    /// <summary>A cave or crypt: an entrance outside (a Teleport whose target is inside) and an interior
    /// 5000 m up (a floor, walls, and the exit Teleport back to the entrance).</summary>
    static void Dungeon(string name, Heightmap.Biome biome)
    {
        GameObject root = LocationRoot(name, 12f, biome);
        Location loc = root.GetComponent<Location>();
        loc.m_hasInterior = true;
        loc.m_interiorRadius = 30f;
        GameObject rocks = Model(root.transform, "exterior", new Vector3(0f, 2f, -4f), new Vector3(8f, 4f, 4f), "static_solid");
        Box(rocks, Vector3.one, Vector3.zero);
        GameObject entrance = New("Entrance", root.transform, "Default");
        entrance.transform.localPosition = new Vector3(0f, 1.2f, -1.9f);
        Box(entrance, new Vector3(1.6f, 2.4f, 0.2f), Vector3.zero);
        Teleport enter = entrance.AddComponent<Teleport>();
        enter.m_hoverText = "Enter";

        GameObject interior = New("Interior", root.transform, "static_solid");
        interior.transform.localPosition = new Vector3(0f, 5000f, 0f);
        GameObject floor = New("floor", interior.transform, "static_solid");
        Box(floor, new Vector3(40f, 1f, 40f), new Vector3(0f, -0.5f, 0f));
        foreach (var (wx, wz, sx, sz) in new[] { (20f, 0f, 1f, 40f), (-20f, 0f, 1f, 40f), (0f, 20f, 40f, 1f), (0f, -20f, 40f, 1f) })
        {
            GameObject w = New("wall", interior.transform, "static_solid");
            w.transform.localPosition = new Vector3(wx, 3f, wz);
            Box(w, new Vector3(sx, 6f, sz), Vector3.zero);
        }
        GameObject roof = New("roof", interior.transform, "static_solid");
        roof.transform.localPosition = new Vector3(0f, 6.5f, 0f);
        Box(roof, new Vector3(40f, 1f, 40f), Vector3.zero);
        GameObject exit = New("Exit", interior.transform, "Default");
        exit.transform.localPosition = new Vector3(0f, 1.2f, -16f);
        Box(exit, new Vector3(1.6f, 2.4f, 0.2f), Vector3.zero);
        Teleport leave = exit.AddComponent<Teleport>();
        leave.m_hoverText = "Exit";
        entrance.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        enter.m_targetPoint = leave;
        leave.m_targetPoint = enter;
    }

    static void BuildLocations()
    {
        // the geyser: a vent in a ring of rock
        GameObject geyser = LocationRoot("FireHole", 8f, Heightmap.Biome.AshLands);
        GameObject vent = Model(geyser.transform, "vent", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 2f), "static_solid");
        Box(vent, Vector3.one, Vector3.zero);
        GameObject steam = New("steam", geyser.transform);
        steam.AddComponent<ParticleSystem>();

        // a swamp ruin with two draugr piles (network objects of their own once built)
        GameObject ruin = LocationRoot("SwampRuin1", 15f, Heightmap.Biome.Swamp);
        GameObject wall = Model(ruin.transform, "wall", new Vector3(0f, 2f, 6f), new Vector3(8f, 4f, 1f), "static_solid");
        Box(wall, Vector3.one, Vector3.zero);
        GameObject pile = Get("Spawner_DraugrPile");
        foreach (Vector3 at in new[] { new Vector3(-5f, 0f, 0f), new Vector3(5f, 0f, -2f) })
        {
            GameObject p = UnityEngine.Object.Instantiate(pile, ruin.transform, false);
            p.name = "Spawner_DraugrPile";
            p.transform.localPosition = at;
        }

        Dungeon("Crypt2", Heightmap.Biome.BlackForest);
        Dungeon("TrollCave02", Heightmap.Biome.BlackForest);
        Dungeon("MountainCave02", Heightmap.Biome.Mountain);
        Dungeon("Hildir_crypt", Heightmap.Biome.BlackForest);
        Dungeon("Hildir_cave", Heightmap.Biome.Mountain);
        Dungeon("SunkenCrypt4", Heightmap.Biome.Swamp);
    }
}
