/*
 * Harmony patches hook the game's own methods to add the mod's behaviour: the Asksvin cannon
 * harness (putting it on, dropping it with the saddle, its hover line), refusing to grab a towed
 * cannon, handing an Asksvin's AI, rider keys and turning to AsksvinReverse, adding guano to Bat
 * Swamp vegetation, sending the local player's attack to a bucket or an aimed cannon, and noting
 * cave entries and claims. A prefix that returns false skips the game method and sets __result
 * itself, while void prefixes and postfixes only watch or adjust values around it. The two lab
 * helpers carry no attribute: they patch by hand in Apply, each through its own Harmony id, and
 * keep their state in static fields. Most branches log through a keyed ModLog.Every call gated by
 * RuleLog.Due.
 */
using System;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Cannon.Infrastructure;
using GunPowdered.Features.Guano.Infrastructure;
using GunPowdered.Features.MobileCannon.Infrastructure;
using GunPowdered.Features.MobileCannon.Domain;
using GunPowdered.Features.Water.Infrastructure;

namespace GunPowdered.Integrations.HarmonyPatches
{
    /// <summary>
    /// Takes over Tameable.UseItem only when the used item is the harness, so every other item
    /// keeps the game's normal handling.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "UseItem")]
    internal static class AsksvinHarnessUsePatch
    {
        /// <summary>
        /// Returns true to let the original run for other items; for the harness it always returns
        /// false with __result true, so the game treats the item as consumed by the interaction and
        /// runs no use logic of its own.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (item == null || item.m_dropPrefab == null
                || item.m_dropPrefab.name != GunPowderedApi.Prefabs.AsksvinHarness)
            {
                if (RuleLog.Due("AsksvinHarnessUsePatch.Prefix:31")) ModLog.Every("AsksvinHarnessUsePatch.Prefix:31", 2f, "AsksvinHarnessUsePatch.Prefix: returns true because item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != GunPowderedPrefabs.AsksvinHarness (line 31)");
                return true;
            }

            // Set before the try so the harness use is reported as handled even when the catch
            // below swallows a NullReferenceException.
            __result = true;
            try
            {
                AsksvinHarness harness = __instance.GetComponent<AsksvinHarness>();
                ZNetView nview = __instance.GetComponent<ZNetView>();

                // A creature without an AsksvinHarness component, or with no live network view,
                // cannot take the harness; the ZDO read below needs a valid view.
                if (harness == null || nview == null || !nview.IsValid())
                {
                    user.Message(MessageHud.MessageType.Center, "Only an Asksvin can wear the harness");
                    if (RuleLog.Due("AsksvinHarnessUsePatch.Prefix:40")) ModLog.Every("AsksvinHarnessUsePatch.Prefix:40", 2f, "AsksvinHarnessUsePatch.Prefix: returns false (line 40)");
                    return false;
                }

                // WhyNotHarness gets the tamed state, the saddle flag from the creature's ZDO and
                // whether it is already harnessed, and returns null when the harness may go on or
                // a reason text when it may not.
                string why = AsksvinTowRules.WhyNotHarness(
                    __instance.IsTamed(),
                    nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash),
                    harness.Harnessed);
                // On success the creature's hover name is logged as the detail; on refusal the
                // reason is.
                ModLog.Decision("asksvin harness", why == null ? "put on" : "refused", why ?? __instance.GetHoverName());

                if (why != null)
                {
                    user.Message(MessageHud.MessageType.Center, why);
                    if (RuleLog.Due("AsksvinHarnessUsePatch.Prefix:47")) ModLog.Every("AsksvinHarnessUsePatch.Prefix:47", 2f, "AsksvinHarnessUsePatch.Prefix: returns false (line 47)");
                    return false;
                }

