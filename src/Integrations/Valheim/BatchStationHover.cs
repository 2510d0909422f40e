using KydlCore.Common;
using GunPowdered.Core;
using TMPro;
using UnityEngine;

namespace GunPowdered.Integrations.Valheim
{
    // What a batch station says about itself in the hover, and that is all. All of it is a pure
    // function of the station's configuration, its own ZDO and the amounts handed in.
    internal static class BatchStationHover
    {
        // What the given upgrade step allows: the full batch at that step, its output and its
        // minutes.
        internal static string UpgradeLine(BatchStationConfig c, int step)
        {
            // The full batch at this upgrade step, not what the station holds now.
            BatchAmounts full = BatchStationRules.FullBatch(c.Spec, c.Unit(), step);
            // For step 2 of a MaxStep of 4, this reads "Upgrades 2/4: up to ...", followed by the
            // output and minutes at that same step.
            string text = string.Format("Upgrades {0}/{1}: up to {2} {3} + {4} {5} + {6} {7}",
                                        step, c.Spec.MaxStep,
                                        full.First, c.Spec.FirstName,
                                        full.Second, c.Spec.SecondName,
                                        full.Third, c.Spec.ThirdName)
                       + string.Format(" -> {0} {1}, {2} min",
                                       BatchStationRules.Output(BatchStationRules.UnitsPerBatch(c.Spec, step), c.OutputPerUnit()),
                                       c.OutputName, c.MinutesAt(step));
            // Throttled per station label, because the hover rebuilds this line every frame.
            if (RuleLog.IsOn()) { ModLog.Every("BatchStation.UpgradeLine:" + c.Label, 2.0, "BatchStationHover.UpgradeLine: returns " + text); }
            return text;
        }

        // What the station holds of each kind, against what one full batch holds, the kind names from
        // the station's own spec. A pure function of the three held amounts.
        internal static string Holds(BatchStationConfig c, BatchAmounts held, BatchAmounts full)
        {
            BatchStationSpec spec = c.Spec;
            string text = string.Format("{0} {1}/{2}, {3} {4}/{5}, {6} {7}/{8}",
                                        spec.FirstName, held.First, full.First,
                                        spec.SecondName, held.Second, full.Second,
                                        spec.ThirdName, held.Third, full.Third);
            if (RuleLog.IsOn()) { ModLog.Every("BatchStation.Holds:" + c.Label, 2.0, "BatchStationHover.Holds: returns " + text); }
            return text;
        }

        // The running batch, or what is missing, the minutes left rounded up to the next one.
        internal static string RunLine(BatchStationConfig c, ZDO zdo, bool running, BatchAmounts held, BatchAmounts unit)
        {
            string text;
            if (running)
            {
                // The start time is stored in milliseconds and divided by 1000 to compare with
                // ZNet seconds. An unset key reads as 0.
                long start = zdo.GetLong(c.KeyStart, 0L);
                // A ZDO without stored minutes falls back to the minutes at step 0.
                double left = BatchStationRules.SecondsLeft(
                    start / 1000.0, ZNet.instance.GetTimeSeconds(),
                    zdo.GetFloat(c.KeyMinutes, (float)c.MinutesAt(0)));
                // Rounded up, so 61 s left shows as 2 min and 30 s shows as 1 min.
                text = string.Format("{0} {1} {2} ({3} min left)",
                                     c.RunVerb, zdo.GetInt(c.KeyOut, 0), c.OutputName,
                                     Mathf.CeilToInt((float)(left / 60.0)));
            }
            else
            {
                string missing = BatchStationRules.Missing(c.Spec, held, unit);
                // An empty Missing string means nothing is short, so the station shows "Starting".
                text = missing.Length > 0 ? "Cannot start yet: " + missing : "Starting";
            }
            if (RuleLog.IsOn()) { ModLog.Every("BatchStation.RunLine:" + c.Label, 2.0, "BatchStationHover.RunLine(running " + running + "): returns " + text); }
            return text;
        }
    }
}
