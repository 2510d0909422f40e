using System;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using KydlCore.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GunPowdered.Features.MobileCannon.Infrastructure;

// The Mobile Cannon being pulled by a harnessed Asksvin.
//
// A ConfigurableJoint between the tow ring on the cannon and the hook point
// of the Asksvin the cannon has been hitched to. The hook point follows the
// slope (MobileCannonTowSlope), so the pull stays in line with the ground.
//
// Everyone can use it, the owner of the cannon runs the joint - the pull is
// added to the cannon's Rigidbody, which is simulated by the cannon's owner -
// and the hitching is remembered on the ZDO so it survives a reload.

internal sealed class MobileCannonTow : MonoBehaviour
{
    // The harness's key, what the animals' AsksvinHarness carries too.
    internal const string KeyTow = "gp_mc_towkey";

    /// <summary>
    /// These names must match on every client, because an RPC is routed by its name string.
    /// </summary>
    private const string RpcHitch = "GP_MC_Hitch";          // the owner fastens to the animal with this key
    private const string RpcUnhitch = "GP_MC_Unhitch";      // the owner lets go

    /// <summary>
    /// Only the ring object is found by this name, so it can be changed freely.
    /// </summary>
    private const string RingName = "gp_towring";           // the tow ring on the cannon

    /// <summary>
    /// The tow key is stored on the ZDO under KeyTow, so renaming that key drops every hitch
    /// already saved in a world.
    /// </summary>
    private ZNetView _nview;
    private Vagon _vagon;                                   // for the joint's spring and break force
    private Transform _ring;                                // where the joint sits, child of the cannon
    private ConfigurableJoint _joint;
    private AsksvinHarness _animal;                         // the Asksvin on the other end
    private float _nextSearch;
    private float _lastAnimalYaw;
    private float _animalTurnRate;
    private Rigidbody _body;
    private float _spinBefore;
    private float _lostSince = -1f;                        // since when the animal is gone
    private float _lastHoldLog = -99f;
    private AsksvinReverse _reverse;
    private long _lastCannonOwner = -1;                    // for the owner log
    private long _lastAnimalOwner = -1;
    private Character _massOn;
    private float _hookDrop;                               // how far the hook is dropped along the slope


    internal bool IsValid => _nview != null && _nview.IsValid();

    // Somebody hitched it to an animal - the ZDO says.
    internal bool Towed => IsValid && _nview.GetZDO().GetLong(KeyTow, 0L) != 0L;

    // The joint is up - only the owner of the cannon makes it, because the
    // forces are added to the cannon's Rigidbody, which is simulated by the
    // cannon's owner.
    internal bool Jointed => _joint != null;

    internal Transform Ring => _ring;

    internal AsksvinHarness Animal => _animal;

    internal float MaxSpeedSeen { get; private set; }
    internal float AnimalMaxSpeed { get; private set; }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _vagon = GetComponent<Vagon>();

        // The tow ring is where the toggle hitches - a small box collider at
        // the harness point, a child of the cannon so it comes along.
        Transform attach = _vagon != null && _vagon.m_attachPoint != null ? FindPoint() : null;
        if (attach != null)
        {
            GameObject obj = new(RingName);
            // The ring shares the cannon's layer, so physics and raycasts treat it as part of the
            // cannon.
            obj.layer = gameObject.layer;
            // The ring is parented with the local pose kept, then moved in world space onto the
            // harness point.
            obj.transform.SetParent(transform, false);
            obj.transform.position = attach.position;
            obj.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            obj.AddComponent<MobileCannonTowRing>().Tow = this;
            _ring = obj.transform;
        }

        // The RPCs are registered in Awake, so they exist before any Use can send them. An invalid
        // view gets none.
        if (IsValid)
        {
            _nview.Register<ZDOID>(RpcHitch, RPC_Hitch);
            _nview.Register(RpcUnhitch, RPC_Unhitch);
        }

