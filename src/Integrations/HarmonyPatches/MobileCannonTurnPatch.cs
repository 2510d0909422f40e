using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using GunPowdered.Features.MobileCannon.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// Lets a player a mobile cannon pulls turn where the pull points.
/// </summary>
/// <remarks>
/// For the duration of Character.UpdateRotation the look yaw is replaced by the facing
/// the pull asks for and the turn speed is at least the character's own; the look yaw
/// is restored afterwards.
/// </remarks>
[HarmonyPatch(typeof(Character), nameof(Character.UpdateRotation))]
static class MobileCannonTurnPatch
{
	// The look yaw we overwrite, restored afterwards.
	private static readonly AccessTools.FieldRef<Character, Quaternion> LookYawRef =
		AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");

	/// <summary>
	/// A null __state means nothing was overwritten. Postfix restores only when __state holds a
	/// value.
	/// </summary>
	static void Prefix(Character __instance, ref float turnSpeed, out Quaternion? __state)
	{
		if (RuleLog.Due("MobileCannonTurnPatch.Prefix", 2d)) ModLog.Every("MobileCannonTurnPatch.Prefix", 2d, "MobileCannonTurnPatch.Prefix(__instance=" + RuleLog.Shown(__instance) + ", turnSpeed=" + RuleLog.Shown(turnSpeed) + ")");
		__state = null;
		var pull = __instance.IsPlayer()
			? MobileCannonPull.PulledBy(__instance)
			: null;
		if (pull == null)
		{
			if (RuleLog.Due("MobileCannonTurnPatch.Prefix:56", 2d)) ModLog.Every("MobileCannonTurnPatch.Prefix:56", 2d, "MobileCannonTurnPatch.Prefix: returns because pull == null (line 56)"); return;
		}
		// A smaller turnSpeed from the caller is raised to the character's own. For example, 60
		// with m_turnSpeed 300 becomes 300.
		turnSpeed = Mathf.Max(turnSpeed, __instance.m_turnSpeed);
		// The player's yaw is saved before the overwrite so Postfix can put it back.
		__state = LookYawRef(__instance);
		LookYawRef(__instance) = pull.FacingFor(__instance);
	}

	static void Postfix(Character __instance, Quaternion? __state)
	{
		if (RuleLog.Due("MobileCannonTurnPatch.Postfix", 2d)) ModLog.Every("MobileCannonTurnPatch.Postfix", 2d, "MobileCannonTurnPatch.Postfix(__instance=" + RuleLog.Shown(__instance) + ", __state=" + RuleLog.Shown(__state) + ")");
		// The yaw is restored so the look the player set survives the turn towards the pull.
		if (__state.HasValue)
			LookYawRef(__instance) = __state.Value;
	}
}
