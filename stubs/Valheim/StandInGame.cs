// Stand-in for the game's assembly (assembly_valheim, Valheim): the game's start - what the game's main
// scene builds, in the game's order, for one single-player world.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Starts the stand-in game (after the BepInEx chainloader loaded the plug-ins).
/// <para>The world: flat ground at <see cref="GroundHeight"/> (32 m) everywhere near the start; the sea
/// level is <see cref="WaterLevel"/> (30 m). Water: a pond centred at <see cref="PondCentre"/> (50, 0)
/// with radius 20 m whose ground dips to 24 m, so open water begins about 17 m from its centre: the
/// shore on the line z = 0 is at x ≈ 33 (<see cref="ShoreX"/>), 33 m east of the start. Beyond 10 km
/// from the centre is ocean (ground 10 m). Biomes: Meadows around the start (|x|,|z| &lt; 1000),
/// Swamp for x &gt; 1000, Mountain for x &lt; -1000, Plains for z &gt; 1000, BlackForest for z &lt; -1000,
/// AshLands for z &lt; -6000 (dry ground 40 m, lava fields at 30 m), DeepNorth for z &gt; 6000.
/// "Bat Swamp" alt-biome areas: 150 m around ZoneSystem.StandInBatSwamps (one at (1200, 0)).
/// Each SwampRuin1 spot stands in a shallow pool (ground 29.5 m, under water) of 25 m radius.</para>
/// <para>The local player stands at <see cref="PlayerStart"/> (0, 32, 0) facing +z; the camera
/// follows it. Locations (<see cref="LocationSpots"/>) are placed when the player first comes within
/// about two zones (128-160 m) of them; near the start: a FireHole at (0, -250), SwampRuin1 (two
/// Spawner_DraugrPile) at (250, 0), TrollCave02 at (-250, 0), Crypt2 at (0, 250); the rest lie at the
/// world spots the mod's test hooks know.</para>
/// </summary>
public static class StandInGame
{
    public const float GroundHeight = 32f;
    public const float WaterLevel = 30f;
    public static readonly Vector3 PlayerStart = new Vector3(0f, GroundHeight, 0f);
    public const float ShoreX = 33f;

    public static bool Started;
    public static GameObject PrefabHolder;
    public static GameObject Main;
    public static GameObject Camera;

    /// <summary>Where the world's locations lie (x, z; the height is the ground's).</summary>
    public static readonly Dictionary<string, Vector3[]> LocationSpots = new Dictionary<string, Vector3[]>
    {
        { "FireHole", new[] { V(0, -250), V(-3575, 971), V(-3573, 872), V(-3271, -745), V(-4415, -964), V(-4532, -1176), V(-4632, -1196), V(-4607, -1281), V(-1538, -2663), V(300, -6500) } },
        { "SwampRuin1", new[] { V(250, 0), V(1300, 200), V(1500, -300) } },
        { "TrollCave02", new[] { V(-250, 0), V(-2169, -2883), V(-1913, -3142), V(-2172, -3261), V(-1657, -3330), V(-1157, -4860), V(133, -3646), V(1032, -1145), V(-261, -827) } },
        { "Crypt2", new[] { V(0, 250), V(-575, 323), V(-770, 117), V(-1090, 327), V(-1015, 67), V(-1082, -71), V(-1223, 118), V(-1410, 201) } },
        { "Hildir_crypt", new[] { V(2299, 5374) } },
        { "MountainCave02", new[] { V(-1216, 960), V(-1408, 960), V(-1344, 768), V(-1408, 1216), V(-1600, 768), V(-1728, 896), V(-1472, 384) } },
        { "Hildir_cave", new[] { V(-1344, 832) } },
        { "SunkenCrypt4", new[] { V(1600, 600) } },
    };

    private static Vector3 V(float x, float z) => new Vector3(x, 0f, z);

