/*
 * Runs a placed rain barrel whose water level lives in the networked object's data, so every
 * client reads the same number. The owner's Tick runs every two seconds, measures the time since
 * its last tick and applies RainBarrelRules.Fill, skipping the write when the level barely moves.
 * Taking water is a round trip. The interacting client works out how many units its inventory can
 * hold and sends that number to the owner. The owner subtracts the whole units Take allows and
 * sends the amount back to that client alone, which then adds the water items.
 */
using System;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Water.Domain;
using KydlCore.Common;
using KydlCore.Core;
using UnityEngine;

namespace GunPowdered.Features.Water.Infrastructure
{
    /// <summary>
    /// The open rain barrel. The ZDO field gp_water holds its water: the owner fills it while
    /// it rains and hands out whole units to players who ask for them.
    /// </summary>
    internal sealed class RainBarrel : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Holds the current water as a float. Water reads it with a default of 0, so a new barrel
        /// starts empty.
        /// </summary>
        private const string KeyWater = "gp_water";
        /// <summary>
        /// Holds the network time of the owner's last tick in milliseconds, stored as a long; 0
        /// means no tick has run yet.
        /// </summary>
        private const string KeyTime = "gp_time";
        private const string RpcTake = "GP_RainTake";
        private const string RpcTaken = "GP_RainTaken";
        /// <summary>
        /// Sets the tick interval and also the throttle window for this class's log lines.
        /// </summary>
        private const float TickSeconds = 2f;
        /// <summary>
        /// Caps one take; the client applies it when sizing its request and the owner applies it
        /// when clamping.
        /// </summary>
        private const int MaxTake = 1000;

        private ZNetView _nview;

