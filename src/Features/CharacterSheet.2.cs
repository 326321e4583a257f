/*
 * Builds the character sheet's sections for one player as rows whose chips break each shown total
 * into where it comes from: base values, foods, worn items, status effects, Epic Loot effects, and
 * a leftover "other mods" chip. Build reads equipped items, active status effects and, when
 * EpicLootBridge reports itself present, the enchantment effects once. It then hands them to the
 * section builders in a fixed order and appends the effects and enchantment sections only when
 * they have rows. Most rows work the same way: read the game's own total, probe each source alone
 * from a neutral value (1 for factors, 0 for added modifiers, 1000 for carry weight), and let
 * AddRest show the gap. Build must run before Pieces, because Build fills the slot accessors that
 * Pieces reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/// <summary>
/// Everything behind the character sheet - resistances with where each one comes from, armour with a
/// hit table, the regens with their sources, and what is on you, including Epic Loot's side
/// when it is installed. Run it again whenever something might have changed.
/// </summary>
internal static class CharacterSheet
{
    /// <summary>
    /// Accessors for the four body-armour slot fields. They are created on the first Build and
    /// reused after that. Pieces reads them, so it may only run once Build has set them.
    /// </summary>
    static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _chest;
    static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _legs;
    static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _helmet;
    static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _shoulder;

    /// <summary>
    /// These fit the game's ref-float modifier methods, called either on one status effect or on
    /// the whole status effect manager, so Regen can probe the same stat both ways.
    /// </summary>
    delegate void EffectMod(StatusEffect e, ref float v);
    delegate void ManagerMod(SEMan m, ref float v);

    /// <summary>
    /// Every call re-reads gear, effects and enchantments, so the result reflects the moment it was
    /// built. Vitals, Movement, Armor and Resistances always appear, in that order; the status
    /// effect and Epic Loot sections follow only when they have rows.
    /// </summary>
    internal static List<StatSection> Build(Player p)
    {
        _chest ??= AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        _legs ??= AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        _helmet ??= AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        _shoulder ??= AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        var gear = p.GetInventory().GetEquippedItems();
        var effects = p.GetSEMan().GetStatusEffects().ToList();
        // An empty list when Epic Loot is absent, so every enchantment lookup below finds nothing
        // and adds no chips.
        var enchants = EpicLootBridge.Present ? EpicLootBridge.Effects(p) : [];

        var sections = new List<StatSection> { Vitals(p, effects, enchants), Movement(p, gear, effects, enchants), Armor(p, effects), Resistances(p, effects, enchants) };
        // Default column heads are filled in only where a section left them unset, so Resistances
        // keeps its own damage-taken head.
        foreach (var s in sections)
        {
            s.ValueHead ??= L10n.T("stats_col_total");
            s.ChipsHead ??= L10n.T("stats_col_sources");
        }
        var effectsAndTraits = Effects(effects);
        if (effectsAndTraits.Rows.Count > 0) sections.Add(effectsAndTraits);
        var epic = Enchantments(enchants);
        if (epic.Rows.Count > 0) sections.Add(epic);
        return sections;
    }

    /// <summary>
    /// Falls back to the raw token when no localization instance exists yet.
    /// </summary>
    static string Loc(string token) => Localization.instance != null ? Localization.instance.Localize(token) : token;
    /// <summary>
    /// A null item gives an empty name instead of a lookup.
    /// </summary>
    static string ItemName(ItemDrop.ItemData item) => item == null ? "" : Loc(item.m_shared.m_name);
    static string EffectName(StatusEffect se) => Loc(se.m_name);

    static StatChip Chip(Sprite icon, string text, string tip, Color? color = null) =>
        new() { Icon = icon, Text = text, Tip = tip, Color = color ?? StatsUi.Parchment };

    // Green when it helps.
    static Color Signed(float v, bool lowerIsBetter = false)
    {
        // Values within 0.005 of zero are muted. Otherwise the sign decides. With lowerIsBetter
        // false, +0.1 is good and -0.1 is bad. With it true, +0.1 is bad and -0.2 is good.
        if (Mathf.Abs(v) < 0.005f) return StatsUi.Muted;
        return (v > 0) == lowerIsBetter ? StatsUi.Bad : StatsUi.Good;
    }

    /// <summary>
    /// Adds a chip for each Epic Loot effect of the given type, and hands back what they add so the
    /// breakdown comes out to the displayed total.
    /// </summary>
    static float AddEnchantChips(StatRow row, List<EpicLootBridge.Effect> el, string type, float scale, System.Func<float, string> format, bool lowerIsBetter = false)
    {
        float n = 0;
        foreach (var fx in el.Where(e => e.Type == type))
        {
            // The scale turns Epic Loot's stored value into the row's unit: 1 for flat amounts,
            // 0.01 for percentages, so a stored 15 becomes 0.15. The tip still quotes the unscaled
            // value through EpicLootBridge.Text.
            float v = fx.Value * scale;
            if (Mathf.Abs(v) < 0.0001f) continue;
            n += v;
            // An effect with no item is treated as coming from a set bonus.
            string source = fx.Item != null ? ItemName(fx.Item) : L10n.T("stats_set_bonus");
            row.Chips.Add(Chip(fx.Item?.GetIcon(), format(v), source + "\n" + EpicLootBridge.Text(type, fx.Value), Signed(v, lowerIsBetter)));
        }
        return n;
    }

    static void AddRest(StatRow row, float rest, System.Func<float, string> format, float threshold, bool lowerIsBetter = false)
    {
        // Shows the unexplained part of a total as an "other mods" chip, but only when its size
        // reaches the threshold. Callers pass their total minus what their own chips added up to.
        if (Mathf.Abs(rest) < threshold) return;
        row.Chips.Add(Chip(null, format(rest), L10n.T("stats_other_mods"), Signed(rest, lowerIsBetter)));
    }

    /// <summary>
    /// Positive values get an explicit plus sign; zero and negatives go through StatsUi.Int as they
    /// are.
    /// </summary>
    static string Flat(float v) => (v > 0 ? "+" : "") + StatsUi.Int(v);

    // HP and stamina where they come from.
    static StatSection Vitals(Player p, List<StatusEffect> effects, List<EpicLootBridge.Effect> el)
    {
        var section = new StatSection { Title = L10n.T("stats_vitals") };
        var heart = HeartIcon();

        // Pool is built from these once per bar, so the same foods appear under health, stamina
        // and eitr, each with its own amount.
        var foods = p.GetFoods();
        section.Rows.Add(Pool(L10n.Game("$se_health", "Health"), heart, p.GetMaxHealth(), p.m_baseHP,
            foods.Select(f => (f, f.m_health)), el, "IncreaseHealth"));
        section.Rows.Add(Pool(L10n.Game("$se_stamina", "Stamina"), StatsUi.SkillIcon(Skills.SkillType.Run), p.GetMaxStamina(), p.m_baseStamina,
            foods.Select(f => (f, f.m_stamina)), el, "IncreaseStamina"));
        // The eitr pool and eitr regen rows appear only once the maximum exceeds 0.5, so
        // characters without eitr see neither. Eitr has no base value, hence the 0 passed to Pool.
        float eitr = p.GetMaxEitr();
        if (eitr > 0.5f)
            section.Rows.Add(Pool(L10n.Game("$se_eitr", "Eitr"), StatsUi.ItemIcon("Eitr"), eitr, 0f,
                foods.Select(f => (f, f.m_eitr)), el, "IncreaseEitr"));

        section.Rows.Add(Regen(L10n.Game("$se_healthregen", "Health regen"), heart, p, effects, el, "ModifyHealthRegen",
            (SEMan m, ref float v) => m.ModifyHealthRegen(ref v), (StatusEffect e, ref float v) => e.ModifyHealthRegen(ref v)));
        section.Rows.Add(Regen(L10n.Game("$se_staminaregen", "Stamina regen"), StatsUi.SkillIcon(Skills.SkillType.Run), p, effects, el, "ModifyStaminaRegen",
            (SEMan m, ref float v) => m.ModifyStaminaRegen(ref v), (StatusEffect e, ref float v) => e.ModifyStaminaRegen(ref v)));
        if (eitr > 0.5f)
        {
            // Eitr regen also takes the equipment modifier, which Regen adds to the factor, and
            // the items that carry a non-zero modifier, each of which gets its own chip.
            float gearAdd = p.GetEquipmentEitrRegenModifier();
            var gear = p.GetInventory().GetEquippedItems().Where(i => Mathf.Abs(i.m_shared.m_eitrRegenModifier) > 0.0001f).ToList();
            section.Rows.Add(Regen(L10n.Game("$se_eitrregen", "Eitr regen"), StatsUi.ItemIcon("Eitr"), p, effects, el, "ModifyEitrRegen",
                (SEMan m, ref float v) => m.ModifyEitrRegen(ref v), (StatusEffect e, ref float v) => e.ModifyEitrRegen(ref v), gearAdd, gear));
        }
        return section;
    }

    // One value for what the bar holds, broken up: the base, then each active food from the largest
    // down, then the enchantments, and whatever is left over under "Other mods".
    static StatRow Pool(string label, Sprite icon, float max, float baseValue, IEnumerable<(Player.Food food, float value)> foods, List<EpicLootBridge.Effect> el, string enchant)
    {
        // Each chip's amount is added to shown in the order the chips are drawn, so the leftover
        // is max minus everything listed. Example: max 175, base 25, foods 80 and 50, and one +10
        // enchantment give shown 165, and a +10 "other mods" chip closes the gap.
        var row = new StatRow { Icon = icon, Label = label, Value = StatsUi.Int(max), LiveValue = true };
        if (baseValue > 0) row.Chips.Add(Chip(icon, StatsUi.Int(baseValue), L10n.T("stats_base"), null));
        float shown = baseValue;
        foreach (var (food, value) in foods.OrderByDescending(x => x.value))
        {
            // Foods giving under half a point are left out, both as chips and from the sum.
            if (value < 0.5f) continue;
            shown += value;
            var c = Chip(food.m_item.GetIcon(), "+" + StatsUi.Int(value), ItemName(food.m_item));
            c.Live = true;
            row.Chips.Add(c);
        }
        shown += AddEnchantChips(row, el, enchant, 1, Flat);
        AddRest(row, max - shown, Flat, 1);
        return row;
    }

    // A regen line - the status effects that would multiply it, the enchantments, the gear, the total,
    // and any of it that cannot be shown as an item or an effect under "Other mods".
    static StatRow Regen(string label, Sprite icon, Player p, List<StatusEffect> effects, List<EpicLootBridge.Effect> el, string enchant,
        ManagerMod all, EffectMod one, float gearAdd = 0f, List<ItemDrop.ItemData> gear = null)
    {
        // mul is the combined factor from every status effect as the manager applies them, plus
        // the added gear modifier. The row shows it as a percentage above or below 1.
        float mul = 1f;
        all(p.GetSEMan(), ref mul);
        mul += gearAdd;

        var row = new StatRow { Icon = icon, Label = label };
        row.Value = StatsUi.Pct(mul - 1f, true);
        row.ValueColor = Signed(mul - 1f);
        row.Tip = L10n.T("stats_regen_tip");

        // accounted applies each effect in turn to one shared value, as a chain, while m probes
        // the same effect alone from 1 to get its chip. Effects too small for a chip still go into
        // accounted, so they do not inflate the leftover.
        float accounted = 1f;
        foreach (var se in effects)
        {
            float m = 1f;
            one(se, ref m);
            one(se, ref accounted);
            if (Mathf.Abs(m - 1f) < 0.005f) continue;
            // A reduction is shown as the factor it multiplies by.
            string text = m >= 1 ? StatsUi.Pct(m - 1f, true) : StatsUi.Mono("×" + m.ToString("0.##", L10n.Culture));
            row.Chips.Add(Chip(se.m_icon, text, EffectName(se) + (m < 1 ? "\n" + L10n.T("stats_multiplies") : ""), Signed(m - 1f)));
        }

        // Enchantment percentages and gear modifiers are added on top of the chained effect
        // factor. Example: the effects give 1.5 and gear items carry 0.1, so mul is 1.6, given is
        // 1.6, and no leftover chip appears.
        float given = accounted + AddEnchantChips(row, el, enchant, 0.01f, v => StatsUi.Pct(v, true));
        if (gear != null)
            foreach (var g in gear)
            {
                given += g.m_shared.m_eitrRegenModifier;
                row.Chips.Add(Chip(g.GetIcon(), StatsUi.Pct(g.m_shared.m_eitrRegenModifier, true), ItemName(g), Signed(g.m_shared.m_eitrRegenModifier)));
            }
        // A gap under one percentage point is not shown.
        AddRest(row, mul - given, v => StatsUi.Pct(v, true), 0.01f);
        return row;
    }

    static StatSection Movement(Player p, List<ItemDrop.ItemData> gear, List<StatusEffect> effects, List<EpicLootBridge.Effect> el)
    {
        var section = new StatSection { Title = L10n.T("stats_movement") };
        var run = StatsUi.SkillIcon(Skills.SkillType.Run);

        // --- how fast you move at all -----------------------------------
        float eq = p.GetEquipmentMovementModifier();
        // Effects are listed separately and multiply the gear total.
        float fx = 0f;
        // Each effect is probed alone from a factor of 1 and its change added to fx. Two +10%
        // effects therefore give an fx of 0.2, not 1.21 minus 1.
        var fxChips = new List<StatChip>();
        foreach (var se in effects)
        {
            float m = 1f;
            se.ModifySpeed(1f, ref m, p, Vector3.zero);
            if (Mathf.Abs(m - 1f) < 0.005f) continue;
            fx += m - 1f;
            fxChips.Add(Chip(se.m_icon, StatsUi.Pct(m - 1f, true), EffectName(se), Signed(m - 1f)));
        }

        {
            var row = new StatRow { Icon = run, Label = L10n.Game("$item_movement_modifier", "Movement speed") };
            // Gear and effects multiply. eq -0.05 with fx 0.1 gives 0.95 × 1.1 = 1.045, shown as
            // about +4.5%.
            float total = (1f + eq) * (1f + fx);
            row.Value = StatsUi.Pct(total - 1f, true);
            row.ValueColor = Signed(total - 1f);
            float given = 0f;
            foreach (var g in gear)
            {
                float v = g.m_shared.m_movementModifier;
                // An item's own Epic Loot movement speed, scaled from percent by 0.01, is folded
                // into that item's chip, so each item appears once.
                float enchant = el.Where(e => e.Item == g && e.Type == "ModifyMovementSpeed").Sum(e => e.Value) * 0.01f;
                if (Mathf.Abs(v + enchant) < 0.0001f) continue;
                given += v + enchant;
                row.Chips.Add(Chip(g.GetIcon(), StatsUi.Pct(v + enchant, true), ItemName(g), Signed(v + enchant)));
            }
            // Movement speed effects with no item are shown together as one set bonus chip.
            float setSpeed = el.Where(e => e.Item == null && e.Type == "ModifyMovementSpeed").Sum(e => e.Value) * 0.01f;
            if (Mathf.Abs(setSpeed) > 0.0001f) { given += setSpeed; row.Chips.Add(Chip(null, StatsUi.Pct(setSpeed, true), L10n.T("stats_set_bonus"), Signed(setSpeed))); }
            // The leftover is measured against eq only. The effect chips added afterwards explain
            // the fx factor separately.
            AddRest(row, eq - given, v => StatsUi.Pct(v, true), 0.005f);
            row.Chips.AddRange(fxChips);
            section.Rows.Add(row);
        }

        // --- the Run skill's own bonus on top ---------------------------
        // Up to 25% at the skill's cap; gear counts one and a half times here.
        {
            var row = new StatRow { Icon = run, Label = L10n.Game("$skill_run", "Run") };
            // runPct grows with the skill factor up to 0.25, and gear's eq counts 1.5 times here.
            // Example: a factor of 0.4 gives 0.1, and eq -0.1 gives 0.85. With no effects the
            // total is 1.1 × 0.85 = 0.935, about -6.5%.
            float runPct = RunFactor(p) * 0.25f;
            float total = (1f + runPct) * (1f + eq * 1.5f) * (1f + fx);
            row.Value = StatsUi.Pct(total - 1f, true);
            row.ValueColor = Signed(total - 1f);
            if (runPct > 0.001f) row.Chips.Add(Chip(run, StatsUi.Pct(runPct, true), L10n.Game("$skill_run", "Run") + " (" + L10n.Game("$inventory_skills", "Skills") + ")", Signed(runPct)));
            // The gear chip shows the 1.5-times value but is coloured by eq's sign, which is the
            // same sign.
            if (Mathf.Abs(eq) > 0.0001f) row.Chips.Add(Chip(ArmorIcon(), StatsUi.Pct(eq * 1.5f, true), L10n.T("stats_gear"), Signed(eq)));
            row.Chips.AddRange(fxChips);
            section.Rows.Add(row);
        }

        // --- what you are allowed to carry at all -----------------------
        {
            float carry = p.GetMaxCarryWeight();
            var row = new StatRow { Icon = WeightIcon(), Label = L10n.Game("$se_max_carryweight", "Max carry weight"), Value = StatsUi.Int(carry) };
            // Starts from the player's base carry weight; the row value itself comes from
            // GetMaxCarryWeight.
            row.Chips.Add(Chip(WeightIcon(), StatsUi.Int(p.m_maxCarryWeight), L10n.T("stats_base"), null));
            float withEffects = p.m_maxCarryWeight;
            foreach (var se in effects)
            {
                // Each effect is probed from 1000, and the difference is read as its flat
                // addition. Anything under half a unit is skipped.
                float m = 1000f;
                se.ModifyMaxCarryWeight(1000f, ref m);
                m -= 1000f;
                if (Mathf.Abs(m) < 0.5f) continue;
                withEffects += m;
                row.Chips.Add(Chip(se.m_icon, Flat(m), EffectName(se), Signed(m)));
            }
            withEffects += AddEnchantChips(row, el, "AddCarryWeight", 1, Flat);
            // The world setting scales the whole total.
            float rate = Game.m_carryWeightRate;
            // The rate multiplies everything summed so far. Example: base 300, an effect of +150
            // and an enchantment of +50 make 500. A rate of 1.5 makes that 750, and if the game
            // reports 760, a +10 leftover chip appears.
            if (Mathf.Abs(rate - 1f) > 0.001f) { row.Chips.Add(Chip(null, StatsUi.Mono("×" + rate.ToString("0.##", L10n.Culture)), L10n.T("stats_world_setting"), null)); withEffects *= rate; }
            AddRest(row, carry - withEffects, Flat, 1);
            section.Rows.Add(row);
        }

        // --- what running actually costs --------------------------------
        section.Rows.Add(RunStamina(p, gear, effects, eq, run));

        // --- stamina on everything else you spend it on -----------------
        foreach (var (field, token, english, skill) in StaminaUses)
        {
            // Rows come in StaminaUses order; a null means nothing changes that cost.
            var row = StaminaUse(p, gear, effects, field, token, english, StatsUi.SkillIcon(skill));
            if (row != null) section.Rows.Add(row);
        }
        // RunStamina can return null and is added above without a check; this drops that null
        // before the section is returned.
        section.Rows.RemoveAll(r => r == null);

        // --- heat and falling, where something actually changes it ------
        float heat = p.GetEquipmentHeatResistanceModifier();
        // Shown only when equipment changes heat resistance. The chips list each item with a
        // non-zero modifier.
        if (Mathf.Abs(heat) > 0.001f)
        {
            var row = new StatRow { Icon = StatsUi.EffectIcon("Burning"), Label = L10n.Game("$item_heat_modifier", "Heat resistance"), Value = StatsUi.Pct(heat, true), ValueColor = Signed(heat) };
            foreach (var g in gear.Where(i => Mathf.Abs(i.m_shared.m_heatResistanceModifier) > 0.0001f))
                row.Chips.Add(Chip(g.GetIcon(), StatsUi.Pct(g.m_shared.m_heatResistanceModifier, true), ItemName(g)));
            section.Rows.Add(row);
        }
        // Fall damage is probed from 1 through the whole manager and shown only when it moves by
        // more than half a percent. Lower is better, so reductions show as good.
        float fall = 1f;
        p.GetSEMan().ModifyFallDamage(1f, ref fall);
        if (Mathf.Abs(fall - 1f) > 0.005f)
        {
            var row = new StatRow { Icon = StatsUi.SkillIcon(Skills.SkillType.Jump), Label = L10n.Game("$item_falldamage", "Fall damage"), Value = StatsUi.Pct(fall - 1f, true), ValueColor = Signed(fall - 1f, true) };
            foreach (var se in effects)
            {
                float m = 1f;
                se.ModifyFallDamage(1f, ref m);
                if (Mathf.Abs(m - 1f) > 0.005f) row.Chips.Add(Chip(se.m_icon, StatsUi.Pct(m - 1f, true), EffectName(se), Signed(m - 1f, true)));
            }
            section.Rows.Add(row);
        }
        return section;
    }

    // Run stamina usage relative to the base: the skill, movement gear, run stamina gear and effects
    // multiply. Left out when nothing changes it.
    static StatRow RunStamina(Player p, List<ItemDrop.ItemData> gear, List<StatusEffect> effects, float eq, Sprite run)
    {
        // skill runs from 1 with no Run progress down to 0.5 at a factor of 1. The four factors
        // multiply. Example: a factor of 0.5 gives 0.75 and eq -0.05 gives 1.05; with nothing else
        // the total is 0.7875, about 21% less cost.
        float skill = Mathf.Lerp(1f, 0.5f, RunFactor(p));
        float gear2 = p.GetEquipmentRunStaminaModifier();
        float eff = 0f;
        var chips = new List<StatChip>();
        foreach (var se in effects)
        {
            // Each effect is probed from 0 and the results summed, so eff holds the effects'
            // combined added fraction of the base drain.
            float m = 0f;
            se.ModifyRunStaminaDrain(1f, ref m, Vector3.zero);
            if (Mathf.Abs(m) < 0.005f) continue;
            eff += m;
            chips.Add(Chip(se.m_icon, StatsUi.Pct(m, true), EffectName(se), Signed(m, true)));
        }

        float total = skill * (1f - eq) * (1f + gear2) * (1f + eff);
        var row = new StatRow { Icon = run, Label = L10n.Game("$se_runstamina", "Run stamina usage"), Value = StatsUi.Pct(total - 1f, true), ValueColor = Signed(total - 1f, true) };
        if (skill < 0.999f) row.Chips.Add(Chip(run, StatsUi.Pct(skill - 1f, true), L10n.Game("$skill_run", "Run") + " (" + L10n.Game("$inventory_skills", "Skills") + ")", Signed(skill - 1f, true)));
        // Movement gear is shown as -eq. A negative movement modifier raises running cost, which
        // reads as a bad positive percentage.
        if (Mathf.Abs(eq) > 0.0001f) row.Chips.Add(Chip(ArmorIcon(), StatsUi.Pct(-eq, true), L10n.Game("$item_movement_modifier", "Movement speed"), Signed(-eq, true)));
        float gear2gear = 0f;
        foreach (var g in gear.Where(i => Mathf.Abs(i.m_shared.m_runStaminaModifier) > 0.0001f))
        {
            gear2gear += g.m_shared.m_runStaminaModifier;
            row.Chips.Add(Chip(g.GetIcon(), StatsUi.Pct(g.m_shared.m_runStaminaModifier, true), ItemName(g), Signed(g.m_shared.m_runStaminaModifier, true)));
        }
        // The leftover covers any part of the equipment run-stamina modifier that no listed item
        // carries.
        AddRest(row, gear2 - gear2gear, v => StatsUi.Pct(v, true), 0.005f, true);
        row.Chips.AddRange(chips);
        // The row is dropped only when the total is within half a percent of 1 and no chip was
        // made.
        return (Mathf.Abs(total - 1f) < 0.005f && row.Chips.Count == 0) ? null : row;
    }

    // What Run has reached - 0 for a character who has never picked it up.
    static float RunFactor(Player p) => SkillXpBars.FindExisting(p.GetSkills(), Skills.SkillType.Run) == null ? 0f : p.GetSkillFactor(Skills.SkillType.Run);

    /// <summary>
    /// Reflection lookups kept per field name after the first call. A name the type lacks is cached
    /// as null.
    /// </summary>
    static readonly Dictionary<string, System.Reflection.FieldInfo> _fields = [];

    static float SharedField(ItemDrop.ItemData item, string field)
    {
        if (!_fields.TryGetValue(field, out var f)) _fields[field] = f = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), field);
        // A missing field or a non-float value reads as 0, so that item adds no chip.
        return f != null && f.GetValue(item.m_shared) is float v ? v : 0f;
    }

    // The per-action stamina modifiers, each drawn only when something changes it, with where the
    // change comes from.
    static readonly (string field, string token, string english, Skills.SkillType skill)[] StaminaUses =
    [
        ("m_jumpStaminaModifier", "$se_jumpstamina", "Jump stamina usage", Skills.SkillType.Jump),
        ("m_attackStaminaModifier", "$se_attackstamina", "Attack stamina usage", Skills.SkillType.Swords),
        ("m_blockStaminaModifier", "$se_blockstamina", "Block stamina cost", Skills.SkillType.Blocking),
        ("m_dodgeStaminaModifier", "$se_dodgestamina", "Dodge stamina usage", Skills.SkillType.Run),
        ("m_swimStaminaModifier", "$se_swimstamina", "Swim stamina usage", Skills.SkillType.Swim),
        ("m_sneakStaminaModifier", "$se_sneakstamina", "Sneak stamina usage", Skills.SkillType.Sneak)
    ];

    /// <summary>
    /// field selects both the reflected SharedData field and, through the switches, the matching
    /// equipment and manager methods. A name not in the first switch returns null, so the
    /// StaminaUses entries and the case labels must match exactly.
    /// </summary>
    static StatRow StaminaUse(Player p, List<ItemDrop.ItemData> gear, List<StatusEffect> effects, string field, string token, string english, Sprite icon)
    {
        var seman = p.GetSEMan();
        float total;
        switch (field)
        {
            // Each total starts from the equipment modifier, and the manager then adds its
            // effects' contributions.
            case "m_jumpStaminaModifier": total = p.GetEquipmentJumpStaminaModifier(); seman.ModifyJumpStaminaUsage(1f, ref total); break;
            case "m_attackStaminaModifier": total = p.GetEquipmentAttackStaminaModifier(); seman.ModifyAttackStaminaUsage(1f, ref total); break;
            case "m_blockStaminaModifier": total = p.GetEquipmentBlockStaminaModifier(); seman.ModifyBlockStaminaUsage(1f, ref total); break;
            case "m_dodgeStaminaModifier": total = p.GetEquipmentDodgeStaminaModifier(); seman.ModifyDodgeStaminaUsage(1f, ref total); break;
            case "m_swimStaminaModifier": total = p.GetEquipmentSwimStaminaModifier(); seman.ModifySwimStaminaUsage(1f, ref total); break;
            case "m_sneakStaminaModifier": total = p.GetEquipmentSneakStaminaModifier(); seman.ModifySneakStaminaUsage(1f, ref total); break;
            default: return null;
        }

        // A total within half a percent of zero hides the row, even when gear and effects cancel
        // each other out.
        if (Mathf.Abs(total) < 0.005f) return null;
        var row = new StatRow { Icon = icon, Label = L10n.Game(token, english), Value = StatsUi.Pct(total, true), ValueColor = Signed(total, true) };
        float accounted = 0f;
        foreach (var g in gear)
        {
            float v = SharedField(g, field);
            if (Mathf.Abs(v) < 0.0001f) continue;
            accounted += v;
            row.Chips.Add(Chip(g.GetIcon(), StatsUi.Pct(v, true), ItemName(g), Signed(v, true)));
        }
        foreach (var se in effects)
        {
            // Each effect is probed alone from 0 so its chip shows its own share. The leftover
            // then catches whatever neither gear nor effects account for.
            float m = 0f;
            switch (field)
            {
                case "m_jumpStaminaModifier": se.ModifyJumpStaminaUsage(1f, ref m); break;
                case "m_attackStaminaModifier": se.ModifyAttackStaminaUsage(1f, ref m); break;
                case "m_blockStaminaModifier": se.ModifyBlockStaminaUsage(1f, ref m); break;
                case "m_dodgeStaminaModifier": se.ModifyDodgeStaminaUsage(1f, ref m); break;
                case "m_swimStaminaModifier": se.ModifySwimStaminaUsage(1f, ref m); break;
                case "m_sneakStaminaModifier": se.ModifySneakStaminaUsage(1f, ref m); break;
            }
            if (Mathf.Abs(m) < 0.005f) continue;
            accounted += m;
            row.Chips.Add(Chip(se.m_icon, StatsUi.Pct(m, true), EffectName(se), Signed(m, true)));
        }
        AddRest(row, total - accounted, v => StatsUi.Pct(v, true), 0.005f, true);
        return row;
    }

    static StatSection Armor(Player p, List<StatusEffect> effects)
    {
        var section = new StatSection { Title = L10n.Game("$item_armor", "Armor") };
        // The row value is the game's body armour. Piece chips list each slot's armour when it is
        // above half a point.
        float total = p.GetBodyArmor();
        var row = new StatRow { Icon = ArmorIcon(), Label = L10n.Game("$item_armor", "Armor"), Value = StatsUi.Int(total) };
        float accounted = 0;
        foreach (var item in Pieces(p))
        {
            float v = item.GetArmor();
            if (v < 0.5f) continue;
            accounted += v;
            row.Chips.Add(Chip(item.GetIcon(), StatsUi.Int(v), ItemName(item)));
        }
        foreach (var se in effects)
        {
            // ModifyArmorMods is called twice per effect. From 0, the result is read as the flat
            // bonus. From 100, the result is compared with 100 plus that flat bonus to give a
            // percentage. Example: flat 0 with 120 from the second call shows +20%; flat 10 with
            // 110 shows only the +10 chip.
            float flat = 0f;
            se.ModifyArmorMods(ref flat);
            float pct = 100f;
            se.ModifyArmorMods(ref pct); // made into a percentage relative to the flat bonus
            // Guards against dividing by zero or by a negative base.
            float pctShown = (100f + flat) > 0 ? (pct / (100f + flat) - 1f) : 0;
            if (Mathf.Abs(flat) >= 0.5f) row.Chips.Add(Chip(se.m_icon, Flat(flat), EffectName(se), Signed(flat)));
            if (Mathf.Abs(pctShown) >= 0.005f) row.Chips.Add(Chip(se.m_icon, StatsUi.Pct(pctShown, true), EffectName(se), Signed(pctShown)));
        }

        // What a few representative hits do after the armour.
        var hits = new StatRow { Icon = null, Label = L10n.T("stats_hit_after"), Tip = L10n.T("stats_hits_tip"), GridHead = L10n.T("stats_hit_size"), Grid = [] };
        // Each sample hit is passed through the game's armour formula with the sheet's total
        // armour. The grid holds the hit size, the damage left and a tip.
        foreach (float h in new[] { 25f, 50f, 100f, 200f })
        {
            float dealt = HitData.DamageTypes.ApplyArmor(h, total);
            hits.Grid.Add((StatsUi.Int(h), StatsUi.Int(dealt), L10n.T("stats_hit_tip", StatsUi.Int(h), StatsUi.Int(dealt))));
        }
        section.Rows.Add(row);
        section.Rows.Add(hits);
        return section;
    }

    // The damage taken for each of the game's damage modifiers.
    internal static float Multiplier(HitData.DamageModifier m) => m switch
    {
        HitData.DamageModifier.Resistant => 0.5f,
        HitData.DamageModifier.VeryResistant => 0.25f,
        HitData.DamageModifier.SlightlyResistant => 0.75f,
        HitData.DamageModifier.Weak => 1.5f,
        HitData.DamageModifier.VeryWeak => 2f,
        HitData.DamageModifier.SlightlyWeak => 1.25f,
        HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore => 0f,
        _ => 1f
    };

    /// <summary>
    /// Normal and Ignore produce an empty word. Resistances only shows the word for a modifier
    /// other than Normal, and it skips Ignore sources.
    /// </summary>
    static string ModifierWord(HitData.DamageModifier m) => m switch
    {
        HitData.DamageModifier.Resistant => L10n.Game("$inventory_resistant", "Resistant"),
        HitData.DamageModifier.VeryResistant => L10n.Game("$inventory_veryresistant", "Very resistant"),
        HitData.DamageModifier.SlightlyResistant => L10n.Game("$inventory_slightlyresistant", "Slightly resistant"),
        HitData.DamageModifier.Weak => L10n.Game("$inventory_weak", "Weak"),
        HitData.DamageModifier.VeryWeak => L10n.Game("$inventory_veryweak", "Very weak"),
        HitData.DamageModifier.SlightlyWeak => L10n.Game("$inventory_slightlyweak", "Slightly weak"),
        HitData.DamageModifier.Immune => L10n.Game("$inventory_immune", "Immune"),
        _ => ""
    };

    // --- resistances, and who is responsible for each one ---------------
    static readonly int[] ResistTypes = [0, 1, 2, 3, 4, 5, 6, 7];

    /// <summary>
    /// One contributor to resistances: its display name and icon, plus the modifiers it sets on its
    /// own, applied to a blank set so other sources do not show through.
    /// </summary>
    sealed class ModSource { public string Name; public Sprite Icon; public HitData.DamageModifiers Own; }

    static StatSection Resistances(Player p, List<StatusEffect> effects, List<EpicLootBridge.Effect> el)
    {
        var section = new StatSection { Title = L10n.T("stats_resist"), ValueHead = L10n.T("stats_col_taken"), Note = L10n.T(EpicLootBridge.Present ? "stats_resist_note_el" : "stats_resist_note") };

        // Fold the pieces and effects in order, remembering for each one what it changes.
        var sources = new List<ModSource>();
        // running starts from the player's own base modifiers and is folded forward one source at
        // a time, pieces first in slot order, then effects.
        var running = p.m_damageModifiers.Clone();
        var firstChange = new int[11]; // sources index per damage type, -1 if nobody changed it
        System.Array.Fill(firstChange, -1);

        // After each source, any damage type whose modifier changed is pointed at that source. A
        // later change overwrites an earlier one, so the index ends on the last source that
        // changed the type.
        foreach (var item in Pieces(p))
        {
            var own = new HitData.DamageModifiers();
            own.Apply(item.m_shared.m_damageModifiers);
            sources.Add(new ModSource { Name = ItemName(item), Icon = item.GetIcon(), Own = own });
            int idx = sources.Count - 1;
            var before = running.Clone();
            running.Apply(item.m_shared.m_damageModifiers);
            foreach (int t in ResistTypes)
                if (running.GetModifier(Dmg.GameTypes[t]) != before.GetModifier(Dmg.GameTypes[t])) firstChange[t] = idx;
        }
        foreach (var se in effects)
        {
            var own = new HitData.DamageModifiers();
            // own probes the effect on a blank set to get its chip; running then receives the same
            // effect for the fold.
            se.ModifyDamageMods(ref own);
            sources.Add(new ModSource { Name = EffectName(se), Icon = se.m_icon, Own = own });
            int idx = sources.Count - 1;
            var before = running.Clone();
            se.ModifyDamageMods(ref running);
            foreach (int t in ResistTypes)
                if (running.GetModifier(Dmg.GameTypes[t]) != before.GetModifier(Dmg.GameTypes[t])) firstChange[t] = idx;
        }

        // The final modifiers come from the game, not from the fold, so they include anything this
        // method does not list.
        var mine = p.GetDamageModifiers();
        foreach (int t in ResistTypes)
        {
            var mod = mine.GetModifier(Dmg.GameTypes[t]);
            float mult = Multiplier(mod);                      // value you end up with - what the total line should read
            // enchant is the Epic Loot resistance as a fraction. capped receives a second value,
            // and the tip mentions it when it exceeds enchant by more than 0.001.
            float enchant = EpicLootBridge.Resistance(p, t, out float capped);

            // Epic Loot's resistance applies on top of the game's own.
            mult *= 1f - enchant;

            // Example: Resistant gives 0.5, and an enchant of 0.2 makes it 0.4. The row shows
            // -60%, the tip says 40% taken, and the colour is good because 1 - 0.4 is positive.
            var row = new StatRow { Icon = StatsUi.TypeIcon(t), Label = Dmg.Name(t) };
            row.Value = mod == HitData.DamageModifier.Immune ? L10n.Game("$inventory_immune", "Immune") : StatsUi.Pct(mult - 1f, true);
            row.ValueColor = Signed(1f - mult);
            var detail = new System.Text.StringBuilder();
            detail.Append(L10n.T("stats_you_take", StatsUi.Pct(mult, false)));
            if (mod != HitData.DamageModifier.Normal) detail.Append("\n").Append(L10n.Game("$inventory_dmgmod", "Damage modifier")).Append(": ").Append(ModifierWord(mod));
            if (enchant > 0) detail.Append("\nEpic Loot: ").Append(StatsUi.Pct(-enchant, true));
            if (capped > enchant + 0.001f) detail.Append("\n").Append(L10n.T("stats_capped", StatsUi.Pct(-capped, true), StatsUi.Pct(-enchant, true)));
            row.Tip = detail.ToString();

            bool anyoneChanged = running.GetModifier(Dmg.GameTypes[t]) == mod;   // if not, the fold above does not explain the final value
            // When the fold matches the final value, only the source that last changed this type
            // is drawn normally. Every other source with a real modifier is struck through, dimmed
            // and tipped as having no effect. When the fold does not match, all sources are drawn
            // normally.
            for (int i = 0; i < sources.Count; i++)
            {
                var m = sources[i].Own.GetModifier(Dmg.GameTypes[t]);
                if (m == HitData.DamageModifier.Normal || m == HitData.DamageModifier.Ignore) continue; // Ignore changes nothing - not a source of anything
                bool wins = !anyoneChanged || firstChange[t] == i;
                string vs = m == HitData.DamageModifier.Immune ? ModifierWord(m) : StatsUi.Pct(Multiplier(m) - 1f, true);
                var tip = sources[i].Name + "\n" + ModifierWord(m) + (wins ? "" : "\n" + L10n.T("stats_no_effect"));
                row.Chips.Add(new StatChip { Icon = sources[i].Icon, Text = wins ? vs : "<s>" + vs + "</s>", Tip = tip, Dim = !wins, Color = wins ? Signed(1f - Multiplier(m)) : StatsUi.Faint });
            }
            // Types 3 to 7 take Epic Loot's elemental percentage affix and the rest take the
            // physical one. Both sets of chips are shown negated, as less damage taken.
            string enchantAffix = t >= 3 && t <= 7 ? "AddElementalResistancePercentage" : "AddPhysicalResistancePercentage";
            AddEnchantChips(row, el, EpicLootBridge.ResistEffect(t), 0.01f, v => StatsUi.Pct(-v, true));
            AddEnchantChips(row, el, enchantAffix, 0.01f, v => StatsUi.Pct(-v, true));
            section.Rows.Add(row);
        }
        return section;
    }

    /// <summary>
    /// Effects without an icon are skipped. Effects without a ttl get no time value.
    /// </summary>
    static StatSection Effects(List<StatusEffect> effects)
    {
        var section = new StatSection { Title = L10n.T("stats_effects") };
        foreach (var se in effects)
        {
            if (se.m_icon == null) continue;
            var row = new StatRow { Icon = se.m_icon, Label = EffectName(se), LiveValue = true };
            if (se.m_ttl > 0) row.Value = StatsUi.Time(se.GetRemaningTime());
            row.ValueColor = StatsUi.Muted;
            row.Note = Summary(se);
            section.Rows.Add(row);
        }
        // The time column head appears only when at least one row shows a time.
        if (section.Rows.Any(r => !string.IsNullOrEmpty(r.Value))) section.ValueHead = L10n.T("stats_col_time");
        return section;
    }

    static string Summary(StatusEffect se)
    {
        string raw;
        // Any exception from the tooltip gives an empty summary instead of breaking the sheet.
        try { raw = Loc(se.GetTooltipString() ?? ""); } catch { return ""; }
        // Skip the first block when there are several, then join the non-empty lines.
        var parts = raw.Split(new[] { "\n\n" }, System.StringSplitOptions.RemoveEmptyEntries);
        // Example: a tooltip "A\n\nB\n C" becomes "B   C". A tooltip with no blank line keeps all
        // of its lines.
        string body = parts.Length > 1 ? string.Join("\n", parts.Skip(1)) : raw;
        var lines = body.Split('\n').Select(l => l.Trim());
        return string.Join("   ", lines.Where(l => l.Length > 0));
    }

    // --- enchantments, one row per effect type with each source ---------
    static StatSection Enchantments(List<EpicLootBridge.Effect> el)
    {
        // One row per effect type, labelled with the summed value of every source of that type.
        // The icon is taken from the first source backed by an item.
        var section = new StatSection { Title = "Epic Loot", ChipsHead = L10n.T("stats_col_sources") };
        foreach (var g in el.GroupBy(e => e.Type))
        {
            float total = g.Sum(e => e.Value);
            var row = new StatRow { Label = EpicLootBridge.Text(g.Key, total) };
            var first = g.FirstOrDefault(e => e.Item != null);
            row.Icon = first.Item?.GetIcon();
            foreach (var e in g)
            {
                string src = e.Item != null ? ItemName(e.Item) : L10n.T("stats_set_bonus");
                // Chips show each source's own unscaled value with at most one decimal place.
                // Sources without an item are labelled as set bonuses.
                row.Chips.Add(Chip(e.Item?.GetIcon(), StatsUi.Dec(e.Value, "0.#"), src + "\n" + EpicLootBridge.Text(e.Type, e.Value)));
            }
            section.Rows.Add(row);
        }
        // Labels may carry rich-text tags, so these are stripped before sorting, which follows the
        // current culture and ignores case.
        section.Rows.Sort((a, b) => string.Compare(Plain(a.Label), Plain(b.Label), System.StringComparison.CurrentCultureIgnoreCase));
        return section;
    }

    /// <summary>
    /// Removes anything between angle brackets, so "&lt;b&gt;Fire&lt;/b&gt;" sorts as "Fire". A
    /// null label becomes empty.
    /// </summary>
    static string Plain(string rich) => Regex.Replace(rich ?? "", "<[^>]+>", "");

    // --- icons taken from the game's own Hud and InventoryGui -----------

    internal static Sprite HeartIcon()
    {
        var hud = Hud.instance;
        // Reuses the HUD's health icon sprite. Returns null when the HUD, its health panel or the
        // named child is missing.
        var img = hud != null && hud.m_healthPanel != null ? hud.m_healthPanel.transform.Find("healthicon")?.GetComponent<Image>() : null;
        return img != null ? img.sprite : null;
    }

    internal static Sprite ArmorIcon()
    {
        var inv = InventoryGui.instance;
        // Finds the armour icon beside the inventory's armour text. Returns null when the
        // inventory screen or that child is missing.
        var img = inv != null && inv.m_armor != null ? inv.m_armor.transform.parent?.Find("armor_icon")?.GetComponent<Image>() : null;
        return img != null ? img.sprite : null;
    }

    internal static Sprite WeightIcon()
    {
        var inv = InventoryGui.instance;
        // Same lookup as ArmorIcon, but for the weight icon beside the weight text.
        var img = inv != null && inv.m_weight != null ? inv.m_weight.transform.parent?.Find("weight_icon")?.GetComponent<Image>() : null;
        return img != null ? img.sprite : null;
    }

    // Everything worn on the body-gear slots.
    static IEnumerable<ItemDrop.ItemData> Pieces(Player p)
    {
        // The order is chest, legs, helmet, shoulder, and Resistances folds in that order, so a
        // later slot's modifier can overwrite an earlier one. Empty slots are skipped.
        foreach (var item in new[] { _chest(p), _legs(p), _helmet(p), _shoulder(p) })
            if (item != null) yield return item;
    }
}
