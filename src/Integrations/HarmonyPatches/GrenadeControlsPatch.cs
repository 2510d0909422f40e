/*
 * A Harmony prefix on Player.SetControls passes the attack, attack-hold, block and block-hold
 * flags by reference to GrenadeAim.FilterControls. Whatever values it leaves in them are the ones
 * SetControls then reads.
 */
using System;
using GunPowdered.Features.Grenades.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// Lets the grenade filter the attack and block buttons before Player.SetControls
/// uses them.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
static class GrenadeControlsPatch
{
	/// <summary>
	/// Harmony matches these ref parameters to SetControls' arguments by name, so the names must
	/// stay as they are.
	/// </summary>
	static void Prefix(Player __instance,
	                   ref bool attack, ref bool attackHold,
	                   ref bool block, ref bool blockHold)
	{
		try
		{
			GrenadeAim.FilterControls(__instance, ref attack, ref attackHold, ref block, ref blockHold);
		}
		catch (NullReferenceException ex)
		{
			// The prefix returns void, so SetControls always runs. If filtering throws partway,
			// the flags keep whatever values they held at that point.
			ModLog.Warn($"GrenadeControlsPatch: NullReferenceException - an object it used is not set or was taken away - {ex.GetType().FullName} filtering the grenade controls: {ex.Message} - the buttons go through unchanged\n{ex.StackTrace}");
		}
		catch (MissingReferenceException ex)
		{
			ModLog.Warn($"GrenadeControlsPatch: MissingReferenceException - a destroyed Unity object was used - {ex.GetType().FullName} filtering the grenade controls: {ex.Message} - the buttons go through unchanged\n{ex.StackTrace}");
		}
		catch (Exception ex)
		{
			ModLog.Warn($"GrenadeControlsPatch: {ex.GetType().FullName} filtering the grenade controls: {ex.Message} - the buttons go through unchanged\n{ex.StackTrace}");
		}
	}
}
