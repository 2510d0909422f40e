namespace GunPowdered.Features.Cannon.Domain
{
    /// <summary>What the next tick of loading at the muzzle does.</summary>
    internal enum CannonLoadStep { Wait, Animate, StopFilled }
}
