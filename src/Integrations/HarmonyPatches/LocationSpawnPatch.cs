using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Bootstrap;
using GunPowdered.Features.Sulfur.Domain;
using GunPowdered.Features.Sulfur.Infrastructure;
using HarmonyLib;
using KydlCore.Common;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// Logs the locations ZoneSystem generates. Plan puts sulfur mud around the geyser
/// locations and around the Draugr piles a location holds.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
static partial class LocationSpawnPatch
{
	/// <summary>
	/// Geyser must match m_prefabName exactly. SunkenCrypt is compared as a prefix, so all its
	/// variants are left out.
	/// </summary>
	private const string Geyser = "FireHole";
	private const string SunkenCrypt = "SunkenCrypt";
	private const string DraugrPile = "Spawner_DraugrPile";
	// The time a location gets to settle before the mud is placed.
	private const float SettleSeconds = 2f;

	// The spawn mode is the 5th argument; -1 where there is none.
	static void Prefix(object[] __args, ref int __state)
	{
		if (RuleLog.Due("LocationSpawnPatch.Prefix", 2d)) ModLog.Every("LocationSpawnPatch.Prefix", 2d, $"LocationSpawnPatch.Prefix(__args=" + RuleLog.Shown(__args) + ", __state=" + RuleLog.Shown(__state) + ")");
		// __state carries the mode from Prefix to Postfix. It is -1 when there are fewer than 5
		// arguments or the 5th is not a SpawnMode.
		__state = __args != null && __args.Length > 4 && __args[4] is ZoneSystem.SpawnMode m
			? (int)m : -1;
	}

	static void Postfix(object[] __args, int __state)
	{
		try
		{
			// The exact spot the location was built at.
			if (__args != null && __args.Length > 2)
				if (__args[0] is ZoneSystem.ZoneLocation geyserLoc
				    && __args[2] is Vector3 geyserPos
				    && (geyserLoc.m_prefabName == Geyser
				        || (geyserLoc.m_prefabName ?? "").StartsWith("Grave")))
					ModLog.Verbose($"LocationSpawnPatch: {geyserLoc.m_prefabName} spawn at {geyserPos.ToString("0")}, mode {(__state >= 0 ? ((ZoneSystem.SpawnMode)__state).ToString() : "?")}");
			// Only Full spawns go further. -1 never equals Full, so a missing mode stops here.
			if (__state != (int)ZoneSystem.SpawnMode.Full
			    || __args == null || __args.Length < 5)
				return;
			var loc = __args[0] as ZoneSystem.ZoneLocation;
			// Each argument is type-checked first because the unboxing casts below would throw
			// InvalidCastException on a wrong type.
			if (loc == null || !(__args[1] is int) || !(__args[2] is Vector3)
			    || !(__args[3] is Quaternion))
			{
				if (RuleLog.Due("LocationSpawnPatch.Postfix:47", 2d)) ModLog.Every("LocationSpawnPatch.Postfix:47", 2d, "LocationSpawnPatch.Postfix: returns because loc == null || !(__args[1] is int) || !(__args[2] is Vector3) || !(__args[3] is Quaternion) (line 47)"); return;
			}
			string name = loc.m_prefabName ?? "";
			int seed = (int)__args[1];
			var pos = (Vector3)__args[2];
			var rot = (Quaternion)__args[3];
			// This path only logs. Plan is not called from here.
			if (RuleLog.Due("loc-full", 10))
				ModLog.Every("loc-full", 10d, $"LocationSpawnPatch: {name} generated (Full) at {pos.ToString("0")}, seed {seed}, rotation " + $"{rot.eulerAngles.y:0} - mud follows when it appears near a player");
		}
		catch (System.NullReferenceException ex)
		{
			ModLog.Warn($"LocationSpawnPatch: NullReferenceException - an object it used is not set or was taken away - {ex.GetType().Name}: {ex.Message}" + $"\n{ex.StackTrace}");
		}
		catch (MissingReferenceException ex)
		{
			ModLog.Warn($"LocationSpawnPatch: MissingReferenceException - a destroyed Unity object was used - {ex.GetType().Name}: {ex.Message}" + $"\n{ex.StackTrace}");
		}
		catch (System.Exception ex)
		{
			ModLog.Warn($"LocationSpawnPatch: {ex.GetType().Name}: {ex.Message}"
			            + $"\n{ex.StackTrace}");
		}
	}

