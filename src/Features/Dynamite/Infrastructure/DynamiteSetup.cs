/*
 * Builds the prefabs for two kinds of charge, a short stick and a larger pack, from one item
 * prefab each, and applies the mod settings to them. ConfigureKind gives the item a model on its
 * hand attach point and makes a placed-charge prefab, a blast cloned from the game's dynamite
 * explosion, and a crater cloned from its dig prefab, each only once per kind. It then registers
 * the craters as ObjectDB terrain operations and writes the current settings into the blast's two
 * Aoe components and the crater's TerrainOp. Place takes the held item, finds free ground ahead
 * with physics casts, kneels the player, spawns the charge and removes one item from the
 * inventory. Blast re-applies the settings and then spawns the explosion and the crater. The
 * ChargeKind objects hold the made prefabs and are shared by every call, so Configure or
 * ConfigurePack has to run before Place or Blast can do anything, and ListCrater has to run again
 * after each ObjectDB rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Dynamite.Domain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Dynamite.Infrastructure
{
    /// <summary>
    /// All state here is static, so the prefabs, the placement cooldown, the last placement text
    /// and the extra craters are shared by every player and call in the process.
    /// </summary>
    internal static class DynamiteSetup
    {
        /// <summary>
        /// One kind of charge - the short stick and the pack - with its own prefabs and the settings that
        /// size it, so everything about it is decided once, for whichever one is being set up.
        /// </summary>
        internal sealed class ChargeKind
        {
            /// <summary>
            /// Matched against the name of the held item's drop prefab in HeldKind to tell which
            /// kind is in hand.
            /// </summary>
            internal string ItemId;
            /// <summary>
            /// Name of the placed-charge prefab, and the value written to its
            /// DynamiteCharge.m_kindId so that KindOfCharge can map a placed charge back to this
            /// kind.
            /// </summary>
            internal string ChargeId;
            internal string ExplosionId;
            internal string CraterId;
            internal string Name;
            internal bool ShowsTimer;
            /// <summary>
            /// Item is set on every ConfigureKind call. Charge, Explosion and Crater are made only
            /// while they are still null. They stay null until the kind is configured, or if their
            /// game base prefab is missing.
            /// </summary>
            internal GameObject Item;
            internal GameObject Charge;
            internal GameObject Explosion;
            internal GameObject Crater;
            /// <summary>
            /// These are delegates rather than values so that each ApplyKind or Blast call reads
            /// the settings as they stand at that moment.
            /// </summary>
            internal Func<float> Radius;
            internal Func<float> Blunt;
            internal Func<float> Chop;
            internal Func<float> Pickaxe;
            internal Func<float> CreatureFirePerSecond;
            internal Func<float> CraterRadius;
            internal Func<float> CraterDepth;
            internal Func<int> ToolTier;
            /// <summary>
            /// Multiplies the local scale of the blast's direct children, except the creature Aoe
            /// child, when the blast prefab is made. At 1 nothing is scaled.
            /// </summary>
            internal float ExplosionScale = 1f;
        }

        internal const string StickId = "GP_DynamiteStick";
        internal const string ExplosionId = "GP_Dynamite_explosion";
        internal const string CraterId = "GP_Dynamite_crater";
        internal const string PackChargeId = "GP_DeepNorthPackCharge";
        internal const string PackExplosionId = "GP_DeepNorthPack_explosion";
        internal const string PackCraterId = "GP_DeepNorthPack_crater";
        /// <summary>
        /// Names of the game prefabs that are cloned for the blast and the crater. Without them,
        /// MakeExplosion and MakeCrater give null.
        /// </summary>
        private const string ExplosionBase = "bombdynamite_explosion";
        private const string CraterBase = "digg_bombdynamite";
        /// <summary>
        /// Name of the child that carries the creature Aoe. MakeExplosion creates the child under
        /// this name and ApplyKind finds it by the same name, so the two have to agree.
        /// </summary>
        private const string CreatureChild = "gp_creature_blast";

        // The two things that go off in one place: the stick and the pack, each with its own settings.
        // Setup, applying and mounting all work on whichever one is being set up.
        internal static readonly ChargeKind StickKind = new ChargeKind
        {
            ItemId = "GP_Dynamite", ChargeId = StickId, ExplosionId = ExplosionId, CraterId = CraterId, Name = "Dynamite",
            Radius = () => ModSettings.DynamiteRadius.Value,
            Blunt = () => ModSettings.DynamiteDamage.Value,
            Chop = () => ModSettings.DynamiteDamage.Value,
            Pickaxe = () => ModSettings.DynamiteDamage.Value,
            CreatureFirePerSecond = () => ModSettings.DynamiteCreatureFire.Value,
            CraterRadius = () => ModSettings.DynamiteCraterRadius.Value,
            CraterDepth = () => ModSettings.DynamiteCraterDepth.Value,
            ToolTier = () => ModSettings.DynamiteToolTier.Value,
        };
        /// <summary>
        /// Unlike the stick, whose one damage setting feeds blunt, chop and pickaxe, the pack has
        /// its own pickaxe setting. Its ExplosionScale of 3 triples the size of the blast's visual
        /// children.
        /// </summary>
        internal static readonly ChargeKind PackKind = new ChargeKind
        {
            ItemId = "GP_DeepNorthPack", ChargeId = PackChargeId, ExplosionId = PackExplosionId,
            CraterId = PackCraterId, Name = "Deep North Dynamite Pack", ShowsTimer = true, ExplosionScale = 3f,
            Radius = () => ModSettings.PackRadius.Value,
            Blunt = () => ModSettings.PackDamage.Value,
            Chop = () => ModSettings.PackDamage.Value,
            Pickaxe = () => ModSettings.PackPickaxe.Value,
            CreatureFirePerSecond = () => ModSettings.PackCreatureFire.Value,
            CraterRadius = () => ModSettings.PackCraterRadius.Value,
            CraterDepth = () => ModSettings.PackCraterDepth.Value,
            ToolTier = () => ModSettings.PackToolTier.Value,
        };
        /// <summary>
        /// Lookups scan this array in order and return the first match. The ids of the two kinds
        /// differ, so at most one can match.
        /// </summary>
        private static readonly ChargeKind[] Kinds = { StickKind, PackKind };

        /// <summary>Which kind a piece charge is, from its creator's id; the stick is the safe answer.</summary>
        internal static ChargeKind KindOfCharge(string chargeId)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ChargeKind.KindOfCharge(chargeId=" + RuleLog.Shown(chargeId) + ")");
            // A linear scan over the kinds. For example, "GP_DeepNorthPackCharge" gives PackKind,
            // while an unknown or null id falls through to StickKind.
            foreach (var kind in Kinds) if (kind.ChargeId == chargeId) return kind;
            { if (RuleLog.IsOn()) ModLog.Verbose(string.Format("ChargeKind.KindOfCharge: returns {0} (line 64)", StickKind)); return StickKind; }
        }

        /// <summary>
        /// Shortcuts to the stick's prefabs only. Each is null until Configure has run.
        /// </summary>
        internal static GameObject Item => StickKind.Item;
        internal static GameObject Stick => StickKind.Charge;
        internal static GameObject Explosion => StickKind.Explosion;
        internal static GameObject Crater => StickKind.Crater;

        // where the model sits in each hand: local position in metres and local Euler degrees on the attach point
        private static readonly Vector3 HandGripPosition = new Vector3(0.016f, 0f, -0.132f);
        private static readonly Vector3 HandGripEuler = new Vector3(90f, 0f, 0f);

        /// <summary>
        /// The pack sits 0.27 m below and 0.04 m ahead of the attach point with no rotation. This
        /// grip is used for every kind other than the stick.
        /// </summary>
        private static readonly Vector3 PackGripPosition = new Vector3(0f, -0.27f, 0.04f);
        private static readonly Vector3 PackGripEuler = new Vector3(0f, 0f, 0f);
        /// <summary>
        /// Starts at -99 so that the first placement passes the 0.5 s gap. For example, at
        /// Time.time 0, 0 - (-99) = 99, which is not under 0.5.
        /// </summary>
        private static float _lastPlaced = -99f;
        /// <summary>
        /// Text of the most recent Place result. It is empty until the first call.
        /// </summary>
        internal static string LastPlace = "";

        // StopEmote is private on Player and is what stands the player up when the emote ends.
        // The delegate is fetched once and reused.
        private static readonly Action<Player> StopEmote =
            AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "StopEmote"));

        // what a placed charge can rest on: the ground, props, vehicles - never creatures, never the players themselves
        private static readonly int PlaceMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece",
            "Default_small", "vehicle");

        /// <summary>
        /// Start colour given to the placed charge's sparkle particles.
        /// </summary>
        internal static readonly Color SparkleColor = new Color(1f, 0.4f, 0.4f, 1f);

        /// <summary>
        /// Craters made through OtherCrater. ListCrater lists them again alongside the kinds' own
        /// craters.
        /// </summary>
        private static readonly List<GameObject> ExtraCraters = new List<GameObject>();

        /// <summary>
        /// Sets up the stick from its item prefab. The return value is the same as ConfigureKind's.
        /// </summary>
        internal static bool Configure(GameObject itemPrefab)
        {
            return ConfigureKind(StickKind, itemPrefab);
        }

        /// <summary>
        /// Sets up the pack from its item prefab. It can run before or after the stick.
        /// </summary>
        internal static bool ConfigurePack(GameObject itemPrefab)
        {
            return ConfigureKind(PackKind, itemPrefab);
        }

        /// <summary>
        /// Can run more than once for the same kind. The prefabs are made only while null, and
        /// AttachHandModel skips an item that already has its model. Returns true only when the
        /// hand model is on, the charge prefab exists and the settings were applied. A missing
        /// blast or crater makes ApplyKind, and therefore this method, return false.
        /// </summary>
        private static bool ConfigureKind(ChargeKind kind, GameObject itemPrefab)
        {
            kind.Item = itemPrefab;
            // Returns early once the quiet sound exists, so both kinds share one sound prefab.
            MakeQuietFuseSound();

            // damage only comes from the blast - the item itself deals nothing and costs no stamina
            var shared = itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // A fresh DamageTypes replaces whatever damage the item's shared data carried.
            shared.m_damages = new HitData.DamageTypes();
            shared.m_attack.m_attackStamina = 0f;

            // A reference comparison: only StickKind gets the stick grip, and any other kind gets
            // the pack grip.
            bool handModelAttached = AttachHandModel(itemPrefab, kind == StickKind);
            if (kind.Charge == null) kind.Charge = MakeCharge(kind, itemPrefab);
            if (kind.Explosion == null) kind.Explosion = MakeExplosion(kind);
            if (kind.Crater == null) kind.Crater = MakeCrater(kind.CraterId);
            // A false result, for example with no ObjectDB instance yet, is only logged and does
            // not stop configuration. ListCrater runs again on later ObjectDB rebuilds.
            bool listed = ListCrater(ObjectDB.instance);
            ModLog.Verbose("DynamiteSetup: " + kind.Name + " crater listed as a terrain operation now " + listed +
                           " (ObjectDB " + (ObjectDB.instance != null) + ")");

            bool applied = ApplyKind(kind);
            ModLog.Verbose("DynamiteSetup: " + kind.Name + " configured - hand model " + handModelAttached +
                           ", charge " + (kind.Charge != null) + ", blast " + (kind.Explosion != null) + ", crater " +
                           (kind.Crater != null) + ", applied " + applied);
            // The explosion and the crater are not checked here directly, but ApplyKind already
            // returns false when either one is missing.
            return handModelAttached && kind.Charge != null && applied;
        }

        /// <summary>
        /// Re-applies the current settings to both kinds. It is true when the stick applies and the
        /// pack either applies or has no blast prefab yet.
        /// </summary>
        internal static bool Apply()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("DynamiteSetup.Apply()");
            // the pack is applied only when it is set up too
            var applyStick = ApplyKind(StickKind);
            // The || short-circuits, so ApplyKind is not called for a pack whose explosion was
            // never made, and that case counts as success.
            var applyPack = PackKind.Explosion == null || ApplyKind(PackKind);
            bool result = applyStick && applyPack;
            { if (RuleLog.IsOn()) ModLog.Verbose(string.Format("DynamiteSetup.Apply: stick {0}, pack {1} - returns {2} (line 112)", applyStick, applyPack, RuleLog.Shown(result))); return result; }
        }

        /// <summary>
        /// Writes the settings into three places. The blast's root Aoe damages props only, the
        /// creature child Aoe damages characters only, and the crater's TerrainOp digs the hole.
        /// Returns false when the blast or crater is missing, when the child Aoe is missing (the
        /// crater is then left unshaped), or when the crater has no TerrainOp. Otherwise it reports
        /// whether the written radius and creature blunt damage read back equal to the values
        /// computed here.
        /// </summary>
        private static bool ApplyKind(ChargeKind kind)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ChargeKind.ApplyKind(kind=" + RuleLog.Shown(kind) + ")");
            if (kind.Explosion == null || kind.Crater == null) return false;
            // the settings are read here, not at start-up, so a change in the settings menu applies to dynamite
            // already placed as well as to the next blast
            float radius = kind.Radius();
            float blunt = kind.Blunt();
            float chop = kind.Chop();
            float pickaxe = kind.Pickaxe();
            // Creature damage is derived from the prop damage by DynamiteRules.CreatureDamage.
            // Chop and pickaxe go through the same call further down.
            float creature = DynamiteRules.CreatureDamage(blunt);

            var aoe = kind.Explosion.GetComponent<Aoe>();
            aoe.m_useAttackSettings = false;
            aoe.m_radius = radius;
            aoe.m_damage = new HitData.DamageTypes { m_blunt = blunt, m_chop = chop, m_pickaxe = pickaxe };
            aoe.m_toolTier = kind.ToolTier();
            // The root Aoe skips characters and terrain. Characters are left to the child Aoe and
            // the ground to the crater prefab, so neither is hit twice by one blast.
            aoe.m_hitCharacters = false;
            aoe.m_hitProps = true;
            aoe.m_hitTerrain = false;
            aoe.m_spawnOnHitTerrain = null;
            aoe.m_hitAfterTtl = false;
            aoe.m_statusEffect = "";

            // The child is found by name, so it has to exist under CreatureChild, as MakeExplosion
            // creates it.
            var child = kind.Explosion.transform.Find(CreatureChild);
            var creatures = child != null ? child.GetComponent<Aoe>() : null;
            if (creatures == null)
            {
                if (RuleLog.Due("ChargeKind.ApplyKind:136", 2)) ModLog.Every("ChargeKind.ApplyKind:136", 2, "ChargeKind.ApplyKind: returns false because creatures == null (line 136)");
                return false;
            }
            creatures.m_useAttackSettings = false;
            creatures.m_radius = radius;
            // The fire damage is the total that BurnRules.Total gives for the kind's per-second
            // creature fire setting.
            creatures.m_damage = new HitData.DamageTypes
            {
                m_blunt = creature, m_chop = DynamiteRules.CreatureDamage(chop),
                m_pickaxe = DynamiteRules.CreatureDamage(pickaxe),
                m_fire = BurnRules.Total(kind.CreatureFirePerSecond()),
            };
            creatures.m_hitCharacters = true;
            creatures.m_hitProps = false;
            creatures.m_hitTerrain = false;
            // The owner passed to Aoe.Setup in Blast is included, so the player who set the charge
            // can be hurt by it.
            creatures.m_hitOwner = true;
            creatures.m_hitFriendly = false;
            creatures.m_hitAfterTtl = false;
            creatures.m_hitInterval = 0f;
            creatures.m_ttl = 0f;
            creatures.m_dodgeable = false;
            creatures.m_blockable = false;

            // The crater is reshaped on every apply, so a changed crater radius or depth setting
            // reaches the next blast.
            if (!ShapeCrater(kind.Crater, kind.CraterRadius(), kind.CraterDepth()))
            {
                ModLog.Warn("ChargeKind.ApplyKind: " + kind.Name + " crater has no TerrainOp - returns false");
                return false;
            }
            // For example, with a radius setting of 5, aoe.m_radius reads back 5, and with the
            // creature blunt also matching, the result is true.
            bool result = Mathf.Approximately(aoe.m_radius, radius) &&
                          Mathf.Approximately(creatures.m_damage.m_blunt, creature);
            { if (RuleLog.Due("ChargeKind.ApplyKind:165", 2)) ModLog.Every("ChargeKind.ApplyKind:165", 2, string.Format("ChargeKind.ApplyKind: returns {0} (line 165)", result)); return result; }
        }

        /// <summary>
        /// Puts the craters among ObjectDB's terrain operations, keyed to their prefab names.
        /// Run again whenever ObjectDB is rebuilt.
        /// </summary>
        internal static bool ListCrater(ObjectDB db)
        {
            if (RuleLog.Due("ChargeKind.ListCrater", 2)) ModLog.Every("ChargeKind.ListCrater", 2, "ChargeKind.ListCrater(db=" + RuleLog.Shown(db) + ")");
            if (db == null || StickKind.Crater == null) return false;
            bool all = true;
            // The &= operator still calls ListOne for every crater after a failure, so one crater
            // without a TerrainOp leaves the result false but does not stop the others from being
            // listed.
            foreach (var kind in Kinds) if (kind.Crater != null) all &= ListOne(db, kind.Crater);
            foreach (var crater in ExtraCraters) all &= ListOne(db, crater);
            { if (RuleLog.Due("ChargeKind.ListCrater:178", 2)) ModLog.Every("ChargeKind.ListCrater:178", 2, string.Format("ChargeKind.ListCrater: returns {0} (line 178)", all)); return all; }
        }

        /// <summary>
        /// Adds the crater's TerrainOp to ObjectDB's list once, keys it by the stable hash of its
        /// prefab name, and then confirms that a lookup by that hash gives back the same TerrainOp.
        /// Returns false when the crater has no TerrainOp.
        /// </summary>
        private static bool ListOne(ObjectDB db, GameObject crater)
        {
            if (RuleLog.Due("ChargeKind.ListOne", 2)) ModLog.Every("ChargeKind.ListOne", 2, "ChargeKind.ListOne(db=" + RuleLog.Shown(db) + ", crater=" + RuleLog.Shown(crater) + ")");
            var op = crater.GetComponent<TerrainOp>();
            if (op == null)
            {
                if (RuleLog.Due("ChargeKind.ListOne:185", 2)) ModLog.Every("ChargeKind.ListOne:185", 2, "ChargeKind.ListOne: returns false because op == null (line 185)");
                return false;
            }

            // The Contains check keeps repeated listings from adding duplicates to the list.
            if (!db.m_terrainOps.Contains(op)) db.m_terrainOps.Add(op);
            int hash = Utils.GetPrefabName(crater.name).GetStableHashCode();
            // The indexer overwrites any entry that is already there, so listing again after a
            // rebuild replaces the entry instead of throwing.
            db.m_terrainOpsByHash[hash] = op;
            // The casts make the comparison use UnityEngine.Object equality between the found and
            // the listed component.
            bool result = db.TryGetTerrainOp(hash, out var found) && (UnityEngine.Object)found == (UnityEngine.Object)op;
            if (RuleLog.Due("ChargeKind.ListOne:189", 2)) ModLog.Every("ChargeKind.ListOne:189", 2, string.Format("ChargeKind.ListOne: returns {0} (line 189)", result));
            return result;
        }

        /// <summary>
        /// The fuse's vanilla crackle, cloned from sfx_FireAddFuel with its volumes taken down to a fraction of
        /// what they were.
        /// </summary>
        internal const string QuietFuseSound = "sfx_gp_fuse_quiet";
        /// <summary>
        /// Scales both the minimum and the maximum volume. For example, a maximum of 1.0 becomes
        /// 0.35.
        /// </summary>
        private const float FuseVolume = 0.35f;

        /// <summary>
        /// Made once per process. A later call finds the sound already registered and returns.
        /// </summary>
        private static void MakeQuietFuseSound()
        {
            if (KyPrefabs.Get(QuietFuseSound) != null) { ModLog.Verbose("DynamiteSetup.MakeQuietFuseSound: already made - returns"); return; }
            var source = KyPrefabs.Clone(QuietFuseSound, "sfx_FireAddFuel");
            // When the game sound is missing, no quiet sound is registered and configuration
            // continues.
            if (source == null) { ModLog.Warn("DynamiteSetup: no vanilla sfx_FireAddFuel - the fuse burns silently"); return; }

            int sounds = 0;
            // Passing true includes inactive children, so every ZSFX in the clone is turned down
            // before it is registered.
            foreach (var sfx in source.GetComponentsInChildren<ZSFX>(true))
            {
                sfx.m_minVol *= FuseVolume;
                sfx.m_maxVol *= FuseVolume;
                sounds++;
            }
            KyPrefabs.Add(source);
            ModLog.Verbose("DynamiteSetup.MakeQuietFuseSound: " + QuietFuseSound + " at " + FuseVolume +
                           " x the volume (" + sounds + " sound(s)) - returns");
        }

        /// <summary>
        /// The same check as HeldKind, for callers that only need the item.
        /// </summary>
        internal static ItemDrop.ItemData Held(Player player)
        {
            return HeldKind(player, out _);
        }

        /// <summary>
        /// Returns the player's current weapon only when its drop prefab's name is the ItemId of
        /// one of the kinds, and sets kind to that kind. A null player, no weapon, a weapon with no
        /// drop prefab, or any other item gives null with kind null.
        /// </summary>
        internal static ItemDrop.ItemData HeldKind(Player player, out ChargeKind kind)
        {
            if (RuleLog.Due("ChargeKind.HeldKind", 2)) ModLog.Every("ChargeKind.HeldKind", 2, "ChargeKind.HeldKind(player=" + RuleLog.Shown(player) + ")");
            kind = null;
            var item = player != null ? player.GetCurrentWeapon() : null;
            if (item == null || item.m_dropPrefab == null)
            {
                if (RuleLog.Due("ChargeKind.HeldKind:216", 2)) ModLog.Every("ChargeKind.HeldKind:216", 2, "ChargeKind.HeldKind: returns null because item == null || item.m_dropPrefab == null (line 216)");
                return null;
            }

            foreach (var candidate in Kinds) if (item.m_dropPrefab.name == candidate.ItemId)
            { kind = candidate; if (RuleLog.Due("ChargeKind.HeldKind:217", 2)) ModLog.Every("ChargeKind.HeldKind:217", 2, string.Format("ChargeKind.HeldKind: returns {0} because item.m_dropPrefab.name == k.ItemId (line 217)", item)); return item; }
            if (RuleLog.Due("ChargeKind.HeldKind:218", 2)) ModLog.Every("ChargeKind.HeldKind:218", 2, "ChargeKind.HeldKind: returns null (line 218)");
            return null;
        }

        /// <summary>
        /// Every path through PlaceStick returns a readable text. On success it begins with "placed
        /// at". The text is kept in LastPlace for whoever reads it later.
        /// </summary>
        internal static string Place(Player player)
        {
            string result = PlaceStick(player);
            LastPlace = result;
            ModLog.Verbose("ChargeKind.Place: returns " + result);
            return result;
        }

        /// <summary>
        /// The checks run in a fixed order: an item in hand, the kind's charge prefab, the 0.5 s
        /// gap since the last placement, then free ground 1.2 m ahead. Only the last of these shows
        /// the player a message. Nothing changes in the world or the inventory until all of them
        /// pass.
        /// </summary>
        private static string PlaceStick(Player player)
        {
            var held = HeldKind(player, out var kind);
            if (held == null) { if (RuleLog.Due("ChargeKind.PlaceStick:241", 2)) ModLog.Every("ChargeKind.PlaceStick:241", 2, "ChargeKind.PlaceStick: returns \"no dynamite in hand\" because held == null (line 241)"); return "no dynamite in hand"; }
            if (kind.Charge == null) { string r = "no charge prefab for " + kind.Name; if (RuleLog.Due("ChargeKind.PlaceStick:242", 2)) ModLog.Every("ChargeKind.PlaceStick:242", 2, "ChargeKind.PlaceStick: returns " + r + " because kind.Charge == null (line 242)"); return r; }
            // For example, with the last placement at 10.0 s and the time now 10.3 s, the gap is
            // 0.3 s, which is under 0.5, so the result is "too soon".
            if (Time.time - _lastPlaced < 0.5f) { if (RuleLog.Due("ChargeKind.PlaceStick:243", 2)) ModLog.Every("ChargeKind.PlaceStick:243", 2, "ChargeKind.PlaceStick: returns \"too soon\" because Time.time - _lastPlaced < 0.5f (line 243)"); return "too soon"; }
            if (!FindSpot(player, 1.2f, out var spot))
            {
                player.Message(MessageHud.MessageType.Center, "No place for the dynamite here");
                string r = "No place for the dynamite here"; if (RuleLog.Due("ChargeKind.PlaceStick:247", 2)) ModLog.Every("ChargeKind.PlaceStick:247", 2, "ChargeKind.PlaceStick: returns " + r + " (line 247)"); return r;
            }

            // The kneel is started before the charge is spawned. The coroutine stands the player
            // up about one second later.
            player.StartEmote("kneel", true);
            player.StartCoroutine(StandUp(player));

            // Only the player's yaw is used, so the charge stands upright and faces the way the
            // player faces.
            UnityEngine.Object.Instantiate(kind.Charge, spot, Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f));
            // The item is unequipped while it is still in the inventory, when this is the last one
            // in the stack. Only then is one removed.
            if (held.m_stack <= 1) player.UnequipItem(held, false);
            player.GetInventory().RemoveItem(held, 1);
            // The cooldown is stamped only on a successful placement. A refused spot does not
            // start it.
            _lastPlaced = Time.time;
            ModLog.Info("DynamiteSetup: " + player.GetPlayerName() + " set " + kind.Name + " down at " + spot.ToString("0.00"));
            return "placed at " + spot.ToString("0.00");
        }

        /// <summary>
        /// Holds the player kneeling for a moment, then gets them up the way the game's own emotes do: StopEmote().
        /// </summary>
        private static IEnumerator StandUp(Player player)
        {
            ModLog.Verbose("DynamiteSetup.StandUp: in " + 1f + " s");
            yield return new WaitForSeconds(1f);
            // the player may be gone or no longer kneeling by now
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            // The check reads the emote name from the player's ZDO, so it needs a valid ZNetView.
            if (view == null || !view.IsValid() || view.GetZDO().GetString(ZDOVars.s_emote, "") != "kneel")
            {
                ModLog.Verbose("DynamiteSetup.StandUp: no longer kneeling - nothing to do");
                yield break;
            }

            StopEmote(player);
            ModLog.Info("DynamiteSetup: " + player.GetPlayerName() + " stands up after setting the dynamite down");
        }

        /// <summary>
        /// Finds ground ahead to lay the charge down on: the wanted distance, brought in to what is clear ahead,
        /// then a little nearer on each of up to four tries. The ground has to be within reach of the feet and
        /// free of anything just above it.
        /// </summary>
        private static bool FindSpot(Player player, float metres, out Vector3 spot)
        {
            if (RuleLog.IsOn()) ModLog.Verbose(string.Format("ChargeKind.FindSpot(player={0}, metres={1})", RuleLog.Shown(player), metres));
            spot = Vector3.zero;
            Vector3 feet = player.transform.position;
            // the flattened facing, not player.transform.forward
            Vector3 ahead = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;

            Vector3 from = feet + Vector3.up * 1f;
            // The -1 stands for nothing in the way, and the log below reads it that way as well.
            float blocked = Physics.SphereCast(from, 0.1f, ahead, out var clearCast,
                                  metres + 0.25f, PlaceMask, QueryTriggerInteraction.Ignore)
                ? clearCast.distance : -1f;
            float along = DynamiteRules.ClearDistance(metres, blocked);

            // Collects why each try was refused. It is only written to the log when all four tries
            // fail.
            var notes = new StringBuilder();
            for (int attempt = 0; attempt < 4; attempt++, along = Mathf.Max(0.3f, along - 0.2f))
            {
                Vector3 probe = from + ahead * along;
                // The probe is 1 m above the feet and the ray is 2.5 m long, so surfaces up to 1.5
                // m below the feet can be found. DynamiteRules.SurfaceOk then decides whether that
                // height is acceptable.
                if (!Physics.Raycast(probe, Vector3.down, out var ground, 2.5f, PlaceMask, QueryTriggerInteraction.Ignore))
                {
                    notes.Append("; ").Append(along.ToString("0.00")).Append(" m: no surface below ").Append(probe.ToString("0.00")).Append(DeepBelow(probe));
                    if (RuleLog.Due("ChargeKind.FindSpot:296", 2)) ModLog.Every("ChargeKind.FindSpot:296", 2, "ChargeKind.FindSpot: skips to the next item (continue) because !Physics.Raycast(from, Vector3.down, out RaycastHit ground, DynamiteRules.ChestHeight + DynamiteRules.SurfaceBelow + 0.5f, PlaceMask, QueryTriggerInteraction.Ignore) (line 296)");
                    continue;
                }
                if (!DynamiteRules.SurfaceOk(feet.y, ground.point.y))
                {
                    notes.Append("; ").Append(along.ToString("0.00")).Append(" m: ").Append(ground.collider.name).Append(" at ").Append((ground.point.y - feet.y).ToString("+0.00;-0.00")).Append(" m from the feet");
                    if (RuleLog.Due("ChargeKind.FindSpot:297", 2)) ModLog.Every("ChargeKind.FindSpot:297", 2, "ChargeKind.FindSpot: skips to the next item (continue) because !DynamiteRules.SurfaceOk(feet.y, ground.point.y) (line 297)");
                    continue;
                }
                // The sphere is centred 0.18 m above the hit point with a 0.06 m radius, so it
                // tests a band from 0.12 to 0.24 m above the ground. On flat ground it does not
                // touch the ground itself.
                if (Physics.CheckSphere(ground.point + Vector3.up * 0.18f, 0.06f, PlaceMask, QueryTriggerInteraction.Ignore))
                {
                    notes.Append("; ").Append(along.ToString("0.00")).Append(" m: space taken at ").Append(ground.point.ToString("0.00"));
                    if (RuleLog.Due("ChargeKind.FindSpot:298", 2)) ModLog.Every("ChargeKind.FindSpot:298", 2, "ChargeKind.FindSpot: skips to the next item (continue) because Physics.CheckSphere(ground.point + Vector3.up * 0.18f, 0.06f, PlaceMask, QueryTriggerInteraction.Ignore) (line 298)");
                    continue;
                }

                // The charge is spawned at the exact hit point on the surface.
                spot = ground.point;
                ModLog.Verbose("ChargeKind.FindSpot: wanted " + metres.ToString("0.00") + " m, blocked at " +
                               blocked.ToString("0.00") + " m (" + (blocked >= 0f ? clearCast.collider.name : "nothing") +
                               "), set " + along.ToString("0.00") + " m ahead on " + ground.collider.name + " at " +
                               spot.ToString("0.00") + ", " + (ground.point.y - feet.y).ToString("+0.00;-0.00") +
                               " m from the feet - returns true");
                return true;
            }

            ModLog.Verbose("ChargeKind.FindSpot: no free ground within reach (blocked at " + blocked.ToString("0.00") +
                           " m, feet " + feet.ToString("0.00") + ", facing " + ahead.ToString("0.00") + notes + ") - returns false");
            return false;
        }

        /// <summary>
        /// What is really under a refused spot, for the log: the first surface below with its height, the
        /// heightmap's own answer, and whether the heightmap's collider is on.
        /// </summary>
        private static string DeepBelow(Vector3 from)
        {
            if (RuleLog.Due("ChargeKind.DeepBelow", 2)) ModLog.Every("ChargeKind.DeepBelow", 2, string.Format("ChargeKind.DeepBelow(from={0})", from));
            string sweep = Physics.Raycast(from, Vector3.down, out var any, 60f, PlaceMask, QueryTriggerInteraction.Ignore)
                ? "first surface " + any.collider.name + " at y " + any.point.y.ToString("0.00")
                : "nothing within 60 m";
            string bake = Heightmap.GetHeight(from, out float height) ? "heightmap ground y " + height.ToString("0.00") : "no heightmap here";
            var map = Heightmap.FindHeightmap(from);
            var collider = map != null ? map.GetComponent<Collider>() : null;
            string result = " (" + sweep + ", " + bake + ", heightmap collider " +
                   (collider == null ? "none" : collider.enabled ? "on" : "off") + ")";
            if (RuleLog.Due("ChargeKind.DeepBelow:318", 2)) ModLog.Every("ChargeKind.DeepBelow:318", 2, "ChargeKind.DeepBelow: returns " + result + " (line 318)");
            return result;
        }

        /// <summary>
        /// Detonates a charge at a point: the blast, with its owner set on every Aoe, and the crater placed
        /// in the same call. Returns how many of the two were spawned.
        /// </summary>
        internal static int Blast(Vector3 at, Character owner)
        {
            return Blast(StickKind, at, owner);
        }

        /// <summary>
        /// Returns 0, 1 or 2. One is counted for the blast prefab being spawned and one for
        /// CraterPlacer.Place reporting success. If ApplyKind fails, the blast is still spawned
        /// with whatever values its prefab already has.
        /// </summary>
        internal static int Blast(ChargeKind kind, Vector3 at, Character owner)
        {
            if (RuleLog.Due("ChargeKind.Blast", 2)) ModLog.Every("ChargeKind.Blast", 2, "ChargeKind.Blast(kind=" + RuleLog.Shown(kind) + ", at=" + RuleLog.Shown(at) + ", owner=" + RuleLog.Shown(owner) + ")");
            int spawned = 0;
            // The blast takes the settings as they are now, so a changed setting reaches charges
            // already set down.
            ApplyKind(kind);

            if (kind.Explosion != null)
            {
                var blast = UnityEngine.Object.Instantiate(kind.Explosion, at, Quaternion.identity);
                // Passing true includes inactive children, so both the root Aoe and the creature
                // child Aoe get the owner.
                foreach (var aoe in blast.GetComponentsInChildren<Aoe>(true))
                    aoe.Setup(owner, Vector3.zero, -1f, null, null, null);
                spawned++;
            }

            if (CraterPlacer.Place(kind.Crater, at, kind.CraterDepth(), kind.Name)) spawned++;
            { if (RuleLog.Due("ChargeKind.Blast:339", 2)) ModLog.Every("ChargeKind.Blast:339", 2, string.Format("ChargeKind.Blast: returns {0} (line 339)", spawned)); return spawned; }
        }

        /// <summary>
        /// The charge set down in the world: a persistent networked prefab carrying a copy of the item's model,
        /// its sparkle, and a box collider around the model.
        /// </summary>
        private static GameObject MakeCharge(ChargeKind kind, GameObject item)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("ChargeKind.MakeCharge(kind=" + RuleLog.Shown(kind) + ", item=" + RuleLog.Shown(item) + ")");
            var stick = KyPrefabs.CreateEmpty(kind.ChargeId, true);
            if (stick == null) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteSetup.MakeCharge: returns null because stick == null (line 20)"); return null; }
            var view = stick.GetComponent<ZNetView>(); if (view != null) view.m_persistent = true;
            foreach (var col in stick.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            foreach (var r in stick.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (var mf in stick.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(mf);

            // the bounds used when there is no model to measure
            var localBounds = new Bounds(Vector3.up * 0.15f, new Vector3(0.1f, 0.3f, 0.1f));

            var model = item.transform.Find("gp_model");
            if (model != null)
            {
                var inner = UnityEngine.Object.Instantiate(model.gameObject, stick.transform);
                inner.name = "gp_model";
                inner.transform.localPosition = Vector3.zero;
                inner.transform.localRotation = Quaternion.identity;
                foreach (var col in inner.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
                foreach (var rb in inner.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                bool boundsInit = false;
                foreach (var r in inner.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                    // Renderer bounds are in world space. Only the centre is moved into the
                    // charge's local space here.
                    var rb = r.bounds; rb.center = stick.transform.InverseTransformPoint(rb.center);
                    // The first renderer sets the bounds and each further one grows them.
                    if (!boundsInit) { localBounds = rb; boundsInit = true; } else localBounds.Encapsulate(rb);
                }
            }
            AddSparkle(stick, localBounds);

            // the collider covers the model, with a small minimum size
            var box = stick.AddComponent<BoxCollider>();
            box.center = localBounds.center;
            // Each axis is at least 0.12 m. For example, a model measuring 0.05 × 0.25 × 0.05 gets
            // a box of 0.12 × 0.25 × 0.12.
            box.size = Vector3.Max(localBounds.size, new Vector3(0.12f, 0.12f, 0.12f));

            // NameToLayer gives -1 for a layer that does not exist, and the layers are then left
            // as they are.
            int npl = LayerMask.NameToLayer("piece_nonsolid");
            if (npl >= 0)
                foreach (var tr in stick.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = npl;

            var charge = stick.AddComponent<DynamiteCharge>();
            // This id is what KindOfCharge reads back to pick the settings for the blast.
            charge.m_kindId = kind.ChargeId;
            KyPrefabs.Add(stick);
            { if (RuleLog.IsOn()) ModLog.Verbose(string.Format("DynamiteSetup.MakeCharge: returns {0} (line 52)", stick)); return stick; }
        }

        /// <summary>
        /// Gives the charge its sparkle: the Wood prefab's particle system copied onto the charge, stripped of
        /// its children and every other component, set at the model's bounds centre and tinted light red.
        /// Returns whether the sparkle was added.
        /// </summary>
        internal const string SparkleName = "gp_sparkle";

        /// <summary>
        /// Returns false, and the charge gets no sparkle, when the Wood prefab is missing or has no
        /// ParticleSystem on its root.
        /// </summary>
        private static bool AddSparkle(GameObject stick, Bounds bounds)
        {
            var prefab = KyPrefabs.Asset<GameObject>("Wood");
            if (prefab == null || prefab.GetComponent<ParticleSystem>() == null)
            { ModLog.Warn("DynamiteSetup: no Wood item sparkle found - the placed dynamite shows none"); return false; }
            var sparkle = UnityEngine.Object.Instantiate(prefab, stick.transform);
            sparkle.name = SparkleName;
            // The children are copied into a list first, so that destroying them does not change
            // the set being iterated.
            foreach (var child in sparkle.transform.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            foreach (var mb in sparkle.GetComponents<Component>())
                if (mb is MonoBehaviour) UnityEngine.Object.DestroyImmediate(mb);
            foreach (var col in sparkle.GetComponents<Component>())
                if (col is Collider || col is Rigidbody) UnityEngine.Object.DestroyImmediate(col);
            // After this pass only the Transform, the ParticleSystem and its renderer are left on
            // the sparkle.
            foreach (var comp in sparkle.GetComponents<Component>())
                if (!(comp is Transform || comp is ParticleSystem || comp is ParticleSystemRenderer))
                    UnityEngine.Object.DestroyImmediate(comp);

            sparkle.transform.localPosition = bounds.center;
            sparkle.transform.localRotation = Quaternion.identity;
            sparkle.transform.localScale = Vector3.one;

            // Setting startColor through the main module writes straight into the particle system.
            var main = sparkle.GetComponent<ParticleSystem>().main;
            main.startColor = SparkleColor;

            ModLog.Info("DynamiteSetup: light red sparkle added to " + stick.name + " (copied from the Wood item, " +
                        sparkle.GetComponents<Component>().Length + " components)");
            return true;
        }

        /// <summary>
        /// The blast at detonation: a copy of the vanilla dynamite explosion with its TerrainOps stripped (the
        /// crater is a separate prefab), and a child Aoe for the damage to creatures. Larger kinds scale the
        /// blast's children.
        /// </summary>
        private static GameObject MakeExplosion(ChargeKind kind)
        {
            if (KyPrefabs.Get(ExplosionBase) == null)
            { ModLog.Error("DynamiteSetup: no vanilla " + ExplosionBase + " - the " + kind.Name + " has no blast"); return null; }
            var gp = KyPrefabs.Clone(kind.ExplosionId, ExplosionBase);
            if (gp == null) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteSetup.MakeExplosion: returns null because clone == null (line 93)"); return null; }
            foreach (var op in gp.GetComponentsInChildren<TerrainOp>(true))
                UnityEngine.Object.DestroyImmediate(op);

            // the damage to creatures rides a second Aoe on a child of the blast
            var creatures = new GameObject(CreatureChild);
            creatures.transform.SetParent(gp.transform, false);
            creatures.layer = gp.layer;
            // The new Aoe keeps its default values until ApplyKind fills them in.
            creatures.AddComponent<Aoe>();

            // the children are scaled, not the root, leaving the creature Aoe as it is
            if (!Mathf.Approximately(kind.ExplosionScale, 1f))
                foreach (Transform child in gp.transform)
                    if (child.name != CreatureChild) child.localScale *= kind.ExplosionScale;

            KyPrefabs.Add(gp);
            { if (RuleLog.IsOn()) ModLog.Verbose(string.Format("DynamiteSetup.MakeExplosion: returns {0} (line 102)", gp)); return gp; }
        }

        /// <summary>
        /// A crater of its own under the given id, made once, kept and listed as a terrain operation like the
        /// dynamite's. Returns null when such a crater could not be made.
        /// </summary>
        internal static GameObject OtherCrater(string id)
        {
            foreach (var made in ExtraCraters)
                if (made != null && made.name == id)
                { ModLog.Verbose("DynamiteSetup.OtherCrater: " + id + " already made - returns it"); return made; }

            var crater = MakeCrater(id);
            if (crater == null)
            { ModLog.Warn("DynamiteSetup.OtherCrater: " + id + " could not be made - that blast digs no hole"); return null; }

            ExtraCraters.Add(crater);
            bool listed = ObjectDB.instance != null && ListOne(ObjectDB.instance, crater);
            ModLog.Verbose("DynamiteSetup.OtherCrater: " + id + " made, listed as a terrain operation now " + listed +
                           " (later ObjectDB rebuilds: DynamiteTerrainPatch)");
            return crater;
        }

        /// <summary>
        /// A copy of the vanilla dynamite crater under the given id.
        /// </summary>
        private static GameObject MakeCrater(string id)
        {
            if (KyPrefabs.Get(CraterBase) == null)
            { ModLog.Error("DynamiteSetup: no vanilla " + CraterBase + " - " + id + " digs no hole"); return null; }

            var crater = KyPrefabs.Clone(id, CraterBase);
            if (crater != null) KyPrefabs.Add(crater);
            { if (RuleLog.IsOn()) ModLog.Verbose(string.Format("DynamiteSetup.MakeCrater: returns {0} (line 110)", crater)); return crater; }
        }

        /// <summary>
        /// Sets a crater's TerrainOp to dig a round hole of the given radius and depth, smoothed and painted
        /// around it. Returns false when the crater has no TerrainOp.
        /// </summary>
        internal static bool ShapeCrater(GameObject crater, float radius, float depth)
        {
            var op = crater != null ? crater.GetComponent<TerrainOp>() : null;
            if (op == null)
            { ModLog.Verbose("DynamiteSetup.ShapeCrater: returns false because there is no TerrainOp on " + (crater != null ? crater.name : "<none>")); return false; }

            var settings = op.m_settings;
            settings.m_level = false;
            settings.m_raise = true;
            settings.m_raiseRadius = radius;
            // With raise on, the negative delta lowers the ground, and that is what digs the hole.
            settings.m_raiseDelta = -depth;
            settings.m_square = false;
            settings.m_smooth = true;

            settings.m_smoothRadius = radius * 1.4f;
            settings.m_paintCleared = true;
            settings.m_paintType = TerrainModifier.PaintType.Dirt;
            settings.m_paintRadius = radius * 1.5f;

            op.m_settings = settings;
            bool result = Mathf.Approximately(settings.m_raiseRadius, radius) && Mathf.Approximately(settings.m_raiseDelta, -depth);
            if (RuleLog.Due("DynamiteSetup.ShapeCrater:" + crater.name, 2)) ModLog.Every("DynamiteSetup.ShapeCrater:" + crater.name, 2, string.Format("DynamiteSetup.ShapeCrater: {0} radius {1} m, depth {2} m - returns {3} (line 145)", crater.name, radius.ToString("0.##"), depth.ToString("0.##"), result));
            return result;
        }

        /// <summary>
        /// Puts a copy of the item's gp_model on its attach point, at the stick's or the pack's grip, and hides
        /// the attach point's own renderers.
        /// </summary>
        /// <returns>True when the clone exists on the attach point.</returns>
        private static bool AttachHandModel(GameObject item, bool stickGrip)
        {
            var attach = item.transform.Find("attach");
            var model = item.transform.Find("gp_model");
            if (attach == null || model == null)
            {
                ModLog.Warn("DynamiteSetup: no hand model - attach " + (attach != null) + ", bundle model " +
                            (model != null));
                return false;
            }

            // already attached: no second hand model on the same attach point
            if (attach.Find("gp_model") != null) { if (RuleLog.IsOn()) ModLog.Verbose("DynamiteSetup.AttachHandModel: returns true because attach.Find(\"gp_model\") != null (line 122)"); return true; }

            // The existing renderers are hidden before the clone is added, so the clone's own
            // renderers are not affected. They are switched on again below in any case.
            foreach (var r in attach.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var clone = UnityEngine.Object.Instantiate(model.gameObject, attach);
            clone.name = "gp_model";
            clone.transform.localPosition = stickGrip ? HandGripPosition : PackGripPosition;
            clone.transform.localRotation = Quaternion.Euler(stickGrip ? HandGripEuler : PackGripEuler);
            clone.transform.localScale = Vector3.one;
            foreach (var col in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            foreach (var tr in clone.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = attach.gameObject.layer;

            // The bounds are gathered only for the log line. They do not change the placement.
            Bounds box = default;
            bool any = false;
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
                if (any) box.Encapsulate(r.bounds);
                else { box = r.bounds; any = true; }
            }

            ModLog.Info("DynamiteSetup: hand model on the attach point, local position " +
                        clone.transform.localPosition.ToString("0.000") + " rot " + HandGripEuler.ToString("0") +
                        " (expected: centre near (0, 0, 0.02), long axis along +Z), bounds centre in attach space " +
                        (any ? attach.InverseTransformPoint(box.center).ToString("0.000") : "none") + ", size " +
                        (any ? box.size.ToString("0.000") : "none"));
            if (RuleLog.IsOn()) ModLog.Verbose("DynamiteSetup.AttachHandModel: returns true (line 140)");
            return true;
        }
    }
}
