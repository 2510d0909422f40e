using GunPowdered.Bootstrap;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.Items;

/// <summary>
/// Swaps placeholder visuals on item objects for the models, colliders and child parts of the
/// bundle prefab whose asset name is the item id.
/// </summary>
internal static class BundleVisuals
{
    private const string ModelChild = "gp_model";
    private const string CollidersChild = "colliders";

    internal static bool Apply(string id, GameObject target)
    {
        GameObject bundled = Plugin.Bundle != null
            ? Plugin.Bundle.LoadAsset<GameObject>(id)
            : null;
        // The bundle prefab must have a child named "model". Without a bundle, that asset or that
        // child, Apply returns false and the target is left untouched.
        Transform model = bundled != null ? bundled.transform.Find("model") : null;
        if (target == null || model == null)
        {
            ModLog.Every("visual-missing-" + id, 600, "BundleVisuals: no bundle model for "
                + id + ", the placeholder look stays");
            return false;
        }

        // Model already present: the visual is in place.
        if (target.transform.Find(ModelChild) != null)
        {
            if (RuleLog.Due("BundleVisuals.Apply:29", 2))
            {
                ModLog.Every("BundleVisuals.Apply:29", 2, "BundleVisuals.Apply: returns true because target.transform.Find(ModelChild) != null (line 29)");
            }
            return true;
        }

        // Placeholder renderers, including those on inactive children, are hidden before the model
        // is copied in, so the copy's own renderers stay enabled.
        foreach (Renderer r in target.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false;
        }

        // Keep the trigger colliders, turn off the non-trigger body colliders.
        foreach (Collider c in target.GetComponentsInChildren<Collider>(true))
        {
            // This runs before any bundle colliders are added, so those stay enabled.
            if (!c.isTrigger) { c.enabled = false; }
        }

        // The copy is named ModelChild, and that name is what the early return above checks.
        // Renaming it would make every later call stack another model and more root colliders.
        GameObject copy = Object.Instantiate(model.gameObject, target.transform);
        copy.name = ModelChild;
        copy.transform.localPosition = model.localPosition;
        copy.transform.localRotation = model.localRotation;
        // Scale is forced to one here, while CopyChild keeps the source scale.
        copy.transform.localScale = Vector3.one;
        SetLayer(copy, target.layer);

        // The collider root carries the bundle's colliders.
        Transform col = bundled.transform.Find(CollidersChild);
        if (col != null)
        {
            GameObject colCopy = Object.Instantiate(col.gameObject, target.transform);
            colCopy.name = "gp_colliders";
            colCopy.transform.localPosition = col.localPosition;
            colCopy.transform.localRotation = col.localRotation;
            SetLayer(colCopy, target.layer);
        }

        // The bundle prefab root's own colliders.
        BoxCollider sourceBox = bundled.GetComponent<BoxCollider>();
        if (sourceBox != null)
        {
            // Only center and size are copied. The added collider keeps Unity's defaults
            // otherwise, so it is a non-trigger collider.
            BoxCollider added = target.AddComponent<BoxCollider>();
            added.center = sourceBox.center;
            added.size = sourceBox.size;
        }
        SphereCollider sourceSphere = bundled.GetComponent<SphereCollider>();
        if (sourceSphere != null)
        {
            SphereCollider added = target.AddComponent<SphereCollider>();
            added.center = sourceSphere.center;
            added.radius = sourceSphere.radius;
        }

        ModLog.Verbose("BundleVisuals: " + id + " now uses the bundle model, layer "
            + LayerMask.LayerToName(target.layer));
        return true;
    }

