/*
 * Turns gunpowder making on and off, configures the mill that grinds it, and animates that mill.
 * GunpowderFeature registers the feature's items when it is constructed, and its Start and Stop
 * enable or disable them through a lifecycle tied to the EnableGunpowder setting. PowderMill
 * supplies BatchStation with one static configuration: ZDO keys, RPC names, the three input
 * prefabs, the output and lambdas that read batch sizes, yield and timing from settings.
 * PowderMillSpin checks the mill's grinding state on every frame and turns two named child
 * transforms while it runs.
 */
using System;
using BepInEx.Configuration;
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Integrations.Items;
using GunPowdered.Integrations.Valheim;
using KydlCore.Common;
using KydlCore.Core;
using GunPowdered.Features.Gunpowder.Domain;
using UnityEngine;

namespace GunPowdered.Features.Gunpowder.Infrastructure
{
    /// <summary>
    ///     Gunpowder, the mill that makes it and the pieces that upgrade the mill.
    /// </summary>
    internal sealed class GunpowderFeature : IFeature
    {
        internal const string FeatureId = "gunpowder";

        /// <summary>
        /// The lifecycle decides enablement by reading ModSettings.EnableGunpowder through this
        /// lambda, so the setting is read when asked, not when the feature is built.
        /// </summary>
        private readonly FeatureLifecycle _lifecycle = new FeatureLifecycle(FeatureId, () => ModSettings.EnableGunpowder);

        /// <summary>Registers the feature's items.</summary>
        internal GunpowderFeature()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("GunpowderFeature.GunpowderFeature()");
            // Registration happens in the constructor, so the five items are known before Start.
            // Start and Stop only flip their enabled state by feature id.
            ItemRegistry.Register(FeatureId,
                ItemCatalog.Gunpowder, ItemCatalog.PowderMill,
                ItemCatalog.MillGrindstone, ItemCatalog.MillSieve, ItemCatalog.MillOven);
        }

        public string Id
        {
            get { return _lifecycle.Id; }
        }

        public bool IsEnabled()
        {
            return _lifecycle.IsEnabled();
        }

        public bool Start()
        {
            return _lifecycle.Start(() => ItemRegistry.SetEnabled(FeatureId, true));
        }

