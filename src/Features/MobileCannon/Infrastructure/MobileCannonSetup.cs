/*
 * Turns a cloned cart into the mobile cannon. Configure checks for a Vagon and a direct child
 * named gp_model, then changes the piece: it enables the cart's own colliders, hides the cart's
 * renderers, destroys the load and container, and poses the model. It then moves the pull and line
 * attach points to the muzzle, adds a trail foot, and makes the piece fire-proof. Last, it adds
 * the five MobileCannon behaviours. Each step checks what already exists, so a second call adds no
 * duplicate behaviour or foot.
 */
namespace GunPowdered.Features.MobileCannon.Infrastructure;

using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;

using UnityEngine;

/// What turns the working cart into a cannon, once crafting has built the clone and the load step has put its bundle model on it. The bundle contributes a mesh and a PushPoint (muzzle) rather than a working cart body, so this restores the cart's own colliders and keeps its looks off, lines the pull point up on the bundle's PushPoint, and removes the cart's load container. A piece that is not a cart clone with a bundle model is refused and nothing is added to it.
internal static class MobileCannonSetup
{
    internal const string ModelName = "gp_model";
    internal const string PushName = "PushPoint";
    internal const string TrailName = "HarnessPoint";
    internal const string GripA = "HandleGripA";
    internal const string GripB = "HandleGripB";
    /// <summary>
    /// Written into WearNTear.m_health by MakeFireProof, replacing whatever health the cart clone
    /// had.
    /// </summary>
    internal const float Health = 2500f;

    /// <summary>
    /// Applied after the 180 degree turn, so the model sits 0.13 units back along the piece's own z
    /// axis.
    /// </summary>
    internal static readonly Vector3 ModelOffset = new Vector3(0f, 0f, -0.13f);

    /// <summary>
    /// Gives both read and write access to Vagon's private m_container; RemoveCartLoad uses it to
    /// destroy the container and then to clear the field.
    /// </summary>
    private static readonly AccessTools.FieldRef<Vagon, Container> ContainerRef = AccessTools
        .FieldRefAccess<Vagon, Container>("m_container");

    internal static bool Configure(GameObject piece)
    {
        // A null piece leaves both values null, so it falls into the warning branch instead of
        // throwing.
        Vagon? vagon = piece != null ? piece.GetComponent<Vagon>() : null;
        Transform? model = piece != null ? piece.transform.Find(ModelName) : null;
        if (vagon == null || model == null)
        {
            ModLog.Warn("MobileCannonSetup: not a cart clone with a bundle model - vagon " + (vagon != null)
                + ", model " + (model != null));
            return false;
        }

        // The bundle model is skipped by both passes through IsChildOf, so its own colliders and
        // renderers keep their state.
        int colliders = RestoreCartColliders(piece, model);
        int looks = HideCartLooks(piece, model);
        RemoveCartLoad(piece, vagon);

        // Turns the model to face forward, with the offset setting where it sits over the cart.
        model.localRotation = Quaternion.Euler(0f, 180f, 0f);
        model.localPosition = ModelOffset;

        // PushPoint is preferred and HarnessPoint is the fallback. Transform.Find with a plain
        // name only looks at the model's direct children.
        Transform? muzzle = model.Find(PushName) ?? model.Find(TrailName);
        bool pinned = muzzle != null && vagon.m_attachPoint != null;
        if (pinned)
        {
            // Read after the model's rotation and position are set, so the pull point follows the
            // turned model. It is converted into piece-local space because the attach point's
            // localPosition is taken relative to its parent.
            Vector3 foot = piece.transform.InverseTransformPoint(muzzle.position);
            vagon.m_attachPoint.localPosition = foot;
            // The two line points sit 0.12 units either side on local x. A foot of (0, 0.5, 1.2)
            // gives (0.12, 0.5, 1.2) and (-0.12, 0.5, 1.2).
            if (vagon.m_lineAttachPoints0 != null) { vagon.m_lineAttachPoints0.localPosition = foot + new Vector3(0.12f, 0f, 0f); }
            if (vagon.m_lineAttachPoints1 != null) { vagon.m_lineAttachPoints1.localPosition = foot - new Vector3(0.12f, 0f, 0f); }
        }

        AddTrailFoot(piece);
        MakeFireProof(piece);
        vagon.m_name = "Mobile Cannon";

        // The behaviours are added even when Configure goes on to return false.
        if (piece.GetComponent<MobileCannonWheels>() == null) { piece.AddComponent<MobileCannonWheels>(); }
        if (piece.GetComponent<MobileCannonPull>() == null) { piece.AddComponent<MobileCannonPull>(); }
        if (piece.GetComponent<MobileCannonAim>() == null) { piece.AddComponent<MobileCannonAim>(); }
        if (piece.GetComponent<MobileCannonGun>() == null) { piece.AddComponent<MobileCannonGun>(); }
        if (piece.GetComponent<MobileCannonTow>() == null) { piece.AddComponent<MobileCannonTow>(); }
        ModLog.Verbose("MobileCannonSetup: cart colliders on " + colliders + ", cart looks hidden " + looks +
            ", pull point " + (pinned ? vagon.m_attachPoint.localPosition.ToString("0.00") : "missing") +
            ", wheels " + (vagon.m_wheels != null ? vagon.m_wheels.Length : 0));
        // False means no muzzle or attach point was found, or no cart collider was enabled.
        bool result = pinned && colliders > 0;
        if (RuleLog.IsOn()) { ModLog.Verbose("MobileCannonSetup.Configure: returns " + result + " (line 58)"); }

        return result;
    }

