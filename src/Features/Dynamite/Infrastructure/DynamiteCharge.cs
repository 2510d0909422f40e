/*
 * Runs one placed dynamite charge from lighting to explosion. A player with an equipped torch
 * interacts, Light picks a fuse length from the Explosives skill and sends an RPC, and the owner
 * of the network object records the lighting time, lighter and fuse in the shared ZDO. Every peer
 * reads those ZDO values each frame to show the countdown text and to hide the unlit sparkle. Only
 * the owner spawns sparks and, once DynamiteRules says the fuse has run out, triggers the blast
 * and destroys the object. Timing uses the network clock, so all peers count from the same moment.
 */
using GunPowdered.Core;
using GunPowdered.Features.Dynamite.Domain;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Features.Dynamite.Infrastructure
{
    /// <summary>
    /// A placed charge of dynamite. Light it with a torch, run, it blows. This is lighting, the countdown,
    /// the spark and the blast.
    /// </summary>
    internal sealed class DynamiteCharge : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Stored as milliseconds so it fits a ZDO long; for example, lighting at 125.5 s network
        /// time is stored as 125500, and LitAt reads it back as 125.5.
        /// </summary>
        internal const string LitKey = "gp_dyn_lit";       // long ms of ZNet time when lit; unset or -1 means not lit yet
        /// <summary>
        /// Player ID of whoever lit the charge, or 0 when the lighter was not a Player; Blow looks
        /// the player up from this to credit the blast.
        /// </summary>
        internal const string LighterKey = "gp_dyn_lighter";
        internal const string FuseKey = "gp_dyn_fuse";      // float seconds this charge burns for
        /// <summary>
        /// RPC name registered in Awake and invoked by Light; it carries the lighter's player ID
        /// and the fuse length.
        /// </summary>
        private const string LightRpc = "GP_DynamiteLight";
        private const float SparkEvery = 0.35f;            // seconds between sparks

        // The sparkle child shows while the charge is not lit and is hidden once the fuse burns.
        private const string SparkleChild = "gp_sparkle";
        /// <summary>
        /// Cached result of the sparkle lookup; _sparkleChecked makes the Find run only once, even
        /// when the child is absent, so a missing sparkle stays null without repeated searches.
        /// </summary>
        private Transform _sparkle;
        private bool _sparkleChecked;
        private ZNetView _nview;
        /// <summary>
        /// Time.time at which the owner next spawns sparks; it starts at 0, so the first sparks
        /// come on the first owner frame after lighting.
        /// </summary>
        private float _nextSpark;
        /// <summary>
        /// Time.time gate that limits the countdown message to once every 0.1 s.
        /// </summary>
        private float _nextTimer;
        /// <summary>
        /// Set at the start of Blow so Update stops running the charge logic after the blast, even
        /// if the object lingers.
        /// </summary>
        private bool _blown;
        /// <summary>
        /// Count of spark rounds, used with FuseSoundEvery to pick which rounds include the sound.
        /// </summary>
        private int _sparks;
        private const int FuseSoundEvery = 3;               // the sound is loud; every third spark

        /// <summary>
        /// Kind id; Kind resolves it through DynamiteSetup on every access to get the name, the
        /// radius and whether a timer shows.
        /// </summary>
        public string m_kindId = "GP_DynamiteStick";

        /// <summary>
        /// Shows the sparkle child while the charge is unlit and hides it once lit, calling
        /// SetActive only when the state changes; it runs on every peer because it reads the lit
        /// time from the shared ZDO.
        /// </summary>
        private void UpdateSparkle()
        {
            if (!_sparkleChecked)
            {
                _sparkle = transform.Find(SparkleChild);
                _sparkleChecked = true;
            }

            if (_sparkle == null) { if (RuleLog.Due("DynamiteCharge.UpdateSparkle:none", 2.0)) { ModLog.Every("DynamiteCharge.UpdateSparkle:none", 2.0, "DynamiteCharge.UpdateSparkle: no sparkle - returns"); } return; }
            bool visible = !IsLit;
            if (_sparkle.gameObject.activeSelf == visible) { if (RuleLog.Due("DynamiteCharge.UpdateSparkle:same", 2.0)) { ModLog.Every("DynamiteCharge.UpdateSparkle:same", 2.0, "DynamiteCharge.UpdateSparkle: unchanged - returns"); } return; }
            _sparkle.gameObject.SetActive(visible);
            ModLog.Verbose("DynamiteCharge: sparkle " + (visible ? "shown" : "hidden (fuse lit)") + " at " + transform.position.ToString("0.0"));
        }

        /// <summary>Whether the sparkle is there, shown and playing, and its colour.</summary>
        internal string SparkleReport()
        {
            // Looks the child up afresh rather than using the cached _sparkle, so the report
            // reflects the current hierarchy.
            Transform t = transform.Find(SparkleChild);
            ParticleSystem ps = t != null ? t.GetComponent<ParticleSystem>() : null;
            // Uses activeInHierarchy, so a sparkle under an inactive parent counts as hidden; a
            // child without a ParticleSystem reports "sparkle none".
            string report = ps == null ? "sparkle none"
                : "sparkle " + (t.gameObject.activeInHierarchy ? "shown" : "hidden")
                + ", playing " + ps.isPlaying
                + ", colour " + ps.main.startColor.color.ToString("0.00");
            ModLog.Verbose("DynamiteCharge.SparkleReport: returns " + report);
            return report;
        }
        private DynamiteSetup.ChargeKind Kind => DynamiteSetup.KindOfCharge(m_kindId);
        /// <summary>
        /// Shared by all charges: the number of blasts in this process and the position of the
        /// latest one.
        /// </summary>
        internal static int Blasts { get; private set; }
        internal static Vector3 LastBlast { get; private set; }

        private void Awake()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("DynamiteCharge.Awake()"); }

            _nview = GetComponent<ZNetView>();
            // The RPC is registered only when the view has a ZDO, so a charge without one cannot
            // receive a light request.
            if (_nview != null && _nview.GetZDO() != null)
            {
                _nview.Register<long, float>(LightRpc, RPC_Light);
            }
        }

        // When it was lit, in ZNet seconds, or -1.
        internal double LitAt => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(LitKey, -1L) / 1000.0 : -1.0;
        /// <summary>
        /// Any stored time of 0 or more counts as lit; the -1 default and the -1.0 returned for an
        /// invalid view both read as unlit.
        /// </summary>
        internal bool IsLit => LitAt >= 0.0;
        /// <summary>
        /// 4 s is the fallback when no fuse was stored or the view is invalid.
        /// </summary>
        internal float Fuse => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(FuseKey, 4f) : 4f;
        public string GetHoverName() => Kind.Name;
        public float GetHoverOffset() => 0.2f;

        public string GetHoverText()
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("DynamiteCharge.GetHoverText()"); }

            // The lit text is built directly and not passed through Localize, unlike the unlit
            // prompt below.
            if (IsLit) { string __r = Kind.Name + "\nThe fuse is burning - get away! (" + DynamiteRules.FuseLeft(LitAt, Now(), Fuse).ToString("0.0") + " s)"; return __r; }
            string result = Localization.instance.Localize(Kind.Name + "\n[<color=yellow><b>$KEY_Use</b></color>] Light the fuse (hold a Torch)"); if (RuleLog.Due("DynamiteCharge.GetHoverText:82", 2.0)) { ModLog.Every("DynamiteCharge.GetHoverText:82", 2.0, "DynamiteCharge.GetHoverText: returns " + result + " (line 82)"); } return result;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (RuleLog.Due("DynamiteCharge.Interact", 2.0)) { ModLog.Every("DynamiteCharge.Interact", 2.0, "DynamiteCharge.Interact(user=" + RuleLog.Shown(user) + ", hold=" + RuleLog.Shown(hold) + ", alt=" + RuleLog.Shown(alt) + ")"); }

            // Holding the use key does nothing; a press succeeds only when Light returns null,
            // which is its success value.
            return !hold && Light(user) == null;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;        // a torch does not "use"; Light takes it

        /// <summary>Light the fuse. Anyone may; the skill sets how long it burns.</summary>
        internal string Light(Humanoid user)
        {
            // Light reports failure as a reason string and success as null; a missing or invalid
            // view, or no user, gives "no stick".
            if (_nview == null || !_nview.IsValid() || user == null) { if (RuleLog.Due("DynamiteCharge.Light:96", 2.0)) { ModLog.Every("DynamiteCharge.Light:96", 2.0, "DynamiteCharge.Light: returns \"no stick\" because _nview == null || !_nview.IsValid() || user == null (line 96)"); } return "no stick"; }

            // DynamiteRules chooses the refusal reason from whether the charge is already lit and
            // whether a torch is equipped; the reason is shown to the user and returned.
            string why = DynamiteRules.WhyNotLight(IsLit, TorchInHand(user));
            if (why != null)
            {
                user.Message(MessageHud.MessageType.Center, why);
                string __r = why; if (RuleLog.Due("DynamiteCharge.Light:101", 2.0)) { ModLog.Every("DynamiteCharge.Light:101", 2.0, "DynamiteCharge.Light: returns " + __r + " (line 101)"); } return __r;
            }

            Player player = user as Player;
            // The fuse length is chosen on the lighter's side from their Explosives skill level
            // and sent with the RPC, so the owner stores the lighter's value.
            float fuse = GunPowdered.Features.Skilling.Domain.SkillRules.DynamiteFuseSeconds(GunPowdered.Features.Skilling.Infrastructure.GunSkills.Level(user, GunPowdered.Features.Skilling.Infrastructure.GunSkills.Explosives));
            // Non-player humanoids are sent as player ID 0; the handler acts only on the owner, so
            // just one peer writes the ZDO.
            _nview.InvokeRPC(LightRpc, player != null ? player.GetPlayerID() : 0L, fuse);
            // The skill gain and the message happen on the lighter's side right after the request
            // is sent, not after the owner accepts it.
            GunPowdered.Features.Skilling.Infrastructure.GunSkills.Raise(user, GunPowdered.Features.Skilling.Infrastructure.GunSkills.Explosives, 1f);
            user.Message(MessageHud.MessageType.Center, "The fuse is burning - get away!");
            ModLog.Info("DynamiteCharge: " + Kind.Name + " lit at " + transform.position.ToString("0.0") + ", fuse " + fuse.ToString("0.00") + " s (Explosives skill)");
            return null;
        }

        private void RPC_Light(long sender, long playerId, float fuse)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("DynamiteCharge.RPC_Light(sender=" + RuleLog.Shown(sender) + ", playerId=" + RuleLog.Shown(playerId) + ", fuse=" + fuse + ")"); }

            // Only the owner writes, and a light request for a charge that is already lit is
            // ignored, which keeps the first lighting time and lighter.
            if (!_nview.IsOwner() || IsLit) return;
            ZDO zdo = _nview.GetZDO();
            zdo.Set(LitKey, (long)(Now() * 1000.0));     // ZNet time, in ms, so the countdown is the same for everyone
            zdo.Set(LighterKey, playerId);
            // A fuse of 0.5 s or less falls back to 4 s; for example, 0.3 is stored as 4, while
            // 0.6 is kept.
            zdo.Set(FuseKey, fuse > 0.5f ? fuse : 4f);
            // Reports the lit fuse to GunNoise with 15, against the 60 or 90 that Blow uses for
            // the blast.
            Integrations.Valheim.GunNoise.Alert(transform.position, 15f, Player.GetPlayer(playerId), "dynamite fuse lit");
        }

        private void Update()
        {
            if (_blown || _nview == null || !_nview.IsValid()) { if (RuleLog.Due("DynamiteCharge.Update:126", 2.0)) { ModLog.Every("DynamiteCharge.Update:126", 2.0, "DynamiteCharge.Update: returns because _blown || _nview == null || !_nview.IsValid() (line 126)"); } return; }
            // Countdown and the sparkle run for every peer before the owner check, so non-owners
            // still see the timer and the sparkle change.
            Countdown();
            UpdateSparkle();
            // Sparks and the blast below run only on the owner, so one peer decides when the
            // charge blows and destroys it.
            if (!_nview.IsOwner()) { if (RuleLog.Due("DynamiteCharge.Update:129", 2.0)) { ModLog.Every("DynamiteCharge.Update:129", 2.0, "DynamiteCharge.Update: returns because !_nview.IsOwner() (line 129)"); } return; }

            double lit = LitAt;
            if (lit < 0.0) { if (RuleLog.Due("DynamiteCharge.Update:131", 2.0)) { ModLog.Every("DynamiteCharge.Update:131", 2.0, "DynamiteCharge.Update: returns because lit < 0d (line 131)"); } return; }

            double now = Now();
            ModLog.Every("dynamite-fuse", 1.0,
                "DynamiteCharge: fuse at " + transform.position.ToString("0.0") + ", " + DynamiteRules.FuseLeft(lit, now, Fuse).ToString("0.0") + " s left");

            // Sparks come every 0.35 s of local time while the fuse burns.
            if (Time.time >= _nextSpark) { _nextSpark = Time.time + SparkEvery; Sparks(); }
            // The blast check compares network time with the stored lighting time and fuse, so it
            // does not depend on this peer's frame timing.
            if (DynamiteRules.Blows(lit, now, Fuse)) { Blow(); }
        }

        internal static string LastTimerText { get; private set; }
        internal static int TimerShows { get; private set; }
        /// <summary>
        /// Shows a centre-screen timer to the local player for kinds that show one, at most every
        /// 0.1 s, and only when DynamiteRules accepts the player's distance against the blast
        /// radius; LastTimerText and TimerShows record the last text and how often it was shown.
        /// </summary>
        private void Countdown()
        {
            if (RuleLog.Due("DynamiteCharge.Countdown", 2.0)) { ModLog.Every("DynamiteCharge.Countdown", 2.0, "DynamiteCharge.Countdown()"); }

            DynamiteSetup.ChargeKind kind = Kind;
            if (!kind.ShowsTimer || Time.time < _nextTimer) { if (RuleLog.Due("DynamiteCharge.Countdown:152", 2.0)) { ModLog.Every("DynamiteCharge.Countdown:152", 2.0, "DynamiteCharge.Countdown: returns because !kind.ShowsTimer || Time.time < _nextTimer (line 152)"); } return; }

            double lit = LitAt;
            Player me = Player.m_localPlayer;
            if (lit < 0.0 || me == null || MessageHud.instance == null) { if (RuleLog.Due("DynamiteCharge.Countdown:155", 2.0)) { ModLog.Every("DynamiteCharge.Countdown:155", 2.0, "DynamiteCharge.Countdown: returns because lit < 0d || me == null || MessageHud.instance == null (line 155)"); } return; }
            // The 0.1 s throttle is set only after the unlit and no-player checks, so an unlit
            // charge is rechecked every frame.
            _nextTimer = Time.time + 0.1f;

            float d = Vector3.Distance(me.transform.position, transform.position);
            if (!DynamiteRules.ShowsTimer(d, kind.Radius())) { if (RuleLog.Due("DynamiteCharge.Countdown:158", 2.0)) { ModLog.Every("DynamiteCharge.Countdown:158", 2.0, "DynamiteCharge.Countdown: returns because !DynamiteRules.ShowsTimer(d, kind.Radius()) (line 158)"); } return; }

            LastTimerText = DynamiteRules.TimerText(kind.Name, DynamiteRules.FuseLeft(lit, Now(), Fuse));
            TimerShows++;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, LastTimerText, 0, null, false, true);
        }

        private void Blow()
        {
            // Marked first so Update cannot call Blow a second time.
            _blown = true;
            // The blast point is 0.15 units above the charge.
            Vector3 where = transform.position + (Vector3.up * 0.15f);
            // An unset lighter key reads as 0; if no player is found, lighter is null and the log
            // says "nobody known".
            Player lighter = Player.GetPlayer(_nview.GetZDO().GetLong(LighterKey, 0L));

            int made = DynamiteSetup.Blast(Kind, where, lighter);
            // The pack kind gets 90 for the blast noise, and any other kind gets 60.
            Integrations.Valheim.GunNoise.Alert(where, Kind == DynamiteSetup.PackKind ? 90f : 60f, lighter, Kind.Name + " blast");

            Blasts++;
            LastBlast = where;
            ModLog.Info("DynamiteCharge: " + Kind.Name + " blast at " + where.ToString("0.0") + " (radius " + Kind.Radius().ToString("0.#")
                + " m), " + made + " object(s) made, lit by " + (lighter != null ? lighter.GetPlayerName() : "nobody known"));

            // Removed through ZNetScene rather than Object.Destroy, by the owner that triggered
            // the blast.
            ZNetScene.instance.Destroy(gameObject);
        }

        // A little fizz while it burns: a torch flare, and the fuse sound on every third spark.
        private static readonly string[] SparkEffects = { "vfx_torch_hit", "sfx_gp_fuse_quiet" };
        private void Sparks()
        {
            if (RuleLog.Due("DynamiteCharge.Sparks", 2.0)) { ModLog.Every("DynamiteCharge.Sparks", 2.0, "DynamiteCharge.Sparks()"); }

            if (ZNetScene.instance == null) return;
            Vector3 sparkAt = transform.position + (Vector3.up * 0.35f);
            // Counted before the loop, so the sound is spawned on the 3rd, 6th, 9th round and so
            // on; at 0.35 s per round, that is about every 1.05 s.
            _sparks++;
            foreach (string name in SparkEffects)
            {
                GameObject fx = ZNetScene.instance.GetPrefab(name);
                // A missing prefab is skipped on its own, so one absent effect does not stop the
                // other.
                if (fx == null) { if (RuleLog.Due("DynamiteCharge.Sparks:187", 2.0)) { ModLog.Every("DynamiteCharge.Sparks:187", 2.0, "DynamiteCharge.Sparks: skips to the next item (continue) because fx == null (line 187)"); } continue; }
                // A prefab with a ZSFX in any child, even an inactive one, counts as the sound and
                // is skipped on rounds not divisible by FuseSoundEvery; other effects spawn every
                // round.
                if (fx.GetComponentInChildren<ZSFX>(true) != null && _sparks % FuseSoundEvery != 0) { if (RuleLog.Due("DynamiteCharge.Sparks:189", 2.0)) { ModLog.Every("DynamiteCharge.Sparks:189", 2.0, "DynamiteCharge.Sparks: skips to the next item (continue) because sound && _sparks % FuseSoundEvery != 0 (line 189)"); } continue; }
                // Spawned locally with Object.Instantiate, facing up.
                Object.Instantiate(fx, sparkAt, Quaternion.LookRotation(Vector3.up));
            }
        }

        // A torch equipped in the hand.
        internal static bool TorchInHand(Humanoid user)
        {
            if (RuleLog.Due("DynamiteCharge.TorchInHand", 2.0)) { ModLog.Every("DynamiteCharge.TorchInHand", 2.0, "DynamiteCharge.TorchInHand(user=" + RuleLog.Shown(user) + ")"); }

            // A null user or a null inventory means no torch.
            Inventory inv = user != null ? user.GetInventory() : null;
            if (inv == null) { if (RuleLog.Due("DynamiteCharge.TorchInHand:203", 2.0)) { ModLog.Every("DynamiteCharge.TorchInHand:203", 2.0, "DynamiteCharge.TorchInHand: returns false because inv == null (line 203)"); } return false; }
            foreach (ItemDrop.ItemData scan in inv.GetAllItems())
            {
                // Any equipped item of torch type counts; the scan covers the whole inventory, not
                // a particular hand slot.
                if (scan.m_equipped && scan.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) { if (RuleLog.Due("DynamiteCharge.TorchInHand:205", 2.0)) { ModLog.Every("DynamiteCharge.TorchInHand:205", 2.0, "DynamiteCharge.TorchInHand: returns true because i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch (line 205)"); } return true; }
            }
            if (RuleLog.Due("DynamiteCharge.TorchInHand:206", 2.0)) { ModLog.Every("DynamiteCharge.TorchInHand:206", 2.0, "DynamiteCharge.TorchInHand: returns false (line 206)"); } return false;
        }

        // The one equal clock for everyone: ZNet time, or local time when there is no network.
        private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }
}
