// Stand-in for the game's assembly (assembly_valheim, Valheim): creatures and their fights - HitData,
// Character (health, damage through RPC_Damage, death, movement and UpdateRotation), Humanoid
// (inventory, equipment, attacks), Attack, VisEquipment, CharacterDrop, BaseAI, MonsterAI, Tameable,
// Sadle. The Player is in Player.cs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One hit: its damage by type, where, from whom, with what tool tier.</summary>
public class HitData
{
    /// <summary>
    /// Damage reaches a creature through IDestructible.Damage and Character.RPC_Damage, whether it
    /// comes from Attack.MakeHitData in a melee, area or projectile attack or from any other
    /// HitData. RPC_Damage scales a copy of the hit for backstab, stagger, block, resistances and
    /// the player's armour. ApplyDamage then writes the new health to the ZDO through SetHealth,
    /// and OnDeath runs at zero health. OnDeath raises m_onDeath, which is where CharacterDrop and
    /// Tameable hook in. On the owner, each FixedUpdate ticks status effects and timers and then
    /// moves and turns the body along m_moveDir. MonsterAI sets that direction as it finds targets,
    /// and a ridden saddle does the same through UpdateRiding.
    /// </summary>
    public enum DamageModifier { Normal = 0, Resistant = 1, Weak = 2, Immune = 3, Ignore = 4, VeryResistant = 5, VeryWeak = 6, SlightlyResistant = 7, SlightlyWeak = 8 }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.Immune: return 0f;
                case DamageModifier.Ignore: return 0f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                default: return 1f;
            }
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalPhysicalDamage() => m_damage + m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Apply(DamageModifiers mods)
        {
            m_blunt *= DamageModifiers.Factor(mods.m_blunt); m_slash *= DamageModifiers.Factor(mods.m_slash);
            m_pierce *= DamageModifiers.Factor(mods.m_pierce); m_chop *= DamageModifiers.Factor(mods.m_chop);
            m_pickaxe *= DamageModifiers.Factor(mods.m_pickaxe); m_fire *= DamageModifiers.Factor(mods.m_fire);
            m_frost *= DamageModifiers.Factor(mods.m_frost); m_lightning *= DamageModifiers.Factor(mods.m_lightning);
            m_poison *= DamageModifiers.Factor(mods.m_poison); m_spirit *= DamageModifiers.Factor(mods.m_spirit);
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public float m_skillLevel;
    public short m_itemLevel;
    public HitType m_hitType;
    public float m_healthReturn;
    public float m_radius;
    public Collider m_hitCollider;
    [NonSerialized] public Character m_attackerCharacter;

    public HitData() { }

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        ZNetView v = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = v != null && v.IsValid() ? v.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        if (m_attacker == ZDOID.None || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.Apply(modifiers);
        // This always reports Normal here; the game's version reports the modifier that mattered
        // most for the hit (immune, resistant, weak and so on).
        significantModifier = DamageModifier.Normal;
    }

    public void ApplyArmor(float ac)
    {
        if (ac <= 0f) return;
        float total = m_damage.GetTotalPhysicalDamage() + m_damage.GetTotalElementalDamage();
        if (total <= 0f) return;
        // Here a hit below half the armour becomes total²/(2·ac), and any larger hit becomes total
        // − ac, clamped at zero. For example, 8 damage against 10 armour comes to 0. The game uses
        // total − ac only when the damage is more than twice the armour and total²/(4·ac)
        // otherwise, so the same hit would deal 1.6.
        float after = total < ac / 2f ? total * total / (ac * 2f) : total - ac;
        float f = Mathf.Clamp01(after / total);
        m_damage.m_damage *= f; m_damage.m_blunt *= f; m_damage.m_slash *= f; m_damage.m_pierce *= f;
        m_damage.m_fire *= f; m_damage.m_frost *= f; m_damage.m_lightning *= f;
    }

    public override string ToString() => "HitData total " + GetTotalDamage() + " chop " + m_damage.m_chop + " pickaxe " + m_damage.m_pickaxe + " at " + m_point;
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

/// <summary>Something a rider steers (a saddle).</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    bool IsValid();
}

