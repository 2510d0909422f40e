using System;
using GunPowdered.Features.Grenades.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// Keeps the camera still for a grenade's aim - the throw stays where the
/// player is looking.
/// </summary>
/// <remarks>
/// Player.SetMouseLook turns the look from the mouse delta; GrenadeAim filters the
/// delta before the game uses it.
/// </remarks>
[HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
static class GrenadeLookPatch
{
	/// <summary>
	/// This is a prefix, so the delta FilterLook writes into mouseLook is what SetMouseLook turns
	/// the camera by.
	/// </summary>
	static void Prefix(Player __instance, ref Vector2 mouseLook)
	{
		try
		{
			GrenadeAim.FilterLook(__instance, ref mouseLook);
		}
		catch (NullReferenceException ex)
		{
			// Exceptions are swallowed here, so SetMouseLook always runs after this prefix.
			ModLog.Warn($"GrenadeLookPatch: NullReferenceException - an object it used is not set or was taken away - {ex.GetType().FullName} filtering the mouse look: {ex.Message} - the camera turns as usual\n{ex.StackTrace}");
		}
		catch (MissingReferenceException ex)
		{
			ModLog.Warn($"GrenadeLookPatch: MissingReferenceException - a destroyed Unity object was used - {ex.GetType().FullName} filtering the mouse look: {ex.Message} - the camera turns as usual\n{ex.StackTrace}");
		}
		catch (Exception ex)
		{
			ModLog.Warn($"GrenadeLookPatch: {ex.GetType().FullName} filtering the mouse look: {ex.Message} - the camera turns as usual\n{ex.StackTrace}");
		}
	}
}
