using System.Collections.Generic;
using GunPowdered.Core;
using KydlCore.Common;
using UnityEngine;

namespace GunPowdered.Integrations.HarmonyPatches;

static partial class LocationSpawnPatch
{
	/// <summary>
	/// Where the Draugr piles of a location stand in the world: the pile spawners its prefab
	/// holds, moved by the location's position and rotation. Empty when it holds none.
	/// </summary>
	private static List<Vector3> Spots(ZoneSystem.ZoneLocation loc, Vector3 pos, Quaternion rot)
	{
		var spots = new List<Vector3>();
		if (loc == null || !loc.m_prefab.IsValid) return spots;
		loc.m_prefab.Load();
		GameObject prefab = loc.m_prefab.Asset;
		if (prefab != null)
			foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
				if (t.name.StartsWith(DraugrPile))
					spots.Add(pos + rot * prefab.transform.InverseTransformPoint(t.position));
		loc.m_prefab.Release();
		if (RuleLog.Due("LocationSpawnPatch.Spots", 2d)) ModLog.Every("LocationSpawnPatch.Spots", 2d, $"LocationSpawnPatch.Spots: {loc.m_prefabName} holds {spots.Count} pile(s)");
		return spots;
	}
}