    /// <summary>Builds the world once: prefabs, ZNet, ObjectDB (its Awake: UpdateRegisters), ZNetScene
    /// (its Awake: the prefabs by name and hash), the ground, ZoneSystem (Start runs on the first frame),
    /// EnvMan, SpawnSystem, the HUD, the camera and the local player.</summary>
    public static void Start()
    {
        if (Started) return;
        Started = true;
        Random.InitState(12345);

        ZNet.m_world = new World();
        WorldGenerator.Initialize(ZNet.m_world);
        ZDOMan.instance = new ZDOMan();

        PrefabHolder = new GameObject("_StandInPrefabs");
        PrefabHolder.SetActive(false);
        Object.DontDestroyOnLoad(PrefabHolder);
        StandInPrefabs.Build(PrefabHolder.transform);

        Main = new GameObject("_GameMain");
        Object.DontDestroyOnLoad(Main);
        Main.AddComponent<Game>();
        Main.AddComponent<ZNet>();

        GameObject db = new GameObject("_ObjectDB");
        db.SetActive(false);
        ObjectDB objectDB = db.AddComponent<ObjectDB>();
        objectDB.m_items.AddRange(StandInPrefabs.Items);
        objectDB.m_recipes.AddRange(StandInPrefabs.Recipes);
        objectDB.m_StatusEffects.AddRange(StandInPrefabs.StatusEffects);
        objectDB.m_terrainOps.AddRange(StandInPrefabs.TerrainOps);
        db.SetActive(true);

        GameObject sceneGo = new GameObject("_NetScene");
        sceneGo.SetActive(false);
        ZNetScene scene = sceneGo.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(StandInPrefabs.NetPrefabs);
        scene.m_nonNetViewPrefabs.AddRange(StandInPrefabs.OtherPrefabs);
        sceneGo.SetActive(true);

        GameObject terrain = new GameObject("Terrain");
        terrain.layer = LayerMask.NameToLayer("terrain");
        terrain.AddComponent<Heightmap>();

        GameObject zoneGo = new GameObject("_ZoneSystem");
        zoneGo.SetActive(false);
        ZoneSystem zones = zoneGo.AddComponent<ZoneSystem>();
        zones.m_waterLevel = WaterLevel;
        zones.m_locations.AddRange(StandInPrefabs.Locations);
        zones.m_locationProxyPrefab = StandInPrefabs.LocationProxyPrefab;
        var batSwamps = new AltBiomeList { m_name = "StandInAltBiomes" };
        batSwamps.m_alts.Add(new AltBiome { m_name = "Bat Swamp", m_biome = Heightmap.Biome.Swamp });
        zones.m_altBiomeLists.Add(batSwamps);
        zoneGo.SetActive(true);

        Main.AddComponent<EnvMan>();
        SpawnSystem spawner = Main.AddComponent<SpawnSystem>();
        spawner.m_spawnLists.Add(StandInPrefabs.SpawnList);

        BuildHud();

        Camera = new GameObject("Main Camera");
        Camera.tag = "MainCamera";
        Camera.AddComponent<Camera>();
        Camera.AddComponent<GameCamera>();
        Camera.transform.position = PlayerStart + new Vector3(0f, 2f, -4f);

        SpawnPlayer(PlayerStart);
    }

    /// <summary>Makes the local player at a point (the game's Game.SpawnPlayer).</summary>
    public static Player SpawnPlayer(Vector3 at)
    {
        GameObject go = Object.Instantiate(StandInPrefabs.PlayerPrefab, at, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        return player;
    }

    private static void BuildHud()
    {
        GameObject gui = new GameObject("_GUI", typeof(RectTransform));
        Object.DontDestroyOnLoad(gui);
        gui.AddComponent<Canvas>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<KeyHints>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Menu>();
        InventoryGui.instance = gui.AddComponent<InventoryGui>();
        Minimap.instance = gui.AddComponent<Minimap>();
        TextInput.instance = gui.AddComponent<TextInput>();
        GameObject hudRoot = new GameObject("hudroot", typeof(RectTransform));
        hudRoot.transform.SetParent(gui.transform, false);
        GameObject crosshair = new GameObject("crosshair", typeof(RectTransform));
        crosshair.transform.SetParent(hudRoot.transform, false);
        Image image = crosshair.AddComponent<Image>();
        GameObject hoverName = new GameObject("HoverName", typeof(RectTransform));
        hoverName.transform.SetParent(hudRoot.transform, false);
        TextMeshProUGUI text = hoverName.AddComponent<TextMeshProUGUI>();
        Hud hud = gui.AddComponent<Hud>();
        hud.m_crosshair = image;
        hud.m_hoverName = text;
    }
}
