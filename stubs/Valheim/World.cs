// Stand-in for the game's assembly (assembly_valheim, Valheim): the world - WorldGenerator (biomes and
// base heights), Heightmap (the ground as a height field that TerrainOps change), ZoneSystem (zones,
// global keys, ground queries, locations and vegetation), EnvMan (rain), Floating,
// TerrainOp, TerrainModifier, Location, LocationProxy, alt biome lists, SpawnSystem, CreatureSpawner,
// SpawnArea.
//
// The world's layout (see also StandInGame):
//   - flat ground at 32 m; the sea level (ZoneSystem.m_waterLevel) is 30 m;
//   - a pond centred at (50, 0) with radius 20: its water starts about 17 m from the centre,
//     i.e. the shore is near x = 33 on the line z = 0 (the ground there dips to 24 m);
//   - ocean (ground 10 m) beyond 10 km from the centre;
//   - biomes: Meadows around the start (|x|, |z| < 1000), Swamp for x > 1000, Mountain for x < -1000
//     (still at 32 m), Plains for z > 1000, BlackForest for z < -1000, AshLands for z < -6000 (dry
//     ground 40 m with lava fields at 30 m), DeepNorth for z > 6000; "Bat Swamp" areas are circles of
//     150 m around the bat swamp spots in ZoneSystem.StandInBatSwamps.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Models the world as flat ground with a pond, swamp pools, Ashlands lava and a distant ocean, all
/// computed from x/z by WorldGenerator. Heightmap adds 1 m vertex edits on top of those heights,
/// and TerrainOp writes those edits once when it wakes and then destroys itself. Ground queries,
/// vegetation placement and spawning all read the surface through Heightmap.GetHeight.
/// ZoneSystem.Start records one location instance per zone. Its Update then generates zones around
/// the local player: each new zone gets a LocationProxy, whose ZDO stores the location hash and
/// seed and which builds the location, plus its vegetation. SpawnSystem, CreatureSpawner and
/// SpawnArea make creatures while the player is near.
/// </summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public enum LiquidType { Water = 0, Tar = 1, All = 10 }

/// <summary>The world's shape before any digging: biomes and base heights.</summary>
public class WorldGenerator
{
    public static WorldGenerator m_instance;
    public static WorldGenerator instance => m_instance;
    public static readonly Vector3 StandInPondCentre = new Vector3(50f, 0f, 0f);
    public const float StandInPondRadius = 20f;
    public World m_world;

    public WorldGenerator(World world) { m_world = world; }

    public static void Initialize(World world)
    {
        m_instance = new WorldGenerator(world);
        StandInPools.Clear();
        if (StandInGame.LocationSpots.TryGetValue("SwampRuin1", out Vector3[] ruins)) StandInPools.AddRange(ruins);
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored here, so the biome comes from position alone,
    /// unlike the game, which also uses the terrain height against the ocean level to decide Ocean.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (wx * wx + wy * wy > 10000f * 10000f) return Heightmap.Biome.Ocean;
        if (wy < -6000f) return Heightmap.Biome.AshLands;
        if (wy > 6000f) return Heightmap.Biome.DeepNorth;
        if (wx > 1000f) return Heightmap.Biome.Swamp;
        if (wx < -1000f) return Heightmap.Biome.Mountain;
        if (wy > 1000f) return Heightmap.Biome.Plains;
        if (wy < -1000f) return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Meadows;
    }

    /// <summary>Lava share (0..1) of an Ashlands point.</summary>
    public static float StandInLava(float wx, float wy)
    {
        if (wy >= -6000f || wx * wx + wy * wy > 10000f * 10000f) return 0f;
        return Mathf.Sin(wx * 0.02f) + Mathf.Sin(wy * 0.02f) > 1.2f ? 1f : 0f;
    }

    /// <summary>Shallow swamp pools (ground 29.5 m under the 30 m water) of 25 m around these points,
    /// rising back to 32 m at 30 m: the swamp ruins with their draugr piles stand in them.</summary>
    public static readonly List<Vector3> StandInPools = new List<Vector3>();

