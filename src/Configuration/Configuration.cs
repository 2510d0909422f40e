/*
 * Builds BepInEx ConfigDescription objects that carry a description and a
 * ConfigurationManagerAttributes tag with a fixed Order, one helper for each end of the ordering.
 * When rule logging is on, each helper first writes a verbose trace line.
 */
using BepInEx.Configuration;

namespace GunPowdered.Configuration
{
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable, so a tag can leave the order unset; both helpers below always set it.
        /// </summary>
        public int? Order;
    }

    internal static class ConfigOrder
    {
        public const int FirstOrder = 1000;
        public const int LastOrder = -1000;

        public static ConfigDescription First(string description)
        {
            if (GunPowdered.Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("ConfigOrder.First(description=" + GunPowdered.Core.RuleLog.Shown(description) + ")");
            // Passes null for the acceptable values, so the entry gets no range or list check,
            // only the description and the ordering tag.
            return new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder });
        }

        public static ConfigDescription Last(string description)
        {
            if (GunPowdered.Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("ConfigOrder.Last(description=" + GunPowdered.Core.RuleLog.Shown(description) + ")");
            return new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder });
        }
    }
}
