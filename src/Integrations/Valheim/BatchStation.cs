/*
 * Runs a networked batch machine: players feed three kinds of input into it, the owning peer turns
 * a full batch into a timed run, and the output collects on a pile that any player can take. All
 * shared state lives in the station's ZDO under keys from BatchStationConfig, so every peer reads
 * the same amounts while only the owner writes them through the add and collect RPCs and the
 * periodic Tick. Interact and UseItem run on the using client, remove items from its inventory and
 * send one add RPC per item. Collect asks the owner, which empties the pile and answers the asker
 * with the amount. A static list of enabled stations lets other code ask whether a matching
 * station runs nearby or which station a point stands on.
 */
using System;
using System.Collections.Generic;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.Valheim
{
    // A machine that makes its outputs a batch at a time, shared by the stations that differ only in their config.
    internal abstract class BatchStation : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The two values stored under Config.KeyState; Advance treats any other stored value as a
        /// finished run.
        /// </summary>
        internal const int StateIdle = 0;
        internal const int StateRunning = 1;

        /// <summary>
        /// Prefix for the hover action lines; the $KEY_Use token is replaced with the bound key
        /// when GetHoverText localizes the whole text.
        /// </summary>
        private const string UseKey = "[<color=yellow><b>$KEY_Use</b></color>] ";
        /// <summary>
        /// Interval of the repeating Tick in seconds, also used as the throttle period for most log
        /// lines.
        /// </summary>
        private const float TickSeconds = 2f;

        /// <summary>
        /// Every enabled station of every kind; OnEnable adds, OnDisable removes, and the static
        /// lookups prune entries whose objects Unity has destroyed.
        /// </summary>
        private static readonly List<BatchStation> Live = new List<BatchStation>();

        /// <summary>
        /// Null or invalid on a piece that is not networked yet; Placed and Running check it, while
        /// State, Ready and Held assume it is valid.
        /// </summary>
        private ZNetView _nview;

        // The station's inside size, taken once from its parts. Not saved.
        private Bounds _footprint;
        /// <summary>
        /// Set by StandsOn after the first measurement, so the part search runs once per station.
        /// </summary>
        private bool _measured;

        /// <summary>
        /// Supplies every key, RPC name, input list and rule the shared code uses; it is read
        /// afresh on each call rather than cached here.
        /// </summary>
        protected abstract BatchStationConfig Config { get; }

        /// <summary>
        /// Called on every peer on each tick with values read from the ZDO, so visuals follow the
        /// owner's writes.
        /// </summary>
        protected abstract void ShowState(bool running, BatchAmounts held, int ready);

        internal string StationKey
        {
            get { return Config.StationKey; }
        }

        private bool Placed
        {
            get { return _nview != null && _nview.IsValid(); }
        }

        /// <summary>
        /// Hook for subclasses to look up their visual parts, called from Awake only when the
        /// network view is valid and after the RPCs are registered.
        /// </summary>
        protected virtual void FindParts()
        {
        }

        /// <summary>
        /// A station without a valid view returns early: no RPCs, no parts and no Tick, though
        /// OnEnable still lists it.
        /// </summary>
        private void Awake()
        {
            BatchStationConfig c = Config;
            if (RuleLog.IsOn()) ModLog.Verbose("BatchStation.Awake(" + c.Label + ")");
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid())
            {
                if (RuleLog.IsOn()) ModLog.Verbose("BatchStation.Awake(" + c.Label + "): no valid network view - returns");
                return;
            }

            // Every peer registers the handlers; OnAdd and OnCollect then ignore calls unless this
            // peer owns the ZDO.
            _nview.Register<string>(c.RpcAdd, OnAdd);
            _nview.Register(c.RpcCollect, OnCollect);
            _nview.Register<int>(c.RpcCollected, OnCollected);
            FindParts();

            // The random first delay between half a second and TickSeconds spreads stations placed
            // together over the tick interval.
            InvokeRepeating("Tick", UnityEngine.Random.Range(0.5f, TickSeconds), TickSeconds);
        }

        private void OnEnable()
        {
            // Contains keeps a station from being listed twice when it is enabled again.
            if (!Live.Contains(this)) Live.Add(this);
            if (RuleLog.IsOn())
                ModLog.Verbose("BatchStation.OnEnable(" + Config.Label + "): " + Live.Count + " live station(s)");
        }

        private void OnDisable()
        {
            Live.Remove(this);
            if (RuleLog.IsOn())
                ModLog.Verbose("BatchStation.OnDisable(" + Config.Label + "): " + Live.Count + " live station(s)");
        }

        /// <summary>
        /// True when an enabled station with the same key is running and
        /// StationPlacementRules.InRange accepts its offset from the point. Running reads the ZDO,
        /// so this reflects the last state synced to this peer.
        /// </summary>
        internal static bool AnyRunningNear(string stationKey, Vector3 point, float range)
        {
            // Walks backward so RemoveAt of a destroyed entry does not skip the next one.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                BatchStation s = Live[i];
                // A destroyed station compares equal to null under Unity's overloaded ==, so it is
                // dropped here if OnDisable did not already remove it.
                if (s == null) { Live.RemoveAt(i); if (RuleLog.Due("BatchStation.AnyRunningNear:78", TickSeconds)) ModLog.Every("BatchStation.AnyRunningNear:78", TickSeconds, "BatchStation.AnyRunningNear: skips to the next item (continue) because s == null (line 78)"); continue; }
                Vector3 d = s.transform.position - point;
                if (s.Config.StationKey == stationKey && s.Running
                    && StationPlacementRules.InRange(d.x, d.y, d.z, range))
                {
                    if (RuleLog.IsOn()) ModLog.Every("BatchStation.AnyRunningNear:yes:" + stationKey, TickSeconds, "BatchStation.AnyRunningNear(" + stationKey + ", " + point + "): returns true");
                    return true;
                }
            }
            if (RuleLog.IsOn())
                ModLog.Every("BatchStation.AnyRunningNear:no:" + stationKey, TickSeconds, "BatchStation.AnyRunningNear(" + stationKey + ", " + point + "): returns false of " + Live.Count + " live station(s)");
            return false;
        }

        // The station a point stands on, or null. A station not yet placed is never stood on.
        internal static BatchStation StandsOn(Vector3 point)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                BatchStation s = Live[i];
                if (s == null) { Live.RemoveAt(i); if (RuleLog.Due("BatchStation.StandsOn:96", TickSeconds)) ModLog.Every("BatchStation.StandsOn:96", TickSeconds, "BatchStation.StandsOn: skips to the next item (continue) because s == null (line 96)"); continue; }
                if (!s.Placed) { if (RuleLog.Due("BatchStation.StandsOn:97", TickSeconds)) ModLog.Every("BatchStation.StandsOn:97", TickSeconds, "BatchStation.StandsOn: skips to the next item (continue) because !s.Placed (line 97)"); continue; }
                // The footprint is measured lazily on the first query after placement and then
                // reused for the station's life.
                if (!s._measured)
                {
                    s._footprint = StationSnapPoints.Footprint(s.gameObject);
                    s._measured = true;
                }
                // Converting to the station's local space lets the same axis-aligned footprint
                // hold however the station is rotated; the test uses only the x and z extents and
                // the top height.
                Vector3 l = s.transform.InverseTransformPoint(point);
                Bounds b = s._footprint;
                if (StationPlacementRules.IsOnStation(l.x, l.y, l.z, b.min.x, b.max.x, b.min.z, b.max.z, b.max.y))
                {
                    if (RuleLog.Due("BatchStation.StandsOn:yes", TickSeconds)) ModLog.Every("BatchStation.StandsOn:yes", TickSeconds, "BatchStation.StandsOn(" + point + "): returns " + s.StationKey);
                    // When footprints overlap, the match found first from the end of the list
                    // wins.
                    return s;
                }
            }
            if (RuleLog.Due("BatchStation.StandsOn:no", TickSeconds)) ModLog.Every("BatchStation.StandsOn:no", TickSeconds, "BatchStation.StandsOn(" + point + "): returns null");
            return null;
        }

        // Deep search: the parts may sit anywhere under the station.
        protected GameObject Part(string name)
        {
            Transform t = FindDeep(transform, name);
            if (RuleLog.IsOn()) ModLog.Verbose("BatchStation.Part(" + Config.Label + ", " + name + "): returns " + (t != null ? "found" : "null"));
            return t != null ? t.gameObject : null;
        }

        /// <summary>
        /// Depth-first: each child's own name is compared before its subtree is searched, and the
        /// root itself is never compared, so the first match in that order is returned.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.name == name) { if (RuleLog.Due("BatchStation.FindDeep:hit", TickSeconds)) ModLog.Every("BatchStation.FindDeep:hit", TickSeconds, "BatchStation.FindDeep: returns " + name); return child; }
                Transform t = FindDeep(child, name);
                if (t != null) { if (RuleLog.Due("BatchStation.FindDeep:child", TickSeconds)) ModLog.Every("BatchStation.FindDeep:child", TickSeconds, "BatchStation.FindDeep: returns " + name + " (deeper)"); return t; }
            }
            if (RuleLog.Due("BatchStation.FindDeep:none", TickSeconds)) ModLog.Every("BatchStation.FindDeep:none", TickSeconds, "BatchStation.FindDeep: returns null for " + name);
            return null;
        }

        protected static void SetActive(GameObject go, bool on)
        {
            if (RuleLog.Due("BatchStation.SetActive", TickSeconds)) ModLog.Every("BatchStation.SetActive", TickSeconds, "BatchStation.SetActive(go=" + RuleLog.Shown(go) + ", on=" + on + ")");
            // Skips the call when the object is already in the wanted state; a null object is
            // ignored.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        protected bool Running
        {
            // Unlike State, this checks the view first, so it returns false for a station that
            // never got a valid view instead of reading its ZDO.
            get { return _nview != null && _nview.IsValid() && State == StateRunning; }
        }

        private int State
        {
            // A missing key reads as StateIdle, so a freshly placed station starts idle.
            get { return _nview.GetZDO().GetInt(Config.KeyState, StateIdle); }
        }

        private int Ready
        {
            // The finished output waiting to be collected; a missing key reads as 0.
            get { return _nview.GetZDO().GetInt(Config.KeyReady, 0); }
        }

        private BatchAmounts Held
        {
            get
            {
                ZDO z = _nview.GetZDO();
                BatchStationConfig c = Config;
                // Amounts of the three inputs currently stored in the station, in input slot
                // order.
                return new BatchAmounts(z.GetInt(c.KeyFirst, 0), z.GetInt(c.KeySecond, 0), z.GetInt(c.KeyThird, 0));
            }
        }

        private int Step
        {
            get
            {
                BatchStationConfig c = Config;
                // Recomputed on every read from the spec and the extensions near the station, so a
                // change nearby affects the next fill or start without being stored.
                return BatchStationRules.Step(c.Spec, BatchStationExtension.KindsNear(c.StationKey, transform.position));
            }
        }

        private void Tick()
        {
            BatchStationConfig c = Config;
            try
            {
                // The view can turn invalid after Awake and ZNet can be absent; either way nothing
                // is read this tick.
                if (!_nview.IsValid() || ZNet.instance == null)
                {
                    if (RuleLog.Due("BatchStation.Tick:invalid", TickSeconds)) ModLog.Every("BatchStation.Tick:invalid", TickSeconds, "BatchStation.Tick(" + c.Label + "): no network view or no ZNet - returns");
                    return;
                }

                // Only the owner reads clocks and starts runs, so two clients never run the same batch twice.
                if (_nview.IsOwner() && c.FeatureOn()) Advance(_nview.GetZDO(), ZNet.instance.GetTimeSeconds());

                // Every peer, owner or not, refreshes its visuals from the synced ZDO values.
                ShowState(State == StateRunning, Held, Ready);
                // Status summary throttled to once every 30 seconds per station, keyed by instance
                // id so stations of one kind do not share a throttle.
                ModLog.Every(c.Label + "-" + gameObject.GetInstanceID(), 30.0,
                    c.Label + " state " + State + ", step " + Step + ", holds " + BatchStationRules.Text(Held) + " of " + BatchStationRules.Text(BatchStationRules.FullBatch(c.Spec, c.Unit(), Step)) + ", pile " + Ready + " " + c.OutputName);
            }
            catch (NullReferenceException e)
            {
                // A failure is only logged; the tick ends and the next scheduled call tries again.
                ModLog.Warn("BatchStation.Tick(" + c.Label + "): " + e.GetType().FullName + ": " + e.Message + " - the station skips this tick\n" + e.StackTrace);
            }
            catch (MissingReferenceException e)
            {
                ModLog.Warn("BatchStation.Tick(" + c.Label + "): " + e.GetType().FullName + ": " + e.Message + " - the station skips this tick\n" + e.StackTrace);
            }
            catch (Exception e)
            {
                ModLog.Warn("BatchStation.Tick(" + c.Label + "): " + e.GetType().FullName + ": " + e.Message + " - the station skips this tick\n" + e.StackTrace);
            }
        }

        // The run's minutes are saved as a float; a station in an unknown state is finished and starts over idle.
        private void Advance(ZDO zdo, double now)
        {
            BatchStationConfig c = Config;
            int state = zdo.GetInt(c.KeyState, StateIdle);
            string why = "base batch inside";

            if (state != StateIdle && state != StateRunning)
            {
                // Finish moves whatever the run was to make onto the pile, so that output is kept,
                // and the station then falls through to try a fresh start.
                Finish(zdo, "a station saved in an old 'done' state " + state);
                state = StateIdle;
            }
            else if (state == StateRunning)
            {
                // Uses the duration stored when the run began, with the step-0 duration as
                // fallback, so a step change mid-run does not move the finish time.
                double minutes = zdo.GetFloat(c.KeyMinutes, (float)c.MinutesAt(0));
                // The start is stored in milliseconds; dividing by 1000 gives seconds on the same
                // clock as now, e.g. a stored 125000 is 125 s.
                if (!BatchStationRules.IsDone(zdo.GetLong(c.KeyStart, 0L) / 1000.0, now, minutes))
                {
                    if (RuleLog.IsOn())
                        ModLog.Every("BatchStation.Advance:running:" + c.Label, TickSeconds, "BatchStation.Advance(" + c.Label + "): still running - returns");
                    return;
                }
                // A run that is over finishes here, and the same tick may start the next one if
                // enough input is already inside.
                Finish(zdo, minutes + " min up");
                state = StateIdle;
                why = "next run";
            }

            int step = Step;
            if (!BatchStationRules.StartsNow(c.Spec, state == StateIdle, Held, c.Unit(), step))
            {
                if (RuleLog.IsOn())
                    ModLog.Every("BatchStation.Advance:idle:" + c.Label, TickSeconds, "BatchStation.Advance(" + c.Label + "): idle, " + BatchStationRules.Missing(c.Spec, Held, c.Unit()) + " - returns");
                return;
            }
            // Begin can still refuse when Units finds less than one base batch, leaving the
            // station idle.
            Begin(zdo, now, step, why);
            if (RuleLog.IsOn())
                ModLog.Every("BatchStation.Advance:started:" + c.Label, TickSeconds, "BatchStation.Advance(" + c.Label + "): started (" + why + ") - returns");
        }

        private void Finish(ZDO zdo, string why)
        {
            BatchStationConfig c = Config;
            // KeyOut holds the output count fixed when the run began; Pile combines it with what
            // is already waiting.
            int made = zdo.GetInt(c.KeyOut, 0);
            int pile = BatchStationRules.Pile(zdo.GetInt(c.KeyReady, 0), made);
            zdo.Set(c.KeyReady, pile);
            // Clearing the run fields together with setting idle means a later Advance does not
            // finish the same run twice.
            zdo.Set(c.KeyOut, 0);
            zdo.Set(c.KeyUnits, 0);
            zdo.Set(c.KeyStart, 0L);
            zdo.Set(c.KeyState, StateIdle);
            ModLog.State(c.Label, "running", "idle",
                why + ": " + made + " " + c.OutputName + " onto the pile, pile now " + pile + ", left inside " + BatchStationRules.Text(Held));
        }

        private void Begin(ZDO zdo, double now, int step, string why)
        {
            BatchStationConfig c = Config;
            BatchAmounts held = Held;
            BatchAmounts unit = c.Unit();
            // How many base batches the held inputs allow at this step; below one, nothing in the
            // ZDO changes.
            int units = BatchStationRules.Units(c.Spec, held, unit, step);
            if (units < 1)
            {
                ModLog.Decision(c.Label + " start", "not started",
                    BatchStationRules.Missing(c.Spec, held, unit) + ", holds " + BatchStationRules.Text(held));
                return;
            }
            BatchAmounts used = BatchStationRules.Used(unit, units);
            double minutes = c.MinutesAt(step);
            // The inputs are taken out at the start, so the held amounts shown during a run
            // already belong to the next batch.
            zdo.Set(c.KeyFirst, held.First - used.First);
            zdo.Set(c.KeySecond, held.Second - used.Second);
            zdo.Set(c.KeyThird, held.Third - used.Third);
            zdo.Set(c.KeyUnits, units);
            // The duration is frozen into the ZDO so Advance does not depend on the step later.
            zdo.Set(c.KeyMinutes, (float)minutes);
            // Seconds become whole milliseconds in a long, e.g. now 3600.25 gives 3600250.
            zdo.Set(c.KeyStart, (long)(now * 1000.0));
            // The output is fixed now from the units used; Finish later moves exactly this number
            // onto the pile.
            zdo.Set(c.KeyOut, BatchStationRules.Output(units, c.OutputPerUnit()));
            zdo.Set(c.KeyState, StateRunning);
            ModLog.State(c.Label, "idle", "running",
                why + ": step " + step + ", " + units + " base batch(es) = " + BatchStationRules.Text(used) + " -> " + zdo.GetInt(c.KeyOut, 0) + " " + c.OutputName + " in " + minutes + " min, left inside " + BatchStationRules.Text(Held));
        }

        // --- hover and use -------------------------------------------------------------------------------------

        public string GetHoverName()
        {
            return Config.HoverName;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            BatchStationConfig c = Config;
            // Without a valid view only the name is shown, because every other line reads the ZDO.
            if (!_nview.IsValid())
            {
                if (RuleLog.Due("BatchStation.GetHoverText:invalid", TickSeconds)) ModLog.Every("BatchStation.GetHoverText:invalid", TickSeconds, "BatchStation.GetHoverText(" + c.Label + "): no network view - returns the name");
                return GetHoverName();
            }
            int step = Step;
            int ready = Ready;
            BatchAmounts held = Held;
            BatchAmounts unit = c.Unit();
            BatchAmounts full = BatchStationRules.FullBatch(c.Spec, unit, step);
            string t = BatchStationHover.RunLine(c, _nview.GetZDO(), State == StateRunning, held, unit);
            string line = GetHoverName() + "\n" + BatchStationHover.UpgradeLine(c, step) + "\n" + t + "\nHolds "
                          + BatchStationHover.Holds(c, held, full) + "\n" + UseKey + "Fill";
            // The collect line appears only while something is waiting on the pile.
            if (ready > 0)
                line += "\n" + UseKey + "Collect " + ready + " " + c.OutputName;
            // Localizing the assembled text replaces the $KEY_Use tokens and any other $ tokens in
            // the names.
            line = Localization.instance.Localize(line);
            if (RuleLog.IsOn())
                ModLog.Every("BatchStation.GetHoverText:" + c.Label, TickSeconds, "BatchStation.GetHoverText(" + c.Label + "): returns " + RuleLog.Shown(line));
            return line;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (RuleLog.Due("BatchStation.Interact", TickSeconds)) ModLog.Every("BatchStation.Interact", TickSeconds, "BatchStation.Interact(" + Config.Label + ", user=" + RuleLog.Shown(user) + ", hold=" + hold + ", alt=" + alt + ")");
            // A held press, a missing user or an invalid view does nothing and reports the use as
            // unhandled.
            if (hold || user == null || !_nview.IsValid())
            {
                if (RuleLog.Due("BatchStation.Interact:no", TickSeconds)) ModLog.Every("BatchStation.Interact:no", TickSeconds, "BatchStation.Interact: held, no user or no network view - returns false");
                return false;
            }

            // Collect runs before Fill, so one use can both empty the pile and top up the inputs.
            int collected = Collect(user);
            int added = Fill(user, -1);
            // Only when neither happened does the player get a reason message.
            if (collected == 0 && added == 0) TellWhyNothing(user);
            if (RuleLog.Due("BatchStation.Interact:end", TickSeconds)) ModLog.Every("BatchStation.Interact:end", TickSeconds, "BatchStation.Interact(" + Config.Label + "): collected " + collected + ", put in " + added + " - returns " + (collected + added >= 0));
            // Both counts are never negative, so any use that passes the guard reports handled.
            return collected + added >= 0;
        }

        // One use, one reason.
        private void TellWhyNothing(Humanoid user)
        {
            BatchStationConfig c = Config;
            BatchAmounts held = Held;
            string missing = BatchStationRules.Missing(c.Spec, held, c.Unit());
            // Order of the message: what is missing for a batch first, then the running message,
            // otherwise the hover name followed by 'starts'.
            string said = missing.Length > 0
                ? missing
                : (State == StateRunning ? c.RunningMessage : c.HoverName + " starts");
            user.Message(MessageHud.MessageType.Center, said);
            ModLog.Decision(c.Label + " use", "nothing to take or add",
                "told '" + said + "', state " + State + ", holds " + BatchStationRules.Text(held));
        }

        // Using the held input puts it in without opening the station.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            BatchStationConfig c = Config;
            // The item's slot is its index in InputSharedNames; with no held input configured or
            // no item it is -1.
            int slot = c.HeldInputSharedName == null || item == null
                ? -1 : Array.IndexOf(c.InputSharedNames, item.m_shared.m_name);
            // Only the configured held input, when it is also one of the inputs, is handled here;
            // anything else returns false.
            bool handled = user != null && item != null && slot >= 0
                && item.m_shared.m_name == c.HeldInputSharedName && _nview.IsValid();
            if (!handled)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("BatchStation.UseItem(" + c.Label + "): not the held input or no station - returns false");
                return false;
            }

            // Only that slot is counted from the inventory, so only that input is put in.
            int added = Fill(user, slot);
            if (RuleLog.IsOn())
                ModLog.Verbose("BatchStation.UseItem(" + c.Label + "): " + added + " of input " + slot + " put in - returns " + (added >= 0));
            return added >= 0;
        }

        /// <summary>
        /// onlySlot -1 counts all three inputs; 0 to 2 restricts the counts, and so the amounts
        /// taken, to that slot. Returns the number of items actually removed and sent.
        /// </summary>
        private int Fill(Humanoid user, int onlySlot)
        {
            BatchStationConfig c = Config;
            int step = Step;
            Inventory inv = user.GetInventory();
            BatchAmounts unit = c.Unit();
            BatchAmounts have = Held;
            // Indexes 0, 1 and 2 directly, so InputSharedNames needs at least three entries in the
            // same slot order as InputPrefabs.
            BatchAmounts inInventory = new BatchAmounts(
                onlySlot < 0 || onlySlot == 0 ? inv.CountItems(c.InputSharedNames[0]) : 0,
                onlySlot < 0 || onlySlot == 1 ? inv.CountItems(c.InputSharedNames[1]) : 0,
                onlySlot < 0 || onlySlot == 2 ? inv.CountItems(c.InputSharedNames[2]) : 0);

            // Take decides per input how many to move, from what the station holds, the full batch
            // at this step, the per-use fill amount and what the player carries.
            BatchAmounts wanted = BatchStationRules.Take(
                have, BatchStationRules.FullBatch(c.Spec, unit, step),
                BatchStationRules.FillPerUse(c.Spec, unit, step), inInventory);
            // These counts are items sent to the owner, who may still drop some beside the station
            // if it is full when they arrive.
            int a = SendItems(user, 0, wanted.First);
            int b = SendItems(user, 1, wanted.Second);
            int t = SendItems(user, 2, wanted.Third);
            int added = a + b + t;
            ModLog.Decision(c.Label + " fill", a + " " + c.Spec.FirstName + " + " + b + " " + c.Spec.SecondName + " + " + t + " " + c.Spec.ThirdName + " sent",
                "step " + step + ", station held " + BatchStationRules.Text(have) + ", player had " + BatchStationRules.Text(inInventory));

            if (added > 0)
                user.Message(MessageHud.MessageType.Center, "Added " + a + " " + c.Spec.FirstName + ", " + b + " " + c.Spec.SecondName + " and " + t + " " + c.Spec.ThirdName);
            if (RuleLog.IsOn()) ModLog.Verbose("BatchStation.Fill(" + c.Label + "): returns " + added);
            return added;
        }

        private int SendItems(Humanoid user, int slot, int wanted)
        {
            BatchStationConfig c = Config;
            string sharedName = c.InputSharedNames[slot];
            string prefab = c.InputPrefabs[slot];
            Inventory inv = user.GetInventory();
            int available = inv.CountItems(sharedName);
            // Clamps to at least 0 and at most what the inventory holds, e.g. wanted 5 with 3
            // carried sends 3, and a negative wanted sends none.
            int count = Mathf.Min(Mathf.Max(wanted, 0), available);

            // One at a time, from whichever stack still holds the item, through the game's own RemoveItem(item, 1).
            int sent = 0;
            for (int i = 0; i < count; i++)
            {
                // The stack is looked up again each time because removing the last item of a stack
                // empties it.
                ItemDrop.ItemData slotStack = FirstStack(inv, sharedName);
                int before = slotStack != null ? slotStack.m_stack : -1;
                bool removed = slotStack != null && inv.RemoveItem(slotStack, 1);
                // Logs only the first item and any failure, so a large fill does not write a line
                // per item.
                if (i == 0 || !removed)
                    ModLog.Verbose("BatchStation.SendItems(" + c.Label + "): " + prefab + " #" + i + " stack " + before + " -> " + (slotStack != null ? slotStack.m_stack : -1) + ", removed " + removed + ", inventory count now " + inv.CountItems(sharedName) + ", user is the local player " + (user == (Humanoid)Player.m_localPlayer));
                // Stops at the first failed removal, so no RPC is sent for an item that stayed in
                // the inventory.
                if (!removed) break;
                // One RPC per item, carrying the prefab name; the owner's OnAdd stores it or drops
                // it beside the station.
                _nview.InvokeRPC(c.RpcAdd, prefab);
                sent++;
            }
            int left = inv.CountItems(sharedName);
            // Checks that the inventory shrank by exactly the number of items sent.
            ModLog.Check(c.Label + ": " + prefab + " left in the inventory of " + user.GetHoverName(),
                left, available - sent, 0, "items");
            if (RuleLog.IsOn()) ModLog.Verbose("BatchStation.SendItems(" + c.Label + ", " + prefab + ", wanted " + wanted + "): returns " + sent);
            return sent;
        }

        // The first non-empty stack under the shared name, or null.
        private static ItemDrop.ItemData FirstStack(Inventory inv, string sharedName)
        {
            // Returns the first matching stack in GetAllItems order that has a positive count.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item.m_shared.m_name == sharedName && item.m_stack > 0)
                {
                    if (RuleLog.Due("BatchStation.FirstStack", TickSeconds)) ModLog.Every("BatchStation.FirstStack", TickSeconds, "BatchStation.FirstStack(" + sharedName + "): returns a stack of " + item.m_stack);
                    return item;
                }
            if (RuleLog.Due("BatchStation.FirstStack:none", TickSeconds)) ModLog.Every("BatchStation.FirstStack:none", TickSeconds, "BatchStation.FirstStack(" + sharedName + "): returns null");
            return null;
        }

        // Returns the amount asked for - 0 when there was nothing to take.

        private int Collect(Humanoid user)
        {
            BatchStationConfig c = Config;
            // Without the prefab there is nothing to check room against, so collection is skipped.
            GameObject product = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(c.OutputPrefab) : null;
            // The pile as last synced to this peer; the owner may send a different amount.
            int amount = Ready;
            if (product == null || amount < 1)
            {
                if (RuleLog.Due("BatchStation.Collect:none", TickSeconds)) ModLog.Every("BatchStation.Collect:none", TickSeconds, "BatchStation.Collect(" + c.Label + "): nothing waiting (pile " + amount + ") - returns 0");
                return 0;
            }
            // Room is checked for the whole pile, because the owner hands over all of it at once.
            if (!user.GetInventory().CanAddItem(product, amount))
            {
                user.Message(MessageHud.MessageType.Center, "Your inventory is full");
                ModLog.Decision(c.Label + " collect", "not asked",
                    "inventory has no room for " + amount + " " + c.OutputName);
                return 0;
            }

            // Only asks; the owner clears the pile and answers through OnCollected, so the items
            // arrive later than this return.
            _nview.InvokeRPC(c.RpcCollect);
            ModLog.Decision(c.Label + " collect", "asked the owner", amount + " " + c.OutputName + " waiting");
            return amount;
        }

        // --- RPCs ---------------------------------------------------------------------------------------------

        private void OnAdd(long sender, string prefab)
        {
            BatchStationConfig c = Config;
            // Only the owner writes the ZDO, so any other peer ignores the request.
            if (!_nview.IsOwner())
            {
                if (RuleLog.IsOn()) ModLog.Verbose("BatchStation.OnAdd(" + c.Label + "): not the owner - returns");
                return;
            }
            ZDO zdo = _nview.GetZDO();
            int step = Step;
            BatchAmounts held = Held;
            BatchAmounts full = BatchStationRules.FullBatch(c.Spec, c.Unit(), step);

            // SlotOf maps the prefab name back to its input index, or a negative value when it is
            // not an input.
            int slot = BatchStationRules.SlotOf(prefab, c.InputPrefabs);
            // HasRoom compares the slot's held amount with the full batch at the current step; the
            // state is not checked, so a running station still takes inputs for its next batch.
            bool took = slot >= 0 && BatchStationRules.HasRoom(held, full, slot);
            if (took)
            {
                // Adds exactly one to that slot, matching the one item each RPC carries.
                BatchAmounts now = BatchStationRules.AddOne(held, slot);
                zdo.Set(c.KeyFirst, now.First);
                zdo.Set(c.KeySecond, now.Second);
                zdo.Set(c.KeyThird, now.Third);
            }
            else if (slot >= 0)
            {
                // No room: the item drops beside the station instead of vanishing.
                Features.Cannon.Infrastructure.CannonInventory.Drop(prefab, 1, transform.position + Vector3.up);
            }
            // A prefab that is not an input gets a negative slot and is neither stored nor
            // dropped, only logged as refused.
            ModLog.Decision(c.Label + " item", took ? "took " + prefab : "refused",
                "item " + prefab + " (slot " + slot + ") from " + sender + ", state " + State + ", step " + step + ", now "
                + BatchStationRules.Text(Held) + " of " + BatchStationRules.Text(full));
        }

        private void OnCollect(long sender)
        {
            BatchStationConfig c = Config;
            if (!_nview.IsOwner())
            {
                if (RuleLog.IsOn()) ModLog.Verbose("BatchStation.OnCollect(" + c.Label + "): not the owner - returns");
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // Reads the owner's own pile, not the amount the asker saw.
            int amount = zdo.GetInt(c.KeyReady, 0);
            if (amount < 1)
            {
                ModLog.Decision(c.Label + " collect", "nothing sent", "the pile is empty, asked by " + sender);
                return;
            }
            // The pile is zeroed before the reply, so a second request arriving right after finds
            // it empty.
            zdo.Set(c.KeyReady, 0);
            ModLog.Decision(c.Label + " collect", "sent " + amount + " " + c.OutputName, "to " + sender + ", state " + State + ", holds " + BatchStationRules.Text(Held));
            // Answers only the peer that asked, addressed by the sender id.
            _nview.InvokeRPC(sender, c.RpcCollected, amount);
        }

        private void OnCollected(long sender, int amount)
        {
            BatchStationConfig c = Config;
            // Runs on the asking peer, so the local player is the one who used the station.
            Player player = Player.m_localPlayer;
            GameObject product = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(c.OutputPrefab) : null;
            // A missing player, a missing prefab or an amount of zero or less adds nothing.
            if (player == null || product == null || amount <= 0)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("BatchStation.OnCollected(" + c.Label + ", " + amount + "): no player, prefab or amount - returns");
                return;
            }
            // Adds the whole amount at once; Collect checked room for the pile it saw before
            // asking.
            player.GetInventory().AddItem(product, amount);
            player.Message(MessageHud.MessageType.TopLeft, "Collected " + amount + " " + c.OutputName);
            if (RuleLog.IsOn()) ModLog.Verbose("BatchStation.OnCollected(" + c.Label + "): " + amount + " " + c.OutputName + " added");
        }
    }

    // Everything that differs between the stations, gathered once.
    internal sealed class BatchStationConfig
    {
        internal string Label { get; set; }
        internal string HoverName { get; set; }
        /// <summary>
        /// Stations with the same key are grouped by AnyRunningNear and by the extension lookup
        /// behind Step.
        /// </summary>
        internal string StationKey { get; set; }
        internal BatchStationSpec Spec { get; set; }
        internal string RunVerb { get; set; }
        internal string RunningMessage { get; set; }

        /// <summary>
        /// Names of the ZDO fields: state, the three held inputs, run start in milliseconds, run
        /// minutes, base batches in the run, output of the run and the waiting pile.
        /// </summary>
        internal string KeyState { get; set; }
        internal string KeyFirst { get; set; }
        internal string KeySecond { get; set; }
        internal string KeyThird { get; set; }
        internal string KeyStart { get; set; }
        internal string KeyMinutes { get; set; }
        internal string KeyUnits { get; set; }
        internal string KeyOut { get; set; }
        internal string KeyReady { get; set; }

        /// <summary>
        /// RPC names registered in Awake: add one input item, ask to collect, and the owner's reply
        /// carrying the amount.
        /// </summary>
        internal string RpcAdd { get; set; }
        internal string RpcCollect { get; set; }
        internal string RpcCollected { get; set; }

        /// <summary>
        /// Both arrays are indexed by input slot 0 to 2 in the same order; the shared names match
        /// inventory items and the prefab names travel in the add RPC.
        /// </summary>
        internal string[] InputSharedNames { get; set; }
        internal string[] InputPrefabs { get; set; }
        /// <summary>
        /// Null turns off putting an input in by using it from the hand.
        /// </summary>
        internal string HeldInputSharedName { get; set; }

        /// <summary>
        /// Looked up through ZNetScene when collecting; OutputName is used only in messages and
        /// logs.
        /// </summary>
        internal string OutputPrefab { get; set; }
        internal string OutputName { get; set; }

        /// <summary>
        /// Invoked on each use, so the base batch and the output per batch follow the current
        /// settings.
        /// </summary>
        internal Func<BatchAmounts> Unit { get; set; }
        internal Func<int> OutputPerUnit { get; set; }

        // Minutes of one run at a given step.
        internal Func<int, double> MinutesAt { get; set; }

        // Whether the owner currently advances runs.
        internal Func<bool> FeatureOn { get; set; }
    }
}
