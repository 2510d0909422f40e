/*
 * Holds the tuning values of the viewer. Each value has Min, Max and Default constants, and each
 * field starts at its default. The fields are plain and writable, so nothing is enforced until
 * Clamp runs. Clamp pulls every field into its range, replaces NaN or infinite values with the
 * default, then keeps StartPitch within plus or minus PitchLimit. It returns how many adjustments
 * it made and can log each one. ViewerOrbit reads these fields on every input.
 */
namespace GunPowdered.Ui;

using System;

internal sealed class ViewerSettings
{
    internal const float RotateSpeedMin = 0.05f;

    internal const float RotateSpeedMax = 2f;

    internal const float RotateSpeedDefault = 0.4f;

    internal const float ZoomStepMin = 1.02f;

    internal const float ZoomStepMax = 2f;

    internal const float ZoomStepDefault = 1.2f;

    internal const float ZoomMaxMin = 1f;

    internal const float ZoomMaxMax = 20f;

    internal const float ZoomMaxDefault = 8f;

    /// <summary>
    /// The ZoomMin range ends at 1 where the ZoomMax range begins, so after Clamp ZoomMin never
    /// exceeds ZoomMax, and the reset zoom of 1 always lies within the zoom range.
    /// </summary>
    internal const float ZoomMinMin = 0.2f;

    internal const float ZoomMinMax = 1f;

    internal const float ZoomMinDefault = 0.5f;

    internal const float PitchLimitMin = 0f;

    internal const float PitchLimitMax = 89f;

    internal const float PitchLimitDefault = 80f;

    internal const float FrameHeightMin = 200f;

    internal const float FrameHeightMax = 800f;

    internal const float FrameHeightDefault = 420f;

    internal const float MarginMin = 0f;

    internal const float MarginMax = 0.5f;

    internal const float MarginDefault = 0.08f;

    internal const float StartYawMin = -180f;

    internal const float StartYawMax = 180f;

    internal const float StartYawDefault = 20f;

    internal const float StartPitchMin = -89f;

    internal const float StartPitchMax = 89f;

    internal const float StartPitchDefault = 12f;

    internal const float PanSpeedMin = 0.2f;

    internal const float PanSpeedMax = 3f;

    internal const float PanSpeedDefault = 1f;

    internal const float PanLimitMin = 0f;

    internal const float PanLimitMax = 3f;

    internal const float PanLimitDefault = 0.8f;

    internal const float KeyLightMin = 0f;

    internal const float KeyLightMax = 2f;

    internal const float KeyLightDefault = 0.7f;

    internal const float FillLightMin = 0f;

    internal const float FillLightMax = 1.5f;

    internal const float FillLightDefault = 0.25f;

    internal const float AmbientMin = 0f;

    internal const float AmbientMax = 1f;

    internal const float AmbientDefault = 0.22f;

    /// <summary>
    /// These are mutable fields that callers may set freely. Out-of-range values stay in place
    /// until Clamp is called.
    /// </summary>
    internal float RotateSpeed = RotateSpeedDefault;

    internal float ZoomStep = ZoomStepDefault;

    internal float ZoomMax = ZoomMaxDefault;

    internal float ZoomMin = ZoomMinDefault;

    internal float PitchLimit = PitchLimitDefault;

    internal float FrameHeight = FrameHeightDefault;

    internal float Margin = MarginDefault;

    internal float StartYaw = StartYawDefault;

    internal float StartPitch = StartPitchDefault;

    internal float PanSpeed = PanSpeedDefault;

    internal float PanLimit = PanLimitDefault;

    internal float KeyLight = KeyLightDefault;

    internal float FillLight = FillLightDefault;

    internal float Ambient = AmbientDefault;