    public float GetHeight(float wx, float wy)
    {
        if (wx * wx + wy * wy > 10000f * 10000f) return 10f;
        if (wy < -6000f) return StandInLava(wx, wy) > 0.5f ? 30f : 40f;
        float dx = wx - StandInPondCentre.x, dz = wy - StandInPondCentre.z;
        float d = Mathf.Sqrt(dx * dx + dz * dz);
        if (d < StandInPondRadius) return 32f - Mathf.Clamp((StandInPondRadius - d) * 0.75f, 0f, 8f);
        foreach (Vector3 pool in StandInPools)
        {
            float px = wx - pool.x, pz = wy - pool.z;
            float pd = px * px + pz * pz;
            if (pd > 900f) continue;
            pd = Mathf.Sqrt(pd);
            return pd < 25f ? 29.5f : Mathf.Lerp(29.5f, 32f, (pd - 25f) / 5f);
        }
        return 32f;
    }

    public float GetHeight(float wx, float wy, out Color mask)
    {
        mask = new Color(0f, 0f, 0f, StandInLava(wx, wy));
        return GetHeight(wx, wy);
    }
}

/// <summary>The ground: one height field over the whole world (base height plus the edits that
/// TerrainOps made, on a 1 m grid). Its MeshCollider answers rays through StandInHeight.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Center = 4, Everything = 7 }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 24000f;
    [NonSerialized] public MeshCollider m_collider;
    /// <summary>Height changes by grid vertex (1 m apart).</summary>
    [NonSerialized] public Dictionary<long, float> m_edits = new Dictionary<long, float>();

    public void Awake()
    {
        s_heightmaps.Add(this);
        m_collider = GetComponent<MeshCollider>();
        if (m_collider == null) m_collider = gameObject.AddComponent<MeshCollider>();
        var mesh = new Mesh();
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(m_width, 2000f, m_width));
        m_collider.sharedMesh = mesh;
        m_collider.StandInHeight = GetWorldHeight;
    }

    public void OnDestroy() { s_heightmaps.Remove(this); }

    private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

    public float BaseHeight(float x, float z) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 32f;

    private float VertexHeight(int x, int z) => BaseHeight(x, z) + (m_edits.TryGetValue(Key(x, z), out float d) ? d : 0f);

    /// <summary>The surface at world x/z, between the grid vertices linearly.</summary>
    public float GetWorldHeight(float x, float z)
    {
        int x0 = Mathf.FloorToInt(x), z0 = Mathf.FloorToInt(z);
        float fx = x - x0, fz = z - z0;
        if (m_edits.Count == 0) return BaseHeight(x, z);
        float h00 = VertexHeight(x0, z0), h10 = VertexHeight(x0 + 1, z0);
        float h01 = VertexHeight(x0, z0 + 1), h11 = VertexHeight(x0 + 1, z0 + 1);
        return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fz);
    }

    /// <summary>
    /// Always returns true in this stub, unlike the game, which returns false when the point lies
    /// outside that heightmap.
    /// </summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = GetWorldHeight(worldPos.x, worldPos.z);
        return true;
    }

    public float GetLava(Vector3 worldPos) => WorldGenerator.StandInLava(worldPos.x, worldPos.z);

    /// <summary>
    /// Gives the first registered heightmap for any point in this stub, unlike the game, where each
    /// zone has its own heightmap and the one covering the point is found (null if none).
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Count > 0 ? s_heightmaps[0] : null;

    /// <summary>
    /// Adds only the first heightmap and ignores the point and radius, unlike the game, which
    /// collects every heightmap the circle touches.
    /// </summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        if (s_heightmaps.Count > 0) heightmaps.Add(s_heightmaps[0]);
    }

    public static bool GetHeight(Vector3 p, out float height)
    {
        Heightmap hm = FindHeightmap(p);
        if (hm == null) { height = 0f; return false; }
        return hm.GetWorldHeight(p, out height);
    }

    public static Biome FindBiome(Vector3 point) =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;

    /// <summary>Applies a terrain operation at its position (as the game's TerrainComp does):
    /// level to the op's height, raise/lower towards op height + delta, smooth, paint (kept for looks).</summary>
    public void StandInApply(Vector3 pos, TerrainOp.Settings s)
    {
        if (s.m_level)
            ForVertices(pos, s.m_levelRadius, s.m_square, (x, z, d) => SetHeight(x, z, pos.y + s.m_levelOffset));
        if (s.m_raise && s.m_raiseDelta != 0f)
        {
            float target = pos.y + s.m_raiseDelta;
            ForVertices(pos, s.m_raiseRadius, s.m_square, (x, z, d) =>
            {
                float now = VertexHeight(x, z);
                float to = target;
                if (s.m_raisePower > 0f) to = Mathf.Lerp(now, target, Mathf.Pow(1f - Mathf.Clamp01(d / s.m_raiseRadius), s.m_raisePower));
                if ((s.m_raiseDelta < 0f && to < now) || (s.m_raiseDelta > 0f && to > now)) SetHeight(x, z, to);
            });
        }
        if (s.m_smooth && s.m_smoothRadius > 0f && s.m_smoothPower > 0f)
        {
            var smoothed = new List<KeyValuePair<long, float>>();
            ForVertices(pos, s.m_smoothRadius, s.m_square, (x, z, d) =>
            {
                float avg = (VertexHeight(x - 1, z) + VertexHeight(x + 1, z) + VertexHeight(x, z - 1) + VertexHeight(x, z + 1)) * 0.25f;
                float w = Mathf.Pow(1f - Mathf.Clamp01(d / s.m_smoothRadius), s.m_smoothPower) * 0.5f;
                smoothed.Add(new KeyValuePair<long, float>(Key(x, z), Mathf.Lerp(VertexHeight(x, z), avg, w) - BaseHeight(x, z)));
            });
            foreach (var kv in smoothed) m_edits[kv.Key] = kv.Value;
        }
    }

    private void SetHeight(int x, int z, float height)
    {
        float b = BaseHeight(x, z);
        m_edits[Key(x, z)] = Mathf.Clamp(height - b, -8f, 8f);
    }

    private static void ForVertices(Vector3 pos, float radius, bool square, Action<int, int, float> f)
    {
        int r = Mathf.CeilToInt(radius);
        int cx = Mathf.RoundToInt(pos.x), cz = Mathf.RoundToInt(pos.z);
        for (int x = cx - r; x <= cx + r; x++)
            for (int z = cz - r; z <= cz + r; z++)
            {
                float dx = x - pos.x, dz = z - pos.z;
                float d = square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
                if (d <= radius) f(x, z, d);
            }
    }

    /// <summary>Puts the ground back to the generated heights within radius of centre (XZ).</summary>
    public int StandInReset(Vector3 centre, float radius)
    {
        var gone = new List<long>();
        foreach (long key in m_edits.Keys)
        {
            int x = (int)(key >> 32), z = (int)(uint)(key & 0xffffffffL);
            float dx = x - centre.x, dz = z - centre.z;
            if (dx * dx + dz * dz <= radius * radius) gone.Add(key);
        }
        foreach (long key in gone) m_edits.Remove(key);
        return gone.Count;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
    public bool m_level;
}