/// <summary>A creature or the player: health kept in the ZDO, damage through RPC_Damage, death, and
/// movement from m_moveDir with the turn in UpdateRotation.</summary>
public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players = 0, AnimalsVeg = 1, ForestMonsters = 2, Undead = 3, Demon = 4, MountainMonsters = 5, SeaMonsters = 6,
        PlainsMonsters = 7, Boss = 8, MistlandsMonsters = 9, Dverger = 10, PlayerSpawned = 11, TrainingDummy = 12
    }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_runTurnSpeed = 300f;
    public float m_turnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 8f;
    public float m_swimSpeed = 2f;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public Transform m_eye;
    public GameObject m_visual;
    public bool m_tolerateFire;

    [NonSerialized] public Action m_onDeath;
    [NonSerialized] public Action<float, Character> m_onDamaged;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public CapsuleCollider m_collider;
    [NonSerialized] public ZSyncAnimation m_zanim;
    [NonSerialized] public Animator m_animator;
    [NonSerialized] public BaseAI m_baseAI;
    [NonSerialized] public SEMan m_seman;
    [NonSerialized] public float m_backstabTime = -99999f;
    [NonSerialized] public Quaternion m_lookYaw = Quaternion.identity;
    [NonSerialized] public Vector3 m_lookDir = Vector3.forward;
    [NonSerialized] public Vector3 m_moveDir = Vector3.zero;
    [NonSerialized] public Vector3 m_pushForce = Vector3.zero;
    [NonSerialized] public Vector3 m_currentVel = Vector3.zero;
    [NonSerialized] public bool m_run;
    [NonSerialized] public bool m_walk;
    [NonSerialized] public bool m_crouchToggled;
    [NonSerialized] public bool m_tamed;
    [NonSerialized] public bool m_dead;
    [NonSerialized] public float m_staggerTimer;
    [NonSerialized] public float m_dodgeTimer;
    [NonSerialized] public float m_extraMass;
    [NonSerialized] public float m_originalMass = -1f;
    [NonSerialized] public bool m_pvp;
    [NonSerialized] public int m_level = 1;
    [NonSerialized] public float m_lastGroundTouch;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        m_lookDir = transform.forward;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
        m_nview.Register<Vector3, Quaternion, bool>("RPC_TeleportTo", RPC_TeleportTo);
        ZDO zdo = m_nview.GetZDO();
        m_tamed = zdo.GetBool(ZDOVars.s_tamed, m_tamed);
        m_level = zdo.GetInt(ZDOVars.s_level, 1);
        if (zdo.GetFloat(ZDOVars.s_health, -1f) < 0f) SetHealth(GetMaxHealth());
    }

    public virtual void Start() { }

    public virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;

    // --- health and damage ---------------------------------------------------------------------

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
        if (GetHealth() <= 0f && !m_dead) OnDeath();
    }

    public void RPC_Heal(long sender, float hp, bool showText) { if (!IsDead()) SetHealth(GetHealth() + hp); }

    public bool IsDead() => m_dead;
    public virtual bool IsPlayer() => false;

    /// <summary>Sends the hit to the character's owner (here: at once).</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting() || InCutscene()) return;
        hit = hit.Clone();
        if (hit.m_dodgeable && InDodge()) return;
        Character attacker = hit.GetAttacker();
        if (IsPlayer() && !IsPVPEnabled() && attacker != null && attacker.IsPlayer() && attacker != this && !hit.m_ignorePVP) return;
        if (m_baseAI != null && !m_baseAI.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.ApplyModifier(hit.m_backstabBonus);
        }
        if (IsStaggering() && !IsPlayer()) hit.ApplyModifier(2f);
        if (hit.m_blockable && this is Humanoid h && h.BlockAttack(hit, attacker)) return;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float fire = hit.m_damage.m_fire;
        hit.m_damage.m_fire = 0f;
        ApplyDamage(hit, true, true, mod);
        AddFireDamage(fire);
        hit.m_damage.m_fire = fire;
        ApplyPushback(hit);
        if (hit.m_statusEffectHash != 0 && m_seman != null) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
    }

    public virtual float GetBodyArmor() => 0f;

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || m_nview == null || !m_nview.IsValid()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0.1f) return;
        float health = GetHealth() - damage;
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        // Here a single hit must carry more than 40% of max health in stagger damage to stagger,
        // and the stagger lasts 1 second. The game instead adds stagger damage up over successive
        // hits, lets the total fade with time, and staggers once it passes the threshold.
        if (hit.m_damage.GetTotalStaggerDamage() > GetMaxHealth() * 0.4f) m_staggerTimer = 1f;
        SetHealth(health);
    }

    public void AddFireDamage(float damage)
    {
        if (damage <= 0f || m_seman == null) return;
        SE_Burning burning = m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true) as SE_Burning;
        if (burning != null) burning.AddFireDamage(damage);
        else ApplyDamage(new HitData { m_damage = new HitData.DamageTypes { m_fire = damage } }, true, false);
    }

    public void ApplyPushback(HitData hit) => ApplyPushback(hit.m_dir, hit.m_pushForce);

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f || dir == Vector3.zero || m_body == null) return;
        float force = pushForce / Mathf.Max(1f, m_body.mass) * 2.5f;
        dir.y = 0f;
        Vector3 v = dir.normalized * force;
        if (m_pushForce.magnitude < v.magnitude) m_pushForce = v;
    }

    /// <summary>Death: the drops (through CharacterDrop), m_onDeath, then the object and its ZDO go.</summary>
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // --- state ---------------------------------------------------------------------------------

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public bool IsPVPEnabled() => m_pvp;
    public bool InCutscene() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool InDodge() => m_dodgeTimer > 0f;
    public virtual bool IsTeleporting() => false;
    public virtual bool InAttack() => false;
    public int GetLevel() => m_level;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public GameObject GetVisual() => m_visual;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up * 0.9f;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => m_lookDir;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.magnitude <= Mathf.Epsilon) dir = transform.forward;
        m_lookDir = dir.normalized;
        Vector3 flat = dir; flat.y = 0f;
        if (flat.sqrMagnitude > 0.0001f) m_lookYaw = Quaternion.LookRotation(flat.normalized);
    }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public void SetWalk(bool walk) { m_walk = walk; }
    public bool IsRunning() => m_run && m_moveDir.magnitude > 0.1f;

    /// <summary>Extra mass the body carries (a towed load).</summary>
    public void SetExtraMass(float mass)
    {
        if (m_body == null) return;
        if (m_originalMass < 0f) m_originalMass = m_body.mass;
        m_extraMass = mass;
        m_body.mass = m_originalMass + mass;
    }

    public bool IsOnGround() => Time.time - m_lastGroundTouch < 0.2f;
    public bool IsSwimming() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.2f
        && ZoneSystem.instance.GetGroundHeight(transform.position) < ZoneSystem.instance.m_waterLevel - 1.2f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;
    public virtual bool AlwaysRotateCamera() => false;

    public virtual string GetHoverText() => Localization.instance.Localize(GetHoverName());
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_TeleportTo", pos, rot, distantTeleport);
        return true;
    }

    public void RPC_TeleportTo(long sender, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (m_body != null) { m_body.position = pos; m_body.linearVelocity = Vector3.zero; }
    }

    // --- motion --------------------------------------------------------------------------------

    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_seman?.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
        if (IsDead()) return;
        UpdateGroundContact();
        UpdateMotion(dt);
        CheckDeath();
    }

    public void UpdateGroundContact()
    {
        if (ZoneSystem.instance == null) return;
        if (ZoneSystem.instance.GetSolidHeight(transform.position + Vector3.up * 0.3f, out float h, 0) && transform.position.y - h < 0.3f)
            m_lastGroundTouch = Time.time;
        else if (ZoneSystem.instance.GetGroundHeight(transform.position) > transform.position.y - 0.3f)
            m_lastGroundTouch = Time.time;
    }

    public virtual bool CanMove() => !IsStaggering() && !IsDead();
    public virtual float GetAttackSpeedFactorMovement() => 1f;
    public virtual float GetJogSpeedFactor() => 1f;
    public virtual float GetRunSpeedFactor() => 1f;

    /// <summary>Walks the body along m_moveDir at its speed (status effects may change it), then turns it.</summary>
    public virtual void UpdateMotion(float dt)
    {
        if (m_body == null) return;
        Vector3 move = m_moveDir;
        move.y = 0f;
        if (move.magnitude > 1f) move.Normalize();
        float speed = m_run ? m_runSpeed * GetRunSpeedFactor() : m_walk ? m_walkSpeed : m_crouchToggled ? m_crouchSpeed : m_speed * GetJogSpeedFactor();
        if (IsSwimming()) speed = m_swimSpeed;
        speed *= GetAttackSpeedFactorMovement();
        if (m_seman != null) m_seman.ApplyStatusEffectSpeedMods(ref speed, move);
        if (!CanMove()) move = Vector3.zero;
        Vector3 target = move * speed;
        m_currentVel = Vector3.MoveTowards(m_currentVel, target, Mathf.Max(speed, 1f) * m_acceleration * 10f * dt);
        Vector3 vel = m_body.linearVelocity;
        Vector3 horizontal = m_currentVel + m_pushForce;
        m_body.linearVelocity = new Vector3(horizontal.x, vel.y, horizontal.z);
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, dt * 5f);
        if (m_pushForce.magnitude < 0.05f) m_pushForce = Vector3.zero;
        UpdateRotation(m_run ? m_runTurnSpeed : m_turnSpeed, dt);
        KeepAboveGround();
    }

    /// <summary>Nobody falls through the ground: the body stands on it.</summary>
    public void KeepAboveGround()
    {
        if (ZoneSystem.instance == null || m_body == null) return;
        StandInLiftOntoGround(transform, m_body, 0.05f);
    }

    /// <summary>A body (a character's, a cart's) more than <paramref name="slack"/> below the ground is set on
    /// it, and stops falling.</summary>
    internal static void StandInLiftOntoGround(Transform transform, Rigidbody body, float slack)
    {
        if (!ZoneSystem.instance.GetGroundHeight(transform.position, out float h)) return;
        if (transform.position.y < h - slack)
        {
            Vector3 p = transform.position; p.y = h;
            transform.position = p;
            body.position = p;
            Vector3 v = body.linearVelocity;
            if (v.y < 0f) body.linearVelocity = new Vector3(v.x, 0f, v.z);
        }
    }

    /// <summary>Turns towards the move direction (or the look yaw when not moving or when the camera
    /// decides), at most turnSpeed degrees per second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRotation(float turnSpeed, float dt)
    {
        Quaternion to = AlwaysRotateCamera() || m_moveDir == Vector3.zero ? m_lookYaw : Quaternion.LookRotation(Flat(m_moveDir));
        float delta = Mathf.DeltaAngle(transform.rotation.eulerAngles.y, to.eulerAngles.y);
        float factor = 1f;
        if (!IsPlayer()) factor = Mathf.Pow(Mathf.Clamp01(Mathf.Abs(delta) / 90f), 0.5f);
        Quaternion rotation = Quaternion.RotateTowards(transform.rotation, to, turnSpeed * factor * dt);
        if (Mathf.Abs(delta) > 0.001f) transform.rotation = rotation;
    }

    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.000001f ? v.normalized : Vector3.forward; }

    public void CheckDeath()
    {
        if (!IsDead() && GetHealth() <= 0f) OnDeath();
    }
}

