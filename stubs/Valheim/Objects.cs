// Stand-in for the game's assembly (assembly_valheim, Valheim): things in the world - Projectile (flies
// by velocity and gravity, hits colliders and the ground, damages, spawns m_spawnOnHit), Aoe (damages
// what is within its radius), Pickable, MineRock, MineRock5, Destructible, DropOnDestroyed, WearNTear,
// TreeBase, TreeLog, Fire, Vagon (the cart), Teleport.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A flying thing: moves by its velocity, gravity and drag; on hitting something solid it
/// damages it, spawns m_spawnOnHit there (setting it up when it is an IProjectile) and goes away.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public static int s_rayMaskSolids;

    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public float m_healthReturn;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public float m_hitNoise = 50f;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public float m_stayTTL = 1f;
    public GameObject m_hideOnHit;
    public bool m_bounce;
    public float m_bouncePower = 0.85f;
    public int m_maxBounces = 99;
    public float m_minBounceVel = 0.25f;
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTtl;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public int m_randomSpawnOnHitCount = 1;
    public bool m_spawnRandomRotation;
    public bool m_staticHitOnly;
    public bool m_groundHitOnly;
    public Vector3 m_spawnOffset = Vector3.zero;
    public GameObject m_visual;
    public float m_rotateVisual;
    public int m_toolTier;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_owner;
    [NonSerialized] public Vector3 m_vel = Vector3.zero;
    [NonSerialized] public HitData m_originalHitData;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public ItemDrop.ItemData m_ammo;
    [NonSerialized] public ItemDrop.ItemData m_spawnItem;
    [NonSerialized] public Skills.SkillType m_skill;
    [NonSerialized] public float m_raiseSkillAmount = 1f;
    [NonSerialized] public bool m_didHit;
    [NonSerialized] public int m_bounceCount;
    [NonSerialized] public int m_statusEffectHash;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (s_rayMaskSolids == 0)
            s_rayMaskSolids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
    }

    public string GetTooltipString(int itemQuality) => "";

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData != null)
        {
            m_originalHitData = hitData;
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            if (hitData.m_statusEffectHash != 0) m_statusEffectHash = hitData.m_statusEffectHash;
            m_skill = hitData.m_skill;
            m_raiseSkillAmount = hitData.m_skillRaiseAmount;
            m_toolTier = hitData.m_toolTier;
        }
        if (m_respawnItemOnHit) m_spawnItem = ammo ?? item;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public Vector3 GetVelocity() => m_vel;

    public void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (!m_didHit)
        {
            Vector3 from = transform.position;
            m_vel += Vector3.down * (m_gravity * dt);
            float drag = m_vel.sqrMagnitude * m_drag * dt;
            if (m_vel.sqrMagnitude > 0f) m_vel += drag * -m_vel.normalized;
            Vector3 to = from + m_vel * dt;
            transform.position = to;
            if (m_vel.sqrMagnitude > 0.0001f && m_rotateVisual == 0f) transform.rotation = Quaternion.LookRotation(m_vel);
            Vector3 step = to - from;
            if (step.sqrMagnitude > 0f)
            {
                RaycastHit[] hits = m_rayRadius > 0f
                    ? Physics.SphereCastAll(from, m_rayRadius, step.normalized, step.magnitude, s_rayMaskSolids, QueryTriggerInteraction.Ignore)
                    : Physics.RaycastAll(from, step.normalized, step.magnitude, s_rayMaskSolids, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
                    if (m_owner != null && hit.collider.transform.IsChildOf(m_owner.transform)) continue;
                    Vector3 point = hit.point == Vector3.zero && hit.distance == 0f ? from : hit.point;
                    OnHit(hit.collider, point, false, hit.normal);
                    break;
                }
            }
        }
        if (m_ttl > 0f)
        {
            m_ttl -= dt;
            if (m_ttl <= 0f)
            {
                if (m_spawnOnTtl) SpawnOnHit(null, null, -m_vel.normalized);
                Remove();
            }
        }
    }

    public void Remove()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        IDestructible d = collider.gameObject.GetComponentInParent<IDestructible>();
        if (d is MonoBehaviour mb) return mb.gameObject;
        if (collider.attachedRigidbody != null) return collider.attachedRigidbody.gameObject;
        return collider.gameObject;
    }

    public bool IsValidTarget(IDestructible destructible)
    {
        if (destructible is Character c)
        {
            if (c == m_owner) return false;
            if (m_owner != null && !BaseAI.IsEnemy(m_owner, c) && !(c.IsPlayer() && m_owner.IsPlayer() && c.IsPVPEnabled())
                && !(c.GetBaseAI() != null && c.GetBaseAI().IsAggravatable() && m_owner.IsPlayer())) return false;
            if (m_dodgeable && c.InDodge()) return false;
        }
        return true;
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        GameObject target = collider != null ? FindHitObject(collider) : null;
        bool terrain = collider != null && collider.GetComponent<Heightmap>() != null;
        if (m_bounce && m_bounceCount < m_maxBounces && (terrain || target == null || target.GetComponent<IDestructible>() == null)
            && m_vel.magnitude > m_minBounceVel)
        {
            m_bounceCount++;
            Vector3 n = normal.sqrMagnitude > 0f ? normal.normalized : Vector3.up;
            m_vel = Vector3.Reflect(m_vel, n) * m_bouncePower;
            transform.position = hitPoint + n * 0.05f;
            return;
        }
        m_didHit = true;
        transform.position = hitPoint;
        bool damaged = false;
        if (m_aoe > 0f) damaged = DoAOE(hitPoint);
        else
        {
            IDestructible destructible = target != null ? target.GetComponent<IDestructible>() : null;
            if (destructible != null && IsValidTarget(destructible))
            {
                HitData hit = new HitData();
                hit.m_hitCollider = collider;
                hit.m_damage = m_damage;
                hit.m_pushForce = m_attackForce;
                hit.m_backstabBonus = m_backstabBonus;
                hit.m_ranged = true;
                hit.m_point = hitPoint;
                hit.m_dir = transform.forward;
                hit.m_statusEffectHash = m_statusEffectHash;
                hit.m_dodgeable = m_dodgeable;
                hit.m_blockable = m_blockable;
                hit.m_skill = m_skill;
                hit.m_skillRaiseAmount = m_raiseSkillAmount;
                hit.m_toolTier = (short)m_toolTier;
                hit.m_healthReturn = m_healthReturn;
                hit.SetAttacker(m_owner);
                destructible.Damage(hit);
                damaged = true;
            }
        }
        if (m_spawnOnHit != null || m_spawnItem != null || m_randomSpawnOnHit.Count > 0) SpawnOnHit(target, collider, normal);
        if (damaged && m_owner != null && m_raiseSkillAmount > 0f) m_owner.RaiseSkill(m_skill, m_raiseSkillAmount);
        if (m_hideOnHit != null) m_hideOnHit.SetActive(false);
        bool dynamic = collider != null && collider.attachedRigidbody != null;
        if (dynamic && m_stayAfterHitDynamic)
        {
            transform.SetParent(collider.attachedRigidbody.transform, true);
            m_ttl = m_stayTTL;
        }
        else if (!dynamic && m_stayAfterHitStatic)
        {
            m_vel = Vector3.zero;
            m_ttl = m_stayTTL;
        }
        else Remove();
    }

    public bool DoAOE(Vector3 hitPoint)
    {
        bool any = false;
        var seen = new HashSet<GameObject>();
        foreach (Collider c in Physics.OverlapSphere(hitPoint, m_aoe, s_rayMaskSolids, QueryTriggerInteraction.Ignore))
        {
            GameObject go = FindHitObject(c);
            if (go == null || !seen.Add(go)) continue;
            IDestructible d = go.GetComponent<IDestructible>();
            if (d == null || !IsValidTarget(d)) continue;
            HitData hit = new HitData { m_damage = m_damage, m_pushForce = m_attackForce, m_point = c.bounds.center, m_dir = (c.bounds.center - hitPoint).normalized, m_hitCollider = c, m_toolTier = (short)m_toolTier, m_ranged = true };
            hit.SetAttacker(m_owner);
            d.Damage(hit);
            any = true;
        }
        return any;
    }

    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        if (m_groundHitOnly && (collider == null || collider.GetComponent<Heightmap>() == null)) return;
        if (m_staticHitOnly && collider != null && collider.attachedRigidbody != null) return;
        Vector3 at = transform.position + transform.TransformDirection(m_spawnOffset);
        Quaternion rot = m_spawnRandomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : transform.rotation;
        if (m_spawnOnHit != null && UnityEngine.Random.value <= m_spawnOnHitChance)
            for (int i = 0; i < Mathf.Max(1, m_spawnCount); i++)
            {
                GameObject spawned = Instantiate(m_spawnOnHit, at, rot);
                IProjectile ip = spawned.GetComponent<IProjectile>();
                ip?.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
            }
        if (m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 1, at, transform.rotation);
        for (int i = 0; i < m_randomSpawnOnHitCount && m_randomSpawnOnHit.Count > 0; i++)
        {
            GameObject pick = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
            if (pick != null) Instantiate(pick, at, rot);
        }
    }
}

