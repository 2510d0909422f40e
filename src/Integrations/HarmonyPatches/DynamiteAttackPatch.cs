using System;
using GunPowdered.Core;
using GunPowdered.Features.Dynamite.Domain;
using GunPowdered.Features.Dynamite.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// The mouse buttons the dynamite answers to. Attack lays the charge down in front of
/// the player instead of swinging. Secondary attack starts no attack of the game's
/// while the dynamite is held.
/// </summary>
/// <remarks>
/// Right after a charge was set down, an attack with both hands empty is swallowed, so
/// the same click does not also become a punch.
/// </remarks>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
static class DynamiteAttackPatch
{
	// Humanoid keeps what is in the two hands as private fields.
	private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
	private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
		AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

	// When the charge was last set down, Time.time. An attack with empty hands shortly
	// after is swallowed instead of becoming a punch.
	private static float _placedAt = -100f;

	/// <summary>
	/// Returning false skips Humanoid.StartAttack, and __result false tells the caller no attack
	/// started. Returning true lets the game's attack run.
	/// </summary>
	static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
	{
		try
		{
			var player = __instance as Player;
			// The swallow check runs only when the local player no longer holds the dynamite.
			// Right after Place the charge has left the hands, so this is the state the follow-up
			// click arrives in.
			if (player != null && player == Player.m_localPlayer
			    && DynamiteSetup.Held(player) == null)
			{
				// _placedAt starts at -100, so before any charge is set down the elapsed time is
				// at least 100 s.
				if (DynamiteRules.SwallowsPunch(Time.time - _placedAt,
				                                RightItem(player) == null
				                                && LeftItem(player) == null))
				{
					// The charge already left the hands, and the hands are empty.
					__result = false;
					ModLog.Decision("attack after setting a charge down", "swallowed",
					                $"empty hands {Time.time - _placedAt:0.00} s after the " +
					                "charge was set down - no punch (D-183)");
					return false;
				}
			}
			if (player == null || player != Player.m_localPlayer
			    || DynamiteSetup.Held(player) == null)
			{
				if (RuleLog.Due("DynamiteAttackPatch.Prefix:22", 2d)) ModLog.Every("DynamiteAttackPatch.Prefix:22", 2d, "DynamiteAttackPatch.Prefix: returns true because player == null || player != Player.m_localPlayer || DynamiteSetup.Held(player) == null (line 22)"); return true;
			}
			// Only a primary attack sets a charge down. A secondary attack still reaches the false
			// return below, so no game attack starts while the dynamite is held.
			if (!secondaryAttack)
			{
				DynamiteSetup.Place(player);
				// Set after Place, so the swallow window counts from the moment the charge left
				// the hands.
				_placedAt = Time.time;
			}
			__result = false;
			if (RuleLog.Due("DynamiteAttackPatch.Prefix:25", 2d)) ModLog.Every("DynamiteAttackPatch.Prefix:25", 2d, "DynamiteAttackPatch.Prefix: returns false (line 25)");
			return false;
		}
		catch (NullReferenceException ex)
		{
			// Every failure returns true, so the game's own attack still runs.
			ModLog.Warn($"DynamiteAttackPatch: NullReferenceException - an object it used is not set or was taken away - {ex.GetType().FullName}: {ex.Message} - the attack goes on as usual\n{ex.StackTrace}");
			return true;
		}
		catch (MissingReferenceException ex)
		{
			ModLog.Warn($"DynamiteAttackPatch: MissingReferenceException - a destroyed Unity object was used - {ex.GetType().FullName}: {ex.Message} - the attack goes on as usual\n{ex.StackTrace}");
			return true;
		}
		catch (Exception ex)
		{
			ModLog.Warn($"DynamiteAttackPatch: {ex.GetType().FullName}: {ex.Message} - the attack goes on as usual\n{ex.StackTrace}");
			return true;
		}
	}
}