/// <summary>A one-shot change of the ground: applied when it wakes at its place, then it goes away.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
    }

    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 1f;

    public void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius(), maps);
        foreach (Heightmap hm in maps) hm.StandInApply(transform.position, m_settings);
        if (m_spawnOnPlaced != null && UnityEngine.Random.value <= m_chanceToSpawn)
            Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
        Destroy(gameObject);
    }

    public float GetRadius() => Mathf.Max(m_settings.m_levelRadius, m_settings.m_raiseRadius, m_settings.m_smoothRadius, m_settings.m_paintRadius);
}

public class AltBiome
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<ZoneSystem.ZoneVegetation> m_addVegetation = new List<ZoneSystem.ZoneVegetation>();
}

public class AltBiomeList
{
    public string m_name = "";
    public List<AltBiome> m_alts = new List<AltBiome>();
}

/// <summary>Zones, global keys, the ground's height and the world's locations and vegetation.</summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_maxTilt = 90f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
    }

    [Serializable]
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;
        [NonSerialized] public int m_hash;
        [NonSerialized] public Location m_location;
    }

    public struct LocationInstance
    {
        public ZoneSystem.ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float m_zoneSize = 64f;
    public static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;
    /// <summary>Zones this many zones around the player's zone are generated (their locations and vegetation made).</summary>
    public static int StandInActiveArea = 2;

    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public List<AltBiomeList> m_altBiomeLists = new List<AltBiomeList>();
    public GameObject m_locationProxyPrefab;
    [NonSerialized] public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    [NonSerialized] public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    [NonSerialized] public HashSet<string> m_globalKeys = new HashSet<string>();
    [NonSerialized] public List<GameObject> m_tempSpawnedObjects = new List<GameObject>();

    /// <summary>Centres of the "Bat Swamp" alt biome areas (150 m radius).</summary>
    public static readonly Vector3[] StandInBatSwamps =
    {
        new Vector3(2362f, 0f, 2322f), new Vector3(1911f, 0f, -4386f), new Vector3(2580f, 0f, -4208f), new Vector3(1200f, 0f, 0f),
    };

    public void Awake()
    {
        m_instance = this;
        foreach (ZoneLocation loc in m_locations) PrepareLocation(loc);
    }

    public void OnDestroy() { if (m_instance == this) m_instance = null; }

    private static void PrepareLocation(ZoneLocation loc)
    {
        loc.m_hash = loc.m_prefabName.GetStableHashCode();
        loc.m_location = loc.m_prefab.IsValid ? loc.m_prefab.Asset.GetComponent<Location>() : null;
    }

    /// <summary>The world's start: the locations get their places (one per zone).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        foreach (ZoneLocation loc in m_locations) PrepareLocation(loc);
        foreach (var spot in StandInGame.LocationSpots)
        {
            ZoneLocation loc = GetLocation(spot.Key);
            if (loc == null) continue;
            foreach (Vector3 p in spot.Value) RegisterLocation(loc, p, false);
        }
    }

    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool placed)
    {
        var inst = new LocationInstance { m_location = location, m_position = pos, m_placed = placed };
        m_locationInstances[GetZone(pos)] = inst;
    }

    public ZoneLocation GetLocation(int hash)
    {
        foreach (ZoneLocation loc in m_locations) if (loc.m_hash == hash || loc.m_prefabName.GetStableHashCode() == hash) return loc;
        return null;
    }

    public ZoneLocation GetLocation(string name)
    {
        foreach (ZoneLocation loc in m_locations) if (loc.m_prefabName == name) return loc;
        return null;
    }

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances.Values;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * m_zoneSize, 0f, id.y * m_zoneSize);

    /// <summary>
    /// Always true in this stub, unlike the game, which answers whether the zone around the point
    /// is currently loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;

    public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);

    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out float h) ? h : p.y;

    /// <summary>The top of the ground or of anything solid (pieces, rocks) under p + heightMargin.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        bool ground = GetGroundHeight(p, out height);
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        Vector3 from = new Vector3(p.x, p.y + heightMargin, p.z);
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 2000f, mask, QueryTriggerInteraction.Ignore)
            && (!ground || hit.point.y > height))
            height = hit.point.y;
        return ground;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    /// <summary>Spawns a location by name at pos, at once (the game's "location" console command).</summary>
    public bool TestSpawnLocation(string name, Vector3 pos, bool disableSave = true)
    {
        ZoneLocation loc = GetLocation(name);
        if (loc == null || !loc.m_prefab.IsValid) return false;
        int seed = (int)(pos.x * 7919f + pos.z * 104729f);
        RegisterLocation(loc, pos, true);
        m_tempSpawnedObjects.Clear();
        SpawnLocation(loc, seed, pos, Quaternion.identity, SpawnMode.Full, m_tempSpawnedObjects);
        return true;
    }

    /// <summary>Builds a location: Full makes its network objects as objects of their own;
    /// Client makes only the rest (the network objects exist already).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 spawnPoint, Quaternion rotation, SpawnMode mode, List<GameObject> spawnedGhostObjects)
    {
        if (location == null || !location.m_prefab.IsValid) return null;
        location.m_prefab.Load();
        bool wasDisabled = ZNetView.m_forceDisableInit;
        if (mode != SpawnMode.Full) ZNetView.m_forceDisableInit = true;
        GameObject go;
        try { go = Instantiate(location.m_prefab.Asset, spawnPoint, rotation); }
        finally { ZNetView.m_forceDisableInit = wasDisabled; location.m_prefab.Release(); }
        go.name = location.m_prefabName;
        foreach (ZNetView nview in go.GetComponentsInChildren<ZNetView>(true))
        {
            if (nview.gameObject == go) continue;
            if (mode == SpawnMode.Full)
            {
                nview.transform.SetParent(null, true);
                spawnedGhostObjects?.Add(nview.gameObject);
            }
            else DestroyImmediate(nview.gameObject);
        }
        return go;
    }

    public void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsTeleporting()) return;
        Vector2s centre = GetZone(p.transform.position);
        for (int dx = -StandInActiveArea; dx <= StandInActiveArea; dx++)
            for (int dz = -StandInActiveArea; dz <= StandInActiveArea; dz++)
            {
                var zone = new Vector2s(centre.x + dx, centre.y + dz);
                if (!m_generatedZones.Contains(zone)) GenerateZone(zone);
            }
    }

    /// <summary>First visit of a zone: its location's proxy and its vegetation.</summary>
    public void GenerateZone(Vector2s zone)
    {
        m_generatedZones.Add(zone);
        if (m_locationInstances.TryGetValue(zone, out LocationInstance inst) && !inst.m_placed && m_locationProxyPrefab != null)
        {
            inst.m_placed = true;
            m_locationInstances[zone] = inst;
            Vector3 pos = inst.m_position;
            if (GetGroundHeight(pos, out float h)) pos.y = h;
            GameObject proxy = Instantiate(m_locationProxyPrefab, pos, Quaternion.identity);
            int seed = zone.x * 7919 + zone.y * 104729;
            proxy.GetComponent<LocationProxy>().SetLocation(inst.m_location, seed, true);
        }
        PlaceVegetation(zone);
    }

    private void PlaceVegetation(Vector2s zone)
    {
        Vector3 centre = GetZonePos(zone);
        var rnd = new System.Random(zone.x * 31337 + zone.y * 7331 + 17);
        var list = new List<ZoneVegetation>(m_vegetation);
        foreach (AltBiomeList alts in m_altBiomeLists)
            foreach (AltBiome alt in alts.m_alts)
                if (StandInInAltBiome(alt, centre)) list.AddRange(alt.m_addVegetation);
        foreach (ZoneVegetation veg in list)
        {
            if (!veg.m_enable || veg.m_prefab == null) continue;
            if (veg.m_biome != Heightmap.Biome.None && (veg.m_biome & Heightmap.FindBiome(centre)) == 0) continue;
            // as the game: a maximum below 1 is the chance of one, else min..max (whole numbers)
            int count = 1;
            if (veg.m_max < 1f) { if (rnd.NextDouble() > veg.m_max) continue; }
            else count = rnd.Next((int)veg.m_min, (int)veg.m_max + 1);
            for (int i = 0; i < count; i++)
            {
                var pos = new Vector3(centre.x + ((float)rnd.NextDouble() - 0.5f) * m_zoneSize, 0f, centre.z + ((float)rnd.NextDouble() - 0.5f) * m_zoneSize);
                if (!GetGroundHeight(pos, out float h)) continue;
                float altitude = h - m_waterLevel;
                if (altitude < veg.m_minAltitude || altitude > veg.m_maxAltitude) continue;
                pos.y = h;
                GameObject go = Instantiate(veg.m_prefab, pos, Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f));
                float scale = Mathf.Lerp(veg.m_scaleMin, veg.m_scaleMax, (float)rnd.NextDouble());
                if (scale != 1f) go.transform.localScale *= scale;
            }
        }
    }

    /// <summary>Whether the point lies in an area of that alt biome.</summary>
    public static bool StandInInAltBiome(AltBiome alt, Vector3 point)
    {
        if (alt.m_name != "Bat Swamp") return false;
        foreach (Vector3 c in StandInBatSwamps)
            if (Utils.DistanceXZ(c, point) <= 150f) return true;
        return false;
    }
}