/// <summary>An area of effect (an explosion): hits every creature and thing within its radius once when
/// it starts (or when its time runs out with m_hitAfterTtl), and again every m_hitInterval if that is set.</summary>
public class Aoe : MonoBehaviour, IProjectile
{
    public bool m_useAttackSettings = true;
    public HitData.DamageTypes m_damage;
    public bool m_scaleDamageByDistance;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_toolTier;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public bool m_attackForceForward;
    public GameObject m_spawnOnHitTerrain;
    public bool m_hitTerrainOnlyOnce;
    public float m_hitNoise;
    public bool m_placeOnGround;
    public bool m_randomRotation;
    public bool m_hitOwner;
    public bool m_hitParent = true;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitCharacters = true;
    public bool m_hitProps = true;
    public bool m_hitTerrain;
    public bool m_ignorePVP;
    public bool m_canRaiseSkill = true;
    public bool m_useTriggers;
    public float m_radius = 4f;
    public float m_activationDelay;
    public float m_ttl = 4f;
    public bool m_hitAfterTtl;
    public float m_hitInterval = 1f;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_owner;
    [NonSerialized] public Skills.SkillType m_skill;
    [NonSerialized] public HitData m_hitData;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public ItemDrop.ItemData m_ammo;
    [NonSerialized] public bool m_initRun = true;
    [NonSerialized] public float m_hitTimer;
    [NonSerialized] public float m_activationTimer;
    [NonSerialized] public bool m_didHitTerrain;
    [NonSerialized] public readonly List<GameObject> m_hitList = new List<GameObject>();
    [NonSerialized] public int m_rayMask;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_activationTimer = m_activationDelay;
        m_hitTimer = m_hitInterval;
        m_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "hitbox", "character", "character_net",
            "character_ghost", "character_noenv", "vehicle", "terrain");
        if (m_placeOnGround && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(transform.position, out float h))
            transform.position = new Vector3(transform.position.x, h, transform.position.z);
    }

    public string GetTooltipString(int itemQuality) => "";

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        m_ammo = ammo;
        m_hitData = hitData;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (m_useAttackSettings && hitData != null)
        {
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_toolTier = hitData.m_toolTier;
            m_skill = hitData.m_skill;
        }
    }

    public void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (m_activationTimer > 0f) { m_activationTimer -= dt; return; }
        if (m_initRun && !m_useTriggers && !m_hitAfterTtl)
        {
            m_initRun = false;
            CheckHits();
        }
        if (m_hitInterval > 0f)
        {
            m_hitTimer -= dt;
            if (m_hitTimer <= 0f)
            {
                m_hitTimer = m_hitInterval;
                if (!m_useTriggers && !m_hitAfterTtl) CheckHits();
            }
        }
        if (m_ttl > 0f)
        {
            m_ttl -= dt;
            if (m_ttl <= 0f)
            {
                if (m_hitAfterTtl) CheckHits();
                if (ZNetScene.instance != null && m_nview != null && m_nview.gameObject == gameObject) ZNetScene.instance.Destroy(gameObject);
                else Destroy(gameObject);
            }
        }
    }

    public void CheckHits()
    {
        m_hitList.Clear();
        bool any = false;
        foreach (Collider c in Physics.OverlapSphere(transform.position, m_radius, m_rayMask, QueryTriggerInteraction.Ignore))
            if (OnHit(c, c.ClosestPoint(transform.position))) any = true;
        if (any && m_owner != null && m_owner.IsPlayer() && m_skill != Skills.SkillType.None && m_canRaiseSkill) m_owner.RaiseSkill(m_skill, 1f);
    }

    public HitData.DamageTypes GetDamage() => m_damage;

    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject go = Projectile.FindHitObject(collider);
        if (go == null || m_hitList.Contains(go)) return false;
        m_hitList.Add(go);
        bool result = false;
        if (m_hitTerrain && collider.GetComponent<Heightmap>() != null)
        {
            if (m_spawnOnHitTerrain != null && !(m_hitTerrainOnlyOnce && m_didHitTerrain))
            {
                m_didHitTerrain = true;
                Vector3 at = hitPoint;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(transform.position, out float h)) at = new Vector3(transform.position.x, h, transform.position.z);
                Instantiate(m_spawnOnHitTerrain, at, m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : Quaternion.identity);
            }
            result = true;
        }
        IDestructible destructible = go.GetComponent<IDestructible>();
        if (destructible == null) return result;
        if (!m_hitParent && transform.parent != null && go == transform.parent.gameObject) return result;
        Character character = destructible as Character;
        if (character != null)
        {
            if (!m_hitCharacters) return result;
            if (m_dodgeable && character.InDodge()) return result;
            if (!m_hitOwner && character == m_owner) return result;
            bool enemy = m_owner == null || BaseAI.IsEnemy(m_owner, character)
                || (character.GetBaseAI() != null && character.GetBaseAI().IsAggravatable() && m_owner.IsPlayer());
            if (!m_hitFriendly && !enemy && character != m_owner) return result;
            if (!m_hitEnemy && enemy) return result;
            if (character.IsPlayer() && m_owner != null && m_owner.IsPlayer() && m_owner != character && !character.IsPVPEnabled() && !m_ignorePVP) return result;
        }
        else if (!m_hitProps) return result;
        Vector3 dir = m_attackForceForward ? transform.forward : (hitPoint - transform.position).normalized;
        HitData hit = new HitData();
        hit.m_hitCollider = collider;
        hit.m_damage = GetDamage();
        hit.m_pushForce = m_attackForce;
        hit.m_backstabBonus = m_backstabBonus;
        hit.m_point = hitPoint;
        hit.m_dir = dir;
        hit.m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
        hit.m_skill = m_skill;
        hit.m_dodgeable = m_dodgeable;
        hit.m_blockable = m_blockable;
        hit.m_toolTier = (short)m_toolTier;
        hit.m_radius = m_radius;
        hit.m_ignorePVP = m_ignorePVP;
        hit.SetAttacker(m_owner);
        if (m_scaleDamageByDistance)
            hit.m_damage.Modify(Mathf.Clamp01(1f - Vector3.Distance(transform.position, hitPoint) / Mathf.Max(0.01f, m_radius)));
        destructible.Damage(hit);
        return true;
    }
}

