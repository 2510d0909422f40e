using GunPowdered.Core;
using GunPowdered.Ui;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.Unity
{
    /// <summary>
    /// Picks a free render layer for the viewer rig and builds the Unity-backed rig.
    /// </summary>
    internal static class ViewerScene
    {
        // The search runs from the top layer down to the lowest user layer.
        private const int FirstLayer = 31;
        /// <summary>
        /// Layers 24..31 are the top of Unity's 32 layers (0..31).
        /// </summary>
        private const int LastLayer = 24;

        /// <summary>The topmost layer without a name, else <see cref="FirstLayer"/>.</summary>
        private static int PickLayer()
        {
            // An unnamed layer counts as free. LayerToName gives an empty string for it.
            for (int i = FirstLayer; i >= LastLayer; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { if (RuleLog.Due("ViewerScene.PickLayer:33", 2f)) { ModLog.Every("ViewerScene.PickLayer:33", 2f, $"ViewerScene.PickLayer: returns {i} because string.IsNullOrEmpty(LayerMask.LayerToName(i)) (line 33)"); }
 return i; }

            ModLog.Warn($"ViewerScene: layers {LastLayer}..{FirstLayer} all have names in the game - using {FirstLayer} ('{LayerMask.LayerToName(FirstLayer)}'); the view may show other objects");
            // The fallback is used even though layer 31 has a name.
            return FirstLayer;
        }

        /// <summary>
        /// Builds a Unity-backed viewer rig on the picked layer and logs the main camera's setup.
        /// </summary>
        internal static IModelScene Make(System.Func<string, UnityEngine.GameObject> makeModel, ViewerSettings settings)
        {
            int layer = PickLayer();
            var main = Camera.main;
            // The bit test for layer 30 uses mask 1 << 30.
            bool seesLayer = main != null && (main.cullingMask & (1 << layer)) != 0;
            // Without a main camera, the distance is measured from the world origin.
            ModLog.Verbose($"ViewerScene: layer {layer} ('{LayerMask.LayerToName(layer)}'), main camera {(main != null ? $"'{main.name}' far clip {main.farClipPlane:0} m, sees the layer {seesLayer}, rendering path {main.actualRenderingPath}" : "none")} (the rig stands {Vector3.Distance(main != null ? main.transform.position : Vector3.zero, ModelViewerRig.Park):0} m away)");
            return new ModelViewerRig(makeModel, layer, settings, KydlCore.Ui.UiKit.Track,
                s => ModLog.Verbose(s), "GunPowdered_ViewerRig");
        }
    }
}
