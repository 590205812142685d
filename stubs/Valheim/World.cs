/*
 * Stand-in for the game's world, written for this plugin: a plain geography (far south is the
 * Ashlands, far north the Deep North), flat ground, and the spawners of one small camp. Camp
 * spawners spawn when the scene starts and again after their respawn time once their creature is
 * dead; spawn areas and spawn systems only hold their data (the game's own spawning loops are not
 * rebuilt). Also the menu, profile and world files, and the valkyrie that drops the player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public class WorldGenerator
{
    /// <summary>South of this z the world is Ashlands, north of its negation Deep North.</summary>
    public const float RegionEdge = 6000f;

    private static WorldGenerator m_instance;
    public static WorldGenerator instance => m_instance;

    internal static void Initialize() => m_instance = new WorldGenerator();
    internal static void Deinitialize() => m_instance = null;

    public static bool IsAshlands(float x, float z) => z < -RegionEdge;
    public static bool IsDeepNorth(float x, float z) => z > RegionEdge;

    public Heightmap.Biome GetBiome(Vector3 point) =>
        IsAshlands(point.x, point.z) ? Heightmap.Biome.AshLands
        : IsDeepNorth(point.x, point.z) ? Heightmap.Biome.DeepNorth
        : Heightmap.Biome.Meadows;
}

public class ZoneSystem : MonoBehaviour
{
    public const float GroundLevel = 30f;

    private static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        // This stub gives every point the fixed GroundLevel of 30 and always reports success,
        // unlike the game's ZoneSystem, which reads the height of the terrain under the point.
        height = GroundLevel;
        return true;
    }

    public float GetGroundHeight(Vector3 p) => GroundLevel;
}

public class Location : MonoBehaviour
{
    public int m_enemyMinLevelOverride = -1;
    public int m_enemyMaxLevelOverride = -1;
    public float m_enemyLevelUpOverride = -1f;
}

public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;

    /// <summary>Decides, by the chance in percent, whether the object stays in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Randomize(Vector3 pos)
    {
        gameObject.SetActive(UnityEngine.Random.Range(0f, 100f) <= m_chanceToSpawn);
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_respawnTimeMinuts = 20f;
    public int m_spawnInterval = 10;
    public int m_maxGroupSpawned = 1;
    public float m_spawnerWeight = 1f;

    private Location m_location;
    private GameObject m_spawned;
    private float m_deadSince = -1f;
    private float m_nextCheck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_location = GetComponentInParent<Location>(true);
    }

    private void Start()
    {
        if (ZNetView.m_forceDisableInit || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        Spawn();
    }

    /// <summary>Every spawn interval: once the creature is dead for the respawn time, a new one comes.</summary>
    private void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + Mathf.Max(1, m_spawnInterval);
        var creature = m_spawned != null ? m_spawned.GetComponent<Character>() : null;
        if (creature != null && !creature.IsDead()) { m_deadSince = -1f; return; }
        if (m_deadSince < 0f) m_deadSince = Time.time;
        if (Time.time - m_deadSince >= m_respawnTimeMinuts * 60f)
        {
            m_deadSince = -1f;
            Spawn();
        }
    }

    public GameObject GetSpawnedCreature() => m_spawned;

    /// <summary>Places the creature at the spawner with a level rolled from the location's overrides or its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ZNetView Spawn()
    {
        if (m_creaturePrefab == null) return null;
        int min = m_location != null && m_location.m_enemyMinLevelOverride >= 0 ? m_location.m_enemyMinLevelOverride : m_minLevel;
        int max = m_location != null && m_location.m_enemyMaxLevelOverride >= 0 ? m_location.m_enemyMaxLevelOverride : m_maxLevel;
        float chance = m_location != null && m_location.m_enemyLevelUpOverride >= 0f ? m_location.m_enemyLevelUpOverride : m_levelupChance;
        int level = Mathf.Max(1, min);
        while (level < max && UnityEngine.Random.Range(0f, 100f) <= chance) level++;

        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        var character = m_spawned.GetComponent<Character>();
        if (character != null && level > 1) character.SetLevel(level);
        return m_spawned.GetComponent<ZNetView>();
    }
}

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnIntervalSec = 30f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public bool m_inLava;
        public bool m_outsideLava = true;
        public float m_groundOffset = 0.5f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_overrideLevelupChance = -1f;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

/// <summary>Carries the new player down: it holds the player above the ground until it drops it.</summary>
public class Valkyrie : MonoBehaviour
{
    public static Valkyrie m_instance;
    public float m_dropTime = 2f;
    private float m_age;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        m_age += Time.deltaTime;
        if (m_age >= m_dropTime) DropPlayer(false);
    }

    private void DropPlayer(bool destroy)
    {
        var player = Player.m_localPlayer;
        if (player != null && ZoneSystem.instance != null)
        {
            var p = player.transform.position;
            // This stub sets the player straight onto the flat ground once m_dropTime has passed,
            // while the game's valkyrie flies the player down before letting go.
            player.transform.position = new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z);
        }
        Destroy(gameObject);
    }
}

public static class FileHelpers
{
    public enum FileSource { Local, Cloud, Legacy, Auto }
}

public class PlayerProfile
{
    private readonly string m_filename;
    private string m_playerName = "Stranger";

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        // This stub ignores fileSource, while the game's profile uses it to choose where its file
        // lives.
        m_filename = filename;
    }

    public void SetName(string name) => m_playerName = name;
    public string GetName() => m_playerName;

    /// <summary>Writes the profile to characters/&lt;file&gt;.fch under the game folder.</summary>
    public bool Save()
    {
        Directory.CreateDirectory("characters");
        // This stub writes only the player name, as plain text, while the game's .fch file is
        // binary and holds the whole character.
        File.WriteAllText(Path.Combine("characters", m_filename + ".fch"), m_playerName);
        return true;
    }

    public static PlayerProfile Load(string filename)
    {
        var path = Path.Combine("characters", filename + ".fch");
        var profile = new PlayerProfile(filename, FileHelpers.FileSource.Local);
        if (File.Exists(path)) profile.SetName(File.ReadAllText(path).Trim());
        return profile;
    }
}

public static class Game
{
    /// <summary>The name the local player joins a world with.</summary>
    public static string PlayerName { get; set; } = "Player";

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        PlayerName = PlayerProfile.Load(filename).GetName();
    }
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";

    /// <summary>Loads worlds/&lt;name&gt;.fwl, or creates and saves it.</summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        Directory.CreateDirectory("worlds");
        var path = Path.Combine("worlds", name + ".fwl");
        var world = new World { m_name = name };
        if (File.Exists(path)) world.m_seedName = File.ReadAllText(path).Trim();
        else
        {
            world.m_seedName = Guid.NewGuid().ToString("N").Substring(0, 10);
            File.WriteAllText(path, world.m_seedName);
        }
        return world;
    }
}

/// <summary>The main menu: it starts the world scene.</summary>
public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void LoadMainScene()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene("main");
    }
}