/// <summary>Something picked by hand (berries, a deposit): Interact sends RPC_Pick, which drops its
/// items and hides it (or removes it when it never comes back); it comes back after m_respawnTimeMinutes.</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public GameObject m_hideWhenPicked;
    public bool m_useInteractAnimation;
    public bool m_defaultPicked;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public bool m_picked;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked);
        SetPicked(m_picked);
        if (m_respawnTimeMinutes > 0f) InvokeRepeating("UpdateRespawn", UnityEngine.Random.Range(1f, 5f), 60f);
    }

    public string GetHoverText()
    {
        if (m_picked) return "";
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up");
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return Localization.instance.Localize(m_overrideName);
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : name;
    }

    /// <summary>Comes back once the respawn time has passed since it was picked.</summary>
    public void UpdateRespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked) return;
        long ticks = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        double minutes = (ZNet.instance.GetTime() - new DateTime(ticks)).TotalMinutes;
        if (minutes > m_respawnTimeMinutes) SetPicked(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || m_picked) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return m_useInteractAnimation;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        int amount = m_amount + bonus;
        int offset = 0;
        if (m_itemPrefab != null)
            for (int i = 0; i < amount; i++) Drop(m_itemPrefab, offset++, 1);
        if (m_extraDrops != null && !m_extraDrops.IsEmpty())
            foreach (var kv in m_extraDrops.GetDropListItems()) Drop(kv.Key, offset++, kv.Value);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    public void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_respawnTimeMinutes > 0f || m_hideWhenPicked != null) m_nview.GetZDO().Set(ZDOVars.s_picked, m_picked);
        if (picked && m_respawnTimeMinutes > 0f) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        if (picked && m_respawnTimeMinutes <= 0f && m_hideWhenPicked == null) m_nview.Destroy();
    }

    public void Drop(GameObject prefab, int offset, int stack)
    {
        if (prefab == null) return;
        Vector2 r = UnityEngine.Random.insideUnitCircle * 0.2f;
        Vector3 at = transform.position + Vector3.up * m_spawnOffset + new Vector3(r.x, 0.5f * offset, r.y);
        GameObject go = Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null) { drop.SetStack(stack); ItemDrop.OnCreateNew(drop); }
        Rigidbody body = go.GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = Vector3.up * 4f;
    }
}

