/*
 * Hooks that act on the WearNTear of the cannon held in MobileCannonTestHooks.Cannon. One hook
 * reports its fire, burnable and ash settings and its health. Hit records the health percentage in
 * _healthBefore and then deals one blow, and HealthSame compares the current health with that
 * record. Hit must therefore run before HealthSame, or the comparison has nothing to work from.
 */
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks;

// The mobile cannon's resistance to fire and to lava and ash.
internal static class MobileCannonFireTestHooks {
    /// <summary>
    /// Returns null when there is no cannon or it has no WearNTear. Each hook checks for that and
    /// answers "no cannon".
    /// </summary>
    private static WearNTear Wear() {
        GameObject obj = MobileCannonTestHooks.Cannon;
        if (RuleLog.IsOn()) {
            ModLog.Verbose("MobileCannonFireTestHooks.Wear: returns the WearNTear of " + (obj != null ? obj.name : "<none>"));
        }
        return obj != null ? obj.GetComponent<WearNTear>() : null;
    }

    [TestHook("GunPowdered.mobileCannonFireProof")]
    private static string FireProof() {
        WearNTear w = Wear();
        if (w == null) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("MobileCannonFireTestHooks.FireProof: returns \"no cannon\" because w == null (line 27)");
            }
            return "no cannon";
        }
        // Health is rounded to a whole number by the "0" format.
        string ret = "fire " + w.m_damages.m_fire + ", burnable " + w.m_burnable +
                     ", lava / ash immune " + w.m_ashDamageImmune +
                     ", health " + w.m_health.ToString("0");
        ModLog.Info("MobileCannonFireTestHooks: " + ret);
        return ret;
    }

    // Dealt fire or blunt damage directly.  Remembers the health before
    // the blow for HealthSame to compare.
    [TestHook("GunPowdered.mobileCannonHit")]
    private static string Hit(string kind, double damage) {
        WearNTear w = Wear();
        if (w == null) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("MobileCannonFireTestHooks.Hit: returns \"no cannon\" because w == null (line 38)");
            }
            return "no cannon";
        }
        // Stored before Damage is called so that it holds the pre-blow value. Each Hit overwrites
        // the previous record.
        _healthBefore = w.GetHealthPercentage();
        var hit = new HitData {
            m_point    = w.transform.position + Vector3.up,
            m_dir      = Vector3.down,
            m_toolTier = 100,     // a colossal weapon, so damage is what tells
        };
        // Any kind other than "fire" is dealt as blunt damage.
        if (kind == "fire") hit.m_damage.m_fire     = (float)damage;
        else                hit.m_damage.m_blunt    = (float)damage;
        // Whether health falls is decided by WearNTear's own damage handling, which HealthSame
        // then reports.
        w.Damage(hit);
        string ret = "hit " + kind + " " + damage.ToString("0") + ", health before " + _healthBefore.ToString("0.000");
        ModLog.Info("MobileCannonFireTestHooks: " + ret);
        return ret;
    }

    [TestHook("GunPowdered.mobileCannonHealthSame")]
    private static string HealthSame() {
        WearNTear w = Wear();
        if (w == null || float.IsNaN(_healthBefore)) {
            if (RuleLog.IsOn()) {
                ModLog.Verbose("MobileCannonFireTestHooks.HealthSame: returns \"nothing to compare\" because w == null || float.IsNaN(_healthBefore) (line 53)");
            }
            return "nothing to compare";
        }
        float after  = w.GetHealthPercentage();
        // The 0.0005 tolerance is half of the last digit printed by "0.000". For example, 0.9000
        // to 0.9003 counts as the same health, while 0.9000 to 0.8990 reports a drop.
        string ret = Mathf.Abs(after - _healthBefore) < 0.0005f ? "same health " + after.ToString("0.000")
                                                                : "health dropped " + _healthBefore.ToString("0.000") + " -> " + after.ToString("0.000");
        ModLog.Info("MobileCannonFireTestHooks: " + ret);
        return ret;
    }

    /// <summary>
    /// NaN marks "no Hit yet", which HealthSame tests with float.IsNaN. The field is static, so the
    /// record carries over between hook calls.
    /// </summary>
    private static float _healthBefore = float.NaN;
}
