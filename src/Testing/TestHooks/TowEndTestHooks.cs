using GunPowdered.Features.MobileCannon.Infrastructure;
using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;
using System.Reflection;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    /// <summary>
    /// Two ways the other end of the tow goes, plus checks for what is left behind.
    /// </summary>
    internal static class TowEndTestHooks
    {
        /// <summary>
        /// Vector3.zero means nothing is remembered. A real stand at exactly the origin would count
        /// as not remembered too.
        /// </summary>
        private static Vector3 _lastAnimalPos;

        /// <summary>Drop the saddle through the game's own DropSaddle, remembering where the
        /// animal stood.</summary>
        [TestHook("GunPowdered.asksvinDropSaddle")]
        private static string DropSaddle()
        {
            Tameable t = AsksvinTowTestHooks.Animal != null ? AsksvinTowTestHooks.Animal.GetComponent<Tameable>() : null;
            if (t == null || Player.m_localPlayer == null)
            {
                if (GunPowdered.Core.RuleLog.IsOn()) ModLog.Verbose("TowEndTestHooks.DropSaddle: returns \"no asksvin\" because t == null || Player.m_localPlayer == null (line 21)");
                return "no asksvin";
            }
            _lastAnimalPos = t.transform.position;
            // DropSaddle is found by name, and it may take the dropping player's position or
            // nothing at all. Either form is called here, and the one-argument form gets the local
            // player's position.
            MethodInfo m = AccessTools.Method(typeof(Tameable), "DropSaddle");
            object result = m.GetParameters().Length == 1 ? m.Invoke(t, new object[] { Player.m_localPlayer.transform.position }) : m.Invoke(t, new object[0]);
            ModLog.Info("TowEndTestHooks: saddle dropped " + result);
            return "saddle dropped " + result;
        }

        /// <summary>Kill the asksvin with blunt damage well past its health, remembering where
        /// it stood.</summary>
        [TestHook("GunPowdered.asksvinKill")]
        private static string Kill()
        {
            Character c = AsksvinTowTestHooks.Animal != null ? AsksvinTowTestHooks.Animal.GetComponent<Character>() : null;
            if (c == null)
            {
                if (GunPowdered.Core.RuleLog.IsOn()) ModLog.Verbose("TowEndTestHooks.Kill: returns \"no asksvin\" because c == null (line 34)");
                return "no asksvin";
            }
            _lastAnimalPos = c.transform.position;
            HitData hit = new HitData();
            hit.m_point = c.transform.position;
            hit.m_dir = Vector3.down;
            // This is set far above the current health so the hit kills it outright. For example,
            // 250 health gives 250 × 10 + 10000 = 12500 blunt.
            hit.m_damage.m_blunt = c.GetHealth() * 10f + 10000f;
            c.Damage(hit);
            ModLog.Info("TowEndTestHooks: asksvin hit for " + hit.m_damage.m_blunt.ToString("0") +
                        ", dead " + c.IsDead());
            return "killed";
        }

        /// <summary>Count the harness pieces lying on the ground, and whether any are where the
        /// harness came off (within 8 m of where the asksvin was last remembered).</summary>
        [TestHook("GunPowdered.harnessItemsNear")]
        private static string HarnessItemsNear()
        {
            // Uses the stand remembered by DropSaddle, Kill or BreakForce. If none is remembered,
            // it uses the animal's current place, and with no animal it uses the origin.
            Vector3 spot = _lastAnimalPos != Vector3.zero ? _lastAnimalPos
                : AsksvinTowTestHooks.Animal != null ? AsksvinTowTestHooks.Animal.transform.position : Vector3.zero;
            int near = 0, far = 0;
            foreach (ItemDrop d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (d == null || Utils.GetPrefabName(d.gameObject) != "GP_AsksvinHarness")
                {
                    if (RuleLog.IsOn()) ModLog.Verbose("TowEndTestHooks.HarnessItemsNear: skips to the next item (continue) because d == null || Utils.GetPrefabName(d.gameObject) != GunPowderedPrefabs.AsksvinHarness (line 54)");
                    continue;
                }
                // This adds stack sizes, not drops, so one drop of 3 counts as 3. Exactly 8 m
                // counts as far.
                if (Vector3.Distance(d.transform.position, spot) < 8f) near += d.m_itemData.m_stack;
                else far += d.m_itemData.m_stack;
            }
            ModLog.Info("TowEndTestHooks: harness items on the ground " + near + " within 8 m of " + spot.ToString("0.0") +
                        " (where the harness came off), " + far + " elsewhere");
            return "harness items on the ground " + near;
        }

        /// <summary>Forget where the asksvin was, so the next count uses its current place.</summary>
        internal static void ForgetDropSpot() { _lastAnimalPos = Vector3.zero; }

        /// <summary>Set the cannon tow joint's break force (Newtons), remembering where the
        /// asksvin is.</summary>
        [TestHook("GunPowdered.mobileCannonBreakForce")]
        private static string BreakForce(double newtons)
        {
            if (RuleLog.IsOn()) ModLog.Verbose("TowEndTestHooks.BreakForce(newtons=" + newtons + ")");
            GameObject cannon = MobileCannonTestHooks.Cannon;
            ConfigurableJoint j = cannon != null ? cannon.GetComponent<ConfigurableJoint>() : null;
            if (j == null)
            {
                if (RuleLog.IsOn()) ModLog.Verbose("TowEndTestHooks.BreakForce: returns \"no tow joint\" because j == null (line 73)");
                return "no tow joint";
            }
            // The hook gives a double, and the joint takes a float.
            j.breakForce = (float)newtons;
            // Remembers where the animal stood when the force was set, so a later harness count
            // looks where the tow was when it broke.
            if (AsksvinTowTestHooks.Animal != null) _lastAnimalPos = AsksvinTowTestHooks.Animal.transform.position;
            string result = "break force " + newtons.ToString("0");
            if (RuleLog.IsOn()) ModLog.Verbose("TowEndTestHooks.BreakForce: returns " + result + " (line 76)");
            return result;
        }
    }
}
