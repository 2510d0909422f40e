using System;
using System.Collections.Generic;

namespace GunPowdered.Core
{
    /// <summary>One batch of three ingredients: counts of the first, second and third.</summary>
    internal readonly struct BatchAmounts
    {
        internal BatchAmounts(int first, int second, int third)
        {
            First = first;
            Second = second;
            Third = third;
            if (RuleLog.Due("BatchAmounts", 2.0))
            {
                RuleLog.Every("BatchAmounts", 2.0, string.Format("BatchAmounts({0}/{1}/{2})", first, second, third));
            }
        }

        internal int First { get; }
        internal int Second { get; }
        internal int Third { get; }
    }

    /// <summary>Pure rules for a batch crafter: the more different kinds are in range, the more
    /// items one batch makes and the shorter it takes, while every item still uses the
    /// ingredients its recipe asks for.</summary>
    internal static class BatchStationRules
    {
        /// <summary>A batch never takes less real time than this.</summary>
        internal const double MinMinutes = 1.0;

        /// <summary>The step: how many different kinds are in range, capped at the spec's maximum.</summary>
        internal static int Step(BatchStationSpec spec, IEnumerable<string> kindsInRange)
        {
            // A null sequence counts as no kinds, so the station stays at step 0.
            if (kindsInRange == null)
            {
                if (RuleLog.Due("BatchStationRules.Step:null", 2.0))
                {
                    RuleLog.Every("BatchStationRules.Step:null", 2.0, "BatchStationRules.Step: returns 0 (no kinds)");
                }
                return 0;
            }
            // Kinds are compared ordinally, so names differing only in case count twice. Null and
            // empty names are skipped. Example: "a", "a", "b", null gives 2 before the cap.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string kind in kindsInRange)
            {
                if (!string.IsNullOrEmpty(kind)) seen.Add(kind);
            }
            int done = Math.Min(seen.Count, spec.MaxStep);
            if (RuleLog.Due("BatchStationRules.Step", 2.0))
            {
                RuleLog.Every("BatchStationRules.Step", 2.0, string.Format("BatchStationRules.Step: {0} kind(s) in range, max {1}, returns {2}", seen.Count, spec.MaxStep, done));
            }
            return done;
        }

        /// <summary>How many items one batch makes at this step: the step plus one.</summary>
        internal static int UnitsPerBatch(BatchStationSpec spec, int step)
        {
            // Step 0 still makes one item. Steps outside 0..MaxStep are clamped first, so a step
            // of 9 with MaxStep 2 makes 3.
            int units = Clamp(spec, step) + 1;
            if (RuleLog.Due("BatchStationRules.UnitsPerBatch", 2.0))
            {
                RuleLog.Every("BatchStationRules.UnitsPerBatch", 2.0, string.Format("BatchStationRules.UnitsPerBatch(step={0}): returns {1}", step, units));
            }
            return units;
        }

        /// <summary>What a full batch at this step needs: the base recipe per item, that many times over.</summary>
        internal static BatchAmounts FullBatch(BatchStationSpec spec, BatchAmounts unit, int step)
        {
            int units = UnitsPerBatch(spec, step);
            // Negative base amounts count as zero. Example: base 2/3/1 at step 2 makes 3 items, so
            // the full batch is 6/9/3.
            BatchAmounts full = new BatchAmounts(Math.Max(0, unit.First) * units, Math.Max(0, unit.Second) * units, Math.Max(0, unit.Third) * units);
            if (RuleLog.Due("BatchStationRules.FullBatch", 2.0))
            {
                RuleLog.Every("BatchStationRules.FullBatch", 2.0, string.Format("BatchStationRules.FullBatch(step={0}): returns {1}", step, Text(full)));
            }
            return full;
        }

