/*
 * Stand-in for the game's content, written for this plugin: the prefabs the plugin resolves
 * (Dvergr creatures, the player, an opponent, the items, staffs and crossbows, their projectiles
 * and area effects, and two visual effects), the status effects, the spawn lists, the soft
 * reference catalogue, and the two scenes: the start menu and the main world scene with one small
 * Ashlands camp. Models are blank placeholders: named transforms, renderers and materials whose
 * shaders list the properties the game's shaders have. Values follow the plugin's own comments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

public static class GameContent
{
    private static readonly object s_lock = new object();
    private static List<GameObject> s_prefabs;
    private static List<StatusEffect> s_statusEffects;
    private static List<SpawnSystemList> s_spawnLists;

    private static readonly Shader CreatureShader = new Shader("Custom/Creature",
        ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
        ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture),
        ("_Hue", ShaderPropertyType.Range), ("_Saturation", ShaderPropertyType.Range), ("_Value", ShaderPropertyType.Range),
        ("_NoiseGlowEnabled", ShaderPropertyType.Float), ("_NoiseGlowColor", ShaderPropertyType.Color),
        ("_NoiseGlowSize", ShaderPropertyType.Float), ("_NoiseGlowEdge", ShaderPropertyType.Float));
    private static readonly Shader ItemShader = new Shader("Custom/Piece",
        ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color));
    private static readonly Shader ParticleShader = new Shader("Particles/Standard Unlit",
        ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));

    public static List<GameObject> Prefabs { get { Build(); return s_prefabs; } }
    public static List<StatusEffect> StatusEffects { get { Build(); return s_statusEffects; } }

    private static void Build()
    {
        lock (s_lock)
        {
            if (s_prefabs != null) return;
            EngineLoop.BuildingAssets = true;
            try
            {
                s_prefabs = new List<GameObject>();
                s_statusEffects = new List<StatusEffect>();
                BuildAll();
            }
            finally
            {
                EngineLoop.BuildingAssets = false;
            }
        }
    }

    private static GameObject Add(GameObject prefab, string assetId = null)
    {
        s_prefabs.Add(prefab);
        if (assetId != null) SoftReferenceableAssets.Runtime.Register(assetId, prefab);
        return prefab;
    }

    private static GameObject Get(string name) => s_prefabs.First(p => p.name == name);

    private static Material Mat(Shader shader, string name, Color color)
    {
        var m = new Material(shader) { name = name };
        m.SetColor("_Color", color);
        m.SetColor("_EmissionColor", Color.black);
        return m;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void MeshChild(GameObject parent, string name, Material mat)
    {
        var r = Child(parent, name).AddComponent<MeshRenderer>();
        r.sharedMaterials = new[] { mat };
    }

    private static void BuildAll()
    {
        // Status effects.
        var shield = ScriptableObject.CreateInstance<SE_Shield>();
        shield.name = "Staff_shield";
        shield.m_name = "$se_shield";
        shield.m_ttl = 20f;
        shield.m_absorbDamage = 300f;
        var frostOrbs = ScriptableObject.CreateInstance<SE_React>();
        frostOrbs.name = "Staff_FrostOrbs";
        frostOrbs.m_name = "$se_frostorbs";
        frostOrbs.m_ttl = 30f;
        s_statusEffects.Add(shield);
        s_statusEffects.Add(frostOrbs);

        // Projectiles and area effects.
        Projectile("DvergerArbalest_projectile");
        Projectile("DvergerStaffFire_fireball_projectile");
        Add(Aoe("DvergerStaffFire_clusterbomb_aoe", false, new HitData.DamageTypes { m_fire = 80f, m_blunt = 20f }, "", enemy: true));
        Projectile("DvergerStaffIce_icebolt_projectile");
        Projectile("DvergerMistile_projectile");
        Add(Aoe("DvergerStaffHeal_aoe", false, default, "", friendly: true));
        Add(Aoe("DvergerStaffBuff_aoe", false, default, "", friendly: true));
        Add(Aoe("staff_shield_aoe", false, default, "Staff_shield", friendly: true));
        Add(Aoe("staff_FrostOrbs_aoe", false, default, "Staff_FrostOrbs", friendly: true));
        frostOrbs.m_reactPrefab = Projectile("staff_FrostOrbs_projectile");
        Projectile("staff_thunderblood_projectile");
        Projectile("staff_clusterbomb_projectile");
        Projectile("staff_lightning_projectile");
        Projectile("staff_iceshard_projectile");
        Projectile("staff_redtroll_projectile");
        Projectile("bolt_blood_projectile");
        Projectile("bolt_gold_projectile");

        // Creature attack items.
        Item("DvergerArbalest_shoot", ItemDrop.ItemData.ItemType.Bow, "DvergerArbalest_projectile", new HitData.DamageTypes { m_pierce = 150f }, default, 30f, 4f);
        Item("DvergerMageFire_fireball", ItemDrop.ItemData.ItemType.OneHandedWeapon, "DvergerStaffFire_fireball_projectile", new HitData.DamageTypes { m_fire = 60f, m_blunt = 20f }, default, 20f, 4f);
        Item("DvergerMageFire_clusterbomb", ItemDrop.ItemData.ItemType.OneHandedWeapon, "DvergerStaffFire_clusterbomb_aoe", new HitData.DamageTypes { m_fire = 80f }, default, 15f, 12f);
        Item("DvergerMageIce_icebolt", ItemDrop.ItemData.ItemType.OneHandedWeapon, "DvergerStaffIce_icebolt_projectile", new HitData.DamageTypes { m_frost = 60f }, default, 20f, 4f);
        Item("DvergerMageSupport_heal", ItemDrop.ItemData.ItemType.Misc, "DvergerStaffHeal_aoe", default, default, 15f, 10f, ItemDrop.ItemData.AiTarget.FriendHurt);
        Item("DvergerMageSupport_buff", ItemDrop.ItemData.ItemType.Misc, "DvergerStaffBuff_aoe", default, default, 15f, 20f, ItemDrop.ItemData.AiTarget.Friends);
        Item("Dverger_Mistile", ItemDrop.ItemData.ItemType.OneHandedWeapon, "DvergerMistile_projectile", new HitData.DamageTypes { m_frost = 40f }, default, 20f, 6f);

        // Weapons the plugin hands out.
        var ripper = Item("CrossbowRipperBlood", ItemDrop.ItemData.ItemType.Bow, "bolt_blood_projectile", new HitData.DamageTypes { m_pierce = 220f }, new HitData.DamageTypes { m_pierce = 22f }, 30f, 4f, assetId: "483a950c53776e74ea40aef310fefbb2", loadedPose: true);
        Item("CrossbowGold", ItemDrop.ItemData.ItemType.Bow, "bolt_gold_projectile", new HitData.DamageTypes { m_pierce = 264f }, new HitData.DamageTypes { m_pierce = 32f }, 30f, 4f, assetId: "3c95d939c9bce9f418ef8fcf7d549e05", loadedPose: true);
        Item("CrossbowGold_BloodLightning", ItemDrop.ItemData.ItemType.Bow, "bolt_gold_projectile", new HitData.DamageTypes { m_pierce = 270f, m_lightning = 40f }, new HitData.DamageTypes { m_pierce = 30f, m_lightning = 10f }, 30f, 4f, assetId: "627967be231e19649bb184c9f3f93b45", loadedPose: true);
        Item("StaffClusterbomb", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_clusterbomb_projectile", new HitData.DamageTypes { m_fire = 120f, m_blunt = 30f }, new HitData.DamageTypes { m_fire = 20f }, 20f, 6f, assetId: "d4812897e4412e540b7fa649d25b99d5");
        Item("StaffLightning", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_lightning_projectile", new HitData.DamageTypes { m_lightning = 110f }, new HitData.DamageTypes { m_lightning = 15f }, 20f, 5f, assetId: "90f15fa074aa08a478750566117d84d0", loadedPose: true);
        Item("StaffRedTroll", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_redtroll_projectile", new HitData.DamageTypes { m_fire = 90f }, new HitData.DamageTypes { m_fire = 10f }, 20f, 6f, assetId: "87eebe8749379744eacfa37ea818aeab");
        Item("StaffIceShards", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_iceshard_projectile", new HitData.DamageTypes { m_frost = 50f }, new HitData.DamageTypes { m_frost = 8f }, 20f, 3f, assetId: "d268d47613aec2963b1878ed2a224e1e");
        var staffShield = Item("StaffShield", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_shield_aoe", default, default, 15f, 20f, ItemDrop.ItemData.AiTarget.Friends, "2ac6892f975d1667f96a24586cd6b976");
        staffShield.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect = shield;
        var staffFrost = Item("StaffFrostOrbs", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_FrostOrbs_aoe", new HitData.DamageTypes { m_frost = 30f }, new HitData.DamageTypes { m_frost = 5f }, 16f, 20f, ItemDrop.ItemData.AiTarget.Friends, "e40884be0d0e7a444b6766378a8186b1");
        staffFrost.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackStatusEffect = frostOrbs;
        Item("StaffThunderBlood", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "staff_thunderblood_projectile", new HitData.DamageTypes { m_lightning = 90f, m_blunt = 20f }, new HitData.DamageTypes { m_lightning = 20f }, 20f, 8f, assetId: "42ab7d31d40bf9548908b5f2aa9f887a");
        Item("BattleaxeSkullSplittur", ItemDrop.ItemData.ItemType.TwoHandedWeapon, null, new HitData.DamageTypes { m_slash = 110f, m_chop = 50f }, new HitData.DamageTypes { m_slash = 6f }, 2f, 2f, assetId: "131b6e64eaee51547a0b76f472190581");
        Item("DvergerStaffHeal", ItemDrop.ItemData.ItemType.TwoHandedWeapon, "DvergerStaffHeal_aoe", default, default, 15f, 10f, ItemDrop.ItemData.AiTarget.FriendHurt);
        ripper.GetComponent<ItemDrop>().m_itemData.m_shared.m_triggerEffect.m_effectPrefabs =
            new[] { new EffectList.EffectData { m_prefab = Effect("vfx_crossbow_blood_fire", "50280cda7c9d5f64b96020f59ae3f945", false) } };

        // Visual effects.
        Effect("fx_DvergerMage_Nova_ring", "c1b9194e4cba6e648aacfd970dd12da9", true);
        Effect("fx_fader_chestfire", "affcfc1b631dafe4ba5eb9388ec6196a", false);
        Effect("fx_goblinking_nova_hand", "ebf058290cad64993843155e16b4b6f6", false);

        // Creatures.
        var dvergerClips = new[] { Clip("Staff Magic Heal", 1.5f, false), Clip("Crossbow Shoot", 1f, false), Clip("Idle", 2f, false) };
        var dvergerController = new RuntimeAnimatorController("Dverger", dvergerClips);
        Creature("DvergerAshlands", Character.Faction.Dverger, 1000f, dvergerController, "2ece1cf15f2885a4da6da84af9d5c542", "DvergerArbalest_shoot");
        Creature("Dverger", Character.Faction.Dverger, 1000f, dvergerController, "b780f1078c33d2344836ccefd3bf9352", "DvergerArbalest_shoot");
        Creature("DvergerDeepNorth", Character.Faction.Dverger, 1500f, dvergerController, "8b80dafa62497e64bbe7ffe09a7ad6f2", "DvergerArbalest_shoot");
        Creature("DvergerMage", Character.Faction.Dverger, 600f, dvergerController, "8c3b1095f7874dc469e0e324a6fb82d7", "DvergerMageFire_fireball", "DvergerMageIce_icebolt");
        Creature("DvergerMageFire", Character.Faction.Dverger, 600f, dvergerController, "1ed38d388ceda5f4e89f5be4d1768fab", "DvergerMageFire_fireball", "DvergerMageFire_clusterbomb");
        Creature("DvergerMageIce", Character.Faction.Dverger, 600f, dvergerController, "8ad104a536dd94d4bb764f8a9f3d8ee7", "DvergerMageIce_icebolt");
        Creature("DvergerMageSupport", Character.Faction.Dverger, 600f, dvergerController, "c0e85e3d180619047bdf97cd98271a4d", "DvergerMageSupport_heal", "DvergerMageSupport_buff", "Dverger_Mistile");
        var playerController = new RuntimeAnimatorController("Player", Clip("FrostShield", 1.2f, true), Clip("Idle", 2f, true));
        Creature("Player", Character.Faction.Players, 50f, playerController, "3cc4f440c0f1043fc9f35cc14d2699cd");
        Creature("Lox", Character.Faction.PlainsMonsters, 1000f, null, null);

        // Spawn lists shared by every zone's spawn system.
        var ashlands = new GameObject("SpawnList_Ashlands").AddComponent<SpawnSystemList>();
        ashlands.m_spawners.Add(new SpawnSystem.SpawnData
        {
            m_name = "Dverger_Ashlands", m_prefab = Get("DvergerAshlands"), m_biome = Heightmap.Biome.AshLands,
            m_maxSpawned = 2, m_spawnInterval = 300f, m_spawnChance = 60f, m_groupSizeMin = 1, m_groupSizeMax = 2
        });
        var plains = new GameObject("SpawnList_Plains").AddComponent<SpawnSystemList>();
        plains.m_spawners.Add(new SpawnSystem.SpawnData
        {
            m_name = "Lox", m_prefab = Get("Lox"), m_biome = Heightmap.Biome.Plains,
            m_maxSpawned = 3, m_spawnInterval = 400f, m_spawnChance = 30f, m_groupSizeMin = 1, m_groupSizeMax = 3
        });
        s_spawnLists = new List<SpawnSystemList> { ashlands, plains };
    }

    private static AnimationClip Clip(string name, float length, bool human) =>
        new AnimationClip { name = name, length = length, humanMotion = human, events = new[] { new AnimationEvent { functionName = "OnAttackTrigger", time = length / 2f } } };

    private static GameObject Projectile(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<Projectile>();
        var ps = go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { Mat(ParticleShader, name + "_mat", Color.white) };
        return Add(go);
    }

    private static GameObject Aoe(string name, bool useAttackSettings, HitData.DamageTypes damage, string statusEffect, bool friendly = false, bool enemy = false)
    {
        var go = new GameObject(name);
        var aoe = go.AddComponent<Aoe>();
        aoe.m_useAttackSettings = useAttackSettings;
        aoe.m_damage = damage;
        aoe.m_statusEffect = statusEffect;
        aoe.m_hitOwner = friendly;
        aoe.m_hitFriendly = friendly;
        aoe.m_hitEnemy = enemy;
        return go;
    }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, string projectile, HitData.DamageTypes damages,
        HitData.DamageTypes perLevel, float aiRange, float aiInterval, ItemDrop.ItemData.AiTarget target = ItemDrop.ItemData.AiTarget.Enemy,
        string assetId = null, bool loadedPose = false)
    {
        var go = new GameObject(name);
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_damages = damages;
        shared.m_damagesPerLevel = perLevel;
        shared.m_aiAttackRange = aiRange;
        shared.m_aiAttackInterval = aiInterval;
        shared.m_aiTargetType = target;
        shared.m_attack = new Attack
        {
            m_attackType = projectile == null ? Attack.AttackType.Horizontal : Attack.AttackType.Projectile,
            m_attackAnimation = projectile == null ? "swing" : "staff_fireball",
            m_attackProjectile = projectile == null ? null : Get(projectile),
            m_projectileVel = 30f,
            m_attackEitr = 20f
        };
        var mat = Mat(ItemShader, name + "_mat", new Color(0.6f, 0.6f, 0.6f));
        var attach = Child(go, "attach");
        MeshChild(attach, name + "_model", mat);
        if (loadedPose)
        {
            MeshChild(attach, "Loaded", mat);
            MeshChild(attach, "Unloaded", mat);
        }
        Child(attach, "equiped");
        Child(go, "Cube").AddComponent<Collider>();
        return Add(go, assetId);
    }

    private static GameObject Effect(string name, string assetId, bool ring)
    {
        var go = new GameObject(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<TimedDestruction>().m_timeout = 2f;
        go.AddComponent<AudioSource>();
        go.AddComponent<ZSFX>();
        Child(go, "Point light").AddComponent<Light>();
        foreach (var part in ring ? new[] { "ring", "sparks", "flash" } : new[] { "fire", "embers", "glow" })
        {
            var child = Child(go, part);
            var ps = child.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = false;
            main.duration = 1.5f;
            main.maxParticles = 60;
            main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            var emission = ps.emission;
            emission.rateOverTimeMultiplier = 20f;
            ps.m_settings.bursts.Add(new ParticleSystem.Burst(0f, 12f));
            child.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { Mat(ParticleShader, name + "_" + part + "_mat", new Color(1f, 0.4f, 0.2f)) };
        }
        return Add(go, assetId);
    }

    private static void Creature(string name, Character.Faction faction, float health, RuntimeAnimatorController controller, string assetId, params string[] items)
    {
        var go = new GameObject(name);
        go.AddComponent<ZNetView>();
        Character ch = name == "Player" ? go.AddComponent<Player>() : items.Length > 0 ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        ch.m_name = "$enemy_" + name.ToLowerInvariant();
        ch.m_faction = faction;
        ch.m_health = health;
        if (ch is Humanoid humanoid) humanoid.m_defaultItems = items.Select(Get).ToArray();
        if (name != "Player") go.AddComponent<MonsterAI>();

        var visual = Child(go, "Visual");
        if (controller != null) visual.AddComponent<Animator>().runtimeAnimatorController = controller;
        var body = Child(visual, "Body").AddComponent<SkinnedMeshRenderer>();
        var bodyMat = Mat(CreatureShader, name + "Body_mat", new Color(0.8f, 0.7f, 0.6f));
        bodyMat.SetTexture("_EmissionMap", new Texture2D(4, 4, TextureFormat.RGB24, false) { name = name + "_emissive" });
        var armorMat = Mat(CreatureShader, name + "_armor_mat", new Color(0.5f, 0.5f, 0.5f));
        body.sharedMaterials = new[] { bodyMat, armorMat };
        var hips = Child(Child(visual, "Armature"), "Hips");
        var spine1 = Child(hips, "spine1");
        var spine2 = Child(spine1, "spine2");
        spine2.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        var rightHand = Child(spine2, "r.hand");
        rightHand.transform.localPosition = new Vector3(0.4f, 0f, 0.1f);
        var leftHand = Child(spine2, "l.hand");
        leftHand.transform.localPosition = new Vector3(-0.4f, 0f, 0.1f);
        body.bones = new[] { hips.transform, spine1.transform, spine2.transform, rightHand.transform, leftHand.transform };
        body.rootBone = hips.transform;

        var levels = visual.AddComponent<LevelEffects>();
        levels.m_mainRender = body;
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f, m_hue = -0.05f, m_saturation = 0.1f, m_value = 0.05f, m_setEmissiveColor = true, m_emissiveColor = new Color(1f, 0.5f, 0.2f) });
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f, m_hue = -0.1f, m_saturation = 0.2f, m_value = 0.1f, m_setEmissiveColor = true, m_emissiveColor = new Color(1f, 0.2f, 0.2f) });

        var vis = go.AddComponent<VisEquipment>();
        vis.m_rightHand = rightHand.transform;
        vis.m_leftHand = leftHand.transform;
        vis.m_bodyModel = body;
        Add(go, assetId);
    }

    /// <summary>Registers the start menu ("start") and the world ("main") scenes.</summary>
    public static void RegisterScenes()
    {
        SceneManager.Scenes["start"] = BuildStartScene;
        SceneManager.Scenes["main"] = BuildMainScene;
    }

    private static void EnsureConsole()
    {
        if (Console.instance != null) return;
        var console = new GameObject("_Console");
        UnityEngine.Object.DontDestroyOnLoad(console);
        console.AddComponent<Console>();
    }

    private static void BuildStartScene()
    {
        Build();
        WorldGenerator.Deinitialize();
        EnsureConsole();
        new GameObject("_FejdStartup").AddComponent<FejdStartup>();
    }

    /// <summary>The player's spawn point, in the Ashlands.</summary>
    public static readonly Vector3 SpawnPoint = new Vector3(0f, ZoneSystem.GroundLevel, -8000f);

    private static void BuildMainScene()
    {
        Build();
        WorldGenerator.Initialize();
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        EnsureConsole();

        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.transform.position = SpawnPoint + new Vector3(0f, 3f, -6f);
        var camera = cameraObject.AddComponent<Camera>();
        camera.clearFlags = CameraClearFlags.Skybox;
        camera.backgroundColor = new Color(0.35f, 0.2f, 0.18f, 1f);

        var player = UnityEngine.Object.Instantiate(Get("Player"), SpawnPoint + new Vector3(0f, 10f, 0f), Quaternion.identity);
        Player.m_localPlayer = player.GetComponent<Player>();
        new GameObject("Valkyrie").AddComponent<Valkyrie>();

        // One small Ashlands camp. Scene objects get their data before they wake, as loaded scenes do.
        var campPos = SpawnPoint + new Vector3(30f, 0f, -30f);
        var camp = Inactive("DvergrCamp_Ashlands", campPos);
        camp.AddComponent<Location>().m_enemyMaxLevelOverride = 2;
        var props = Inactive("Dverger_camp_props", campPos);
        props.transform.SetParent(camp.transform, true);
        props.AddComponent<RandomSpawn>().m_chanceToSpawn = 40f;
        props.SetActive(true);
        var spawnerObject = Inactive("Spawner_DvergerAshlands", campPos);
        spawnerObject.transform.SetParent(camp.transform, true);
        var spawner = spawnerObject.AddComponent<CreatureSpawner>();
        spawner.m_creaturePrefab = Get("DvergerAshlands");
        spawner.m_maxLevel = 2;
        spawner.m_levelupChance = 10f;
        spawner.m_respawnTimeMinuts = 20f;
        spawner.m_spawnInterval = 10;
        spawnerObject.SetActive(true);
        foreach (var random in camp.GetComponentsInChildren<RandomSpawn>(true)) random.Randomize(random.transform.position);
        camp.SetActive(true);

        var area = Inactive("DvergrSpawnArea", campPos + new Vector3(10f, 0f, 0f));
        var spawnArea = area.AddComponent<SpawnArea>();
        spawnArea.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = Get("DvergerAshlands"), m_weight = 1f, m_minLevel = 1, m_maxLevel = 1 });
        spawnArea.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = Get("Lox"), m_weight = 0.5f, m_minLevel = 1, m_maxLevel = 1 });
        area.SetActive(true);

        var spawnSystem = Inactive("_SpawnSystem", SpawnPoint);
        spawnSystem.AddComponent<SpawnSystem>().m_spawnLists.AddRange(s_spawnLists);
        spawnSystem.SetActive(true);
    }

    private static GameObject Inactive(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        return go;
    }
}