        private void Awake()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("RainBarrel.Awake()");
            _nview = GetComponent<ZNetView>();
            // Without a valid ZNetView, no RPC is registered and no tick is scheduled.
            if (_nview == null || !_nview.IsValid())
            {
                if (RuleLog.IsOn()) ModLog.Verbose("RainBarrel.Awake: returns because _nview == null || !_nview.IsValid() (line 29)");
                return;
            }
            _nview.Register<int>(RpcTake, OnTake);
            _nview.Register<int>(RpcTaken, OnTaken);
            // The first tick waits a random 0.5 to 2 s, so barrels loaded together do not all tick
            // in the same frame.
            InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.5f, 2f), TickSeconds);
        }

        private float Water => _nview.GetZDO().GetFloat(KeyWater, 0f);

        private void Tick()
        {
            try
            {
                // Only the owner advances the level; other clients just read it from the shared
                // data.
                if (!_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null)
                {
                    if (RuleLog.Due("RainBarrel.Tick:41", TickSeconds))
                        ModLog.Every("RainBarrel.Tick:41", TickSeconds, "RainBarrel.Tick: returns because !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null (line 41)");
                    return;
                }
                double now = ZNet.instance.GetTimeSeconds();
                ZDO zdo = _nview.GetZDO();
                long last = zdo.GetLong(KeyTime, 0L);
                // The new time is stored before anything else. A tick that adds nothing because of
                // a roof, dry weather or a full barrel still moves the clock, so that time is
                // never credited later.
                zdo.Set(KeyTime, (long)(now * 1000));
                // The first tick after placing only records the time, since there is no earlier
                // timestamp to measure from.
                if (last == 0L)
                {
                    if (RuleLog.Due("RainBarrel.Tick:46", TickSeconds))
                        ModLog.Every("RainBarrel.Tick:46", TickSeconds, "RainBarrel.Tick: returns because last == 0L (line 46)");
                    return;
                }
                // Without an EnvMan it counts as not raining - nothing added.
                bool raining = EnvMan.instance != null && EnvMan.IsWet();
                // Elapsed seconds are now minus the stored milliseconds divided by 1000. A stored
                // 100000 with now at 102.0 gives 2 s, worth 5*2/60, about 0.17 units at a rate of
                // 5. Rain only counts while the water feature is on.
                OperationResponse<float> next = RainBarrelRules.Fill(Water, ModSettings.RainBarrelCapacity.Value,
                    ModSettings.RainBarrelRatePerMinute.Value, (float)(now - last / 1000.0),
                    raining && ModSettings.FeatureOn(ModSettings.EnableWater), IsCovered());
                // Writes only on success with a change above 0.001, so covered, dry or full ticks
                // that return the same level leave the data alone.
                if (next.Status == ResponseStatus.Success && Math.Abs(next.Value - Water) > 0.001f)
                {
                    zdo.Set(KeyWater, next.Value);
                    // Throttled to one line per 30 s for each barrel instance.
                    ModLog.Every("rain-barrel-" + gameObject.GetInstanceID(), 30d,
                        "rain barrel " + next.Value.ToString("0.#") + " water");
                }
            }
            catch (NullReferenceException e) { ModLog.Warn("RainBarrel.Tick: NullReferenceException - an object it used is not set or was taken away - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
            catch (MissingReferenceException e) { ModLog.Warn("RainBarrel.Tick: MissingReferenceException - a destroyed Unity object was used - " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
            catch (Exception e) { ModLog.Warn("RainBarrel.Tick: " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace); }
        }

        private bool IsCovered()
        {
            if (RuleLog.Due("RainBarrel.IsCovered", TickSeconds))
                ModLog.Every("RainBarrel.IsCovered", TickSeconds, "RainBarrel.IsCovered()");
            // Any solid thing overhead counts as a roof -
            //                 a wall, a board, anything. The barrel's own collider is skipped.
            RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up * 1.2f, Vector3.up, 20f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // The ray starts 1.2 m above the barrel's pivot and reaches 20 m up, ignoring
            // triggers, so a roof higher than about 21 m is not seen. RaycastAll returns every
            // hit; the barrel's own child colliders are passed over, and any other collider marks
            // the barrel covered.
            foreach (RaycastHit h in hits) if (h.collider != null && !h.collider.transform.IsChildOf(transform))
            {
                if (RuleLog.Due("RainBarrel.IsCovered:77", TickSeconds))
                    ModLog.Every("RainBarrel.IsCovered:77", TickSeconds, "RainBarrel.IsCovered: returns true because h.collider != null && !h.collider.transform.IsChildOf(transform) (line 77)");
                return true;
            }
            if (RuleLog.Due("RainBarrel.IsCovered:78", TickSeconds))
                ModLog.Every("RainBarrel.IsCovered:78", TickSeconds, "RainBarrel.IsCovered: returns false (line 78)");
            return false;
        }

        public string GetHoverText()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("RainBarrel.GetHoverText()");
            string action = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Take all water");
            // Both numbers are floored for display, so 37.8 of 200 shows as 37/200.
            string __result = ItemCatalog.RainBarrel.Name + " (" + Mathf.FloorToInt(Water)
                + "/" + Mathf.FloorToInt(ModSettings.RainBarrelCapacity.Value) + ")\n" + action;
            if (RuleLog.Due("RainBarrel.GetHoverText:85", TickSeconds))
                ModLog.Every("RainBarrel.GetHoverText:85", TickSeconds, "RainBarrel.GetHoverText: returns " + __result + " (line 85)");
            return __result;
        }

        public string GetHoverName() => ItemCatalog.RainBarrel.Name;
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (RuleLog.Due("RainBarrel.Interact", TickSeconds))
                ModLog.Every("RainBarrel.Interact", TickSeconds, "RainBarrel.Interact(user=" + RuleLog.Shown(user) + ", hold=" + RuleLog.Shown(hold) + ", alt=" + RuleLog.Shown(alt) + ")");
            // Holding the key does nothing, so one press sends one request.
            if (hold || user == null || !_nview.IsValid()) return false;
            // The request is sized on the interacting client from its own inventory, not from the
            // barrel's level; the owner trims it to what is there.
            int fits = FreeRoom(user.GetInventory());
            if (fits <= 0)
            {
                user.Message(MessageHud.MessageType.Center, "Your inventory is full");
                if (RuleLog.Due("RainBarrel.Interact:97", TickSeconds))
                    ModLog.Every("RainBarrel.Interact:97", TickSeconds, "RainBarrel.Interact: returns true because fits <= 0 (line 97)");
                return true;
            }
            // The request goes to the object's owner. Interact returns before any water arrives;
            // the items come later through OnTaken.
            _nview.InvokeRPC(RpcTake, fits);
            if (RuleLog.Due("RainBarrel.Interact:99", TickSeconds))
                ModLog.Every("RainBarrel.Interact:99", TickSeconds, "RainBarrel.Interact: returns true (line 99)");
            return true;
        }

        /// <summary>
        /// Using an item on the barrel is not handled.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void OnTake(long sender, int requested)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("RainBarrel.OnTake(sender=" + RuleLog.Shown(sender) + ", requested=" + RuleLog.Shown(requested) + ")");
            // Non-owners ignore the request, so only the owner changes the stored level.
            if (!_nview.IsOwner()) return;
            // Requests are clamped to 0..1000. A 0 becomes a BadInput rejection in Take and an
            // empty barrel returns Empty; either way no reply is sent.
            OperationResponse<int> r = RainBarrelRules.Take(Water, Mathf.Clamp(requested, 0, MaxTake));
            if (r.Status != ResponseStatus.Success)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("RainBarrel.OnTake: returns because r.Status != ResponseStatus.Success (line 110)");
                return;
            }
            // The fractional remainder stays in the barrel: 7.9 stored with 7 taken leaves 0.9.
            _nview.GetZDO().Set(KeyWater, Water - r.Value);
            // The reply goes only to the requesting peer, so only that client adds items.
            _nview.InvokeRPC(sender, RpcTaken, r.Value);
        }

        private void OnTaken(long sender, int amount)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("RainBarrel.OnTaken(sender=" + RuleLog.Shown(sender) + ", amount=" + RuleLog.Shown(amount) + ")");
            Player p = Player.m_localPlayer;
            GameObject water = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("GP_Water") : null;
            if (p == null || water == null || amount <= 0)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("RainBarrel.OnTaken: returns because p == null || water == null || amount <= 0 (line 121)");
                return;
            }
            int left = amount;
            // Items are added in stack-sized chunks. With 45 units and a stack of 20, three calls
            // add 20, 20 and 5. On the last pass left can drop below zero, which ends the loop.
            while (left > 0)
            {
                p.GetInventory().AddItem(water, Mathf.Min(left, ItemCatalog.Water.Stack));
                left -= ItemCatalog.Water.Stack;
            }
            p.Message(MessageHud.MessageType.TopLeft, "Took " + amount + " Water");
        }

        private static int FreeRoom(Inventory inv)
        {
            if (RuleLog.Due("RainBarrel.FreeRoom", TickSeconds))
                ModLog.Every("RainBarrel.FreeRoom", TickSeconds, "RainBarrel.FreeRoom(inv=" + RuleLog.Shown(inv) + ")");
            GameObject water = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("GP_Water") : null;
            if (inv == null || water == null)
            {
                if (RuleLog.Due("RainBarrel.FreeRoom:130", TickSeconds))
                    ModLog.Every("RainBarrel.FreeRoom:130", TickSeconds, "RainBarrel.FreeRoom: returns 0 because inv == null || water == null (line 130)");
                return 0;
            }
            // Counts down from the smaller of 1000 and the floored capacity and returns the first
            // amount the inventory accepts, which is the largest that fits. With a capacity of
            // 200, that can mean up to 200 CanAddItem checks per press.
            for (int n = Mathf.Min(MaxTake, Mathf.FloorToInt(ModSettings.RainBarrelCapacity.Value)); n > 0; n--)
            {
                if (inv.CanAddItem(water, n))
                {
                    int __result = n;
                    if (RuleLog.Due("RainBarrel.FreeRoom:131", TickSeconds))
                        ModLog.Every("RainBarrel.FreeRoom:131", TickSeconds, $"RainBarrel.FreeRoom: returns {__result} because inv.CanAddItem(water, n) (line 131)");
                    return __result;
                }
            }
            if (RuleLog.Due("RainBarrel.FreeRoom:132", TickSeconds))
                ModLog.Every("RainBarrel.FreeRoom:132", TickSeconds, "RainBarrel.FreeRoom: returns 0 (line 132)");
            return 0;
        }
    }
}
