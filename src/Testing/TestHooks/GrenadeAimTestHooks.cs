using System;
using System.Globalization;
using GunPowdered.Core;
using GunPowdered.Features.Grenades.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Testing.TestHooks
{
    // The hooks of the aiming input. aimInput drives the input state on the
    // screen with a chosen touch of it, so tests need no real key or mouse
    // button. aimMouse adds a mouse delta to the look of that test input.
    // aimState says where input stands and what the sight shows. grenadesLeft
    // counts the thrower's grenades, so a test does not throw one it had none of.
    internal static class GrenadeAimTestHooks
    {
        /// <summary>
        /// Every value other than the four below, including empty, turns the test input off and
        /// resets the aim.
        /// </summary>
        [TestHook("GunPowdered.aimInput")]
        private static string AimInput(string value)
        {
            // "hold" and "block" set the second and third flags of SetTestInput, and the first
            // flag stays on for all four.
            switch (value)
            {
                case "hold":
                    GrenadeAim.SetTestInput(true, true, false);
                    break;
                case "hold+block":
                    GrenadeAim.SetTestInput(true, true, true);
                    break;
                case "block":
                    GrenadeAim.SetTestInput(true, false, true);
                    break;
                case "release":
                    // Release the aim: an aimed throw is watched like any real
                    // throw, and the test input stays on without the hold.
                    if (GrenadeAim.Aiming)
                    {
                        // The watch starts before the input is released, so the landing is the one
                        // drawn while still aiming.
                        GrenadeTestHooks.BeginWatch(GrenadeAim.Target);
                        GrenadeTestHooks.WatchBlastOnce();
                    }
                    GrenadeAim.SetTestInput(true, false, false);
                    break;
                default:
                    GrenadeAim.SetTestInput(false, false, false);
                    GrenadeAim.Reset("test input off");
                    break;
            }

            ModLog.Verbose("GrenadeAimTestHooks: input '" + value + "'");
            return GrenadeAim.Describe();
        }

        [TestHook("GunPowdered.aimMouse")]
        private static string AimMouse(string value)
        {
            // The value must be "x,y" with invariant-culture numbers. A missing part or a bad
            // number throws instead of returning.
            var parts = value.Split(',');
            GrenadeAim.AddTestMouse(
                float.Parse(parts[0], CultureInfo.InvariantCulture),
                float.Parse(parts[1], CultureInfo.InvariantCulture));
            ModLog.Verbose("GrenadeAimTestHooks: mouse '" + value + "'");
            return value;
        }

        [TestHook("GunPowdered.aimState")]
        private static string AimState()
        {
            return GrenadeAim.Describe();
        }

        [TestHook("GunPowdered.grenadesLeft")]
        private static int GrenadesLeft()
        {
            // With no local player the count stays 0. Stacks are summed, so one slot of 3 counts
            // as 3.
            var count = 0;
            if (Player.m_localPlayer != null)
                foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems())
                    if (GrenadeSetup.IsGrenade(item))
                        count += item.m_stack;
            ModLog.Verbose("GrenadeAimTestHooks: " + count + " grenade(s) in the inventory");
            return count;
        }

        // The thrower's look yaw rounded to steps of 30 degrees.
        [TestHook("GunPowdered.lookYaw")]
        private static int LookYaw()
        {
            var p = Player.m_localPlayer;
            // The modulo folds a full turn back to 0. For example, a yaw of 355° rounds to 12
            // steps, 360, which gives 0.
            var yaw = p == null ? 0 : Mathf.RoundToInt(Quaternion.LookRotation(p.GetLookDir()).eulerAngles.y / 30f) * 30 % 360;
            return yaw;
        }
    }
}
