using System;
using GunPowdered.Core;
using GunPowdered.Features.Grenades.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// Gives the grenade its own aim. Humanoid.GetAimDir is what the game asks for the
/// shot's direction; while the local player holds a grenade, the direction GrenadeAim
/// finds replaces it, and where it finds none the game's direction stays.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAimDir))]
static class GrenadeAimDirPatch
{
	/// <summary>
	/// This is a postfix, so __result already holds the game's direction. It is overwritten only
	/// when AimFor returns true.
	/// </summary>
	static void Postfix(Humanoid __instance, Vector3 fromPoint, ref Vector3 __result)
	{
		try
		{
			// The other humanoids keep the game's aim.
			if (__instance != Player.m_localPlayer)
			{
				if (RuleLog.Due("GrenadeAimDirPatch.Postfix:22", 2d)) ModLog.Every("GrenadeAimDirPatch.Postfix:22", 2d, "GrenadeAimDirPatch.Postfix: returns because __instance != Player.m_localPlayer (line 22)"); return;
			}
			// __instance is the local player here, so this is the weapon of the humanoid being
			// asked.
			var weapon = Player.m_localPlayer.GetCurrentWeapon();

			if (!GrenadeSetup.IsGrenade(weapon))
			{
				if (RuleLog.Due("GrenadeAimDirPatch.Postfix:24", 2d)) ModLog.Every("GrenadeAimDirPatch.Postfix:24", 2d, "GrenadeAimDirPatch.Postfix: returns because !GrenadeSetup.IsGrenade(weapon) (line 24)"); return;
			}
			// The launch angle comes from the held weapon's attack, so each grenade aims with its
			// own angle.
			if (GrenadeAim.AimFor(fromPoint,
			                      weapon.m_shared.m_attack.m_launchAngle,
			                      out var aim))
				__result = aim;
		}
		catch (NullReferenceException ex)
		{
			// The assignment is the last step, so an exception leaves the game's direction in
			// __result.
			ModLog.Warn($"GrenadeAimDirPatch: NullReferenceException - an object it used is not set or was taken away - {ex.GetType().FullName} aiming the grenade: {ex.Message} - the grenade goes along the look direction\n{ex.StackTrace}");
		}
		catch (MissingReferenceException ex)
		{
			ModLog.Warn($"GrenadeAimDirPatch: MissingReferenceException - a destroyed Unity object was used - {ex.GetType().FullName} aiming the grenade: {ex.Message} - the grenade goes along the look direction\n{ex.StackTrace}");
		}
		catch (Exception ex)
		{
			ModLog.Warn($"GrenadeAimDirPatch: {ex.GetType().FullName} aiming the grenade: {ex.Message} - the grenade goes along the look direction\n{ex.StackTrace}");
		}
	}
}
