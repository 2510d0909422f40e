using System;
using GunPowdered.Ui;
using UnityEngine;

namespace GunPowdered.Integrations.Unity
{
    /// <summary>
    /// The Unity side of the item preview: a camera and two lights on a private layer, standing
    /// far from the world at <see cref="Park"/>, rendering into a texture of the frame's height.
    /// Every object it makes is handed to <c>track</c>, so the UI that owns it can clean up.
    /// </summary>
    internal sealed class ModelViewerRig : IModelScene
    {
        /// <summary>Where the rig stands: far below the world, where nothing else is.</summary>
        internal static readonly Vector3 Park = new Vector3(0f, -5000f, 0f);

        private readonly GameObject _root;

        internal ModelViewerRig(Func<string, GameObject> makeModel, int layer, ViewerSettings settings,
            Action<UnityEngine.Object> track, Action<string> log, string name)
        {
            _root = new GameObject(name);
            _root.transform.position = Park;
            _root.layer = layer;

            var cam = new GameObject(name + "_camera").AddComponent<Camera>();
            cam.gameObject.layer = layer;
            cam.transform.SetParent(_root.transform, false);
            cam.cullingMask = 1 << layer;
            int height = Mathf.RoundToInt(settings.FrameHeight);
            cam.targetTexture = new RenderTexture(height, height, 16);

            Light key = AddLight(name + "_key", layer, settings.KeyLight, new Vector3(50f, -30f, 0f));
            Light fill = AddLight(name + "_fill", layer, settings.FillLight, new Vector3(20f, 150f, 0f));
            track(_root);
            track(cam.targetTexture);
            log("ModelViewerRig: " + name + " on layer " + layer + " at " + Park.ToString("0") + ", frame " + height + " px, lights " + key.intensity.ToString("0.##") + " / " + fill.intensity.ToString("0.##"));
        }

        private Light AddLight(string name, int layer, float intensity, Vector3 euler)
        {
            var light = new GameObject(name).AddComponent<Light>();
            light.gameObject.layer = layer;
            light.transform.SetParent(_root.transform, false);
            light.transform.localRotation = Quaternion.Euler(euler);
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.cullingMask = 1 << layer;
            return light;
        }
    }
}
