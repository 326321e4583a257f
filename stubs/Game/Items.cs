// Plain stand-in of the game's classes: items, damage, status effects, skills, recipes and
// pieces, in plain form, with only the members that the mod names.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Imitates the game's item, damage, status-effect, skill, recipe and piece classes with small
/// working bodies. Hits are plain value bags. SEMan keeps a list of cloned effects that tick and
/// drop out when done. Skills level up from an accumulator. Melee attacks, projectiles and area
/// hits each build a HitData and pass it to the target's Damage.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same from run to run, as the game's own.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public class HitData
{
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128,
        Poison = 256, Spirit = 512, Physical = 31, Elemental = 224, Damage = 799,
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandOcean,
    }

    public struct DamageTypes
    {
        public float m_damage, m_nonPlayer, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_nonPlayer + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public DamageTypes Clone() => this;

        /// <summary>Armour takes off half the damage up to half of it, then less and less.</summary>
        public static float ApplyArmor(float dmg, float ac)
        {
            float result = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
            return ac < dmg / 2f ? dmg - ac : result;
        }
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() => this;

        public DamageModifier GetModifier(DamageType type) => type switch
        {
            DamageType.Blunt => m_blunt, DamageType.Slash => m_slash, DamageType.Pierce => m_pierce,
            DamageType.Chop => m_chop, DamageType.Pickaxe => m_pickaxe, DamageType.Fire => m_fire,
            DamageType.Frost => m_frost, DamageType.Lightning => m_lightning, DamageType.Poison => m_poison,
            DamageType.Spirit => m_spirit, _ => DamageModifier.Normal,
        };

        /// <summary>
        /// In this stub a later pair for the same type simply overwrites the earlier one, whereas
        /// the game only applies a modifier that ranks better than the one already set.
        /// </summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (var m in modifiers)
            {
                switch (m.m_type)
                {
                    case DamageType.Blunt: m_blunt = m.m_modifier; break;
                    case DamageType.Slash: m_slash = m.m_modifier; break;
                    case DamageType.Pierce: m_pierce = m.m_modifier; break;
                    case DamageType.Chop: m_chop = m.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = m.m_modifier; break;
                    case DamageType.Fire: m_fire = m.m_modifier; break;
                    case DamageType.Frost: m_frost = m.m_modifier; break;
                    case DamageType.Lightning: m_lightning = m.m_modifier; break;
                    case DamageType.Poison: m_poison = m.m_modifier; break;
                    case DamageType.Spirit: m_spirit = m.m_modifier; break;
                }
            }
        }
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public bool m_blockable = true;
    public Vector3 m_point;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    public ZDOID m_attacker;
    public bool m_ranged;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => Character.Find(m_attacker);
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public HitData Clone() => (HitData)MemberwiseClone();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public int NameHash() => name.GetStableHashCode();
    public virtual float GetRemaningTime() => m_ttl > 0f ? m_ttl - m_time : 0f;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void ModifyArmor(ref float armor, ref HitData.DamageTypes hit) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyArmorMods(ref float armor) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public virtual string GetTooltipString() => m_tooltip;
    public float GetDuration() => m_time;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public StatusEffect Clone() => (StatusEffect)ShallowClone();
    private object ShallowClone() => MemberwiseClone();
}

public class SE_Stats : StatusEffect
{
    public float m_healthOverTime, m_healthOverTimeDuration;
    public float m_staminaOverTime, m_staminaOverTimeDuration;
    public float m_eitrOverTime, m_eitrOverTimeDuration;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public List<HitData.DamageModPair> m_mods = new();

    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrRegen) => eitrRegen *= m_eitrRegenMultiplier;
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}

/// <summary>Damage over time: once a second the character takes the next tick's hit, straight to
/// its health, until the effect has dealt what it was given.</summary>
public abstract class SE_DamageOverTime : SE_Stats
{
    public float m_damageInterval = 1f;
    private float m_tickTimer;

    /// <summary>The next tick's hit, up to 5 points of each type, taken off what is left.</summary>
    protected abstract HitData NextTick();

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_tickTimer += dt;
        if (m_tickTimer < m_damageInterval || m_character == null) return;
        m_tickTimer -= m_damageInterval;
        m_character.ApplyDamage(NextTick(), true, false);
    }

    protected static float Take(ref float left)
    {
        float tick = Mathf.Min(left, 5f);
        left -= tick;
        return tick;
    }
}

/// <summary>Burns the character until the fire and spirit it was given are dealt.</summary>
public class SE_Burning : SE_DamageOverTime
{
    public float m_fireDamageLeft;
    public float m_spiritDamageLeft;

