using System;
using System.Collections.Generic;
using GunPowdered.Core;

namespace GunPowdered.Features.Guano.Domain
{
    /// <summary>
    /// Orders spots so that a scan which stops early still touches every floor.
    /// </summary>
    internal static class GuanoSpreadRules
    {
        // Spots lower than the next one down by more than this are other floors.
        internal const double FloorGap = 5.0;

        // Which spot comes first, when only some of them can be worked. Each
        // floor keeps its own shuffled order, floors are time sliced: one spot
        // of each floor in turn. This way a large scan that stops early still
        // spreads over every level instead of finishing a single floor, and the
        // result does not depend on the order the game returned the spots in.
        internal static int[] FloorOrder(IList<double> heights, Func<double> next01)
        {
            if (RuleLog.IsOn())
                RuleLog.Verbose("GuanoSpreadRules.FloorOrder(heights=" + RuleLog.Shown(heights == null ? 0 : heights.Count) + " spot(s))");
            // Null and empty input both give an empty order, and next01 is never called.
            if (heights == null || heights.Count == 0)
            {
                if (RuleLog.IsOn())
                    RuleLog.Verbose("GuanoSpreadRules.FloorOrder: no spots - returns an empty order");
                return new int[0];
            }

            var floors = Floors(heights);
            foreach (var floor in floors)
                Shuffle(floor, next01);

            var order = new List<int>(heights.Count);
            // Each slice takes at most one spot from each floor, lowest floor first, until every
            // index is used. Floors of 3 and 1 spots give a0, b0, a1, a2.
            for (int slice = 0; order.Count < heights.Count; slice++)
                foreach (var floor in floors)
                    if (slice < floor.Count) order.Add(floor[slice]);
            if (RuleLog.IsOn())
                RuleLog.Verbose("GuanoSpreadRules.FloorOrder: " + floors.Count + " floor(s) - returns "
                    + order.Count + " index(es)");
            return order.ToArray();
        }

        // The floors, lowest first.
        internal static List<List<int>> Floors(IList<double> heights)
        {
            if (RuleLog.IsOn())
                RuleLog.Verbose("GuanoSpreadRules.Floors(" + RuleLog.Shown(heights == null ? 0 : heights.Count) + " spot(s))");
            var floors = new List<List<int>>();
            if (heights == null || heights.Count == 0)
            {
                if (RuleLog.IsOn())
                    RuleLog.Verbose("GuanoSpreadRules.Floors: no spots - returns none");
                return floors;
            }

            var order = new List<int>(heights.Count);
            for (int i = 0; i < heights.Count; i++) order.Add(i);
            // The index breaks ties because List.Sort is not stable. Equal heights therefore
            // always keep their input order, so the result depends only on next01.
            order.Sort((a, b) => { int cmp = heights[a].CompareTo(heights[b]); return cmp != 0 ? cmp : a.CompareTo(b); });

            double previous = double.NegativeInfinity;
            foreach (int index in order)
            {
                // The gap is measured from the previous spot, not from the floor's lowest one.
                // Heights 0, 4, 8, 20 give floors {0, 4, 8} and {20}. A gap of exactly 5 stays on
                // the same floor.
                if (floors.Count == 0 || heights[index] - previous > FloorGap)
                    floors.Add(new List<int>());
                floors[floors.Count - 1].Add(index);
                previous = heights[index];
            }
            if (RuleLog.IsOn())
                RuleLog.Verbose("GuanoSpreadRules.Floors: returns " + floors.Count + " floor(s)");
            return floors;
        }

        private static void Shuffle(List<int> list, Func<double> next01)
        {
            if (RuleLog.IsOn())
                RuleLog.Verbose("GuanoSpreadRules.Shuffle(" + list.Count + " item(s))");
            // Fisher-Yates shuffle with j in 0..i inclusive. It calls next01 Count - 1 times, so a
            // floor of one spot calls it never.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Roll.IntInclusive(0, i, next01());
                int t = list[i]; list[i] = list[j]; list[j] = t;
            }
            if (RuleLog.IsOn())
                RuleLog.Verbose("GuanoSpreadRules.Shuffle: returns");
        }
    }
}
