/*
 * Runs an aiming session for one cannon mount at a time, kept in static state. Begin claims the
 * mount's network ownership and records the start frame. Each Tick ends the session if the local
 * player is gone, dead or more than LeaveRange away, presses Use, or the cannon is unloaded.
 * Otherwise it turns the camera's look into a ground target, asks mount.AimAt for a launch
 * velocity, and draws the predicted flight. AttackPressed passes that velocity to Light and locks
 * the aim on success. End clears the shared state and hides the line.
 */
using BepInEx.Configuration;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Cannon.Domain;
using KydlCore.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GunPowdered.Features.Cannon.Infrastructure;

/// <summary>
/// Where the camera looks while a stock is taken: the ball's flight shows as
/// a line, and the attack button lights the fuse on that aim.
/// </summary>
internal static class CannonAim
{
    /// <summary>
    /// Reused list that Simulate fills with the arc's points on each draw. Its count becomes the
    /// line's position count.
    /// </summary>
    private static readonly List<Features.Grenades.Domain.ArcVector> Points = new List<Features.Grenades.Domain.ArcVector>();
    /// <summary>
    /// Fixed buffer for RaycastNonAlloc. If the ray crosses more than 24 colliders, only 24 are
    /// reported.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[24];
    /// <summary>
    /// Horizontal reach does not matter here: Tick measures full 3D distance from the player to the
    /// mount.
    /// </summary>
    private const float LeaveRange = 4f;
    /// <summary>
    /// Serves as the camera ray's length, as the fallback look distance, and as the downward ground
    /// ray's length.
    /// </summary>
    private const float RayLength = 200f;
    private const float LineWidth = 0.035f;
    /// <summary>
    /// Tick only honours Use presses on later frames, so a Use press read on the frame aiming began
    /// does not end it at once.
    /// </summary>
    private static int _startFrame;
    private static LineRenderer _line;
    /// <summary>
    /// The last launch velocity from AimAt. It is both the preview's starting velocity and what
    /// Light receives.
    /// </summary>
    private static Vector3 _velocity;
    /// <summary>
    /// Set only when Light succeeds. While set, Tick freezes Target and _velocity, and
    /// AttackPressed does not call Light again. Begin and End clear it.
    /// </summary>
    private static bool _locked;

    internal static CannonMount Current { get; private set; }

    internal static Vector3? Target { get; private set; }

    internal static float TargetDistance { get; private set; }

    /// <summary>
    /// Holds Light's refusal text, or "lit" when it returned null.
    /// </summary>
    internal static string LastLight { get; private set; } = "never tried";

    internal static string LastEnd { get; private set; } = "never aimed";

    /// <summary>
    /// A stand-in for the camera while the aim is tested: x is the distance,
    /// y the turn from the mount's forward in degrees - clear it after the
    /// shot.
    /// </summary>
    internal static Vector2? TestAim { get; set; }

    /// <summary>
    /// Returns false only for null arguments. Calling it again with the current mount keeps the
    /// session but clears the lock.
    /// </summary>
    internal static bool Begin(CannonMount mount, Player p)
    {
        if (mount == null || p == null)
        {
            if (RuleLog.Due("CannonAim.Begin:44", 2.0)) ModLog.Every("CannonAim.Begin:44", 2.0, "CannonAim.Begin: returns false because mount == null || p == null (line 44)");
            return false;
        }
        // The old session is ended with its own reason first, so LastEnd records why it stopped.
        if (Current != null && Current != mount)
        {
            End("another stock was taken");
        }

        Current = mount;
        _startFrame = Time.frameCount;
        _locked = false;
        mount.GetComponent<ZNetView>().ClaimOwnership();
        p.Message(MessageHud.MessageType.Center,
            "Aim with the camera - attack with a torch in hand lights the fuse");
        ModLog.Verbose("CannonAim: aiming started at " + mount.transform.position.ToString("0.0"));
        return true;
    }

    internal static void End(string why)
    {
        // When nothing is being aimed this returns early, so LastEnd keeps the earlier reason.
        if (Current == null)
        {
            if (RuleLog.Due("CannonAim.End:58", 2.0)) ModLog.Every("CannonAim.End:58", 2.0, "CannonAim.End: returns because Current == null (line 58)");
            return;
        }
        Current = null;
        Target = null;
        _locked = false;
        if (_line != null)
        {
            _line.enabled = false;
        }
        LastEnd = why;
        ModLog.Verbose("CannonAim: aiming ended - " + why);
    }