        public bool Stop()
        {
            return _lifecycle.Stop(() => ItemRegistry.SetEnabled(FeatureId, false));
        }
    }

    /// <summary>
    ///     The mill that makes gunpowder. The station itself is BatchStation; this class gives its keys,
    ///     inputs, output, rate and timing.
    /// </summary>
    internal sealed class PowderMill : BatchStation
    {
        /// <summary>
        /// Static, so every mill shares one configuration. It is built on the first Config read and
        /// is never rebuilt afterwards.
        /// </summary>
        private static BatchStationConfig _settings;

        protected override BatchStationConfig Config
        {
            // Builds the configuration lazily on first access. Any name Build resolves then is
            // kept for all later mills.
            get { return _settings ?? (_settings = Build()); }
        }

        internal bool IsGrinding
        {
            get { return Running; }
        }

        private static BatchStationConfig Build()
        {
            // Unit, OutputPerUnit, MinutesAt and FeatureOn are lambdas that read ModSettings each
            // time they are called. Changed values therefore reach later calls, while the labels,
            // keys and names set here are fixed. With the defaults of 3 saltpeter, 1 charcoal and
            // 1 sulfur, Unit gives (3, 1, 1), and OutputPerUnit gives 5.
            BatchStationConfig settings = new BatchStationConfig
            {
                Label = "powder mill",
                HoverName = ItemCatalog.PowderMill.Name,
                StationKey = "GP_PowderMill",
                Spec = MillUpgradeRules.Spec,
                RunVerb = "Grinding",
                RunningMessage = "The gunpowder is being ground",

                KeyState = "gp_mill_state",
                KeyFirst = "gp_mill_saltpeter",
                KeySecond = "gp_mill_charcoal",
                KeyThird = "gp_mill_sulfur",
                KeyStart = "gp_mill_start",
                KeyMinutes = "gp_mill_minutes",
                KeyUnits = "gp_mill_units",
                KeyOut = "gp_mill_out",
                KeyReady = "gp_mill_ready",
                RpcAdd = "GP_MillAdd",
                RpcCollect = "GP_MillCollect",
                RpcCollected = "GP_MillCollected",

                InputPrefabs = new string[] { "GP_Saltpeter", "Coal", "SulfurStone" },
                InputSharedNames = new string[] { ItemCatalog.Saltpeter.Name, SharedName("Coal"), SharedName("SulfurStone") },
                HeldInputSharedName = null,
                OutputPrefab = "GP_Gunpowder",
                OutputName = ItemCatalog.Gunpowder.Name,
                Unit = () => new BatchAmounts(ModSettings.MillSaltpeter.Value, ModSettings.MillCharcoal.Value, ModSettings.MillSulfur.Value),
                OutputPerUnit = () => ModSettings.MillYield.Value,
                MinutesAt = step => MillUpgradeRules.Minutes(step, ModSettings.MillBaseMinutes.Value, ModSettings.MillMinutesPerStep.Value),
                FeatureOn = () => ModSettings.FeatureOn(ModSettings.EnableGunpowder),
            };
            ModLog.Verbose("PowderMill.Build: inputs " + string.Join(", ", settings.InputSharedNames) + " from " + string.Join(", ", settings.InputPrefabs));
            return settings;
        }

        /// <summary>Shared name the mill shows under a prefab; falls back to the prefab.</summary>
        private static string SharedName(string prefab)
        {
            // ObjectDB.instance can be null when the configuration is built. The item lookup is
            // then skipped and the prefab name is used, and that name stays in the cached
            // configuration.
            GameObject recipe = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = recipe != null ? recipe.GetComponent<ItemDrop>() : null;
            string name = item != null ? item.m_itemData.m_shared.m_name : prefab;
            // Logs 1 when the item was found and 0 when the fallback was used, so a missed lookup
            // shows up in the check log.
            ModLog.Check("powder mill: shared name of " + prefab + " found in ObjectDB", item != null ? 1 : 0, 1, 0, "items");
            return name;
        }

        protected override void ShowState(bool running, BatchAmounts held, int ready)
        {
            // Only logs the state, throttled by RuleLog.Due. Nothing is drawn or changed here.
            if (RuleLog.Due("PowderMill.ShowState", 2)) ModLog.Every("PowderMill.ShowState", 2, "PowderMill.ShowState(running=" + running + ", held=" + BatchStationRules.Text(held) + ", ready=" + ready + ")");
        }
    }

    /// <summary>
    ///     Turns the mill's arm and runner stones while the mill grinds.
    /// </summary>
    internal sealed class PowderMillSpin : MonoBehaviour
    {
        private const string ArmName = "mill_arm";
        private const string RunnersName = "mill_runners";

        private PowderMill _mill;
        private Transform _arm;
        private Transform _runners;

        private void Awake()
        {
            _mill = GetComponent<PowderMill>();
            // Both parts are looked up once in Awake. If either is absent, Update skips turning
            // that part and still turns the other.
            _arm = FindDeep(transform, ArmName);
            _runners = FindDeep(transform, RunnersName);
            if (RuleLog.IsOn()) ModLog.Verbose("PowderMillSpin.Awake: mill " + (_mill != null) + ", arm " + (_arm != null) + ", stones " + (_runners != null));
        }

        /// <summary>Depth-first search for a child with the given name.</summary>
        private static Transform FindDeep(Transform root, string name)
        {
            // Pre-order search: a child's whole subtree is searched before the next sibling. A
            // deep match under an earlier child therefore wins over a direct match on a later
            // child. The root itself is never compared.
            foreach (Transform child in root)
            {
                if (child.name == name)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("PowderMillSpin.FindDeep: returns " + name);
                    return child;
                }

                Transform hit = FindDeep(child, name);
                if (hit != null)
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("PowderMillSpin.FindDeep: returns " + name + " (deeper)");
                    return hit;
                }
            }

            if (RuleLog.IsOn()) ModLog.Verbose("PowderMillSpin.FindDeep: returns null for " + name);
            return null;
        }

        private void Update()
        {
            try
            {
                // Reads Running from the mill through IsGrinding on every frame. Turning stops on
                // the first frame after a batch ends.
                if (_mill == null || !_mill.IsGrinding)
                {
                    if (RuleLog.Due("PowderMillSpin.Update:idle", 2)) KydlCore.Common.ModLog.Every("PowderMillSpin.Update:idle", 2, "PowderMillSpin.Update: not grinding - returns");
                    return;
                }

                // The angle scales with frame time, so the speed does not depend on frame rate. At
                // 40 degrees a second and a 0.02 s frame, each part turns 0.8 degrees.
                float step = GunpowderRules.TurnDegreesPerSecond * Time.deltaTime;
                if (_arm != null) _arm.Rotate(0f, step, 0f, Space.Self);
                if (_runners != null) _runners.Rotate(0f, step, 0f, Space.Self);
                // The log key holds the instance id, so each mill has its own 30-step throttle.
                ModLog.Every("powder-mill-" + gameObject.GetInstanceID(), 30,
                    "powder mill turning at " + GunpowderRules.TurnDegreesPerSecond + " deg/s, arm " + (_arm != null) + ", stones " + (_runners != null));
            }
            catch (NullReferenceException e)
            {
                ModLog.Warn("PowderMillSpin.Update: " + e.GetType().FullName + ": " + e.Message + " - the arm does not turn this frame\n" + e.StackTrace);
            }
            catch (MissingReferenceException e)
            {
                ModLog.Warn("PowderMillSpin.Update: " + e.GetType().FullName + ": " + e.Message + " - the arm does not turn this frame\n" + e.StackTrace);
            }
            catch (Exception e)
            {
                ModLog.Warn("PowderMillSpin.Update: " + e.GetType().FullName + ": " + e.Message + " - the arm does not turn this frame\n" + e.StackTrace);
            }
        }
    }
}
