// Plain stand-in of the game's classes: characters, the player, the inventory and the object
// database, in plain form, with only the members that the mod names.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new();
    private static uint _nextId;

    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    public SEMan m_seman;
    public ZDOID m_zdoid;
    public bool m_dead;
    public float m_hp = 100f;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
        m_zdoid = new ZDOID(1L, ++_nextId);
        m_hp = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>A character whose health ran out dies on its next update; its status effects run their time.</summary>
    protected virtual void Update()
    {
        if (!m_dead && m_hp <= 0f) OnDeath();
        m_seman.Update(Time.deltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public static Character Find(ZDOID id) => id.IsNone() ? null : s_characters.FirstOrDefault(c => c != null && c.m_zdoid == id);
    /// <summary>
    /// This always returns false in this stub. The game's Transform overload tests whether the
    /// height is above 3000, as the Vector3 overload below does, so a character in a dungeon counts
    /// as outdoors here.
    /// </summary>
    public static bool InInterior(Transform me) => false;
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public int m_level = 1;
    public int GetLevel() => m_level;
    public ZDOID GetZDOID() => m_zdoid;
    public SEMan GetSEMan() => m_seman;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    /// <summary>
    /// This is always true in this stub, whereas the game asks the character's network view whether
    /// this client owns it.
    /// </summary>
    public bool IsOwner() => true;
    public virtual bool IsBlocking() => false;
    public virtual bool InInterior() => false;
    public float GetHealth() => m_hp;
    public void SetHealth(float hp) => m_hp = Mathf.Clamp(hp, 0f, GetMaxHealth());
    public virtual float GetMaxHealth() => m_health;
    public virtual float GetMaxStamina() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual float GetStamina() => 0f;
    public virtual float GetEitr() => 0f;
    public virtual Inventory GetInventory() => null;
    public virtual float GetBodyArmor() => 0f;
    public virtual HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        var mods = m_damageModifiers;
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    /// <summary>A hit from anywhere: it goes on as the owner's damage RPC.</summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>The owner takes a hit: each type scaled by the character's modifier for it; fire,
    /// spirit and poison start burning or poisoning it, the rest comes off its health at once.</summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        // Unlike the game, this stub applies no armor, blocking, backstab or stagger, so only the
        // damage modifiers scale the hit: 20 slash on a Resistant character costs it 10 health.
        if (m_dead) return;
        var mods = GetDamageModifiers();
        var d = hit.m_damage;
        d.m_blunt *= Factor(mods.m_blunt); d.m_slash *= Factor(mods.m_slash); d.m_pierce *= Factor(mods.m_pierce);
        d.m_chop *= Factor(mods.m_chop); d.m_pickaxe *= Factor(mods.m_pickaxe); d.m_fire *= Factor(mods.m_fire);
        d.m_frost *= Factor(mods.m_frost); d.m_lightning *= Factor(mods.m_lightning); d.m_poison *= Factor(mods.m_poison);
        d.m_spirit *= Factor(mods.m_spirit);
        if (d.m_fire > 0f) AddFireDamage(d.m_fire);
        if (d.m_spirit > 0f) AddSpiritDamage(d.m_spirit);
        if (d.m_poison > 0f) AddPoisonDamage(d.m_poison);
        d.m_fire = d.m_spirit = d.m_poison = 0f;
        var direct = hit.Clone();
        direct.m_damage = d;
        ApplyDamage(direct, true, true, HitData.DamageModifier.Normal);
    }

    private static float Factor(HitData.DamageModifier m) => m switch
    {
        HitData.DamageModifier.Resistant => 0.5f, HitData.DamageModifier.VeryResistant => 0.25f,
        HitData.DamageModifier.SlightlyResistant => 0.75f, HitData.DamageModifier.Weak => 1.5f,
        HitData.DamageModifier.VeryWeak => 2f, HitData.DamageModifier.SlightlyWeak => 1.25f,
        HitData.DamageModifier.Immune => 0f, _ => 1f,
    };

    /// <summary>
    /// The text and effect flags and the modifier argument are ignored, and no damage text or hit
    /// effects follow, as they do in the game. Death waits for the character's next Update.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        m_hp = Mathf.Max(0f, m_hp - total);
    }

    private T DamageOverTime<T>(int nameHash, string name) where T : StatusEffect, new()
    {
        if (m_seman.GetStatusEffect(nameHash) is T running) return running;
        var se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        return (T)m_seman.AddStatusEffect(se);
    }

    public void AddFireDamage(float damage) => DamageOverTime<SE_Burning>(SEMan.s_statusEffectBurning, "Burning").m_fireDamageLeft += damage;
    public void AddSpiritDamage(float damage) => DamageOverTime<SE_Burning>(SEMan.s_statusEffectSpirit, "Spirit").m_spiritDamageLeft += damage;

    /// <summary>A stronger dose replaces the poison; a weaker one is lost.</summary>
    public void AddPoisonDamage(float damage)
    {
        var poison = DamageOverTime<SE_Poison>(SEMan.s_statusEffectPoison, "Poison");
        poison.m_damageLeft = Mathf.Max(poison.m_damageLeft, damage);
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        if (IsBoss() || !IsPlayer()) Game.instance?.RPC_RegisterKill(0L, m_name);
    }
}