        /// <summary>What one put-in may add of each ingredient: half the full batch, rounded up.</summary>
        internal static BatchAmounts FillPerUse(BatchStationSpec spec, BatchAmounts unit, int step)
        {
            BatchAmounts full = FullBatch(spec, unit, step);
            // Adding 1 before halving rounds up, so two put-ins always fill a batch. Example: full
            // 6/9/3 gives 3/5/2; a zero amount gives zero.
            BatchAmounts perUse = new BatchAmounts((full.First + 1) / 2, (full.Second + 1) / 2, (full.Third + 1) / 2);
            if (RuleLog.Due("BatchStationRules.FillPerUse", 2.0))
            {
                RuleLog.Every("BatchStationRules.FillPerUse", 2.0, string.Format("BatchStationRules.FillPerUse(step={0}): returns {1}", step, Text(perUse)));
            }
            return perUse;
        }

        /// <summary>Ingredients one put-in adds: what the batch lacks, capped at one put-in's
        /// worth and at what the player has.</summary>
        internal static BatchAmounts Take(BatchAmounts have, BatchAmounts full, BatchAmounts perUse, BatchAmounts player)
        {
            BatchAmounts take = new BatchAmounts(
                One(have.First, full.First, perUse.First, player.First),
                One(have.Second, full.Second, perUse.Second, player.Second),
                One(have.Third, full.Third, perUse.Third, player.Third));
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("BatchStationRules.Take(have=" + Text(have) + ", full=" + Text(full) + ", perUse=" + Text(perUse) + ", player=" + Text(player) + "): returns " + Text(take));
            }
            return take;
        }

        private static int One(int have, int full, int perUse, int player)
        {
            // A negative have counts as empty, and a slot already over full needs nothing.
            // Example: have 4, full 9, perUse 5, player 3 gives need 5, so 3 are taken.
            int need = Math.Max(0, full - Math.Max(0, have));
            // The outer Max keeps a negative player count from giving a negative take.
            int take = Math.Max(0, Math.Min(Math.Min(need, perUse), player));
            if (RuleLog.Due("BatchStationRules.One", 2.0))
            {
                RuleLog.Every("BatchStationRules.One", 2.0, string.Format("BatchStationRules.One(have={0}, full={1}, perUse={2}, player={3}): returns {4}", have, full, perUse, player, take));
            }
            return take;
        }