/// <summary>An attack of a weapon: melee hits in front, or projectiles with the weapon's (or the
/// ammo's) projectile, fired along Humanoid.GetAimDir.</summary>
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public bool m_consumeItem;
    public float m_attackStamina = 20f;
    public float m_speedFactor = 0.2f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_recoilPushback;
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public bool m_multiHit = true;
    public bool m_requiresReload;
    public string m_reloadAnimation = "";
    public float m_reloadTime = 2f;
    public bool m_bowDraw;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public bool m_useCharacterFacing;
    public float m_launchAngle;
    public int m_projectiles = 1;
    public float m_duration = 0.6f;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public ItemDrop.ItemData m_ammoItem;
    [NonSerialized] public float m_time;
    [NonSerialized] public bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool IsDone() => m_done;

    public void Update(float dt)
    {
        m_time += dt;
        if (m_time >= m_duration) m_done = true;
    }

    public void Stop() { m_done = true; }

    /// <summary>Starts (and at once triggers) the attack; false when it cannot start.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (character.IsPlayer() && character is Player p && m_attackStamina > 0f && !p.HaveStamina(m_attackStamina * 0.1f))
        {
            p.Message(MessageHud.MessageType.TopLeft, "Not enough stamina");
            return false;
        }
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = FindAmmo(character, weapon);
            if (m_ammoItem == null)
            {
                character.Message(MessageHud.MessageType.Center, "No ammo (" + weapon.m_shared.m_ammoType + ")");
                return false;
            }
        }
        if (character is Player sp && m_attackStamina > 0f) sp.UseStamina(m_attackStamina);
        // The hit or the volley happens during Start here. In the game, Start only begins the
        // attack animation, and the damage comes later when the animation's trigger event fires.
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) FireProjectileBurst();
        else if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
        else if (m_attackType == AttackType.Area) DoAreaAttack();
        if (m_recoilPushback != 0f) character.ApplyPushback(-character.transform.forward, m_recoilPushback);
        if (m_consumeItem)
        {
            character.GetInventory().RemoveOneItem(weapon);
            if (!character.GetInventory().ContainsItem(weapon)) character.UnequipItem(weapon, false);
        }
        return true;
    }

    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData equipped = character.m_ammoItem;
        if (equipped != null && character.GetInventory().ContainsItem(equipped) && equipped.m_shared.m_ammoType == weapon.m_shared.m_ammoType)
            return equipped;
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
            if ((item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable
                 || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                && item.m_shared.m_ammoType == weapon.m_shared.m_ammoType && item != weapon)
                return item;
        return null;
    }

    public Transform GetAttackOrigin()
    {
        if (!string.IsNullOrEmpty(m_attackOriginJoint) && m_character.GetVisual() != null)
        {
            Transform t = Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint);
            if (t != null) return t;
        }
        return m_character.transform;
    }

    public Vector3 GetProjectileSpawnPoint(out Vector3 aimDir)
    {
        Transform origin = GetAttackOrigin();
        Transform t = m_character.transform;
        Vector3 spawn = origin == t
            ? t.position + t.up * m_attackHeight + t.forward * m_attackRange + t.right * m_attackOffset
            : origin.position + t.up * m_attackHeight + t.forward * m_attackRange + t.right * m_attackOffset;
        aimDir = m_character.GetAimDir(spawn);
        if (m_useCharacterFacing) aimDir = t.forward;
        return spawn;
    }

    public HitData MakeHitData()
    {
        var hit = new HitData();
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_damage.Add(m_weapon.GetDamage());
        hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect != null ? m_weapon.m_shared.m_attackStatusEffect.NameHash() : 0;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_skillLevel = m_character.GetSkillLevel(m_weapon.m_shared.m_skillType);
        hit.m_itemLevel = (short)m_weapon.m_quality;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        hit.m_damage.Modify(m_damageMultiplier);
        return hit;
    }

    public void FireProjectileBurst()
    {
        GameObject projectile = m_attackProjectile;
        ItemDrop.ItemData ammo = m_ammoItem;
        if (ammo != null && ammo.m_shared.m_attack != null && ammo.m_shared.m_attack.m_attackProjectile != null)
            projectile = ammo.m_shared.m_attack.m_attackProjectile;
        if (projectile == null) return;
        Vector3 spawn = GetProjectileSpawnPoint(out Vector3 aimDir);
        if (m_launchAngle != 0f)
        {
            Vector3 axis = Vector3.Cross(Vector3.up, aimDir);
            aimDir = Quaternion.AngleAxis(m_launchAngle, axis) * aimDir;
        }
        float skill = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            float accuracy = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, skill);
            Vector3 dir = aimDir;
            if (accuracy > 0f)
            {
                Vector3 axis = Vector3.Cross(dir, Vector3.up);
                dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), Vector3.up) * dir;
                if (axis.sqrMagnitude > 0f) dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-accuracy, accuracy), axis) * dir;
            }
            float speed = m_randomVelocity ? UnityEngine.Random.Range(m_projectileVelMin, m_projectileVel) : m_projectileVel;
            HitData hit = MakeHitData();
            if (ammo != null) hit.m_damage.Add(ammo.GetDamage());
            GameObject go = UnityEngine.Object.Instantiate(projectile, spawn, Quaternion.LookRotation(dir));
            IProjectile ip = go.GetComponent<IProjectile>();
            ip?.Setup(m_character, dir * speed, m_attackHitNoise, hit, m_weapon, ammo);
        }
        if (ammo != null && ammo != m_weapon)
        {
            m_character.GetInventory().RemoveItem(ammo, 1);
            if (!m_character.GetInventory().ContainsItem(ammo) && ammo == m_character.m_ammoItem) m_character.m_ammoItem = null;
        }
    }

    public bool m_randomVelocity;

    /// <summary>Hits the nearest thing within reach in front of the character.</summary>
    public void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 from = t.position + Vector3.up * m_attackHeight;
        Vector3 dir = m_character.GetLookDir();
        dir.y = Mathf.Clamp(dir.y, -0.7f, 0.7f);
        dir.Normalize();
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        RaycastHit[] hits = Physics.SphereCastAll(from, 0.3f, dir, m_attackRange + 0.5f, mask, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit rh in hits)
        {
            if (rh.collider == null || rh.collider.transform.IsChildOf(t)) continue;
            GameObject target = Projectile.FindHitObject(rh.collider);
            IDestructible destructible = target != null ? target.GetComponent<IDestructible>() : null;
            if (destructible == null) continue;
            if (destructible is Character c && !BaseAI.IsEnemy(m_character, c) && !(m_character.IsPlayer() && c.IsPlayer() && c.IsPVPEnabled())) continue;
            HitData hit = MakeHitData();
            hit.m_point = rh.point == Vector3.zero ? rh.collider.bounds.center : rh.point;
            hit.m_dir = dir;
            hit.m_hitCollider = rh.collider;
            destructible.Damage(hit);
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
            if (!m_multiHit) break;
            break;
        }
    }

    public void DoAreaAttack()
    {
        Vector3 centre = m_character.transform.position + m_character.transform.forward * m_attackRange * 0.5f;
        foreach (Collider col in Physics.OverlapSphere(centre, m_attackRange))
        {
            GameObject target = Projectile.FindHitObject(col);
            if (target == null || target == m_character.gameObject) continue;
            IDestructible d = target.GetComponent<IDestructible>();
            if (d == null) continue;
            HitData hit = MakeHitData();
            hit.m_point = col.bounds.center;
            hit.m_dir = (col.bounds.center - centre).normalized;
            d.Damage(hit);
        }
    }
}

