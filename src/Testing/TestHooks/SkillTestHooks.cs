/*
 * Lets a test read or overwrite the local player's level in one of three mod skills by name.
 * TryType maps the name to a skill type. SetSkill then writes the level straight into the game's
 * private skill fields through Harmony's Traverse. SkillOf reads the level back and reports the
 * timings SkillRules derives from it. Both hooks return a text line instead of throwing when the
 * player or the skill is missing.
 */
using GunPowdered.Features.Skilling.Domain;
using GunPowdered.Features.Skilling.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

internal static class SkillTestHooks
{
    private static bool TryType(string name, out Skills.SkillType type)
    {
        // Only these three exact, case-sensitive names resolve; anything else, such as "muskets",
        // maps to None and makes TryType return false.
        type = name == "Explosives" ? GunSkills.Explosives
            : name == "Muskets" ? GunSkills.Muskets
            : name == "Cannons" ? GunSkills.Cannons : Skills.SkillType.None;
        bool result = type != Skills.SkillType.None;
        ModLog.Verbose($"SkillTestHooks.TryType({name}): returns {result}");
        return result;
    }

    [TestHook("GunPowdered.setSkill")]
    private static string SetSkill(string name, double level)
    {
        ModLog.Verbose($"SkillTestHooks.SetSkill(name={name}, level={level})");
        Player p = Player.m_localPlayer;
        if (p == null || !TryType(name, out Skills.SkillType type))
        {
            ModLog.Verbose("SkillTestHooks.SetSkill: no player or unknown skill - returns why");
            return "no player or unknown skill " + name;
        }
        // GetSkill is invoked by reflection on the player's Skills object; the null check below
        // covers the case where it yields no skill for this type.
        object skill = Traverse.Create(p.GetSkills()).Method("GetSkill", type).GetValue();
        if (skill == null)
        {
            ModLog.Verbose("SkillTestHooks.SetSkill: the game has no such skill - returns why");
            return $"no skill {name} in the game";
        }
        Traverse.Create(skill).Field("m_level").SetValue((float)level);
        // The accumulator is zeroed along with the level, so progress stored before the call does
        // not remain on the new level.
        Traverse.Create(skill).Field("m_accumulator").SetValue(0f);
        // The level is read back through GetSkillLevel rather than echoing the input, so the reply
        // shows what the game now reports, e.g. "Muskets set to 42.0".
        string result = $"{name} set to {p.GetSkillLevel(type):0.0}";
        ModLog.Info("SkillTestHooks.SetSkill: returns " + result);
        return result;
    }

    [TestHook("GunPowdered.skillOf")]
    private static string SkillOf(string name)
    {
        ModLog.Verbose($"SkillTestHooks.SkillOf(name={name})");
        Player p = Player.m_localPlayer;
        if (p == null || !TryType(name, out Skills.SkillType type))
        {
            ModLog.Verbose("SkillTestHooks.SkillOf: no player or unknown skill - returns why");
            return "no player or unknown skill " + name;
        }
        // All five timings are computed from this one level whatever skill was named, so "Cannons"
        // still reports a musket reload and fuse times. Cannon load is passed a base of 1, so it
        // reads as a multiplier.
        float level = GunSkills.Level(p, type);
        string result = $"{name} {level:0.0}: reload {SkillRules.MusketReloadSeconds(level):0.00} s, " +
                        $"fuse {SkillRules.DynamiteFuseSeconds(level):0.00} s, " +
                        $"grenade {SkillRules.GrenadeFuseSeconds(level):0.00} s, " +
                        $"cannon load x{SkillRules.CannonLoadSeconds(1f, level):0.000}, " +
                        $"blunt x{SkillRules.CannonBluntFactor(level):0.00}";
        ModLog.Info("SkillTestHooks.SkillOf: returns " + result);
        return result;
    }
}
