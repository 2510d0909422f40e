using GunPowdered.Core;
using GunPowdered.Features.Dynamite.Domain;
using HarmonyLib;
using KydlCore.Common;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// Makes a blast reach every piece of a mine rock it covers, not only the pieces the
/// game's own search caught.
/// </summary>
/// <remarks>
/// A hit with a radius searches the blast's sphere with a large buffer. When the game's
/// own search would miss pieces (BlastRockRules.GameMissesPieces), every rock piece of
/// the outcrop among the found colliders is damaged through the rock's own RPC_Damage
/// and the game's code is skipped; otherwise the game's code runs unchanged.
/// </remarks>
[HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
static class MineRockBlastPatch
{
	// The search's buffer, far larger than the game's own 128 colliders.
	private static readonly Collider[] Found = new Collider[2048];
	/// <summary>
	/// 0 means the mask is not built yet. It is built on the first blast and kept.
	/// </summary>
	private static int _mask;

	// The outcrop's rock-piece colliders among those the blast's sphere caught.
	private static readonly HashSet<Collider> Pieces = new HashSet<Collider>();

	private static readonly AccessTools.FieldRef<MineRock5, ZNetView> View =
		AccessTools.FieldRefAccess<MineRock5, ZNetView>("m_nview");
	private static readonly AccessTools.FieldRef<MineRock5, bool> AllDestroyed =
		AccessTools.FieldRefAccess<MineRock5, bool>("m_allDestroyed");
	private static readonly FieldInfo Areas =
		AccessTools.Field(typeof(MineRock5), "m_hitAreas");
	private static readonly Func<MineRock5, Collider, int> AreaIndex =
		AccessTools.MethodDelegate<Func<MineRock5, Collider, int>>(
			AccessTools.Method(typeof(MineRock5), "GetAreaIndex"));

	/// <summary>
	/// Returning true runs the game's Damage, and returning false skips it. Only hits with a
	/// positive radius (blasts) are handled here; swings always go to the game.
	/// </summary>
	static bool Prefix(MineRock5 __instance, HitData hit)
	{
		if (hit == null || hit.m_radius <= 0f || __instance == null)
		{
			if (RuleLog.Due("MineRockBlastPatch.Prefix:swing", 2d)) ModLog.Every("MineRockBlastPatch.Prefix:swing", 2d, "MineRockBlastPatch.Prefix: returns true (the game's code) because hit == null || hit.m_radius <= 0f || __instance == null (line 28)"); return true;
		}
		var view = View(__instance);
		// AreaIndex reads the private hit areas, so a rock without them is left to the game.
		if (view == null || !view.IsValid() || Areas == null
		    || Areas.GetValue(__instance) == null)
		{
			if (RuleLog.Due("MineRockBlastPatch.Prefix:view", 2d)) ModLog.Every("MineRockBlastPatch.Prefix:view", 2d, "MineRockBlastPatch.Prefix: returns true (the game's code) because view == null || !view.IsValid() || Areas == null || Areas.GetValue(__instance) == null (line 30)"); return true;
		}
		if (_mask == 0)
			_mask = LayerMask.GetMask("piece", "Default", "static_solid",
			                          "Default_small", "terrain");
		// Found is one shared static buffer, and the count is capped at its length. found == 2048
		// therefore means the buffer filled and more colliders may exist.
		int found = Physics.OverlapSphereNonAlloc(hit.m_point, hit.m_radius, Found, _mask);
		if (found == Found.Length && ModLog.IsDue("MineRockBlastPatch.full", 5d))
			ModLog.Warn($"MineRockBlastPatch: {found} colliders fill the big buffer too"
			            + $" - pieces of {__instance.name} may still be missed");
		// The decision rests only on the collider count. When GameMissesPieces is false, the
		// game's own search catches every piece.
		if (!BlastRockRules.GameMissesPieces(found))
		{
			if (RuleLog.Due("MineRockBlastPatch.Prefix:game", 2d)) ModLog.Every("MineRockBlastPatch.Prefix:game", 2d, $"MineRockBlastPatch.Prefix: returns true (the game's search) because {found} colliders in the blast on {__instance.name} fit its buffer (line 34)"); return true;
		}
		// The outcrop's rock pieces among the found colliders: children of the rock
		// or of one of its children.
		Pieces.Clear();
		Transform outcrop = __instance.transform;
		// Pieces is a set reused across calls, so it is cleared first and each collider is hit at
		// most once. A piece is a collider whose parent or grandparent is the outcrop; terrain and
		// other rocks are skipped.
		for (int i = 0; i < found; i++)
		{
			Transform holder = Found[i].transform.parent;
			if (holder != outcrop
			    && (holder == null || holder.parent != outcrop))
				continue;
			Pieces.Add(Found[i]);
		}
		int hits = 0;
		foreach (var piece in Pieces)
		{
			// A negative index means the collider is not one of the rock's hit areas. It is
			// skipped and not counted.
			int area = AreaIndex(__instance, piece);
			if (area < 0)
			{
				if (RuleLog.Due("MineRockBlastPatch.Prefix:area", 2d)) ModLog.Every("MineRockBlastPatch.Prefix:area", 2d, "MineRockBlastPatch.Prefix: skips to the next item (continue) because area < 0 (line 46)"); continue;
			}
			hits++;
			// Each area gets the same HitData through the rock's own RPC, so every piece takes the
			// full hit.
			view.InvokeRPC("RPC_Damage", hit, area);
			// The loop stops once the rock reports everything destroyed, so no damage goes to a
			// rock that is gone.
			if (AllDestroyed(__instance))
			{
				if (RuleLog.Due("MineRockBlastPatch.Prefix:gone", 2d)) ModLog.Every("MineRockBlastPatch.Prefix:gone", 2d, "MineRockBlastPatch.Prefix: stops the loop (break) because AllDestroyed(__instance) (line 49)");
				break;
			}
		}
		ModLog.Decision("blast on mine rock", "all pieces", $"{__instance.name}: {found} colliders in {hit.m_radius:0.#} m (the game's buffer holds 128), {Pieces.Count} rock pieces found, {hits} hit");
		if (RuleLog.Due("MineRockBlastPatch.Prefix:done", 2d)) ModLog.Every("MineRockBlastPatch.Prefix:done", 2d, "MineRockBlastPatch.Prefix: returns false (the mod hit every piece) (line 52)");
		// False skips the game's Damage, so the hit is not applied a second time.
		return false;
	}
}