/// <summary>What a character carries and holds: the inventory, the items in its hands, its attacks.</summary>
public class Humanoid : Character
{
    public float m_blockStaminaDrain = 25f;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop m_unarmedWeapon;

    [NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_leftItem;
    [NonSerialized] public ItemDrop.ItemData m_chestItem;
    [NonSerialized] public ItemDrop.ItemData m_legItem;
    [NonSerialized] public ItemDrop.ItemData m_helmetItem;
    [NonSerialized] public ItemDrop.ItemData m_shoulderItem;
    [NonSerialized] public ItemDrop.ItemData m_utilityItem;
    [NonSerialized] public ItemDrop.ItemData m_ammoItem;
    [NonSerialized] public ItemDrop.ItemData m_hiddenLeftItem;
    [NonSerialized] public ItemDrop.ItemData m_hiddenRightItem;
    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public bool m_currentAttackIsSecondary;
    [NonSerialized] public Attack m_previousAttack;
    [NonSerialized] public float m_timeSinceLastAttack;
    [NonSerialized] public VisEquipment m_visEquipment;
    [NonSerialized] public ItemDrop.ItemData.AnimationState m_animationState;
    [NonSerialized] public bool m_blocking;
    [NonSerialized] public GameObject m_hovering;
    [NonSerialized] public Character m_hoveringCreature;
    [NonSerialized] public GameObject m_useHandVisual;
    [NonSerialized] public float m_useHandVisualTimer;
    [NonSerialized] public Action m_onEquipmentChanged;

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public override void Start()
    {
        base.Start();
        if (!IsPlayer() && m_nview != null && m_nview.IsValid()) GiveDefaultItems();
    }

    public void GiveDefaultItems()
    {
        foreach (GameObject go in m_defaultItems) GiveDefaultItem(go);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
    }

    public ItemDrop.ItemData GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null || !m_inventory.AddItem(prefab, 1)) return null;
        ItemDrop.ItemData item = m_inventory.GetAllItems()[m_inventory.GetAllItems().Count - 1];
        if (item.IsEquipable()) EquipItem(item, false);
        return item;
    }

    public Inventory GetInventory() => m_inventory;
    public bool InInterior() => transform.position.y > 3000f;
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public virtual GameObject GetHoverObject() => m_hovering;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null) return m_leftItem;
        return GetCurrentWeapon();
    }

    public bool IsBlocking() => m_blocking && GetCurrentBlocker() != null;

    /// <summary>A raised shield (or weapon) takes the hit's damage up to its block power.</summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking() || attacker == null) return false;
        Vector3 toAttacker = attacker.transform.position - transform.position;
        if (Vector3.Dot(toAttacker, transform.forward) < 0f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        float damage = hit.GetTotalDamage();
        if (this is Player p) p.UseStamina(m_blockStaminaDrain);
        RaiseSkill(Skills.SkillType.Blocking, 1f);
        if (damage <= power) return true;
        hit.ApplyModifier((damage - power) / damage);
        return false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_helmetItem == item
                         || m_shoulderItem == item || m_utilityItem == item || m_ammoItem == item);

    /// <summary>Puts the item in its slot (two-handed items free both hands; a torch goes beside a
    /// one-handed weapon), then updates the visible equipment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_leftItem == null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                    m_leftItem = item;
                else
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                    if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem, triggerEquipEffects);
                    m_rightItem = item;
                }
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                    && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && (m_rightItem.IsTwoHanded() || m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch))
                    UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false); UnequipItem(m_helmetItem, false); UnequipItem(m_ammoItem, false);
        UnequipItem(m_shoulderItem, false); UnequipItem(m_utilityItem, false);
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) return;
        m_hiddenRightItem = m_rightItem;
        if (!onlyRightHand) { m_hiddenLeftItem = m_leftItem; UnequipItem(m_leftItem, false); }
        UnequipItem(m_rightItem, false);
    }

    /// <summary>The hands' items onto the VisEquipment, then the animation state.</summary>
    public void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
            m_visEquipment.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem != null ? m_leftItem.m_variant : 0);
        }
        if (this is Player player)
            player.SetPlaceMode(m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null);
        SetupAnimationState();
        m_onEquipmentChanged?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAnimationState()
    {
        if (m_leftItem != null)
        {
            if (m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) SetAnimationState(ItemDrop.ItemData.AnimationState.LeftTorch);
            else SetAnimationState(m_leftItem.m_shared.m_animationState);
        }
        else if (m_rightItem != null) SetAnimationState(m_rightItem.m_shared.m_animationState);
        else if (m_unarmedWeapon != null) SetAnimationState(m_unarmedWeapon.m_itemData.m_shared.m_animationState);
        else SetAnimationState(ItemDrop.ItemData.AnimationState.Unarmed);
    }

    public void SetAnimationState(ItemDrop.ItemData.AnimationState state)
    {
        m_animationState = state;
        if (m_zanim != null) { m_zanim.SetFloat("statef", (float)state); m_zanim.SetInt("statei", (int)state); }
    }

    /// <summary>Shows an item in the hand for a while (a thing being put somewhere).</summary>
    public void SetUseHandVisual(GameObject visual, float duration)
    {
        if (m_useHandVisual != null) Destroy(m_useHandVisual);
        m_useHandVisual = null;
        m_useHandVisualTimer = duration;
        if (visual == null || m_visEquipment == null || m_visEquipment.m_rightHand == null) return;
        Transform attach = Utils.FindChild(visual.transform, "attach");
        GameObject source = attach != null ? attach.gameObject : visual;
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { m_useHandVisual = Instantiate(source, m_visEquipment.m_rightHand, false); }
        finally { ZNetView.m_forceDisableInit = was; }
        foreach (Collider c in m_useHandVisual.GetComponentsInChildren<Collider>(true)) Destroy(c);
    }

    /// <summary>Where this character aims from a point: the local player at what the camera looks at,
    /// everyone else along the look direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetAimDir(Vector3 fromPoint)
    {
        if (this == Player.m_localPlayer && GameCamera.instance != null)
        {
            Transform cam = GameCamera.instance.transform;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net");
            Vector3 aimAt = cam.position + cam.forward * 1000f;
            foreach (RaycastHit hit in SortedHits(Physics.RaycastAll(cam.position, cam.forward, 1000f, mask, QueryTriggerInteraction.Ignore)))
            {
                if (hit.collider.transform.IsChildOf(transform)) continue;
                if (Vector3.Dot(hit.point - fromPoint, cam.forward) < 0f) continue;
                aimAt = hit.point;
                break;
            }
            Vector3 dir = aimAt - fromPoint;
            return dir.sqrMagnitude > 0.0001f ? dir.normalized : GetLookDir();
        }
        return GetLookDir();
    }

    public static RaycastHit[] SortedHits(RaycastHit[] hits)
    {
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    /// <summary>Starts the current weapon's attack (the player's attack button comes here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || InDodge() || !CanMove() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack source = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null || string.IsNullOrEmpty(source.m_attackAnimation)) return false;
        if (source.m_requiresReload && this is Player rp && !rp.IsWeaponLoaded())
        {
            rp.StartReload(source.m_reloadTime);
            return false;
        }
        if (m_currentAttack != null) { m_currentAttack.Stop(); m_previousAttack = m_currentAttack; m_currentAttack = null; }
        Attack attack = source.Clone();
        if (!attack.Start(this, weapon)) return false;
        if (source.m_requiresReload && this is Player lp) lp.m_weaponLoaded = false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    /// <summary>Uses an item from the inventory: equips or unequips it (food and the like are not eaten here).</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        GameObject hover = GetHoverObject();
        Interactable interactable = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (interactable != null && interactable.UseItem(this, item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone()) { m_previousAttack = m_currentAttack; m_currentAttack = null; }
        }
        if (m_useHandVisual != null && (m_useHandVisualTimer -= dt) <= 0f) { Destroy(m_useHandVisual); m_useHandVisual = null; }
    }

    public override float GetAttackSpeedFactorMovement() => InAttack() && m_currentAttack != null ? Mathf.Max(0.2f, m_currentAttack.m_speedFactor) : 1f;
}

