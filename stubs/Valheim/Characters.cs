/*
 * Stand-in for the game's creatures, written for this plugin: Character (level, health on its ZDO,
 * damage), Humanoid (inventory, default items given on Start by the owner, attacks), Player,
 * BaseAI (aggravation only: the stand-in has no combat AI), the status-effect manager and two
 * status effects, and the level visuals. Damage, healing and level changes are real; movement,
 * animation and decision making are not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters,
        PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;

    private int m_level = 1;
    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    private float m_localHealth;
    private float m_localMaxHealth;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null && m_nview.IsValid())
        {
            m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
            if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth) <= 0f)
            {
                SetupMaxHealth();
                SetHealth(GetMaxHealth());
            }
        }
        else
        {
            m_localMaxHealth = GetMaxHealthBase() * m_level;
            m_localHealth = m_localMaxHealth;
        }
    }

    protected virtual void Update()
    {
        m_seman?.Update(Time.deltaTime);
    }

    public virtual bool IsPlayer() => false;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public int GetLevel() => m_level;

    /// <summary>Stores the level, sets the level's max health (the base times the level) and shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
        var levelEffects = GetComponentInChildren<LevelEffects>();
        if (levelEffects != null) levelEffects.SetupLevelVisualization(level);
    }

    private void SetupMaxHealth()
    {
        float max = GetMaxHealthBase() * m_level;
        SetMaxHealth(max);
        if (GetHealth() > max || GetHealth() <= 0f) SetHealth(max);
    }

    public float GetMaxHealthBase() => m_health;

    public float GetHealth() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_localHealth;

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_localHealth = health;
        if (health <= 0f) OnDeath();
    }

    public float GetMaxHealth() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_localMaxHealth;

    public void SetMaxHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        else m_localMaxHealth = health;
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max <= 0f ? 0f : GetHealth() / max;
    }

    public bool IsDead() => GetHealth() <= 0f;

    public void Heal(float hp, bool showText = true)
    {
        // showText is not read in this stub, while the game shows the healed amount as floating
        // text when it is true.
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>A hit on this character; it is handed to the owner's damage handler.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && !m_nview.IsValid()) return;
        // The game sends the hit to the object's owner as a networked RPC, but this stub calls the
        // handler directly on the local object, with 0 as the sender.
        RPC_Damage(0L, hit);
    }

    /// <summary>Status effects see the hit first (a shield absorbs), then the total comes off health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_seman?.OnDamaged(hit, hit.GetAttacker());
        // The game applies the character's damage modifiers and armor before health is reduced,
        // but this stub changes the hit only through the status effects.
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        if (this is Player player && player.InGodMode()) return;
        SetHealth(GetHealth() - total);
    }

    protected virtual void OnDeath()
    {
        // The game also plays the character's death effects, but in this stub an owned non-player
        // object is only destroyed, and a player is left as it is.
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !IsPlayer()) m_nview.Destroy();
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    private ItemDrop.ItemData m_rightItem;

    private void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        if (zdo.GetBool("GiveDefaultItems")) return;
        zdo.Set("GiveDefaultItems", true);
        GiveDefaultItems();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Puts each default item into the inventory and takes the first weapon in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        // This stub gives only m_defaultItems and never reads m_randomArmor or m_randomSets, while
        // the game also hands out random armor and a random item set.
        foreach (var prefab in m_defaultItems)
        {
            if (prefab == null) continue;
            var item = m_inventory.AddItem(prefab, 1);
            if (item != null && m_rightItem == null && item.IsWeapon()) EquipItem(item);
        }
    }

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        if (item != null) item.m_equipped = true;
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>
    /// Starts an attack with the weapon in hand: the hit is the weapon's damage, +50 % for each
    /// level above 1, passed through the status-effect manager; its projectile or area effect is
    /// spawned with the hit, and an attack without one strikes the target directly.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // The game plays an attack animation and strikes on an animation event, but this stub
        // resolves the hit at once and never reads secondaryAttack.
        var weapon = GetCurrentWeapon();
        var attack = weapon?.m_shared?.m_attack;
        if (attack == null || IsDead()) return false;
        weapon.m_lastAttackTime = Time.time;

        var hitData = new HitData { m_damage = weapon.m_shared.m_damages.Clone(), m_attacker = GetZDOID() };
        hitData.m_damage.Modify(1f + (GetLevel() - 1) * 0.5f);
        m_seman.ModifyAttack(ref hitData);

        if (attack.m_attackProjectile != null)
        {
            var aim = target != null ? (target.transform.position - transform.position).normalized : transform.forward;
            for (int i = 0; i < Mathf.Max(1, attack.m_projectiles); i++)
            {
                var spawned = Instantiate(attack.m_attackProjectile, transform.position + Vector3.up, Quaternion.LookRotation(aim));
                var projectile = spawned.GetComponent<Projectile>();
                if (projectile != null) projectile.Setup(this, aim * Mathf.Max(1f, attack.m_projectileVel), 0f, hitData.Clone(), weapon, null);
                var aoe = spawned.GetComponent<Aoe>();
                if (aoe != null) aoe.Setup(this, Vector3.zero, 0f, hitData.Clone(), weapon, null);
            }
        }
        else if (target != null)
        {
            target.Damage(hitData);
        }
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private bool m_godMode;
    private bool m_ghostMode;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    public override bool IsPlayer() => true;
    public void SetGodMode(bool enabled) => m_godMode = enabled;
    public bool InGodMode() => m_godMode;
    public void SetGhostMode(bool enabled) => m_ghostMode = enabled;
    public bool InGhostMode() => m_ghostMode;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

/// <summary>Only the aggravation state: the stand-in game has no combat AI.</summary>
public class BaseAI : MonoBehaviour
{
    protected ZNetView m_nview;
    private bool m_aggravated;
    private float m_lastAggravatedCheck;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Follows the ZDO's flag, read again at most once a second.</summary>
    public bool IsAggravated()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (Time.time - m_lastAggravatedCheck > 1f)
        {
            m_lastAggravatedCheck = Time.time;
            m_aggravated = m_nview.GetZDO().GetBool(ZDOVars.s_aggravated, m_aggravated);
        }
        return m_aggravated;
    }
}

public class MonsterAI : BaseAI { }

public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Adds a copy of the effect, or restarts the one already running under that name.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (statusEffect == null) return null;
        var existing = m_statusEffects.FirstOrDefault(se => se.name == statusEffect.name);
        if (existing != null)
        {
            existing.ResetTime();
            return existing;
        }
        var copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false) =>
        AddStatusEffect(ObjectDB.instance?.GetStatusEffect(nameHash), resetTime);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(ref HitData hitData)
    {
        foreach (var se in m_statusEffects.ToList()) se.ModifyAttack(ref hitData);
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (var se in m_statusEffects.ToList()) se.OnDamaged(hit, attacker);
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    protected Character m_character;
    protected float m_time;

    public virtual void Setup(Character character) => m_character = character;
    public void ResetTime() => m_time = 0f;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ModifyAttack(ref HitData hitData) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

/// <summary>Absorbs incoming damage until its capacity is used up.</summary>
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    private float m_damage;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float left = m_absorbDamage - m_damage;
        float total = hit.GetTotalDamage();
        if (left <= 0f || total <= 0f) return;
        float absorbed = Mathf.Min(left, total);
        m_damage += absorbed;
        hit.m_damage.Modify((total - absorbed) / total);
    }

    public override bool IsDone() => base.IsDone() || m_damage >= m_absorbDamage;
}

/// <summary>When its bearer is hit, casts its reaction prefab back at the attacker.</summary>
public class SE_React : StatusEffect
{
    public GameObject m_reactPrefab;
    public float m_reactCooldown = 2f;
    private float m_lastReact = float.NegativeInfinity;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        if (m_reactPrefab == null || m_character == null || Time.time - m_lastReact < m_reactCooldown) return;
        m_lastReact = Time.time;
        var origin = m_character.transform.position + Vector3.up;
        var dir = attacker != null ? (attacker.transform.position - m_character.transform.position).normalized : m_character.transform.forward;
        bool prev = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            var spawned = Instantiate(m_reactPrefab, origin, Quaternion.LookRotation(dir));
            var hitData = new HitData { m_attacker = m_character.GetZDOID() };
            spawned.GetComponent<Projectile>()?.Setup(m_character, dir * 10f, 0f, hitData, null, null);
            spawned.GetComponent<Aoe>()?.Setup(m_character, Vector3.zero, 0f, hitData, null, null);
        }
        finally
        {
            ZNetView.m_forceDisableInit = prev;
        }
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1.1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    /// <summary>Applies the setup of the level (index level - 2): size, tint of the main renderer, extra object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count == 0) return;
        var setup = m_levelSetups[Mathf.Min(level - 2, m_levelSetups.Count - 1)];
        transform.localScale = Vector3.one * setup.m_scale;
        if (m_mainRender != null)
        {
            var mats = m_mainRender.materials;
            foreach (var m in mats)
            {
                if (m == null) continue;
                m.SetFloat("_Hue", setup.m_hue);
                m.SetFloat("_Saturation", setup.m_saturation);
                m.SetFloat("_Value", setup.m_value);
                if (setup.m_setEmissiveColor) m.SetColor("_EmissionColor", setup.m_emissiveColor);
            }
            m_mainRender.materials = mats;
        }
        if (setup.m_enableObject != null) setup.m_enableObject.SetActive(true);
    }
}

/// <summary>Shows the model of the item in the right hand, brought up to date every frame.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_helmet;
    public Transform m_backMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;
    public SkinnedMeshRenderer m_bodyModel;

    private GameObject m_rightItemInstance;
    private ItemDrop.ItemData m_currentRightItem;

    private void Update()
    {
        UpdateEquipmentVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        // This stub shows only the right-hand item and never reads the other attach points, while
        // the game also shows the left-hand, helmet, back and body items.
        var humanoid = GetComponent<Humanoid>();
        var item = humanoid != null ? humanoid.GetRightItem() : null;
        if (item == m_currentRightItem || m_rightHand == null) return;
        m_currentRightItem = item;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        var attach = item?.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach") : null;
        if (attach == null) return;
        m_rightItemInstance = Instantiate(attach.gameObject, m_rightHand, false);
        m_rightItemInstance.name = item.m_dropPrefab.name;
    }
}