/// <summary>A rock made of pieces (each child collider is an area with its own health); hits reach the
/// area their collider belongs to through RPC_Damage; a broken area drops its items.</summary>
public class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    [Serializable]
    public class HitArea
    {
        public Collider m_collider;
        public MeshRenderer m_meshRenderer;
        public float m_health;
    }

    public string m_name = "";
    public float m_health = 2f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public List<HitArea> m_hitAreas;
    [NonSerialized] public bool m_allDestroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SetupColliders();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
        m_nview.Register<int, float>("RPC_SetAreaHealth", RPC_SetAreaHealth);
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            m_hitAreas[i].m_health = m_nview.GetZDO().GetFloat("Health" + i, m_health);
            UpdateArea(m_hitAreas[i]);
        }
    }

    public void SetupColliders()
    {
        m_hitAreas = new List<HitArea>();
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
        {
            if (c.transform == transform) continue;
            m_hitAreas.Add(new HitArea { m_collider = c, m_meshRenderer = c.GetComponent<MeshRenderer>(), m_health = m_health });
        }
    }

    private static void UpdateArea(HitArea area)
    {
        bool alive = area.m_health > 0f;
        if (area.m_collider != null) area.m_collider.gameObject.SetActive(alive);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public int GetAreaIndex(Collider area)
    {
        for (int i = 0; i < m_hitAreas.Count; i++) if (m_hitAreas[i].m_collider == area) return i;
        return -1;
    }

    public HitArea GetHitArea(int index) => m_hitAreas != null && index >= 0 && index < m_hitAreas.Count ? m_hitAreas[index] : null;

    public static readonly Collider[] m_tempColliders = new Collider[128];
    public static readonly HashSet<Collider> m_tempColliderSet = new HashSet<Collider>();

    /// <summary>A hit with a radius (a blast) damages every piece its sphere finds, as far as the game's
    /// 128-collider buffer reaches; any other hit damages the piece it struck.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || m_hitAreas == null) return;
        if (hit.m_hitCollider == null || hit.m_radius > 0f)
        {
            m_tempColliderSet.Clear();
            int found = Physics.OverlapSphereNonAlloc(hit.m_point, hit.m_radius > 0f ? hit.m_radius : 0.05f, m_tempColliders,
                LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain"));
            for (int i = 0; i < found; i++)
            {
                Transform parent = m_tempColliders[i].transform.parent;
                if (parent == transform || (parent != null && parent.parent == transform)) m_tempColliderSet.Add(m_tempColliders[i]);
            }
            foreach (Collider piece in m_tempColliderSet)
            {
                int area = GetAreaIndex(piece);
                if (area < 0) continue;
                m_nview.InvokeRPC("RPC_Damage", hit, area);
                if (m_allDestroyed) return;
            }
            return;
        }
        int index = GetAreaIndex(hit.m_hitCollider);
        if (index == -1) return;
        m_nview.InvokeRPC("RPC_Damage", hit, index);
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_allDestroyed) return;
        DamageArea(hitAreaIndex, hit.Clone());
    }

    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        HitArea area = GetHitArea(hitAreaIndex);
        if (area == null || area.m_health <= 0f) return false;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        float damage = hit.GetTotalDamage();
        if (hit.m_toolTier < m_minToolTier || damage <= 0f) return false;
        Vector3 centre = area.m_collider != null ? area.m_collider.bounds.center : hit.m_point;
        area.m_health -= damage;
        m_nview.GetZDO().Set("Health" + hitAreaIndex, area.m_health);
        if (area.m_health > 0f) return false;
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetAreaHealth", hitAreaIndex, area.m_health);
        foreach (GameObject drop in m_dropItems.GetDropList())
            Instantiate(drop, centre + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
        if (AllDestroyed())
        {
            m_allDestroyed = true;
            m_nview.Destroy();
        }
        return true;
    }

    public void RPC_SetAreaHealth(long sender, int index, float health)
    {
        HitArea area = GetHitArea(index);
        if (area == null) return;
        area.m_health = health;
        UpdateArea(area);
    }

    public bool AllDestroyed()
    {
        foreach (HitArea a in m_hitAreas) if (a.m_health > 0f) return false;
        return true;
    }
}