    internal static void Tick(CannonMount mount)
    {
        Player p = Player.m_localPlayer;
        // This check comes first so a missing or dead player never reaches the aiming code below.
        if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, mount.transform.position) > LeaveRange)
        {
            End("the player left the stock");
            if (RuleLog.Due("CannonAim.Tick:71", 2.0)) ModLog.Every("CannonAim.Tick:71", 2.0, "CannonAim.Tick: returns because p == null || p.IsDead() || Vector3.Distance(p.transform.position, mount.transform.position) > LeaveRange (line 71)");
            return;
        }
        if (Time.frameCount > _startFrame && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")))
        {
            End("the player stopped aiming");
            if (RuleLog.Due("CannonAim.Tick:72", 2.0)) ModLog.Every("CannonAim.Tick:72", 2.0, "CannonAim.Tick: returns because Time.frameCount > _startFrame && (ZInput.GetButtonDown(\"Use\") || ZInput.GetButtonDown(\"JoyUse\")) (line 72)");
            return;
        }
        if (!mount.Status().Loaded)
        {
            End("the cannon is not loaded");
            if (RuleLog.Due("CannonAim.Tick:73", 2.0)) ModLog.Every("CannonAim.Tick:73", 2.0, "CannonAim.Tick: returns because !mount.Status().Loaded (line 73)");
            return;
        }

        // While unlocked, the target follows the camera each tick. Once locked, only the line is
        // redrawn, from the frozen velocity.
        if (!_locked)
        {
            Vector3 spot = Spot(mount, p);
            bool _;
            // AimAt's boolean out value is discarded.
            _velocity = mount.AimAt(spot, out _);
            Target = spot;
            // Horizontal distance from the mount's pivot, not the muzzle. For example, a pivot at
            // (0,2,0) and a spot at (6,0,8) give 10.
            TargetDistance = Flat(mount.transform.position, spot);
        }
        DrawLine(mount);
        if (RuleLog.Due("cannon-aim", 2.0))
        {
            ModLog.Every(
                "cannon-aim",
                2.0,
                "CannonAim: aiming at " + Fmt(TargetDistance) + " m, velocity " + _velocity.ToString("0.0")
                    + ", locked " + _locked);
        }
    }

    /// <summary>
    /// Returns true whenever a session exists for the local player, including when Light refuses.
    /// It returns false only when not aiming or p is someone else.
    /// </summary>
    internal static bool AttackPressed(Player p)
    {
        if (Current == null || p == null || p != Player.m_localPlayer)
        {
            if (RuleLog.Due("CannonAim.AttackPressed:92", 2.0)) ModLog.Every("CannonAim.AttackPressed:92", 2.0, "CannonAim.AttackPressed: returns false because Current == null || p == null || p != Player.m_localPlayer (line 92)");
            return false;
        }
        if (_locked)
        {
            if (RuleLog.Due("CannonAim.AttackPressed:93", 2.0)) ModLog.Every("CannonAim.AttackPressed:93", 2.0, "CannonAim.AttackPressed: returns true because _locked (line 93)");
            return true;
        }
        // A null result means the fuse was lit; any other string is shown to the player as the
        // reason.
        string why = Current.Light(p, _velocity, MuzzleTargetFlat());
        LastLight = why ?? "lit";
        if (why != null)
        {
            p.Message(MessageHud.MessageType.Center, why);
        }
        else
        {
            _locked = true;
        }
        ModLog.Verbose("CannonAim: light the fuse - " + LastLight);
        return true;
    }

    /// <summary>
    /// Horizontal distance from the muzzle to the target. Without a muzzle or target it falls back
    /// to the pivot-based TargetDistance.
    /// </summary>
    private static float MuzzleTargetFlat()
    {
        if (Current != null && Current.Muzzle != null && Target.HasValue)
        {
            return Flat(Current.Muzzle.position, Target.Value);
        }
        return TargetDistance;
    }

    /// <summary>
    /// The point on the ground the camera looks at: the look's direction
    /// flattened to the horizontal, its distance clamped to the cannon's
    /// range. TestAim stands in for the camera when set.
    /// </summary>
    private static Vector3 Spot(CannonMount mount, Player p)
    {
        if (RuleLog.Due("CannonAim.Spot", 2.0)) ModLog.Every("CannonAim.Spot", 2.0, "CannonAim.Spot(mount=" + RuleLog.Shown(mount) + ", p=" + RuleLog.Shown(p) + ")");
        Vector3 origin = mount.transform.position;
        Vector3 dir;
        float distance;
        if (TestAim.HasValue)
        {
            // Turns the flattened mount forward by y degrees about the vertical axis. TestAim (30,
            // 90) asks for 30 m to the mount's right, before clamping.
            dir = Quaternion.Euler(0f, TestAim.Value.y, 0f) * Flatten(mount.transform.forward);
            distance = TestAim.Value.x;
        }
        else
        {
            Vector3 look = LookPoint(mount, p);
            dir = Flatten(look - origin);
            distance = Flat(origin, look);
        }
        // The raw distance goes through ClampAim with the configured minimum and maximum ranges
        // before the spot is placed.
        float d = CannonRules.ClampAim(distance, ModSettings.CannonMinRange.Value, ModSettings.CannonRange.Value);
        Vector3 spot = origin + dir * d;
        // The spot's height is replaced by the ground height found under it.
        spot.y = GroundY(spot);
        Vector3 _ = spot; if (RuleLog.Due("CannonAim.Spot:125", 2.0)) ModLog.Every("CannonAim.Spot:125", 2.0, $"CannonAim.Spot: returns {_} (line 125)"); return _;
    }

    /// <summary>
    /// What the player camera is pointing at: the nearest hit that is neither
    /// the mount nor its owner, or the point RayLength straight ahead when
    /// nothing is hit.
    /// </summary>
    private static Vector3 LookPoint(CannonMount mount, Player p)
    {
        if (RuleLog.Due("CannonAim.LookPoint", 2.0)) ModLog.Every("CannonAim.LookPoint", 2.0, "CannonAim.LookPoint(mount=" + RuleLog.Shown(mount) + ", p=" + RuleLog.Shown(p) + ")");
        // Without a GameCamera, the player's own transform supplies the ray's origin and
        // direction.
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
        int n = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, RayLength, CannonBallFlight.Mask(), QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        // If no hit qualifies, the look point is RayLength straight ahead along the camera's
        // forward.
        Vector3 point = cam.position + cam.forward * RayLength;
        for (int i = 0; i < n; i++)
        {
            Transform t = Hits[i].collider != null ? Hits[i].collider.transform : null;
            // RaycastNonAlloc returns hits in no particular order, so the loop keeps the nearest
            // one. Colliders under the player or the mount are skipped so the ray sees past them.
            if (t == null || t.IsChildOf(p.transform) || t.IsChildOf(mount.transform) || Hits[i].distance >= best)
            {
                if (RuleLog.Due("CannonAim.LookPoint:138", 2.0)) ModLog.Every("CannonAim.LookPoint:138", 2.0, "CannonAim.LookPoint: skips to the next item (continue) because t == null || t.IsChildOf(p.transform) || t.IsChildOf(mount.transform) || Hits[i].distance >= best (line 138)");
                continue;
            }
            best = Hits[i].distance;
            point = Hits[i].point;
        }
        Vector3 _ = point; if (RuleLog.Due("CannonAim.LookPoint:142", 2.0)) ModLog.Every("CannonAim.LookPoint:142", 2.0, $"CannonAim.LookPoint: returns {_} (line 142)"); return _;
    }

    private static void DrawLine(CannonMount mount)
    {
        if (RuleLog.Due("CannonAim.DrawLine", 2.0)) ModLog.Every("CannonAim.DrawLine", 2.0, "CannonAim.DrawLine(mount=" + RuleLog.Shown(mount) + ")");
        // The preview length in metres. A value of zero or less hides the line.
        float meters = ModSettings.CannonPreviewMeters.Value;
        if (_line == null)
        {
            // Created once on first use and reused after that.
            _line = MakeLine();
        }
        if (meters <= 0f || mount.Muzzle == null || _velocity.sqrMagnitude <= 0f)
        {
            _line.enabled = false;
            if (RuleLog.Due("CannonAim.DrawLine:150", 2.0)) ModLog.Every("CannonAim.DrawLine:150", 2.0, "CannonAim.DrawLine: returns because meters <= 0f || mount.Muzzle == null || _velocity.sqrMagnitude <= 0f (line 150)");
            return;
        }
        Features.Grenades.Domain.ArcVector origin = ToArc(mount.Muzzle.position);
        float len = 0f;
        Features.Grenades.Domain.ThrowArcRules.Simulate(
            origin,
            ToArc(_velocity),
            ModSettings.CannonGravity.Value,
            0f,
            Time.fixedDeltaTime,
            2f,
            (a, b) =>
            {
                // len is reset to 0 on each DrawLine and sums the segment lengths. With meters 20
                // and 0.5 m segments, the first 39 calls return null and the 40th returns 1.
                len += a.DistanceTo(b);
                return len < meters ? (float?)null : 1f;
            },
            Points);
        // The line takes exactly the points Simulate left in Points.
        _line.positionCount = Points.Count;
        for (int i = 0; i < Points.Count; i++)
        {
            _line.SetPosition(i, new Vector3(Points[i].X, Points[i].Y, Points[i].Z));
        }
        _line.enabled = true;
    }

    private static LineRenderer MakeLine()
    {
        if (RuleLog.Due("CannonAim.MakeLine", 2.0)) ModLog.Every("CannonAim.MakeLine", 2.0, "CannonAim.MakeLine()");
        GameObject go = new GameObject("GP_CannonAimLine");
        // Keeps the object across scene loads, so the static _line reference stays valid.
        UnityEngine.Object.DontDestroyOnLoad(go);
        LineRenderer r = go.AddComponent<LineRenderer>();
        r.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        r.startWidth = LineWidth;
        r.endWidth = 0.014f;
        r.startColor = new Color(1f, 0.75f, 0.3f, 0.9f);
        r.endColor = new Color(1f, 0.55f, 0.2f, 0.2f);
        r.useWorldSpace = true;
        r.numCapVertices = 2;
        r.enabled = false;
        LineRenderer _ = r; if (RuleLog.Due("CannonAim.MakeLine:174", 2.0)) ModLog.Every("CannonAim.MakeLine:174", 2.0, $"CannonAim.MakeLine: returns {_} (line 174)"); return _;
    }

    /// <summary>
    /// Casts down from 60 m above the spot over RayLength, reaching 140 m below it. On a miss it
    /// uses ZoneSystem's ground height, or keeps the spot's own height if there is no ZoneSystem.
    /// </summary>
    private static float GroundY(Vector3 spot)
    {
        if (RuleLog.Due("CannonAim.GroundY", 2.0)) ModLog.Every("CannonAim.GroundY", 2.0, "CannonAim.GroundY(spot=" + RuleLog.Shown(spot) + ")");
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        if (Physics.Raycast(spot + Vector3.up * 60f, Vector3.down, out var h, RayLength, mask, QueryTriggerInteraction.Ignore))
        {
            float _ = h.point.y; if (RuleLog.Due("CannonAim.GroundY:182", 2.0)) ModLog.Every("CannonAim.GroundY:182", 2.0, $"CannonAim.GroundY: returns {_} because Physics.Raycast(spot + (Vector3.up * 60f), Vector3.down, out h, 200f, ground, QueryTriggerInteraction.Ignore) (line 182)"); return _;
        }
        float _2 = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y; if (RuleLog.Due("CannonAim.GroundY:183", 2.0)) ModLog.Every("CannonAim.GroundY:183", 2.0, $"CannonAim.GroundY: returns {_2} (line 183)"); return _2;
    }

    private static Vector3 Flatten(Vector3 v)
    {
        if (RuleLog.Due("CannonAim.Flatten", 2.0)) ModLog.Every("CannonAim.Flatten", 2.0, "CannonAim.Flatten(v=" + RuleLog.Shown(v) + ")");
        v.y = 0f;
        // A near-vertical vector with length 0.01 or less has no usable direction, so world
        // forward is used instead. For example, looking straight down gives Vector3.forward.
        Vector3 _ = v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; if (RuleLog.Due("CannonAim.Flatten:190", 2.0)) ModLog.Every("CannonAim.Flatten:190", 2.0, $"CannonAim.Flatten: returns {_} (line 190)"); return _;
    }

    private static float Flat(Vector3 a, Vector3 b)
    {
        // Distance in the XZ plane only. (0,5,0) to (3,0,4) gives 5.
        return new Vector2(b.x - a.x, b.z - a.z).magnitude;
    }

    private static Features.Grenades.Domain.ArcVector ToArc(Vector3 v)
    {
        return new Features.Grenades.Domain.ArcVector(v.x, v.y, v.z);
    }

    private static string Fmt(float f)
    {
        // Invariant culture so the log always uses a dot as the decimal point.
        return f.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
