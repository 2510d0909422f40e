namespace GunPowdered.Core
{
    /// <summary>Identity of this build.</summary>
    internal static class Architecture
    {
        /// <summary>
        /// The build number as a plain integer, kept beside the text tag below.
        /// </summary>
        internal const int Version = 1;
        internal static readonly string Tag = "GunPowdered-KYDL-SPEC-V1";
    }
}
