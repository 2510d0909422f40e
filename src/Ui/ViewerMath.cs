namespace GunPowdered.Ui;

using System;

/// <summary>
/// Orbit maths for the item preview, free of Unity: angles in degrees, the camera turned by
/// pitch about its right axis and by yaw about the world's up axis.
/// </summary>
internal static class ViewerMath
{
    /// <summary>The yaw brought into -180..180; 540 gives 180, -190 gives 170.</summary>
    internal static float WrapYaw(float degrees)
    {
        float wrapped = degrees % 360f;
        if (wrapped > 180f) wrapped -= 360f;
        if (wrapped < -180f) wrapped += 360f;
        return wrapped;
    }

    /// <summary>The pitch held within plus and minus the limit.</summary>
    internal static float ClampPitch(float pitch, float limit)
    {
        return Math.Max(-limit, Math.Min(limit, pitch));
    }

    /// <summary>
    /// One step multiplies the zoom by zoomStep (closer), a negative step divides by it; the
    /// result stays within zoomMin..zoomMax.
    /// </summary>
    internal static float StepZoom(float zoom, float steps, float zoomStep, float zoomMin, float zoomMax)
    {
        float next = zoom * (float)Math.Pow(zoomStep, steps);
        return Math.Max(zoomMin, Math.Min(zoomMax, next));
    }

    /// <summary>The camera's right and up axes for a yaw and a pitch.</summary>
    internal static void CameraAxes(float yaw, float pitch, out float rightX, out float rightY, out float rightZ,
        out float upX, out float upY, out float upZ)
    {
        double y = yaw * Math.PI / 180.0, p = pitch * Math.PI / 180.0;
        rightX = (float)Math.Cos(y);
        rightY = 0f;
        rightZ = (float)-Math.Sin(y);
        upX = (float)(Math.Sin(p) * Math.Sin(y));
        upY = (float)Math.Cos(p);
        upZ = (float)(Math.Sin(p) * Math.Cos(y));
    }

    /// <summary>Shortens the vector to the limit when it is longer; returns whether it did.</summary>
    internal static bool ClampLength(ref float x, ref float y, ref float z, float limit)
    {
        double length = Math.Sqrt(x * x + y * y + z * z);
        if (!(length > limit)) return false;
        float scale = limit > 0f ? (float)(limit / length) : 0f;
        x *= scale;
        y *= scale;
        z *= scale;
        return true;
    }
}