    protected override HitData NextTick()
    {
        var hit = new HitData { m_hitType = HitData.HitType.Burning };
        hit.m_damage.m_fire = Take(ref m_fireDamageLeft);
        hit.m_damage.m_spirit = Take(ref m_spiritDamageLeft);
        return hit;
    }

    public override bool IsDone() => m_fireDamageLeft <= 0f && m_spiritDamageLeft <= 0f;
}

/// <summary>Poisons the character until the dose is dealt.</summary>
public class SE_Poison : SE_DamageOverTime
{
    public float m_damageLeft;

    protected override HitData NextTick()
    {
        var hit = new HitData { m_hitType = HitData.HitType.Poisoned };
        hit.m_damage.m_poison = Take(ref m_damageLeft);
        return hit;
    }

    public override bool IsDone() => m_damageLeft <= 0f;
}

public class SE_Rested : SE_Stats { }

/// <summary>Resting by a fire: Rested is given after m_delay seconds of it.</summary>
public class SE_Cozy : SE_Stats
{
    public float m_delay = 20f;
    public string m_statusEffect = "Rested";

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_time >= m_delay && m_character != null && !m_character.GetSEMan().HaveStatusEffect(m_statusEffect.GetStableHashCode()))
            m_character.GetSEMan().AddStatusEffect(m_statusEffect.GetStableHashCode(), true);
    }
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();

    public readonly List<StatusEffect> m_statusEffects = new();
    public readonly Character m_character;

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        effects.Clear();
        effects.AddRange(m_statusEffects.Where(se => se.m_icon != null));
    }
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.m_time = 0f; return existing; }
        // The clone gets m_character assigned directly, with no Setup call, which the game runs on
        // each newly added effect.
        var se = statusEffect.Clone();
        se.m_character = m_character;
        se.m_time = 0f;
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        var se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se != null ? AddStatusEffect(se, resetTime) : null;
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }

    public void ModifyArmor(ref float armor, ref HitData.DamageTypes hit) { foreach (var se in m_statusEffects) se.ModifyArmor(ref armor, ref hit); }
    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref mods); }
    public void ModifyHealthRegen(ref float m) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref m); }
    public void ModifyStaminaRegen(ref float m) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref m); }
    public void ModifyEitrRegen(ref float m) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref m); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (var se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage); }
    public void ModifyJumpStaminaUsage(float b, ref float v, bool minZero = true) { foreach (var se in m_statusEffects) se.ModifyJumpStaminaUsage(b, ref v, minZero); }
    public void ModifyAttackStaminaUsage(float b, ref float v, bool minZero = true) { foreach (var se in m_statusEffects) se.ModifyAttackStaminaUsage(b, ref v, minZero); }
    public void ModifyBlockStaminaUsage(float b, ref float v, bool minZero = true) { foreach (var se in m_statusEffects) se.ModifyBlockStaminaUsage(b, ref v, minZero); }
    public void ModifyDodgeStaminaUsage(float b, ref float v, bool minZero = true) { foreach (var se in m_statusEffects) se.ModifyDodgeStaminaUsage(b, ref v, minZero); }
    public void ModifySwimStaminaUsage(float b, ref float v, bool minZero = true) { foreach (var se in m_statusEffects) se.ModifySwimStaminaUsage(b, ref v, minZero); }
    public void ModifySneakStaminaUsage(float b, ref float v, bool minZero = true) { foreach (var se in m_statusEffects) se.ModifySneakStaminaUsage(b, ref v, minZero); }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23,
            Trinket = 24, Attach = 25,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public float m_armor, m_armorPerLevel;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public int m_toolTier;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier, m_attackStaminaModifier, m_blockStaminaModifier, m_dodgeStaminaModifier;
            public float m_swimStaminaModifier, m_sneakStaminaModifier, m_runStaminaModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new();
            public HitData.DamageTypes m_damages;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public StatusEffect m_consumeStatusEffect;
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetWeight(int stack) => m_shared.m_weight * (stack < 0 ? m_stack : stack);
        /// <summary>
        /// Returns only the shared base damages, whereas the game scales damage by quality through
        /// per-level damages that this stub does not have.
        /// </summary>
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999,
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        /// <summary>Adds XP; a full bar raises the level by one.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need) return false;
            m_level += 1f;
            m_level = Mathf.Clamp(m_level, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public List<SkillDef> m_skills = new();
    public Player m_player;
    public readonly Dictionary<SkillType, Skill> m_skillData = new();

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out var skill)) return skill;
        var def = GetSkillDef(skillType);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    public SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(s => s.m_skill == type);
    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out var s) ? s.m_level : 0f;
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;
    public List<Skill> GetSkillList() => m_skillData.Values.ToList();

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        var skill = GetSkill(skillType);
        if (skill == null) return;
        float before = skill.m_level;
        if (skill.Raise(factor) && m_player != null)
            m_player.OnSkillLevelup(skillType, skill.m_level);
    }
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;

    /// <summary>Takes one of the ammo the weapon fires from the character's inventory.</summary>
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (m_weapon == null || string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        var inv = m_character?.GetInventory();
        ammoItem = m_character?.GetAmmoItem() ?? inv?.GetAmmoItem(m_weapon.m_shared.m_ammoType);
        if (ammoItem == null || inv == null || !inv.ContainsItem(ammoItem)) return false;
        inv.RemoveItem(ammoItem, 1);
        m_ammoItem = ammoItem;
        return true;
    }

    /// <summary>The weapon's damage to every other living character within reach.</summary>
    public void DoMeleeAttack()
    {
        if (m_character == null || m_weapon == null) return;
        Vector3 from = m_character.transform.position;
        // Every living character within 3 units, in any direction, is struck once, whereas the
        // game casts along the attack's direction and reach.
        foreach (var target in Character.GetAllCharacters().ToArray())
        {
            if (target == m_character || target.IsDead() || Vector3.Distance(target.transform.position, from) > 3f) continue;
            var hit = new HitData { m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType, m_point = target.transform.position };
            hit.SetAttacker(m_character);
            target.Damage(hit);
        }
    }
    /// <summary>
    /// Empty in this stub, so an area attack hits nothing, whereas the game damages what lies
    /// within the attack's radius.
    /// </summary>
    public void DoAreaAttack() { }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        var target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target == null) return;
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_skill = m_skill, m_ranged = true };
        hit.SetAttacker(m_owner);
        target.Damage(hit);
    }
}

