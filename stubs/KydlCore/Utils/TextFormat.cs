// Replacement of the core library (KydlCore), written from the mod's calls: the core's small text
// helpers (the mod imports the namespace KydlCore.Utils but calls nothing in it).
using System.Globalization;
using UnityEngine;

namespace KydlCore.Utils
{
    internal static class TextFormat
    {
        /// <summary>"(x, y, z)" with one decimal, in the invariant culture.</summary>
        internal static string Show(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);
    }
}
