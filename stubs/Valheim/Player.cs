// Stand-in for the game's assembly (assembly_valheim, Valheim): the Player - the local player reads
// ZInput each frame (SetMouseLook, SetControls -> attacks through Humanoid.StartAttack, "Use" ->
// Interact with the hovered object, "Hotbar1".."Hotbar8" -> UseItem on the hovered object), builds
// with the hammer (placement ghost, snap points, PlacePiece), learns recipes, teleports, rides,
// picks items up, has stamina and skills.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid = 0, Invalid = 1, BlockedbyPlayer = 2, NoBuildZone = 3, PrivateZone = 4, MoreSpace = 5, NoTeleportArea = 6,
        ExtensionMissingStation = 7, WrongBiome = 8, NeedCultivated = 9, NeedDirt = 10, NotInDungeon = 11, NoRayHits = 12
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_autoPickupRange = 2f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_runStaminaDrain = 10f;

    [NonSerialized] public Skills m_skills;
    [NonSerialized] public long m_playerID;
    [NonSerialized] public string m_playerName = "Player";
    [NonSerialized] public float m_stamina = 50f;
    [NonSerialized] public float m_maxStamina = 50f;
    [NonSerialized] public float m_staminaRegenTimer;
    [NonSerialized] public PieceTable m_buildPieces;
    [NonSerialized] public bool m_noPlacementCost;
    [NonSerialized] public GameObject m_placementGhost;
    [NonSerialized] public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized] public int m_placeRotation;
    [NonSerialized] public List<Piece> m_tempPieces = new List<Piece>();
    [NonSerialized] public List<Transform> m_tempSnapPoints1 = new List<Transform>();
    [NonSerialized] public List<Transform> m_tempSnapPoints2 = new List<Transform>();
    [NonSerialized] public int m_manualSnapPoint = -1;
    [NonSerialized] public int m_placeRayMask;
    [NonSerialized] public int m_interactMask;
    [NonSerialized] public HashSet<string> m_knownRecipes = new HashSet<string>();
    [NonSerialized] public HashSet<string> m_knownMaterial = new HashSet<string>();
    [NonSerialized] public float m_knownTimer;
    [NonSerialized] public float m_wakeupTimer = -1f;
    [NonSerialized] public bool m_teleporting;
    [NonSerialized] public float m_teleportTimer;
    [NonSerialized] public float m_teleportCooldown;
    [NonSerialized] public Vector3 m_teleportTargetPos;
    [NonSerialized] public Quaternion m_teleportTargetRot;
    [NonSerialized] public bool m_distantTeleport;
    [NonSerialized] public float m_lookPitch;
    [NonSerialized] public bool m_ghostMode;
    [NonSerialized] public bool m_debugFly;
    [NonSerialized] public bool m_weaponLoaded;
    [NonSerialized] public float m_reloadTimer = -1f;
    [NonSerialized] public bool m_attached;
    [NonSerialized] public Transform m_attachPoint;
    [NonSerialized] public Vector3 m_detachOffset;
    [NonSerialized] public IDoodadController m_doodadController;
    [NonSerialized] public GameObject m_standInHover;
    [NonSerialized] public float m_lastHoverInteractTime;
    [NonSerialized] public float m_reviveTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        m_maxStamina = m_baseStamina;
        m_stamina = m_maxStamina;
        m_playerID = ZDOMan.GetSessionID();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
            m_nview.m_persistent = false;
            m_nview.GetZDO().Persistent = false;
        }
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    public void SetLocalPlayer() { m_localPlayer = this; }
    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player p in s_players) if (p != null && p.GetPlayerID() == playerID) return p;
        return null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Skills GetSkills() => m_skills;

    /// <summary>Stand-in: the object the player is looking at, in place of the camera ray (null = use the ray).</summary>
    public void StandInHover(GameObject go) { m_standInHover = go; m_hovering = go; }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills != null) m_skills.RaiseSkill(skill, value); }
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;

    // --- stamina -------------------------------------------------------------------------------

    public float GetStamina() => m_stamina;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount || m_ghostMode;

    public void UseStamina(float v)
    {
        if (v <= 0f || m_ghostMode) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina); }

    public float GetEquipmentMovementModifier()
    {
        float m = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (item != null) m += item.m_shared.m_movementModifier;
        return m;
    }

    public override float GetJogSpeedFactor() => 1f + GetEquipmentMovementModifier();
    public override float GetRunSpeedFactor() => 1f + GetEquipmentMovementModifier();

    // --- the frame -----------------------------------------------------------------------------

    public bool TakeInput() =>
        !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible()
        && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen();

    public void Update()
    {
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        if (m_wakeupTimer >= 0f) m_wakeupTimer += dt;
        if (IsDead())
        {
            m_reviveTimer += dt;
            if (m_reviveTimer > 5f) StandInRevive();
            return;
        }
        UpdateStamina(dt);
        UpdateReload(dt);
        if (this != m_localPlayer) return;
        bool input = TakeInput() && !m_teleporting;
        if (input)
        {
            SetMouseLook(ZInput.StandInTakeLook());
            Vector3 move = Vector3.zero;
            if (ZInput.GetButton("Forward")) move.z += 1f;
            if (ZInput.GetButton("Backward")) move.z -= 1f;
            if (ZInput.GetButton("Left")) move.x -= 1f;
            if (ZInput.GetButton("Right")) move.x += 1f;
            SetControls(move, Down("Attack"), Held("Attack"), Down("SecondaryAttack"), Held("SecondaryAttack"),
                Down("Block"), Held("Block"), Down("Jump"), Down("Crouch"), Held("Run"), false, Down("Dodge"));
        }
        UpdateHover();
        if (input)
        {
            bool alt = Held("AltPlace");
            if (Down("Use") && m_hovering != null) Interact(m_hovering, false, alt);
            else if (Held("Use") && m_hovering != null) Interact(m_hovering, true, alt);
            for (int i = 1; i <= 8; i++)
                if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
            if (InPlaceMode())
            {
                float wheel = ZInput.GetMouseScrollWheel();
                if (wheel > 0f || ZInput.GetButtonDown("PrevPiece")) m_placeRotation--;
                if (wheel < 0f || ZInput.GetButtonDown("NextPiece")) m_placeRotation++;
            }
        }
        UpdatePlacement(input, dt);
        AutoPickup(dt);
        m_knownTimer += dt;
        if (m_knownTimer > 1f) { m_knownTimer = 0f; UpdateKnownRecipesList(); }
    }

    // A button on the keyboard and mouse, or its twin on the pad ("Joy" + its name), as the game reads them.
    private static bool Down(string button) => ZInput.GetButtonDown(button) || ZInput.GetButtonDown("Joy" + button);
    private static bool Held(string button) => ZInput.GetButton(button) || ZInput.GetButton("Joy" + button);

    public void LateUpdate()
    {
        if (m_attached) UpdateAttach();
        if (m_eye != null) m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    public override void FixedUpdate()
    {
        if (m_attached) { UpdateAttach(); m_seman?.Update(Time.fixedDeltaTime); return; }
        if (m_debugFly && m_body != null)
        {
            m_body.linearVelocity = m_moveDir * m_runSpeed;
            return;
        }
        base.FixedUpdate();
    }

    public void UpdateStamina(float dt)
    {
        if (IsRunning() && IsOnGround()) UseStamina(m_runStaminaDrain * dt);
        if (m_staminaRegenTimer > 0f) { m_staminaRegenTimer -= dt; return; }
        AddStamina(m_staminaRegen * dt);
    }

    public void StandInRevive()
    {
        m_dead = false;
        m_reviveTimer = 0f;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, false);
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
    }

    /// <summary>The player is not destroyed on death: it lies dead a while, then stands up again.</summary>
    public override void OnDeath()
    {
        // Unlike the game, which by default moves the inventory into a tombstone, destroys the
        // dead player's object and then spawns a new player, this stub keeps the inventory and the
        // object and only marks the player dead.
        if (m_dead) return;
        m_dead = true;
        m_reviveTimer = 0f;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_onDeath?.Invoke();
        Message(MessageHud.MessageType.Center, "You died");
        StopDoodadControl();
        AttachStop();
    }

    // --- look and controls ---------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_lookDir = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
        if (m_eye != null) m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    /// <summary>Stand-in: the player looks along dir (yaw and pitch).</summary>
    public void StandInLook(Vector3 dir)
    {
        SetLookDir(dir);
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        m_lookPitch = -Mathf.Atan2(dir.y, flat.magnitude) * Mathf.Rad2Deg;
        m_lookDir = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool AlwaysRotateCamera()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (m_currentAttack != null && !m_currentAttack.IsDone() && m_currentAttack.m_attackType != Attack.AttackType.None) return true;
        if (m_blocking) return true;
        if (weapon != null && weapon.m_shared.m_alwaysRotate && m_moveDir.magnitude < 0.01f) return true;
        return InPlaceMode();
    }

    /// <summary>One frame of the player's keys (movement in the player's own frame: z forward, x right).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) return;
        if ((m_attached || InEmote()) && (movedir != Vector3.zero || attack || secondaryAttack || block || blockHold || jump || crouch) && m_doodadController == null)
        {
            attack = false; secondaryAttack = false; jump = false;
            StopEmote();
            AttachStop();
        }
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            m_moveDir = Vector3.zero;
            return;
        }
        if (movedir.magnitude > 1f) movedir.Normalize();
        m_moveDir = m_lookYaw * movedir;
        SetRun(run);
        if (crouch) m_crouchToggled = !m_crouchToggled;
        m_blocking = blockHold && GetCurrentBlocker() != null;
        if (jump) Jump();
        if (dodge && m_moveDir != Vector3.zero) Dodge(m_moveDir);
        if (InPlaceMode())
        {
            if (attack) PlacePiece(m_buildPieces.GetSelectedPiece());
            else if (secondaryAttack) RemovePiece();
            return;
        }
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public void Jump(bool force = false)
    {
        if (m_body == null || (!IsOnGround() && !force) || !HaveStamina(m_jumpStaminaUsage)) return;
        UseStamina(m_jumpStaminaUsage);
        Vector3 v = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(v.x, m_jumpForce, v.z);
        RaiseSkill(Skills.SkillType.Jump, 1f);
    }

    public void Dodge(Vector3 dodgeDir)
    {
        if (InDodge() || !HaveStamina(m_dodgeStaminaUsage)) return;
        UseStamina(m_dodgeStaminaUsage);
        dodgeDir.y = 0f;
        m_dodgeTimer = 0.6f;
        m_pushForce = dodgeDir.normalized * 6f;
        RaiseSkill(Skills.SkillType.Dodge, 1f);
    }

    public void StartEmote(string emote, bool oneshot = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_emote, emote);
        m_nview.GetZDO().Set("emote_oneshot", oneshot);
    }

    public void StopEmote()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_emote, "") != "")
            m_nview.GetZDO().Set(ZDOVars.s_emote, "");
    }

    public bool InEmote() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_emote, "") != "";

    // --- weapons -------------------------------------------------------------------------------

    public bool IsWeaponLoaded() => m_weaponLoaded;
    public void StartReload(float seconds) { if (m_reloadTimer < 0f) m_reloadTimer = Mathf.Max(0.1f, seconds); }

    public void UpdateReload(float dt)
    {
        if (m_reloadTimer < 0f) return;
        m_reloadTimer -= dt;
        if (m_reloadTimer <= 0f) { m_reloadTimer = -1f; m_weaponLoaded = true; }
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    // --- hover and interaction -----------------------------------------------------------------

    /// <summary>What the camera looks at within reach (or what StandInHover chose).</summary>
    public void UpdateHover()
    {
        if (m_standInHover != null) { m_hovering = m_standInHover; return; }
        m_hovering = null;
        m_hoveringCreature = null;
        if (GameCamera.instance == null || m_attached && m_doodadController != null) return;
        Transform cam = GameCamera.instance.transform;
        // as the game's ray: triggers count too (a hover-only trigger can be looked at)
        foreach (RaycastHit hit in SortedHits(Physics.RaycastAll(cam.position, cam.forward, 50f, m_interactMask)))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            if (m_placementGhost != null && hit.collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            Rigidbody rb = hit.collider.attachedRigidbody;
            if (m_hoveringCreature == null)
                m_hoveringCreature = rb != null ? rb.GetComponent<Character>() : hit.collider.GetComponent<Character>();
            if (Vector3.Distance(GetEyePoint(), hit.point) < m_maxInteractDistance)
            {
                if (hit.collider.GetComponent<Hoverable>() != null) m_hovering = hit.collider.gameObject;
                else if (rb != null) m_hovering = rb.gameObject;
                else m_hovering = hit.collider.gameObject;
            }
            break;
        }
    }

    public override GameObject GetHoverObject() => m_hovering;

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge()) return;
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        interactable.Interact(this, hold, alt);
    }

    /// <summary>Picks up an item lying in the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsTeleporting() || go == null) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && !view.IsValid()) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null && ObjectDB.instance != null) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        if (!m_inventory.CanAddItem(item))
        {
            Message(MessageHud.MessageType.Center, "Your inventory is full");
            return false;
        }
        int stack = item.m_stack;
        m_inventory.AddItem(item);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go); else Destroy(go);
        if (autoequip && item.IsWeapon() && m_rightItem == null && m_leftItem == null) EquipItem(item);
        Message(MessageHud.MessageType.TopLeft, "Picked up " + item.m_shared.m_name, stack, item.GetIcon());
        return true;
    }

    public void AutoPickup(float dt)
    {
        if (IsTeleporting() || m_attached) return;
        Vector3 centre = transform.position + Vector3.up * 0.5f;
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || !drop.m_autoPickup || !drop.gameObject.activeInHierarchy) continue;
            if (Vector3.Distance(drop.transform.position, centre) > m_autoPickupRange) continue;
            if (!drop.CanPickup(true) || !m_inventory.CanAddItem(drop.m_itemData)) continue;
            Pickup(drop.gameObject, true, true);
        }
    }

    public void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
    }

    // --- recipes and crafting ------------------------------------------------------------------

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// <summary>Learns the recipes and pieces whose materials the player has seen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            string name = recipe.m_item.m_itemData.m_shared.m_name;
            if (m_knownRecipes.Contains(name)) continue;
            if (HaveRequirements(recipe.m_resources, true, 1)) m_knownRecipes.Add(name);
        }
        var tables = new List<PieceTable>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces)) tables.Add(item.m_shared.m_buildPieces);
        bool learned = false;
        foreach (PieceTable table in tables)
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece == null || !piece.m_enabled || m_knownRecipes.Contains(piece.m_name)) continue;
                if (HaveRequirements(piece.m_resources, true, 1)) { m_knownRecipes.Add(piece.m_name); learned = true; }
            }
        if (learned && m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
    }

    /// <summary>The recipes the player may craft now (known, enabled, at a fitting station nearby).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (available == null) available = new List<Recipe>();
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            if (!m_noPlacementCost && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) continue;
            if (!m_noPlacementCost && !RequiredCraftingStation(recipe, 1, false)) continue;
            available.Add(recipe);
        }
    }

    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        if (recipe.m_craftingStation == null) return true;
        CraftingStation station = CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position);
        if (station == null) return false;
        return !checkLevel || station.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    public bool HaveRequirements(Piece.Requirement[] resources, bool discover, int qualityLevel)
    {
        foreach (Piece.Requirement r in resources)
        {
            if (r.m_resItem == null) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            if (discover) { if (!m_knownMaterial.Contains(name) && m_inventory.CountItems(name) <= 0) return false; }
            else if (m_inventory.CountItems(name) < r.GetAmount(qualityLevel)) return false;
        }
        return true;
    }

    public bool HaveRequirements(Piece piece)
    {
        if (m_noPlacementCost) return true;
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        return HaveRequirements(piece.m_resources, false, 1);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(Mathf.Max(1, qualityLevel)), itemQuality);
    }

    // --- building ------------------------------------------------------------------------------

    public bool InPlaceMode() => m_buildPieces != null;

    public void SetPlaceMode(PieceTable buildPieces)
    {
        if (m_buildPieces == buildPieces) return;
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
        if (m_buildPieces == null && m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
        SetupPlacementGhost();
    }

    /// <summary>A copy of the selected piece that shows where it would go (no network object, on the ghost layer).</summary>
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
        if (m_buildPieces == null) return;
        GameObject prefab = m_buildPieces.GetSelectedPrefab();
        if (prefab == null) return;
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = was; }
        m_placementGhost.name = prefab.name;
        foreach (Rigidbody b in m_placementGhost.GetComponentsInChildren<Rigidbody>(true)) Destroy(b);
        int ghost = LayerMask.NameToLayer("ghost");
        foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghost;
        m_placementGhost.transform.position = transform.position + transform.forward * 2f;
    }

    public static bool IsPlacementGhost(GameObject obj) => m_localPlayer != null && obj != null && obj == m_localPlayer.m_placementGhost;

    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        if (m_placementGhost == null || m_placementGhost.name != (m_buildPieces.GetSelectedPrefab() != null ? m_buildPieces.GetSelectedPrefab().name : null))
            SetupPlacementGhost();
        UpdatePlacementGhost(false);
    }

    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero; normal = Vector3.up; piece = null; heightmap = null; waterSurface = null;
        if (GameCamera.instance == null) return false;
        Transform cam = GameCamera.instance.transform;
        foreach (RaycastHit hit in SortedHits(Physics.RaycastAll(cam.position, cam.forward, 50f, m_placeRayMask, QueryTriggerInteraction.Ignore)))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            if (m_placementGhost != null && hit.collider.transform.IsChildOf(m_placementGhost.transform)) continue;
            if (Vector3.Distance(GetEyePoint(), hit.point) > m_maxPlaceDistance) return false;
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            return true;
        }
        return false;
    }

    /// <summary>Moves the ghost to where the camera points, snaps it to nearby snap points and
    /// decides whether it may be placed there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap hm, out Collider water, false))
        {
            m_placementStatus = PlacementStatus.Valid;
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
            m_placementGhost.transform.position = point;
            if (!ZInput.GetButton("AltPlace") && FindClosestSnapPoints(m_placementGhost.transform, 0.5f, out Transform a, out Transform b, m_tempPieces))
                m_placementGhost.transform.position += b.position - a.position;
            // Only no-build locations, a missing crafting station in range and clipping are tested
            // here. The game also tests warded private areas, biome, cultivated ground, dungeons
            // and the other cases in PlacementStatus, which this stub never reports.
            if (Location.IsInsideNoBuildLocation(m_placementGhost.transform.position)) m_placementStatus = PlacementStatus.NoBuildZone;
            else if (piece != null && piece.m_craftingStation != null && !m_noPlacementCost
                     && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, m_placementGhost.transform.position) == null)
                m_placementStatus = PlacementStatus.NoBuildZone;
            else if (piece != null && !piece.m_noClipping && TestGhostClipping(m_placementGhost, 0.2f))
                m_placementStatus = PlacementStatus.Invalid;
        }
        else
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    public void SetPlacementGhostValid(bool valid)
    {
        if (m_placementGhost == null) return;
        foreach (Renderer r in m_placementGhost.GetComponentsInChildren<Renderer>(true))
            if (r.sharedMaterial != null) r.sharedMaterial.color = valid ? Color.white : Color.red;
    }

    /// <summary>The pair of snap points (one of the ghost's, one of a piece nearby) closest together, within maxSnapDistance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        m_tempSnapPoints1.Clear();
        Piece ghostPiece = ghost.GetComponent<Piece>();
        if (ghostPiece != null) ghostPiece.GetSnapPoints(m_tempSnapPoints1);
        m_tempSnapPoints2.Clear();
        pieces?.Clear();
        Piece.GetSnapPoints(ghost.position, 10f, m_tempSnapPoints2, pieces);
        m_tempSnapPoints2.RemoveAll(t => t == null || t.IsChildOf(ghost));
        float best = float.MaxValue;
        a = null;
        b = null;
        for (int i = 0; i < m_tempSnapPoints1.Count; i++)
        {
            if (m_manualSnapPoint >= 0 && i != m_manualSnapPoint) continue;
            foreach (Transform other in m_tempSnapPoints2)
            {
                float d = Vector3.Distance(m_tempSnapPoints1[i].position, other.position);
                if (d <= maxSnapDistance && d < best) { best = d; a = m_tempSnapPoints1[i]; b = other; }
            }
        }
        return a != null;
    }

    /// <summary>Whether the ghost's colliders sink deeper than maxPenetration into anything solid nearby.</summary>
    public bool TestGhostClipping(GameObject ghost, float maxPenetration)
    {
        Collider[] own = ghost.GetComponentsInChildren<Collider>();
        Collider[] near = Physics.OverlapSphere(ghost.transform.position, 10f, m_placeRayMask);
        foreach (Collider c in own)
            foreach (Collider o in near)
            {
                if (o == null || o.transform.IsChildOf(ghost.transform) || o.GetComponent<Heightmap>() != null) continue;
                if (Physics.ComputePenetration(c, c.transform.position, c.transform.rotation, o, o.transform.position, o.transform.rotation, out Vector3 dir, out float distance)
                    && distance > maxPenetration)
                    return true;
            }
        return false;
    }

    /// <summary>Builds the piece where the ghost stands (its resources are paid unless building is free).</summary>
    public bool PlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeSelf) return false;
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "Invalid placement");
            return false;
        }
        if (!HaveRequirements(piece))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        GameObject go = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        WearNTear wnt = go.GetComponent<WearNTear>();
        if (wnt != null) wnt.OnPlaced();
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        ItemDrop.ItemData tool = GetRightItem();
        if (tool != null && tool.m_shared.m_buildPieces != null) RaiseSkill(Skills.SkillType.Crafting, 0f);
        return true;
    }

    public bool RemovePiece()
    {
        if (GameCamera.instance == null) return false;
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_placeRayMask, QueryTriggerInteraction.Ignore)) return false;
        if (Vector3.Distance(hit.point, GetEyePoint()) > m_maxPlaceDistance) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved || !piece.IsPlacedByPlayer()) return false;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else { piece.DropResources(); ZNetScene.instance.Destroy(piece.gameObject); }
        return true;
    }

    // --- teleporting, riding, attaching --------------------------------------------------------

    public override bool IsTeleporting() => m_teleporting;

    /// <summary>Starts a teleport; the player arrives after a second, and may teleport again 2 s later.</summary>
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        StopDoodadControl();
        AttachStop();
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) { m_teleportCooldown += dt; return; }
        m_teleportCooldown = 0f;
        m_teleportTimer += dt;
        if (m_teleportTimer > 1f && transform.position != m_teleportTargetPos && m_teleportTimer < 1.5f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_lookYaw = Quaternion.Euler(0f, m_teleportTargetRot.eulerAngles.y, 0f);
            m_lookDir = m_lookYaw * Vector3.forward;
            if (m_body != null) { m_body.position = m_teleportTargetPos; m_body.linearVelocity = Vector3.zero; }
        }
        if (m_teleportTimer > 2f) m_teleporting = false;
    }

    public bool IsRiding() => m_doodadController != null && m_doodadController.IsValid() && m_doodadController is Sadle;
    public bool IsAttached() => m_attached;

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
        if (shipControl is Sadle sadle)
            AttachStart(sadle.m_attachPoint, sadle.m_character != null ? sadle.m_character.gameObject : null, false, false, false, sadle.m_attachAnimation, sadle.m_detachOffset);
    }

    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        if (m_doodadController.IsValid()) m_doodadController.OnUseStop(this);
        m_doodadController = null;
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached || attachPoint == null) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        if (m_body != null) m_body.isKinematic = true;
        if (hideWeapons) HideHandItems();
        UpdateAttach();
    }

    public void UpdateAttach()
    {
        if (m_attachPoint == null) { AttachStop(); return; }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body != null) { m_body.position = m_attachPoint.position; m_body.linearVelocity = Vector3.zero; }
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null)
        {
            Vector3 p = m_attachPoint.TransformPoint(m_detachOffset);
            transform.position = p;
            if (m_body != null) m_body.position = p;
        }
        m_attached = false;
        m_attachPoint = null;
        if (m_body != null) { m_body.isKinematic = false; m_body.linearVelocity = Vector3.zero; }
    }

    // --- modes ---------------------------------------------------------------------------------

    public void SetGhostMode(bool ghostmode) { m_ghostMode = ghostmode; }
    public bool InGhostMode() => m_ghostMode;
    public void ToggleDebugFly() { m_debugFly = !m_debugFly; if (m_body != null) m_body.useGravity = !m_debugFly; }
    public bool InDebugFlyMode() => m_debugFly;
    public void SetPVP(bool enabled) { m_pvp = enabled; }
}
