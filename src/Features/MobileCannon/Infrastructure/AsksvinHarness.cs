/*
 * Keeps the harness state of one Asksvin in its ZDO and draws the bundled harness model on it
 * while a cannon tows. PutOn sends an RPC that only the owner acts on: it sets the harness flag
 * and, if none exists yet, a random non-zero tow key. WithKey lets the tow find an animal by that
 * key. Death or Drop clears the flag, tells MobileCannonTow and spawns the harness item. While the
 * cannon keeps calling ShowHitched, LateUpdate shows a copy of the model, skins it onto the
 * animal's bones once in FollowSaddle, and moves its hook bone onto the cannon's tow ring each
 * frame in FollowRing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GunPowdered.Bootstrap;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    /// <summary>
    /// Marks an Asksvin as a cannon harness animal. The harness state and the tow key are kept in the animal's ZDO, and the cannon
    /// finds its animal by that key. While the cannon tows, the bundled harness model is shown on the animal and skinned onto its
    /// saddle. When the animal dies, the harness is dropped next to it.
    /// </summary>
    internal sealed class AsksvinHarness : MonoBehaviour
    {
        internal const string AnimalPrefab = "Asksvin";
        /// <summary>
        /// ZDO bool that every client reads through Harnessed; only RPC_On and Drop write it.
        /// </summary>
        internal const string KeyHarness = "gp_harness";
        /// <summary>
        /// ZDO long holding the tow key; 0 means no key, and WithKey never matches 0.
        /// </summary>
        internal const string KeyTowKey = "gp_tow_key";

        /// <summary>
        /// The same name is registered in Awake and invoked by PutOn; the two must match.
        /// </summary>
        private const string RpcOn = "GP_HarnessOn";
        private const string VisualName = "gp_harness_model";
        /// <summary>
        /// Child of the bundle model whose position becomes HookLocal.
        /// </summary>
        private const string HookName = "CannonHook";
        /// <summary>
        /// Static cache shared by all harnesses. It is filled on the first read of HookLocal and
        /// never refreshed, so if the bundle is not loaded at that moment, the fallback stays for
        /// the rest of the session.
        /// </summary>
        private static Vector3? _hook;

        private ZNetView _nview;
        private Character _character;
        private GameObject _visual;
        /// <summary>
        /// Time.time until which the model is shown; each ShowHitched pushes it half a second
        /// ahead.
        /// </summary>
        private float _shownUntil;
        // The saddle skin the harness model follows: its bones drive the skinned harness meshes
        private SkinnedMeshRenderer _saddle;
        /// <summary>
        /// Scratch mesh that TailReport reuses for BakeMesh; it is created on first use.
        /// </summary>
        private Mesh _baked;
        /// <summary>
        /// Set before the search, so FollowSaddle runs once per component even when no saddle is
        /// found.
        /// </summary>
        private bool _saddleSearched;
        internal const string SaddleBone = "Bone.019";   // the animal's bone in the saddle seat
        /// <summary>
        /// Blend z used when the model lacks anchors or its anchors are too close; the spread of
        /// 1.55 m passes the 0.2 m check in FollowSaddle.
        /// </summary>
        private const float FrontFallback = -1f, RearFallback = -2.55f;
        private const float HookRingRadius = 0.07f;   // the tow ring's radius
        private float _front, _rear;                    // the weight blend along the animal's z: the saddle bone ahead of _front, the hook and drop bones behind _rear
        private Transform _hookBone, _towRing, _dropBone; // the tow hook as a bone of the harness, the cannon's tow ring while hitched, and the drop point that follows the hook's offset
        private readonly List<KeyValuePair<SkinnedMeshRenderer, int>> _tails = new List<KeyValuePair<SkinnedMeshRenderer, int>>();   // the skinned harness meshes + the index of their rearmost vertex
        /// <summary>
        /// Index into _saddle.bones; stays -1 until FollowSaddle finds a saddle skin, and the
        /// reports test for that.
        /// </summary>
        private int _saddleBone = -1;
        /// <summary>
        /// Starts far in the past, so the first FollowRing call logs at once (Time.time + 99 is at
        /// least 10).
        /// </summary>
        private float _ringLogAt = -99f;

        /// <summary>
        /// Read live from the ZDO, so non-owners see the owner's state; false when the view is
        /// missing or invalid.
        /// </summary>
        internal bool Harnessed => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(KeyHarness);

        /// <summary>
        /// 0 when the view is missing or invalid, or when no key has been written.
        /// </summary>
        internal long TowKey => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(KeyTowKey) : 0L;

        internal Character Animal => _character;
        internal ZNetView View => _nview;

        /// <summary>The point the tow hook rests at, in the animal's local space (the model's CannonHook, or the fixed fallback).</summary>
        internal static Vector3 HookLocal
        {
            get
            {
                // Computed once and then served from the static cache.
                if (!_hook.HasValue)
                {
                    Transform m = Model();
                    Transform h = m != null ? Find(m, HookName) : null;
                    // The hook point is taken relative to the prefab model's own transform, on the
                    // asset itself rather than on an instance.
                    _hook = h != null ? m.InverseTransformPoint(h.position) : HookFallback;
                    ModLog.Verbose("AsksvinHarness: tow hook at " + _hook.Value.ToString("0.000") + (h != null ? " (CannonHook of the bundle model)" : " (fallback)"));
                }
                return _hook.Value;
            }
        }

        private void Awake()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AsksvinHarness.Awake()");
            }
            // Either component may be missing; later code checks _character, and Harnessed and
            // TowKey check _nview.
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            if (_nview != null && _nview.IsValid())
            {
                // Registered only for a valid view; on an invalid one, PutOn's RPC has no handler
                // here.
                _nview.Register(RpcOn, new Action<long>(RPC_On));
            }
            if (_character != null)
            {
                // Appends OnDeath to m_onDeath and keeps the handlers already there.
                _character.m_onDeath = (Action)Delegate.Combine(_character.m_onDeath, new Action(OnDeath));
            }
        }

        // The item calls it: put the harness on
        internal void PutOn()
        {
            // The ZDO is written inside RPC_On, which acts only on the owner, so the item's user
            // need not own the animal.
            _nview.InvokeRPC(RpcOn);
        }

        private void RPC_On(long sender)
        {
            // Non-owners return without writing. A second PutOn on a harnessed animal changes
            // nothing, so the key stays the same.
            if (!_nview.IsOwner() || Harnessed)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose("AsksvinHarness.RPC_On: returns because !_nview.IsOwner() || Harnessed (line 68)");
                }
                return;
            }
            _nview.GetZDO().Set(KeyHarness, true);
            // An existing key is kept. Drop never clears it, so an animal harnessed again gets
            // back its earlier key.
            if (TowKey == 0L)
            {
                _nview.GetZDO().Set(KeyTowKey, NewKey());
            }
            ModLog.Info("AsksvinHarness: harness on " + name + ", tow key " + TowKey);
        }

        /// <summary>Takes the harness off, tells the tow its animal is gone and drops the harness item at the animal.</summary>
        internal bool Drop()
        {
            // Returning false here means a second Drop, for example on death after the saddle came
            // off, spawns no second item.
            if (!Harnessed)
            {
                if (RuleLog.Due("AsksvinHarness.Drop:77", 2.0))
                {
                    ModLog.Every("AsksvinHarness.Drop:77", 2.0, "AsksvinHarness.Drop: returns false because !Harnessed (line 77)");
                }
                return false;
            }
            // Only the flag is cleared; the tow key stays in the ZDO.
            _nview.GetZDO().Set(KeyHarness, false);
            // The reason text depends on whether the character is dead at this moment.
            MobileCannonTow.AnimalGone(TowKey, _character != null && _character.IsDead() ? "the towing Asksvin died" : "the harness came off with the saddle");
            // If ZNetScene or the prefab is missing, nothing spawns, but the harness is still off
            // and the method still returns true.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("GP_AsksvinHarness") : null;
            if (prefab != null)
            {
                // Spawned 1.2 m above the animal's origin with identity rotation.
                Instantiate(prefab, transform.position + Vector3.up * 1.2f, Quaternion.identity);
            }
            ModLog.Info("AsksvinHarness: harness dropped by " + name + (prefab == null ? " (no prefab, nothing spawned)" : ""));
            return true;
        }

        private static long NewKey()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AsksvinHarness.NewKey()");
            }
            long key = 0;
            while (key == 0)
            {
                // The first random int, widened and shifted, fills the high 32 bits. The cast to
                // uint keeps the second from sign-extending into them. For example, 1 and -1 give
                // 4294967296 XOR 4294967295 = 8589934591. The loop only rejects 0, since 0 means
                // no key.
                key = (long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32 ^ (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            }
            long val = key;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AsksvinHarness.NewKey: returns " + val + " (line 91)");
            }
            return val;
        }

        /// <summary>
        /// A linear scan over every character on each call, returning the first match. Only TowKey
        /// is compared, not Harnessed, so an animal whose harness came off still matches its old
        /// key.
        /// </summary>
        internal static AsksvinHarness WithKey(long key)
        {
            if (RuleLog.Due("AsksvinHarness.WithKey", 2.0))
            {
                ModLog.Every("AsksvinHarness.WithKey", 2.0, "AsksvinHarness.WithKey(key=" + RuleLog.Shown(key) + ")");
            }
            if (key == 0)
            {
                return null;
            }
            foreach (Character c in Character.GetAllCharacters())
            {
                AsksvinHarness h = c != null ? c.GetComponent<AsksvinHarness>() : null;
                if (h != null && h.TowKey == key)
                {
                    AsksvinHarness val = h;
                    if (RuleLog.Due("AsksvinHarness.WithKey:102", 2.0))
                    {
                        ModLog.Every("AsksvinHarness.WithKey:102", 2.0, "AsksvinHarness.WithKey: returns " + val + " because h != null && h.TowKey == key (line 102)");
                    }
                    return val;
                }
            }
            if (RuleLog.Due("AsksvinHarness.WithKey:104", 2.0))
            {
                ModLog.Every("AsksvinHarness.WithKey:104", 2.0, "AsksvinHarness.WithKey: returns null (line 104)");
            }
            return null;
        }

        private void OnDeath()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Verbose("AsksvinHarness.OnDeath()");
            }
            // Only the owner drops, so one client spawns the item and clears the flag.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                Drop();
            }
        }

        /// <summary>The cannon shows the harness model while it is hitched, passing its tow ring for the hook bone to follow.</summary>
        internal void ShowHitched(Transform ring)
        {
            // The cannon has to call this at least every half second, or LateUpdate hides the
            // model. A null ring puts the hook back at rest.
            _shownUntil = Time.time + 0.5f;
            _towRing = ring;
        }

        internal bool ModelShown => _visual != null && _visual.activeSelf;

        /// <summary>
        /// Runs after animation, so the hook and drop bones are set against the animal's posed root
        /// each frame.
        /// </summary>
        private void LateUpdate()
        {
            bool show = Time.time < _shownUntil;   // shown for half a second after the cannon's last ShowHitched
            // If MakeVisual returns null because the bundle is not loaded, this retries every
            // frame while shown.
            if (show && _visual == null)
            {
                _visual = MakeVisual();
            }
            // The visual is only deactivated, never destroyed, so the one-time skinning in
            // FollowSaddle is kept. _towRing is not cleared here.
            if (_visual != null && _visual.activeSelf != show)
            {
                _visual.SetActive(show);
            }
            if (show && _visual != null)
            {
                FollowSaddle();
                FollowRing();
            }
            if (show)
            {
                // Throttled per instance through its instance id, to one line every 10 s.
                ModLog.Every("asksvin-harness-" + GetInstanceID(), 10.0, "AsksvinHarness: " + name + " towing, harness model " + (_visual != null) + ", harnessed " + Harnessed);
            }
        }

        /// <summary>Puts the hook bone on the cannon's tow ring while hitched (the drop bone moves by the same offset), or back to the rest hook otherwise.</summary>
        private void FollowRing()
        {
            // _hookBone exists only once FollowSaddle has found a saddle skin.
            if (_hookBone == null)
            {
                if (RuleLog.Due("AsksvinHarness.FollowRing:155", 2.0))
                {
                    ModLog.Every("AsksvinHarness.FollowRing:155", 2.0, "AsksvinHarness.FollowRing: returns because _hookBone == null (line 155)");
                }
                return;
            }
            if (_towRing != null)
            {
                // The rotation comes from the ring's parent when it has one, otherwise from the
                // ring itself.
                _hookBone.SetPositionAndRotation(_towRing.position, (_towRing.parent != null ? _towRing.parent : _towRing).rotation);
                if (_dropBone != null)
                {
                    // The drop bone takes the animal's rotation, shifted by the ring's offset from
                    // the rest hook in world space. If the ring hangs 0.3 m below the rest hook,
                    // the drop bone sits 0.3 m below the animal's origin.
                    _dropBone.SetPositionAndRotation(transform.position + (_towRing.position - transform.TransformPoint(HookLocal)), transform.rotation);
                }
            }
            else
            {
                // With no ring, the hook goes back to the rest point and the drop bone back onto
                // the root.
                _hookBone.localPosition = HookLocal;
                _hookBone.localRotation = Quaternion.identity;
                if (_dropBone != null)
                {
                    _dropBone.localPosition = Vector3.zero;
                    _dropBone.localRotation = Quaternion.identity;
                }
            }
            // The info line below is written at most once every 10 s.
            if (Time.time - _ringLogAt < 10f)
            {
                if (RuleLog.Due("AsksvinHarness.FollowRing:168", 2.0))
                {
                    ModLog.Every("AsksvinHarness.FollowRing:168", 2.0, "AsksvinHarness.FollowRing: returns because Time.time - _ringLogAt < 10f (line 168)");
                }
                return;
            }
            _ringLogAt = Time.time;
            ModLog.Info("AsksvinHarness: " + name + " hook ring on the cannon's tow ring " + (_towRing != null) + ", " + (_hookBone.localPosition - HookLocal).magnitude.ToString("0.000") + " m from the rest hook (the joint's sag and swing, now shown by the chain), " + SkinReport());
        }

        /// <summary>What the saddle bone does to the trace anchors and what it would do to the hook ring.</summary>
        internal string SkinReport()
        {
            if (RuleLog.Due("AsksvinHarness.SkinReport", 2.0))
            {
                ModLog.Every("AsksvinHarness.SkinReport", 2.0, "AsksvinHarness.SkinReport()");
            }
            if (_saddle == null || _saddleBone < 0)
            {
                return "harness skin: no saddle bone";
            }
            // Bone localToWorld times bindpose times the saddle's worldToLocal maps a point in its
            // rest place to where the saddle bone's current pose would draw it.
            Matrix4x4 s = _saddle.bones[_saddleBone].localToWorldMatrix * _saddle.sharedMesh.bindposes[_saddleBone] * _saddle.transform.worldToLocalMatrix;
            Vector3 hook = transform.TransformPoint(HookLocal);
            // A point 1 m up at the front blend z, which stands for the trace anchors.
            Vector3 anchor = transform.TransformPoint(new Vector3(0f, 1f, _front));
            return "harness skin: saddle bone moves the trace anchors by " + (s.MultiplyPoint3x4(anchor) - anchor).magnitude.ToString("0.000") + " m, would have moved the hook ring by " + (s.MultiplyPoint3x4(hook) - hook).magnitude.ToString("0.000") + " m (the rear now stays on the root), blend z " + _front.ToString("0.00") + " .. " + _rear.ToString("0.00");
        }

        /// <summary>One line on where the ring, the hook and the spreader land, with the root's pitch and the saddle bone's pitch against the root, followed by the tail report.</summary>
        internal string AlignReport(Vector3 ring)
        {
            if (RuleLog.Due("AsksvinHarness.AlignReport", 2.0))
            {
                ModLog.Every("AsksvinHarness.AlignReport", 2.0, "AsksvinHarness.AlignReport(ring=" + RuleLog.Shown(ring) + ")");
            }
            Vector3 hook = transform.TransformPoint(HookLocal);
            Transform centre = _visual != null ? Find(_visual.transform, "SpreaderCentre") : null;
            // The early line is returned when there is no saddle bone or the visual has no
            // SpreaderCentre; this includes before the visual exists.
            if (_saddle == null || _saddleBone < 0 || centre == null)
            {
                string early = "align: ring " + ring.ToString("0.00") + ", hook " + hook.ToString("0.00") + " (ring - hook dy " + (ring.y - hook.y).ToString("0.00") + " m), no saddle bone / spreader yet";
                if (RuleLog.Due("AsksvinHarness.AlignReport:early", 2.0))
                {
                    ModLog.Every("AsksvinHarness.AlignReport:early", 2.0, "AsksvinHarness.AlignReport: no saddle bone or spreader - returns " + early);
                }
                return early;
            }
            Matrix4x4 s = _saddle.bones[_saddleBone].localToWorldMatrix * _saddle.sharedMesh.bindposes[_saddleBone] * _saddle.transform.worldToLocalMatrix;
            // Where the spreader would be drawn if it followed the saddle bone alone.
            Vector3 drawn = s.MultiplyPoint3x4(centre.position);
            // Pitch of the saddle bone against the root: the signed angle about the animal's right
            // axis between its forward and that forward carried by the saddle matrix, both
            // projected onto the plane normal to right.
            float pitch = Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, transform.right), Vector3.ProjectOnPlane(s.MultiplyVector(transform.forward), transform.right), transform.right);
            string flat = "align: ring " + ring.ToString("0.00") + ", hook " + hook.ToString("0.00") + ", spreader drawn " + drawn.ToString("0.00") + " (rest " + centre.position.ToString("0.00") + "); ring - spreader dy " + (ring.y - drawn.y).ToString("0.00") + " m, "
                        + "ring - hook dy " + (ring.y - hook.y).ToString("0.00") + " m, hook - spreader " + (hook - drawn).magnitude.ToString("0.00") + " m; root pitch " + Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), transform.forward, transform.right).ToString("0") + " deg, saddle-bone pitch against the root " + pitch.ToString("0") + " deg";
            string tails = flat + TailReport(ring);
            if (RuleLog.Due("AsksvinHarness.AlignReport:end", 2.0))
            {
                ModLog.Every("AsksvinHarness.AlignReport:end", 2.0, "AsksvinHarness.AlignReport: returns " + tails);
            }
            return tails;
        }

        /// <summary>Where the rearmost vertex of each skinned harness mesh is drawn now, against the ring.</summary>
        private string TailReport(Vector3 ring)
        {
            if (RuleLog.Due("AsksvinHarness.TailReport", 2.0))
            {
                ModLog.Every("AsksvinHarness.TailReport", 2.0, "AsksvinHarness.TailReport(ring=" + RuleLog.Shown(ring) + ")");
            }
            // Allocated once and reused for every bake.
            if (_baked == null)
            {
                _baked = new Mesh();
            }
            StringBuilder line = new StringBuilder();
            foreach (KeyValuePair<SkinnedMeshRenderer, int> t in _tails)
            {
                // Renderers destroyed since skinning are skipped.
                if (t.Key == null)
                {
                    if (RuleLog.Due("AsksvinHarness.TailReport:221", 2.0))
                    {
                        ModLog.Every("AsksvinHarness.TailReport:221", 2.0, "AsksvinHarness.TailReport: skips to the next item (continue) because t.Key == null (line 221)");
                    }
                    continue;
                }
                // With useScale true, the bake already carries the renderer's scale, so the matrix
                // below uses unit scale.
                t.Key.BakeMesh(_baked, true);
                Vector3[] v = _baked.vertices;
                // The stored index is skipped if the baked mesh has fewer vertices.
                if (t.Value >= v.Length)
                {
                    if (RuleLog.Due("AsksvinHarness.TailReport:224", 2.0))
                    {
                        ModLog.Every("AsksvinHarness.TailReport:224", 2.0, "AsksvinHarness.TailReport: skips to the next item (continue) because t.Value >= v.Length (line 224)");
                    }
                    continue;
                }
                Transform tf = t.Key.transform;
                // Takes the baked rearmost vertex into world space, using the renderer's position
                // and rotation only.
                Vector3 w = Matrix4x4.TRS(tf.position, tf.rotation, Vector3.one).MultiplyPoint3x4(v[t.Value]);
                line.Append("; " + tf.name + " tail drawn " + w.ToString("0.00") + " (ring - tail dy " + (ring.y - w.y).ToString("0.00") + " m, " + (ring - w).magnitude.ToString("0.00") + " m apart)");
            }
            string val = line.Length > 0 ? line.ToString() : "; no skinned harness meshes";
            if (RuleLog.Due("AsksvinHarness.TailReport:end", 2.0))
            {
                ModLog.Every("AsksvinHarness.TailReport:end", 2.0, "AsksvinHarness.TailReport: returns " + val);
            }
            return val;
        }

        /// <summary>Once per animal: turns the harness model's meshes into skinned meshes on the animal's bones, the saddle bone, the root, the hook bone and the drop bone.</summary>
        private void FollowSaddle()
        {
            if (_saddleSearched)
            {
                if (RuleLog.Due("AsksvinHarness.FollowSaddle:236", 2.0))
                {
                    ModLog.Every("AsksvinHarness.FollowSaddle:236", 2.0, "AsksvinHarness.FollowSaddle: returns because _saddleSearched (line 236)");
                }
                return;
            }
            _saddleSearched = true;
            // Of the children named Sadel that have a mesh and bones, the last one found is used.
            foreach (SkinnedMeshRenderer s in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (s.name == "Sadel" && s.sharedMesh != null && s.bones != null && s.bones.Length > 0)
                {
                    _saddle = s;
                }
            }
            // No hook or drop bone is made on this path, so FollowRing returns at once and the
            // model stays static under the root.
            if (_saddle == null)
            {
                ModLog.Info("AsksvinHarness: " + name + " no saddle skin found, the harness model stays on the root");
                return;
            }
            Transform[] bones = _saddle.bones;
            // Falls back to index 0 if no bone carries the SaddleBone name; if several do, the
            // last one wins.
            _saddleBone = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && bones[i].name == SaddleBone)
                {
                    _saddleBone = i;
                }
            }
            Transform anchorL = Find(_visual.transform, "TraceAnchorL"), spreader = Find(_visual.transform, "SpreaderCentre");
            // Blend z comes from where the model's anchors sit in the animal's local space at the
            // moment of skinning.
            _front = anchorL != null ? transform.InverseTransformPoint(anchorL.position).z : FrontFallback;
            _rear = spreader != null ? transform.InverseTransformPoint(spreader.position).z : RearFallback;
            // For example, an anchor z of -1.2 and a spreader z of -1.1 give -0.1, which is below
            // 0.2, so -1 and -2.55 are used.
            if (_front - _rear < 0.2f)
            {
                _front = FrontFallback; _rear = RearFallback;   // a degenerate blend falls back to the fixed one
            }
            // Hook and drop bones are new children of the animal, made once. The drop bone starts
            // at the animal's origin.
            GameObject hook = new GameObject("gp_hook_follow");
            _hookBone = hook.transform;
            _hookBone.SetParent(transform, false);
            _hookBone.localPosition = HookLocal;
            _hookBone.localRotation = Quaternion.identity;
            _dropBone = new GameObject("gp_drop_follow").transform;
            _dropBone.SetParent(transform, false);
            // The rear end of the hook ramp lies one ring radius ahead of the hook; with the
            // fallback hook, -3.5 + 0.07 = -3.43.
            float hookZ = HookLocal.z + HookRingRadius;
            // bone and bind are parallel lists, and one index addresses both.
            List<Transform> bone = new List<Transform>();
            List<Matrix4x4> bind = new List<Matrix4x4>();
            // The animal's skins: each harness vertex can take the weights of the nearest animal vertex
            SkinDonor donor = new SkinDonor();
            int donors = 0;
            string unreadable = "";
            foreach (SkinnedMeshRenderer h in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Skips the harness copy's own renderers, and animal skins that have no mesh or
                // bones.
                if (h == null || h.sharedMesh == null || h.bones == null || h.bones.Length == 0 || h.transform.IsChildOf(_visual.transform))
                {
                    if (RuleLog.Due("AsksvinHarness.FollowSaddle:266", 2.0))
                    {
                        ModLog.Every("AsksvinHarness.FollowSaddle:266", 2.0, "AsksvinHarness.FollowSaddle: skips to the next item (continue) because s == null || s.sharedMesh == null || s.bones == null || s.bones.Length == 0 || s.transform.IsChildOf(_visual.transform) (line 266)");
                    }
                    continue;
                }
                // Maps each renderer's bone slots to indexes in the merged list.
                int[] map = new int[h.bones.Length];
                Matrix4x4[] binds = h.sharedMesh.bindposes;
                for (int b = 0; b < h.bones.Length; b++)
                {
                    int k = bone.IndexOf(h.bones[b]);
                    if (k < 0 && h.bones[b] != null && b < binds.Length)   // a bone not yet in the set joins it with its own bind pose
                    {
                        bone.Add(h.bones[b]);
                        // The stored bind takes a world point in this skin's rest pose into the
                        // bone's space; later it is multiplied by the harness mesh's world matrix.
                        bind.Add(binds[b] * h.transform.worldToLocalMatrix);
                        k = bone.Count - 1;
                    }
                    // A null bone, or one without a bind pose, maps to merged index 0.
                    map[b] = Mathf.Max(0, k);
                }
                // A non-readable skin has already given its bones to the merged set, but gives no
                // vertices to the donor.
                if (!h.sharedMesh.isReadable)
                {
                    unreadable += h.name + " ";
                    if (RuleLog.Due("AsksvinHarness.FollowSaddle:275", 2.0))
                    {
                        ModLog.Every("AsksvinHarness.FollowSaddle:275", 2.0, "AsksvinHarness.FollowSaddle: skips to the next item (continue) because !s.sharedMesh.isReadable (line 275)");
                    }
                    continue;
                }
                donor.Add(h.sharedMesh.vertices, h.sharedMesh.boneWeights, map, h.transform.localToWorldMatrix);
                donors++;
            }
            // The donor file's bone names are matched against bones already merged from the
            // animal's skins; any name not found counts as missing and points at index 0.
            if (donors == 0 && DonorFile.Load())   // no readable animal skin at all: the weights come from the donor file
            {
                int[] map = new int[DonorFile.Bones.Length];
                int missing = 0;
                for (int i = 0; i < map.Length; i++)
                {
                    map[i] = -1;
                    for (int k = 0; k < bone.Count; k++)
                    {
                        if (bone[k] != null && bone[k].name == DonorFile.Bones[i])
                        {
                            map[i] = k;
                            if (RuleLog.Due("AsksvinHarness.FollowSaddle:287", 2.0))
                            {
                                ModLog.Every("AsksvinHarness.FollowSaddle:287", 2.0, "AsksvinHarness.FollowSaddle: leaves the loop / case (break) because boneList[k] != null && boneList[k].name == DonorFile.Bones[b] (line 287)");
                            }
                            break;
                        }
                    }
                    if (map[i] < 0)
                    {
                        missing++;
                        map[i] = 0;
                    }
                }
                // The donor points are in the animal's local space and go to world space through
                // the animal's matrix.
                donor.Add(DonorFile.Points, DonorFile.Weights, map, transform.localToWorldMatrix);
                // The points stay in the donor, but with donors at 0, Nearest is never consulted
                // below.
                donors = missing == 0 ? 1 : 0;   // an incomplete donor file is not used: the straps follow the saddle bone
                if (missing > 0)
                {
                    ModLog.Warn("AsksvinHarness: " + missing + " bones of the skin donor file are not on this Asksvin - the straps follow the saddle bone only");
                }
                else
                {
                    unreadable += "(donor file used) ";
                }
            }
            // The saddle bone joins the merged set if no skin brought it in.
            int saddleIndex = bone.IndexOf(bones[_saddleBone]);
            if (saddleIndex < 0)
            {
                bone.Add(bones[_saddleBone]);
                bind.Add(_saddle.sharedMesh.bindposes[_saddleBone] * _saddle.transform.worldToLocalMatrix);
                saddleIndex = bone.Count - 1;
            }
            // These three are appended after all animal bones, so their indexes are fixed here,
            // before the list becomes an array.
            int rootIndex = bone.Count, hookIndex = bone.Count + 1, dropIndex = bone.Count + 2;   // the harness mesh's own bones: the animal root, the hook and the drop point
            bone.Add(transform);
            bone.Add(_hookBone);
            bone.Add(_dropBone);
            Transform[] all = bone.ToArray();
            int skinned = 0, rigid = 0, reskinned = 0;
            float span = 0;
            foreach (MeshFilter mf in _visual.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh src = mf.sharedMesh;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                // Counted as rigid and left as a static mesh on the visual.
                if (src == null || mr == null || !src.isReadable)   // a non-readable mesh stays static on the harness
                {
                    rigid++;
                    if (RuleLog.Due("AsksvinHarness.FollowSaddle:309", 2.0))
                    {
                        ModLog.Every("AsksvinHarness.FollowSaddle:309", 2.0, "AsksvinHarness.FollowSaddle: skips to the next item (continue) because src == null || mr == null || !src.isReadable (line 309)");
                    }
                    continue;
                }
                // meshWorld places the mesh as it stands now. meshLocal gives each vertex's z
                // along the animal.
                Matrix4x4 meshWorld = mf.transform.localToWorldMatrix, meshLocal = transform.worldToLocalMatrix * meshWorld;
                // Object.Instantiate copies the mesh, so the bundle's shared asset keeps its own
                // vertices and weights.
                Mesh skin = UnityEngine.Object.Instantiate(src);
                skin.name = src.name + "_skinned";
                Vector3[] verts = skin.vertices;
                BoneWeight[] fresh = new BoneWeight[verts.Length];
                // The vertex with the lowest z along the animal is kept for TailReport.
                int nearest = 0; float zNear = float.MaxValue;   // the rearmost vertex, for the tail report
                for (int i = 0; i < verts.Length; i++)
                {
                    float z = meshLocal.MultiplyPoint3x4(verts[i]).z;
                    if (z < zNear)
                    {
                        zNear = z; nearest = i;
                    }
                    float w = AsksvinTowRules.SaddleWeight(z, _front, _rear);
                    // At zero or below, the vertex gets no saddle weight. It is split between the
                    // hook and drop bones with weights that sum to 1.
                    if (w <= 0)
                    {
                        float toHook = 1f - AsksvinTowRules.SaddleWeight(z, _rear, hookZ);   // behind the blend: split between the hook bone and the drop bone
                        fresh[i] = new BoneWeight { boneIndex0 = hookIndex, weight0 = toHook, boneIndex1 = dropIndex, weight1 = 1f - toHook };
                        if (RuleLog.Due("AsksvinHarness.FollowSaddle:327", 2.0))
                        {
                            ModLog.Every("AsksvinHarness.FollowSaddle:327", 2.0, "AsksvinHarness.FollowSaddle: skips to the next item (continue) (line 327)");
                        }
                        continue;
                    }
                    BoneWeight bw;
                    // Without donors, or with no nearest vertex found, the saddle bone takes the
                    // whole weight. span keeps the farthest donor distance for the log.
                    if (donors > 0 && donor.Nearest(meshWorld.MultiplyPoint3x4(verts[i]), out bw, out float dist))   // the weights of the nearest animal vertex, else the saddle bone alone
                    {
                        reskinned++;
                        span = Mathf.Max(span, dist);
                    }
                    else
                    {
                        bw = new BoneWeight { boneIndex0 = saddleIndex, weight0 = 1f };
                    }
                    // SkinDonor.Blend combines the chosen weights with w and the drop bone's
                    // index.
                    fresh[i] = SkinDonor.Blend(bw, w, dropIndex);
                }
                skin.boneWeights = fresh;
                // Every bind pose is multiplied by the mesh's current world matrix. The root, hook
                // and drop binds use their current matrices, so those three start with an identity
                // skin matrix and the mesh first appears where it already was.
                Matrix4x4[] binds = new Matrix4x4[all.Length];
                for (int i = 0; i < bind.Count; i++)
                {
                    binds[i] = bind[i] * meshWorld;
                }
                binds[rootIndex] = transform.worldToLocalMatrix * meshWorld;
                binds[hookIndex] = _hookBone.worldToLocalMatrix * meshWorld;
                binds[dropIndex] = _dropBone.worldToLocalMatrix * meshWorld;
                skin.bindposes = binds;
                Material[] mats = mr.sharedMaterials;
                GameObject host = mf.gameObject;
                // The removals are immediate rather than deferred, so the host has no static
                // renderer left when the skinned one is added.
                UnityEngine.Object.DestroyImmediate(mr);
                UnityEngine.Object.DestroyImmediate(mf);
                SkinnedMeshRenderer sm = host.AddComponent<SkinnedMeshRenderer>();   // the static mesh is replaced by the skinned one
                sm.sharedMesh = skin;
                sm.sharedMaterials = mats;
                sm.bones = all;
                sm.rootBone = transform;
                // Up to four bone influences per vertex.
                sm.quality = SkinQuality.Bone4;
                // Keeps the skin updating off screen; the hook bone can pull vertices far from the
                // mesh's first bounds.
                sm.updateWhenOffscreen = true;
                // Renderer and rearmost vertex index, for TailReport.
                _tails.Add(new KeyValuePair<SkinnedMeshRenderer, int>(sm, nearest));
                skinned++;
            }
            ModLog.Info("AsksvinHarness: " + name + " harness skinned: " + skinned + " meshes (" + rigid + " kept rigid), " + all.Length + " bones from " + donors + " animal skins" + (unreadable.Length > 0 ? " (not readable: " + unreadable.Trim() + ")" : "") + ", " + reskinned + " strap vertices took the weights of the nearest saddle/hide vertex (farthest " + span.ToString("0.000") + " m), fallback bone " + bones[_saddleBone].name + "; " + SkinReport());
        }

        /// <summary>A copy of the bundled harness model on the animal, without colliders and on the animal's layer.</summary>
        private GameObject MakeVisual()
        {
            if (RuleLog.Due("AsksvinHarness.MakeVisual", 2.0))
            {
                ModLog.Every("AsksvinHarness.MakeVisual", 2.0, "AsksvinHarness.MakeVisual()");
            }
            // Returns null while the bundle is not loaded; LateUpdate then tries again.
            Transform model = Model();
            if (model == null)
            {
                if (RuleLog.Due("AsksvinHarness.MakeVisual:365", 2.0))
                {
                    ModLog.Every("AsksvinHarness.MakeVisual:365", 2.0, "AsksvinHarness.MakeVisual: returns null because model == null (line 365)");
                }
                return null;
            }
            GameObject visual = Instantiate(model.gameObject, transform);
            visual.name = VisualName;
            // The copy takes the model's local pose from the prefab, with its scale forced to one.
            visual.transform.localPosition = model.localPosition;
            visual.transform.localRotation = model.localRotation;
            visual.transform.localScale = Vector3.one;
            foreach (Collider c in visual.GetComponentsInChildren<Collider>(true))
            {
                // Colliders are stripped from the copy.
                Destroy(c);
            }
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
            {
                // Every child takes the animal's layer.
                t.gameObject.layer = gameObject.layer;
            }
            if (RuleLog.Due("AsksvinHarness.MakeVisual:373", 2.0))
            {
                ModLog.Every("AsksvinHarness.MakeVisual:373", 2.0, "AsksvinHarness.MakeVisual: returns " + visual + " (line 373)");
            }
            return visual;
        }

        /// <summary>The "model" child of the bundled harness prefab, or null when the bundle is not loaded.</summary>
        private static Transform Model()
        {
            if (RuleLog.Due("AsksvinHarness.Model", 2.0))
            {
                ModLog.Every("AsksvinHarness.Model", 2.0, "AsksvinHarness.Model()");
            }
            // The asset is looked up in the bundle on every call; HookLocal caches its result,
            // MakeVisual does not.
            GameObject prefab = Plugin.Bundle != null ? Plugin.Bundle.LoadAsset<GameObject>("GP_AsksvinHarness") : null;
            // Only a direct child named model is found here.
            Transform model = prefab != null ? prefab.transform.Find("model") : null;
            if (RuleLog.Due("AsksvinHarness.Model:380", 2.0))
            {
                ModLog.Every("AsksvinHarness.Model:380", 2.0, "AsksvinHarness.Model: returns " + model + " (line 380)");
            }
            return model;
        }

        private static Transform Find(Transform root, string name)
        {
            if (RuleLog.Due("AsksvinHarness.Find", 2.0))
            {
                ModLog.Every("AsksvinHarness.Find", 2.0, "AsksvinHarness.Find(root=" + RuleLog.Shown(root) + ", name=" + RuleLog.Shown(name) + ")");
            }
            // Searches the root and every descendant, including inactive ones, and returns the
            // first name match in GetComponentsInChildren order.
            foreach (Transform c in root.GetComponentsInChildren<Transform>(true))
            {
                if (c.name == name)
                {
                    return c;
                }
            }
            if (RuleLog.Due("AsksvinHarness.Find:387", 2.0))
            {
                ModLog.Every("AsksvinHarness.Find:387", 2.0, "AsksvinHarness.Find: returns null (line 387)");
            }
            return null;
        }

        /// <summary>
        /// Used only when the model or its CannonHook is missing the first time HookLocal is read.
        /// </summary>
        private static readonly Vector3 HookFallback = new Vector3(0f, 0.395f, -3.5f);   // harness-local tow hook when the bundle model has no CannonHook
    }
}
