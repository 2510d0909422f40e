namespace GunPowdered.Features.Skilling.Infrastructure;

/// <summary>
/// Holds the registered skill types. Every level read and every raise checks that registration has
/// finished.
/// </summary>
internal static class GunSkills
{
    /// <summary>
    /// The three skill ids. A player's levels are stored under them, so they must
    /// not change.
    /// </summary>
    internal const string ExplosivesId = "com.velvemex.GunPowdered.Explosives";
    internal const string MusketsId = "com.velvemex.GunPowdered.Muskets";
    internal const string CannonsId = "com.velvemex.GunPowdered.Cannons";

    /// <summary>
    /// The skill types handed out at registration, used for level reads and raises.
    /// They keep their default value until registration.
    /// </summary>
    internal static Skills.SkillType Explosives { get; private set; }
    internal static Skills.SkillType Muskets { get; private set; }
    internal static Skills.SkillType Cannons { get; private set; }

    private static bool _registered;

    /// <summary>
    /// Registers the three skills, using the items' icons as the skill icons. A second
    /// call answers true without registering again.
    /// </summary>
    internal static bool Register()
    {
        // Registration happens once per process. A Start after a Stop comes back here and answers
        // true without adding the skills again.
        if (_registered)
        {
            KydlCore.Common.ModLog.Verbose($"{nameof(GunSkills)}.{nameof(Register)}: already registered - returns true");
            return true;
        }
        // The descriptions repeat the SkillRules endpoints as plain text, so they must be changed
        // by hand along with them. The flag is set only after all three skills are added, so Level
        // and Raise do nothing until then.
        Explosives = Add(ExplosivesId, "Explosives", "Dynamite and grenades: a higher level burns the fuse faster (dynamite 5 s at level 0 to 3 s at level 100, a landed grenade 3 s to 1 s). Lighting or throwing one trains it.", "GP_Dynamite");
        Muskets = Add(MusketsId, "Muskets", "The Iron Musket: a higher level reloads faster (1.8 s per cartridge at level 0 to 1.2 s at level 100). Each hit on a creature and each cartridge loaded trains it.", "GP_Musket");
        Cannons = Add(CannonsId, "Cannons", "The Cannon and the Mobile Cannon: a higher level loads faster (4 s at level 0 to 2.5 s at level 100) and hits harder (blunt damage up to x1.5). Each shot trains it.", "GP_CannonBall");
        _registered = true;
        KydlCore.Common.ModLog.Info($"{nameof(GunSkills)}: Explosives {(int)Explosives}, Muskets {(int)Muskets}, Cannons {(int)Cannons} registered");
        return true;
    }

    private static Skills.SkillType Add(string id, string name, string description, string iconItem)
    {
        // A missing icon only raises a warning; the skill is still added.
        var icon = Integrations.Items.BundleVisuals.Icon(iconItem);
        if (icon == null) KydlCore.Common.ModLog.Warn($"{nameof(GunSkills)}: no icon for the {name} skill (item {iconItem} has none in the bundle)");
        var skill = KydlCore.Common.KySkills.Add(id, name, description, icon);
        KydlCore.Common.ModLog.Verbose($"{nameof(GunSkills)}.{nameof(Add)}: {name} -> {(int)skill}");
        return skill;
    }

    /// <summary>
    /// The character's level in a skill, 0-100; 0 with no character or before
    /// registration.
    /// </summary>
    internal static float Level(Character? who, Skills.SkillType skill)
    {
        // Before registration the properties still hold the default skill type, which is never
        // read from the character.
        var _derived_value = who != null && _registered ? who.GetSkillLevel(skill) : 0f;
        if (Core.RuleLog.Due($"{nameof(GunSkills)}.{nameof(Level)}", 2.0)) KydlCore.Common.ModLog.Every($"{nameof(GunSkills)}.{nameof(Level)}", 2.0, $"{nameof(GunSkills)}.{nameof(Level)}: {(who != null ? who.name : "nobody")} skill {(int)skill} = {_derived_value:0.0}");
        var _v_meta = _derived_value;
        if (Core.RuleLog.Due($"{nameof(GunSkills)}.{nameof(Level)}:51", 2.0)) KydlCore.Common.ModLog.Every($"{nameof(GunSkills)}.{nameof(Level)}:51", 2.0, $"{nameof(GunSkills)}.{nameof(Level)}: returns {_v_meta} (line 51)");
        return _v_meta;
    }

    /// <summary>
    /// Trains a skill. False if nothing could be raised: no character, not registered
    /// or no amount.
    /// </summary>
    internal static bool Raise(Character? who, Skills.SkillType skill, float amount)
    {
        // Zero and negative amounts are turned away before RaiseSkill is called.
        if (who == null || !_registered || amount <= 0f)
        {
            KydlCore.Common.ModLog.Verbose($"{nameof(GunSkills)}.{nameof(Raise)}: nothing raised (no player, not registered or no amount) - returns false");
            return false;
        }
        who.RaiseSkill(skill, amount);
        KydlCore.Common.ModLog.Verbose($"{nameof(GunSkills)}.{nameof(Raise)}: {who.name} skill {(int)skill} +{amount}");
        return true;
    }
}
