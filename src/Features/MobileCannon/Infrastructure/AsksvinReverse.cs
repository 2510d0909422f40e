/*
 * Walks a tamed, saddled Asksvin backwards while its rider holds back, and walks it along behind a
 * player who holds its chest rope. The rider's peer turns input into a back flag and a turn value
 * and sends them by RPC; only the owner keeps them. The rope holder is stored in the animal's ZDO,
 * so every peer reads the same leader. On the owner, Drive tries rider reversing first, then the
 * rope, and otherwise undoes whatever it started. Static tables let other code find the instance
 * from a MonsterAI and see which characters are backing.
 */
using System.Collections.Generic;
using HarmonyLib;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using GunPowdered.Features.MobileCannon.Infrastructure;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;

namespace GunPowdered.Features.MobileCannon.Infrastructure
{
    /// <summary>
    /// Lets a tamed Asksvinna walk backwards - when its rider asks for it, and when a player leads it on
    /// the chest rope (<see cref="AsksvinLeadRope"/>).
    /// The owner walks the animal by its own moving code (SetWalk + SetMoveDir) while it keeps its heading.
    /// Without a saddle it cannot be led.
    /// </summary>
    internal sealed class AsksvinReverse : MonoBehaviour
    {
        /// <summary>
        /// RPC names registered in Awake: the ride call carries (back, turn), the lead call carries
        /// the new leader's ZDOID or ZDOID.None.
        /// </summary>
        private const string RpcRide = "gp_rev_ride";
        private const string RpcLead = "gp_rev_lead";

        /// <summary>
        /// ZDO key holding the leading player's ZDOID; only the owner writes it, in RPC_Lead and
        /// LetGo, and every peer reads it through Leader.
        /// </summary>
        private const string KeyLeader = "gp_rev_leader";

        private ZNetView _nview;
        private Character _character;
        private MonsterAI _ai;
        private Tameable _tame;

        /// <summary>
        /// Owner-side copy of the rider's last request, set by RPC_Ride and read by Drive;
        /// _rideBack is cleared in Drive once nobody rides.
        /// </summary>
        private bool _rideBack;
        /// <summary>
        /// Values last sent from this peer's RiderInput, so the RPC only goes out on a change:
        /// holding back with no turn sends once, not every frame.
        /// </summary>
        private bool _sentBack;
        private int _rideTurn;
        private int _sentTurn;

        // the leader the rope was last taken by
        private ZDOID _ledBy = ZDOID.None;
        // how far ahead of the rope the player is when he takes it (m)
        private float _grabAhead;
        // the walk *we* put on
        private bool _leadWalk;

        /// <summary>
        /// Characters currently walked backwards, shared by every instance; Back adds the
        /// character, StopBacking removes it and IsBacking reads it, so an entry means the reversed
        /// move dir is in force.
        /// </summary>
        internal static readonly HashSet<Character> Backing = new HashSet<Character>();
        /// <summary>
        /// Maps each creature's MonsterAI to its instance for Of; filled in Awake and emptied in
        /// OnDestroy.
        /// </summary>
        private static readonly Dictionary<MonsterAI, AsksvinReverse> ByAi = new Dictionary<MonsterAI, AsksvinReverse>();

        /// <summary>
        /// Harmony field reference giving read and write access to the Character's private
        /// m_moveDir.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

        internal bool IsBacking => _character != null && Backing.Contains(_character);

        /// <summary>The player holding this Asksvinna's rope, or ZDOID.None when nobody is leading it.</summary>
        internal ZDOID Leader
        {
            // Reads the ZDO on every call, so a leader the owner writes is seen here once the ZDO
            // syncs.
            get => _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetZDOID(KeyLeader)
                : ZDOID.None;
        }

        /// <summary>True when the saddle is fitted.</summary>
        internal bool Saddled => _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);

