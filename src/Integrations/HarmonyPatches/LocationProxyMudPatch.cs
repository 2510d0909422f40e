using GunPowdered.Core;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

/// <summary>
/// Puts sulfur mud around the locations a LocationProxy builds - the path
/// LocationSpawnPatch does not see.
/// </summary>
[HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation))]
static class LocationProxyMudPatch
{
	internal const string DoneKey = "gp_mud_done";
	private static readonly AccessTools.FieldRef<LocationProxy, ZNetView> View =
		AccessTools.FieldRefAccess<LocationProxy, ZNetView>("m_nview");

	// Once per proxy: the owner marks the proxy's ZDO, so a location that is loaded again gets
	// no second helping of mud.
	static void Postfix(LocationProxy __instance, bool __result)
	{
		ZNetView view = View(__instance);
		if (!__result || view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetBool(DoneKey))
		{
			if (RuleLog.Due("LocationProxyMudPatch.Postfix:skip", 2d)) ModLog.Every("LocationProxyMudPatch.Postfix:skip", 2d, "LocationProxyMudPatch.Postfix: returns - not spawned, not the owner or already done"); return;
		}
		view.GetZDO().Set(DoneKey, true);
		var loc = ByHash(view.GetZDO().GetInt(ZDOVars.s_location));
		if (loc != null)
			LocationSpawnPatch.Plan(loc, view.GetZDO().GetInt(ZDOVars.s_seed), __instance.transform.position, __instance.transform.rotation, "location proxy");
	}

	// The location the hash names - the proxy only carries the name's hash.
	private static ZoneSystem.ZoneLocation ByHash(int hash)
	{
		// The proxy carries only the hash, so every location name is hashed until one matches. The
		// first match wins, and the cost grows with the number of locations.
		if (ZoneSystem.instance != null)
			foreach (var loc in ZoneSystem.instance.m_locations)
				if (loc != null
				    && (loc.m_prefabName ?? "").GetStableHashCode() == hash)
				{
					if (RuleLog.Due("LocationProxyMudPatch.ByHash", 2d)) ModLog.Every("LocationProxyMudPatch.ByHash", 2d, "LocationProxyMudPatch.ByHash(" + hash.ToString() + "): returns " + loc.m_prefabName); return loc;
				}
		// Null is returned when ZoneSystem.instance is null or no name hashes to the value.
		if (RuleLog.Due("LocationProxyMudPatch.ByHash:none", 2d)) ModLog.Every("LocationProxyMudPatch.ByHash:none", 2d, "LocationProxyMudPatch.ByHash(" + hash.ToString() + "): returns null (no location with that hash)"); return null;
	}
}
