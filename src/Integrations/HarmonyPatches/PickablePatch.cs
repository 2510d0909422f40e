/*
 * Two Harmony prefixes on Pickable handle the guano and sulfurous mud deposits, which are told
 * apart from other pickables by prefab name. RequireTool refuses Interact unless the user's
 * current weapon uses the pickaxe skill. SetAmount runs before RPC_Pick: it rolls a deposit's
 * yield once, keeps it on the ZDO under gp_amount, and sets m_amount from DepositRefill.Gives just
 * before the game's pick reads it. Any other pickable, and any exception, leaves the game's
 * behaviour as it is.
 */
using GunPowdered.Core;
using GunPowdered.Features.Guano.Domain;
using GunPowdered.Features.Sulfur.Domain;
using HarmonyLib;
using KydlCore.Common;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// This class carries no patch attribute; the nested classes carry the patches and share the two
/// prefab checks.
/// </summary>
internal static class PickablePatch
{
    internal static bool IsGuano(Pickable p)
    {
        // Compares against the prefab name of the instance, so every deposit spawned from that
        // prefab matches.
        return Utils.GetPrefabName(p.gameObject) == "GP_GuanoDeposit";
    }

    internal static bool IsMud(Pickable p)
    {
        return Utils.GetPrefabName(p.gameObject) == "GP_SulfurousMud";
    }

    // Guano and sulfur deposits can only be picked with a pickaxe in hand; otherwise the
    // character is told so and the pick is refused.
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    internal static class RequireTool
    {
        static bool Prefix(Pickable __instance, object[] __args, ref bool __result)
        {
            try
            {
                bool isGuano = IsGuano(__instance);
                bool isMud = IsMud(__instance);
                if (!isGuano && !isMud)
                { if (RuleLog.Due("RequireTool.Prefix:32", 2d)) ModLog.Every("RequireTool.Prefix:32", 2d, "RequireTool.Prefix: returns true because !guano && !mud (line 32)"); return true; }
                // The user is read from the first entry in __args instead of a named parameter; a
                // missing or non-Humanoid argument lets the game run.
                Humanoid user = __args != null && __args.Length > 0 ? __args[0] as Humanoid : null;
                if (user == null)
                { if (RuleLog.Due("RequireTool.Prefix:34", 2d)) ModLog.Every("RequireTool.Prefix:34", 2d, "RequireTool.Prefix: returns true because user == null (line 34)"); return true; }
                ItemDrop.ItemData weapon = user.GetCurrentWeapon();
                // Only the skill type counts, so any item using the Pickaxes skill qualifies, and
                // holding no weapon fails.
                bool pickaxe = weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes;
                ModLog.Decision("deposit tool check", pickaxe ? "pick allowed" : "refused, no pickaxe",
                    $"{Utils.GetPrefabName(__instance.gameObject)}, held {(weapon != null ? $"{weapon.m_shared.m_name} ({weapon.m_shared.m_skillType})" : "nothing")}");
                if (pickaxe) return true;
                user.Message(MessageHud.MessageType.Center, "You need a pickaxe");
                // Setting __result to false and returning false reports the pick as refused and
                // skips the game's Interact.
                __result = false;
                if (RuleLog.Due("RequireTool.Prefix:43", 2d)) ModLog.Every("RequireTool.Prefix:43", 2d, "RequireTool.Prefix: returns false (line 43)");
                return false;
            }
            catch (System.NullReferenceException nre) { ModLog.Warn($"PickablePatch.RequireTool: NullReferenceException - an object it used is not set or was taken away - {nre.GetType().Name}: {nre.Message}\n{nre.StackTrace}"); return true; }
            catch (UnityEngine.MissingReferenceException mre) { ModLog.Warn($"PickablePatch.RequireTool: MissingReferenceException - a destroyed Unity object was used - {mre.GetType().Name}: {mre.Message}\n{mre.StackTrace}"); return true; }
            catch (System.Exception ex) { ModLog.Warn($"PickablePatch.RequireTool: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); return true; }
        }
    }

    [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
    internal static class SetAmount
    {
        static void Prefix(Pickable __instance)
        {
            try
            {
                bool isGuano = IsGuano(__instance);
                bool isMud = IsMud(__instance);
                if (!isGuano && !isMud) { if (RuleLog.Due("SetAmount.Prefix:72", 2d)) ModLog.Every("SetAmount.Prefix:72", 2d, "SetAmount.Prefix: returns because !guano && !mud (line 72)"); return; }

                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) { if (RuleLog.Due("SetAmount.Prefix:74", 2d)) ModLog.Every("SetAmount.Prefix:74", 2d, "SetAmount.Prefix: returns because view == null || !view.IsValid() (line 74)"); return; }

                // A missing key reads as 0, so a deposit whose yield was never rolled falls into
                // the roll below.
                int amount = view.GetZDO().GetInt("gp_amount", 0);
                if (amount < 1)
                {
                    amount = isGuano
                        ? GuanoDepositRules.GatherablesPerDeposit(CaveKind.SwampBatArea, () => UnityEngine.Random.value)
                        : SulfurRules.Amount(SulfurSource.SulfurousMud, () => UnityEngine.Random.value);
                    // Storing the yield on the ZDO keeps it fixed for the deposit. For example, a
                    // first pick that rolls 3 saves it, and later picks read 3 back.
                    view.GetZDO().Set("gp_amount", amount);
                }

                // A deposit counts as full while the game's picked flag is not set.
                bool full = !view.GetZDO().GetBool(ZDOVars.s_picked, false);
                // As a prefix, this sets m_amount before the game's RPC_Pick runs, so the game's
                // drop uses it.
                __instance.m_amount = DepositRefill.Gives(full, amount);
                if (!full)
                    ModLog.Decision("deposit picked", "nothing, not full", Utils.GetPrefabName(__instance.gameObject));
                ModLog.Decision("deposit picked", $"{amount} {(isGuano ? "Bat Guano" : "Sulfur")}",
                    $"{Utils.GetPrefabName(__instance.gameObject)} at {__instance.transform.position:0}, extra drops {(__instance.m_extraDrops != null && __instance.m_extraDrops.m_drops != null ? __instance.m_extraDrops.m_drops.Count : 0)}");
            }
            catch (System.NullReferenceException nre) { ModLog.Warn($"PickablePatch.SetAmount: NullReferenceException - an object it used is not set or was taken away - {nre.GetType().Name}: {nre.Message}\n{nre.StackTrace}"); }
            catch (UnityEngine.MissingReferenceException mre) { ModLog.Warn($"PickablePatch.SetAmount: MissingReferenceException - a destroyed Unity object was used - {mre.GetType().Name}: {mre.Message}\n{mre.StackTrace}"); }
            catch (System.Exception ex) { ModLog.Warn($"PickablePatch.SetAmount: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); }
        }
    }
}