/// <summary>The items a character shows: what is in its hands, made from the item prefab's "attach" child.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public bool m_isPlayer;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public int m_leftItem;
    [NonSerialized] public int m_rightItem;
    [NonSerialized] public int m_leftItemVariant;
    [NonSerialized] public int m_currentLeftItemHash;
    [NonSerialized] public int m_currentRightItemHash;
    [NonSerialized] public GameObject m_leftItemInstance;
    [NonSerialized] public GameObject m_rightItemInstance;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void SetRightItem(string name)
    {
        int hash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        m_rightItem = hash;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_rightItem, hash);
        UpdateEquipmentVisuals();
    }

    public void SetLeftItem(string name, int variant)
    {
        int hash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        m_leftItem = hash;
        m_leftItemVariant = variant;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_leftItem, hash);
        UpdateEquipmentVisuals();
    }

    public void LateUpdate() { UpdateEquipmentVisuals(); }

    public void UpdateEquipmentVisuals()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_rightItem = m_nview.GetZDO().GetInt(ZDOVars.s_rightItem);
            m_leftItem = m_nview.GetZDO().GetInt(ZDOVars.s_leftItem);
        }
        if (m_currentRightItemHash != m_rightItem)
        {
            if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
            m_rightItemInstance = m_rightItem != 0 ? AttachItem(m_rightItem, 0, m_rightHand) : null;
            m_currentRightItemHash = m_rightItem;
        }
        if (m_currentLeftItemHash != m_leftItem)
        {
            if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
            m_leftItemInstance = m_leftItem != 0 ? AttachItem(m_leftItem, m_leftItemVariant, m_leftHand) : null;
            m_currentLeftItemHash = m_leftItem;
        }
    }

    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null) return null;
        Transform attach = Utils.FindChild(prefab.transform, "attach");
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try { go = Instantiate(attach != null ? attach.gameObject : prefab); }
        finally { ZNetView.m_forceDisableInit = was; }
        go.SetActive(true);
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
        foreach (Rigidbody b in go.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(b);
        go.transform.SetParent(joint, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }
}

