namespace GunPowdered.Features.Musket.Domain
{
    /// <summary>The musket rig's current action, shared with other clients through the ZDO as an
    /// int. Hold is 0, the default when nothing was stored.</summary>
    internal enum MusketAction { Hold, Fire, Reload }
}