/// <summary>A built location: its radius, and whether a point is in it (or in its interior, high above).</summary>
public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 10f;
    public float m_interiorRadius = 20f;
    public bool m_hasInterior;
    public bool m_noBuild = true;

    public void Awake() { s_allLocations.Add(this); }
    public void OnDestroy() { s_allLocations.Remove(this); }

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        if (m_hasInterior && point.y > 3000f) return Utils.DistanceXZ(transform.position, point) <= m_interiorRadius + radius;
        return point.y < 3000f && Utils.DistanceXZ(transform.position, point) <= m_exteriorRadius + radius;
    }

    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location loc in s_allLocations)
        {
            if (loc == null) continue;
            if (point.y > 3000f && !checkDungeons) continue;
            if (loc.IsInside(point, 0f)) return loc;
        }
        return null;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location loc in s_allLocations) if (loc != null && loc.m_noBuild && loc.IsInside(point, 0f)) return true;
        return false;
    }
}

/// <summary>The network object of a location: its ZDO names the location and the seed; it builds the
/// location (once in full, later only its local parts) and holds it as a child.</summary>
public class LocationProxy : MonoBehaviour
{
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public GameObject m_instance;
    public static readonly int s_spawned = "gp_standin_spawned".GetStableHashCode();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SpawnLocation();
    }

    public void SetLocation(ZoneSystem.ZoneLocation location, int seed, bool spawnNow)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_location, location.m_prefabName.GetStableHashCode());
        m_nview.GetZDO().Set(ZDOVars.s_seed, seed);
        if (spawnNow) SpawnLocation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        if (m_instance != null || m_nview == null || !m_nview.IsValid() || ZoneSystem.instance == null) return false;
        ZDO zdo = m_nview.GetZDO();
        int hash = zdo.GetInt(ZDOVars.s_location);
        if (hash == 0) return false;
        ZoneSystem.ZoneLocation loc = ZoneSystem.instance.GetLocation(hash);
        if (loc == null) return false;
        bool first = !zdo.GetBool(s_spawned);
        zdo.Set(s_spawned, true);
        ZoneSystem.instance.m_tempSpawnedObjects.Clear();
        m_instance = ZoneSystem.instance.SpawnLocation(loc, zdo.GetInt(ZDOVars.s_seed), transform.position, transform.rotation,
            first ? ZoneSystem.SpawnMode.Full : ZoneSystem.SpawnMode.Client, ZoneSystem.instance.m_tempSpawnedObjects);
        if (m_instance == null) return false;
        m_instance.transform.SetParent(transform, true);
        return true;
    }
}

