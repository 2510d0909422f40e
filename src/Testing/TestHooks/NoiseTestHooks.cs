/*
 * Test hooks, looked up by their TestHook names, that check how creatures respond to a blast.
 * MarkBlast copies DynamiteCharge.LastBlast into _noiseAt and clears the stored start distances.
 * Within, Closer and Describe then measure against that point, so MarkBlast needs to be called
 * first; until then _noiseAt is Vector3.zero. Within and Closer each act on the creature that
 * Nearest picks for a prefab name. Describe builds their diagnostic text from public MonsterAI
 * fields and two private ones read through Harmony field refs.
 */
using System.Collections.Generic;
using GunPowdered.Core;
using GunPowdered.Features.Dynamite.Infrastructure;
using GunPowdered.Integrations.Valheim;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

internal static class NoiseTestHooks
{
    /// <summary>
    /// Delegates that read MonsterAI's private current target and last known target position; only
    /// Describe uses them.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnown =
        AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");

    private static Vector3 _noiseAt;
    /// <summary>
    /// Start distance per prefab name, filled by the first Closer call after a MarkBlast.
    /// </summary>
    private static readonly Dictionary<string, float> _startDistance = new Dictionary<string, float>();

    [TestHook("GunPowdered.noiseLast")]
    private static string Last()
    {
        ModLog.Verbose("NoiseTestHooks.Last()");
        // Falls back to a fixed text while GunNoise.LastNoise has no characters.
        string message = (GunNoise.LastNoise.Length > 0 ? GunNoise.LastNoise : "no noise yet")
            + ", alerted " + GunNoise.LastAlerted;
        ModLog.Info("NoiseTestHooks.Last: returns " + message);
        return message;
    }

    [TestHook("GunPowdered.noiseMarkBlast")]
    private static string MarkBlast()
    {
        ModLog.Verbose("NoiseTestHooks.MarkBlast()");
        _noiseAt = DynamiteCharge.LastBlast;
        _startDistance.Clear();

        string message = "noise at " + _noiseAt.ToString("0.0");
        ModLog.Verbose("NoiseTestHooks.MarkBlast: returns " + message);
        return message;
    }

    [TestHook("GunPowdered.noiseCreature")]
    private static string Creature(string prefab)
    {
        ModLog.Verbose("NoiseTestHooks.Creature(prefab=" + prefab + ")");
        MonsterAI monster = Nearest(prefab);
        if (monster == null)
        {
            ModLog.Verbose("NoiseTestHooks.Creature: no " + prefab + " - returns why");

            return "no " + prefab;
        }

        string message = Describe(monster);
        ModLog.Info("NoiseTestHooks.Creature: " + prefab + " returns " + message);

        return message;
    }

    [TestHook("GunPowdered.noiseCreatureWithin")]
    private static string Within(string prefab, double metres)
    {
        ModLog.Verbose("NoiseTestHooks.Within(prefab=" + prefab + ", metres=" + metres + ")");
        MonsterAI monster = Nearest(prefab);
        if (monster == null)
        {
            ModLog.Verbose("NoiseTestHooks.Within: no " + prefab + " - returns why");

            return "not within: no " + prefab;
        }

        // Inclusive test in metres from the marked blast: a creature 7.5 m away passes for metres
        // = 8 and also for metres = 7.5.
        if (Vector3.Distance(monster.transform.position, _noiseAt) <= metres)
        {
            ModLog.Verbose("NoiseTestHooks.Within: returns within");

            return "within";
        }

        string message = "not within: " + Describe(monster);
        // The detail is logged only when ModLog.IsDue allows it under this key, but it is returned
        // either way.
        if (ModLog.IsDue("NoiseTestHooks.Within", 1.0))
        {
            ModLog.Verbose("NoiseTestHooks.Within: returns " + message);
        }

        return message;
    }

    [TestHook("GunPowdered.noiseCreatureCloser")]
    private static string Closer(string prefab, double metres)
    {
        ModLog.Verbose("NoiseTestHooks.Closer(prefab=" + prefab + ", metres=" + metres + ")");
        MonsterAI monster = Nearest(prefab);
        if (monster == null)
        {
            ModLog.Verbose("NoiseTestHooks.Closer: no " + prefab + " - returns why");

            return "not closer: no " + prefab;
        }

        float now = Vector3.Distance(monster.transform.position, _noiseAt);
        float start;
        // The first call for a prefab stores the current distance as its baseline, so that call
        // reports closer only when metres is 0 or less. Later calls compare against that baseline:
        // for example, start 30.0 and now 22.0 gives 8.0, which passes for metres = 5. The
        // baseline belongs to the prefab name, not to one creature.
        if (!_startDistance.TryGetValue(prefab, out start))
        {
            start = now;
            _startDistance[prefab] = now;
            ModLog.Info("NoiseTestHooks.Closer: " + prefab + " starts " + now.ToString("0.0") + " m from the blast");
        }

        if (start - now >= metres)
        {
            ModLog.Info("NoiseTestHooks.Closer: " + prefab + " " + start.ToString("0.0") + " -> " + now.ToString("0.0") + " m - returns closer");

            return "closer";
        }

        string message = "not closer: start " + start.ToString("0.0") + " m, now " + now.ToString("0.0")
            + " m; " + Describe(monster);
        if (ModLog.IsDue("NoiseTestHooks.Closer", 1.0))
        {
            ModLog.Verbose("NoiseTestHooks.Closer: returns " + message);
        }

        return message;
    }

