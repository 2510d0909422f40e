using GunPowdered.Bootstrap;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure;

/// <summary>The Asksvin's chest rope: a small hover-only trigger child of the Asksvin. While
///   the Asksvin is saddled, it lets the player take or release its lead.</summary>
internal sealed class AsksvinLeadRope : MonoBehaviour, Hoverable, Interactable
{
    private const string ObjectName = "gp_lead_rope";

    /// <summary>Local rope position used when the Asksvin has no saddle seat: chest height,
    ///   out in front of the body.</summary>
    internal static readonly Vector3 FallbackLocal = new Vector3(0f, 1.0f, 0.6f);

    /// <summary>Offset from the saddle seat to the rope in the Asksvin's local space. The rope
    ///   is kept at least a little in front of the body collider.</summary>
    internal static readonly Vector3 SeatToRope = new Vector3(0f, -0.7f, 0.8f);

    private AsksvinReverse _reverse;
    private bool _placed;
    private BoxCollider _box;

    internal static void AddTo(AsksvinReverse reverse)
    {
        // The name lookup keeps a second rope from being added to the same Asksvin.
        if (reverse == null || reverse.transform.Find(ObjectName) != null)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("AsksvinLeadRope.AddTo: none or already there - returns");
            return;
        }
        var go = new GameObject(ObjectName) { layer = LayerMask.NameToLayer("piece_nonsolid") };
        go.transform.SetParent(reverse.transform, false);
        go.transform.localPosition = FallbackLocal;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(0.9f, 0.7f, 0.35f);
        go.AddComponent<AsksvinLeadRope>()._reverse = reverse;
        ModLog.Verbose("AsksvinLeadRope.AddTo: rope box on " + reverse.name + " - returns");
    }

    /// <summary>World position of the rope. Falls back to the fallback point on the Asksvin
    ///   when the rope object is missing.</summary>
    internal static Vector3 WorldPoint(AsksvinReverse reverse)
    {
        Transform rope = reverse != null ? reverse.transform.Find(ObjectName) : null;
        // With no Asksvin, this gives the world origin.
        return rope != null ? rope.position
            : reverse != null ? reverse.transform.TransformPoint(FallbackLocal) : Vector3.zero;
    }

    /// <summary>Enables the trigger only while the Asksvin is saddled. The first time it is
    ///   saddled, places the rope relative to the saddle seat and in front of the body
    ///   collider.</summary>
    private void Update()
    {
        bool saddled = _reverse != null && _reverse.Saddled;
        if (_box == null) _box = GetComponent<BoxCollider>();
        // The enabled flag is written only when it differs from the saddle state.
        if (_box != null && _box.enabled != saddled) _box.enabled = saddled;
        ModLog.Every("asksvin-rope-" + GetInstanceID(), 10d, "AsksvinLeadRope: rope box "
            + (_box != null && _box.enabled ? "on" : "off") + ", saddled " + saddled + ", at "
            + transform.localPosition.ToString("0.00"));

        if (_placed || !saddled) return;
        // This is set before the seat check, so placement is tried once. Without a seat, the rope
        // stays at FallbackLocal for good.
        _placed = true;

        Transform set = _reverse.transform;
        Tameable tame = _reverse.GetComponent<Tameable>();
        Transform seat = tame != null && tame.m_saddle != null ? tame.m_saddle.m_attachPoint : null;
        if (seat == null)
        {
            ModLog.Info("AsksvinLeadRope: no saddle seat on " + _reverse.name
                + ", the chest rope stays at " + FallbackLocal.ToString());
            return;
        }

        Vector3 seatLocal = set.InverseTransformPoint(seat.position);
        Collider body = _reverse.GetComponent<Collider>();
        float bodyFront = float.MinValue;
        if (body != null)
        {
            // The eight corners of the world-space bounds are taken into the Asksvin's local
            // space. The largest z is the body's front.
            for (int i = 0; i < 8; i++)
                bodyFront = Mathf.Max(bodyFront, set.InverseTransformPoint(body.bounds.center
                    + Vector3.Scale(body.bounds.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).z);
        }
        // The extra 0.175 is half the box depth of 0.35, so the box's back face sits 0.1 in front
        // of the body's front. The seat offset wins when it reaches farther forward.
        float z = Mathf.Max(seatLocal.z + SeatToRope.z, bodyFront + 0.1f + 0.175f);
        // x is zeroed to keep the rope on the body's centre line.
        transform.localPosition = new Vector3(0f, seatLocal.y + SeatToRope.y, z);
        ModLog.Info("AsksvinLeadRope: chest rope of " + _reverse.name + " at "
            + transform.localPosition.ToString("0.00") + " (seat " + seatLocal.ToString("0.00")
            + "; body collider "
            + (body != null
                ? set.InverseTransformPoint(body.bounds.min).ToString("0.00") + ".."
                    + set.InverseTransformPoint(body.bounds.max).ToString("0.00") : "none") + ")");
    }

    public string GetHoverText()
    {
        // Without a saddle there is no hover text, which matches the disabled trigger.
        if (_reverse == null || !_reverse.Saddled) return "";
        Player player = Player.m_localPlayer;
        // The player holds the lead when the Asksvin's Leader matches the player's ZDOID.
        bool leashed = player != null && _reverse.Leader == player.GetZDOID();
        string text = Localization.instance.Localize("Chest rope\n[<color=yellow><b>$KEY_Use</b></color>] "
            + (leashed ? "Let go of the chest rope" : "Lead (walk back or forward with it)"));
        return text;
    }

    public string GetHoverName()
    {
        return "Chest rope";
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses are refused, so only a single press toggles the lead.
        if (hold || _reverse == null)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("AsksvinLeadRope.Interact: held or no animal - returns false");
            return false;
        }
        bool toggled = _reverse.ToggleLead(user as Player);
        ModLog.Verbose("AsksvinLeadRope.Interact: returns " + toggled);
        return toggled;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
