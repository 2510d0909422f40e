/*
 * A Harmony postfix on Humanoid's private SetupAnimationState replaces the state the game just
 * chose when a player holds the musket lowered. It picks the left-hand torch pose or the
 * one-handed pose from what sits in the right-hand slot. The private field and both private
 * methods are bound once into static delegates through AccessTools. Refresh calls the game's setup
 * through one of those delegates; because Harmony patches the method itself, that call runs this
 * postfix too, so the lowered pose is applied again. Any exception in the postfix is logged and
 * the game's own state stays.
 */
using GunPowdered.Core;
using GunPowdered.Features.Musket.Infrastructure;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

// While the musket is held lowered, the animation state becomes the left-hand torch pose
// when a torch is in the other hand, and the one-handed pose otherwise.
[HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
internal static class MusketAnimationStatePatch
{
    /// <summary>
    /// Reads the private m_rightItem slot, which may hold the musket itself or the item beside it.
    /// </summary>
    static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

    /// <summary>
    /// Bound once to the private SetAnimationState, which the postfix calls to overwrite the state
    /// the game set.
    /// </summary>
    static readonly System.Action<Humanoid, ItemDrop.ItemData.AnimationState> SetAnimationState =
        AccessTools.MethodDelegate<System.Action<Humanoid, ItemDrop.ItemData.AnimationState>>(
            AccessTools.Method(typeof(Humanoid), "SetAnimationState"));

    static readonly System.Action<Humanoid> SetupAnimationState =
        AccessTools.MethodDelegate<System.Action<Humanoid>>(
            AccessTools.Method(typeof(Humanoid), "SetupAnimationState"));

    static void Postfix(Humanoid __instance)
    {
        try
        {
            Player player = __instance as Player;
            ItemDrop.ItemData weapon = player != null ? MusketGun.Held(player) : null;
            MusketRig rig = weapon is not null ? player.GetComponent<MusketRig>() : null;
            // rig is null when there is no player, no held musket or no MusketRig component; a
            // raised musket also leaves the game's state untouched.
            if (rig == null || rig.Raised)
            { if (RuleLog.Due("MusketAnimationStatePatch.Postfix:own", 2d)) ModLog.Every("MusketAnimationStatePatch.Postfix:own", 2d, "MusketAnimationStatePatch.Postfix: no lowered musket - the game's own state"); return; }
            ItemDrop.ItemData other = RightItem(player);
            // The right slot may hold the musket itself, so the item must differ from the weapon.
            // For example, a torch there gives LeftTorch, while a shield or an empty slot gives
            // OneHanded.
            ItemDrop.ItemData.AnimationState state = other is not null && other != weapon
                && other.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch
                    ? ItemDrop.ItemData.AnimationState.LeftTorch
                    : ItemDrop.ItemData.AnimationState.OneHanded;
            SetAnimationState(player, state);
            ModLog.Verbose($"MusketAnimationStatePatch: {player.GetPlayerName()} musket at the side - animation state {state}");
        }
        catch (System.NullReferenceException nre)
        { ModLog.Warn("MusketAnimationStatePatch: NullReferenceException - an object it used is not set or was taken away - " + nre.GetType().FullName + ": " + nre.Message + " - the game's own animation state stays\n" + nre.StackTrace); }
        catch (UnityEngine.MissingReferenceException mre)
        { ModLog.Warn("MusketAnimationStatePatch: MissingReferenceException - a destroyed Unity object was used - " + mre.GetType().FullName + ": " + mre.Message + " - the game's own animation state stays\n" + mre.StackTrace); }
        catch (System.Exception ex)
        { ModLog.Warn("MusketAnimationStatePatch: " + ex.GetType().FullName + ": " + ex.Message + " - the game's own animation state stays\n" + ex.StackTrace); }
    }

    // Runs the game's animation state setup again for the character; false when there is
    // no character or the setup fails.
    internal static bool Refresh(Humanoid human)
    {
        // The Unity bool test treats a destroyed character as missing too.
        if (!human) { ModLog.Verbose("MusketAnimationStatePatch.Refresh: no character - returns false"); return false; }
        try
        {
            SetupAnimationState(human);
            ModLog.Verbose($"MusketAnimationStatePatch.Refresh: applied for {human.name}");
            return true;
        }
        catch (System.NullReferenceException nre)
        { ModLog.Warn("MusketAnimationStatePatch.Refresh: NullReferenceException - an object it used is not set or was taken away - " + nre.GetType().FullName + ": " + nre.Message + "\n" + nre.StackTrace); return false; }
        catch (UnityEngine.MissingReferenceException mre)
        { ModLog.Warn("MusketAnimationStatePatch.Refresh: MissingReferenceException - a destroyed Unity object was used - " + mre.GetType().FullName + ": " + mre.Message + "\n" + mre.StackTrace); return false; }
        catch (System.Exception ex)
        { ModLog.Warn("MusketAnimationStatePatch.Refresh: " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace); return false; }
    }
}
