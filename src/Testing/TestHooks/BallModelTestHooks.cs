/*
 * Finds the dropped item of a given prefab nearest the local player, or the item in the player's
 * right hand, and reports whether the ball models under it are drawn. Both hooks look up children
 * by path and pass them to Shown, which counts a model as drawn only if it is active in the
 * hierarchy and has an enabled renderer. The right-hand item is read from a private VisEquipment
 * field through a Harmony field reference. Each result is returned as text for the test harness
 * and is also logged.
 */
using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

// Dev-only: reports whether the dropped bullet's own mesh and the held copy are drawn.
internal static class BallModelTestHooks
{
    [TestHook("GunPowdered.droppedBallModels")]
    static string DroppedBallModels(string prefab)
    {
        ModLog.Verbose($"BallModelTestHooks.DroppedBallModels(prefab={prefab})");
        var player = Player.m_localPlayer;

        if (player == null)
        {
            ModLog.Verbose("BallModelTestHooks.DroppedBallModels: no player - returns why");
            return "no player";
        }

        ItemDrop nearest = null;
        // Starting at 10 means only drops strictly closer than 10 m can be picked. The value then
        // shrinks to the best distance so far, so with drops at 7 m and 4 m the 4 m one wins.
        float distance = 10f;

        foreach (var drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            // Null entries and drops whose prefab name differs from the requested one are skipped
            // before any distance is measured.
            if (drop == null || Utils.GetPrefabName(drop.gameObject) != prefab)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("BallModelTestHooks.DroppedBallModels: skips to the next item (continue) because d == null || Utils.GetPrefabName(d.gameObject) != prefab (line 25)"); continue;
            }

            var candidate = Vector3.Distance(drop.transform.position, player.transform.position);

            if (candidate < distance)
            {
                nearest = drop;
                distance = candidate;
            }
        }

        if (nearest == null)
        {
            ModLog.Verbose("BallModelTestHooks.DroppedBallModels: none within 10 m - returns why");
            return $"no {prefab} within 10 m";
        }

        // The drop's own model sits directly under it as gp_model, and the hand copy sits under
        // its attach child. The drawn count adds one for each that is shown, so it is 0, 1 or 2.
        var own = Shown(nearest.transform.Find("gp_model"));
        var held = Shown(nearest.transform.Find("attach/gp_model"));

        string result = $"own model shown {own}, hand copy shown {held}, drawn {(own ? 1 : 0) + (held ? 1 : 0)} time(s)";
        ModLog.Info($"BallModelTestHooks.DroppedBallModels: {prefab} {distance:0.0} m away - returns {result}");
        return result;
    }

    /// <summary>The item in the local player's right hand and whether its ball model is drawn.</summary>
    [TestHook("GunPowdered.handBallShown")]
    static string HandBallShown()
    {
        ModLog.Verbose("BallModelTestHooks.HandBallShown()");
        // The chained null checks mean that a missing player and a missing VisEquipment both lead
        // to the "nothing in the right hand" answer.
        var visuals = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<VisEquipment>() : null;
        var item = visuals != null ? RightItem(visuals) : null;

        if (item == null)
        {
            ModLog.Verbose("BallModelTestHooks.HandBallShown: nothing in the right hand - returns why");
            return "nothing in the right hand";
        }

        string result = $"hand item {item.name}, ball shown {Shown(item.transform.Find("gp_model"))}";
        ModLog.Info($"BallModelTestHooks.HandBallShown: returns {result}");
        return result;
    }

    /// <summary>True when the model exists, is active in the hierarchy and has at least one enabled renderer.</summary>
    static bool Shown(Transform model)
    {
        // Each of the three outcomes logs under its own key through RuleLog.Due and ModLog.Every
        // with an interval of 2, so repeated calls don't flood the log.
        if (model == null || !model.gameObject.activeInHierarchy) { if (RuleLog.Due("BallModelTestHooks.Shown:none", 2)) ModLog.Every("BallModelTestHooks.Shown:none", 2, "BallModelTestHooks.Shown: missing or inactive - returns false"); return false; }
        // With false, only renderers on active objects are returned, including one on the model
        // itself. The first enabled renderer is enough to return true.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(false))
        {
            if (renderer.enabled) { if (RuleLog.Due("BallModelTestHooks.Shown:yes", 2)) ModLog.Every("BallModelTestHooks.Shown:yes", 2, "BallModelTestHooks.Shown: returns true"); return true; }
        }
        if (RuleLog.Due("BallModelTestHooks.Shown:no", 2)) ModLog.Every("BallModelTestHooks.Shown:no", 2, "BallModelTestHooks.Shown: returns false"); return false;
    }

    /// <summary>
    /// A Harmony field reference to VisEquipment's m_rightItemInstance. HandBallShown calls it as
    /// RightItem(visuals) to read the held object.
    /// </summary>
    static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItem =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
}