    /// <summary>
    /// Order matters here. Each field is clamped on its own first, and only then is StartPitch
    /// checked against the already clamped PitchLimit. One field can therefore be counted twice:
    /// StartPitch 100 with PitchLimit 80 becomes 89 in Fix (one change), then 80 in the cross check
    /// (a second change).
    /// </summary>
    internal int Clamp(Action<string> log = null)
    {
        int changed = 0;
        RotateSpeed = Fix("RotateSpeed", RotateSpeed, RotateSpeedMin, RotateSpeedMax, RotateSpeedDefault, ref changed, log);
        ZoomStep = Fix("ZoomStep", ZoomStep, ZoomStepMin, ZoomStepMax, ZoomStepDefault, ref changed, log);
        ZoomMax = Fix("ZoomMax", ZoomMax, ZoomMaxMin, ZoomMaxMax, ZoomMaxDefault, ref changed, log);
        ZoomMin = Fix("ZoomMin", ZoomMin, ZoomMinMin, ZoomMinMax, ZoomMinDefault, ref changed, log);
        PitchLimit = Fix("PitchLimit", PitchLimit, PitchLimitMin, PitchLimitMax, PitchLimitDefault, ref changed, log);
        FrameHeight = Fix("FrameHeight", FrameHeight, FrameHeightMin, FrameHeightMax, FrameHeightDefault, ref changed, log);
        Margin = Fix("Margin", Margin, MarginMin, MarginMax, MarginDefault, ref changed, log);
        StartYaw = Fix("StartYaw", StartYaw, StartYawMin, StartYawMax, StartYawDefault, ref changed, log);
        StartPitch = Fix("StartPitch", StartPitch, StartPitchMin, StartPitchMax, StartPitchDefault, ref changed, log);
        PanSpeed = Fix("PanSpeed", PanSpeed, PanSpeedMin, PanSpeedMax, PanSpeedDefault, ref changed, log);
        PanLimit = Fix("PanLimit", PanLimit, PanLimitMin, PanLimitMax, PanLimitDefault, ref changed, log);
        KeyLight = Fix("KeyLight", KeyLight, KeyLightMin, KeyLightMax, KeyLightDefault, ref changed, log);
        FillLight = Fix("FillLight", FillLight, FillLightMin, FillLightMax, FillLightDefault, ref changed, log);
        Ambient = Fix("Ambient", Ambient, AmbientMin, AmbientMax, AmbientDefault, ref changed, log);

        // Needed because the StartPitch range of −89..89 is wider than any PitchLimit below 89.
        // For example, PitchLimit 30 with StartPitch 45 passes Fix but is pulled to 30 here.
        if (StartPitch > PitchLimit || StartPitch < -PitchLimit)
        {
            float before = StartPitch;
            StartPitch = Math.Max(-PitchLimit, Math.Min(PitchLimit, StartPitch));
            changed++;
            if (log != null) log("ViewerSettings: StartPitch " + F(before) + " is outside PitchLimit " + F(PitchLimit) + ", using " + F(StartPitch));
        }

        if (log != null) log("ViewerSettings: " + this + " (" + changed + " value(s) put into range)");
        return changed;
    }

    /// <summary>
    /// NaN and infinite values go straight to the default; everything else is clamped to min..max.
    /// An input of NaN always counts as changed, because the difference with NaN fails the &lt;=
    /// test.
    /// </summary>
    private static float Fix(string name, float v, float min, float max, float def, ref int changed, Action<string> log)
    {
        float outV = float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(min, Math.Min(max, v));
        if (!(Math.Abs(outV - v) <= 1e-6f))
        {
            changed++;
            if (log != null) log("ViewerSettings: " + name + " " + F(v) + " is outside " + F(min) + ".." + F(max) + ", using " + F(outV));
        }
        return outV;
    }

    /// <summary>
    /// Formats with the invariant culture and at most three decimals, so log output uses a dot as
    /// the decimal separator on every locale.
    /// </summary>
    private static string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    public override string ToString() =>
        "rotate " + F(RotateSpeed) + " deg/px, zoom step x" + F(ZoomStep) + ", zoom " + F(ZoomMin) + ".." + F(ZoomMax)
        + ", pitch limit " + F(PitchLimit) + " deg, frame " + F(FrameHeight) + " px, margin " + F(Margin)
        + ", start yaw " + F(StartYaw) + " / pitch " + F(StartPitch) + " deg, pan speed x" + F(PanSpeed) + ", pan limit " + F(PanLimit)
        + " view heights, light key " + F(KeyLight) + " / fill " + F(FillLight) + " / ambient " + F(Ambient);
}