/// <summary>A creature's drops, made when it dies (GenerateDropList, then dropped around it).</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    [NonSerialized] public Character m_character;
    [NonSerialized] public bool m_dropsEnabled = true;

    public void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        List<KeyValuePair<GameObject, int>> drops = GenerateDropList();
        Vector3 centre = (m_character != null ? m_character.GetCenterPoint() : transform.position) + transform.TransformVector(m_spawnOffset);
        DropItems(drops, centre, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_chance;
            // Chance and amount scale with the level itself here, so a level 3 creature drops
            // three times as much. The game scales by 2^(level−1), so the same creature drops four
            // times as much.
            if (drop.m_levelMultiplier) chance *= level;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var kv in drops)
            for (int i = 0; i < kv.Value; i++)
            {
                Vector3 at = centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0.2f * i, UnityEngine.Random.Range(-dropArea, dropArea));
                GameObject go = Instantiate(kv.Key, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null) ItemDrop.OnCreateNew(drop);
                Rigidbody body = go.GetComponent<Rigidbody>();
                if (body != null) body.linearVelocity = Vector3.up * 4f;
            }
    }
}

/// <summary>The common part of every creature's mind: moving, being alerted, who is an enemy.</summary>
public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> m_instances = new List<BaseAI>();
    public static List<BaseAI> BaseAIInstances => m_instances;

    public float m_viewRange = 30f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_aggravatable;
    [NonSerialized] public Character m_character;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public Tameable m_tamable;
    [NonSerialized] public bool m_alerted;
    [NonSerialized] public bool m_huntPlayer;
    [NonSerialized] public bool m_aggravated;
    [NonSerialized] public Vector3 m_spawnPoint;
    [NonSerialized] public Vector3 m_randomMoveTarget;
    [NonSerialized] public float m_randomMoveUpdateTimer;
    [NonSerialized] public float m_timeSinceHurt = 99999f;

    public virtual void Awake()
    {
        m_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_tamable = GetComponent<Tameable>();
        m_spawnPoint = transform.position;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("Alert", RPC_Alert);
        m_alerted = m_nview.GetZDO().GetBool(ZDOVars.s_alert);
        m_huntPlayer = m_nview.GetZDO().GetBool("huntplayer", m_huntPlayer);
        m_spawnPoint = m_nview.GetZDO().GetVec3(ZDOVars.s_spawnPoint, transform.position);
        m_nview.GetZDO().Set(ZDOVars.s_spawnPoint, m_spawnPoint);
    }

    public virtual void OnDestroy() { m_instances.Remove(this); }

    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        m_timeSinceHurt += Time.fixedDeltaTime;
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt) => m_nview != null && m_nview.IsValid();

    public bool IsAlerted() => m_alerted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Alert()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) SetAlerted(true);
        else m_nview.InvokeRPC("Alert");
    }

    public void RPC_Alert(long sender) { if (m_nview.IsOwner()) SetAlerted(true); }

    public bool IsAggravatable() => m_aggravatable;
    public bool IsAggravated() => m_aggravated;
    public bool HuntPlayer() => m_huntPlayer;

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("huntplayer", hunt);
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        if (!m_alerted && damage > 0f) Alert();
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (!string.IsNullOrEmpty(a.m_group) && a.m_group == b.m_group) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool ta = a.IsTamed(), tb = b.IsTamed();
        bool aggroA = a.GetBaseAI() != null && a.GetBaseAI().IsAggravated();
        bool aggroB = b.GetBaseAI() != null && b.GetBaseAI().IsAggravated();
        if (ta || tb)
        {
            if (ta && tb) return false;
            if (ta && fb == Character.Faction.Players) return false;
            if (tb && fa == Character.Faction.Players) return false;
            if (ta && fb == Character.Faction.AnimalsVeg && !aggroB) return false;
            if (tb && fa == Character.Faction.AnimalsVeg && !aggroA) return false;
            return true;
        }
        if ((aggroA || aggroB) && (fa == Character.Faction.Players || fb == Character.Faction.Players)) return true;
        if (fa == fb) return false;
        switch (fa)
        {
            case Character.Faction.Players: return fb != Character.Faction.PlayerSpawned;
            case Character.Faction.AnimalsVeg: return false;
            case Character.Faction.ForestMonsters: return fb != Character.Faction.AnimalsVeg && fb != Character.Faction.Boss;
            case Character.Faction.Undead: return fb != Character.Faction.Demon && fb != Character.Faction.Boss;
            case Character.Faction.Demon: return fb != Character.Faction.Undead && fb != Character.Faction.Boss;
            case Character.Faction.Boss: return fb == Character.Faction.Players;
            case Character.Faction.PlayerSpawned: return fb != Character.Faction.Players;
            case Character.Faction.TrainingDummy: return false;
            default: return fb != Character.Faction.Boss && fb != Character.Faction.AnimalsVeg || fb == Character.Faction.Players;
        }
    }

    /// <summary>Moves along dir (horizontal), keeping the creature's walk flag; false when there is nowhere to go.</summary>
    public bool MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) { StopMoving(); return false; }
        dir.Normalize();
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        m_character.SetLookDir(dir);
        return true;
    }

    /// <summary>Walks to point; true once within dist of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist) { StopMoving(); return true; }
        m_character.SetWalk(false);
        MoveTowards(d, run);
        return false;
    }

    public void StopMoving()
    {
        if (m_character == null) return;
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    public void LookAt(Vector3 point)
    {
        Vector3 d = point - m_character.GetEyePoint();
        if (d.sqrMagnitude > 0.0001f) m_character.SetLookDir(d.normalized);
    }

    public bool CanSenseTarget(Character target)
    {
        float d = Vector3.Distance(target.transform.position, transform.position);
        return d < m_viewRange || (m_alerted && d < m_viewRange * 1.5f);
    }

    /// <summary>The nearest enemy this creature can see.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestD = float.MaxValue;
        foreach (Character c in Character.s_characters)
        {
            if (c == null || c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            if (c is Player p && (p.InGhostMode() || p.IsTeleporting())) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestD && CanSenseTarget(c)) { best = c; bestD = d; }
        }
        return best;
    }

    /// <summary>Wanders a little around where it was born.</summary>
    public void RandomMovement(float dt, Vector3 centerPoint)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(r.x, 0f, r.y);
        }
        if (m_randomMoveTarget == Vector3.zero) { StopMoving(); return; }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, false)) m_randomMoveTarget = Vector3.zero;
        m_character.SetWalk(true);
    }
}