    // Reads the test lab's own creature hostility flag; the hook never changes it.
    [TestHook("GunPowdered.labHostile")]
    private static string LabHostile()
    {
        ModLog.Verbose("NoiseTestHooks.LabHostile()");
        // The lab type is found by name at run time; if either the type or its Enabled field is
        // absent, the hook reports that instead of failing.
        System.Type state = AccessTools.TypeByName("DrakesTestLab.Bootstrap.CreatureHostilityState");
        System.Reflection.FieldInfo enabled = state != null ? AccessTools.Field(state, "Enabled") : null;
        // Enabled is read as a static bool and its negation is reported, so Enabled = true yields
        // "creatures hostile False".
        string message = enabled == null ? "lab flag not found"
            : "creatures hostile " + !(bool) enabled.GetValue(null);
        ModLog.Info("NoiseTestHooks.LabHostile: returns " + message);

        return message;
    }

    private static string Describe(MonsterAI m)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Verbose("NoiseTestHooks.Describe(m=" + m + ")");
        }
        Character target = Target(m);
        Character self = m.GetComponent<Character>();
        // Creatures without a Character component report zero speed.
        Vector3 velocity = self != null ? self.GetVelocity() : Vector3.zero;

        // Speed drops the vertical component, so a velocity of (3, -9, 4) reads 5.0 m/s. The last
        // known position is given as its distance from the blast point, not as coordinates.
        return "alerted " + m.IsAlerted() + " (can be alerted " + m.m_canBeAlerted + "), target "
            + (target != null ? target.m_name : "none") + ", last known "
            + Vector3.Distance(LastKnown(m), _noiseAt).ToString("0.0") + " m from the blast, now "
            + Vector3.Distance(m.transform.position, _noiseAt).ToString("0.0") + " m from the blast"
            + ", at " + m.transform.position.ToString("0.0")
            + ", speed " + new Vector3(velocity.x, 0f, velocity.z).magnitude.ToString("0.0") + " m/s"
            + ", circle every " + m.m_circleTargetInterval.ToString("0")
            + " s for " + m.m_circleTargetDuration.ToString("0") + " s at "
            + m.m_circleTargetDistance.ToString("0") + " m";
    }

    /// <summary>
    /// Picks the living creature whose prefab name equals prefab exactly and that is closest to the
    /// local player, not to the blast. Non-MonsterAI instances are ignored, and ties keep the first
    /// one found because the comparison is strict. Null comes back when nothing matches or there is
    /// no local player.
    /// </summary>
    private static MonsterAI Nearest(string prefab)
    {
        if (RuleLog.Due("NoiseTestHooks.Nearest", 2.0))
        {
            ModLog.Every("NoiseTestHooks.Nearest", 2.0, "NoiseTestHooks.Nearest(prefab=" + prefab + ")");
        }
        Player player = Player.m_localPlayer;
        MonsterAI nearest = null;
        float nearestDistance = float.MaxValue;
        foreach (BaseAI any in BaseAI.BaseAIInstances)
        {
            MonsterAI monster = any as MonsterAI;
            Character character = monster != null ? monster.GetComponent<Character>() : null;
            if (character == null || character.IsDead() || Utils.GetPrefabName(character.gameObject) != prefab || player == null)
            {
                if (RuleLog.Due("NoiseTestHooks.Nearest:131", 2.0))
                {
                    ModLog.Every("NoiseTestHooks.Nearest:131", 2.0, "NoiseTestHooks.Nearest: skips to the next item (continue) because c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != prefab || p == null (line 131)");
                }

                continue;
            }

            float distance = Vector3.Distance(character.transform.position, player.transform.position);
            if (distance < nearestDistance)
            {
                nearest = monster;
                nearestDistance = distance;
            }
        }

        MonsterAI returns = nearest;
        if (RuleLog.Due("NoiseTestHooks.Nearest:135", 2.0))
        {
            ModLog.Every("NoiseTestHooks.Nearest:135", 2.0, $"NoiseTestHooks.Nearest: returns {returns} (line 135)");
        }

        return returns;
    }
}