/// <summary>Time of day and weather; rain is set by the host or a test.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan s_instance;
    public static EnvMan instance => s_instance;
    public static bool StandInRain;

    public void Awake() { s_instance = this; }
    public void OnDestroy() { if (s_instance == this) s_instance = null; }

    public static void StandInSetRain(bool rain) => StandInRain = rain;

    public static bool IsWet() => s_instance != null && StandInRain;
}

public class Floating : MonoBehaviour
{
    /// <summary>The water surface: every zone has water at sea level (it lies under the ground on land).</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar) return -10000f;
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}

/// <summary>Spawns the world's creatures near the player now and then, by biome; each spawn goes
/// through Spawn. Off when StandInEnabled is false; Meadows near the start has no entries.</summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 2;
        public float m_spawnInterval = 30f;
        public float m_spawnChance = 100f;
        public float m_spawnRadiusMin = 30f;
        public float m_spawnRadiusMax = 50f;
        public bool m_huntPlayer;
    }

    [Serializable]
    public class SpawnSystemList
    {
        public List<SpawnData> m_spawners = new List<SpawnData>();
    }

    public static bool StandInEnabled = true;
    public static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    [NonSerialized] public float m_timer;
    [NonSerialized] public System.Random m_rnd = new System.Random(4711);

    public void Awake() { m_instances.Add(this); }
    public void OnDestroy() { m_instances.Remove(this); }

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 4f) return;
        m_timer = 0f;
        Player p = Player.m_localPlayer;
        if (!StandInEnabled || p == null || p.IsDead() || p.IsTeleporting() || p.InInterior()) return;
        Heightmap.Biome biome = Heightmap.FindBiome(p.transform.position);
        foreach (SpawnSystemList list in m_spawnLists)
            foreach (SpawnData critter in list.m_spawners)
            {
                if (!critter.m_enabled || critter.m_prefab == null || (critter.m_biome & biome) == 0) continue;
                if (m_rnd.NextDouble() * 100.0 > critter.m_spawnChance * 4f / Mathf.Max(4f, critter.m_spawnInterval)) continue;
                if (CountNear(critter.m_prefab.name, p.transform.position, 80f) >= critter.m_maxSpawned) continue;
                float a = (float)(m_rnd.NextDouble() * Math.PI * 2.0);
                float r = Mathf.Lerp(critter.m_spawnRadiusMin, critter.m_spawnRadiusMax, (float)m_rnd.NextDouble());
                Vector3 at = p.transform.position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                if (!ZoneSystem.instance.GetGroundHeight(at, out float h) || h < ZoneSystem.instance.m_waterLevel) continue;
                at.y = h + 0.5f;
                Spawn(critter, at, false);
            }
    }

    public static int CountNear(string prefabName, Vector3 p, float range)
    {
        int n = 0;
        foreach (Character c in Character.s_characters)
            if (c != null && !c.IsPlayer() && Utils.GetPrefabName(c.gameObject) == prefabName && Utils.DistanceXZ(c.transform.position, p) <= range) n++;
        return n;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        BaseAI ai = go.GetComponent<BaseAI>();
        if (ai != null && critter.m_huntPlayer) ai.SetHuntPlayer(true);
    }
}