        /// <summary>How many items a batch with these ingredients on hand makes: limited by the
        /// least plentiful ingredient and by what the step holds.</summary>
        internal static int Units(BatchStationSpec spec, BatchAmounts have, BatchAmounts unit, int step)
        {
            // Every base amount must be at least 1. This also keeps the divisions below from
            // dividing by zero.
            if (unit.First < 1 || unit.Second < 1 || unit.Third < 1)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("BatchStationRules.Units: returns 0 (bad base batch " + Text(unit) + ")");
                }
                return 0;
            }
            // Integer division rounds down, and the scarcest ingredient decides. Example: have
            // 7/9/2 with base 2/3/1 gives 3, 3 and 2, so 2 items.
            int byFirst = have.First / unit.First;
            int bySecond = have.Second / unit.Second;
            int byThird = have.Third / unit.Third;
            int units = Math.Min(Math.Min(byFirst, bySecond), byThird);
            // The count is capped at what this step makes per batch. Negative heaps would give a
            // negative count, which becomes 0.
            units = Math.Max(0, Math.Min(units, UnitsPerBatch(spec, step)));
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("BatchStationRules.Units(have={0}, unit={1}, step={2}): returns {3}", Text(have), Text(unit), step, units));
            }
            return units;
        }

        /// <summary>What one finished batch takes out of every ingredient's heap.</summary>
        internal static BatchAmounts Used(BatchAmounts unit, int units)
        {
            // A negative unit count uses nothing.
            int count = Math.Max(0, units);
            BatchAmounts used = new BatchAmounts(unit.First * count, unit.Second * count, unit.Third * count);
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("BatchStationRules.Used(units={0}): returns {1}", units, Text(used)));
            }
            return used;
        }

        /// <summary>Starting a batch: only while the station is idle and at least one item's
        /// ingredients are there.</summary>
        internal static bool StartsNow(BatchStationSpec spec, bool idle, BatchAmounts have, BatchAmounts unit, int step)
        {
            // A busy station never starts, even with enough ingredients for several items.
            bool starts = idle && Units(spec, have, unit, step) >= 1;
            if (RuleLog.Due("BatchStationRules.StartsNow", 2.0))
            {
                RuleLog.Every("BatchStationRules.StartsNow", 2.0, string.Format("BatchStationRules.StartsNow(idle={0}, have={1}, step={2}): returns {3}", idle, Text(have), step, starts));
            }
            return starts;
        }

        /// <summary>What the station holds ready: what was ready before, plus what the run made.</summary>
        internal static int Pile(int ready, int runOutput)
        {
            // Negative counts on either side add nothing to the pile.
            int pile = Math.Max(0, ready) + Math.Max(0, runOutput);
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("BatchStationRules.Pile(ready={0}, runOutput={1}): returns {2}", ready, runOutput, pile));
            }
            return pile;
        }

        /// <summary>What a finished run makes: the output per unit for every unit it used.</summary>
        internal static int Output(int units, int outputPerUnit)
        {
            // A unit count or per-unit output below 1 makes nothing rather than a negative amount.
            int made = units < 1 || outputPerUnit < 1 ? 0 : units * outputPerUnit;
            if (RuleLog.Due("BatchStationRules.Output", 2.0))
            {
                RuleLog.Every("BatchStationRules.Output", 2.0, string.Format("BatchStationRules.Output(units={0}, outputPerUnit={1}): returns {2}", units, outputPerUnit, made));
            }
            return made;
        }

        /// <summary>Which slot <paramref name="prefab"/> fills: 0 (first), 1 (second) or 2 (third),
        /// or -1 when it is none of them.</summary>
        internal static int SlotOf(string prefab, string[] inputPrefabs)
        {
            // The position in inputPrefabs decides the slot, and a prefab listed twice gets its
            // first position. Matching is exact and case-sensitive.
            int slot = string.IsNullOrEmpty(prefab) || inputPrefabs == null ? -1 : Array.IndexOf(inputPrefabs, prefab);
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("BatchStationRules.SlotOf(prefab={0}): returns {1}", prefab, slot));
            }
            return slot;
        }

        internal static bool HasRoom(BatchAmounts have, BatchAmounts full, int slot)
        {
            // Slot -1, or any slot past 2, never has room, so an unknown item is never taken.
            bool room = slot switch
            {
                0 => have.First < full.First,
                1 => have.Second < full.Second,
                2 => have.Third < full.Third,
                _ => false
            };
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("BatchStationRules.HasRoom(have={0}, full={1}, slot={2}): returns {3}", Text(have), Text(full), slot, room));
            }
            return room;
        }

        internal static BatchAmounts AddOne(BatchAmounts have, int slot)
        {
            // A slot outside 0..2 returns the same counts unchanged.
            BatchAmounts next = new BatchAmounts(
                have.First + (slot == 0 ? 1 : 0),
                have.Second + (slot == 1 ? 1 : 0),
                have.Third + (slot == 2 ? 1 : 0));
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("BatchStationRules.AddOne(have={0}, slot={1}): returns {2}", Text(have), slot, Text(next)));
            }
            return next;
        }

        /// <summary>What the hammer shows for a station: what is still needed for one item of the
        /// base recipe, empty when nothing is.</summary>
        internal static string Missing(BatchStationSpec spec, BatchAmounts have, BatchAmounts unit)
        {
            List<string> parts = new List<string>(3);
            // A negative heap counts from zero. Example: have 1/3/0 with base 2/3/1 gives "Needs 1
            // more" of the first and "1 more" of the third, joined by "and".
            if (have.First < unit.First) parts.Add((unit.First - Math.Max(0, have.First)) + " more " + spec.FirstName);
            if (have.Second < unit.Second) parts.Add((unit.Second - Math.Max(0, have.Second)) + " more " + spec.SecondName);
            if (have.Third < unit.Third) parts.Add((unit.Third - Math.Max(0, have.Third)) + " more " + spec.ThirdName);
            string text = parts.Count == 0 ? string.Empty : "Needs " + Join(parts);
            if (RuleLog.Due("BatchStationRules.Missing", 2.0))
            {
                RuleLog.Every("BatchStationRules.Missing", 2.0, "BatchStationRules.Missing(have=" + Text(have) + ", unit=" + Text(unit) + "): returns '" + text + "'");
            }
            return text;
        }

        /// <summary>
        /// Expects at least one part; Missing only calls it when something is needed. Three parts
        /// give "a, b and c".
        /// </summary>
        private static string Join(List<string> parts)
        {
            if (parts.Count == 1)
            {
                if (RuleLog.Due("BatchStationRules.Join:1", 2.0))
                {
                    RuleLog.Every("BatchStationRules.Join:1", 2.0, "BatchStationRules.Join: returns one part");
                }
                return parts[0];
            }
            string text = string.Join(", ", parts.GetRange(0, parts.Count - 1)) + " and " + parts[parts.Count - 1];
            if (RuleLog.Due("BatchStationRules.Join", 2.0))
            {
                RuleLog.Every("BatchStationRules.Join", 2.0, "BatchStationRules.Join: returns '" + text + "'");
            }
            return text;
        }

        /// <summary>A batch's real-time length at this step: the base, less the saved minutes
        /// per step, never below the minimum.</summary>
        internal static double Minutes(BatchStationSpec spec, int step, double baseMinutes, double minutesPerStep)
        {
            // A negative saving counts as zero, so the step can only shorten a batch. Example:
            // base 10, 3 saved per step, step 4 gives -2, raised to 1 minute.
            double minutes = Math.Max(MinMinutes, baseMinutes - Math.Max(0.0, minutesPerStep) * Clamp(spec, step));
            if (RuleLog.Due("BatchStationRules.Minutes", 2.0))
            {
                RuleLog.Every("BatchStationRules.Minutes", 2.0, string.Format("BatchStationRules.Minutes(step={0}, base={1}, perStep={2}): returns {3}", step, baseMinutes, minutesPerStep, minutes));
            }
            return minutes;
        }

        internal static bool IsDone(double startSeconds, double nowSeconds, double minutes)
        {
            // Minutes are turned into seconds here, so start and now must be in seconds.
            bool done = nowSeconds >= startSeconds + minutes * 60.0;
            if (RuleLog.Due("BatchStationRules.IsDone", 2.0))
            {
                RuleLog.Every("BatchStationRules.IsDone", 2.0, string.Format("BatchStationRules.IsDone(start={0}, now={1}, minutes={2}): returns {3}", startSeconds, nowSeconds, minutes, done));
            }
            return done;
        }

        internal static double SecondsLeft(double startSeconds, double nowSeconds, double minutes)
        {
            // A finished batch reports zero, never a negative time.
            double left = Math.Max(0.0, startSeconds + minutes * 60.0 - nowSeconds);
            if (RuleLog.Due("BatchStationRules.SecondsLeft", 2.0))
            {
                RuleLog.Every("BatchStationRules.SecondsLeft", 2.0, string.Format("BatchStationRules.SecondsLeft(start={0}, now={1}, minutes={2}): returns {3}", startSeconds, nowSeconds, minutes, left));
            }
            return left;
        }

        private static int Clamp(BatchStationSpec spec, int step)
        {
            // Every per-step rule goes through this, so steps below 0 act as 0 and steps above
            // MaxStep act as MaxStep.
            return Math.Max(0, Math.Min(step, spec.MaxStep));
        }

        internal static string Text(BatchAmounts a)
        {
            return string.Format("{0}/{1}/{2}", a.First, a.Second, a.Third);
        }
    }

    /// <summary>One batch crafter's rules: the highest step it reaches and the names of its three
    /// ingredients.</summary>
    internal sealed class BatchStationSpec
    {
        internal BatchStationSpec(int maxStep, string firstName, string secondName, string thirdName)
        {
            // A negative maximum becomes 0. Such a station stays at step 0 and makes one item per
            // batch.
            MaxStep = Math.Max(0, maxStep);
            FirstName = firstName;
            SecondName = secondName;
            ThirdName = thirdName;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("BatchStationSpec(maxStep={0}, {1} / {2} / {3})", MaxStep, firstName, secondName, thirdName));
            }
        }

        internal int MaxStep { get; }

        /// <summary>The ingredients, displayed by the hammer.</summary>
        internal string FirstName { get; }
        internal string SecondName { get; }
        internal string ThirdName { get; }
    }
}
