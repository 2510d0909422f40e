using System.Collections.Generic;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure;

/// <summary>
/// Moving the cannon by hand: while the local player is hitched to the cart, pulling it costs stamina by
/// their horizontal speed, and when the stamina runs out they let go.
///
/// While a character is hitched their arms are put on the handle too, every frame after the animation has
/// run — see <see cref="MobileCannonHands"/>.
/// </summary>
internal sealed class MobileCannonPull : MonoBehaviour
{
    internal float MaxSpeedSeen { get; private set; }
    internal float StaminaUsed { get; private set; }

    void Awake()
    {
        if (RuleLog.IsOn()) ModLog.Verbose("MobileCannonPull.Awake()");
        _vagon = GetComponent<Vagon>();
        // Registered so PulledBy can find carts by their hitched character. OnDestroy removes it
        // again.
        Instances.Add(this);
    }

    void OnDestroy() { Instances.Remove(this); }

    /// <summary>Whether the hitched character's arms were put on the handle grips this frame.</summary>
    internal bool HandsOnHandle { get; private set; }

    /// <summary>
    /// LateUpdate runs after the animator has posed the bones, so the grip fit overrides the
    /// animation this frame.
    /// </summary>
    void LateUpdate()
    {
        if (RuleLog.Due("MobileCannonPull.LateUpdate", 2.0)) ModLog.Every("MobileCannonPull.LateUpdate", 2.0, "MobileCannonPull.LateUpdate()");
        Character hitched = Hitched;
        if (hitched == null)
        {
            HandsOnHandle = false;
            if (RuleLog.Due("MobileCannonPull.LateUpdate:49", 2.0)) ModLog.Every("MobileCannonPull.LateUpdate:49", 2.0, "MobileCannonPull.LateUpdate: returns (line 49)");
            return;
        }
        // The hand/elbow placement lives in MobileCannonHands (Infrastructure); here it's just who to point at
        // and the grips.
        if (_gripA == null)
        {
            // Looked up by name once found. While missing, the search repeats every frame and Hold
            // returns false.
            Transform model = transform.Find("gp_model");
            _gripA = model != null ? model.Find("HandleGripA") : null;
            _gripB = model != null ? model.Find("HandleGripB") : null;
        }
        // Toward the cart, level, for the hands' fingers to point along.
        Vector3 towardsCart = transform.position - hitched.transform.position;
        // Level only. With the character right over the cart's origin this normalizes to zero,
        // Orient then skips, and the hands keep their animated rotation.
        towardsCart.y = 0f;
        HandsOnHandle = MobileCannonHands.Hold(
            hitched.GetComponentInChildren<Animator>(), _gripA, _gripB, towardsCart.normalized);
    }

    /// <summary>The character hitched to this cart, if any.</summary>
    internal Character Hitched
    {
        get
        {
            // m_attachedObject is private on Vagon and is read through a Harmony field reference.
            GameObject attached = _vagon != null ? AttachedRef(_vagon) : null;
            return attached != null ? attached.GetComponent<Character>() : null;
        }
    }

    internal static MobileCannonPull PulledBy(Character c)
    {
        if (RuleLog.Due("MobileCannonPull.PulledBy", 2.0)) ModLog.Every("MobileCannonPull.PulledBy", 2.0, $"MobileCannonPull.PulledBy(c={RuleLog.Shown(c)})");
        if (c == null) return null;
        // A linear scan that returns the first cart this character is hitched to.
        foreach (MobileCannonPull p in Instances)
            if (p != null && p.Hitched == c)
            {
                MobileCannonPull result = p;
                if (RuleLog.Due("MobileCannonPull.PulledBy:78", 2.0)) ModLog.Every("MobileCannonPull.PulledBy:78", 2.0, $"MobileCannonPull.PulledBy: returns {result} because p != null && p.Hitched == c (line 78)");
                return result;
            }
        if (RuleLog.Due("MobileCannonPull.PulledBy:79", 2.0)) ModLog.Every("MobileCannonPull.PulledBy:79", 2.0, "MobileCannonPull.PulledBy: returns null (line 79)");
        return null;
    }

