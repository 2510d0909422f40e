using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

// A dev aid: attached to a creature, it tracks and logs the highest horizontal speed its rigidbody reaches.
internal sealed class AsksvinSpeedProbe : MonoBehaviour
{
    internal float Top;

    Rigidbody _body;

    void Awake() => _body = GetComponent<Rigidbody>();

    void FixedUpdate()
    {
        // Drops the vertical part so falls and jumps never count. Top only ever grows and never
        // resets.
        if (_body != null) Top = Mathf.Max(Top, Vector3.ProjectOnPlane(_body.linearVelocity, Vector3.up).magnitude);

        ModLog.Every("asksvin-probe-" + GetInstanceID(), 10, $"AsksvinSpeedProbe: top {Top:0.0} m/s");
    }
}