    /// <summary>copies one authored child of the bundle prefab into target
    /// and returns the copy; an existing copy named newName is returned as is</summary>
    internal static GameObject CopyChild(string id, GameObject target, string child, string newName)
    {
        GameObject bundled = Plugin.Bundle != null
            ? Plugin.Bundle.LoadAsset<GameObject>(id)
            : null;
        Transform source = bundled != null ? bundled.transform.Find(child) : null;
        if (target == null || source == null)
        {
            ModLog.Warn("BundleVisuals: no child '" + child + "' in the bundle prefab " + id);
            return null;
        }

        // A copy with this name is returned unchanged, so repeated calls add nothing and never
        // refresh it from the bundle.
        Transform existing = target.transform.Find(newName);
        if (existing != null)
        {
            GameObject found = existing.gameObject;
            if (RuleLog.IsOn())
            {
                ModLog.Verbose(string.Format("BundleVisuals.CopyChild: returns {0} because existing != null (line 86)", found));
            }
            return found;
        }

        GameObject copy = Object.Instantiate(source.gameObject, target.transform);
        copy.name = newName;
        copy.transform.localPosition = source.localPosition;
        copy.transform.localRotation = source.localRotation;
        copy.transform.localScale = source.localScale;
        // This mirrors the source's own active flag (activeSelf), not whether it is active in the
        // bundle hierarchy.
        copy.SetActive(source.gameObject.activeSelf);
        SetLayer(copy, target.layer);

        ModLog.Verbose("BundleVisuals: " + id + " got the bundle child " + child + " as "
            + newName + " at " + copy.transform.localPosition.ToString("0.000"));
        return copy;
    }

    /// <summary>the icon of an item id from the bundle, null when there is
    /// no bundle</summary>
    internal static Sprite Icon(string id)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("BundleVisuals.Icon(id=" + RuleLog.Shown(id) + ")");
        }
        if (Plugin.Bundle == null) { return null; }
        // LoadAsset gives null when the bundle holds no sprite by that name.
        return Plugin.Bundle.LoadAsset<Sprite>(IconName(id));
    }

    /// <summary>the icon name inside the bundle: the GP_ prefix comes off,
    /// the leaching vat yields LeachingStation</summary>
    internal static string IconName(string id)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("BundleVisuals.IconName(id=" + RuleLog.Shown(id) + ")");
        }
        // The special case is checked before stripping, since stripping would give "LeachingVat".
        // id must not be null, or StartsWith throws.
        if (id == "GP_LeachingVat") { return "LeachingStation"; }
        // For example, "GP_Foo" gives "Foo" and "Foo" stays "Foo". 3 is the length of "GP_".
        string result = id.StartsWith("GP_", System.StringComparison.Ordinal)
            ? id.Substring(3)
            : id;
        if (RuleLog.Due("BundleVisuals.IconName:110", 2))
        {
            ModLog.Every("BundleVisuals.IconName:110", 2, "BundleVisuals.IconName: returns " + result + " (line 110)");
        }
        return result;
    }

    private static void SetLayer(GameObject go, int layer)
    {
        if (RuleLog.Due("BundleVisuals.SetLayer", 2))
        {
            ModLog.Every("BundleVisuals.SetLayer", 2, "BundleVisuals.SetLayer(go=" + RuleLog.Shown(go) + ", layer=" + RuleLog.Shown(layer) + ")");
        }
        // The list includes the root itself and inactive children.
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layer;
        }
    }
}

/// <summary>
/// On an item that carries both its own model and the hand copy under
/// "attach", hides the hand copy once the item is a world instance, so the
/// item shows once.
/// </summary>
internal sealed class ItemGroundModel : MonoBehaviour
{
    internal static bool AddIfBoth(GameObject item)
    {
        // both the own model and the attach copy of the model must be there
        bool ok = item != null && item.transform.Find("gp_model") != null
            && item.transform.Find("attach/gp_model") != null;
        if (ok && item.GetComponent<ItemGroundModel>() == null)
        {
            item.AddComponent<ItemGroundModel>();
        }
        ModLog.Verbose("ItemGroundModel.AddIfBoth: "
            + (item != null ? item.name : "null") + " - own model and hand copy "
            + ok + " - returns " + ok);
        return ok;
    }

    private void Awake()
    {
        // as a prefab or a ghost (ZDO null) the hand copy stays
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || view.GetZDO() == null)
        {
            ModLog.Verbose("ItemGroundModel.Awake: " + name + " is not a world instance (prefab or ghost) - the hand copy stays - returns");
            return;
        }
        // one mesh in the world: the hand copy's renderers are hidden
        Transform own = transform.Find("attach/gp_model");
        int hidden = 0;
        if (own != null)
        {
            foreach (Renderer r in own.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
                hidden++;
            }
        }
        ModLog.Verbose("ItemGroundModel.Awake: " + name + " in the world - " + hidden
            + " hand-copy renderer(s) hidden, the item shows once - returns");
    }
}