    /// Makes the piece immune to fire, not burnable and immune to ash damage, and sets its health.
    private static void MakeFireProof(GameObject piece)
    {
        WearNTear? wear = piece.GetComponent<WearNTear>();
        // Without WearNTear the fire settings and health are left unchanged; only a warning is
        // logged.
        if (wear == null)
        {
            ModLog.Warn("MobileCannonSetup.MakeFireProof: no WearNTear on " + piece.name + " - fire and lava would damage it");
            return;
        }

        wear.m_damages.m_fire = HitData.DamageModifier.Immune;
        wear.m_burnable = false;
        wear.m_ashDamageImmune = true;
        wear.m_health = Health;
        ModLog.Info("MobileCannonSetup: " + piece.name + " fire " + wear.m_damages.m_fire + ", burnable " + wear.m_burnable
            + ", lava / ash immune " + wear.m_ashDamageImmune + ", health " + wear.m_health);
    }

    private static int RestoreCartColliders(GameObject piece, Transform model)
    {
        if (RuleLog.IsOn()) { ModLog.Verbose("MobileCannonSetup.RestoreCartColliders(piece=" + RuleLog.Shown(piece) + ", model=" + RuleLog.Shown(model) + ")"); }

        int count = 0;
        foreach (Collider c in piece.GetComponentsInChildren<Collider>(true))
        {
            // Trigger colliders are neither enabled nor counted, so they keep their current state.
            if (c.transform.IsChildOf(model) || c.isTrigger) { if (RuleLog.IsOn()) { ModLog.Verbose("MobileCannonSetup.RestoreCartColliders: skips to the next item (continue) because c.transform.IsChildOf(model) || c.isTrigger (line 68)"); } continue; }
            // Only a BoxCollider on the root itself is destroyed, and it is not counted; box
            // colliders on child objects are kept and enabled.
            if (c.transform == piece.transform && c is BoxCollider) { Object.DestroyImmediate(c); if (RuleLog.IsOn()) { ModLog.Verbose("MobileCannonSetup.RestoreCartColliders: skips to the next item (continue) (line 72)"); } continue; }

            c.enabled = true;
            ++count;
        }
        { var returnValue = count; if (RuleLog.IsOn()) { ModLog.Verbose($"MobileCannonSetup.RestoreCartColliders: returns {returnValue} (line 77)"); } return returnValue; }
    }

    private static int HideCartLooks(GameObject piece, Transform model)
    {
        if (RuleLog.IsOn()) { ModLog.Verbose("MobileCannonSetup.HideCartLooks(piece=" + RuleLog.Shown(piece) + ", model=" + RuleLog.Shown(model) + ")"); }

        int count = 0;
        foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true))
        {
            // Line renderers stay visible, and the returned count is the number of renderers
            // turned off.
            if (r.transform.IsChildOf(model) || r is LineRenderer) { if (RuleLog.IsOn()) { ModLog.Verbose("MobileCannonSetup.HideCartLooks: skips to the next item (continue) because r.transform.IsChildOf(model) || r is LineRenderer (line 87)"); } continue; }
            r.enabled = false;
            ++count;
        }
        { var returnValue = count; if (RuleLog.IsOn()) { ModLog.Verbose($"MobileCannonSetup.HideCartLooks: returns {returnValue} (line 91)"); } return returnValue; }
    }

    private static void RemoveCartLoad(GameObject piece, Vagon vagon)
    {
        if (RuleLog.IsOn()) { ModLog.Verbose("MobileCannonSetup.RemoveCartLoad(piece=" + RuleLog.Shown(piece) + ", vagon=" + RuleLog.Shown(vagon) + ")"); }

        Transform? load = piece.transform.Find("load");
        if (load != null) { Object.DestroyImmediate(load.gameObject); }

        // An empty list leaves the Vagon no load visuals to show or hide.
        vagon.m_loadVis = new System.Collections.Generic.List<Vagon.LoadData>();
        Container container = ContainerRef(vagon);
        if (container != null) { Object.DestroyImmediate(container.gameObject); }

        ContainerRef(vagon) = null;
    }

    /// Turns off the cart's handle colliders and adds a box collider as the trail's foot.
    private static void AddTrailFoot(GameObject piece)
    {
        if (RuleLog.IsOn()) { ModLog.Verbose("MobileCannonSetup.AddTrailFoot(piece=" + RuleLog.Shown(piece) + ")"); }

        foreach (Collider c in piece.GetComponentsInChildren<Collider>(true))
        {
            // This runs after RestoreCartColliders, so handle colliders end up disabled. The name
            // match is case-sensitive, and it runs before the early return, so repeat calls still
            // disable them.
            if (c.name.StartsWith("handle")) { c.enabled = false; }
        }

        // An existing foot stops a second one from being created.
        if (piece.transform.Find("gp_trail_foot") != null) { if (RuleLog.IsOn()) { ModLog.Verbose("MobileCannonSetup.AddTrailFoot: returns because piece.transform.Find(\"gp_trail_foot\") != null (line 114)"); } return; }
        GameObject foot = new GameObject("gp_trail_foot") { layer = piece.layer };
        foot.transform.SetParent(piece.transform, false);
        // The box is 0.34 tall and centred 0.17 up, so its bottom lies at the piece's origin
        // height, 1.52 units forward along local z.
        foot.transform.localPosition = new Vector3(0f, 0.17f, 1.52f);
        foot.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.34f, 0.3f);
    }
}
