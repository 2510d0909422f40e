namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    using System.Collections.Generic;
    using GunPowdered.Core;
    using KydlCore.Common;
    using UnityEngine;

    /// <summary>
    /// Keeps the drawn wheels in line with the physics wheels. Each drawn wheel keeps the
    /// mesh's own mounting rotation and adds the spin the matching <c>Rigidbody</c> has,
    /// so the wheel turns about its own axle rather than snapping to the cannon's body.
    /// </summary>
    internal sealed class MobileCannonWheels : MonoBehaviour
    {
        private const string WheelPrefix = "wheel_";
        /// <summary>
        /// Empty arrays let LateUpdate loop zero times when Start returns early.
        /// </summary>
        private Transform[] _shown = new Transform[0];
        private Rigidbody[] _physics = new Rigidbody[0];
        private Quaternion[] _offset = new Quaternion[0];
        private Quaternion[] _start = new Quaternion[0];

        /// <summary>
        /// How far the first wheel has turned since the wheels were linked, in degrees.
        /// </summary>
        internal float TurnedDegrees { get; private set; }

        /// <summary>
        /// Finds the drawn wheels under <c>gp_model</c> and pairs each one with its
        /// nearest physics wheel.
        /// </summary>
        private void Start() {
            Vagon vagon = GetComponent<Vagon>();
            Transform model = this.transform.Find("gp_model");
            if (vagon == null || model == null || vagon.m_wheels == null) {
                if (RuleLog.Due("MobileCannonWheels.Start:28", 2.0)) {
                    ModLog.Every("MobileCannonWheels.Start:28", 2.0, $"MobileCannonWheels.Start: returns because vagon == null || model == null || vagon.m_wheels == null (line 28)");
                }
                return;
            }

            List<Transform> candidates = new List<Transform>();
            foreach (Transform child in model) {
                // Tyre meshes are skipped so that only one drawn wheel per physics wheel is a
                // candidate. The name test is case-sensitive.
                if (child.name.StartsWith(WheelPrefix) && !child.name.EndsWith("_tyre")) {
                    candidates.Add(child);
                }
            }

            // Only as many wheels as both sides have are paired. Extra drawn or physics wheels
            // stay unlinked.
            int count = Mathf.Min(candidates.Count, vagon.m_wheels.Length);
            this._shown = new Transform[count];
            this._physics = new Rigidbody[count];
            this._offset = new Quaternion[count];
            this._start = new Quaternion[count];
            for (int i = 0; i < count; i++) {
                Rigidbody physics = vagon.m_wheels[i];
                // The list cannot be empty here. Count is at most the number of candidates, and
                // each pass removes one.
                Transform nearest = candidates[0];
                foreach (Transform candidate in candidates) {
                    float dist = (candidate.position - physics.position).sqrMagnitude;
                    float best = (nearest.position - physics.position).sqrMagnitude;
                    if (dist < best) {
                        nearest = candidate;
                    }
                }
                // Removing the match stops one drawn wheel being paired twice. Pairing is greedy
                // in physics-wheel order, so an early wheel can take a later wheel's better match.
                candidates.Remove(nearest);
                this._shown[i] = nearest;
                this._physics[i] = physics;
                // This is the mesh's mounting rotation relative to its physics wheel at link time.
                // Re-applying it each frame keeps the mesh on its own axle.
                this._offset[i] = Quaternion.Inverse(physics.transform.rotation) * nearest.rotation;
                // The local rotation is kept so the next frame can measure how far the wheel
                // turned.
                this._start[i] = physics.transform.localRotation;
            }
            ModLog.Verbose($"MobileCannonWheels: {count} wheel(s) linked on {this.name}");
        }

        /// <summary>Copies each physics wheel's spin onto its drawn partner.</summary>
        private void LateUpdate() {
            for (int i = 0; i < this._shown.Length; i++) {
                if (this._shown[i] == null || this._physics[i] == null) {
                    if (RuleLog.Due("MobileCannonWheels.LateUpdate:56", 2.0)) {
                        ModLog.Every("MobileCannonWheels.LateUpdate:56", 2.0, $"MobileCannonWheels.LateUpdate: skips to the next item (continue) because _shown[i] == null || _physics[i] == null (line 56)");
                    }
                    continue;
                }
                this._shown[i].rotation = this._physics[i].transform.rotation * this._offset[i];
                Quaternion now = this._physics[i].transform.localRotation;
                if (i == 0) {
                    // Quaternion.Angle is unsigned and at most 180, so rolling backwards also
                    // adds, and more than half a turn in one frame is undercounted.
                    this.TurnedDegrees += Quaternion.Angle(this._start[i], now);
                }
                // This is updated for every wheel, though only wheel 0 feeds TurnedDegrees.
                this._start[i] = now;
            }
            float turned = this.TurnedDegrees;
            if (this._shown.Length != 0) {
                ModLog.Every($"mobilecannon-wheels-{this.GetInstanceID()}", 5.0, $"{nameof(MobileCannonWheels)}: {this.name} wheels turned up to {turned:0} deg since linked");
            }
        }
    }
}