	/// <summary>
	/// Plans the mud for the location and places it once the location has settled -
	/// returns whether the location gets mud. Internal for LocationProxyMudPatch.
	/// </summary>
	internal static bool Plan(ZoneSystem.ZoneLocation loc, int seed, Vector3 pos,
	                            Quaternion rot, string why)
	{
		// A null location gives an empty name, which fails both rules below, so Plan returns
		// false.
		string name = loc?.m_prefabName ?? "";
		// Both kinds need EnableSulfur. A location is a geyser or a pile candidate, never both.
		// Any other non-empty name that is not a crypt is a pile candidate and gets mud only if
		// Spots finds piles.
		bool geyser = name == Geyser
		              && ModSettings.FeatureOn(ModSettings.EnableSulfur);
		bool pile = !geyser && name.Length > 0
		            && !name.StartsWith(SunkenCrypt)
		            && ModSettings.FeatureOn(ModSettings.EnableSulfur);
		if (!geyser && !pile)
		{
			if (RuleLog.Due("LocationSpawnPatch.Plan:none", 2d)) ModLog.Every("LocationSpawnPatch.Plan:none", 2d, $"LocationSpawnPatch.Plan: returns false ({name}: no mud location)"); return false;
		}

		// The piles are found from the location's own position and rotation.
		var spots = pile ? Spots(loc, pos, rot) : null;
		// spots is null for a geyser, so the pile check guards the Count.
		if (pile && spots.Count == 0)
		{
			if (RuleLog.Due("LocationSpawnPatch.Plan:nopile", 2d)) ModLog.Every("LocationSpawnPatch.Plan:nopile", 2d, $"LocationSpawnPatch.Plan: returns false ({name}: no Draugr pile)"); return false;
		}
		// The coroutine runs on Plugin.Instance, so Plan returns true before any mud exists. The
		// mud appears only after the settle delay.
		Plugin.Instance.StartCoroutine(PlaceLater(name, geyser, pos, spots, seed));
		// spots is null for a geyser, so the count shows 0.
		ModLog.Verbose($"LocationSpawnPatch.Plan: {name} at {pos.ToString("0")} ({why}), " + $"{spots?.Count ?? 0} pile(s) - returns true");
		return true;
	}

	/// <summary>
	/// The coroutine both placements run behind: the settling window, then the mud,
	/// then the decision line with the number of deposits placed.
	/// </summary>
	private static IEnumerator PlaceLater(string name, bool geyser, Vector3 pos,
	                                        List<Vector3> spots, int seed)
	{
		// C# forbids yield return inside a try with a catch, so the wait sits before the try.
		// SyncTransforms pushes transforms moved during the settle into physics before the placer
		// runs its queries.
		yield return new WaitForSeconds(SettleSeconds);
		Physics.SyncTransforms();
		try
		{
			if (geyser)
			{
				int made = Features.Sulfur.Infrastructure.MudPlacer.AroundGeyser(pos, seed);
				ModLog.Decision("geyser mud", $"{made} deposit(s)", $"at {pos.ToString("0")}, seed {seed}");
			}
			else
			{
				int made = 0;
				// Each pile gets its own seed. With seed 100 and 3 piles, the seeds are 100, 101
				// and 102.
				for (int k = 0; k < spots.Count; k++)
					made += Features.Sulfur.Infrastructure.MudPlacer.NearPile(spots[k], seed + k);
				ModLog.Decision("draugr pile mud", $"{made} deposit(s)", $"{name}, {spots.Count} pile(s)");
			}
		}
		catch (System.NullReferenceException ex)
		{
			ModLog.Warn($"LocationSpawnPatch.PlaceLater: NullReferenceException - an object it used is not set or was taken away - {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
		}
		catch (MissingReferenceException ex)
		{
			ModLog.Warn($"LocationSpawnPatch.PlaceLater: MissingReferenceException - a destroyed Unity object was used - {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
		}
		catch (System.Exception ex)
		{
			ModLog.Warn($"LocationSpawnPatch.PlaceLater: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
		}
	}
}
