/*
 * Turns the player's live state into a list of StatSection cards, each made of StatRows whose
 * chips credit every number to a source. Build reads the equipped gear, the active status effects
 * and the bridge's enchant list once, then hands them to the section builders in a fixed order:
 * vitals, movement, armor, resistances, and then effects and enchantments only when they have
 * rows. Most rows follow one pattern. They take the total the game itself reports, add a chip for
 * each named source while summing those sources, then let AddRest show the gap between the two, so
 * the chips add up to the total. Armor piece lookups go through field refs that Build creates on
 * its first call, so Build must run before Pieces is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features {
    // Everything your character has, what it makes, what it drains, what it resists, and every Epic Loot enchantment on top, in one list the stats screen renders.
    internal static class CharacterSheet {
        /// <summary>
        /// The lists collected here are shared by every section, so all of them describe the same
        /// moment. When the bridge reports the mod absent, an empty list is used instead. Enchant
        /// chips then never appear, and any leftover goes to the plain other-mods chip.
        /// </summary>
        internal static List<StatSection> Build(Player p) {
            // Field refs are created lazily on the first call and kept afterwards. Pieces reads
            // through them, so Armor and Resistances depend on these four lines having run.
            if (_chest == null) _chest = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
            if (_legs == null) _legs = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
            if (_helmet == null) _helmet = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
            if (_shoulder == null) _shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

            var gear = p.GetInventory().GetEquippedItems();
            var effects = p.GetSEMan().GetStatusEffects().ToList();
            var el = EpicLootBridge.Present ? EpicLootBridge.Effects(p) : new List<EpicLootBridge.Effect>();

            // The order of this list is the order on screen. These four sections are always
            // present, even when their rows show nothing unusual.
            var sections = new List<StatSection> {
                Vitals(p, effects, el),
                Movement(p, gear, effects, el),
                Armor(p, effects),
                Resistances(p, effects, el),
            };

            // Sections that name no column headings get the default ones.
            foreach (var s in sections) {
                if (s.ValueHead == null) s.ValueHead = L10n.T("stats_col_total");
                if (s.ChipsHead == null) s.ChipsHead = L10n.T("stats_col_sources");
            }

            // Effects and Enchantments are added after the default headings were filled, so they
            // keep their own. Effects may leave ValueHead null when no effect is timed.
            var effectSection = Effects(effects);
            if (effectSection.Rows.Count > 0) sections.Add(effectSection);

            var ench = Enchantments(el);
            if (ench.Rows.Count > 0) sections.Add(ench);

            return sections;
        }

        // --- language -----------------------------------------------------

        private static string Loc(string token) => Localization.instance != null ? Localization.instance.Localize(token) : token;
        /// <summary>
        /// A null item gives an empty name, so callers can pass an unresolved socket item without
        /// checking it first.
        /// </summary>
        private static string ItemName(ItemDrop.ItemData item) => item == null ? "" : Loc(item.m_shared.m_name);
        private static string EffectName(StatusEffect se) => Loc(se.m_name);

        // Built in one place so the default colour can't drift.
        private static StatChip Chip(Sprite icon, string text, string tip, Color? color = null) =>
            new StatChip { Icon = icon, Text = text, Tip = tip, Color = color ?? StatsUi.Parchment };

        // The three colours a number can mean: better, worse, or too small for either to matter.
        private static Color Signed(float v, bool lowerIsBetter = false) {
            // Anything under half a hundredth, such as 0.004, counts as no change and gets the
            // muted colour.
            if (Mathf.Abs(v) < 0.005f) return StatsUi.Muted;
            // A positive value is good unless lowerIsBetter is set. So v = 0.1 is Good on a normal
            // row and Bad on a cost row such as stamina drain.
            return (v > 0) == lowerIsBetter ? StatsUi.Bad : StatsUi.Good;
        }

        // Adds each enchant strength of one type as its own chip (skipping the ones that round to nothing, pairing each value with the piece or socket it came off) and returns what they totalled.
        private static float AddEnchantChips(StatRow row, List<EpicLootBridge.Effect> el, string type, float scale, Func<float, string> format, bool lowerIsBetter = false) {
            // Each value is multiplied by scale first. Callers that pass 0.01 turn an enchant
            // value of 15 into 0.15 for percentage formatting.
            float t = 0;
            foreach (var e in el.Where(e => e.Type == type)) {
                float v = e.Value * scale;
                // Entries that scale to almost nothing are neither shown nor counted. The returned
                // total therefore matches the visible chips, and the caller's rest absorbs what
                // was skipped.
                if (Mathf.Abs(v) < 0.0001f) continue;
                t += v;
                row.Chips.Add(Chip(SourceIcon(e), format(v), SourceTip(e), Signed(v, lowerIsBetter)));
            }
            return t;
        }

        /// <summary>
        /// Prefers the icon of the rune in the socket. It falls back to the item carrying the
        /// enchant when there is no socket, the rune can't be resolved or the rune has no icon. It
        /// can return null for a set bonus.
        /// </summary>
        private static Sprite SourceIcon(EpicLootBridge.Effect e) => Icon(e.Socket != null ? EpicLootBridge.SocketItem(e.Socket) : null) ?? Icon(e.Item);

        private static Sprite Icon(ItemDrop.ItemData item) {
            var icons = item?.m_shared?.m_icons;
            if (icons == null || icons.Length == 0) return null;
            // Clamping the variant means an index past the end of the icon array picks the last
            // icon instead of throwing.
            var ic = icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)];
            // Unity's overloaded equality treats destroyed sprites as null. Returning a real null
            // lets the ?? in SourceIcon move on to the next candidate.
            return ic != null ? ic : null;
        }

        /// <summary>
        /// Builds one of three tooltip shapes. No item means a set bonus. An item without a socket
        /// names the piece. A socketed enchant names the rune, then the effect, then the piece
        /// holding it; it leads with the slot line instead when the rune item can't be found.
        /// </summary>
        private static string SourceTip(EpicLootBridge.Effect e) {
            string line = EpicLootBridge.Text(e.Type, e.Value);
            if (e.Item == null) return L10n.T("stats_set_bonus") + "\n" + line;
            if (e.Socket == null) return ItemName(e.Item) + "\n" + line;
            string slot = L10n.T("stats_socketed_in", ItemName(e.Item));
            var rune = EpicLootBridge.SocketItem(e.Socket);
            return rune == null ? slot + "\n" + line : ItemName(rune) + "\n" + line + "\n" + slot;
        }

        // What you have that no source seen here accounts for, named when an enchant owns it and plainly when only another mod's hand is left.
        private static void AddRest(StatRow row, float rest, Func<float, string> format, float threshold,
                                    bool lowerIsBetter = false, List<EpicLootBridge.Effect> el = null, string[] extras = null) {
            // A gap smaller than the caller's threshold is rounding noise and gets no chip, for
            // example 0.4 on a whole-number row with a threshold of 1.
            if (Mathf.Abs(rest) < threshold) return;
            // Only enchants of the listed extra types are candidates. The rest is not split
            // between them: it shows as one chip with the first candidate's icon and every
            // candidate listed in the tip.
            var candidates = el != null && extras != null ? el.Where(e => Array.IndexOf(extras, e.Type) >= 0).ToList() : null;
            if (candidates == null || candidates.Count == 0) {
                // With no candidate enchant present, the whole leftover is credited to other mods.
                row.Chips.Add(Chip(null, format(rest), L10n.T("stats_other_mods"), Signed(rest, lowerIsBetter)));
                return;
            }
            string tip = L10n.T("stats_rest_el") + "\n\n" + string.Join("\n\n", candidates.Select(SourceTip));
            row.Chips.Add(Chip(SourceIcon(candidates[0]), format(rest), tip, Signed(rest, lowerIsBetter)));
        }

        /// <summary>
        /// Only positive numbers get a plus sign here; zero shows unsigned.
        /// </summary>
        private static string Flat(float v) => (v > 0 ? "+" : "") + StatsUi.Int(v);

        // The pools, their regeneration and what each is made of.
        private static StatSection Vitals(Player p, List<StatusEffect> effects, List<EpicLootBridge.Effect> el) {
            var sec = new StatSection { Title = L10n.T("stats_vitals") };
            var heart = HeartIcon();

            var foods = p.GetFoods();
            // Each pool row receives the foods paired with the one stat this pool takes from them,
            // the enchant type that adds to it flat, and the extras that may explain what is left
            // over.
            sec.Rows.Add(Pool(L10n.Game("$se_health", "Health"), heart, p.GetMaxHealth(), p.m_baseHP, foods.Select(f => (f, f.m_health)), el, "IncreaseHealth", HealthPoolExtras));
            sec.Rows.Add(Pool(L10n.Game("$se_stamina", "Stamina"), StatsUi.SkillIcon(Skills.SkillType.Run), p.GetMaxStamina(), p.m_baseStamina, foods.Select(f => (f, f.m_stamina)), el, "IncreaseStamina", StaminaPoolExtras));
            float maxEitr = p.GetMaxEitr();
            // The eitr pool has a base of zero. Its pool row and both of its regen rows are
            // skipped when the maximum is half a point or less.
            if (maxEitr > 0.5f) sec.Rows.Add(Pool(L10n.Game("$se_eitr", "Eitr"), StatsUi.ItemIcon("Eitr"), maxEitr, 0, foods.Select(f => (f, f.m_eitr)), el, "IncreaseEitr", EitrPoolExtras));

            // Health regenerates off food in ticks, once every ten seconds.
            sec.Rows.Add(Regen(L10n.Game("$se_healthregen", "Health regen"), heart, p, effects, el, "ModifyHealthRegen", HealthRegenExtras,
                (SEMan m, ref float v) => m.ModifyHealthRegen(ref v), (StatusEffect e, ref float v) => e.ModifyHealthRegen(ref v), 0f, null));
            // The tick row sits between the health regen percentage and the stamina rows, so
            // health's two lines stay together.
            sec.Rows.Add(HealTick(heart, p, foods, el));

            // Stamina regenerates at a flat rate per second.
            var sicon = StatsUi.SkillIcon(Skills.SkillType.Run);
            string slabel = L10n.Game("$se_staminaregen", "Stamina regen");
            sec.Rows.Add(Regen(slabel, sicon, p, effects, el, "ModifyStaminaRegen", StaminaRegenExtras,
                (SEMan m, ref float v) => m.ModifyStaminaRegen(ref v), (StatusEffect e, ref float v) => e.ModifyStaminaRegen(ref v), 0f, null));
            // Feeding 1 through the manager gives the effects' combined stamina regen multiplier
            // alone. It is the same figure the stamina regen row shows as a percentage, since that
            // row adds no gear.
            float reg = 1f;
            p.GetSEMan().ModifyStaminaRegen(ref reg);
            // The rate is shown as a range from m_staminaRegen up to that times (1 +
            // m_staminaRegenTimeMultiplier), with both ends scaled by the effect multiplier and
            // the world rate. A base of 6, a time multiplier of 1, an effect multiplier of 1 and a
            // world rate of 1 read 6-12.
            sec.Rows.Add(PerSecond(L10n.T("stats_stamina_sec"), sicon, p.m_staminaRegen, p.m_staminaRegen * (1f + p.m_staminaRegenTimeMultiplier), reg, Game.m_staminaRegenRate, slabel,
                L10n.T("stats_stamina_sec_tip", Num(p.m_staminaRegenDelay))));

            // Eitr the same, but only when the player has any.
            if (maxEitr > 0.5f) {
                var eicon = StatsUi.ItemIcon("Eitr");
                string elabel = L10n.Game("$se_eitrregen", "Eitr regen");
                // Only pieces that actually change eitr regen are passed on, so Regen makes one
                // chip per such piece.
                var eqp = p.GetInventory().GetEquippedItems().Where(i => Mathf.Abs(i.m_shared.m_eitrRegenModifier) > 0.0001f).ToList();
                sec.Rows.Add(Regen(elabel, eicon, p, effects, el, "ModifyEitrRegen", EitrRegenExtras,
                    (SEMan m, ref float v) => m.ModifyEitrRegen(ref v), (StatusEffect e, ref float v) => e.ModifyEitrRegen(ref v),
                    p.GetEquipmentEitrRegenModifier(), eqp));
                // em repeats the eitr Regen row's total: the effects' multiplier plus the gear's
                // additive modifier. Here the upper end of the range is fixed at twice the base
                // and the world factor at 1, so eitr never gets a world chip.
                float em = 1f;
                p.GetSEMan().ModifyEitrRegen(ref em);
                em += p.GetEquipmentEitrRegenModifier();
                sec.Rows.Add(PerSecond(L10n.T("stats_eitr_sec"), eicon, p.m_eiterRegen, p.m_eiterRegen * 2f, em, 1f, elabel,
                    L10n.T("stats_eitr_sec_tip", Num(p.m_eitrRegenDelay))));
            }

            return sec;
        }

        /// <summary>
        /// The row's number is the game's own maximum, and the chips rebuild it from the base, each
        /// food, then flat enchants. With max 150, base 25, foods 60 and 40 and an enchant of 10,
        /// attributed is 135 and AddRest shows +15.
        /// </summary>
        private static StatRow Pool(string label, Sprite icon, float max, float baseValue, IEnumerable<(Player.Food Food, float Amount)> foods, List<EpicLootBridge.Effect> el, string enchant, string[] extras) {
            var row = new StatRow { Icon = icon, Label = label, Value = StatsUi.Int(max), LiveValue = true };
            // A pool with zero base, like eitr, gets no base chip.
            if (baseValue > 0) row.Chips.Add(Chip(icon, StatsUi.Int(baseValue), L10n.T("stats_base")));
            float attributed = baseValue;
            // Chips come largest first. Foods under half a point are left out of both the chips
            // and the sum, so their share lands in the rest.
            foreach (var f in foods.OrderByDescending(x => x.Amount)) {
                if (f.Amount < 0.5f) continue;
                attributed += f.Amount;
                // Food decays, so its chip is live.
                row.Chips.Add(new StatChip { Icon = f.Food.m_item.GetIcon(), Text = "+" + StatsUi.Int(f.Amount), Tip = ItemName(f.Food.m_item), Color = StatsUi.Parchment, Live = true });
            }
            attributed += AddEnchantChips(row, el, enchant, 1f, Flat);
            AddRest(row, max - attributed, Flat, 1f, false, el, extras);
            return row;
        }

        // The tick itself: food's health regen per ten seconds, with anything that modifies health regeneration applied on top.
        private static StatRow HealTick(Sprite heart, Player p, List<Player.Food> foods, List<EpicLootBridge.Effect> el) {
            // The row's value and tip are filled in later, once the food sum, the enchants and the
            // multiplier are known.
            var row = new StatRow { Icon = heart, Label = L10n.T("stats_heal_tick"), Tip = L10n.T("stats_heal_tick_tip") };
            float flat = 0f;
            foreach (var f in foods.OrderByDescending(f => f.m_item.m_shared.m_foodRegen)) {
                float v = f.m_item.m_shared.m_foodRegen;
                if (v <= 0) continue;
                flat += v;
                row.Chips.Add(Chip(f.m_item.GetIcon(), "+" + StatsUi.Dec(v), ItemName(f.m_item)));
            }
            // With no food regen there are no ticks at all. The row shows 0 in the muted colour
            // and returns before the multiplier, the tip sum and the countdown. parts[0] below
            // relies on this return, because that list is only non-empty when some food has regen.
            if (flat <= 0) { row.Value = StatsUi.Int(0); row.ValueColor = StatsUi.Muted; return row; }
            Func<float, string> fmt = v => (v > 0 ? "+" : "") + StatsUi.Dec(v);
            // Epic Loot's flat regen is added before the multiplier.
            float flatEl = EpicLootBridge.Total(p, "AddHealthRegen", 1f);
            // A chip appears for each named AddHealthRegen enchant. Whatever the bridge's total
            // holds beyond them, if it is 0.05 or more, becomes one unattributed chip.
            AddRest(row, flatEl - AddEnchantChips(row, el, "AddHealthRegen", 1f, fmt), fmt, 0.05f);

            float mul = 1f;
            // Feeding 1 through the manager yields the combined multiplier of all effects. Within
            // half a percent of 1 it is treated as none and gets no chip.
            p.GetSEMan().ModifyHealthRegen(ref mul);
            bool scaled = Mathf.Abs(mul - 1f) >= 0.005f;
            if (scaled) row.Chips.Add(Chip(heart, StatsUi.Mono(Times(mul)), L10n.Game("$se_healthregen", "Health regen"), Signed(mul - 1f)));

            // Negative enchants can pull the sum below zero, so the tick is floored at 0. With
            // foods 3 and 2, an enchant total of 1 and a multiplier of 1.5, per is (3 + 2 + 1) ×
            // 1.5 = 9.
            float per = Mathf.Max(0, (flat + flatEl) * mul);
            row.Value = StatsUi.Dec(per);

            // The tip's terms are rebuilt from the same foods so they list plain numbers. The
            // enchant total joins as the last term only when it is big enough to have been
            // counted.
            var parts = foods.Select(f => f.m_item.m_shared.m_foodRegen).Where(v => v > 0).OrderByDescending(v => v).ToList();
            if (Mathf.Abs(flatEl) >= 0.05f) parts.Add(flatEl);
            string sum = Num(parts[0]);
            // A negative term prints as a minus and its magnitude, so 3, 2 and -1 read 3 + 2 - 1.
            for (int i = 1; i < parts.Count; i++) sum += (parts[i] < 0 ? " - " : " + ") + Num(Mathf.Abs(parts[i]));
            // Parentheses are added only when more than one term is multiplied: (3 + 2 + 1) ×1.5,
            // but 3 ×1.5.
            if (scaled) sum = (parts.Count > 1 ? "(" + sum + ")" : sum) + " " + Times(mul);
            // The working is appended only when it says more than the value alone.
            if (parts.Count > 1 || scaled) row.Tip += "\n\n" + sum + " = " + Num(per);

            // Health refills one ten second tick at a time, so full health arrives when the last tick comes round.
            float needed = p.GetMaxHealth() - p.GetHealth();
            // Less than a point missing counts as full, and a near-zero tick would give an endless
            // countdown, so neither case gets a chip.
            if (needed >= 1f && per > 0.01f) {
                // Ticks needed is floor((needed - 1) / per) + 1, then the seconds already spent in
                // the current tick are subtracted. Missing 25 health at 10 per tick gives floor(24
                // / 10) + 1 = 3 ticks, 30 seconds, minus a timer of 4, so 26. The minus one makes
                // an exact multiple such as 20 come out as 2 ticks, not 3.
                float secs = (Mathf.FloorToInt((needed - 1f) / per) + 1) * TickSeconds - RegenTimer(p);
                row.Chips.Add(new StatChip { Text = L10n.T("stats_full_in", StatsUi.Time(Mathf.Max(0, secs))), Tip = L10n.T("stats_full_tip"), Color = StatsUi.Muted, Live = true });
            }
            return row;
        }

        // How far into the current 10 second tick regen has got. Private on Player, so it is read through a cached field ref.
        private static float RegenTimer(Player p) {
            // The lookup is attempted only once. If the field can't be found, every later call
            // returns 0, as if a tick had just begun.
            if (!_regenTimerTried) {
                _regenTimerTried = true;
                try { _regenTimer = AccessTools.FieldRefAccess<Player, float>("m_foodRegenTimer"); } catch { _regenTimer = null; }
            }
            // Clamped to 0..TickSeconds, so the subtraction in HealTick removes at most one whole
            // tick.
            return _regenTimer == null ? 0 : Mathf.Clamp(_regenTimer(p), 0, TickSeconds);
        }

        /// <summary>
        /// Up to one decimal in the sheet's culture: 2.0 prints 2 and 2.26 prints 2.3.
        /// </summary>
        private static string Num(float v) => v.ToString("0.#", L10n.Culture);
        /// <summary>
        /// Up to two decimals after a times sign: 1.5 prints ×1.5 and 1.256 prints ×1.26.
        /// </summary>
        private static string Times(float v) => "×" + v.ToString("0.##", L10n.Culture);

        // Stamina and Eitr's own regen lines: a total, the base rate it came off, and anything that changed it.
        private static StatRow PerSecond(string label, Sprite icon, float baseRate, float emptyRate, float mult, float world, string regenLabel, string tip) {
            var row = new StatRow { Icon = icon, Label = label, Tip = tip };
            // Both ends of the range are scaled by mult and world. The chips show the bare base
            // range, then the effect multiplier and the world setting, each only when it differs
            // from 1.
            row.Value = Range(baseRate * mult * world, emptyRate * mult * world);
            row.Chips.Add(Chip(icon, Range(baseRate, emptyRate), L10n.T("stats_base")));
            if (Mathf.Abs(mult - 1f) >= 0.005f) row.Chips.Add(Chip(icon, StatsUi.Mono(Times(mult)), regenLabel, Signed(mult - 1f)));
            // The world factor has no icon because it belongs to no item or effect.
            if (Mathf.Abs(world - 1f) > 0.001f) row.Chips.Add(Chip(null, StatsUi.Mono(Times(world)), L10n.T("stats_world_setting"), Signed(world - 1f)));
            return row;
        }

        /// <summary>
        /// Ends closer than 0.05 collapse into one number; otherwise the row shows lo-hi in
        /// monospace, as in 6-12.
        /// </summary>
        private static string Range(float lo, float hi) => Mathf.Abs(hi - lo) < 0.05f ? StatsUi.Dec(lo) : StatsUi.Mono(Num(lo) + "-" + Num(hi));

        // One regenerator's modifiers, each with what it came from, the Epic Loot share named as its own chips.
        private delegate void ManagerMod(SEMan m, ref float v);
        private delegate void EffectMod(StatusEffect e, ref float v);
        /// <summary>
        /// The value is the manager's multiplier plus gearAdd, shown as a signed percentage from 1,
        /// so 1.2 reads +20%. Chips come from each effect alone, each piece in gear, and enchants
        /// of the given type. ench starts at smul, the effects' combined multiplier, so the
        /// leftover passed to AddRest is mult minus everything named. With mult 1.3, smul 1.1 and a
        /// +10% enchant, the rest is 0.1.
        /// </summary>
        private static StatRow Regen(string label, Sprite icon, Player p, List<StatusEffect> effects, List<EpicLootBridge.Effect> el, string enchant, string[] extras,
                                     ManagerMod all, EffectMod one, float gearAdd, List<ItemDrop.ItemData> gear) {
            float mult = 1f;
            all(p.GetSEMan(), ref mult);
            mult += gearAdd;
            var row = new StatRow { Icon = icon, Label = label };
            row.Value = StatsUi.Pct(mult - 1f, signed: true);
            row.ValueColor = Signed(mult - 1f);
            row.Tip = L10n.T("stats_regen_tip");

            float smul = 1f;
            foreach (var e in effects) {
                // v measures each effect alone, starting from 1, for its own chip. smul runs
                // through every effect in turn, so it ends as their combined multiplier, which the
                // enchants and the rest are reckoned against.
                float v = 1f;
                one(e, ref v);
                one(e, ref smul);
                if (Mathf.Abs(v - 1f) < 0.005f) continue;
                // Effects that raise regen read as a percentage. Ones that lower it read as a
                // factor and say in the tip that they multiply, so 0.5 shows ×0.5.
                string txt = v >= 1 ? StatsUi.Pct(v - 1f, signed: true) : StatsUi.Mono("×" + v.ToString("0.##", L10n.Culture));
                row.Chips.Add(Chip(e.m_icon, txt, EffectName(e) + (v < 1 ? "\n" + L10n.T("stats_multiplies") : ""), Signed(v - 1f)));
            }

            // Epic Loot's share of it, each rounded chip skipped, and the rest that cannot be put down to anything named on its own.
            float ench = smul + AddEnchantChips(row, el, enchant, 0.01f, v => StatsUi.Pct(v, true));
            // gear is null for health and stamina, so only the eitr row gets piece chips.
            if (gear != null) foreach (var piece in gear) {
                ench += piece.m_shared.m_eitrRegenModifier;
                row.Chips.Add(Chip(piece.GetIcon(), StatsUi.Pct(piece.m_shared.m_eitrRegenModifier, true), ItemName(piece), Signed(piece.m_shared.m_eitrRegenModifier)));
            }
            AddRest(row, mult - ench, v => StatsUi.Pct(v, true), 0.01f, false, el, extras);
            return row;
        }

        // --- Movement, authored as its own section ------------------------

        // Everything that changes how fast you move and what it costs: the gear, each status effect's own share, run, carry weight, the stamina each action draws, heat and fall damage.
        private static StatSection Movement(Player p, List<ItemDrop.ItemData> gear, List<StatusEffect> effects, List<EpicLootBridge.Effect> el) {
            var sec = new StatSection { Title = L10n.T("stats_movement") };
            var icon = StatsUi.SkillIcon(Skills.SkillType.Run);

            // eq is the gear's combined movement modifier as the player reports it. The piece
            // chips below try to account for it.
            float eq = p.GetEquipmentMovementModifier();
            float sum = 0f;
            var chips = new List<StatChip>();
            foreach (var se in effects) {
                float mod = 1f;
                // Each effect is measured as what it does to a factor of 1 at zero velocity. The
                // shares are summed, not multiplied, so +20% and -10% give a sum of 0.1.
                se.ModifySpeed(1f, ref mod, p, Vector3.zero);
                if (Mathf.Abs(mod - 1f) < 0.005f) continue;
                sum += mod - 1f;
                chips.Add(Chip(se.m_icon, StatsUi.Pct(mod - 1f, signed: true), EffectName(se), Signed(mod - 1f)));
            }

            // Everything that sets movement speed is a percentage, so they all multiply.
            var spd = new StatRow { Icon = icon, Label = L10n.Game("$item_movement_modifier", "Movement speed") };
            // Gear and effects then multiply: eq -0.1 and sum 0.2 give 0.9 × 1.2 = 1.08, shown as
            // +8%.
            float movMul = (1f + eq) * (1f + sum);
            spd.Value = StatsUi.Pct(movMul - 1f, signed: true);
            spd.ValueColor = Signed(movMul - 1f);
            // Each piece's own share, with any Epic Loot movement enchant on that piece folded in.
            float equip = 0f;
            foreach (var item in gear) {
                float mod = item.m_shared.m_movementModifier;
                // A piece's own unsocketed movement enchants are folded into that piece's chip. A
                // piece at -5% with an enchant of 3 shows one chip of -2%.
                float extra = el.Where(e => ReferenceEquals(e.Item, item) && e.Socket == null && e.Type == "ModifyMovementSpeed").Sum(e => e.Value) * 0.01f;
                if (Mathf.Abs(mod + extra) < 0.0001f) continue;
                equip += mod + extra;
                spd.Chips.Add(Chip(item.GetIcon(), StatsUi.Pct(mod + extra, signed: true), ItemName(item), Signed(mod + extra)));
            }
            // Set bonuses and socketed movement enchants as their own chips.
            foreach (var e in el.Where(e => (e.Item == null || e.Socket != null) && e.Type == "ModifyMovementSpeed")) {
                float mod = e.Value * 0.01f;
                if (Mathf.Abs(mod) < 0.0001f) continue;
                equip += mod;
                spd.Chips.Add(Chip(SourceIcon(e), StatsUi.Pct(mod, signed: true), SourceTip(e), Signed(mod)));
            }
            // Whatever part of eq the pieces and enchants don't cover goes to AddRest with the
            // movement extras. Effect chips are appended last, so gear reads first.
            AddRest(spd, eq - equip, v => StatsUi.Pct(v, true), 0.005f, false, el, MovementExtras);
            spd.Chips.AddRange(chips);
            sec.Rows.Add(spd);

            // Run speed.
            var run = new StatRow { Icon = icon, Label = L10n.Game("$skill_run", "Run") };
            // A run skill factor from 0 to 1 becomes a bonus of up to +25%. Gear counts as eq ×
            // 1.5, and effects count the same as on walking speed. Factor 0.4, eq -0.1 and sum 0
            // give 1.1 × 0.85 = 0.935, shown as -6.5%.
            float runBonus = RunFactor(p) * 0.25f;
            float runMul = (1f + runBonus) * (1f + eq * 1.5f) * (1f + sum);
            run.Value = StatsUi.Pct(runMul - 1f, signed: true);
            run.ValueColor = Signed(runMul - 1f);
            if (runBonus > 0.001f) run.Chips.Add(Chip(icon, StatsUi.Pct(runBonus, signed: true), L10n.Game("$skill_run", "Run") + " (" + L10n.Game("$inventory_skills", "Skills") + ")", Signed(runBonus)));
            // The gear chip shows eq × 1.5, the same amount the product uses, and its colour
            // follows eq's sign.
            if (Mathf.Abs(eq) > 0.0001f) run.Chips.Add(Chip(ArmorIcon(), StatsUi.Pct(eq * 1.5f, signed: true), L10n.T("stats_gear"), Signed(eq)));
            run.Chips.AddRange(chips);
            sec.Rows.Add(run);

            // Carry.
            float carry = p.GetMaxCarryWeight();
            var carryRow = new StatRow { Icon = WeightIcon(), Label = L10n.Game("$se_max_carryweight", "Max carry weight"), Value = StatsUi.Int(carry) };
            carryRow.Chips.Add(Chip(WeightIcon(), StatsUi.Int(p.m_maxCarryWeight), L10n.T("stats_base")));
            float running = p.m_maxCarryWeight;
            // Each effect is measured as the change it makes to 1000: an effect that moves 1000 to
            // 1150 shows +150.
            foreach (var se in effects) {
                float flat = 1000f;
                se.ModifyMaxCarryWeight(1000f, ref flat);
                flat -= 1000f;
                if (Mathf.Abs(flat) < 0.5f) continue;
                running += flat;
                carryRow.Chips.Add(Chip(se.m_icon, Flat(flat), EffectName(se), Signed(flat)));
            }
            running += AddEnchantChips(carryRow, el, "AddCarryWeight", 1f, Flat);
            // The world carry rate multiplies the running total after base, effects and enchants,
            // so its chip comes after theirs. Base 300 plus 150 at a rate of 2 expects 900.
            float worldLoad = Game.m_carryWeightRate;
            if (Mathf.Abs(worldLoad - 1f) > 0.001f) {
                carryRow.Chips.Add(Chip(null, StatsUi.Mono("×" + worldLoad.ToString("0.##", L10n.Culture)), L10n.T("stats_world_setting")));
                running *= worldLoad;
            }
            // The rest is measured against the scaled total, so it is in the same units as the
            // displayed value.
            AddRest(carryRow, carry - running, Flat, 1f, false, el, CarryExtras);
            sec.Rows.Add(carryRow);

            // Stamina behaviour: what running drains relative to running with nothing, the gear sum, the status effects, and what each action you take draws it from.
            sec.Rows.Add(RunStamina(p, gear, effects, eq, icon));
            // Each of the six stamina uses becomes a row only when its modifier reaches half a
            // percent.
            foreach (var (field, token, english, skill) in StaminaUses) {
                var u = StaminaUse(p, gear, effects, field, token, english, StatsUi.SkillIcon(skill));
                if (u != null) sec.Rows.Add(u);
            }
            sec.Rows.RemoveAll(r => r == null);

            // Heat resistance appears only when gear changes it, and its chips come only from
            // gear.
            float heat = p.GetEquipmentHeatResistanceModifier();
            if (Mathf.Abs(heat) > 0.001f) {
                var row = new StatRow { Icon = StatsUi.EffectIcon("Burning"), Label = L10n.Game("$item_heat_modifier", "Heat resistance"), Value = StatsUi.Pct(heat, true), ValueColor = Signed(heat) };
                foreach (var i in gear.Where(i => Mathf.Abs(i.m_shared.m_heatResistanceModifier) > 0.0001f))
                    row.Chips.Add(Chip(i.GetIcon(), StatsUi.Pct(i.m_shared.m_heatResistanceModifier, true), ItemName(i)));
                sec.Rows.Add(row);
            }

            // Fall damage is read from the manager as a factor on 1. Lower is better, so -30%
            // shows in the good colour.
            float fall = 1f;
            p.GetSEMan().ModifyFallDamage(1f, ref fall);
            if (Mathf.Abs(fall - 1f) > 0.005f) {
                var row = new StatRow { Icon = StatsUi.SkillIcon(Skills.SkillType.Jump), Label = L10n.Game("$item_falldamage", "Fall damage"), Value = StatsUi.Pct(fall - 1f, true), ValueColor = Signed(fall - 1f, true) };
                foreach (var se in effects) {
                    float v = 1f;
                    se.ModifyFallDamage(1f, ref v);
                    if (Mathf.Abs(v - 1f) <= 0.005f) continue;
                    row.Chips.Add(Chip(se.m_icon, StatsUi.Pct(v - 1f, true), EffectName(se), Signed(v - 1f, true)));
                }
                sec.Rows.Add(row);
            }
            return sec;
        }

        // Run stamina drain: the run skill, the movement penalty of your gear, each piece's run stamina modifier and each status effect's, all multiplied. No row when nothing changes it.
        private static StatRow RunStamina(Player p, List<ItemDrop.ItemData> gear, List<StatusEffect> effects, float eq, Sprite run) {
            // The run skill factor lerps the drain from 1 down to 0.5: a factor of 0.4 gives 0.8,
            // shown as a -20% chip.
            float pace = Mathf.Lerp(1f, 0.5f, RunFactor(p));
            float gearSum = p.GetEquipmentRunStaminaModifier();
            float stmod = 0f;
            var chips = new List<StatChip>();
            foreach (var se in effects) {
                float m = 0f;
                // Effects are read starting from 0, so m is each effect's additive share, and the
                // shares are summed into stmod.
                se.ModifyRunStaminaDrain(1, ref m, Vector3.zero);
                if (Mathf.Abs(m) < 0.005f) continue;
                stmod += m;
                chips.Add(Chip(se.m_icon, StatsUi.Pct(m, true), EffectName(se), Signed(m, true)));
            }
            // Four factors multiply: skill pace, one minus the gear's movement modifier, one plus
            // the gear's run stamina sum, and one plus the effects. Pace 0.8 with eq -0.1 and
            // nothing else gives 0.8 × 1.1 = 0.88, shown as -12% in the good colour because lower
            // is better.
            float mul = pace * (1f - eq) * (1f + gearSum) * (1f + stmod);
            var row = new StatRow { Icon = run, Label = L10n.Game("$se_runstamina", "Run stamina usage"), Value = StatsUi.Pct(mul - 1f, signed: true), ValueColor = Signed(mul - 1f, true) };
            if (pace < 0.999f) row.Chips.Add(Chip(run, StatsUi.Pct(pace - 1f, true), L10n.Game("$skill_run", "Run") + " (" + L10n.Game("$inventory_skills", "Skills") + ")", Signed(pace - 1f, true)));
            // Slower gear (negative eq) raises the drain, so it shows as a positive percentage in
            // the bad colour.
            if (Mathf.Abs(eq) > 0.0001f) row.Chips.Add(Chip(ArmorIcon(), StatsUi.Pct(-eq, true), L10n.Game("$item_movement_modifier", "Movement speed"), Signed(-eq, true)));
            float gearSeen = 0f;
            foreach (var piece in gear.Where(piece => Mathf.Abs(piece.m_shared.m_runStaminaModifier) > 0.0001f)) {
                gearSeen += piece.m_shared.m_runStaminaModifier;
                row.Chips.Add(Chip(piece.GetIcon(), StatsUi.Pct(piece.m_shared.m_runStaminaModifier, true), ItemName(piece), Signed(piece.m_shared.m_runStaminaModifier, true)));
            }
            // Only the gear sum gets a rest; pace, eq and the effects are read directly. No
            // enchant extras are passed, so any gap goes to the other-mods chip.
            AddRest(row, gearSum - gearSeen, v => StatsUi.Pct(v, true), 0.005f, true);
            row.Chips.AddRange(chips);
            // Null when no chip was made and the product is within half a percent of 1.
            return row.Chips.Count == 0 && Mathf.Abs(mul - 1f) < 0.005f ? null : row;
        }

        /// <summary>
        /// When SkillXpBars.FindExisting finds no run skill entry, the factor is 0 and the game is
        /// not asked.
        /// </summary>
        private static float RunFactor(Player p) => SkillXpBars.FindExisting(p.GetSkills(), Skills.SkillType.Run) == null ? 0 : p.GetSkillFactor(Skills.SkillType.Run);

        // The stamina usage modifiers on an item's shared data, looked up by name and cached.
        private static readonly Dictionary<string, System.Reflection.FieldInfo> _fields = new Dictionary<string, System.Reflection.FieldInfo>();

        private static float SharedField(ItemDrop.ItemData item, string field) {
            // Failed lookups are cached as null too, so an unknown field name costs one reflection
            // call and then always reads 0. A field that isn't a float also reads 0.
            if (!_fields.TryGetValue(field, out var f)) _fields[field] = f = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), field);
            return f != null && f.GetValue(item.m_shared) is float v ? v : 0;
        }

        // One of the six stamina usage modifiers: the vanilla method applied with a 1 so its number is the modifier itself, the gear and status effect shares beside it, and anything left over, so the line and the breakdown beside it always agree.
        private static StatRow StaminaUse(Player p, List<ItemDrop.ItemData> gear, List<StatusEffect> effects, string field, string token, string english, Sprite icon) {
            // mod starts as the gear's equipment sum, and the manager then folds the effects into
            // it with an input of 1. Field names outside the six cases return null; StaminaUses
            // holds only those six.
            float mod;
            var m = p.GetSEMan();
            switch (field) {
                case "m_jumpStaminaModifier": mod = p.GetEquipmentJumpStaminaModifier(); m.ModifyJumpStaminaUsage(1, ref mod, false); break;
                case "m_attackStaminaModifier": mod = p.GetEquipmentAttackStaminaModifier(); m.ModifyAttackStaminaUsage(1, ref mod, false); break;
                case "m_blockStaminaModifier": mod = p.GetEquipmentBlockStaminaModifier(); m.ModifyBlockStaminaUsage(1, ref mod, false); break;
                case "m_dodgeStaminaModifier": mod = p.GetEquipmentDodgeStaminaModifier(); m.ModifyDodgeStaminaUsage(1, ref mod, false); break;
                case "m_swimStaminaModifier": mod = p.GetEquipmentSwimStaminaModifier(); m.ModifySwimStaminaUsage(1, ref mod, false); break;
                case "m_sneakStaminaModifier": mod = p.GetEquipmentSneakStaminaModifier(); m.ModifySneakStaminaUsage(1, ref mod, false); break;
                default: return null;
            }
            // A total under half a percent skips the row entirely.
            if (Mathf.Abs(mod) < 0.005f) return null;
            var row = new StatRow { Icon = icon, Label = L10n.Game(token, english), Value = StatsUi.Pct(mod, signed: true), ValueColor = Signed(mod, true) };
            float named = 0f;
            foreach (var piece in gear) {
                float v = SharedField(piece, field);
                if (Mathf.Abs(v) < 0.0001f) continue;
                named += v;
                row.Chips.Add(Chip(piece.GetIcon(), StatsUi.Pct(v, signed: true), ItemName(piece), Signed(v, true)));
            }
            foreach (var se in effects) {
                // Each effect is read alone, starting from 0, so its share can be summed into
                // named alongside the gear values.
                float v = 0f;
                switch (field) {
                    case "m_jumpStaminaModifier": se.ModifyJumpStaminaUsage(1, ref v); break;
                    case "m_attackStaminaModifier": se.ModifyAttackStaminaUsage(1, ref v); break;
                    case "m_blockStaminaModifier": se.ModifyBlockStaminaUsage(1, ref v); break;
                    case "m_dodgeStaminaModifier": se.ModifyDodgeStaminaUsage(1, ref v); break;
                    case "m_swimStaminaModifier": se.ModifySwimStaminaUsage(1, ref v); break;
                    case "m_sneakStaminaModifier": se.ModifySneakStaminaUsage(1, ref v); break;
                }
                if (Mathf.Abs(v) < 0.005f) continue;
                named += v;
                row.Chips.Add(Chip(se.m_icon, StatsUi.Pct(v, signed: true), EffectName(se), Signed(v, true)));
            }
            // Every stamina cost is lower-is-better, so the rest is coloured that way. It names no
            // enchants.
            AddRest(row, mod - named, v => StatsUi.Pct(v, true), 0.005f, true);
            return row;
        }

        // --- Armor -------------------------------------------------------

        // Armor split between what you have on and status effects, and what hits of four sizes land for after it.
        private static StatSection Armor(Player p, List<StatusEffect> effects) {
            var sec = new StatSection { Title = L10n.Game("$item_armor", "Armor") };
            // The value is the game's body armor. Chips list each piece's armor and each effect's
            // bonuses, but there is no rest chip here, so the chips need not add up to the value.
            float armor = p.GetBodyArmor();
            var row = new StatRow { Icon = ArmorIcon(), Label = L10n.Game("$item_armor", "Armor"), Value = StatsUi.Int(armor) };
            float named = 0;
            foreach (var piece in Pieces(p)) {
                float v = piece.GetArmor();
                if (v < 0.5f) continue;
                named += v;
                row.Chips.Add(Chip(piece.GetIcon(), StatsUi.Int(v), ItemName(piece)));
            }
            foreach (var se in effects) {
                // A flat bonus read from zero, and a multiplier read from what the effect does to 100.
                float m = 0; se.ModifyArmorMods(ref m);
                float fed = 100; se.ModifyArmorMods(ref fed);
                // The guard means a 100 + m of zero or less gives no multiplier chip instead of
                // dividing by it.
                float mul = (100 + m) > 0 ? fed / (100 + m) - 1 : 0;
                if (Mathf.Abs(m) >= 0.5f) row.Chips.Add(Chip(se.m_icon, Flat(m), EffectName(se), Signed(m)));
                if (Mathf.Abs(mul) >= 0.005f) row.Chips.Add(Chip(se.m_icon, StatsUi.Pct(mul, signed: true), EffectName(se), Signed(mul)));
            }
            sec.Rows.Add(row);

            // What a hit lands for after that armor, at the sizes fights are won and lost at.
            var hits = new StatRow { Icon = null, Label = L10n.T("stats_hit_after"), Tip = L10n.T("stats_hits_tip"), GridHead = L10n.T("stats_hit_size") };
            hits.Grid = new List<(string, string, string)>();
            foreach (float dmg in new[] { 25f, 50f, 100f, 200f }) {
                // ApplyArmor is the game's own reduction, so each grid cell is what that hit size
                // becomes against the current armor.
                float after = HitData.DamageTypes.ApplyArmor(dmg, armor);
                hits.Grid.Add((StatsUi.Int(dmg), StatsUi.Int(after), L10n.T("stats_hit_tip", StatsUi.Int(dmg), StatsUi.Int(after))));
            }
            sec.Rows.Add(hits);
            return sec;
        }

        // Damage multiplier of a modifier.
        internal static float Multiplier(HitData.DamageModifier m) {
            // Immune and Ignore both mean no damage taken. Normal and any unlisted value fall
            // through to 1.
            switch (m) {
                case HitData.DamageModifier.Resistant: return 0.5f;
                case HitData.DamageModifier.VeryResistant: return 0.25f;
                case HitData.DamageModifier.SlightlyResistant: return 0.75f;
                case HitData.DamageModifier.Weak: return 1.5f;
                case HitData.DamageModifier.VeryWeak: return 2f;
                case HitData.DamageModifier.SlightlyWeak: return 1.25f;
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        private static string ModifierWord(HitData.DamageModifier m) {
            switch (m) {
                case HitData.DamageModifier.Resistant: return L10n.Game("$inventory_resistant", "Resistant");
                case HitData.DamageModifier.VeryResistant: return L10n.Game("$inventory_veryresistant", "Very resistant");
                case HitData.DamageModifier.SlightlyResistant: return L10n.Game("$inventory_slightlyresistant", "Slightly resistant");
                case HitData.DamageModifier.Weak: return L10n.Game("$inventory_weak", "Weak");
                case HitData.DamageModifier.VeryWeak: return L10n.Game("$inventory_veryweak", "Very weak");
                case HitData.DamageModifier.SlightlyWeak: return L10n.Game("$inventory_slightlyweak", "Slightly weak");
                case HitData.DamageModifier.Immune: return L10n.Game("$inventory_immune", "Immune");
                // Normal and Ignore get an empty string.
                default: return "";
            }
        }

        // --- Resistances --------------------------------------------------

        private sealed class ModSource { public string Name; public Sprite Icon; public HitData.DamageModifiers Own; }

        // What a hit of each type costs, with a chip for every piece and effect that sets a modifier on it.
        //
        // Gear and then status effects are applied in turn onto a copy of the player's own modifiers, so for each type the source whose modifier is the one in force is known, and the others are shown struck through.
        private static StatSection Resistances(Player p, List<StatusEffect> effects, List<EpicLootBridge.Effect> el) {
            var sec = new StatSection { Title = L10n.T("stats_resist"), ValueHead = L10n.T("stats_col_taken"),
                Note = L10n.T(EpicLootBridge.Present ? "stats_resist_note_el" : "stats_resist_note") };
            var mods = new List<ModSource>();
            // clone starts from the player's own modifiers and is walked forward one source at a
            // time. source[i] holds the index into mods of the last source that changed type i, or
            // -1 if none did.
            var clone = p.m_damageModifiers.Clone();
            var source = new int[Dmg.Count];
            for (int i = 0; i < source.Length; i++) source[i] = -1;
            foreach (var item in Pieces(p)) {
                // Applying a piece's pairs onto an empty set gives that piece's modifiers alone,
                // for its chip.
                var own = default(HitData.DamageModifiers);
                own.Apply(item.m_shared.m_damageModifiers);
                mods.Add(new ModSource { Name = ItemName(item), Icon = item.GetIcon(), Own = own });
                int slot = mods.Count - 1;
                // Comparing each type before and after this piece marks the piece as the owner of
                // every type it changed. A later piece or effect that changes the same type takes
                // over ownership.
                var before = clone;
                clone.Apply(item.m_shared.m_damageModifiers);
                foreach (int i in ResistTypes)
                    if (clone.GetModifier(Dmg.GameTypes[i]) != before.GetModifier(Dmg.GameTypes[i])) source[i] = slot;
            }
            foreach (var se in effects) {
                var own = default(HitData.DamageModifiers);
                // An effect's own modifiers are read by letting it modify an empty set.
                se.ModifyDamageMods(ref own);
                mods.Add(new ModSource { Name = EffectName(se), Icon = se.m_icon, Own = own });
                int slot = mods.Count - 1;
                var before = clone;
                se.ModifyDamageMods(ref clone);
                foreach (int i in ResistTypes)
                    if (clone.GetModifier(Dmg.GameTypes[i]) != before.GetModifier(Dmg.GameTypes[i])) source[i] = slot;
            }

            // effective is what the game reports and drives the row's value. clone is used only to
            // decide which source owns each type.
            var effective = p.GetDamageModifiers();
            foreach (int i in ResistTypes) {
                var m = effective.GetModifier(Dmg.GameTypes[i]);
                float applied = Multiplier(m);
                // The bridge returns the enchant resistance as a fraction, and through raw, the
                // amount before any cap. Taken is the modifier times what the enchant leaves:
                // Resistant 0.5 with a 0.2 enchant gives 0.4, shown as -60%.
                float ench = EpicLootBridge.Resistance(p, i, out float raw), taken = applied * (1f - ench);
                var row = new StatRow { Icon = StatsUi.TypeIcon(i), Label = Dmg.Name(i) };
                // Immune shows as a word rather than as -100%.
                row.Value = m == HitData.DamageModifier.Immune ? L10n.Game("$inventory_immune", "Immune") : StatsUi.Pct(taken - 1f, signed: true);
                // The colour uses 1 - taken, so taking less damage reads as good.
                row.ValueColor = Signed(1f - taken);
                var tip = new StringBuilder();
                tip.Append(L10n.T("stats_you_take", StatsUi.Pct(taken)));
                if (m != HitData.DamageModifier.Normal) tip.Append("\n").Append(L10n.Game("$inventory_dmgmod", "Damage modifier")).Append(": ").Append(ModifierWord(m));
                if (ench > 0) tip.Append("\nEpic Loot: ").Append(StatsUi.Pct(-ench, signed: true));
                // When raw exceeds ench, the tip shows both the uncapped and the applied figure.
                if (raw > ench + 0.001f) tip.Append("\n").Append(L10n.T("stats_capped", StatsUi.Pct(-raw, signed: true), StatsUi.Pct(-ench, signed: true)));
                row.Tip = tip.ToString();
                // When the walk arrived at the game's own modifier, only the chip at source[i]
                // counts and the others are struck through and dimmed; with no recorded owner,
                // that means all of them. When the walk disagrees, no source is singled out and
                // every chip shows as applying.
                bool won = clone.GetModifier(Dmg.GameTypes[i]) == m;
                for (int k = 0; k < mods.Count; k++) {
                    var own = mods[k].Own.GetModifier(Dmg.GameTypes[i]);
                    // Sources with nothing to say about this type get no chip.
                    if (own == HitData.DamageModifier.Normal || own == HitData.DamageModifier.Ignore) continue;
                    bool applies = !won || source[i] == k;
                    // Immune shows as a word and the others as a damage change, so Weak at 1.5
                    // reads +50%.
                    string want = own == HitData.DamageModifier.Immune ? ModifierWord(own) : StatsUi.Pct(Multiplier(own) - 1f, signed: true);
                    string why = mods[k].Name + "\n" + ModifierWord(own) + (applies ? "" : "\n" + L10n.T("stats_no_effect"));
                    row.Chips.Add(new StatChip { Icon = mods[k].Icon, Text = applies ? want : "<s>" + want + "</s>", Tip = why, Dim = !applies, Color = applies ? Signed(1f - Multiplier(own)) : StatsUi.Faint });
                }
                // Epic Loot's resistance enchant for this type, then its elemental or physical one.
                string onElement = EpicLootBridge.ResistEffect(i);
                // Fire to Spirit pair with the elemental enchant and the rest with the physical one.
                // Their returned totals are ignored, because the row's value comes from the
                // bridge's Resistance call.
                string onPhysical = i >= Dmg.Fire && i <= Dmg.Spirit ? "AddElementalResistancePercentage" : "AddPhysicalResistancePercentage";
                // Values are negated for display because resistance lowers damage taken, so 15
                // shows as -15%.
                AddEnchantChips(row, el, onElement, 0.01f, v => StatsUi.Pct(-v, true));
                AddEnchantChips(row, el, onPhysical, 0.01f, v => StatsUi.Pct(-v, true));
                sec.Rows.Add(row);
            }
            return sec;
        }

        // --- Status effects ----------------------------------------------

        private static StatSection Effects(List<StatusEffect> effects) {
            var sec = new StatSection { Title = L10n.T("stats_effects") };
            foreach (var se in effects) {
                // Effects without an icon are hidden.
                if (se.m_icon == null) continue;
                var row = new StatRow { Icon = se.m_icon, Label = EffectName(se), LiveValue = true };
                // Only effects with a time to live show a remaining time; permanent ones leave
                // Value empty.
                if (se.m_ttl > 0) row.Value = StatsUi.Time(se.GetRemaningTime());
                row.ValueColor = StatsUi.Muted;
                row.Note = Summary(se);
                sec.Rows.Add(row);
            }
            // The time heading is set only when at least one row has a time. Otherwise ValueHead
            // stays null, because Build filled its defaults before this section was added.
            if (sec.Rows.Any(r => !string.IsNullOrEmpty(r.Value))) sec.ValueHead = L10n.T("stats_col_time");
            return sec;
        }

        // Strips the first block of the tooltip, leaving the rest on one line.
        private static string Summary(StatusEffect se) {
            string text;
            // A tooltip that throws gives an empty summary, and a null tooltip is treated as empty
            // text.
            try { text = Loc(se.GetTooltipString() ?? ""); } catch { return ""; }
            var lines = text.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
            // A tooltip of Name\n\nline a\nline b becomes line a   line b. With no blank-line
            // break, every line of the text is kept.
            var prose = (lines.Length > 1 ? string.Join("\n", lines.Skip(1)) : text).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return string.Join("   ", prose);
        }

        // --- Epic Loot, its own card -------------------------------------

        private static StatSection Enchantments(List<EpicLootBridge.Effect> el) {
            // The title is set directly, and ChipsHead is set here because Build's defaults were
            // applied before this section joined.
            var sec = new StatSection { Title = "Epic Loot", ChipsHead = L10n.T("stats_col_sources") };
            foreach (var g in el.GroupBy(e => e.Type)) {
                // One row per enchant type, labelled with the bridge's text for the summed value.
                // Two pieces at 5 and a rune at 3 give a row for 13 with three chips.
                float total = g.Sum(e => e.Value);
                var row = new StatRow { Label = EpicLootBridge.Text(g.Key, total) };
                // The first piece that carries it gives the row its icon; a set bonus alone has none.
                var first = g.FirstOrDefault(e => e.Item != null);
                row.Icon = first.Item != null ? SourceIcon(first) : null;
                // Each contributor by itself, what each piece and each rune is worth.
                foreach (var e in g) row.Chips.Add(Chip(SourceIcon(e), StatsUi.Dec(e.Value), SourceTip(e)));
                sec.Rows.Add(row);
            }
            // Groups come out in whatever order the gear and the runes were stored in, so sort them by name.
            sec.Rows.Sort((a, b) => string.Compare(Plain(a.Label), Plain(b.Label), StringComparison.CurrentCultureIgnoreCase));
            return sec;
        }

        // The words the line prints, without the colour tags.
        private static string Plain(string rich) => Regex.Replace(rich ?? "", @"<[^>]+>", "");

        // --- Icons, taken from the game's own HUD and inventory ---

        internal static Sprite HeartIcon() {
            // Returns null when the HUD isn't up, or when the named child or its Image is missing;
            // rows then show without an icon.
            var hud = Hud.instance;
            var img = hud != null && hud.m_healthPanel != null ? hud.m_healthPanel.Find("healthicon")?.GetComponent<Image>() : null;
            return img != null ? img.sprite : null;
        }

        internal static Sprite ArmorIcon() {
            // Looked up as a sibling named armor_icon beside the inventory's armor text. Returns
            // null whenever the inventory GUI or that child is absent.
            var inv = InventoryGui.instance;
            var img = inv != null && inv.m_armor != null ? inv.m_armor.transform.parent?.Find("armor_icon")?.GetComponent<Image>() : null;
            return img != null ? img.sprite : null;
        }

        internal static Sprite WeightIcon() {
            // Same lookup as ArmorIcon, using the sibling named weight_icon beside the weight
            // text.
            var inv = InventoryGui.instance;
            var img = inv != null && inv.m_weight != null ? inv.m_weight.transform.parent?.Find("weight_icon")?.GetComponent<Image>() : null;
            return img != null ? img.sprite : null;
        }

        // The armor pieces in the order the game applies their modifiers.
        private static IEnumerable<ItemDrop.ItemData> Pieces(Player p) {
            // Reads through the field refs Build creates. Empty slots are skipped, so callers get
            // only the pieces actually worn.
            foreach (var item in new[] { _chest(p), _legs(p), _helmet(p), _shoulder(p) })
                if (item != null) yield return item;
        }

        // --- Enchant lists ---

        private static readonly string[] HealthPoolExtras = { "PercentHealth", "BulkUp", "BloodDrinker", "ConvertHealthToEitr" };
        /// <summary>
        /// Each of these lists names enchant types that may account for a row's leftover. AddRest
        /// only checks whether the player has any of them; it never measures their amounts.
        /// </summary>
        private static readonly string[] StaminaPoolExtras = { "PercentStamina", "GainMaxStaminaBasedOnPlayerMaxHealth", "StaminaIncreaseForMovementPenalty", "EveryXPointsOfEitrIncreasesStamina" };
        private static readonly string[] EitrPoolExtras = { "PercentEitr", "ConvertHealthToEitr", "DeepWell", "HeartyEitr", "EnergeticEitr", "DartingThoughts" };
        private static readonly string[] HealthRegenExtras = { "ModifyHealthRegenLowHealth", "DayHealthRegen", "RestingHealthRegen", "BloodMagicLevelIncreasesHealthRegen", "BulkUp", "GiantsBlood" };
        private static readonly string[] StaminaRegenExtras = { "ModifyStaminaRegenLowHealth", "DayStaminaRegen", "NightStaminaRegenIncrease", "StaminaRegenBonusFromPlayerWeight" };
        private static readonly string[] EitrRegenExtras = { "ModifyEitrRegenLowHealth", "DartingThoughts", "DeepWell" };
        private static readonly string[] CarryExtras = { "NightCarryWeight", "GainMaxCarryWeightFromRested", "CarryWeightForMovementPenalty", "TravelLight", "GiantsBlood" };
        private static readonly string[] MovementExtras = { "RemoveSpeedPenalty", "ModifyMovementSpeedLowHealth" };
        /// <summary>
        /// Each entry holds the field name, the label token, the English fallback and the skill
        /// whose icon the row borrows. The field name is both the switch key in StaminaUse and the
        /// SharedData field read for each piece.
        /// </summary>
        private static readonly (string Field, string Token, string English, Skills.SkillType Skill)[] StaminaUses = {
            ("m_jumpStaminaModifier", "$se_jumpstamina", "Jump stamina usage", Skills.SkillType.Jump),
            ("m_attackStaminaModifier", "$se_attackstamina", "Attack stamina usage", Skills.SkillType.Swords),
            ("m_blockStaminaModifier", "$se_blockstamina", "Block stamina cost", Skills.SkillType.Blocking),
            ("m_dodgeStaminaModifier", "$se_dodgestamina", "Dodge stamina usage", Skills.SkillType.Run),
            ("m_swimStaminaModifier", "$se_swimstamina", "Swim stamina usage", Skills.SkillType.Swim),
            ("m_sneakStaminaModifier", "$se_sneakstamina", "Sneak stamina usage", Skills.SkillType.Sneak),
        };
        /// <summary>
        /// Indices into Dmg.GameTypes, in row order. Resistances treats Fire to Spirit as elemental.
        /// </summary>
        private static readonly int[] ResistTypes = { Dmg.Blunt, Dmg.Slash, Dmg.Pierce, Dmg.Fire, Dmg.Frost, Dmg.Lightning, Dmg.Poison, Dmg.Spirit };

        /// <summary>
        /// Set by Build on first call and never reset.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _chest, _legs, _helmet, _shoulder;
        /// <summary>
        /// Length of one health regen tick, used for the countdown and to clamp the timer.
        /// </summary>
        private const float TickSeconds = 10f;

        // m_foodRegenTimer is private on Player, cached like the rest of the ref fields in this class.
        private static AccessTools.FieldRef<Player, float> _regenTimer;
        /// <summary>
        /// Set before the lookup, so a failed lookup is never retried.
        /// </summary>
        private static bool _regenTimerTried;
    }
}