/// <summary>A monster: finds an enemy, walks to it and attacks; goes to noises (m_lastKnownTargetPos);
/// follows its follow target; under a rider, the saddle steers.</summary>
public class MonsterAI : BaseAI
{
    public float m_minAttackInterval = 2f;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public bool m_canBeAlerted = true;
    [NonSerialized] public Character m_targetCreature;
    [NonSerialized] public Vector3 m_lastKnownTargetPos = Vector3.zero;
    [NonSerialized] public bool m_beenAtLastPos = true;
    [NonSerialized] public GameObject m_follow;
    [NonSerialized] public float m_timeSinceAttacking;
    [NonSerialized] public float m_updateTargetTimer;

    public override void Awake()
    {
        base.Awake();
        m_timeSinceAttacking = 0f;
    }

    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public Character GetTargetCreature() => m_targetCreature;
    public void SetTarget(Character attacker) { m_targetCreature = attacker; if (attacker != null) { m_lastKnownTargetPos = attacker.transform.position; m_beenAtLastPos = false; } }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker)) SetTarget(attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_tamable != null && m_tamable.m_saddle != null && m_tamable.m_saddle.UpdateRiding(dt)) return true;
        m_timeSinceAttacking += dt;
        Humanoid humanoid = m_character as Humanoid;

        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = m_targetCreature != null ? 2f : 0.5f;
            if (m_targetCreature == null || m_targetCreature.IsDead() || !CanSenseTarget(m_targetCreature))
            {
                Character enemy = FindEnemy();
                if (enemy != null) { m_targetCreature = enemy; if (m_canBeAlerted) SetAlerted(true); }
                else if (m_targetCreature != null && (m_targetCreature.IsDead() || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f))
                    m_targetCreature = null;
            }
        }

        if (m_targetCreature != null && (m_targetCreature == null || m_targetCreature.IsDead())) m_targetCreature = null;
        if (m_targetCreature != null)
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_beenAtLastPos = false;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange + 0.5f : 2f;
            if (weapon != null && weapon.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile) range = 20f;
            float d = Vector3.Distance(m_targetCreature.transform.position, transform.position);
            if (d > range) MoveTo(dt, m_targetCreature.transform.position, range * 0.8f, true);
            else
            {
                StopMoving();
                LookAt(m_targetCreature.GetCenterPoint());
                if (humanoid != null && m_timeSinceAttacking > m_minAttackInterval && humanoid.StartAttack(m_targetCreature, false))
                    m_timeSinceAttacking = 0f;
            }
            return true;
        }
        if (!m_beenAtLastPos && m_lastKnownTargetPos != Vector3.zero)
        {
            if (MoveTo(dt, m_lastKnownTargetPos, 1f, m_alerted)) m_beenAtLastPos = true;
            return true;
        }
        if (m_follow != null)
        {
            float d = Vector3.Distance(m_follow.transform.position, transform.position);
            MoveTo(dt, m_follow.transform.position, 3f, d > 10f);
            return true;
        }
        if (m_alerted && m_timeSinceHurt > 20f) SetAlerted(false);
        RandomMovement(dt, m_spawnPoint);
        return true;
    }
}