public class Aoe : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_itemData;
    public ItemDrop.ItemData m_ammo;
    public HitData.DamageTypes m_damage;

    public void OnHit(Collider collider, Vector3 hitPoint)
    {
        var target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target == null) return;
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint };
        hit.SetAttacker(m_owner);
        target.Damage(hit);
    }
}

public class Recipe : ScriptableObject
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Requirement[] m_resources = Array.Empty<Requirement>();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Recipe.Requirement[] m_resources = Array.Empty<Recipe.Requirement>();
    public long m_creator;

    public static readonly List<Piece> s_allPieces = new();

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public bool CanBeRemoved() => m_canBeRemoved;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
    public void SetCreator(long uid) => m_creator = uid;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public bool m_canRemovePieces = true;
    public Vector2Int m_selectedPiece;
    public List<Piece> m_availablePieces = new();

    public Piece GetSelectedPiece()
    {
        // Only x is read, as an index into the flat list, whereas the game reads x and y as a grid
        // position within the current category.
        int index = m_selectedPiece.x;
        return index >= 0 && index < m_availablePieces.Count ? m_availablePieces[index] : null;
    }

    /// <summary>The pieces the player knows, in the table's order.</summary>
    public void UpdateAvailable(HashSet<string> knownPieces, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        // The player and hideUnavailable arguments are ignored here, whereas the game also sorts
        // pieces into categories and can hide those whose requirements are not met.
        m_availablePieces.Clear();
        foreach (var go in m_pieces)
        {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && (noPlacementCost || knownPieces == null || knownPieces.Contains(piece.m_name))) m_availablePieces.Add(piece);
        }
    }
}

/// <summary>Effects played somewhere: each play is kept.</summary>
public class EffectList
{
    public readonly List<Vector3> m_played = new();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        // Only the position is recorded and nothing is spawned, whereas the game instantiates the
        // listed effect prefabs.
        m_played.Add(basePos);
        return Array.Empty<GameObject>();
    }
}

public struct Vector2Int
{
    public int x, y;
    public Vector2Int(int x, int y) { this.x = x; this.y = y; }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new();
    public string m_name = "";
    public Sprite m_icon;
    public int m_level = 1;
    public bool m_canRepair = true;
    public EffectList m_repairItemDoneEffects = new();

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>
    /// The checkExtensions argument is ignored and the stored level is returned, whereas the game
    /// adds the station's nearby extensions to its level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;
    /// <summary>
    /// Always true in this stub, whereas the game checks conditions such as a roof and nearby fire
    /// and can show the player a message.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => true;
}
