/*
 * A postfix on SEMan.ApplyStatusEffectSpeedMods works on the speed after the status effects have
 * changed it. If MobileCannonPull reports the player as pulled, that speed goes through
 * MobileCannonPullRules.CapSpeed with the configured pull speed. Every other character keeps the
 * game's speed.
 */
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.MobileCannon.Domain;
using GunPowdered.Features.MobileCannon.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using System;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// Caps the speed of a player a mobile cannon pulls at the configured pull speed.
/// </summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
static class MobileCannonSpeedPatch
{
	/// <summary>
	/// SEMan keeps its owning character in a private field, which is read through this reference.
	/// </summary>
	private static readonly AccessTools.FieldRef<SEMan, Character> CharacterRef =
		AccessTools.FieldRefAccess<SEMan, Character>("m_character");

	static void Postfix(SEMan __instance, ref float speed)
	{
		try
		{
			var c = CharacterRef(__instance);
			if (c == null || !c.IsPlayer()
			    || MobileCannonPull.PulledBy(c) == null)
			{
				if (RuleLog.Due("MobileCannonSpeedPatch.Postfix:24", 2d)) ModLog.Every("MobileCannonSpeedPatch.Postfix:24", 2d, "MobileCannonSpeedPatch.Postfix: returns because c == null || !c.IsPlayer() || MobileCannonPull.PulledBy(c) == null (line 24)"); return;
			}
			speed = MobileCannonPullRules.CapSpeed(
				speed, ModSettings.MobileCannonPullSpeed.Value);
		}
		catch (NullReferenceException ex)
		{
			// On a null reference, the speed keeps the value the game computed.
			ModLog.Warn($"MobileCannonSpeedPatch: {ex.Message} - speed unchanged");
		}
	}
}