/// <summary>A tamed creature: the player pets it, saddles it (UseItem with the saddle item) and takes the saddle off.</summary>
public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public bool m_startsTamed;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public float m_dropItemVel = 5f;
    [NonSerialized] public Character m_character;
    [NonSerialized] public MonsterAI m_monsterAI;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public float m_lastPetTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_startsTamed && m_character != null) m_character.SetTamed(true);
        if (m_character != null) m_character.m_onDeath += OnDeath;
        if (m_saddle != null)
        {
            m_nview.Register("AddSaddle", RPC_AddSaddle);
            m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
            SetSaddle(HaveSaddle());
        }
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();
    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);

    public void SetSaddle(bool enabled)
    {
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    public void RPC_AddSaddle(long sender)
    {
        if (!m_nview.IsOwner() || HaveSaddle()) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
    }

    public void RPC_SetSaddle(long sender, bool enabled) => SetSaddle(enabled);

    /// <summary>Takes the saddle off and drops its item beside the user.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        if (m_saddle != null && m_saddle.HaveValidUser()) m_saddle.GetUserPlayer()?.StopDoodadControl();
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
        if (m_saddleItem != null)
        {
            Vector3 fly = userPoint - transform.position; fly.y = 0f;
            Vector3 at = transform.position + transform.TransformVector(m_dropSaddleOffset);
            GameObject go = Instantiate(m_saddleItem.gameObject, at, Quaternion.identity);
            ItemDrop.OnCreateNew(go);
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body != null) body.linearVelocity = (fly.normalized + Vector3.up) * m_dropItemVel;
        }
        return true;
    }

    public void OnDeath()
    {
        if (m_dropSaddleOnDeath && HaveSaddle()) DropSaddle(transform.position + transform.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || m_saddleItem == null || !IsTamed()) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " already has a saddle");
            return true;
        }
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveOneItem(item);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " is saddled");
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || hold) return false;
        // Here alt-use on the creature takes the saddle off. In the game, alt-use on a tamed
        // creature opens the rename prompt, and the saddle is removed through the saddle itself.
        if (alt && HaveSaddle()) return DropSaddle(user.transform.position);
        if (!IsTamed() || Time.time - m_lastPetTime <= 1f) return false;
        m_lastPetTime = Time.time;
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " loves you");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string text = GetHoverName();
        if (IsTamed())
            return text + Localization.instance.Localize(" ( Tame, Happy )\n[<color=yellow><b>$KEY_Use</b></color>] Pet");
        return text + " ( Wild )";
    }

    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : Localization.instance.Localize(name);
}

/// <summary>The saddle of a tamed creature: the rider attaches to it and steers through ApplyControlls.</summary>
public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public enum Speed { Stop, Walk, Run, Turn, NoChange }

    public string m_hoverText = "Saddle";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_lox";
    [NonSerialized] public Character m_character;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Tameable m_tambable;
    [NonSerialized] public MonsterAI m_monsterAI;
    [NonSerialized] public Vector3 m_controlDir;
    [NonSerialized] public Speed m_speed = Speed.Stop;
    [NonSerialized] public float m_rideSkill;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
    }

    public bool IsValid() => this != null && m_nview != null && m_nview.IsValid();
    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    public Player GetUserPlayer() => Player.GetPlayer(GetUser());

    public bool HaveValidUser()
    {
        long user = GetUser();
        if (user == 0L) return false;
        Player p = Player.GetPlayer(user);
        return p != null && !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < m_maxUseRange;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid()) return false;
        if (Vector3.Distance(character.transform.position, transform.position) > m_maxUseRange) return false;
        if (m_tambable == null || !m_tambable.IsTamed()) return false;
        if (alt) return m_tambable.DropSaddle(character.transform.position);
        Player player = character as Player;
        if (player == null) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return false;
    }

    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = GetUser() == playerID || !HaveValidUser();
        if (granted)
        {
            m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
            m_controlDir = Vector3.zero;
            m_speed = Speed.Stop;
        }
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    public void RPC_RequestRespons(long sender, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) Player.m_localPlayer.StartDoodadControl(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "In use");
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner() || GetUser() != playerID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        m_controlDir = Vector3.zero;
        m_speed = Speed.Stop;
    }

    public void OnUseStop(Player player)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
    }

    /// <summary>The rider's keys: forward walks, run runs, back stops; the look direction steers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (Player.m_localPlayer == null || m_nview == null || !m_nview.IsValid()) return;
        float skill = Player.m_localPlayer.GetSkills() != null ? Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride) : 0f;
        Speed speed = Speed.NoChange;
        Vector3 dir = Vector3.zero;
        if (block || moveDir.z > 0.5f || run) { Vector3 flat = lookDir; flat.y = 0f; dir = flat.normalized; }
        if (run) speed = Speed.Run;
        else if (moveDir.z > 0.5f) speed = Speed.Walk;
        else if (moveDir.z < -0.5f) speed = Speed.Stop;
        else if (block) speed = Speed.Turn;
        m_nview.InvokeRPC("Controls", dir, (int)speed, skill);
    }

    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        if (!m_nview.IsOwner()) return;
        m_rideSkill = skill;
        if (rideDir != Vector3.zero) m_controlDir = rideDir;
        if ((Speed)rideSpeed != Speed.NoChange) m_speed = (Speed)rideSpeed;
    }

    /// <summary>Moves the creature while it has a rider; false when nobody rides.</summary>
    public bool UpdateRiding(float dt)
    {
        if (!gameObject.activeInHierarchy || !HaveValidUser() || m_monsterAI == null) return false;
        if (m_controlDir != Vector3.zero) m_character.SetLookDir(m_controlDir);
        switch (m_speed)
        {
            case Speed.Run: m_monsterAI.MoveTowards(m_controlDir, true); break;
            case Speed.Walk: m_monsterAI.MoveTowards(m_controlDir, false); m_character.SetWalk(false); break;
            case Speed.Turn: m_monsterAI.StopMoving(); break;
            default: m_monsterAI.StopMoving(); break;
        }
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] Ride\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Remove saddle");
    public string GetHoverName() => m_hoverText;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
