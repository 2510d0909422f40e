namespace GunPowdered.Features.Cannon.Domain
{
    /// <summary>What a cannon ball struck: the ground, something solid that takes damage, or
    /// something it can pass through (a creature or a tree).</summary>
    internal enum ImpactKind { Ground, Solid, Passable }

    /// <summary>What happens to the ball after it struck something.</summary>
    internal enum ImpactOutcome { Stop, StopWithDamage, PassThrough, PassThroughWeakened }
}
