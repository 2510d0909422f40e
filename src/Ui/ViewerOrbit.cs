/*
 * Holds the camera state of an orbit viewer: yaw and pitch in degrees, a zoom factor, and a pan
 * offset measured in view heights. Each input method rejects NaN input, works out candidate values
 * with ViewerMath and the shared ViewerSettings, stores them, and returns true only when a value
 * moved by more than 1e-6. A caller can use that result to skip redrawing. The settings object is
 * kept by reference and read on every call, so later edits to it take effect immediately.
 */
namespace GunPowdered.Ui;

using System;

internal sealed class ViewerOrbit
{
    internal float Yaw { get; private set; }

    internal float Pitch { get; private set; }

    internal float Zoom { get; private set; }

    internal float PanX { get; private set; }

    internal float PanY { get; private set; }

    internal float PanZ { get; private set; }

    private readonly ViewerSettings _settings;

    private const float Tiny = 1e-6f;

    private readonly Action<string> _log;

    internal ViewerOrbit(ViewerSettings settings, Action<string> log = null)
    {
        // A null settings argument falls back to the default ViewerSettings, whose defaults
        // already lie inside their ranges.
        _settings = settings ?? new ViewerSettings();
        _log = log;
        Reset();
    }

    internal bool Reset()
    {
        float yaw = ViewerMath.WrapYaw(_settings.StartYaw);
        float pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);
        bool panned = PanX != 0 || PanY != 0 || PanZ != 0;

        // The change flag is computed before the fields are overwritten. Reset therefore returns
        // false when the view was already at its start pose.
        bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch) || Differs(Zoom, 1f) || panned;

        Yaw = yaw;
        Pitch = pitch;
        Zoom = 1f;
        PanX = 0;
        PanY = 0;
        PanZ = 0;
        Log("ViewerOrbit: reset to " + this + (changed ? "" : " (already there)"));
        return changed;
    }

    internal bool Pan(float dx, float dy, float frameHeightPx)
    {
        if (float.IsNaN(dx) || float.IsNaN(dy))
        {
            Log("ViewerOrbit: pan with NaN ignored");
            return false;
        }

        // Written as !(>= 1) so that NaN heights are rejected along with heights below 1 pixel.
        if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx))
        {
            Log("ViewerOrbit: pan ignored, frame height " + F(frameHeightPx) + " px is not usable");
            return false;
        }

        // Dividing by zoom makes panning finer as the view zooms in; zoom is floored at 0.01 to
        // avoid dividing by zero. For example, PanSpeed 1, a 420 px frame and zoom 2 give 1 / 840,
        // about 0.0012 view heights per pixel.
        float metresPerPixel = _settings.PanSpeed / (frameHeightPx * Math.Max(0.01f, Zoom));

        ViewerMath.CameraAxes(Yaw, Pitch, out float rightX, out float rightY, out float rightZ, out float upX, out float upY, out float upZ);

        float nx = PanX + (-rightX * dx + upX * dy) * metresPerPixel;
        float ny = PanY + (-rightY * dx + upY * dy) * metresPerPixel;
        float nz = PanZ + (-rightZ * dx + upZ * dy) * metresPerPixel;

        // The returned flag is only used for the log message below; the clamped values are applied
        // either way.
        bool limited = ViewerMath.ClampLength(ref nx, ref ny, ref nz, _settings.PanLimit);

        bool changed = Math.Abs(nx - PanX) > Tiny || Math.Abs(ny - PanY) > Tiny || Math.Abs(nz - PanZ) > Tiny;
        if (changed)
        {
            PanX = nx;
            PanY = ny;
            PanZ = nz;
            return changed;
        }

        // Logs only when the limit stopped all movement. A pan that moved a little before reaching
        // the limit returns true without logging.
        if (limited)
        {
            Log("ViewerOrbit: pan at the limit (" + F(_settings.PanLimit) + " view heights), view " + this);
        }
        return changed;
    }

    internal bool Drag(float dx, float dy)
    {
        if (float.IsNaN(dx) || float.IsNaN(dy))
        {
            Log("ViewerOrbit: drag with NaN ignored");
            return false;
        }

        // A positive dx lowers yaw. For example, RotateSpeed 0.4 and dx 10 give a 4 degree
        // decrease before wrapping. Pitch is clamped to the limit instead of wrapping.
        float yaw = ViewerMath.WrapYaw(Yaw - dx * _settings.RotateSpeed);
        float pitch = ViewerMath.ClampPitch(Pitch + dy * _settings.RotateSpeed, _settings.PitchLimit);

        bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch);
        Yaw = yaw;
        Pitch = pitch;
        return changed;
    }

    internal bool StepZoom(float steps)
    {
        float zoom = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);

        bool changed = Differs(zoom, Zoom);
        Log("ViewerOrbit: zoom " + F(Zoom) + " -> " + F(zoom) + " (" + F(steps) + " step(s), range " + F(_settings.ZoomMin) + ".."
            + F(_settings.ZoomMax) + ")" + (changed ? "" : " - at the limit"));
        Zoom = zoom;
        return changed;
    }

    /// <summary>
    /// Only the sign of deltaY is used: positive becomes one step of −1 and negative one step of
    /// +1, so a large wheel delta still zooms by a single step.
    /// </summary>
    internal bool Wheel(float deltaY)
    {
        if (deltaY == 0 || float.IsNaN(deltaY))
        {
            return false;
        }
        return StepZoom(deltaY > 0 ? -1f : 1f);
    }

    /// <summary>
    /// Written as a negated &lt;= so that a NaN on either side counts as different.
    /// </summary>
    private static bool Differs(float a, float b) => !(Math.Abs(a - b) <= Tiny);

    private static string F(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    public override string ToString() =>
        "yaw " + F(Yaw) + " deg, pitch " + F(Pitch) + " deg, zoom x" + F(Zoom) + ", pan (" + F(PanX) + ", " + F(PanY) + ", " + F(PanZ) + ") view heights";

    private void Log(string s)
    {
        if (_log != null) _log(s);
    }
}
