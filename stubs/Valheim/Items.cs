/*
 * Stand-in for the game's items and attacks, written for this plugin: hit data with its damage
 * types, item drops with their shared data and attack settings, the inventory, and the
 * projectiles and area effects an attack spawns. An area effect hits every character it covers
 * once; a projectile flies straight and hits the first character it reaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Damage structs copy by value, while ItemData and Attack clone with MemberwiseClone, so a cloned
/// ItemData still shares its SharedData with the prefab it came from. Projectiles and area effects
/// take owner and hit data from Setup, then act alone in Update by scanning every loaded Character
/// instead of using physics.
/// </summary>
public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker = ZDOID.None;
    public Vector3 m_point;
    public Vector3 m_dir;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public HitData Clone() => (HitData)MemberwiseClone();

    /// <summary>The character behind the attacker's ZDO id, if it is loaded here.</summary>
    public Character GetAttacker()
    {
        var zdo = ZDOMan.instance?.GetZDO(m_attacker);
        var view = ZNetScene.instance?.FindInstance(zdo);
        return view != null ? view.GetComponent<Character>() : null;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnTrigger;
    public int m_projectiles = 1;
    public float m_burstInterval;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public bool m_useCharacterFacing;
    public bool m_useCharacterFacingYAim;
    public float m_launchAngle;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackStamina = 20f;

    public Attack Clone() => (Attack)MemberwiseClone();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
            Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20
        }

        public enum AiTarget { Enemy, FriendHurt, Friends }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Attack m_attack;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public StatusEffect m_attackStatusEffect;
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiPrioritized;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
        }

        public int m_stack = 1;
        public bool m_equipped;
        public float m_lastAttackTime;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon ||
            m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds a copy of the item prefab's data (its shared data is the prefab's own).</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // Each call appends a new entry until width times height entries exist, with no stacking
        // and no grid slot; the game's Inventory stacks items and places them on its grid.
        if (drop == null || m_inventory.Count >= m_width * m_height) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        m_inventory.Add(item);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

/// <summary>Flies straight and hits the first character it reaches, other than its owner.</summary>
public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_hitRadius = 0.6f;
    private Character m_owner;
    private HitData m_hitData;
    private Vector3 m_velocity;
    private float m_age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Only owner, velocity and hit data are kept; hitNoise, item and ammo are ignored in this
        // stub, while the game's Projectile stores them.
        m_owner = owner;
        m_velocity = velocity;
        m_hitData = hitData;
    }

    private void Update()
    {
        m_age += Time.deltaTime;
        transform.position += m_velocity * Time.deltaTime;
        if (m_hitData != null)
        {
            foreach (var ch in FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                if (ch == m_owner || ch.IsDead()) continue;
                // Hits by distance from a point one unit above the character, within 0.6 + 0.5 =
                // 1.1 by default, so walls and terrain never stop it here; the game's Projectile
                // finds hits with physics casts.
                if (Vector3.Distance(ch.transform.position + Vector3.up, transform.position) > m_hitRadius + 0.5f) continue;
                ch.Damage(m_hitData.Clone());
                Destroy(gameObject);
                return;
            }
        }
        if (m_age > m_ttl) Destroy(gameObject);
    }
}

/// <summary>Hits every character within its radius once, with its damage and status effect.</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public bool m_useAttackSettings = true;
    public string m_statusEffect = "";
    public float m_radius = 4f;
    public bool m_hitOwner;
    public bool m_hitSame;
    public bool m_hitFriendly;
    public bool m_hitEnemy = true;
    public float m_ttl = 1f;

    private Character m_owner;
    private HitData m_hitData;
    private bool m_applied;
    private float m_age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Velocity, hitNoise, item and ammo are ignored in this stub, while the game's Aoe keeps
        // the item and ammo it is given.
        m_owner = owner;
        m_hitData = hitData;
    }

    private void Update()
    {
        if (!m_applied)
        {
            m_applied = true;
            Apply();
        }
        m_age += Time.deltaTime;
        if (m_age > m_ttl) Destroy(gameObject);
    }

    private bool Covers(Character ch)
    {
        if (ch == m_owner) return m_hitOwner;
        bool same = m_owner != null && ch.m_faction == m_owner.m_faction;
        return same ? (m_hitSame || m_hitFriendly) : m_hitEnemy;
    }

    private void Apply()
    {
        var damage = m_useAttackSettings && m_hitData != null ? m_hitData.m_damage : m_damage;
        foreach (var ch in FindObjectsByType<Character>(FindObjectsSortMode.InstanceID))
        {
            if (ch.IsDead() || !Covers(ch)) continue;
            if (Vector3.Distance(ch.transform.position, transform.position) > m_radius) continue;
            if (damage.GetTotalDamage() > 0f)
                ch.Damage(new HitData { m_damage = damage, m_attacker = m_owner != null ? m_owner.GetZDOID() : ZDOID.None });
            if (!string.IsNullOrEmpty(m_statusEffect))
                ch.GetSEMan()?.AddStatusEffect(m_statusEffect.GetStableHashCode());
        }
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_age;

    private void Update()
    {
        m_age += Time.deltaTime;
        if (m_age >= m_timeout) Destroy(gameObject);
    }
}

/// <summary>A sound effect: nothing is played.</summary>
public class ZSFX : MonoBehaviour { }