        /// <summary>
        /// Caches the sibling components, registers both RPCs only when the view is valid, records
        /// itself in ByAi and adds the chest rope through AsksvinLeadRope.AddTo.
        /// </summary>
        private void Awake()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("AsksvinReverse.Awake()");
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _tame = GetComponent<Tameable>();

            if (_nview != null && _nview.IsValid())
            {
                _nview.Register<bool, int>(RpcRide, RPC_Ride);
                _nview.Register<ZDOID>(RpcLead, RPC_Lead);
            }

            if (_ai != null) ByAi[_ai] = this;
            AsksvinLeadRope.AddTo(this);
        }

        /// <summary>
        /// Removes this instance from both static tables so they keep no destroyed creatures.
        /// </summary>
        private void OnDestroy()
        {
            if (RuleLog.IsOn()) ModLog.Verbose("AsksvinReverse.OnDestroy()");
            if (_ai != null && ByAi.ContainsKey(_ai)) ByAi.Remove(_ai);
            if (_character != null && Backing.Contains(_character)) Backing.Remove(_character);
        }

        /// <summary>The instance on a creature's monster AI, or null when it is not ours.</summary>
        internal static AsksvinReverse Of(MonsterAI ai)
        {
            if (RuleLog.Due("AsksvinReverse.Of", 2.0))
                ModLog.Every("AsksvinReverse.Of", 2.0, "AsksvinReverse.Of(ai=" + RuleLog.Shown(ai) + ")");
            // Null for a null AI or one with no AsksvinReverse registered.
            var result = ai != null && ByAi.Count > 0 && ByAi.TryGetValue(ai, out var reverse) ? reverse : null;
            if (RuleLog.Due("AsksvinReverse.Of:70", 2.0))
                ModLog.Every("AsksvinReverse.Of:70", 2.0, $"AsksvinReverse.Of: returns {result} (line 70)");
            return result;
        }

        /// <summary>
        /// The rider's directional input - whether to go back and which way to turn.
        /// Only changed values are sent.
        /// </summary>
        internal void RiderInput(Vector3 moveDir, bool run)
        {
            // The rules decide from forward input and the run flag whether the rider wants to back
            // up; the turn is only taken while backing and is otherwise sent as 0.
            var back = AsksvinReverseRules.WantsBack(moveDir.z, run);
            int turn = back ? AsksvinReverseRules.TurnInput(moveDir.x) : 0;
            if (back == _sentBack && turn == _sentTurn)
            {
                if (RuleLog.Due("AsksvinReverse.RiderInput:same", 2.0))
                    ModLog.Every("AsksvinReverse.RiderInput:same", 2.0, "AsksvinReverse.RiderInput: unchanged - returns");
                return;
            }
            _sentBack = back;
            _sentTurn = turn;
            // Only the owner acts on the call; RPC_Ride ignores it on any other peer.
            _nview.InvokeRPC(RpcRide, back, turn);
            ModLog.Info($"AsksvinReverse: {name} rider back {back}, turn {turn}");
        }

        /// <summary>
        /// Only the owner keeps the values, because only the owner's Drive moves the animal.
        /// </summary>
        private void RPC_Ride(long sender, bool back, int turn)
        {
            if (!_nview.IsOwner())
            {
                if (RuleLog.IsOn()) ModLog.Verbose("AsksvinReverse.RPC_Ride: not the owner - returns");
                return;
            }
            _rideBack = back;
            _rideTurn = turn;
            ModLog.Verbose($"AsksvinReverse.RPC_Ride: back {back}, turn {turn} - returns");
        }

        /// <summary>
        /// Hitch the rope to the player, or let it go - returns false without a player or a saddle.
        /// The RPC is sent to the owner.
        /// </summary>
        internal bool ToggleLead(Player player)
        {
            // No saddle means no rope: nothing is sent and the leader is unchanged.
            if (player == null || !Saddled)
            {
                ModLog.Verbose("AsksvinReverse.ToggleLead: no player or no saddle - returns false");
                return false;
            }
            var leads = player.GetZDOID();
            // Using the rope this player already holds sends ZDOID.None and releases it; otherwise
            // the player's ZDOID is sent, which also takes the rope from any other holder.
            var leader = Leader == leads ? ZDOID.None : leads;
            _nview.InvokeRPC(RpcLead, leader);
            ModLog.Info($"AsksvinReverse: {name} " + (leader == ZDOID.None
                ? "let go of"
                : "led by the chest rope by") + $" {player.GetPlayerName()}");
            return true;
        }

        private void RPC_Lead(long sender, ZDOID leader)
        {
            if (!_nview.IsOwner())
            {
                if (RuleLog.IsOn()) ModLog.Verbose("AsksvinReverse.RPC_Lead: not the owner - returns");
                return;
            }
            // A change of leader is picked up later in Lead by comparing with _ledBy.
            _nview.GetZDO().Set(KeyLeader, leader);
            ModLog.Verbose($"AsksvinReverse.RPC_Lead: leader {leader} - returns");
        }

        /// <summary>
        /// Walks the animal backwards or on the rope for this frame, on the owner - returns whether it was
        /// driven by the rider or the rope.
        /// </summary>
        internal bool Drive(float dt)
        {
            // Off the owner, with a missing component, or on a dead animal, any backing this peer
            // started is undone and it reports not driven.
            if (_character == null || _ai == null || !_nview.IsValid()
                || !_nview.IsOwner() || _character.IsDead())
            {
                StopBacking();
                if (RuleLog.Due("AsksvinReverse.Drive:117", 2.0))
                    ModLog.Every("AsksvinReverse.Drive:117", 2.0, "AsksvinReverse.Drive: returns false because _character == null || _ai == null || !_nview.IsValid() || !_nview.IsOwner() || _character.IsDead() (line 117)");
                return false;
            }

            // The rider's back request beats the rope and is applied again every frame, turning by
            // _rideTurn.
            if (_rideBack && Ridden()) { Back(dt, _rideTurn); if (RuleLog.Due("AsksvinReverse.Drive:118", 2.0)) ModLog.Every("AsksvinReverse.Drive:118", 2.0, "AsksvinReverse.Drive: returns true because _rideBack && Ridden() (line 118)"); return true; }
            // Clears a back request left by a rider who has since dismounted, so the next rider
            // does not start out walking backwards.
            _rideBack = _rideBack && Ridden();

            var leader = Leader;
            // No leader, no saddle or a rider on board: forget the rope holder, drop the walk Lead
            // set, stop backing and report not driven.
            if (leader == ZDOID.None || !Saddled || Ridden())
            {
                _ledBy = ZDOID.None;
                EndLeadWalk();
                StopBacking();
                if (RuleLog.Due("AsksvinReverse.Drive:ai", 2.0)) ModLog.Every("AsksvinReverse.Drive:ai", 2.0, "AsksvinReverse.Drive: not backed nor led - returns false"); return false;
            }

            // the leader is not loaded here - let go
            var holder = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(leader) : null;
            // When the leader's object is not in the local scene, the rope is released in the ZDO
            // rather than held.
            if (holder == null)
            {
                LetGo("the leader is not loaded");
                if (RuleLog.Due("AsksvinReverse.Drive:123", 2.0)) ModLog.Every("AsksvinReverse.Drive:123", 2.0, "AsksvinReverse.Drive: returns false because go == null (line 123)"); return false;
            }
            var led = Lead(leader, holder.transform.position, dt); if (RuleLog.Due("AsksvinReverse.Drive:lead", 2.0)) ModLog.Every("AsksvinReverse.Drive:lead", 2.0, "AsksvinReverse.Drive: led - returns " + led.ToString());
            return led;
        }

        /// <summary>
        /// One step of walking on the rope - forwards, backwards, holding still or letting go, as the rules
        /// pick from how far the player has moved ahead since taking the rope.
        /// _grabAhead is re-measured every time the leader changes.
        /// </summary>
        private bool Lead(ZDOID leader, Vector3 player, float dt)
        {
            // Measured along the animal's flattened facing: with the rope at (0,0,0), facing +z
            // and the player at (1,0,3), gap is (1,0,3), ahead is 3 and the distance handed to the
            // rules is about 3.16.
            var rope = AsksvinLeadRope.WorldPoint(this);
            var forward = Flat(transform.forward);
            var gap = player - rope; gap.y = 0f;
            var ahead = Vector3.Dot(gap, forward);

            // For a new holder the current ahead becomes the baseline, so on that first frame the
            // player has moved 0 m; the rules get both ahead and the baseline.
            if (leader != _ledBy)
            {
                _ledBy = leader;
                _grabAhead = ahead;
                ModLog.Info($"AsksvinReverse: {name} rope taken, player {ahead:0.00} m ahead of the rope");
            }

            var step = AsksvinReverseRules.Lead(ahead, _grabAhead, gap.magnitude);
            if (ModLog.IsDue("asksvin-lead-" + GetInstanceID(), 2.0))
                ModLog.Every("asksvin-lead-" + GetInstanceID(), 2.0,
                    $"AsksvinReverse: {name} led, player moved {ahead - _grabAhead:0.00} m along it since taking the rope - {step}");
            // The rules answer with a string: "let go", "back", "forward", or anything else, which
            // holds still.
            if (step == "let go")
            {
                LetGo("the player walked off");
                if (RuleLog.Due("AsksvinReverse.Lead:letgo", 2.0)) ModLog.Every("AsksvinReverse.Lead:letgo", 2.0, "AsksvinReverse.Lead: returns false (let go)"); return false;
            }
            if (step == "back")
            {
                // Backing turns no way and drops the lead walk flag first, so StopBacking, not
                // EndLeadWalk, later turns the walk off.
                EndLeadWalk();
                Back(dt, 0f);
                if (RuleLog.Due("AsksvinReverse.Lead:back", 2.0)) ModLog.Every("AsksvinReverse.Lead:back", 2.0, "AsksvinReverse.Lead: returns true (back)"); return true;
            }
            // Every other step ends any backing before moving forward or standing.
            StopBacking();
            if (step == "forward")
            {
                _character.SetWalk(true);
                _leadWalk = true;
                // Walks towards the animal's own flattened facing, so the rope pulls it straight
                // ahead without steering it.
                _ai.MoveTowards(forward, false);
                if (RuleLog.Due("AsksvinReverse.Lead:forward", 2.0)) ModLog.Every("AsksvinReverse.Lead:forward", 2.0, "AsksvinReverse.Lead: returns true (forward)"); return true;
            }
            EndLeadWalk();
            _ai.StopMoving();
            if (RuleLog.Due("AsksvinReverse.Lead:stay", 2.0)) ModLog.Every("AsksvinReverse.Lead:stay", 2.0, "AsksvinReverse.Lead: returns true (stay)");
            return true;
        }

        /// <summary>The walk Lead put on, off - and only that walk.</summary>
        private void EndLeadWalk()
        {
            // Leaves the walk alone when Lead did not turn it on, such as the walk Back holds for
            // reversing.
            if (!_leadWalk) { if (RuleLog.Due("AsksvinReverse.EndLeadWalk:none", 2.0)) ModLog.Every("AsksvinReverse.EndLeadWalk:none", 2.0, "AsksvinReverse.EndLeadWalk: not walking - returns"); return; }
            _leadWalk = false;
            _character.SetWalk(false);
            ModLog.Verbose("AsksvinReverse.EndLeadWalk: walk off - returns");
        }

        /// <summary>
        /// Releases the rope on the owner: undoes walking and backing, then clears the leader in
        /// the ZDO, which the next Drive reads as no leader.
        /// </summary>
        private void LetGo(string why)
        {
            EndLeadWalk();
            StopBacking();
            if (_nview.IsOwner()) _nview.GetZDO().Set(KeyLeader, ZDOID.None);
            ModLog.Info($"AsksvinReverse: {name} let go of the chest rope - {why}");
        }

        private void Back(float dt, float turn)
        {
            // The flattened facing is turned about the vertical axis by the rules' turn step for
            // this frame; with turn 0 it stays the current facing.
            var facing = Quaternion.Euler(0f, AsksvinReverseRules.TurnStep(turn, dt), 0f) * Flat(transform.forward);  // the rider's turn (left/right), or its facing

            _character.SetLookDir(facing, 0f);
            _character.SetRun(false);
            _character.SetWalk(true);              // the walk animation, speed and (remote) sync
            // Facing (0,0,1) gives a move dir of (0,0,-0.5): the body keeps its heading while
            // moving the other way.
            _character.SetMoveDir(-facing * 0.5f); // stride backwards at half its walk speed

            // Look, walk and move are set every frame, but tracking and the log run only when the
            // character joins Backing, once per spell of backing.
            if (!Backing.Add(_character))
            {
                if (RuleLog.Due("AsksvinReverse.Back:180", 2.0))
                    ModLog.Every("AsksvinReverse.Back:180", 2.0, "AsksvinReverse.Back: returns because !Backing.Add(_character) (line 180)");
                return;
            }
            var mode = Ridden() ? "rider" : "chest rope";
            FlightRecorder.Track(_character,
                $"Asksvin backing up ({mode})",
                () => $"walks backwards at half its walk speed, backing {IsBacking}, leader {Leader}");
            ModLog.Info($"AsksvinReverse: {name} walks backwards ({mode})");
        }

        private void StopBacking()
        {
            // Does nothing unless this character was in Backing, so calling it every frame does
            // not keep resetting walk and move dir.
            if (_character == null || !Backing.Remove(_character))
            {
                if (RuleLog.Due("AsksvinReverse.StopBacking:none", 2.0))
                    ModLog.Every("AsksvinReverse.StopBacking:none", 2.0, "AsksvinReverse.StopBacking: was not backing - returns");
                return;
            }
            _character.SetWalk(false);
            _character.SetMoveDir(Vector3.zero);
            ModLog.Info($"AsksvinReverse: {name} stops walking backwards");
        }

        private bool Ridden()
        {
            if (RuleLog.Due("AsksvinReverse.Ridden", 2.0))
                ModLog.Every("AsksvinReverse.Ridden", 2.0, "AsksvinReverse.Ridden()");
            // Ridden means the Tameable has a saddle with a valid user; with no Tameable it is
            // never ridden.
            var saddle = _tame != null ? _tame.m_saddle : null;
            var has_saddled = saddle != null && saddle.HaveValidUser();
            if (RuleLog.Due("AsksvinReverse.Ridden:198", 2.0))
                ModLog.Every("AsksvinReverse.Ridden:198", 2.0, $"AsksvinReverse.Ridden: returns {has_saddled} (line 198)");
            return has_saddled;
        }

        private static Vector3 Flat(Vector3 v)
        {
            if (RuleLog.Due("AsksvinReverse.Flat", 2.0))
                ModLog.Every("AsksvinReverse.Flat", 2.0, $"AsksvinReverse.Flat(v={RuleLog.Shown(v)})");
            v.y = 0f;
            // A near-vertical vector has almost no flat length, so it falls back to world forward
            // instead of normalising near zero: (0,1,0) returns (0,0,1).
            var result = v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
            if (RuleLog.Due("AsksvinReverse.Flat:205", 2.0))
                ModLog.Every("AsksvinReverse.Flat:205", 2.0, $"AsksvinReverse.Flat: returns {result} (line 205)");
            return result;
        }
    }
}