                // The item is taken from the inventory only after PutOn, so a refused or failed
                // attempt keeps the harness in the player's hands.
                harness.PutOn();
                user.GetInventory().RemoveOneItem(item);
                user.Message(MessageHud.MessageType.Center, __instance.GetHoverName() + " wears the cannon harness");
            }
            catch (NullReferenceException e)
            {
                ModLog.Warn("AsksvinHarnessUsePatch: " + e.Message + " - harness not put on");
            }
            if (RuleLog.Due("AsksvinHarnessUsePatch.Prefix:57")) ModLog.Every("AsksvinHarnessUsePatch.Prefix:57", 2f, "AsksvinHarnessUsePatch.Prefix: returns false (line 57)");
            return false;
        }
    }

    /// <summary>
    /// Piggybacks on the game's saddle drop so that removing the saddle also drops the harness.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "DropSaddle")]
    internal static class AsksvinHarnessDropPatch
    {
        private static void Postfix(Tameable __instance, bool __result)
        {
            if (RuleLog.Due("AsksvinHarnessDropPatch.Postfix")) ModLog.Every("AsksvinHarnessDropPatch.Postfix", 2f, "AsksvinHarnessDropPatch.Postfix(__instance=" + RuleLog.Shown(__instance) + ", __result=" + RuleLog.Shown(__result) + ")");
            // __result false means the original dropped nothing, and then the harness stays on as
            // well.
            if (!__result || __instance == null) return;

            AsksvinHarness harness = __instance.GetComponent<AsksvinHarness>();
            if (harness != null)
            {
                harness.Drop();
            }
        }
    }

    /// <summary>
    /// Adds a line to the creature's hover text while it wears the harness.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class AsksvinHarnessHoverPatch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (RuleLog.Due("AsksvinHarnessHoverPatch.Postfix")) ModLog.Every("AsksvinHarnessHoverPatch.Postfix", 2f, "AsksvinHarnessHoverPatch.Postfix(__instance=" + RuleLog.Shown(__instance) + ", __result=" + RuleLog.Shown(__result) + ")");
            AsksvinHarness harness = __instance != null ? __instance.GetComponent<AsksvinHarness>() : null;
            // Empty hover text is left empty, so a creature whose text the game hides does not
            // start showing just the harness line.
            if (harness != null && harness.Harnessed && !string.IsNullOrEmpty(__result))
            {
                __result += "\nWears a cannon harness";
            }
        }
    }

    // While the cannon is hitched to an Asksvin, grabbing it is refused. A call that another
    // prefix has already answered is left alone.
    [HarmonyPatch(typeof(Vagon), "Interact")]
    internal static class MobileCannonTowedGrabPatch
    {
        /// <summary>
        /// __runOriginal is false when an earlier prefix has already chosen to skip Vagon.Interact;
        /// returning false then keeps that skip and leaves the __result it set untouched.
        /// </summary>
        private static bool Prefix(Vagon __instance, Humanoid character, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                if (RuleLog.Due("MobileCannonTowedGrabPatch.Prefix:answered")) ModLog.Every("MobileCannonTowedGrabPatch.Prefix:answered", 2f, "MobileCannonTowedGrabPatch.Prefix: returns false because !__runOriginal - MobileCannonUsePatch already loaded instead of grabbing (line 92)");
                return false;
            }

            if (RuleLog.Due("MobileCannonTowedGrabPatch.Prefix")) ModLog.Every("MobileCannonTowedGrabPatch.Prefix", 2f, "MobileCannonTowedGrabPatch.Prefix(__instance=" + RuleLog.Shown(__instance) + ", character=" + RuleLog.Shown(character) + ", __result=" + RuleLog.Shown(__result) + ")");
            MobileCannonTow tow = __instance != null ? __instance.GetComponent<MobileCannonTow>() : null;
            // An untowed cannon, or a Vagon without MobileCannonTow, is grabbed as usual.
            if (tow == null || !tow.Towed) { if (RuleLog.Due("MobileCannonTowedGrabPatch.Prefix:94")) ModLog.Every("MobileCannonTowedGrabPatch.Prefix:94", 2f, "MobileCannonTowedGrabPatch.Prefix: returns true because tow == null || !tow.Towed (line 94)"); return true; }

            if (character != null)
            {
                character.Message(MessageHud.MessageType.Center,
                    "The cannon is hitched to an Asksvin: unhitch it at the tow ring");
            }

            // __result false reports that no interaction happened, and returning false keeps the
            // game from attaching the cannon to the player.
            __result = false;
            if (RuleLog.Due("MobileCannonTowedGrabPatch.Prefix:97")) ModLog.Every("MobileCannonTowedGrabPatch.Prefix:97", 2f, "MobileCannonTowedGrabPatch.Prefix: returns false (line 97)");
            return false;
        }
    }

    // While AsksvinReverse drives an Asksvin, the beast's own AI is skipped.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class AsksvinReverseAiPatch
    {
        /// <summary>
        /// Drive(dt) reports whether AsksvinReverse handled this frame; only then is the game's AI
        /// update skipped and __result set to true, otherwise the normal AI runs.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            if (RuleLog.Due("AsksvinReverseAiPatch.Prefix:in")) ModLog.Every("AsksvinReverseAiPatch.Prefix:in", 2f, "AsksvinReverseAiPatch.Prefix(" + RuleLog.Shown(__instance) + ")");
            // Of returns null for monsters that are not being driven, so every other monster
            // passes straight through.
            AsksvinReverse r = AsksvinReverse.Of(__instance);
            if (r == null || !r.Drive(dt)) { if (RuleLog.Due("AsksvinReverseAiPatch.Prefix:18")) ModLog.Every("AsksvinReverseAiPatch.Prefix:18", 2f, "AsksvinReverseAiPatch.Prefix: returns true because r == null || !r.Drive(dt) (line 18)"); return true; }

            __result = true;
            if (RuleLog.Due("AsksvinReverseAiPatch.Prefix")) ModLog.Every("AsksvinReverseAiPatch.Prefix", 2f, "AsksvinReverseAiPatch.Prefix: " + __instance.name + " driven by AsksvinReverse - returns false (AI skipped)");
            return false;
        }
    }

    // The rider's keys on a saddled Asksvin are handed to AsksvinReverse as well.
    [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
    internal static class AsksvinReverseRidePatch
    {
        /// <summary>
        /// A void prefix: the keys are passed on and Sadle.ApplyControlls still runs with the same
        /// moveDir and run values.
        /// </summary>
        private static void Prefix(Sadle __instance, Vector3 moveDir, bool run)
        {
            if (RuleLog.Due("AsksvinReverseRidePatch.Prefix:in")) ModLog.Every("AsksvinReverseRidePatch.Prefix:in", 2f, "AsksvinReverseRidePatch.Prefix(moveDir=" + RuleLog.Shown(moveDir) + ", run=" + run + ")");
            // The component is looked up in the saddle's parents, since the saddle sits below the
            // creature that owns AsksvinReverse.
            AsksvinReverse r = __instance != null ? __instance.GetComponentInParent<AsksvinReverse>() : null;
            if (r != null) r.RiderInput(moveDir, run);
            if (RuleLog.Due("AsksvinReverseRidePatch.Prefix")) ModLog.Every("AsksvinReverseRidePatch.Prefix", 2f, "AsksvinReverseRidePatch.Prefix: Asksvin " + (r != null) + " - returns");
        }
    }

    // For a backing Asksvin, the move direction is cleared while the rotation updates and put back afterwards.
    [HarmonyPatch(typeof(Character), "UpdateRotation")]
    internal static class AsksvinReverseTurnPatch
    {
        /// <summary>
        /// __state carries the move direction that the prefix cleared over to the postfix; it stays
        /// zero for any character that is not in the Backing set.
        /// </summary>
        private static void Prefix(Character __instance, out Vector3 __state)
        {
            if (RuleLog.Due("AsksvinReverseTurnPatch.Prefix")) ModLog.Every("AsksvinReverseTurnPatch.Prefix", 2f, "AsksvinReverseTurnPatch.Prefix(backing " + AsksvinReverse.Backing.Count + ")");
            __state = Vector3.zero;
            // The Count check avoids a Contains lookup for every character each frame while
            // nothing is backing.
            if (AsksvinReverse.Backing.Count == 0 || !AsksvinReverse.Backing.Contains(__instance)) { if (RuleLog.Due("AsksvinReverseTurnPatch.Prefix:46")) ModLog.Every("AsksvinReverseTurnPatch.Prefix:46", 2f, "AsksvinReverseTurnPatch.Prefix: returns because AsksvinReverse.Backing.Count == 0 || !AsksvinReverse.Backing.Contains(__instance) (line 46)"); return; }

            // MoveDir returns a reference to the character's move direction, so the same call both
            // reads it here and writes it on the next line.
            __state = AsksvinReverse.MoveDir(__instance);
            // With the direction zeroed, the rotation update does not turn the creature to face
            // where it is moving, which while backing would point it the wrong way.
            AsksvinReverse.MoveDir(__instance) = Vector3.zero;
        }

        private static void Postfix(Character __instance, Vector3 __state)
        {
            if (RuleLog.Due("AsksvinReverseTurnPatch.Postfix")) ModLog.Every("AsksvinReverseTurnPatch.Postfix", 2f, "AsksvinReverseTurnPatch.Postfix(restore " + (__state != Vector3.zero) + ")");
            // A zero __state means either nothing was cleared or the direction was zero already,
            // so skipping the write leaves the value as it was in both cases.
            if (__state != Vector3.zero) AsksvinReverse.MoveDir(__instance) = __state;
        }
    }

    // Lab helper: when applied, a monster with a target point walks straight toward it and stops close by.
    internal static class AsksvinTestDrivePatch
    {
        /// <summary>
        /// Maps a monster to the point it should walk to, or null to leave it to its own AI;
        /// replaced on every Apply call.
        /// </summary>
        private static Func<MonsterAI, Vector3?> _target;
        /// <summary>
        /// Guards against patching UpdateAI twice when Apply is called again.
        /// </summary>
        private static bool _applied;

        internal static void Apply(Func<MonsterAI, Vector3?> target)
        {
            // The target is stored before the guard, so a repeat Apply only swaps the target
            // function and adds no second patch.
            _target = target;
            if (_applied) { if (RuleLog.Due("AsksvinTestDrivePatch.Apply:24")) ModLog.Every("AsksvinTestDrivePatch.Apply:24", 2f, "AsksvinTestDrivePatch.Apply: returns because _applied (line 24)"); return; }

            new Harmony("com.velvemex.GunPowdered.testdrive").Patch(
                AccessTools.Method(typeof(MonsterAI), "UpdateAI"),
                new HarmonyMethod(typeof(AsksvinTestDrivePatch), "Prefix"));
            _applied = true;
            ModLog.Info("AsksvinTestDrivePatch: MonsterAI.UpdateAI patched for the lab's straight drive");
        }

        /// <summary>
        /// Returning false skips MonsterAI.UpdateAI with __result true for any monster the target
        /// function gives a point; with no function set, or a null point, the normal AI runs.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (RuleLog.Due("AsksvinTestDrivePatch.Prefix")) ModLog.Every("AsksvinTestDrivePatch.Prefix", 2f, "AsksvinTestDrivePatch.Prefix(__instance=" + RuleLog.Shown(__instance) + ", __result=" + RuleLog.Shown(__result) + ")");
            Vector3? to = _target != null ? _target(__instance) : null;
            if (!to.HasValue) { if (RuleLog.Due("AsksvinTestDrivePatch.Prefix:35")) ModLog.Every("AsksvinTestDrivePatch.Prefix:35", 2f, "AsksvinTestDrivePatch.Prefix: returns true because to == null (line 35)"); return true; }

            // Height is dropped so only ground distance counts: from (1,0,0) toward (5,10,0) the
            // vector is (4,0,0), magnitude 4, so the monster moves; at 1.5 units away it stops.
            Vector3 toward = to.Value - __instance.transform.position;
            toward.y = 0f;
            if (toward.magnitude < 2f)
            {
                __instance.StopMoving();
            }
            else
            {
                // The direction is normalized so only its heading matters, and the true argument
                // asks MoveTowards to run.
                __instance.MoveTowards(toward.normalized, true);
            }

            __result = true;
            if (RuleLog.Due("AsksvinTestDrivePatch.Prefix:41")) ModLog.Every("AsksvinTestDrivePatch.Prefix:41", 2f, "AsksvinTestDrivePatch.Prefix: returns false (line 41)");
            return false;
        }
    }

    // Adds the guano deposit to the vegetation of every "Bat Swamp" alternative biome.
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    internal static class BatSwampPatch
    {
        private const string AltName = "Bat Swamp";

        /// <summary>
        /// Runs once ZoneSystem.Start has finished, adding one guano vegetation entry to each
        /// alternative biome named Bat Swamp in every list.
        /// </summary>
        private static void Postfix(ZoneSystem __instance)
        {
            try
            {
                GameObject deposit = KyPrefabs.Get("GP_GuanoDeposit");
                // Without the prefab nothing is added; no entry is made with a null prefab.
                if (deposit == null)
                {
                    ModLog.Warn("BatSwampPatch: the guano deposit prefab is not there yet");
                    return;
                }

                int added = 0;
                foreach (AltBiomeList list in __instance.m_altBiomeLists)
                {
                    foreach (AltBiome alt in list.m_alts)
                    {
                        if (alt.m_name != AltName)
                        {
                            if (RuleLog.Due("BatSwampPatch.Postfix:33")) ModLog.Every("BatSwampPatch.Postfix:33", 2f, "BatSwampPatch.Postfix: skips to the next item (continue) because alt.m_name != AltName (line 33)");
                            continue;
                        }
                        // The name check keeps a second run of Start from adding the deposit twice
                        // to the same biome.
                        if (alt.m_addVegetation.Exists(v => v.m_name == "GP_GuanoDeposit"))
                        {
                            ModLog.Verbose("BatSwampPatch.Postfix: skips " + alt.m_name + " - it already has the guano deposit");
                            continue;
                        }

                        // Each zone gets from 0 to SwampGuanoPerZone.Value single, unscaled
                        // deposits in the alternative biome's own biome, on ground from 0.5 to
                        // 1000 altitude with at most 35 degrees of tilt, placed only where the
                        // block check passes.
                        alt.m_addVegetation.Add(new ZoneSystem.ZoneVegetation
                        {
                            m_name = "GP_GuanoDeposit",
                            m_prefab = deposit,
                            m_enable = true,
                            m_min = 0f,
                            m_max = ModSettings.SwampGuanoPerZone.Value,
                            m_scaleMin = 1f,
                            m_scaleMax = 1f,
                            m_biome = alt.m_biome,
                            m_biomeArea = Heightmap.BiomeArea.Everything,
                            m_blockCheck = true,
                            m_minAltitude = 0.5f,
                            m_maxAltitude = 1000f,
                            m_maxTilt = 35f,
                            m_groupSizeMin = 1,
                            m_groupSizeMax = 1
                        });
                        added++;
                    }
                }

                // With one entry added the text reads "1 vegetation entry added"; with zero or two
                // it reads "entries".
                ModLog.Decision("bat swamp guano", added + " vegetation entr" + (added == 1 ? "y" : "ies") + " added", "per zone " + ModSettings.SwampGuanoPerZone.Value);
            }
            catch (NullReferenceException e)
            {
                ModLog.Warn("BatSwampPatch: NullReferenceException - an object it used is not set or was taken away - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
            }
            catch (MissingReferenceException e)
            {
                ModLog.Warn("BatSwampPatch: MissingReferenceException - a destroyed Unity object was used - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
            }
            catch (Exception e)
            {
                ModLog.Warn("BatSwampPatch: " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
            }
        }
    }

    // The local player's attack uses a held bucket instead, when it can.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class BucketPatch
    {
        /// <summary>
        /// Applies to the local player only; it returns false with __result false when
        /// BucketUse.Use took the attack with the current weapon, and true otherwise so the swing
        /// goes ahead.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) { if (RuleLog.Due("BucketPatch.Prefix:19")) ModLog.Every("BucketPatch.Prefix:19", 2f, "BucketPatch.Prefix: returns true because player == null || player != Player.m_localPlayer (line 19)"); return true; }
                if (!BucketUse.Use(player, player.GetCurrentWeapon())) { if (RuleLog.Due("BucketPatch.Prefix:20")) ModLog.Every("BucketPatch.Prefix:20", 2f, "BucketPatch.Prefix: returns true because !BucketUse.Use(player, player.GetCurrentWeapon()) (line 20)"); return true; }

                __result = false;
                if (RuleLog.Due("BucketPatch.Prefix:22")) ModLog.Every("BucketPatch.Prefix:22", 2f, "BucketPatch.Prefix: returns false (line 22)");
                return false;
            }
            catch (NullReferenceException e)
            {
                ModLog.Warn("BucketPatch: NullReferenceException - an object it used is not set or was taken away - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
                // Any exception lets the normal attack run, so a failing bucket path never blocks
                // the player from attacking.
                return true;
            }
            catch (MissingReferenceException e)
            {
                ModLog.Warn("BucketPatch: MissingReferenceException - a destroyed Unity object was used - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
                return true;
            }
            catch (Exception e)
            {
                ModLog.Warn("BucketPatch: " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
                return true;
            }
        }
    }

    // While the local player aims a cannon, the attack key fires it instead.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class CannonAttackPatch
    {
        /// <summary>
        /// While CannonAim.Current is set, the local player's attack press goes to AttackPressed
        /// and the swing is skipped with __result false; other characters, or no aimed cannon,
        /// attack normally.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                if (__instance != Player.m_localPlayer || CannonAim.Current == null) { if (RuleLog.Due("CannonAttackPatch.Prefix:21")) ModLog.Every("CannonAttackPatch.Prefix:21", 2f, "CannonAttackPatch.Prefix: returns true because __instance != Player.m_localPlayer || CannonAim.Current == null (line 21)"); return true; }

                CannonAim.AttackPressed(Player.m_localPlayer);
                __result = false;
                if (RuleLog.Due("CannonAttackPatch.Prefix:24")) ModLog.Every("CannonAttackPatch.Prefix:24", 2f, "CannonAttackPatch.Prefix: returns false (line 24)");
                return false;
            }
            catch (NullReferenceException e)
            {
                ModLog.Warn("CannonAttackPatch: NullReferenceException - an object it used is not set or was taken away - " + e.GetType().FullName + ": " + e.Message + " - the attack goes on as usual\n" + e.StackTrace);
                // Each catch returns true, so an error while firing falls back to an ordinary
                // attack.
                return true;
            }
            catch (MissingReferenceException e)
            {
                ModLog.Warn("CannonAttackPatch: MissingReferenceException - a destroyed Unity object was used - " + e.GetType().FullName + ": " + e.Message + " - the attack goes on as usual\n" + e.StackTrace);
                return true;
            }
            catch (Exception e)
            {
                ModLog.Warn("CannonAttackPatch: " + e.GetType().FullName + ": " + e.Message + " - the attack goes on as usual\n" + e.StackTrace);
                return true;
            }
        }
    }

    // After a teleport into a location, guano may be placed; the prefix notes whether the character came from outside.
    [HarmonyPatch(typeof(Teleport), "Interact")]
    internal static class CaveEntryPatch
    {
        /// <summary>
        /// Must run before the teleport moves the character: __state records whether it was outside
        /// an interior, and a null character counts as not outside.
        /// </summary>
        private static void Prefix(Humanoid character, ref bool __state)
        {
            if (RuleLog.Due("CaveEntryPatch.Prefix")) ModLog.Every("CaveEntryPatch.Prefix", 2f, "CaveEntryPatch.Prefix(character=" + RuleLog.Shown(character) + ", __state=" + RuleLog.Shown(__state) + ")");
            // The flag reaches the postfix through __state, since after the teleport InInterior
            // may already describe the destination.
            __state = character != null && !character.InInterior();
        }

        private static void Postfix(Teleport __instance, Humanoid character, bool __result, bool __state)
        {
            try
            {
                // Nothing is placed when the teleport did not happen or the portal has no target
                // point.
                if (!__result || __instance.m_targetPoint == null) { if (RuleLog.Due("CaveEntryPatch.Postfix:24")) ModLog.Every("CaveEntryPatch.Postfix:24", 2f, "CaveEntryPatch.Postfix: returns because !__result || __instance.m_targetPoint == null (line 24)"); return; }

                // The character is passed as a Player, which is null for a non-player Humanoid;
                // the Location is the one that contains this teleport, the position is the target
                // point's, and __state tells OnEntered whether this was an entry from outside.
                CaveEntryPlacer.OnEntered(character as Player, __instance.GetComponentInParent<Location>(), __instance.m_targetPoint.transform.position, __state);
            }
            catch (NullReferenceException e)
            {
                ModLog.Warn("CaveEntryPatch: NullReferenceException - an object it used is not set or was taken away - " + e.GetType().FullName + " after a cave teleport: " + e.Message + " - no guano placed this time\n" + e.StackTrace);
            }
            catch (MissingReferenceException e)
            {
                ModLog.Warn("CaveEntryPatch: MissingReferenceException - a destroyed Unity object was used - " + e.GetType().FullName + " after a cave teleport: " + e.Message + " - no guano placed this time\n" + e.StackTrace);
            }
            catch (Exception e)
            {
                ModLog.Warn("CaveEntryPatch: " + e.GetType().FullName + " after a cave teleport: " + e.Message + " - no guano placed this time\n" + e.StackTrace);
            }
        }
    }

    // Every peer gives a cave's network object its CaveClaim as the location comes alive, so the owner can answer a claim before anyone enters.
    [HarmonyPatch(typeof(LocationProxy), "SpawnLocation")]
    internal static class CaveClaimPatch
    {
        /// <summary>
        /// Only a successful spawn of a location that contains a Teleport gets a CaveClaim, and the
        /// null check keeps a second call from adding another component.
        /// </summary>
        private static void Postfix(LocationProxy __instance, bool __result)
        {
            if (__result && __instance.GetComponentInChildren<Teleport>() != null && __instance.GetComponent<CaveClaim>() == null)
                __instance.gameObject.AddComponent<CaveClaim>();
        }
    }

    // Lab helper: logs every hit a watched character takes, with its health before and after.
    internal static class DamageWatchTestPatch
    {
        /// <summary>
        /// Picks the characters whose hits are logged; set anew on each Apply.
        /// </summary>
        private static Func<Character, bool> _watch;
        private static bool _applied;
        /// <summary>
        /// Counts logged hits since the last Apply; read through Hits.
        /// </summary>
        private static int _hits;

        internal static void Apply(Func<Character, bool> watch)
        {
            _watch = watch;
            // Reset before the guard, so each Apply starts a fresh count even when the patch is
            // already in place.
            _hits = 0;
            if (_applied) { if (RuleLog.Due("DamageWatchTestPatch.Apply:26")) ModLog.Every("DamageWatchTestPatch.Apply:26", 2f, "DamageWatchTestPatch.Apply: returns because _applied (line 26)"); return; }

            Harmony harmony = new Harmony("com.velvemex.GunPowdered.damagewatch");
            MethodInfo rpcDamage = AccessTools.Method(typeof(Character), "RPC_Damage");
            // The prefix logs the hit with health before damage and the postfix logs health after,
            // both around the same RPC_Damage call.
            harmony.Patch(rpcDamage,
                new HarmonyMethod(typeof(DamageWatchTestPatch), "Prefix"),
                new HarmonyMethod(typeof(DamageWatchTestPatch), "Postfix"));
            _applied = true;
            ModLog.Info("DamageWatchTestPatch: Character.RPC_Damage watched for the lab");
        }

        internal static int Hits
        {
            get { return _hits; }
        }

        private static void Prefix(Character __instance, HitData hit)
        {
            // A hit is counted and logged only when a watch function is set, the hit is not null
            // and the function accepts the character.
            if (_watch == null || hit == null || !_watch(__instance)) { if (RuleLog.Due("DamageWatchTestPatch.Prefix:38")) ModLog.Every("DamageWatchTestPatch.Prefix:38", 2f, "DamageWatchTestPatch.Prefix: returns because _watch == null || hit == null || !_watch(__instance) (line 38)"); return; }

            _hits++;
            HitData.DamageTypes damage = hit.m_damage;
            ModLog.Info("DamageWatch: hit " + _hits + " on " + __instance.name + " at " + Time.time.ToString("0.000")
                + " - blunt " + damage.m_blunt.ToString("0.0")
                + " pierce " + damage.m_pierce.ToString("0.0")
                + " chop " + damage.m_chop.ToString("0.0")
                + " pickaxe " + damage.m_pickaxe.ToString("0.0")
                + " fire " + damage.m_fire.ToString("0.0")
                + ", backstab bonus " + hit.m_backstabBonus.ToString("0.0")
                + ", staggering " + __instance.IsStaggering()
                + ", collider " + (hit.m_hitCollider != null ? hit.m_hitCollider.name : "none")
                + ", health before " + __instance.GetHealth().ToString("0.0"));
        }

        private static void Postfix(Character __instance, HitData hit)
        {
            // Uses the same filter as the prefix, so the health after is logged for the same hits
            // whose health before was logged.
            if (_watch == null || hit == null || !_watch(__instance)) { if (RuleLog.Due("DamageWatchTestPatch.Postfix:48")) ModLog.Every("DamageWatchTestPatch.Postfix:48", 2f, "DamageWatchTestPatch.Postfix: returns because _watch == null || hit == null || !_watch(__instance) (line 48)"); return; }

            ModLog.Info("DamageWatch: " + __instance.name + " health after " + __instance.GetHealth().ToString("0.0"));
        }
    }
}