        ModLog.Verbose("MobileCannonTow: " + name + " tow ring " + (_ring != null) + ", towed " + Towed);
    }


    private Transform FindPoint()
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("MobileCannonTow.FindPoint()");
        }

        // The search includes inactive children, so a disabled "HarnessPoint" is still used ahead
        // of the attach point.
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "HarnessPoint")
            {
                return t;
            }
        }
        Transform result = _vagon.m_attachPoint;
        if (RuleLog.IsOn())
        {
            ModLog.Verbose(string.Format("MobileCannonTow.FindPoint: returns {0} (line 72)", result));
        }
        return result;
    }

    // -------------------------------------------------------------------
    // The toggle.
    // -------------------------------------------------------------------

    // Anyone's, like the harness - not only the owner's.
    internal bool Use(Player p)
    {
        if (p == null || !IsValid)
        {
            if (RuleLog.Due("MobileCannonTow.Use:78", 2.0))
            {
                ModLog.Every("MobileCannonTow.Use:78", 2.0, "MobileCannonTow.Use: returns false because p == null || !IsValid (line 78)");
            }
            return false;
        }

        if (Towed)
        {
            // The unhitch goes to the owner, because only the owner writes the ZDO. The message
            // shows at once, before the owner has acted.
            _nview.InvokeRPC(RpcUnhitch);
            p.Message(MessageHud.MessageType.Center, "Unhitched the Mobile Cannon");
            if (RuleLog.Due("MobileCannonTow.Use:83", 2.0))
            {
                ModLog.Every("MobileCannonTow.Use:83", 2.0, "MobileCannonTow.Use: returns true (line 83)");
            }
            return true;
        }

        AsksvinHarness a = Nearest();

        // A null reason means the hitch is allowed. Any other value is the text shown to the
        // player.
        string why = AsksvinTowRules.WhyNotHitch(false, _vagon != null && _vagon.IsAttached(), a != null, Range());
        if (why != null)
        {
            p.Message(MessageHud.MessageType.Center, why);
            ModLog.Decision("mobile cannon hitch", "refused", why + "; " + Candidates());
            return false;
        }

        // This sends the animal's ZDOID, not its key. The owner looks the harness up and reads the
        // key itself, so the key is never taken from a caller's possibly stale view.
        _nview.InvokeRPC(RpcHitch, a.View.GetZDO().m_uid);
        p.Message(MessageHud.MessageType.Center, "Hitched the Mobile Cannon to " + a.Animal.GetHoverName());
        if (RuleLog.Due("MobileCannonTow.Use:95", 2.0))
        {
            ModLog.Every("MobileCannonTow.Use:95", 2.0, "MobileCannonTow.Use: returns true (line 95)");
        }
        return true;
    }

    // The closest harnessed, tamed, living animal to the tow ring - measured
    // to either the hook on the animal or its body, whichever is nearer.
    private AsksvinHarness Nearest()
    {
        if (RuleLog.Due("MobileCannonTow.Nearest", 2.0))
        {
            ModLog.Every("MobileCannonTow.Nearest", 2.0, "MobileCannonTow.Nearest()");
        }
        AsksvinHarness best = null;
        // -1 marks "no candidate yet" for Nearer.
        float bestD = -1f;

        foreach (Character c in Character.GetAllCharacters())
        {
            AsksvinHarness h = c != null ? c.GetComponent<AsksvinHarness>() : null;
            if (h == null || !h.Harnessed || !c.IsTamed() || c.IsDead())
            {
                if (RuleLog.Due("MobileCannonTow.Nearest:106", 2.0))
                {
                    ModLog.Every("MobileCannonTow.Nearest:106", 2.0, "MobileCannonTow.Nearest: skips to the next item (continue) because h == null || !h.Harnessed || !c.IsTamed() || c.IsDead() (line 106)");
                }
                continue;
            }

            // The nearer of the hook and the body is used, so an animal standing sideways or
            // backwards can still be reached. For example, a hook 3.2 m away and a body 2.1 m away
            // gives 2.1 m.
            float d = Mathf.Min(Vector3.Distance(_ring.position, c.transform.TransformPoint(AsksvinHarness.HookLocal)),
                Vector3.Distance(_ring.position, c.transform.position));
            if (AsksvinTowRules.Nearer(d, bestD, Range()))
            {
                best = h;
                bestD = d;
            }
        }
        if (RuleLog.Due("MobileCannonTow.Nearest:111", 2.0))
        {
            ModLog.Every("MobileCannonTow.Nearest:111", 2.0, string.Format("MobileCannonTow.Nearest: returns {0} (line 111)", best));
        }
        return best;
    }


    // Every Asksvin and how far it is - for the refused lines.
    private string Candidates()
    {
        if (RuleLog.Due("MobileCannonTow.Candidates", 2.0))
        {
            ModLog.Every("MobileCannonTow.Candidates", 2.0, "MobileCannonTow.Candidates()");
        }
        var s = new System.Text.StringBuilder("ring at " + (_ring != null ? _ring.position.ToString("0.0") : "?") + ", cart held " + (_vagon != null && _vagon.IsAttached()));
        foreach (Character c in Character.GetAllCharacters())
        {
            AsksvinHarness h = c != null ? c.GetComponent<AsksvinHarness>() : null;
            if (h == null || _ring == null)
            {
                if (RuleLog.Due("MobileCannonTow.Candidates:122", 2.0))
                {
                    ModLog.Every("MobileCannonTow.Candidates:122", 2.0, "MobileCannonTow.Candidates: skips to the next item (continue) because h == null || _ring == null (line 122)");
                }
                continue;
            }
            s.Append("; " + c.name + " harnessed " + h.Harnessed + " tamed " + c.IsTamed() + " dead " + c.IsDead()
                + " hook " + Vector3.Distance(_ring.position, c.transform.TransformPoint(AsksvinHarness.HookLocal)).ToString("0.0")
                + " m body " + Vector3.Distance(_ring.position, c.transform.position).ToString("0.0") + " m up " + c.transform.up.y.ToString("0.00"));
        }
        {
            string result = s.ToString();
            if (RuleLog.Due("MobileCannonTow.Candidates:126", 2.0))
            {
                ModLog.Every("MobileCannonTow.Candidates:126", 2.0, "MobileCannonTow.Candidates: returns " + result + " (line 126)");
            }
            return result;
        }
    }


    private static float Range()
    {
        return ModSettings.MobileCannonHitchRange.Value;
    }

    // -------------------------------------------------------------------
    // The RPCs - on the owner of the cannon.
    // -------------------------------------------------------------------

    // The animal's harness key goes on the cannon's ZDO, and the cannon's
    // owner finds the harness by it.
    private void RPC_Hitch(long sender, ZDOID animal)
    {
        // The Towed check makes the first hitch that reaches the owner win. A second request while
        // towed does nothing.
        if (!_nview.IsOwner() || Towed)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("MobileCannonTow.RPC_Hitch: returns because !_nview.IsOwner() || Towed (line 133)");
            }
            return;
        }

        GameObject obj = ZNetScene.instance.FindInstance(animal);
        AsksvinHarness h = obj != null ? obj.GetComponent<AsksvinHarness>() : null;
        // These checks repeat on the owner, because the caller's view may be out of date. A zero
        // TowKey cannot be stored, since zero means "not towed" on the ZDO.
        if (h == null || !h.Harnessed || h.TowKey == 0L || (_vagon != null && _vagon.IsAttached()))
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("MobileCannonTow.RPC_Hitch: returns because h == null || !h.Harnessed || h.TowKey == 0L || (_vagon != null && _vagon.IsAttached()) (line 136)");
            }
            return;
        }

        // The key goes on the ZDO first, because every client finds the animal from it in Update.
        // The joint itself is made later, in OwnerTick.
        _nview.GetZDO().Set(KeyTow, h.TowKey);
        _animal = h;
        PlaceBehind(h);

        ModLog.Info("MobileCannonTow: " + name + " hitched to " + obj.name + " " + animal + ", tow key " + h.TowKey);
    }

    private void RPC_Unhitch(long sender)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("MobileCannonTow.RPC_Unhitch(sender=" + RuleLog.Shown(sender) + ")");
        }
        if (!_nview.IsOwner())
        {
            return;
        }
        Unhitch("E on the tow ring");
    }

    // For AsksvinHarness - the animal that had this cannon behind it is put
    // away or dies, so the joint does not sit on a body that is not there.
    internal static void AnimalGone(long key, string why)
    {
        if (RuleLog.Due("MobileCannonTow.AnimalGone", 2.0))
        {
            ModLog.Every("MobileCannonTow.AnimalGone", 2.0, "MobileCannonTow.AnimalGone(key=" + RuleLog.Shown(key) + ", why=" + RuleLog.Shown(why) + ")");
        }
        // Zero is the untowed value. Matching it would unhitch every free cannon.
        if (key == 0L)
        {
            return;
        }

        foreach (MobileCannonTow t in Object.FindObjectsByType<MobileCannonTow>(FindObjectsSortMode.None))
        {
            if (t == null || !t.IsValid || t._nview.GetZDO().GetLong(KeyTow, 0L) != key)
            {
                if (RuleLog.Due("MobileCannonTow.AnimalGone:161", 2.0))
                {
                    ModLog.Every("MobileCannonTow.AnimalGone:161", 2.0, "MobileCannonTow.AnimalGone: skips to the next item (continue) because t == null || !t.IsValid || t._nview.GetZDO().GetLong(KeyTow, 0L) != key (line 161)");
                }
                continue;
            }
            // Only the owner can clear the ZDO key. Other clients drop their own joint and ask the
            // owner by RPC.
            if (t._nview.IsOwner())
            {
                t.Unhitch(why);
            }
            else
            {
                t.DropJoint();
                t._nview.InvokeRPC(RpcUnhitch);
            }
        }
    }


    private void Unhitch(string why)
    {
        DropJoint();
        // On a non-owner only the local state is cleared. While the ZDO still holds the key,
        // Update finds the animal again.
        if (IsValid && _nview.IsOwner())
        {
            _nview.GetZDO().Set(KeyTow, 0L);
        }
        _animal = null;
        ModLog.Info("MobileCannonTow: " + name + " unhitched (" + why + ")");
    }

    // Snap the cannon (level) so the tow ring is at the hook behind the
    // animal, and stop it moving.
    private void PlaceBehind(AsksvinHarness h)
    {
        Transform a = h.transform;
        // Only the animal's yaw is used, so the cannon is placed level whatever the animal's
        // pitch.
        Quaternion level = Quaternion.LookRotation(Vector3.ProjectOnPlane(a.forward, Vector3.up).normalized, Vector3.up);
        Vector3 ringLocal = transform.InverseTransformPoint(_ring.position);
        // Once the cannon is turned to level, its ring sits at pos + level * ringLocal.
        // Subtracting that offset puts the ring on the hook, and the whole cannon is then lifted
        // 0.15 m above it.
        Vector3 pos = a.TransformPoint(AsksvinHarness.HookLocal) - level * ringLocal + Vector3.up * 0.15f;
        transform.SetPositionAndRotation(pos, level);
        // Every body in the cannon, wheels included, is stopped, so none carries its old motion
        // into the new pose.
        foreach (Rigidbody b in GetComponentsInChildren<Rigidbody>())
        {
            b.linearVelocity = Vector3.zero;
            b.angularVelocity = Vector3.zero;
        }
        // Physics sees the moved transform at once, not at the next simulation step.
        Physics.SyncTransforms();

        ModLog.Info("MobileCannonTow: " + name + " snapped behind " + h.name + ", " + ClevisReport(h.transform));
    }

    // The ring, the hook and the cart, as MobileCannonTowSlope reports them.
    internal string ClevisReport(Transform animal)
    {
        return MobileCannonTowSlope.ClevisReport(transform, _ring, animal, HookNow);
    }

    // -------------------------------------------------------------------
    // Per frame: look for the animal, take ownership if warranted, run the
    // joint if the owned cannon is hitched.
    // -------------------------------------------------------------------

    private void Update()
    {
        if (!IsValid)
        {
            if (RuleLog.Due("MobileCannonTow.Update:198", 2.0))
            {
                ModLog.Every("MobileCannonTow.Update:198", 2.0, "MobileCannonTow.Update: returns because !IsValid (line 198)");
            }
            return;
        }

        // A zero key on any client drops that client's joint. This is how an unhitch reaches
        // everyone.
        long key = _nview.GetZDO().GetLong(KeyTow, 0L);
        if (key == 0L)
        {
            if (_joint != null)
            {
                DropJoint();
            }
            _animal = null;
            if (RuleLog.Due("MobileCannonTow.Update:204", 2.0))
            {
                ModLog.Every("MobileCannonTow.Update:204", 2.0, "MobileCannonTow.Update: returns (line 204)");
            }
            return;
        }

        // Half a second between searches is plenty for a loaded animal.
        if (_animal == null || _animal.TowKey != key)
        {
            if (Time.time >= _nextSearch)
            {
                _nextSearch = Time.time + 0.5f;
                AsksvinHarness h = AsksvinHarness.WithKey(key);
                // A joint to a different harness still pins the old animal's body, so it is
                // dropped.
                if (h != _animal && _joint != null)
                {
                    DropJoint();
                }
                _animal = h;
            }
        }
        // A harness whose key changed is let go at once, without waiting for the next search.
        if (_animal != null && _animal.TowKey != key)
        {
            _animal = null;
        }

        if (_animal != null)
        {
            _animal.ShowHitched(_ring);
        }

        LogOwners();

        // The cart follows the ANIMAL's owner, because the pull is applied
        // to the cart's Rigidbody and the cart's owner simulates it.
        if (!_nview.IsOwner() && _animal != null && _animal.View != null && _animal.View.IsValid()
            && AsksvinTowRules.OwnerMove(ZDOMan.GetSessionID(), _nview.GetZDO().GetOwner(),
                _animal.View.GetZDO().GetOwner()) == "pull")
        {
            _nview.ClaimOwnership();
            ModLog.Info("MobileCannonTow: " + name + " taken over from " + _lastCannonOwner
                + " because this client owns the towing animal");
        }

        // Non-owners never keep a joint. The owner's simulation is what moves the cannon.
        if (!_nview.IsOwner())
        {
            if (_joint != null)
            {
                DropJoint();
            }
            if (RuleLog.Due("MobileCannonTow.Update:226", 2.0))
            {
                ModLog.Every("MobileCannonTow.Update:226", 2.0, "MobileCannonTow.Update: returns (line 226)");
            }
            return;
        }

        OwnerTick();

        // The log key includes the instance id, so each cannon logs at most once per 5 s.
        ModLog.Every("mc-tow-" + GetInstanceID(), 5.0,
            "MobileCannonTow: " + name + " towed by key " + key + (_animal != null ? " (" + _animal.name + ")" : " (not loaded)")
            + ", joint " + (_joint != null) + ", speed " + Speed().ToString("0.0") + " m/s");
    }

    // How far the cart leans off the ground (roll, pitch) and how fast it
    // spins, the worst seen.
    internal float MaxRollSeen { get; private set; }
    internal float MaxPitchSeen { get; private set; }
    internal float MaxSpinSeen { get; private set; }

    internal int Holds { get; private set; }
    internal int Flips { get; private set; }    // the cart came close to upside down

    internal void ResetTiltStats()
    {
        // This also clears the slip and dodge counts, not only the tilt ones.
        MaxRollSeen = 0f; MaxPitchSeen = 0f; MaxSpinSeen = 0f; Holds = 0; Flips = 0; Slips = 0; MaxSlipSeen = 0f; Dodges = 0;
    }

    internal int Dodges { get; private set; }          // the cart dodged something low

    private void FixedUpdate()
    {
        if (_joint == null || _animal == null || !IsValid || !_nview.IsOwner())
        {
            if (RuleLog.Due("MobileCannonTow.FixedUpdate:251", 2.0))
            {
                ModLog.Every("MobileCannonTow.FixedUpdate:251", 2.0, "MobileCannonTow.FixedUpdate: returns because _joint == null || _animal == null || !IsValid || !_nview.IsOwner() (line 251)");
            }
            return;
        }
        if (_body == null)
        {
            _body = GetComponent<Rigidbody>();
        }
        if (_body == null)
        {
            if (RuleLog.Due("MobileCannonTow.FixedUpdate:253", 2.0))
            {
                ModLog.Every("MobileCannonTow.FixedUpdate:253", 2.0, "MobileCannonTow.FixedUpdate: returns because _body == null (line 253)");
            }
            return;
        }

        // Slip is cut before the tilt torques, so both work on the same velocity in this step.
        LimitSlip();

        if (MobileCannonDodge.Apply(_body, transform) != 0f)
        {
            Dodges++;
        }

        // The terrain normal under the cart within 3 m, straight up if
        // nothing is there.
        Vector3 n = Vector3.up;
        // The ray starts 0.5 m above the centre of mass and is 3 m long, so it reaches 2.5 m below
        // that centre. It only hits the "terrain" layer and ignores triggers, so pieces on other
        // layers count as no ground.
        if (Physics.Raycast(_body.worldCenterOfMass + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
        {
            n = hit.normal;
        }

        Vector3 fwd = transform.forward, right = transform.right, up = transform.up;
        // Both angles are taken between the ground normal and the cart's up, seen across one axis.
        // They are zero when the cart sits flush on any slope.
        float roll = Vector3.SignedAngle(Vector3.ProjectOnPlane(n, fwd), Vector3.ProjectOnPlane(up, fwd), fwd);
        float pitch = Vector3.SignedAngle(Vector3.ProjectOnPlane(n, right), Vector3.ProjectOnPlane(up, right), right);
        float ay = _animal.transform.eulerAngles.y;
        // DeltaAngle wraps, so a yaw from 359 to 1 degrees reads as +2, not -358. The rate is in
        // degrees per second and appears only in the hold log.
        _animalTurnRate = Mathf.DeltaAngle(_lastAnimalYaw, ay) / Time.fixedDeltaTime;
        _lastAnimalYaw = ay;
        Vector3 spin = _body.angularVelocity;
        float rollRate = Vector3.Dot(spin, fwd);
        float pitchRate = Vector3.Dot(spin, right);
        MaxRollSeen = Mathf.Max(MaxRollSeen, Mathf.Abs(roll));
        MaxPitchSeen = Mathf.Max(MaxPitchSeen, Mathf.Abs(pitch));
        MaxSpinSeen = Mathf.Max(MaxSpinSeen, spin.magnitude);

        // up.y below 0.3 is roughly 72 degrees past upright. The count rises on every physics step
        // spent there, not once per flip.
        if (up.y < 0.3f)
        {
            Flips++;
        }

        // Torque toward the ground's level about the roll axis, and about the
        // pitch axis once the pitch passes 24 degrees.
        _body.AddTorque(fwd * AsksvinTowRules.UprightAccel(roll, rollRate), ForceMode.Acceleration);
        if (Mathf.Abs(pitch) > 24f)
        {
            // The pitch torque only acts beyond 24 degrees (40 * 0.6), and only on the part past
            // that. A pitch of 30 feeds 6 into UprightAccel, and -30 feeds -6, so the torque
            // starts from zero at the threshold.
            _body.AddTorque(right * AsksvinTowRules.UprightAccel(pitch - Mathf.Sign(pitch) * 40f * 0.6f, pitchRate), ForceMode.Acceleration);
        }

        // The lean against world up, and how far the cart is past the
        // allowed lean, against the ground or the world, whichever is more.
        float worldRoll = Vector3.SignedAngle(Vector3.ProjectOnPlane(Vector3.up, fwd), Vector3.ProjectOnPlane(up, fwd), fwd);
        float worldPitch = Vector3.SignedAngle(Vector3.ProjectOnPlane(Vector3.up, right), Vector3.ProjectOnPlane(up, right), right);
        // The ground limits are 25 degrees of roll and 40 of pitch. The world limits are 30 and
        // 45, so a cart level with a steep side slope is still held against world up.
        float rollOver = AsksvinTowRules.Tighter(AsksvinTowRules.Excess(roll, 25f), AsksvinTowRules.Excess(worldRoll, 30f));
        float pitchOver = AsksvinTowRules.Tighter(AsksvinTowRules.Excess(pitch, 40f), AsksvinTowRules.Excess(worldPitch, 45f));
        if (rollOver == 0f && pitchOver == 0f)
        {
            if (RuleLog.Due("MobileCannonTow.FixedUpdate:278", 2.0))
            {
                ModLog.Every("MobileCannonTow.FixedUpdate:278", 2.0, "MobileCannonTow.FixedUpdate: returns because rollOver == 0f && pitchOver == 0f (line 278)");
            }
            return;
        }

        // Turn the cart back to the limit and take out the spin that would
        // carry it further over.
        Quaternion turn = Quaternion.AngleAxis(-rollOver, fwd) * Quaternion.AngleAxis(-pitchOver, right);
        // Premultiplying applies the turn about the world axes fwd and right, which are the cart's
        // current axes.
        _body.rotation = turn * _body.rotation;
        // Pitch spin is removed only when it points further over, meaning the rate and the excess
        // share a sign. Any roll spin is removed whenever the roll is over.
        if (rollOver != 0f && rollRate * rollOver > 0f)
        {
            spin -= fwd * rollRate;
        }
        if (pitchOver != 0f && pitchRate * pitchOver > 0f)
        {
            spin -= right * pitchRate;
        }
        if (rollOver != 0f)
        {
            spin -= fwd * Vector3.Dot(spin, fwd);
        }
        // The spin that remains is cut to 60% on every held step.
        _body.angularVelocity = spin * 0.6f;
        // Holds counts physics steps, not separate events.
        Holds++;

        // The hold is already applied at this point. Only the log is limited to one line per 0.5
        // s.
        if (Time.time - _lastHoldLog < 0.5f)
        {
            if (RuleLog.Due("MobileCannonTow.FixedUpdate:286", 2.0))
            {
                ModLog.Every("MobileCannonTow.FixedUpdate:286", 2.0, "MobileCannonTow.FixedUpdate: returns because Time.time - _lastHoldLog < 0.5f (line 286)");
            }
            return;
        }
        _lastHoldLog = Time.time;
        Rigidbody animalBody = _animal.GetComponent<Rigidbody>();
        ModLog.Info("MobileCannonTow: " + name + " tilt held - roll " + roll.ToString("0") + " deg (world " + worldRoll.ToString("0") + ") (rate " + (rollRate * Mathf.Rad2Deg).ToString("0")
            + " deg/s), pitch " + pitch.ToString("0") + " (world " + worldPitch.ToString("0") + ") deg, spin " + spin.magnitude.ToString("0.0")
            + " rad/s, cannon " + Vector3.ProjectOnPlane(_body.linearVelocity, Vector3.up).magnitude.ToString("0.0")
            + " m/s, asksvin " + (animalBody != null ? Vector3.ProjectOnPlane(animalBody.linearVelocity, Vector3.up).magnitude.ToString("0.0") + " m/s turning " + _animalTurnRate.ToString("0") + " deg/s" : "?")
            + ", yaw to the animal " + Vector3.SignedAngle(Vector3.ProjectOnPlane(fwd, Vector3.up), Vector3.ProjectOnPlane(_animal.transform.forward, Vector3.up), Vector3.up).ToString("0")
            + " deg, joint force " + _joint.currentForce.magnitude.ToString("0") + " N, holds " + Holds);
    }

    // The slip between the cart and the animal: a relative speed beyond the
    // allowance is cut every FixedUpdate.
    internal int Slips { get; private set; }
    internal float MaxSlipSeen { get; private set; }

    private void LimitSlip()
    {
        Rigidbody animalBody = _animal.GetComponent<Rigidbody>();
        if (animalBody == null)
        {
            if (RuleLog.Due("MobileCannonTow.LimitSlip:nobody", 2.0))
            {
                ModLog.Every("MobileCannonTow.LimitSlip:nobody", 2.0, "MobileCannonTow.LimitSlip: returns because the Asksvin has no Rigidbody (ab == null)");
            }
            return;
        }
        // The difference is a full 3D velocity, so vertical slip counts as well.
        Vector3 diff = _body.linearVelocity - animalBody.linearVelocity;
        float mag = diff.magnitude;
        MaxSlipSeen = Mathf.Max(MaxSlipSeen, mag);
        float keep = AsksvinTowRules.SlipScale(mag, 10f);
        if (keep >= 1f)
        {
            if (RuleLog.Due("MobileCannonTow.LimitSlip:within", 2.0))
            {
                ModLog.Every("MobileCannonTow.LimitSlip:within", 2.0, string.Format("MobileCannonTow.LimitSlip: returns because the relative speed {0:0.0} m/s is within {1} m/s (scale >= 1f)", mag, 10f));
            }
            return;
        }
        // The animal's velocity is kept, and the relative part keeps its direction but is scaled
        // by keep. For example, a cannon at 14 m/s and an animal at 2 m/s the same way, with keep
        // 0.5, leaves the cannon at 2 + 6 = 8 m/s.
        _body.linearVelocity = animalBody.linearVelocity + diff * keep;
        Slips++;
        if (ModLog.IsDue("MobileCannonTow.LimitSlip:cut", 0.5))
        {
            ModLog.Decision("mobile cannon slip", "cut", string.Format("relative {0:0.0} m/s -> {1:0.0} m/s, cannon {2:0.0} m/s, asksvin {3:0.0} m/s, cuts {4}", new object[] { mag, 10f, _body.linearVelocity.magnitude, animalBody.linearVelocity.magnitude, Slips }));
        }
    }

    // Who holds the cannon and who the animal right now, printed when it
    // changes.
    private void LogOwners()
    {
        long cannon = _nview.GetZDO().GetOwner();
        long animal = _animal != null && _animal.View != null && _animal.View.IsValid() ? _animal.View.GetZDO().GetOwner() : 0L;
        if (cannon == _lastCannonOwner && animal == _lastAnimalOwner)
        {
            if (RuleLog.Due("MobileCannonTow.LogOwners:303", 2.0))
            {
                ModLog.Every("MobileCannonTow.LogOwners:303", 2.0, "MobileCannonTow.LogOwners: returns because cannon == _lastCannonOwner && animal == _lastAnimalOwner (line 303)");
            }
            return;
        }
        ModLog.Info("MobileCannonTow: " + name + " owners - cannon " + _lastCannonOwner + " -> " + cannon + ", animal " + _lastAnimalOwner + " -> " + animal + " (me " + ZDOMan.GetSessionID() + ", joint " + (_joint != null) + ")");
        _lastCannonOwner = cannon;
        _lastAnimalOwner = animal;
    }

    // Owned, animal loaded: keep it by the harness, run the joint.
    private void OwnerTick()
    {
        if (_animal == null)
        {
            // -1 marks "animal present". Time.time is never negative, so the first missing frame
            // starts the clock.
            if (_lostSince < 0f)
            {
                _lostSince = Time.time;
            }
            // Ten seconds with no animal loaded - let go here too.
            if (Time.time - _lostSince > 10f)
            {
                // Ten seconds of grace lets an animal that unloads briefly come back without
                // losing the hitch.
                Unhitch("no Asksvin with this harness loaded for 10 s");
            }
            if (RuleLog.Due("MobileCannonTow.OwnerTick:317", 2.0))
            {
                ModLog.Every("MobileCannonTow.OwnerTick:317", 2.0, "MobileCannonTow.OwnerTick: returns (line 317)");
            }
            return;
        }
        _lostSince = -1f;
        if (!AsksvinTowRules.KeepsTowing(_animal.View != null && _animal.View.IsValid(), _animal.Animal == null || _animal.Animal.IsDead(), _animal.Harnessed))
        {
            Unhitch("animal dead or without harness");
            if (RuleLog.Due("MobileCannonTow.OwnerTick:323", 2.0))
            {
                ModLog.Every("MobileCannonTow.OwnerTick:323", 2.0, "MobileCannonTow.OwnerTick: returns (line 323)");
            }
            return;
        }

        long com = _animal.View.GetZDO().GetOwner();
        // Both owner arguments are this session, because OwnerTick only runs on the owner.
        if (AsksvinTowRules.OwnerMove(ZDOMan.GetSessionID(), ZDOMan.GetSessionID(), com) == "push")
        {
            // The joint is dropped before ownership is given away, and the method returns. This
            // client stops simulating the cannon from here.
            DropJoint();
            _nview.GetZDO().SetOwner(com);
            ModLog.Info("MobileCannonTow: " + name + " handed over to the animal's owner " + com);
            return;
        }

        if (_joint == null)
        {
            // The joint is built lazily, so it also comes back after an animal reloads or an
            // ownership change.
            MakeJoint();
        }

        // Follow the ground: the hook on the animal is dropped along the
        // slope (MobileCannonTowSlope.FollowGround).
        _hookDrop = MobileCannonTowSlope.FollowGround(_joint, _animal.transform, _hookDrop);

        if (_ring != null && ModLog.IsDue("tow-align-" + GetInstanceID(), 2.0))
        {
            ModLog.Every("tow-align-" + GetInstanceID(), 2.0,
                "MobileCannonTow: " + name + " " + _animal.AlignReport(_ring.position));
        }

        // Backwards towing: keep the cart straight behind the animal.
        Rigidbody body = GetComponent<Rigidbody>();
        if (_reverse == null || _reverse.gameObject != _animal.gameObject)
        {
            _reverse = _animal.GetComponent<AsksvinReverse>();
        }
        MobileCannonTowSlope.KeepStraightBacking(body, transform, _ring, _animal.transform, _reverse);

        if (body != null)
        {
            MaxSpeedSeen = Mathf.Max(MaxSpeedSeen, Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).magnitude);
        }
        Rigidbody ab = _animal.GetComponent<Rigidbody>();
        if (ab != null)
        {
            AnimalMaxSpeed = Mathf.Max(AnimalMaxSpeed, Vector3.ProjectOnPlane(ab.linearVelocity, Vector3.up).magnitude);
        }
    }

    // The hook point on the animal, dropped along the slope (_hookDrop) -
    // what the joint's connectedAnchor follows (MobileCannonTowSlope).
    internal Vector3 HookNow => MobileCannonTowSlope.HookAt(_hookDrop);

    // The joint from the tow ring to the animal's own Rigidbody.
    private void MakeJoint()
    {
        Rigidbody animalBody = _animal.GetComponent<Rigidbody>();
        if (animalBody == null || _ring == null)
        {
            if (RuleLog.Due("MobileCannonTow.MakeJoint:355", 2.0))
            {
                ModLog.Every("MobileCannonTow.MakeJoint:355", 2.0, "MobileCannonTow.MakeJoint: returns because animalBody == null || _ring == null (line 355)");
            }
            return;
        }

        _joint = gameObject.AddComponent<ConfigurableJoint>();
        // Auto-configure is off, so the hook stays where it is set and is not recomputed from the
        // current pose.
        _joint.autoConfigureConnectedAnchor = false;
        _joint.anchor = transform.InverseTransformPoint(_ring.position);
        _hookDrop = 0f;                              // level on the animal until the slope pulls it down
        _joint.connectedAnchor = HookNow;
        // The joint breaks at four times the cart's own break force, or at 40000 without a Vagon.
        // OnJointBreak then unhitches.
        _joint.breakForce = _vagon != null ? _vagon.m_breakForce * 4f : 40000f;
        _joint.xMotion = ConfigurableJointMotion.Limited;
        _joint.yMotion = ConfigurableJointMotion.Limited;
        // No slack is allowed along the joint's z. x and y get only the 0.001 m limit with the
        // spring below.
        _joint.zMotion = ConfigurableJointMotion.Locked;

        // A tight limit with the cart's own spring and damping, stiffened.
        _joint.linearLimit = new SoftJointLimit { limit = 0.001f };
        // With the defaults, the spring becomes 20000 and the damper 2000.
        _joint.linearLimitSpring = new SoftJointLimitSpring
        {
            spring = (_vagon != null ? _vagon.m_spring : 5000f) * 4f,
            damper = (_vagon != null ? _vagon.m_springDamping : 1000f) * 2f,
        };

        _joint.connectedBody = animalBody;

        // Cap the cart's spin while it is towed.
        Rigidbody cart = GetComponent<Rigidbody>();
        if (cart != null)
        {
            // The earlier cap is kept so DropJoint can restore it. A zero value means it was never
            // stored, and the cap is then left alone.
            _spinBefore = cart.maxAngularVelocity;
            // 3.5 rad/s is about 200 degrees per second.
            cart.maxAngularVelocity = 3.5f;
        }

        // The cart's weight counts against the animal.
        _massOn = _animal.Animal;
        if (_massOn != null)
        {
            // This is undone by DropJoint, which sets the extra mass back to 0.
            _massOn.SetExtraMass(ModSettings.MobileCannonTowExtraMass.Value);
        }

        ModLog.Info("MobileCannonTow: " + name + " joint to " + _animal.name + ", ring " + _joint.anchor.ToString("0.00") + ", hook " + _joint.connectedAnchor.ToString("0.00") + ", " + ClevisReport(_animal.transform));
    }

    private void DropJoint()
    {
        if (RuleLog.Due("MobileCannonTow.DropJoint", 2.0))
        {
            ModLog.Every("MobileCannonTow.DropJoint", 2.0, "MobileCannonTow.DropJoint()");
        }
        if (_joint != null)
        {
            Destroy(_joint);
        }
        _joint = null;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null && _spinBefore > 0f)
        {
            body.maxAngularVelocity = _spinBefore;
        }
        if (_massOn != null)
        {
            _massOn.SetExtraMass(0f);
        }
        _massOn = null;
    }

    private void OnDestroy()
    {
        // Only the joint, the spin cap and the extra mass are released here. The ZDO key stays, so
        // the hitch is rebuilt after a reload.
        DropJoint();
    }

    // The joint broke - let go, so it is not rebuilt every Update.
    private void OnJointBreak(float force)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("MobileCannonTow.OnJointBreak(force=" + RuleLog.Shown(force) + ")");
        }
        // Only the owner's joint can break, since no other client holds one.
        if (_joint == null || !IsValid || !_nview.IsOwner())
        {
            return;
        }
        // Unity destroys a broken joint itself, so it is only forgotten here. Unhitch then clears
        // the key, so OwnerTick does not build the joint again.
        _joint = null;
        if (_massOn != null)
        {
            _massOn.SetExtraMass(0f);
        }
        _massOn = null;
        Unhitch("the tow joint broke at " + force.ToString("0") + " N");
    }

    private float Speed()
    {
        if (RuleLog.Due("MobileCannonTow.Speed", 2.0))
        {
            ModLog.Every("MobileCannonTow.Speed", 2.0, "MobileCannonTow.Speed()");
        }
        Rigidbody body = GetComponent<Rigidbody>();
        float result = body != null ? body.linearVelocity.magnitude : 0f;
        if (RuleLog.Due("MobileCannonTow.Speed:405", 2.0))
        {
            ModLog.Every("MobileCannonTow.Speed:405", 2.0, string.Format("MobileCannonTow.Speed: returns {0} (line 405)", result));
        }
        return result;
    }
}
