namespace GunPowdered.Features.Sulfur.Domain
{
    /// <summary>Where sulfur comes from; it picks the drop chance and the amount range.</summary>
    internal enum SulfurSource { SulfurousMud, Writhan, Blob, Oozer }
}
