using KydlCore.Common;
using GunPowdered.Core;
using UnityEngine;
using HarmonyLib;

namespace GunPowdered.Integrations.Valheim
{
    // The firelock's noise: a shot alerts the creatures within its radius that react by the
    // noise rules, toward the muzzle.
    internal static class GunNoise
    {
        /// <summary>
        /// Harmony field refs into MonsterAI's private state. The names must match the game's own
        /// fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnown = AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
        private static readonly AccessTools.FieldRef<MonsterAI, bool> BeenAtLast = AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");

        // How many creatures the last alert reached.
        internal static int LastAlerted { get; private set; }

        // The last alert in words: what, where and how far.
        internal static string LastNoise { get; private set; } = "";

        // Each creature inside the radius that reacts is alerted toward the muzzle, with the
        // culprit as its target when there is one. Only creatures this client owns are touched.
        internal static int Alert(Vector3 at, float radius, Character culprit, string what)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose("GunNoise.Alert(at=" + at.ToString("0.0") + ", radius=" + radius.ToString("0") + ", culprit=" + RuleLog.Shown(culprit) + ", what=" + what + ")"); }
            int alerted = 0;
            foreach (BaseAI base_ in BaseAI.BaseAIInstances)
            {
                MonsterAI monster = base_ as MonsterAI;
                // Each component is looked up only when the AI entry itself is not null.
                Character character = base_ != null ? base_.GetComponent<Character>() : null;
                ZNetView view = base_ != null ? base_.GetComponent<ZNetView>() : null;
                // A Valheim-destroyed instance compares null under Unity even when a local still holds it - `monster == null` alone.
                if (monster == null || character == null || view == null || !view.IsValid() || !view.IsOwner()) { if (RuleLog.Due("GunNoise.Alert:36", 2.0)) { ModLog.Every("GunNoise.Alert:36", 2.0, "GunNoise.Alert: skips to the next item (continue) because monster == null || c == null || view == null || !view.IsValid() || !view.IsOwner() (line 36)"); } continue; }
                // A culprit answers through the game's own faction table; without one, any creature
                // not of the players' faction counts.
                bool hostile = culprit != null ? BaseAI.IsEnemy(character, culprit) : character.m_faction != Character.Faction.Players;
                // Whether a creature reacts depends on distance against radius, hostility, tamed,
                // dead, and whether it already has a target.
                if (!NoiseRules.Reacts(
                        Vector3.Distance(at, character.transform.position), radius,
                        hostile, character.IsTamed(), character.IsDead(),
                        Target(monster) != null)) { if (RuleLog.Due("GunNoise.Alert:38", 2.0)) { ModLog.Every("GunNoise.Alert:38", 2.0, "GunNoise.Alert: skips to the next item (continue) because !NoiseRules.Reacts(Vector3.Distance(at, c.transform.position), radius, hostile, c.IsTamed(), c.IsDead(), Target(monster) != null) (line 38)"); } continue; }
                // Without a culprit, a creature keeps whatever target it had.
                if (culprit != null) { Target(monster) = culprit; }
                // Points the search at the muzzle. Clearing BeenAtLast keeps the creature from
                // treating that spot as already visited.
                LastKnown(monster) = at;
                BeenAtLast(monster) = false;
                // Called after the fields are set, so the alert starts from the muzzle position.
                monster.Alert();
                alerted++;
                // A diagnostic at most once per 600 s, naming the patches that may have overridden
                // the game's alert.
                if (RuleLog.IsOn() && !monster.IsAlerted() && ModLog.IsDue("GunNoise.AlertPatches", 600.0)) { ModLog.Verbose("GunNoise: Alert() left it unalerted - Harmony patches on BaseAI.SetAlerted: " + PatchOwners(typeof(BaseAI), "SetAlerted") + "; on BaseAI.Alert: " + PatchOwners(typeof(BaseAI), "Alert")); }
                if (RuleLog.IsOn()) { ModLog.Verbose("GunNoise: alerted " + Utils.GetPrefabName(character.gameObject) + " " + Vector3.Distance(at, character.transform.position).ToString("0.0") + " m from it - alerted now " + monster.IsAlerted() + " (can be alerted " + monster.m_canBeAlerted + "), hunts players " + monster.HuntPlayer()); }
            }
            // Overwritten on every call, including an alert that reached no creature.
            LastAlerted = alerted;
            LastNoise = what + " at " + at.ToString("0.0") + ", radius " + radius.ToString("0") + " m";
            ModLog.Info("GunNoise: " + LastNoise + " - " + alerted + " creature(s) alerted"
                         + (culprit != null ? ", hunting " + culprit.m_name : ""));
            return alerted;
        }

        // The owners of the Harmony patches on a method, for when Alert() leaves a creature
        // unalerted: which mods wrap the game's own alert call.
        private static string PatchOwners(System.Type type, string method)
        {
            if (RuleLog.Due("GunNoise.PatchOwners", 2.0)) { ModLog.Every("GunNoise.PatchOwners", 2.0, "GunNoise.PatchOwners(type=" + type + ", method=" + method + ")"); }
            System.Reflection.MethodBase target = AccessTools.Method(type, method);
            Patches info = target != null ? Harmony.GetPatchInfo(target) : null;
            // Null when the method is not found or carries no Harmony patches.
            if (info == null) { if (RuleLog.Due("GunNoise.PatchOwners:59", 2.0)) { ModLog.Every("GunNoise.PatchOwners:59", 2.0, "GunNoise.PatchOwners: returns \"none\" because info == null (line 59)"); } return "none"; }
            System.Collections.Generic.List<string> owners = new System.Collections.Generic.List<string>();
            foreach (Patch patch in info.Prefixes) { owners.Add(patch.owner + " prefix " + (patch.PatchMethod.DeclaringType != null ? patch.PatchMethod.DeclaringType.FullName : null)); }
            foreach (Patch patch in info.Postfixes) { owners.Add(patch.owner + " postfix " + (patch.PatchMethod.DeclaringType != null ? patch.PatchMethod.DeclaringType.FullName : null)); }
            foreach (Patch patch in info.Transpilers) { owners.Add(patch.owner + " transpiler " + (patch.PatchMethod.DeclaringType != null ? patch.PatchMethod.DeclaringType.FullName : null)); }
            { string _r = owners.Count == 0 ? "none" : string.Join(", ", owners.ToArray()); if (RuleLog.Due("GunNoise.PatchOwners:64", 2.0)) { ModLog.Every("GunNoise.PatchOwners:64", 2.0, "GunNoise.PatchOwners: returns " + _r + " (line 64)"); } return _r; }
        }
    }
}