/// <summary>What the things that keep their health in the ZDO (a rock in one piece, a breakable, a tree, a log)
/// do with a hit: it is cut by their modifiers; one below their tool tier, or doing no more than the threshold,
/// changes nothing (false); otherwise its damage comes off the health, which is given back.</summary>
internal static class StandInHits
{
    internal static bool TakeHit(ZNetView nview, HitData hit, HitData.DamageModifiers modifiers, int minToolTier, float fullHealth,
        out float health, float threshold = 0f)
    {
        health = 0f;
        hit.ApplyResistance(modifiers, out HitData.DamageModifier mod);
        float damage = hit.GetTotalDamage();
        if (hit.m_toolTier < minToolTier || damage <= threshold) return false;
        health = nview.GetZDO().GetFloat(ZDOVars.s_health, fullHealth) - damage;
        nview.GetZDO().Set(ZDOVars.s_health, health);
        return true;
    }
}

/// <summary>A rock in one piece: pickaxe damage wears its health down; then it drops its items and goes.</summary>
public class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public bool m_removeWhenDestroyed = true;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Hit", RPC_Hit);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Hit", hit); }

    public void RPC_Hit(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        if (!StandInHits.TakeHit(m_nview, hit.Clone(), m_damageModifiers, m_minToolTier, m_health, out float health) || health > 0f) return;
        foreach (GameObject drop in m_dropItems.GetDropList())
            Instantiate(drop, transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
        if (m_removeWhenDestroyed) m_nview.Destroy();
    }
}

