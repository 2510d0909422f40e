// Replacement of the core library (KydlCore), written from the mod's calls: the small contracts a
// mod implements - a feature that can be switched on and off, a clock, and who owns an object.
namespace KydlCore.Core
{
    /// <summary>A switchable part of a mod, started and stopped by the mod's feature registry.</summary>
    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    /// <summary>Seconds of game time.</summary>
    public interface IClock
    {
        float Now { get; }
    }

    /// <summary>Whether this peer owns (may change) the thing a command acts on.</summary>
    public interface IOwnership
    {
        bool IsOwner { get; }
        long OwnerId { get; }
    }
}
