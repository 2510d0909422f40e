using System;
using KydlCore.Common;
using GunPowdered.Core;
using UnityEngine;

namespace GunPowdered.Integrations.Valheim
{
    // A Foundry or Furnace extension lit, for as long as a station that counts it is burning.
    //
    // The station is this prefab's own BatchStationExtension, and what burns is the model's child
    // part named 'fire': switching the part on is the visual, with a point light added the first
    // time it burns and a flicker while it burns.
    internal sealed class ExtensionFire : MonoBehaviour
    {
        // How often the station is asked, in seconds.
        private const float CheckSeconds = 1f;

        // The point light's range in metres and its base intensity.
        private const float LightRange = 3f;
        /// <summary>
        /// The flicker scales this between 0.75 and 1.25 times, i.e. 1.65 to 2.75.
        /// </summary>
        private const float LightIntensity = 2.2f;

        private string _station;
        private GameObject _fire;
        private Light _light;
        private bool _burning;
        /// <summary>
        /// Starts at 0, so the first Update asks the station straight away.
        /// </summary>
        private float _nextCheck;
        private float _seed;

        // The fire part's own scale, the base the flicker scales from.
        private Vector3 _fireScale = Vector3.one;

        private static readonly Color FireColour = new Color(1.0f, 0.55f, 0.18f);

        internal bool Burning { get { return _burning; } }
        internal bool FlamesShown { get { return _fire != null && _fire.activeSelf; } }
        internal float LightNow { get { return _light != null && _light.enabled ? _light.intensity : 0f; } }

        private void Start()
        {
            BatchStationExtension ext = GetComponent<BatchStationExtension>();
            // Read once here. Without a BatchStationExtension the station stays null and the fire
            // never lights.
            _station = ext != null ? ext.Station : null;
            _fire = FindFire(transform);
            // A per-instance offset into the noise, so neighbouring fires do not flicker in step.
            _seed = UnityEngine.Random.value * 100f;
            if (_fire != null)
            {
                // The prefab's scale is captured before the flicker first changes it. The flame
                // stays hidden until a station runs.
                _fireScale = _fire.transform.localScale;
                _fire.SetActive(false);
            }
            ModLog.Check("extension fire: model part 'fire' found on " + Utils.GetPrefabName(gameObject),
                         _fire != null ? 1 : 0, 1, 0, "parts");
            if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFire.Start(" + Utils.GetPrefabName(gameObject) + "): station " + _station + ", fire part " + (_fire != null)); }
        }

        // The model's flame part, found by name among all children, inactive ones too.
        private static GameObject FindFire(Transform root)
        {
            // Inactive children are included, so a flame part disabled in the prefab is still
            // found.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == "fire") { if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFire.FindFire: returns the 'fire' part"); } return all[i].gameObject; }
            }
            if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFire.FindFire: returns null (no 'fire' part)"); }
            return null;
        }

        private void Update()
        {
            // Valheim destroys stations and prefab instances at arbitrary frames.
            try
            {
                // A ghost also carries this component and is never lit.
                if (_fire == null || _station == null || Player.IsPlacementGhost(gameObject))
                {
                    if (RuleLog.Due("ExtensionFire.Update:none", 2.0)) { ModLog.Every("ExtensionFire.Update:none", 2.0, "ExtensionFire.Update: no fire part or a build ghost - returns"); }
                    return;
                }
                if (Time.time >= _nextCheck)
                {
                    // The station is asked only once per CheckSeconds; the flicker still runs
                    // every frame.
                    _nextCheck = Time.time + CheckSeconds;
                    SetBurning(BatchStation.AnyRunningNear(_station, transform.position, BatchStationExtension.Range));
                }
                if (_burning) { Flicker(); }
            }
            catch (NullReferenceException ex) { ModLog.Warn("ExtensionFire.Update: " + ex.GetType().FullName + ": " + ex.Message + " - the fire keeps its last state this frame\n" + ex.StackTrace); }
            catch (MissingReferenceException ex) { ModLog.Warn("ExtensionFire.Update: " + ex.GetType().FullName + ": " + ex.Message + " - the fire keeps its last state this frame\n" + ex.StackTrace); }
            catch (Exception ex) { ModLog.Warn("ExtensionFire.Update: " + ex.GetType().FullName + ": " + ex.Message + " - the fire keeps its last state this frame\n" + ex.StackTrace); }
        }

        private void SetBurning(bool burning)
        {
            // No change means no SetActive, no light toggle and no state log.
            if (burning == _burning)
            {
                if (RuleLog.Due("ExtensionFire.SetBurning:same", 2.0)) { ModLog.Every("ExtensionFire.SetBurning:same", 2.0, "ExtensionFire.SetBurning(" + burning + "): unchanged - returns"); }
                return;
            }
            _burning = burning;
            _fire.SetActive(burning);
            // The light is made at the first burn, then reused and only switched on and off.
            if (burning && _light == null) { _light = MakeLight(); }
            if (_light != null) { _light.enabled = burning; }
            ModLog.State("extension fire " + Utils.GetPrefabName(gameObject),
                         burning ? "out" : "burning", burning ? "burning" : "out",
                         (burning ? "a " : "no ") + _station + " within " + BatchStationExtension.Range + " m runs");
        }

        private Light MakeLight()
        {
            GameObject lightHost = new GameObject("fire_light");
            // Parented beside the flame, not under it, so the flicker's scaling of the flame does
            // not shift the light.
            lightHost.transform.SetParent(_fire.transform.parent, false);
            lightHost.transform.position = _fire.transform.position + Vector3.up * 0.25f;
            Light point = lightHost.AddComponent<Light>();
            point.type = LightType.Point;
            point.color = FireColour;
            point.range = LightRange;
            point.intensity = LightIntensity;
            point.shadows = LightShadows.None;
            if (RuleLog.IsOn()) { ModLog.Verbose("ExtensionFire.MakeLight: point light " + LightRange + " m, intensity " + LightIntensity); }
            return point;
        }

        // A flame pulse: one perlin phase, a sideways squash and a vertical stretch, and the light
        // breathing with the flame.
        private void Flicker()
        {
            // Perlin noise lies roughly within 0..1. At phase 0 the flame is 0.8 tall and the
            // light is 1.65; at phase 1 they are 1.2 and 2.75.
            float phase = Mathf.PerlinNoise(_seed, Time.time * 3.5f);
            _fire.transform.localScale = new Vector3(
                _fireScale.x * (0.95f + 0.1f * phase),
                _fireScale.y * (0.8f + 0.4f * phase),
                _fireScale.z);
            if (_light != null) { _light.intensity = LightIntensity * (0.75f + 0.5f * phase); }
            // Keyed per instance, so each burning fire logs at most every 30 s.
            ModLog.Every("extension-fire-" + gameObject.GetInstanceID(), 30.0,
                         "extension fire " + Utils.GetPrefabName(gameObject) + " burning, flicker "
                         + phase.ToString("0.00") + ", light " + (_light != null ? _light.intensity : 0f).ToString("0.00"));
        }
    }
}
