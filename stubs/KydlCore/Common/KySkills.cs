// Replacement of the core library (KydlCore), written from the mod's calls: custom skills. Each id
// gets a fixed skill type (from the id's stable hash); the core plug-in's Harmony postfix on
// Skills.GetSkillDef hands the game the definition of such a type.
using System.Collections.Generic;
using UnityEngine;

namespace KydlCore.Common
{
    public static class KySkills
    {
        private static readonly Dictionary<string, Skills.SkillType> Ids = new Dictionary<string, Skills.SkillType>();
        private static readonly Dictionary<Skills.SkillType, Skills.SkillDef> Defs = new Dictionary<Skills.SkillType, Skills.SkillDef>();

        /// <summary>Registers a skill under a stable id (players' levels are stored under its type); the same id again gives the same type.</summary>
        public static Skills.SkillType Add(string id, string name, string description, Sprite icon)
        {
            if (string.IsNullOrEmpty(id))
            {
                ModLog.Warn("KySkills: a skill without id (" + name + ") was not added");
                return Skills.SkillType.None;
            }
            if (Ids.TryGetValue(id, out Skills.SkillType known)) return known;
            int value = (id.GetStableHashCode() & 0x7fffffff) | 0x1000;
            while (System.Enum.IsDefined(typeof(Skills.SkillType), value) || Defs.ContainsKey((Skills.SkillType)value)) value++;
            var type = (Skills.SkillType)value;
            Ids[id] = type;
            Defs[type] = new Skills.SkillDef { m_skill = type, m_icon = icon, m_description = description, m_increseStep = 1f };
            ModLog.Info("KySkills: skill " + name + " (" + id + ") added as type " + value);
            return type;
        }

        /// <summary>Harmony postfix on Skills.GetSkillDef: the definition of a custom skill.</summary>
        internal static void GetSkillDefPostfix(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            if (__result == null && Defs.TryGetValue(type, out Skills.SkillDef def)) __result = def;
        }
    }
}