/// <summary>Something that breaks (a small rock, a pile): health wears down by hits; then m_onDestroyed runs and it goes.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public float m_minDamageTreshold;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Action m_onDestroyed;
    [NonSerialized] public Action m_onDamaged;
    [NonSerialized] public bool m_destroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_destroyed) return;
        hit = hit.Clone();
        if (!StandInHits.TakeHit(m_nview, hit, m_damages, m_minToolTier, m_health, out float health, m_minDamageTreshold)) return;
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_onDestroyed?.Invoke();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>Drops its table's items where its Destructible (or WearNTear) broke.</summary>
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;

    public void Awake()
    {
        Destructible d = GetComponent<Destructible>();
        if (d != null) d.m_onDestroyed += OnDestroyed;
        WearNTear w = GetComponent<WearNTear>();
        if (w != null) w.m_onDestroyed += OnDestroyed;
    }

    public void OnDestroyed()
    {
        float y = m_spawnYOffset;
        foreach (var kv in m_dropWhenDestroyed.GetDropListItems())
            for (int i = 0; i < kv.Value; i++)
            {
                GameObject go = Instantiate(kv.Key, transform.position + Vector3.up * y, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null) ItemDrop.OnCreateNew(drop);
                y += m_spawnYStep;
            }
    }
}

/// <summary>A built piece's wear: health in the ZDO, damage through RPC_Damage, m_onDestroyed and the
/// piece's resources back when it breaks or is removed; in the Ashlands, ash and lava hurt it.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public bool m_burnable = true;
    public bool m_ashDamageImmune;
    public float m_ashDamageResist;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Piece m_piece;
    [NonSerialized] public Action m_onDestroyed;
    [NonSerialized] public Action m_onDamaged;
    [NonSerialized] public Heightmap.Biome m_biome;
    [NonSerialized] public bool m_inAshlands;
    [NonSerialized] public bool m_haveRoof;
    [NonSerialized] public bool m_haveAshRoof;
    [NonSerialized] public GameObject m_ashroof;
    [NonSerialized] public float m_lavaValue;
    [NonSerialized] public float m_coverTimer;
    [NonSerialized] public float m_ashTimer;
    [NonSerialized] public bool m_destroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || !m_nview.IsValid()) return;
        s_allInstances.Add(this);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<bool>("RPC_Remove", RPC_Remove);
        m_nview.Register("RPC_Repair", RPC_Repair);
        m_biome = Heightmap.FindBiome(transform.position);
        m_inAshlands = m_biome == Heightmap.Biome.AshLands;
    }

    public void OnDestroy() { s_allInstances.Remove(this); }

    public void OnPlaced() { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => Mathf.Clamp01(GetHealth() / Mathf.Max(0.001f, m_health));
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_destroyed || GetHealth() <= 0f) return;
        hit = hit.Clone();
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        if (hit.m_toolTier < m_minToolTier) return;
        ApplyDamage(hit.GetTotalDamage(), hit);
    }

    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        if (damage <= 0f || m_destroyed) return false;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hitData);
        return true;
    }

    public void RPC_Repair(long sender) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }

    public void Remove(bool blockDrop = false) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Remove", blockDrop); }
    public void RPC_Remove(long sender, bool blockDrop) { if (m_nview.IsOwner()) Destroy(null, blockDrop); }

    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        m_onDestroyed?.Invoke();
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Looks for a roof (anything solid up to 30 m above) and the lava below.</summary>
    public void UpdateCover(float dt)
    {
        m_coverTimer += dt;
        if (m_coverTimer < 4f) return;
        m_coverTimer = 0f;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        Vector3 top = transform.position + Vector3.up * 0.5f;
        m_haveRoof = false;
        foreach (RaycastHit hit in Physics.RaycastAll(top, Vector3.up, 30f, mask, QueryTriggerInteraction.Ignore))
            if (hit.collider != null && !hit.collider.transform.IsChildOf(transform)) { m_haveRoof = true; break; }
        m_haveAshRoof = m_haveRoof;
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        m_lavaValue = hm != null ? hm.GetLava(transform.position) : 0f;
    }

    public void Update()
    {
        // Wear happens here only in the Ashlands, from ash and lava. The game also wears uncovered
        // pieces down in rain elsewhere and breaks pieces that lose structural support. This stub
        // has neither, so a piece outside the Ashlands loses health only through Damage or Fire.
        if (!m_inAshlands || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_destroyed) return;
        UpdateCover(Time.deltaTime);
        m_ashTimer += Time.deltaTime;
        if (m_ashTimer < 1f) return;
        m_ashTimer = 0f;
        if (m_ashDamageImmune) return;
        float damage = 0f;
        if (!m_haveAshRoof && Game.instance != null) damage += Game.instance.m_ashDamage * (1f - m_ashDamageResist);
        if (m_lavaValue > 0.2f && m_burnable) damage += 20f * m_lavaValue;
        if (damage > 0f) ApplyDamage(damage);
    }
}

