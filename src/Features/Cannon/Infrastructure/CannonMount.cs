/*
 * Runs the Hand Cannon stock as a networked piece: whether a cannon is mounted or loaded, the fuse
 * time, the aim and the loaded ball all live on the object's ZDO, so every client draws the barrel
 * from it, and the acting client claims ownership before it writes. A player interacts to mount a
 * cannon from the inventory, then to start a timed loading coroutine that takes powder and a ball
 * only when it ends, then to hand the stock to CannonAim, which ticks it every frame while aiming.
 * AimAt and Light are the entry points for aiming and firing. Lighting stamps the fuse time, and a
 * second coroutine plays sparks until the fuse runs out and then spawns the ball flight. Taking
 * the cannon off gives back the cannon and any load; destroying the stock drops them instead.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Cannon.Domain;
using GunPowdered.Features.Grenades.Domain;
using GunPowdered.Features.Skilling.Domain;
using GunPowdered.Features.Skilling.Infrastructure;
using GunPowdered.Integrations.Valheim;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GunPowdered.Features.Cannon.Infrastructure
{
    /// <summary>
    /// The Hand Cannon stock. Its barrel is shown only while a cannon is
    /// mounted; the mounted cannon is loaded, aimed and fired from here.
    /// </summary>
    internal sealed class CannonMount : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Reflection handle to the game's non-public Humanoid.SetUseHandVisual. It is null if the
        /// method cannot be found, and ShowBallInHand checks for that before invoking it.
        /// </summary>
        private static readonly MethodInfo UseHandVisual =
            AccessTools.Method(typeof(Humanoid), "SetUseHandVisual");

        /// <summary>
        /// ZDO key for the flag that says whether a cannon sits on the stock. Update shows or hides
        /// the barrel from it on every client.
        /// </summary>
        internal const string KeyMounted = "gp_cannon_mounted";
        /// <summary>
        /// ZDO key for the loaded flag. Only LoadAtMuzzle sets it true; Mount, Unmount and Fire
        /// clear it.
        /// </summary>
        internal const string KeyLoaded = "gp_cannon_loaded";
        /// <summary>
        /// ZDO key for the time the fuse was lit, in milliseconds of network time. Zero means
        /// unlit: LoadAtMuzzle writes zero and Light writes the stamp.
        /// </summary>
        internal const string KeyFuse = "gp_cannon_fuse";
        /// <summary>
        /// ZDO keys for the barrel's yaw and pitch in degrees, relative to the stock. AimAt writes
        /// them while aiming; other clients read them in Update.
        /// </summary>
        internal const string KeyYaw = "gp_cannon_yaw";
        internal const string KeyPitch = "gp_cannon_pitch";
        /// <summary>
        /// The prefab name of the ball loaded in the cannon. It is kept on the
        /// cannon so the ball that flies or comes back is the one that was put in.
        /// </summary>
        internal const string KeyBall = "gp_cannon_ball";
        /// <summary>
        /// Child names that Awake looks up. The pivot must be a direct child of the stock, and the
        /// barrel a direct child of the pivot.
        /// </summary>
        internal const string PivotName = "gp_pivot";
        internal const string BarrelName = "gp_barrel";

        /// <summary>
        /// Distance from the stock, in metres, beyond which a running load is cancelled.
        /// </summary>
        private const float UseRange = 3.5f;
        /// <summary>
        /// Seconds between interact animation triggers while loading; AnimTail is handed to
        /// CannonLoadRules.Step along with it.
        /// </summary>
        private const float AnimEvery = 1.2f;
        private const float AnimTail = 0.9f;
        /// <summary>
        /// Seconds between fuse spark effects at the touch hole.
        /// </summary>
        private const float FuseSparkEvery = 0.12f;
        /// <summary>
        /// Minimum seconds between ZDO writes of the aim, so AimAt, called every aiming frame, does
        /// not write the ZDO on every frame.
        /// </summary>
        private const float SyncEvery = 0.1f;

        private ZNetView _nview;
        private Transform _pivot;
        private Transform _barrel;
        private Transform _muzzle;
        private Transform _touchHole;
        /// <summary>
        /// Time.time of the last aim write; SyncEvery is measured from it.
        /// </summary>
        private float _lastSync;
        /// <summary>
        /// Aim kept on this client between AimAt calls. The pitch seeds the first solve pass, and
        /// the yaw is kept when the target is straight above or below the stock.
        /// </summary>
        private float _localYaw;
        private float _localPitch;
        /// <summary>
        /// These flags are client-local and never written to the ZDO, so other clients cannot see a
        /// load in progress or a queued shot.
        /// </summary>
        private bool _loading;
        private bool _fireQueued;

        internal bool Loading => _loading;
        internal Transform Muzzle => _muzzle;
        internal Transform TouchHole => _touchHole;
        internal Transform Barrel => _barrel;
        /// <summary>
        /// False when the stock has no ZNetView or its view has no ZDO. Every ZDO access in the
        /// class is guarded by this check or by a caller that has already checked it.
        /// </summary>
        internal bool IsValid => _nview != null && _nview.IsValid();

        private void Awake()
        {
            // The muzzle and touch hole are searched with inactive children included, because the
            // barrel is hidden while no cannon is mounted.
            _nview = GetComponent<ZNetView>();
            _pivot = transform.Find(PivotName);
            _barrel = _pivot != null ? _pivot.Find(BarrelName) : null;
            _muzzle = Deep(_barrel, "Muzzle");
            _touchHole = Deep(_barrel, "TouchHole");

            // Hooks the stock's destruction so a destroyed stock drops its cannon and load; see
            // OnDestroyed.
            WearNTear wear = GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_onDestroyed += OnDestroyed;
            }

            // Missing parts only produce a warning: ShowAim, AimAt and Fire each check for null
            // themselves and do nothing.
            if (_barrel == null || _muzzle == null)
            {
                ModLog.Warn("CannonMount: stock without barrel parts (barrel "
                    + (_barrel != null) + ", muzzle " + (_muzzle != null) + ")");
            }
        }

        private void OnDisable()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonMount.OnDisable()");
            // Ends aiming when this stock is disabled, so CannonAim never keeps ticking a stock
            // that is gone.
            if (CannonAim.Current == this)
            {
                CannonAim.End("the stock is gone");
            }
        }

        /// <summary>
        /// Reads the mounted, loaded and lit state from the ZDO, reporting all three as false when
        /// the view is invalid. The third flag is true only while the cannon is loaded and the fuse
        /// is inside its burn window.
        /// </summary>
        internal CannonStatus Status()
        {
            if (RuleLog.Due("CannonMount.Status", 2)) ModLog.Every("CannonMount.Status", 2, "CannonMount.Status()");
            if (!IsValid)
            {
                return new CannonStatus(false, false, false);
            }

            ZDO z = _nview.GetZDO();
            bool loaded = z.GetBool(KeyLoaded, false);
            CannonStatus answer = new CannonStatus(
                z.GetBool(KeyMounted, false), loaded,
                loaded && FuseBurning(z.GetLong(KeyFuse, 0)));
            if (RuleLog.Due("CannonMount.Status:65", 2)) ModLog.Every("CannonMount.Status:65", 2, "CannonMount.Status: returns " + answer + " (line 65)");
            return answer;
        }

        private void Update()
        {
            try
            {
            if (!IsValid)
            {
                if (RuleLog.Due("CannonMount.Update:72", 2)) ModLog.Every("CannonMount.Update:72", 2, "CannonMount.Update: returns because !IsValid (line 72)");
                return;
            }

            ZDO z = _nview.GetZDO();
            bool mounted = z.GetBool(KeyMounted, false);
            // Shows or hides the barrel to match the networked mounted flag, touching it only when
            // the two differ.
            if (_barrel != null && _barrel.gameObject.activeSelf != mounted)
            {
                _barrel.gameObject.SetActive(mounted);
            }

            // While this client aims this stock, CannonAim drives the barrel. Otherwise the barrel
            // shows the last synced aim, and an unset pitch falls back to the configured cannon
            // pitch.
            if (CannonAim.Current == this)
            {
                CannonAim.Tick(this);
            }
            else
            {
                ShowAim(z.GetFloat(KeyYaw, 0f), z.GetFloat(KeyPitch, ModSettings.CannonPitch.Value));
            }

            // Throttled state log, keyed per instance so each stock logs on its own schedule.
            ModLog.Every("cannon-mount-" + GetInstanceID(), 30,
                "CannonMount: mounted " + mounted
                + ", loaded " + z.GetBool(KeyLoaded, false)
                + ", aiming " + (CannonAim.Current == this)
                + ", yaw " + Fmt(z.GetFloat(KeyYaw, 0f))
                + ", pitch " + Fmt(z.GetFloat(KeyPitch, 0f)));
            }
            catch (NullReferenceException ex)
            {
                // Exceptions are caught and logged, so a failure in one frame is reported without
                // being rethrown out of Update.
                ModLog.Warn("CannonMount.Update: NullReferenceException - an object it used is not set or was taken away - "
                    + ex.GetType().Name + ": " + ex.Message
                    + "\n" + ex.StackTrace);
            }
            catch (MissingReferenceException ex)
            {
                ModLog.Warn("CannonMount.Update: MissingReferenceException - a destroyed Unity object was used - "
                    + ex.GetType().Name + ": " + ex.Message
                    + "\n" + ex.StackTrace);
            }
            catch (Exception ex)
            {
                ModLog.Warn("CannonMount.Update: " + ex.GetType().Name + ": " + ex.Message
                    + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Tells whether a fuse stamped in network milliseconds is still burning. For example, with
        /// a fuse of 100000 and a network time of 102.5 s, the age is 2.5 s, which burns when
        /// CannonFuseSeconds is 3. A zero stamp, a missing ZNet, or a negative age all count as not
        /// burning.
        /// </summary>
        private static bool FuseBurning(long fuse)
        {
            if (RuleLog.Due("CannonMount.FuseBurning", 2)) ModLog.Every("CannonMount.FuseBurning", 2, "CannonMount.FuseBurning(fuse=" + RuleLog.Shown(fuse) + ")");
            if (fuse == 0 || ZNet.instance == null)
            {
                return false;
            }

            // The stamp is divided by 1000.0 so the age comes out in seconds, matching the
            // setting.
            double age = ZNet.instance.GetTimeSeconds() - fuse / 1000.0;
            bool answer = age >= 0 && age < ModSettings.CannonFuseSeconds.Value;
            if (RuleLog.Due("CannonMount.FuseBurning:100", 2)) ModLog.Every("CannonMount.FuseBurning:100", 2, "CannonMount.FuseBurning: returns " + answer + " (line 100)");
            return answer;
        }

        /// <summary>
        /// Yaw turns the pivot about its vertical axis. Pitch is negated on the barrel's X axis
        /// because a positive Euler X in Unity tips the forward axis downward, so a positive pitch
        /// raises the muzzle.
        /// </summary>
        internal void ShowAim(float yaw, float pitch)
        {
            if (RuleLog.Due("CannonMount.ShowAim", 2)) ModLog.Every("CannonMount.ShowAim", 2, "CannonMount.ShowAim(yaw=" + RuleLog.Shown(yaw) + ", pitch=" + RuleLog.Shown(pitch) + ")");
            if (_pivot == null || _barrel == null)
            {
                return;
            }

            _pivot.localRotation = Quaternion.Euler(0f, yaw, 0f);
            _barrel.localRotation = Quaternion.Euler(-pitch, 0f, 0f);
        }

        /// <summary>
        /// Turns to face the spot and sets the barrel elevation that reaches
        /// it at the cannon's speed.
        /// </summary>
        internal Vector3 AimAt(Vector3 spot, out bool reachable)
        {
            // Returns the launch velocity, or zero with reachable false when the pivot or muzzle
            // is missing.
            if (RuleLog.Due("CannonMount.AimAt", 2)) ModLog.Every("CannonMount.AimAt", 2, "CannonMount.AimAt(spot=" + RuleLog.Shown(spot) + ")");
            reachable = false;
            if (_pivot == null || _muzzle == null)
            {
                Vector3 answer = Vector3.zero;
                if (RuleLog.Due("CannonMount.AimAt:120", 2)) ModLog.Every("CannonMount.AimAt:120", 2, "CannonMount.AimAt: returns " + answer + " because _pivot == null || _muzzle == null (line 120)");
                return answer;
            }

            // Only the horizontal offset sets the yaw. A target within about 1 cm horizontally
            // (squared length 0.0001 or less) leaves the previous yaw unchanged, because
            // LookRotation has no direction to use.
            Vector3 flat = spot - transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f)
            {
                // The yaw is stored relative to the stock's own world yaw, wrapped to the range
                // -180 to 180 by DeltaAngle, since ShowAim applies it as a local rotation.
                _localYaw = Mathf.DeltaAngle(transform.eulerAngles.y,
                    Quaternion.LookRotation(flat).eulerAngles.y);
            }

            float speed = Speed();
            LaunchSolution solution = default(LaunchSolution);
            // The muzzle moves when the barrel is raised, so the solve starts from where the
            // muzzle sits at the previous pitch. It then re-poses the barrel at the new pitch and
            // solves again from the moved muzzle. The second pass starts close to the final pose.
            for (int i = 0; i < 2; i++)
            {
                ShowAim(_localYaw, _localPitch);
                solution = LaunchSolver.Solve(Arc(_muzzle.position), Arc(spot), speed,
                    ModSettings.CannonGravity.Value, Time.fixedDeltaTime);
                _localPitch = solution.ElevationDegrees;
            }
            // Poses the barrel at the final pitch; inside the loop it was last posed at the pitch
            // the second solve started from.
            ShowAim(_localYaw, _localPitch);

            reachable = solution.Reachable;
            // Only the owner writes the aim, and at most once per SyncEvery seconds. Other clients
            // pick it up in their Update through ShowAim.
            if (Time.time - _lastSync >= SyncEvery && _nview.IsOwner())
            {
                _lastSync = Time.time;
                _nview.GetZDO().Set(KeyYaw, _localYaw);
                _nview.GetZDO().Set(KeyPitch, _localPitch);
            }

            // The solver's direction is scaled by the cannon's fixed speed, giving the velocity
            // that Light and Fire use.
            Vector3 result = new Vector3(solution.Direction.X,
                solution.Direction.Y, solution.Direction.Z) * speed;
            if (RuleLog.Due("CannonMount.AimAt:140", 2)) ModLog.Every("CannonMount.AimAt:140", 2, "CannonMount.AimAt: returns " + result + " (line 140)");
            return result;
        }

        /// <summary>
        /// Reads only settings, so every stock shares the same muzzle speed; it comes from the
        /// configured range, gravity and pitch through CannonRules.SpeedForRange.
        /// </summary>
        internal static float Speed()
        {
            return CannonRules.SpeedForRange(ModSettings.CannonRange.Value,
                ModSettings.CannonGravity.Value, ModSettings.CannonPitch.Value);
        }

        // ---------------------------------------------------------------
        // The stock
        // ---------------------------------------------------------------

        public string GetHoverName()
        {
            return ItemCatalog.CannonStock.Name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Builds the prompt in priority order: not mounted, loading, lit, empty, then loaded. The
        /// $KEY_ tokens are replaced with the bound keys by Localize when a Localization instance
        /// exists.
        /// </summary>
        public string GetHoverText()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonMount.GetHoverText()");
            if (!IsValid)
            {
                return "";
            }

            CannonStatus s = Status();
            const string use = "[<color=yellow><b>$KEY_Use</b></color>] ";
            const string alt = "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ";

            string text;
            if (!s.Mounted)
            {
                text = ItemCatalog.CannonStock.Name + "\n" + use + "Mount " + ItemCatalog.Cannon.Name;
            }
            else if (_loading)
            {
                text = ItemCatalog.Cannon.Name + " (loading ...)";
            }
            else if (s.Lit)
            {
                text = ItemCatalog.Cannon.Name + " (the fuse burns!)";
            }
            else if (!s.Loaded)
            {
                // The powder count shown is the same PowderPerShot value that Load checks and
                // takes.
                text = ItemCatalog.Cannon.Name + " (empty)\n"
                    + use + "Load (" + PowderPerShot() + " Gunpowder + 1 "
                    + ItemCatalog.CannonBall.Name + " or better)\n"
                    + alt + "Take the cannon off";
            }
            else
            {
                text = ItemCatalog.Cannon.Name + " (loaded)\n"
                    + use + (CannonAim.Current == this ? "Stop aiming" : "Aim") + "\n"
                    + alt + "Take the cannon off";
            }

            string answer = Localization.instance != null
                ? Localization.instance.Localize(text) : text;
            if (RuleLog.Due("CannonMount.GetHoverText:162", 2)) ModLog.Every("CannonMount.GetHoverText:162", 2, "CannonMount.GetHoverText: returns " + answer + " (line 162)");
            return answer;
        }

        /// <summary>
        /// Acts only on a single press by the local player. The alternate use always goes to
        /// Unmount, which applies its own rules. Otherwise an unmounted stock mounts, an empty one
        /// loads, and a loaded one starts aiming if WhyNotAim allows it. While loading or already
        /// aiming this stock, the press does nothing.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (RuleLog.Due("CannonMount.Interact", 2)) ModLog.Every("CannonMount.Interact", 2, "CannonMount.Interact(user=" + RuleLog.Shown(user) + ", hold=" + RuleLog.Shown(hold) + ", alt=" + RuleLog.Shown(alt) + ")");
            Player p = user as Player;
            if (hold || p == null || p != Player.m_localPlayer || !IsValid)
            {
                if (RuleLog.Due("CannonMount.Interact:169", 2)) ModLog.Every("CannonMount.Interact:169", 2, "CannonMount.Interact: returns false because hold || p == null || p != Player.m_localPlayer || !IsValid (line 169)");
                return false;
            }

            CannonStatus s = Status();
            if (alt)
            {
                bool unmounted = Unmount(p, s);
                if (RuleLog.Due("CannonMount.Interact:171", 2)) ModLog.Every("CannonMount.Interact:171", 2, "CannonMount.Interact: returns " + unmounted + " because alt (line 171)");
                return unmounted;
            }
            if (!s.Mounted)
            {
                bool mounted = Mount(p, s);
                if (RuleLog.Due("CannonMount.Interact:172", 2)) ModLog.Every("CannonMount.Interact:172", 2, "CannonMount.Interact: returns " + mounted + " because !s.Mounted (line 172)");
                return mounted;
            }
            if (_loading || CannonAim.Current == this)
            {
                if (RuleLog.Due("CannonMount.Interact:173", 2)) ModLog.Every("CannonMount.Interact:173", 2, "CannonMount.Interact: returns false because _loading || CannonAim.Current == this (line 173)");
                return false;
            }
            if (!s.Loaded)
            {
                bool loadStarted = Load(p, s);
                if (RuleLog.Due("CannonMount.Interact:174", 2)) ModLog.Every("CannonMount.Interact:174", 2, "CannonMount.Interact: returns " + loadStarted + " because !s.Loaded (line 174)");
                return loadStarted;
            }

            // Any refusal goes through Tell, which shows the reason and returns false.
            string why = CannonStateRules.WhyNotAim(s);
            if (why != null)
            {
                bool told = Tell(p, why);
                if (RuleLog.Due("CannonMount.Interact:176", 2)) ModLog.Every("CannonMount.Interact:176", 2, "CannonMount.Interact: returns " + told + " because why != null (line 176)");
                return told;
            }
            bool aiming = CannonAim.Begin(this, p);
            if (RuleLog.Due("CannonMount.Interact:177", 2)) ModLog.Every("CannonMount.Interact:177", 2, "CannonMount.Interact: returns " + aiming + " (line 177)");
            return aiming;
        }

        /// <summary>
        /// Using a held item on the stock mounts it only when that item's drop prefab is the Hand
        /// Cannon; any other item is declined with false.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonMount.UseItem(user=" + RuleLog.Shown(user) + ", item=" + RuleLog.Shown(item) + ")");
            Player p = user as Player;
            if (p == null || item == null || item.m_dropPrefab == null
                || item.m_dropPrefab.name != "GP_Cannon" || !IsValid)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CannonMount.UseItem: returns false because p == null || item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != GunPowderedPrefabs.Cannon || !IsValid (line 184)");
                return false;
            }
            bool answer = Mount(p, Status());
            if (RuleLog.IsOn()) ModLog.Verbose("CannonMount.UseItem: returns " + answer + " (line 185)");
            return answer;
        }

        // ---------------------------------------------------------------
        // Mounting and loading
        // ---------------------------------------------------------------

        private bool Mount(Player p, CannonStatus s)
        {
            // The rules get only whether the player carries a cannon. The Take that follows can
            // still fail, in which case a fixed message is shown instead.
            string why = CannonStateRules.WhyNotMount(s,
                CannonInventory.Count(p.GetInventory(), "GP_Cannon") > 0);
            if (why != null)
            {
                bool told = Tell(p, why);
                if (RuleLog.Due("CannonMount.Mount:191", 2)) ModLog.Every("CannonMount.Mount:191", 2, "CannonMount.Mount: returns " + told + " because why != null (line 191)");
                return told;
            }
            if (!CannonInventory.Take(p.GetInventory(), "GP_Cannon", 1))
            {
                bool told = Tell(p, "You need a Hand Cannon to mount");
                if (RuleLog.Due("CannonMount.Mount:192", 2)) ModLog.Every("CannonMount.Mount:192", 2, "CannonMount.Mount: returns " + told + " because !CannonInventory.Take(p.GetInventory(), GunPowderedPrefabs.Cannon, 1) (line 192)");
                return told;
            }

            // Ownership is claimed before the ZDO writes. A fresh mount is always unloaded.
            Claim();
            _nview.GetZDO().Set(KeyMounted, true);
            _nview.GetZDO().Set(KeyLoaded, false);
            ModLog.Verbose("CannonMount: cannon mounted at " + transform.position.ToString("0.0"));
            p.Message(MessageHud.MessageType.TopLeft, ItemCatalog.Cannon.Name + " mounted");
            if (RuleLog.Due("CannonMount.Mount:198", 2)) ModLog.Every("CannonMount.Mount:198", 2, "CannonMount.Mount: returns true (line 198)");
            return true;
        }

        private bool Unmount(Player p, CannonStatus s)
        {
            string why = CannonStateRules.WhyNotUnmount(s);
            // A load in progress blocks taking the cannon off, because the coroutine would
            // otherwise finish on an unmounted stock.
            if (why != null || _loading)
            {
                bool told = Tell(p, why ?? "Wait for the loading to finish");
                if (RuleLog.Due("CannonMount.Unmount:204", 2)) ModLog.Every("CannonMount.Unmount:204", 2, "CannonMount.Unmount: returns " + told + " because why != null || _loading (line 204)");
                return told;
            }

            // Aiming ends before the flags change, so CannonAim stops ticking a stock that no
            // longer has a cannon.
            if (CannonAim.Current == this)
            {
                CannonAim.End("the cannon was taken off");
            }
            Claim();
            _nview.GetZDO().Set(KeyMounted, false);
            _nview.GetZDO().Set(KeyLoaded, false);
            CannonInventory.Give(p, "GP_Cannon", 1);
            // The status was read before the flags were cleared, so its Loaded flag still says
            // whether a load must be returned.
            if (s.Loaded)
            {
                GiveLoad(p);
            }
            ModLog.Verbose("CannonMount: cannon taken off" + (s.Loaded ? " with its load" : ""));
            p.Message(MessageHud.MessageType.TopLeft, ItemCatalog.Cannon.Name + " taken off");
            if (RuleLog.Due("CannonMount.Unmount:213", 2)) ModLog.Every("CannonMount.Unmount:213", 2, "CannonMount.Unmount: returns true (line 213)");
            return true;
        }

        /// <summary>
        /// The ammo kind loaded in the cannon, defaulting to the cheapest -
        /// see <see cref="KeyBall"/>.
        /// </summary>
        internal string LoadedBall()
        {
            if (RuleLog.Due("CannonMount.LoadedBall", 2)) ModLog.Every("CannonMount.LoadedBall", 2, "CannonMount.LoadedBall()");
            // Passes the stored ball name, or an empty string when the view is invalid, to
            // LoadedOrOld. Fire, GiveLoad and OnDestroyed all use this to learn which ball is in
            // the barrel.
            return CannonAmmoRules.LoadedOrOld(IsValid ? _nview.GetZDO().GetString(KeyBall, "") : "");
        }

        /// <summary>
        /// Gives the load back, ball <b>and</b> powder: taking the
        /// cannon off must not lose what was put in.
        /// </summary>
        private void GiveLoad(Player p)
        {
            if (RuleLog.Due("CannonMount.GiveLoad", 2)) ModLog.Every("CannonMount.GiveLoad", 2, "CannonMount.GiveLoad(p=" + RuleLog.Shown(p) + ")");
            CannonInventory.Give(p, LoadedBall(), 1);
            // The powder given back equals the current PowderPerShot. If that setting changed
            // after loading, the amount returned differs from the amount taken.
            CannonInventory.Give(p, "GP_Gunpowder", PowderPerShot());
        }

        /// <summary>
        /// Only checks and starts the loading coroutine. Nothing is taken from the inventory here;
        /// LoadAtMuzzle takes it when the loading time has run.
        /// </summary>
        private bool Load(Player p, CannonStatus s)
        {
            if (RuleLog.Due("CannonMount.Load", 2)) ModLog.Every("CannonMount.Load", 2, "CannonMount.Load(p=" + RuleLog.Shown(p) + ", s=" + RuleLog.Shown(s) + ")");
            Inventory inv = p.GetInventory();
            // The ball count passed is what CountTaken reports for one ball from what the player
            // carries, checked against the rules along with powder on hand against powder needed.
            string why = CannonStateRules.WhyNotLoad(s,
                CannonInventory.Count(inv, "GP_Gunpowder"),
                PowderPerShot(),
                CannonAmmoRules.CountTaken(1, CannonInventory.BallsCarried(inv)));
            if (why != null)
            {
                bool told = Tell(p, why);
                if (RuleLog.Due("CannonMount.Load:236", 2)) ModLog.Every("CannonMount.Load:236", 2, "CannonMount.Load: returns " + told + " because why != null (line 236)");
                return told;
            }

            StartCoroutine(LoadAtMuzzle(p));
            if (RuleLog.Due("CannonMount.Load:238", 2)) ModLog.Every("CannonMount.Load:238", 2, "CannonMount.Load: returns true (line 238)");
            return true;
        }

        private IEnumerator LoadAtMuzzle(Player p)
        {
            // The loading time shrinks or grows with the player's Cannons skill through
            // SkillRules.CannonLoadSeconds. The first animation waits AnimEvery seconds.
            _loading = true;
            float seconds = SkillRules.CannonLoadSeconds(ModSettings.CannonLoadSeconds.Value,
                GunSkills.Level(p, GunSkills.Cannons));
            float end = Time.time + seconds;
            float nextAnim = Time.time + AnimEvery;
            // The ball shown in hand is the one Choose would pick now. The one actually taken is
            // chosen again at the end, because the inventory may change during the wait.
            bool ballShown = ShowBallInHand(p, seconds,
                CannonAmmoRules.Choose(1,
                    CannonInventory.BallsCarried(p.GetInventory())));
            ModLog.Verbose("CannonMount: loading for " + Fmt(seconds)
                + " s, ball in hand " + ballShown);

            while (Time.time < end)
            {
                // Each frame, cancels the load if the player is gone, dead or more than UseRange
                // away, or if the stock's view is invalid. The flag is cleared before breaking out
                // so a new load can start.
                if (p == null || p.IsDead() || !IsValid
                    || Vector3.Distance(p.transform.position, transform.position) > UseRange)
                {
                    _loading = false;
                    if (p != null)
                    {
                        p.Message(MessageHud.MessageType.Center, "Loading stopped");
                    }
                    ModLog.Verbose("CannonMount: loading stopped (the player left)");
                    yield break;
                }

                // Step decides between stopping, because the networked flag shows the cannon
                // already loaded (for example by another client), triggering the next animation,
                // or just waiting. Each Animate moves the next trigger on by AnimEvery: with a 4 s
                // load started at t, the trigger times are t+1.2, t+2.4 and t+3.6, subject to
                // Step.
                switch (CannonLoadRules.Step(Status().Loaded, Time.time, nextAnim, end, AnimTail))
                {
                    case CannonLoadStep.StopFilled:
                        _loading = false;
                        Tell(p, "The Hand Cannon is already loaded");
                        ModLog.Decision("hand cannon", "loading stopped",
                            "the cannon is already filled - no more fill animation");
                        yield break;
                    case CannonLoadStep.Animate:
                        p.GetZAnim().SetTrigger("interact");
                        nextAnim += AnimEvery;
                        break;
                }
                yield return null;
            }

            // The rules are checked again after the wait, because the player's powder, balls or
            // the cannon's state may have changed since Load checked them.
            _loading = false;
            Inventory inv = p.GetInventory();
            string why = CannonStateRules.WhyNotLoad(Status(),
                CannonInventory.Count(inv, "GP_Gunpowder"), PowderPerShot(),
                CannonAmmoRules.CountTaken(1, CannonInventory.BallsCarried(inv)));
            if (why != null)
            {
                Tell(p, why);
                if (RuleLog.Due("CannonMount.LoadAtMuzzle:268", 2)) ModLog.Every("CannonMount.LoadAtMuzzle:268", 2, "CannonMount.LoadAtMuzzle: stops (yield break) because why != null (line 268)");
                yield break;
            }
            // Powder and ball are taken only now, so a cancelled load costs nothing.
            CannonInventory.Take(inv, "GP_Gunpowder", PowderPerShot());
            // The ball taken is written down so the shot fires it, see Fire.
            string withBall = CannonAmmoRules.Choose(1,
                CannonInventory.BallsCarried(inv));
            CannonInventory.Take(inv, withBall, 1);
            Claim();
            _nview.GetZDO().Set(KeyLoaded, true);
            _nview.GetZDO().Set(KeyBall, withBall);
            // Clearing the fuse stamp makes sure a fresh load never reads as lit from an older
            // stamp.
            _nview.GetZDO().Set(KeyFuse, 0L);
            ModLog.Verbose("CannonMount: loaded with " + withBall);
            p.Message(MessageHud.MessageType.TopLeft, ItemCatalog.Cannon.Name + " loaded");
        }

        /// <summary>
        /// Shows the carried ball in the hand while loading, through the
        /// game's private SetUseHandVisual.
        /// </summary>
        private static bool ShowBallInHand(Player p, float seconds, string ballPrefab)
        {
            // Resolves the name through LoadedOrOld before the ObjectDB lookup, the same way
            // LoadedBall does.
            GameObject ball = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(CannonAmmoRules.LoadedOrOld(ballPrefab)) : null;
            if (UseHandVisual == null || ball == null)
            {
                if (RuleLog.Due("CannonMount.ShowBallInHand:284", 2)) ModLog.Every("CannonMount.ShowBallInHand:284", 2, "CannonMount.ShowBallInHand: returns false because UseHandVisual == null || ball == null (line 284)");
                return false;
            }
            try
            {
                // The arguments follow the target method's parameter order, the prefab and then
                // the duration. Failures are logged and reported as false; only the loading log
                // uses the result.
                UseHandVisual.Invoke(p, new object[] { ball, seconds });
                if (RuleLog.Due("CannonMount.ShowBallInHand:288", 2)) ModLog.Every("CannonMount.ShowBallInHand:288", 2, "CannonMount.ShowBallInHand: returns true (line 288)");
                return true;
            }
            catch (NullReferenceException ex)
            {
                ModLog.Warn("CannonMount: the ball could not be shown in the hand: NullReferenceException - an object it used is not set or was taken away - "
                    + (ex.InnerException ?? ex).Message + "\n" + ex.StackTrace);
                return false;
            }
            catch (MissingReferenceException ex)
            {
                ModLog.Warn("CannonMount: the ball could not be shown in the hand: MissingReferenceException - a destroyed Unity object was used - "
                    + (ex.InnerException ?? ex).Message + "\n" + ex.StackTrace);
                return false;
            }
            catch (Exception ex)
            {
                ModLog.Warn("CannonMount: the ball could not be shown in the hand: "
                    + (ex.InnerException ?? ex).Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Firing
        // ---------------------------------------------------------------

        internal string Light(Player p, Vector3 velocity, float targetFlat)
        {
            string why = CannonStateRules.WhyNotLight(Status(), CannonInventory.HoldsTorch(p));
            // _fireQueued blocks a second light on this client even after the networked fuse
            // window has closed, until the shot has been fired.
            if (why != null || _fireQueued)
            {
                string reason = why ?? "The fuse is already burning";
                if (RuleLog.Due("CannonMount.Light:314", 2)) ModLog.Every("CannonMount.Light:314", 2, "CannonMount.Light: returns " + reason + " because why != null || _fireQueued (line 314)");
                return reason;
            }

            Claim();
            // The network time in milliseconds is stamped into the ZDO, so other clients'
            // FuseBurning sees the fuse lit. For example, 1234.5678 s is stored as 1234567.
            _nview.GetZDO().Set(KeyFuse, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            _fireQueued = true;
            StartCoroutine(FireAfterFuse(p, velocity, targetFlat));
            ModLog.Verbose("CannonMount: fuse lit, " + Fmt(ModSettings.CannonFuseSeconds.Value) + " s to the shot");
            return null;
        }

        private IEnumerator FireAfterFuse(Player p, Vector3 velocity, float targetFlat)
        {
            if (RuleLog.Due("CannonMount.FireAfterFuse", 2)) ModLog.Every("CannonMount.FireAfterFuse", 2, "CannonMount.FireAfterFuse(p=" + RuleLog.Shown(p) + ", velocity=" + RuleLog.Shown(velocity) + ", targetFlat=" + RuleLog.Shown(targetFlat) + ")");
            float end = Time.time + ModSettings.CannonFuseSeconds.Value;
            while (Time.time < end)
            {
                if (_touchHole != null)
                {
                    CannonEffects.PlayFuse(_touchHole.position);
                }
                // Waits FuseSparkEvery between sparks, but the last wait is cut to the time left
                // and never drops below 0.01 s. With 0.05 s left it waits 0.05; with 0.005 s left
                // it waits 0.01.
                yield return new WaitForSeconds(Mathf.Min(FuseSparkEvery, Mathf.Max(0.01f, end - Time.time)));
            }

            // The queue flag is cleared before the checks, so a stock unloaded or taken off during
            // the fuse can be lit again later. That case fires nothing.
            _fireQueued = false;
            if (!IsValid || !Status().Loaded)
            {
                if (RuleLog.Due("CannonMount.FireAfterFuse:335", 2)) ModLog.Every("CannonMount.FireAfterFuse:335", 2, "CannonMount.FireAfterFuse: stops (yield break) because !IsValid || !Status().Loaded (line 335)");
                yield break;
            }
            if (_muzzle != null)
            {
                CannonEffects.PlayMuzzle(_muzzle.position, velocity);
            }
            Fire(p, velocity, targetFlat);
        }

        /// <summary>
        /// Reads the loaded ball before clearing the loaded flag. Because the flag is cleared
        /// first, a missing flight prefab or muzzle still spends the load.
        /// </summary>
        private void Fire(Player p, Vector3 velocity, float targetFlat)
        {
            Claim();
            // The ball written down at loading is what flies - see LoadAtMuzzle.
            string ball = LoadedBall();
            _nview.GetZDO().Set(KeyLoaded, false);

            GameObject prefab = CannonSetup.ProjectileFor(ball);
            if (prefab == null || _muzzle == null)
            {
                ModLog.Warn("CannonMount: no ball flight prefab, the shot is lost");
                return;
            }

            // The flight is spawned at the muzzle facing along the velocity. Arm passes false and
            // the ball name, and then Launch receives the gunner, the stock and the aim. curved is
            // false whenever the prefab has no CannonBallFlight.
            GameObject flight = Object.Instantiate(prefab, _muzzle.position,
                Quaternion.LookRotation(velocity));
            CannonBallFlight flightScript = flight.GetComponent<CannonBallFlight>();
            if (flightScript != null)
            {
                flightScript.Arm(false, ball);
            }
            bool curved = flightScript != null
                && flightScript.Launch(p, transform, velocity, targetFlat);

            GunNoise.Alert(_muzzle.position, 60f, p, "hand cannon shot");
            // Recoil pushes the gunner opposite the horizontal part of the shot, scaled by the
            // setting. It is skipped when there is no player or the setting is zero or less.
            if (p != null && ModSettings.CannonRecoil.Value > 0f)
            {
                // The stock does not move under the shot: the gunner
                // feels the kick instead.
                p.ApplyPushback(-new Vector3(velocity.x, 0f, velocity.z).normalized,
                    ModSettings.CannonRecoil.Value);
            }

            ModLog.Verbose("CannonMount: fired, ball flies " + curved
                + ", velocity " + velocity.ToString("0.0")
                + ", aimed " + Fmt(targetFlat) + " m");
            // A shot ends aiming, so the next aim needs a reload.
            if (CannonAim.Current == this)
            {
                CannonAim.End("fired");
            }
        }

        /// <summary>
        /// Runs when the stock is destroyed, dropping items half a metre above it: the cannon if
        /// one was mounted, and the ball and powder only if it was also loaded. Exceptions are
        /// logged so destruction continues.
        /// </summary>
        private void OnDestroyed()
        {
            try
            {
            if (!IsValid)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("CannonMount.OnDestroyed: returns because !IsValid (line 362)");
                return;
            }
            CannonStatus s = Status();
            Vector3 at = transform.position + Vector3.up * 0.5f;
            if (s.Mounted)
            {
                CannonInventory.Drop("GP_Cannon", 1, at);
            }
            if (s.Mounted && s.Loaded)
            {
                CannonInventory.Drop(LoadedBall(), 1, at);
                CannonInventory.Drop("GP_Gunpowder", PowderPerShot(), at);
            }
            ModLog.Verbose("CannonMount: stock destroyed, dropped cannon " + s.Mounted
                + ", load " + (s.Mounted && s.Loaded));
            }
            catch (NullReferenceException ex)
            {
                ModLog.Warn("CannonMount.OnDestroyed: NullReferenceException - an object it used is not set or was taken away - "
                    + ex.GetType().Name + ": " + ex.Message
                    + "\n" + ex.StackTrace);
            }
            catch (MissingReferenceException ex)
            {
                ModLog.Warn("CannonMount.OnDestroyed: MissingReferenceException - a destroyed Unity object was used - "
                    + ex.GetType().Name + ": " + ex.Message
                    + "\n" + ex.StackTrace);
            }
            catch (Exception ex)
            {
                ModLog.Warn("CannonMount.OnDestroyed: " + ex.GetType().Name + ": " + ex.Message
                    + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Claims the network object only when this client does not already own it. Every ZDO write
        /// in the class follows a call to this or, in AimAt, an ownership check.
        /// </summary>
        private void Claim()
        {
            if (RuleLog.Due("CannonMount.Claim", 2)) ModLog.Every("CannonMount.Claim", 2, "CannonMount.Claim()");
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }
        }

        /// <summary>
        /// Always returns false, so every refusal reported through it tells the interaction caller
        /// that nothing happened.
        /// </summary>
        private static bool Tell(Player p, string why)
        {
            if (RuleLog.Due("CannonMount.Tell", 2)) ModLog.Every("CannonMount.Tell", 2, "CannonMount.Tell(p=" + RuleLog.Shown(p) + ", why=" + RuleLog.Shown(why) + ")");
            p.Message(MessageHud.MessageType.Center, why);
            if (RuleLog.Due("CannonMount.Tell:397", 2)) ModLog.Every("CannonMount.Tell:397", 2, "CannonMount.Tell: returns false (line 397)");
            return false;
        }

        /// <summary>
        /// Rounds the configured powder per shot and never goes below 1. For example, 2.4 gives 2
        /// and 0.3 gives 1. Load, LoadAtMuzzle, GiveLoad and OnDestroyed all use this one value.
        /// </summary>
        internal static int PowderPerShot()
        {
            return Mathf.Max(1, Mathf.RoundToInt(ModSettings.CannonPowderPerShot.Value));
        }

        /// <summary>
        /// Returns the first transform with the name among root and all its descendants, including
        /// inactive ones, or null when root is null or nothing matches.
        /// </summary>
        private static Transform Deep(Transform root, string name)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("CannonMount.Deep(root=" + RuleLog.Shown(root) + ", name=" + RuleLog.Shown(name) + ")");
            if (root == null) return null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name) { Transform found = t; if (RuleLog.IsOn()) ModLog.Verbose("CannonMount.Deep: returns " + found + " because t.name == name (line 406)"); return found; }
            }
            if (RuleLog.IsOn()) ModLog.Verbose("CannonMount.Deep: returns null (line 407)");
            return null;
        }

        /// <summary>
        /// Copies a Unity vector into the ArcVector that LaunchSolver takes.
        /// </summary>
        private static ArcVector Arc(Vector3 v)
        {
            return new ArcVector(v.x, v.y, v.z);
        }

        /// <summary>
        /// Uses the invariant culture so log numbers always use a dot as the decimal mark, whatever
        /// the player's locale.
        /// </summary>
        private static string Fmt(float f)
        {
            return f.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