public class WeakSpot : MonoBehaviour { }

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    public Inventory m_inventory = new();

    public override Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    /// <summary>Puts the item in the slot of its type and marks it equipped.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: m_ammoItem = item; break;
            default: m_rightItem = item; break;
        }
        // The item that held the slot keeps m_equipped true, so it still counts in
        // GetEquippedItems and its damage modifiers; the game unequips it first.
        item.m_equipped = true;
        return true;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (var item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    public override HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        var mods = m_damageModifiers;
        foreach (var item in m_inventory.GetEquippedItems()) mods.Apply(item.m_shared.m_damageModifiers);
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    private float Sum(Func<ItemDrop.ItemData.SharedData, float> f) => m_inventory.GetEquippedItems().Sum(i => f(i.m_shared));
    public float GetEquipmentMovementModifier() => Sum(s => s.m_movementModifier);
    public float GetEquipmentEitrRegenModifier() => Sum(s => s.m_eitrRegenModifier);
    public float GetEquipmentHeatResistanceModifier() => Sum(s => s.m_heatResistanceModifier);
    public float GetEquipmentJumpStaminaModifier() => Sum(s => s.m_jumpStaminaModifier);
    public float GetEquipmentAttackStaminaModifier() => Sum(s => s.m_attackStaminaModifier);
    public float GetEquipmentBlockStaminaModifier() => Sum(s => s.m_blockStaminaModifier);
    public float GetEquipmentDodgeStaminaModifier() => Sum(s => s.m_dodgeStaminaModifier);
    public float GetEquipmentSwimStaminaModifier() => Sum(s => s.m_swimStaminaModifier);
    public float GetEquipmentSneakStaminaModifier() => Sum(s => s.m_sneakStaminaModifier);
    public float GetEquipmentRunStaminaModifier() => Sum(s => s.m_runStaminaModifier);
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new();
    public string m_name = "Inventory";
    public int m_width = 8, m_height = 4;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        worn.Clear();
        worn.AddRange(m_inventory.Where(i => i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()));
    }
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_inventory.FirstOrDefault(i => (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
            || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) && i.m_shared.m_ammoType == ammoName);

    /// <summary>
    /// This never refuses. m_width, m_height and weight are not checked, and a whole stack joins
    /// the first partly filled one even past its maximum (45 plus 10 with a maximum of 50 gives
    /// 55), whereas the game returns false when the items do not fit.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = m_inventory.FirstOrDefault(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality
            && i.m_stack < i.m_shared.m_maxStackSize);
        if (stack != null) { stack.m_stack += item.m_stack; return true; }
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 5f;
    public float m_eitrRegenDelay = 1f;
    public float m_foodRegenTimer;
    public string m_playerName = "Player";
    public long m_playerID = 1L;
    public bool m_noPlacementCost;
    public readonly List<Food> m_foods = new();
    public readonly HashSet<string> m_knownRecipes = new();
    public readonly HashSet<string> m_knownMaterial = new();
    public Skills m_skills;
    public GameObject m_placementGhost;
    public Piece m_hoveringPiece;
    public PieceTable m_buildPieces;
    public CraftingStation m_currentStation;
    public Player.PlacementStatus m_placementStatus = PlacementStatus.Valid;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public float m_stamina = 50f, m_eitr;
    public bool m_teleporting;
    public bool m_lastInputBlocked;
    public readonly List<(MessageHud.MessageType Type, string Text)> m_messages = new();

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Foods wear off with time, what each gives falling with the time it has left.</summary>
    protected override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        foreach (var food in m_foods.ToArray())
        {
            float before = food.m_time;
            food.m_time -= dt;
            float share = before > 0f ? Mathf.Max(0f, food.m_time) / before : 0f;
            food.m_health *= share;
            food.m_stamina *= share;
            food.m_eitr *= share;
            if (food.m_time <= 0f) m_foods.Remove(food);
        }
        if (!InPlaceMode()) return;
        UpdatePlacementGhost(false);
        // The piece the hammer points at is highlighted.
        if (m_hoveringPiece != null) m_hoveringPiece.GetComponent<WearNTear>()?.Highlight(Color.green);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public virtual void OnSkillLevelup(Skills.SkillType skill, float level) { }
    public List<Food> GetFoods() => m_foods;
    public override float GetMaxHealth() => m_baseHP + m_foods.Sum(f => f.m_health);
    public override float GetMaxStamina() => m_baseStamina + m_foods.Sum(f => f.m_stamina);
    public override float GetMaxEitr() => m_foods.Sum(f => f.m_eitr);
    public override float GetStamina() => m_stamina;
    public override float GetEitr() => m_eitr;

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool InPlaceMode() => m_buildPieces != null;
    public bool IsTeleporting() => m_teleporting;
    public bool InIntro() => false;
    public bool InCutscene() => false;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    public PieceTable GetBuildTool() => m_buildPieces;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;
    public StatusEffect GetGuardianPowerHUD() => m_guardianSE;
    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown) { se = m_guardianSE; cooldown = m_guardianPowerCooldown; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add((type, msg));
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>Places the piece: a copy of it stands at pos.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        // No resources are taken and doAttack is ignored, whereas the game consumes the piece's
        // resources unless the no-cost cheat is on.
        var go = Instantiate(piece.gameObject, pos, rot);
        go.SetActive(true);
        go.GetComponent<Piece>()?.SetCreator(m_playerID);
        return true;
    }

    /// <summary>Removes the piece the player points at.</summary>
    public bool RemovePiece()
    {
        var piece = m_hoveringPiece;
        if (piece == null || !piece.CanBeRemoved()) return false;
        var wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else Destroy(piece.gameObject);
        return true;
    }

    /// <summary>A copy of the selected piece, its colliders off, three metres ahead of the
    /// player; the player's aim (the host) may move it.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!InPlaceMode()) { if (m_placementGhost != null) m_placementGhost.SetActive(false); return; }
        var piece = GetSelectedPiece();
        if (piece == null) return;
        if (m_placementGhost == null || m_placementGhost.name != piece.gameObject.name)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = Instantiate(piece.gameObject, transform.position + transform.forward * 3f, Quaternion.identity);
            m_placementGhost.name = piece.gameObject.name;
            foreach (var c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }
        m_placementGhost.SetActive(true);
    }

    public bool TakeInput() => !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible();

    protected override void OnDeath()
    {
        m_dead = true;
        m_foods.Clear();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}