    /// <summary>The rotation for a character hitched here: facing the cart on the level, or their own rotation
    /// when they stand right on it.</summary>
    internal Quaternion FacingFor(Character c)
    {
        if (RuleLog.Due("MobileCannonPull.FacingFor", 2.0)) ModLog.Every("MobileCannonPull.FacingFor", 2.0, $"MobileCannonPull.FacingFor(c={RuleLog.Shown(c)})");
        // c must be non-null. It is dereferenced without a check.
        Vector3 towardsCart = transform.position - c.transform.position;
        towardsCart.y = 0f;
        // 0.0001 squared is 1 cm horizontally; any closer than that, the character keeps their own
        // rotation.
        Quaternion result = towardsCart.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(towardsCart.normalized)
            : c.transform.rotation;
        if (RuleLog.Due("MobileCannonPull.FacingFor:88", 2.0)) ModLog.Every("MobileCannonPull.FacingFor:88", 2.0, $"MobileCannonPull.FacingFor: returns {result} (line 88)");
        return result;
    }

    void Update()
    {
        Character hitched = Hitched;
        GameObject now = hitched != null ? hitched.gameObject : null;
        // A hitch or release starts a fresh tally, so MaxSpeedSeen and StaminaUsed cover one pull.
        if (now != _lastHitched)
        {
            ModLog.Verbose("MobileCannonPull: " + name + " " + (hitched != null ? "hitched to " + hitched.name : "let go"));
            _lastHitched = now;
            MaxSpeedSeen = 0f;
            StaminaUsed = 0f;
        }

        Player p = hitched as Player;
        // Stamina is charged only for the local player. Other players are charged by their own
        // clients.
        if (p == null || p != Player.m_localPlayer)
        {
            if (RuleLog.Due("MobileCannonPull.Update:103", 2.0)) ModLog.Every("MobileCannonPull.Update:103", 2.0, "MobileCannonPull.Update: returns because p == null || p != Player.m_localPlayer (line 103)");
            return;
        }

        // The cost shows as they tire, so the stamina bar is the cue that the pulling's a proper job.
        Vector3 v = p.GetVelocity();
        // Horizontal only, so falling or climbing with the cart adds no cost.
        float speed = new Vector3(v.x, 0f, v.z).magnitude;
        // the stamina this frame's pull costs at this horizontal speed
        float cost = MobileCannonPullRules.StaminaCost(speed, Time.deltaTime, ModSettings.MobileCannonPullStamina.Value);
        if (cost > 0f) p.UseStamina(cost);
        StaminaUsed += cost;
        if (speed > MaxSpeedSeen) MaxSpeedSeen = speed;
        if (RuleLog.Due("mobilecannon-pull", 2.0))
            ModLog.Every("mobilecannon-pull", 2.0, "MobileCannonPull: " + p.GetPlayerName()
                + " moves the cannon at " + speed.ToString("0.0") + " m/s, stamina " + p.GetStamina().ToString("0"));

        // No stamina, no pulling: they let go of the cart.
        if (MobileCannonPullRules.LetsGo(p.GetStamina()))
        {
            // Interacting with the cart while hitched lets go. Hitched is then null on later
            // frames, so this does not repeat.
            _vagon.Interact(p, false, false);
            p.Message(MessageHud.MessageType.Center, "Too tired to move the cannon");
            ModLog.Decision("mobile cannon pull", "let go", "no stamina left");
        }
    }

    private Vagon _vagon;
    private GameObject _lastHitched;
    private Transform _gripA, _gripB;

    private static readonly AccessTools.FieldRef<Vagon, GameObject> AttachedRef =
        AccessTools.FieldRefAccess<Vagon, GameObject>("m_attachedObject");

    private static readonly List<MobileCannonPull> Instances = new List<MobileCannonPull>();
}
