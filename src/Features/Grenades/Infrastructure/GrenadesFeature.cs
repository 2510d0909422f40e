/*
 * Registers the spiked grenade with the item registry when constructed, then leaves switching to a
 * lifecycle gated by the grenade setting. Switching on enables the item and creates a throw-arc
 * view; switching off disables the item and destroys the view.
 */
using GunPowdered.Bootstrap;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Integrations.Items;
using KydlCore.Common;
using KydlCore.Core;
using UnityEngine;

namespace GunPowdered.Features.Grenades.Infrastructure
{
    internal sealed class GrenadesFeature : IFeature
    {
        internal const string FeatureId = "grenades";
        private ThrowArcView _view;
        private readonly FeatureLifecycle _lifecycle = new FeatureLifecycle(FeatureId, () => ModSettings.EnableGrenades);
        internal GrenadesFeature() { if (RuleLog.IsOn()) ModLog.Verbose("GrenadesFeature.GrenadesFeature()"); ItemRegistry.Register(FeatureId, ItemCatalog.SpikedGrenade); }
        public string Id => _lifecycle.Id;
        public bool IsEnabled() => _lifecycle.IsEnabled();
        public bool Start() => _lifecycle.Start(() => Switch(true));
        public bool Stop() => _lifecycle.Stop(() => Switch(false));
        private bool Switch(bool on)
        {
            bool items = ItemRegistry.SetEnabled(FeatureId, on);
            bool arc = ShowArc(on);
            ModLog.Verbose("GrenadesFeature: switched " + (on ? "on" : "off") + ", items " + items + ", arc view " + arc);
            // True only when both the item toggle and the arc view succeed.
            return items && arc;
        }
        private bool ShowArc(bool on)
        {
            // At most one view exists: a repeated start keeps the current view, and a repeated
            // stop finds none to destroy.
            if (on && _view == null) _view = ThrowArcView.Create();
            else if (!on && _view != null) { Object.Destroy(_view.gameObject); _view = null; }
            ModLog.Verbose("GrenadesFeature: arc view " + (on ? "made" : "removed"));
            // Success means the view's presence matches the requested state, so turning on when
            // Create gives null returns false.
            return on ? _view != null : _view == null;
        }
    }
}