/// <summary>What TreeBase and TreeLog share (stand-in only): the damage RPC; once the health is gone,
/// the drops fall where the part says and the part goes.</summary>
public abstract class StandInTree : MonoBehaviour, IDestructible
{
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    [NonSerialized] public ZNetView m_nview;

    protected abstract float StandInHealth { get; }
    protected abstract HitData.DamageModifiers StandInModifiers { get; }
    protected abstract Vector3 StandInDropPoint();
    protected virtual void StandInFallen() { }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        if (!StandInHits.TakeHit(m_nview, hit.Clone(), StandInModifiers, m_minToolTier, StandInHealth, out float health) || health > 0f) return;
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList())
            Instantiate(drop, StandInDropPoint(), Quaternion.identity);
        StandInFallen();
        m_nview.Destroy();
    }
}

/// <summary>A standing tree: chopping wears it down; then it drops its logs' items and goes.</summary>
public class TreeBase : StandInTree
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damageModifiers;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;

    protected override float StandInHealth => m_health;
    protected override HitData.DamageModifiers StandInModifiers => m_damageModifiers;
    protected override Vector3 StandInDropPoint() => transform.position + Vector3.up * 1f + UnityEngine.Random.insideUnitSphere * 0.5f;

    protected override void StandInFallen()
    {
        if (m_stubPrefab != null) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position + Vector3.up * 2f, transform.rotation);
    }
}

public class TreeLog : StandInTree
{
    public float m_health = 60f;
    public HitData.DamageModifiers m_damages;

    protected override float StandInHealth => m_health;
    protected override HitData.DamageModifiers StandInModifiers => m_damages;
    protected override Vector3 StandInDropPoint() => transform.position + Vector3.up * 0.5f;
}

/// <summary>A fire on the ground: burns what is within its radius once a second until its time is up.</summary>
public class Fire : MonoBehaviour
{
    public float m_burnTime = 10f;
    public float m_radius = 1.5f;
    public float m_fireDamage = 5f;
    [NonSerialized] public float m_timer;
    [NonSerialized] public float m_age;

    public void Update()
    {
        m_age += Time.deltaTime;
        m_timer += Time.deltaTime;
        if (m_timer >= 1f)
        {
            m_timer = 0f;
            foreach (Collider c in Physics.OverlapSphere(transform.position, m_radius))
            {
                GameObject go = Projectile.FindHitObject(c);
                if (go == null) continue;
                WearNTear w = go.GetComponent<WearNTear>();
                if (w != null)
                {
                    if (w.m_burnable && !w.m_ashDamageImmune) w.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = m_fireDamage }, m_point = c.bounds.center });
                    continue;
                }
                Character ch = go.GetComponent<Character>();
                if (ch != null && !ch.m_tolerateFire) ch.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = m_fireDamage }, m_point = c.bounds.center });
            }
        }
        if (m_burnTime > 0f && m_age > m_burnTime)
        {
            if (GetComponent<ZNetView>() is ZNetView v && v.IsValid()) v.Destroy();
            else Destroy(gameObject);
        }
    }
}