/// <summary>Makes its creature once (and again after it died and the respawn time passed).</summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    [NonSerialized] public ZNetView m_nview;
    public static readonly int s_spawnId = "spawn_id".GetStableHashCode();

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Update()
    {
        if (m_creaturePrefab == null || m_nview == null || !m_nview.IsValid() || Player.m_localPlayer == null) return;
        if (Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > m_triggerDistance) return;
        ZDO zdo = m_nview.GetZDO();
        ZDOID id = zdo.GetZDOID(s_spawnId);
        if (id != ZDOID.None && ZDOMan.instance.GetZDO(id) != null) return;
        double now = ZNet.instance.GetTimeSeconds();
        long died = zdo.GetLong(ZDOVars.s_aliveTime, 0L);
        if (id != ZDOID.None && now - died / 1000.0 < m_respawnTimeMinuts * 60f) return;
        if (id != ZDOID.None) { zdo.Set(ZDOVars.s_aliveTime, (long)(now * 1000.0)); zdo.Set(s_spawnId, ZDOID.None); return; }
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        ZNetView v = go.GetComponent<ZNetView>();
        if (v != null && v.IsValid()) zdo.Set(s_spawnId, v.GetZDO().m_uid);
    }
}

/// <summary>A spawner (like a draugr pile): makes creatures from its list while the player is near.</summary>
public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 25f;
    public float m_spawnRadius = 2f;
    public int m_maxNear = 2;
    public float m_nearRadius = 10f;
    [NonSerialized] public float m_spawnTimer;

    public void Update()
    {
        if (!SpawnSystem.StandInEnabled || m_prefabs.Count == 0 || Player.m_localPlayer == null) return;
        if (Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > m_triggerDistance) return;
        m_spawnTimer += Time.deltaTime;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        GameObject prefab = m_prefabs[UnityEngine.Random.Range(0, m_prefabs.Count)].m_prefab;
        if (prefab == null || SpawnSystem.CountNear(prefab.name, transform.position, m_nearRadius) >= m_maxNear) return;
        Vector3 at = transform.position + new Vector3(UnityEngine.Random.Range(-m_spawnRadius, m_spawnRadius), 0.5f, UnityEngine.Random.Range(-m_spawnRadius, m_spawnRadius));
        Instantiate(prefab, at, Quaternion.identity);
    }
}