/// <summary>The cart: Interact hitches it to (or unhitches it from) the user; while hitched its pull
/// point follows the puller's hip like a spring and the wheels turn as it rolls.</summary>
public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class LoadData
    {
        public GameObject m_gameobject;
        public float m_minPercentage;
    }

    public string m_name = "Cart";
    public Transform m_attachPoint;
    public Transform m_lineAttachPoints0;
    public Transform m_lineAttachPoints1;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public float m_detachDistance = 2f;
    public float m_breakForce = 10000f;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public float m_baseMass = 20f;
    public float m_wheelRadius = 0.5f;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public List<LoadData> m_loadVis = new List<LoadData>();
    public Container m_container;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public GameObject m_attachedObject;
    [NonSerialized] public Humanoid m_useRequester;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RequestOwn", RPC_RequestOwn);
        m_nview.Register("RequestDenied", RPC_RequestDenied);
        // The cart's mass is set once to m_baseMass here and never changes. In the game the mass
        // grows with the weight loaded into the container, and m_loadVis objects appear by how
        // full it is. This stub does neither, so m_container and m_loadVis are never read.
        if (m_body != null) m_body.mass = m_baseMass;
    }

    public void RPC_RequestOwn(long sender) { if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(sender); }
    public void RPC_RequestDenied(long sender) { m_useRequester = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (IsAttached(Player.m_localPlayer))
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Detach");
        return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Attach");
    }

    public string GetHoverName() => m_name;

    /// <summary>Hitches the cart to the user, or lets it go when already hitched to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner()) m_nview.InvokeRPC("RequestOwn");
        if (IsAttached(character)) { Detach(); return false; }
        if (CanAttach(character.gameObject)) AttachTo(character.gameObject);
        else character.Message(MessageHud.MessageType.Center, "Not in the right position");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool CanAttach(GameObject go)
    {
        if (transform.up.y < 0.1f || m_attachPoint == null) return false;
        Humanoid h = go.GetComponent<Humanoid>();
        if (h != null && (h.InDodge() || h.IsTeleporting())) return false;
        if (go.GetComponent<Player>() is Player p && p.IsAttached()) return false;
        return Vector3.Distance(go.transform.position + m_attachOffset, m_attachPoint.position) < m_detachDistance;
    }

    public void AttachTo(GameObject go)
    {
        DetachAll();
        // Attaching only records the puller, and FixedUpdate then pushes the cart by setting its
        // velocity. In the game, attaching adds a joint between the cart and the puller, built
        // from m_spring, m_springDamping and m_breakForce. Those three fields have no effect in
        // this stub.
        m_attachedObject = go;
    }

    public static void DetachAll()
    {
        foreach (Vagon v in FindObjectsByType<Vagon>(FindObjectsSortMode.None)) v.Detach();
    }

    public void Detach() { m_attachedObject = null; }

    public bool IsAttached() => m_attachedObject != null;
    public bool IsAttached(Character character) => character != null && m_attachedObject == character.gameObject;

    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_body == null) return;
        float dt = Time.fixedDeltaTime;
        if (m_attachedObject != null)
        {
            Character puller = m_attachedObject.GetComponent<Character>();
            if (puller != null && puller.IsDead()) Detach();
        }
        if (m_attachedObject != null && m_attachPoint != null)
        {
            Vector3 anchor = m_attachedObject.transform.position + m_attachedObject.transform.rotation * m_attachOffset;
            Vector3 error = anchor - m_attachPoint.position;
            error.y = 0f;
            if (error.magnitude > m_detachDistance * 3f) Detach();
            else
            {
                Vector3 v = m_body.linearVelocity;
                Vector3 pull = error.magnitude > 0.05f ? error * 8f : Vector3.zero;
                Rigidbody pullerBody = m_attachedObject.GetComponent<Rigidbody>();
                if (pullerBody != null) pull += new Vector3(pullerBody.linearVelocity.x, 0f, pullerBody.linearVelocity.z) * 0.5f;
                if (pull.magnitude > 15f) pull = pull.normalized * 15f;
                m_body.linearVelocity = new Vector3(pull.x, v.y, pull.z);
                Vector3 face = anchor - transform.position;
                face.y = 0f;
                if (face.sqrMagnitude > 0.01f)
                {
                    Vector3 fwd = m_attachPoint.position - transform.position;
                    fwd.y = 0f;
                    if (fwd.sqrMagnitude > 0.0001f)
                    {
                        float turn = Vector3.SignedAngle(fwd, face, Vector3.up);
                        transform.rotation = Quaternion.Euler(0f, Mathf.Clamp(turn, -180f * dt, 180f * dt), 0f) * transform.rotation;
                    }
                }
            }
        }
        else if (GetComponent<Joint>() == null)
        {
            // rolling friction when nobody pulls
            Vector3 v = m_body.linearVelocity;
            m_body.linearVelocity = new Vector3(v.x * (1f - Mathf.Clamp01(dt * 2f)), v.y, v.z * (1f - Mathf.Clamp01(dt * 2f)));
        }
        KeepOnGround();
        TurnWheels(dt);
    }

    private void KeepOnGround()
    {
        if (ZoneSystem.instance != null) Character.StandInLiftOntoGround(transform, m_body, 0f);
    }

    private void TurnWheels(float dt)
    {
        float forward = Vector3.Dot(m_body.linearVelocity, transform.forward);
        float degrees = forward * dt / Mathf.Max(0.05f, m_wheelRadius) * Mathf.Rad2Deg;
        foreach (Rigidbody wheel in m_wheels)
            if (wheel != null) wheel.transform.localRotation *= Quaternion.Euler(degrees, 0f, 0f);
    }
}

/// <summary>A door into (or out of) a place: Interact sends the user to the target point.</summary>
public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "Enter";
    public string m_enterText = "";
    public Teleport m_targetPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null) return false;
        if (character.TeleportTo(m_targetPoint.GetTeleportPoint(), m_targetPoint.transform.rotation, false))
        {
            if (!string.IsNullOrEmpty(m_enterText) && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_enterText);
            return true;
        }
        return false;
    }

    public Vector3 GetTeleportPoint() => transform.position + transform.forward;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    public string GetHoverName() => m_hoverText;
}
