/*
 * Marks crafting recipes and build pieces that the character has unlocked but not seen with a
 * drawn gold dot, and gives recipe rows a gold wash as well. The mark comes off once the player
 * rests on the item or selects it. Harmony postfixes add marks as the crafting rows and build
 * buttons are built. Hover, gamepad and selection hooks drive the shared dwell timers, and those
 * timers call Mark. Every newness test goes through IsNew, which calls Sync first, so the seen set
 * always belongs to the profile that is loaded now. Private game fields are bound by name on first
 * use, and a failed bind or a thrown exception turns that part off for the session instead of
 * retrying it every frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyroTec.Features
{
    // A gold dot on the crafting recipes and build pieces the character has unlocked but not looked at
    // yet, and on the build menu's tabs and tags that hold them. Resting the pointer on one for a moment,
    // or selecting it, takes the dot off; after that it is an ordinary row.
    //
    // What counts as seen is kept per character in a file beside the rest of the mod's config.
    internal static class NewRecipes
    {
        internal static ConfigEntry<bool> Enabled;

        private const string Section = "New Recipes";
        /// <summary>
        /// The first line of the seen file. Sync accepts a file only when this line matches
        /// exactly. A first line with the same prefix but a different number is treated as another
        /// layout.
        /// </summary>
        private const string Header = "CyroTec seen 1";

        // The character the remembered list belongs to, and the file it is kept in. Re-read whenever the
        // loaded profile changes, because the same singleton objects serve every character in the one
        // session. If the profile has no file name, recording is dropped for the session rather than
        // guessed, so one character never marks the rest of them as seen.
        private static PlayerProfile _profile;
        private static string _path;
        private static HashSet<string> _seen;
        /// <summary>
        /// Set when this profile cannot have a list (no file name, or the read failed). It stops
        /// Sync from retrying, so IsNew stays false for the whole session.
        /// </summary>
        private static bool _dead;

        // What was marked seen while this profile has been loaded, so the details still name it new.
        // Cleared with the profile.
        private static readonly HashSet<string> _session = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Bound on the first call to Known and reused after that.
        /// </summary>
        private static AccessTools.FieldRef<Player, HashSet<string>> _known;

        /// <summary>
        /// Reflection handles to the crafting list's private members, filled by BindRows. _pElement
        /// is assigned last, so a non-null _pElement means every one of them bound.
        /// </summary>
        private static FieldInfo _available;
        private static FieldInfo _selected;
        private static PropertyInfo _pRecipe;
        private static PropertyInfo _pItem;
        private static PropertyInfo _pElement;
        private static bool _rowsBroken;
        private static bool _detailsBroken;

        /// <summary>
        /// The recipe the gamepad last moved onto, and the unscaled time it arrived there.
        /// PadMoved's postfix clears it once the dwell has been judged.
        /// </summary>
        private static string _padToken;
        private static float _padSince;

        private static bool _buildBroken;
        private static bool _pieceDetailsBroken;
        /// <summary>
        /// Nesting counters raised by a prefix and lowered by a finalizer. A counter above zero
        /// means the build menu is inside its own auto-selection or a gamepad navigation call.
        /// </summary>
        private static int _auto;
        private static int _navigating;
        /// <summary>
        /// The build button under the pointer, together with the piece it showed when hovered.
        /// Resting drops the candidate if the button is reassigned. _candidateSince is -1 while
        /// waiting for pointer travel, and _candidateMoved adds up that travel.
        /// </summary>
        private static BuildUiPieceButton _candidate;
        private static Piece _candidatePiece;
        private static float _candidateSince;
        private static float _candidateMoved;

        /// <summary>
        /// Accessors for BuildUi's private fields, bound together by BindBuild. _currentTool is
        /// assigned last and doubles as the success flag.
        /// </summary>
        private static AccessTools.FieldRef<BuildUi, List<BuildUiPieceButton>> _pieceButtons;
        private static AccessTools.FieldRef<BuildUi, List<BuildUiTagButton>> _tagButtons;
        private static AccessTools.FieldRef<BuildUi, BuildUiTagButton> _allTagsButton;
        private static AccessTools.FieldRef<BuildUi, List<Button>> _tabButtons;
        private static AccessTools.FieldRef<BuildUi, List<IPieceList>> _pieceLists;
        private static AccessTools.FieldRef<BuildUi, int> _currentList;
        private static AccessTools.FieldRef<BuildUi, BuildUiPieceButton> _hovered;
        private static AccessTools.FieldRef<BuildUiPieceButton, Image> _favoriteStar;
        private static AccessTools.FieldRef<BuildUi, PieceTable> _currentTool;

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "A dot on recipes and build pieces you have unlocked but not looked at yet, and on the tabs that hold them. Point at one or select it and the dot goes.");
            // Toggling the setting redraws every visible mark at once. When it is off, IsNew is
            // false everywhere, so all marks are hidden without a fade.
            Enabled.SettingChanged += (s, e) => RefreshAll();
        }

        // Loading the list goes after the game has filled the known recipes from the save.
        [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
        private static class Loaded
        {
            private static void Postfix(Player player)
            {
                try
                {
                    // Only the local player's load is synced. Sync reads the profile from
                    // Game.instance, not from the player passed in.
                    if (Enabled.Value && player != null && player == Player.m_localPlayer) Sync(player);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"New recipes: {e}");
                }
            }
        }

        // ---- Tokens ----

        internal static bool IsNew(Recipe recipe)
            => recipe != null && recipe.m_item != null && IsNew(recipe.m_item.m_itemData?.m_shared?.m_name);

        // Repair and removal pieces are bookkeeping rather than something the character unlocks.
        internal static bool IsNew(Piece piece)
            => piece != null && !piece.m_repairPiece && !piece.m_removePiece && IsNew(piece.m_name);

        private static bool IsNew(string token)
        {
            // An empty or null token is never new, so items with no name never get a dot.
            if (!Enabled.Value || string.IsNullOrEmpty(token)) return false;
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            // Sync returns at once when the profile is unchanged, so calling it on every test
            // costs little. It reloads only after a character switch.
            Sync(player);
            // New means known to the player and not in the seen set. Seeding the set with
            // everything already known means only later unlocks show a dot.
            return _seen != null && !_seen.Contains(token) && player.IsRecipeKnown(token);
        }

        // New, or marked seen while this profile has been loaded, so the details line does not vanish
        // the moment the dot does.
        private static bool IsFresh(string token)
            => IsNew(token) || (Enabled.Value && token != null && _session.Contains(token));

        private static bool Mark(string token)
        {
            // IsNew being true guarantees _seen is not null here. Add returns false for a
            // duplicate, so Save runs and the caller refreshes only when a token is actually
            // recorded for the first time.
            if (!IsNew(token) || !_seen.Add(token)) return false;
            _session.Add(token);
            Save();
            return true;
        }

        // One file per character in the mod's config folder, named from the profile's file name and the
        // player id, so two characters never share a list.
        private static void Sync(Player player)
        {
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            // Nothing to do when the same profile is already loaded or is already known to be
            // unusable.
            if (profile == null || (profile == _profile && (_seen != null || _dead))) return;
            // The session list is cleared only on a real profile change. A retry on the same
            // profile keeps what was seen this session.
            if (profile != _profile) _session.Clear();
            _profile = profile;
            _seen = null;
            _path = null;
            _dead = false;
            try
            {
                string name = profile.GetFilename();
                // A profile with no file name sets _dead. IsNew then returns false for everything
                // instead of writing to a shared or guessed file.
                if (string.IsNullOrEmpty(name)) { _dead = true; return; }
                string id = profile.GetPlayerID().ToString(CultureInfo.InvariantCulture);
                // For example, profile file name "Aria" with player id 42 becomes
                // seen_Aria_42.txt, after the name has passed through SafeName.
                string file = Path.Combine(Paths.ConfigPath, "CyroTec", $"seen_{RecapStore.SafeName(name)}_{id}.txt");
                // Finishing the rename is the first thing the next run does, so a save that was cut short
                // between writing and renaming loses nothing.
                if (!File.Exists(file) && File.Exists(file + ".new")) File.Move(file + ".new", file);
                // A missing file falls through to the fresh start below.
                if (File.Exists(file))
                {
                    string[] lines = File.ReadAllLines(file);
                    if (lines.Length > 0 && lines[0] == Header)
                    {
                        // The header line is skipped, and empty lines, such as one left by a
                        // trailing newline, are ignored.
                        _seen = new HashSet<string>(lines.Skip(1).Where(l => l.Length > 0), StringComparer.Ordinal);
                        _path = file;
                        return;
                    }
                    // From another version's layout: what the character knows is taken as seen for this
                    // session, and the file is left as it is.
                    if (lines.Length > 0 && lines[0].StartsWith("CyroTec seen ", StringComparison.Ordinal))
                    {
                        // _path stays null in this case. Save does nothing, so anything marked
                        // this session lives only in memory and the old file is never overwritten.
                        _seen = Known(player);
                        Plugin.Log.LogWarning("New recipes: the seen list is from another version of the mod. "
                            + "It is left as it is; only what you unlock this session gets a dot.");
                        return;
                    }
                    // Any other header is a damaged or empty file; it is started again from the
                    // character's own list, with the old text kept for a look.
                    try { File.Copy(file, file + ".bad", true); } catch { /* the replacement still runs */ }
                    Plugin.Log.LogWarning("New recipes: the seen list was empty or damaged; "
                        + "started it again from what this character knows (old copy kept as .bad).");
                }
                // A first run for this character starts from everything it already knows. No
                // existing recipe lights up, and the list is written at once.
                _seen = Known(player);
                _path = file;
                Save();
                Plugin.Log.LogInfo($"New recipes: started a seen list with the {_seen.Count} recipes and pieces this character knows.");
            }
            catch (Exception e)
            {
                // Never loaded and never written, so every test of it was counting nothing. Saying so once
                // is the difference between somebody finding the fault and wondering about it forever.
                _seen = null;
                _path = null;
                _dead = true;
                Plugin.Log.LogWarning($"New recipes: seen list not read ({e.Message}); nothing gets a dot this session.");
            }
        }

        private static HashSet<string> Known(Player player)
        {
            _known ??= AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
            // A copy, so adding seen tokens never changes the player's own known-recipe set.
            return new HashSet<string>(_known(player), StringComparer.Ordinal);
        }

        private static void Save()
        {
            // Nothing is written when there is no path (another layout or a failed read) or no
            // list.
            if (_path == null || _seen == null) return;
            try
            {
                StringBuilder text = new StringBuilder();
                text.Append(Header).Append('\n');
                // Written in ordinal order, so the same set always produces the same file.
                foreach (string token in _seen.OrderBy(t => t, StringComparer.Ordinal))
                    text.Append(token).Append('\n');
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Only ever rewritten as a whole, so it is written beside the old file and swapped in.
                string temp = _path + ".new";
                // UTF-8 without a byte-order mark, one token per line, each ending in '\n'. This
                // matches how Sync splits and filters the lines on reading.
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(temp, _path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"New recipes: seen list not saved: {e.Message}");
            }
        }

        private static void RefreshAll()
        {
            try
            {
                // Refreshes without animation, because a settings change should show the final
                // state at once.
                RefreshRows(false);
                // The build menu is refreshed only while it is open. Closed buttons are set up
                // again, with their dots, the next time it opens.
                if (Hud.instance != null && Hud.instance.m_buildUi != null
                    && Hud.instance.m_buildUi.gameObject.activeSelf)
                    RefreshBuild(Hud.instance.m_buildUi, false);
            }
            catch (Exception e) { Plugin.Log.LogError($"New recipes: {e}"); }
        }

        // ---- The dot ----

        internal const string DotName = "CyroTec_New";
        /// <summary>
        /// Both sprites are made once on first use and shared by every mark.
        /// </summary>
        private static Sprite _dot;
        private static Sprite _wash;

        // Long enough that passing the pointer over the page does not count as a look, short enough that
        // a deliberate look never finds the dot still waiting.
        private const float Dwell = 0.4f;

        // A pointer that has not moved since a row came under it has not looked at it, so the dwell only
        // starts once the pointer has travelled this far; a touch counts as moved. Read once per frame,
        // because several callers share it.
        private const float Nudge = 6f;
        /// <summary>
        /// The pointer travel for the frame in _travelFrame, computed by PointerTravel the first
        /// time it is asked for in that frame.
        /// </summary>
        private static float _travel;
        private static int _travelFrame = -1;

        internal static Image NewDot(Transform parent, float size, Vector2 anchor, Vector2 offset)
        {
            Image dot = HudKit.NewImage(DotName, parent, Color.white);
            // The dot is ignored by layout groups, so the row's text and icon keep their places.
            dot.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            dot.sprite = DotSprite();
            RectTransform rt = dot.rectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = offset;
            // Drawn after its siblings, so it stays on top of the icon it sits on.
            dot.transform.SetAsLastSibling();
            return dot;
        }

        // Shows a mark straight away, or, when asked to and it is on screen, fades it out.
        internal static void SetMark(GameObject mark, bool on, bool animate, bool swell = true)
        {
            if (mark == null) return;
            Vanish vanish = mark.GetComponent<Vanish>();
            // Showing always happens immediately. So does hiding when animation is not wanted or
            // the mark is not on screen, because a fade there would never be seen.
            if (on || !animate || !mark.activeInHierarchy)
            {
                // Stopping a running fade restores its alpha and scale before the mark is shown
                // again.
                if (vanish != null) vanish.Stop();
                if (mark.activeSelf != on) mark.SetActive(on);
                return;
            }
            // A fade already running is left to finish, not restarted.
            if (vanish != null && vanish.Playing) return;
            (vanish != null ? vanish : mark.AddComponent<Vanish>()).Play(swell);
        }

        private static float PointerTravel()
        {
            int frame = Time.frameCount;
            // Worked out once per frame. Every RowMark and the build hover code then see the same
            // value, even though the mouse delta is read several times.
            if (frame != _travelFrame)
            {
                _travelFrame = frame;
                // A touch reports exactly Nudge, so the travel threshold is met in one frame. If
                // input throws, the result counts as no movement.
                try { _travel = ZInput.IsTouchActive() ? Nudge : ZInput.GetMouseDelta().magnitude; }
                catch { _travel = 0f; }
            }
            return _travel;
        }

        /// <summary>
        /// A hex colour inside a TextMeshPro color tag, matching the gold of the dot.
        /// </summary>
        private const string Gold = "#FFD159";

        // A gold heading over the description, or the heading alone when there is none.
        private static string WithLine(string token, string english, string description)
        {
            string head = $"<color={Gold}>{L10n.Game(token, english)}</color>";
            // Example: a description "Sturdy" becomes the gold heading, a newline, then "Sturdy".
            // An empty description gives only the heading.
            return string.IsNullOrEmpty(description) ? head : head + "\n" + description;
        }

        // The crafting list's private state, bound by name once.
        private static bool BindRows()
        {
            // Returns true straight away once bound. The warning is logged only once, because
            // _rowsBroken stops any further attempt.
            if (_pElement != null) return true;
            if (_rowsBroken) return false;
            _available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
            _selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
            // The pair type is a nested type of InventoryGui. If it is missing, every member that
            // depends on it is left null and the bind fails as one.
            Type pairType = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
            _pRecipe = pairType != null ? AccessTools.Property(pairType, "Recipe") : null;
            _pItem = pairType != null ? AccessTools.Property(pairType, "ItemData") : null;
            PropertyInfo pElement = pairType != null ? AccessTools.Property(pairType, "InterfaceElement") : null;
            if (_available == null || _selected == null || _pRecipe == null || _pItem == null || pElement == null)
            {
                _rowsBroken = true;
                Plugin.Log.LogWarning("New recipes: the crafting list changed in a game update; no dots there.");
                return false;
            }
            _pElement = pElement;
            return true;
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static class Rows
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (!Enabled.Value || !BindRows()) return;
                try
                {
                    // Each entry pairs a recipe with an optional item and the row's GameObject.
                    foreach (object pair in (System.Collections.IList)_available.GetValue(__instance))
                    {
                        // Entries that carry an item are upgrades of something in hand, not new
                        // crafts, so they never get a mark.
                        if (_pItem.GetValue(pair) != null) continue;
                        if (_pRecipe.GetValue(pair) is not Recipe recipe || !IsNew(recipe)) continue;
                        // MarkRow ignores rows that already have a RowMark, so running this again
                        // after a list update adds nothing twice.
                        MarkRow((GameObject)_pElement.GetValue(pair), recipe.m_item.m_itemData.m_shared.m_name);
                    }
                }
                catch (Exception e) { Plugin.Log.LogError($"New recipes (crafting list): {e}"); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedRecipe")]
        private static class Clicked
        {
            /// <summary>
            /// Selecting a recipe counts as seeing it, whatever the dwell.
            /// </summary>
            private static void Postfix(InventoryGui __instance) => SeenSelected(__instance);
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static class Crafted
        {
            /// <summary>
            /// Runs as a prefix, so the selection is read before the craft press is handled.
            /// </summary>
            private static void Prefix(InventoryGui __instance) => SeenSelected(__instance);
        }

        // Stepping through the list with a gamepad: a recipe is seen when the pad rests on it for the
        // dwell, or when up or down is pressed and the selection stays where it is.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeGamepadInput")]
        private static class PadMoved
        {
            /// <summary>
            /// The current selection is captured only on frames with up or down pressed. __state
            /// stays null otherwise, and the postfix then only checks the dwell.
            /// </summary>
            private static void Prefix(InventoryGui __instance, out object __state)
            {
                __state = null;
                try
                {
                    if (Enabled.Value && BindRows() && PadUpDown()) __state = _selected.GetValue(__instance);
                }
                catch (Exception e) { Plugin.Log.LogError($"New recipes (crafting list): {e}"); }
            }

            private static void Postfix(InventoryGui __instance, object __state)
            {
                try
                {
                    if (__state != null)
                    {
                        object now = _selected.GetValue(__instance);
                        // Pairs are compared by their recipe and item, not by the pair object. If
                        // they match after a press, the selection could not move, as at either end
                        // of the list, so the press counts as a look.
                        if (_pRecipe.GetValue(now) == _pRecipe.GetValue(__state) && _pItem.GetValue(now) == _pItem.GetValue(__state))
                        {
                            Seen(TokenOf(now));
                            _padToken = null;
                        }
                        else
                        {
                            // The selection moved, so the dwell starts for the recipe it landed
                            // on.
                            _padToken = TokenOf(now);
                            _padSince = Time.unscaledTime;
                        }
                        return;
                    }
                    if (_padToken == null) return;
                    float rested = Time.unscaledTime - _padSince;
                    // Not judged before the dwell has passed. For example, a move at 10.0 s waits
                    // until a call at or after 10.4 s.
                    if (rested < Dwell) return;
                    string token = _padToken;
                    _padToken = null;
                    // A rest of 1.4 seconds or more when first judged is dropped without marking,
                    // as is a selection that has since changed. The pending token is cleared
                    // either way, so each move is judged once.
                    if (rested < 1.4f && TokenOf(_selected.GetValue(__instance)) == token) Seen(token);
                }
                catch (Exception e)
                {
                    _padToken = null;
                    Plugin.Log.LogError($"New recipes (crafting list): {e}");
                }
            }

            /// <summary>
            /// Both the stick and the d-pad count, in either direction.
            /// </summary>
            private static bool PadUpDown()
                => ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")
                || ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp");
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static class RecipeDetails
        {
            private static void Postfix(InventoryGui __instance)
            {
                // _detailsBroken is set by the first exception and turns this postfix off for the
                // rest of the session.
                if (_detailsBroken || !Enabled.Value) return;
                try
                {
                    TMP_Text text = __instance.m_recipeDecription;
                    if (text == null || !text.enabled || !BindRows()) return;
                    string token = TokenOf(_selected.GetValue(__instance));
                    // IsFresh keeps the heading on a recipe seen this session, so selecting it
                    // does not make the line disappear.
                    if (token != null && IsFresh(token))
                        text.text = WithLine("$msg_newrecipe", "New crafting recipe", text.text);
                }
                catch (Exception e)
                {
                    _detailsBroken = true;
                    Plugin.Log.LogError($"New recipes (recipe details): {e}");
                }
            }
        }

        private static void MarkRow(GameObject element, string token)
        {
            // At most one mark per row element. The element owns the mark, so the mark goes when
            // the list rebuilds the row.
            if (element == null || element.GetComponent<RowMark>() != null) return;
            RowMark mark = element.AddComponent<RowMark>();
            mark.Token = token;
            Image wash = HudKit.NewImage("CyroTec_New_wash", element.transform, Color.white);
            wash.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            wash.sprite = WashSprite();
            RectTransform wrt = wash.rectTransform;
            HudKit.Stretch(wrt);
            // The wash is inset 2 units on every side of the row.
            wrt.offsetMin = new Vector2(2, 2);
            wrt.offsetMax = new Vector2(-2, -2);
            // Just above the row's background, so the icon and the text stay on top of it.
            Transform bkg = element.transform.Find("bkg");
            // If the row has no "bkg" child, the wash goes first, behind everything.
            wash.transform.SetSiblingIndex(bkg != null ? bkg.GetSiblingIndex() + 1 : 0);
            mark.Wash = wash.gameObject;
            Transform icon = element.transform.Find("icon");
            // A 16-unit dot at the top-left of the row's icon, 3 units in from each edge. It falls
            // back to the row itself when there is no icon.
            mark.Dot = NewDot(icon != null ? icon : element.transform, 16f,
                new Vector2(0, 1), new Vector2(3, -3)).gameObject;
        }

        private static void SeenSelected(InventoryGui gui)
        {
            try
            {
                // When the selection is an upgrade, TokenOf returns null and Mark ignores it.
                if (Enabled.Value && BindRows()) Seen(TokenOf(_selected.GetValue(gui)));
            }
            catch (Exception e) { Plugin.Log.LogError($"New recipes (crafting list): {e}"); }
        }

        // The recipe's token when the pair is a new craft rather than an upgrade of an item in hand.
        private static string TokenOf(object pair)
            => pair != null && _pItem.GetValue(pair) == null && _pRecipe.GetValue(pair) is Recipe recipe && recipe.m_item != null
                ? recipe.m_item.m_itemData?.m_shared?.m_name : null;

        private static void Seen(string token)
        {
            // A successful mark refreshes all rows with a fade, so every row showing the same
            // recipe loses its mark together.
            try { if (Mark(token)) RefreshRows(true); }
            catch (Exception e) { Plugin.Log.LogError($"New recipes: {e}"); }
        }

        // The marks live on the row elements, so they go when the list is rebuilt; the ones still there
        // follow the seen list.
        private static void RefreshRows(bool animate)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && gui.m_recipeListRoot != null)
            foreach (RowMark mark in gui.m_recipeListRoot.GetComponentsInChildren<RowMark>(true))
                mark.Show(IsNew(mark.Token), animate);
            // The crafting tabs are updated after the rows.
            CraftingTabs.RefreshNew(animate);
        }

        // The build menu's private state, bound by name once; if any of it is missing the build menu
        // gets no dots.
        private static bool BindBuild()
        {
            if (_currentTool != null) return true;
            if (_buildBroken) return false;
            try
            {
                // FieldRefAccess throws when a field is missing, so one absent field stops the
                // whole bind through the catch below.
                _pieceButtons = AccessTools.FieldRefAccess<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons");
                _tagButtons = AccessTools.FieldRefAccess<BuildUi, List<BuildUiTagButton>>("m_tagButtons");
                _allTagsButton = AccessTools.FieldRefAccess<BuildUi, BuildUiTagButton>("m_showAllTagsButton");
                _tabButtons = AccessTools.FieldRefAccess<BuildUi, List<Button>>("m_tabButtons");
                _pieceLists = AccessTools.FieldRefAccess<BuildUi, List<IPieceList>>("m_pieceLists");
                _currentList = AccessTools.FieldRefAccess<BuildUi, int>("m_currentPieceList");
                _hovered = AccessTools.FieldRefAccess<BuildUi, BuildUiPieceButton>("m_currentHoveredPieceButton");
                _favoriteStar = AccessTools.FieldRefAccess<BuildUiPieceButton, Image>("m_favoriteStar");
                _currentTool = AccessTools.FieldRefAccess<BuildUi, PieceTable>("m_currentBuildTool");
                return true;
            }
            catch (Exception e)
            {
                _buildBroken = true;
                // Cleared so that a field bound before the failure cannot make the success check
                // pass later.
                _currentTool = null;
                Plugin.Log.LogWarning($"New recipes: the build menu changed in a game update; no dots there ({e.Message}).");
                return false;
            }
        }

        [HarmonyPatch(typeof(BuildUiPieceButton), "Setup")]
        private static class PieceSetup
        {
            private static void Postfix(BuildUiPieceButton __instance)
            {
                // No fade, because setup can reuse a button that was showing another piece.
                try { PieceDot(__instance, IsNew(__instance.Piece), false); }
                catch (Exception e) { Plugin.Log.LogError($"New recipes (build menu): {e}"); }
            }
        }

        // The menu picks a piece by itself when it opens; that is not the player looking at it.
        [HarmonyPatch]
        private static class AutoSelect
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // OpenBuildMenu is always patched. The other method is patched only where it
                // exists.
                yield return AccessTools.Method(typeof(BuildUi), "OpenBuildMenu");
                MethodInfo first = AccessTools.Method(typeof(BuildUi), "SelectFirstAvailableButton");
                if (first != null) yield return first;
            }

            private static void Prefix()
            {
                // A counter, not a flag, so overlapping entries each undo only their own raise.
                // Clearing the candidate stops an earlier hover from finishing during the
                // auto-pick.
                _auto++;
                _candidate = null;
            }

            /// <summary>
            /// The finalizer runs even when the method throws, so the counter can never stay
            /// raised. The exception is passed on unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                if (_auto > 0) _auto--;
                return __exception;
            }
        }

        // A gamepad moving onto a piece counts as a look without any pointer travel.
        [HarmonyPatch(typeof(BuildUi), "OnNavigatedToPieceButton")]
        private static class Navigated
        {
            /// <summary>
            /// Raised around the game's navigation call, so the hover it triggers counts as moved
            /// even with no pointer travel.
            /// </summary>
            private static void Prefix() => _navigating++;

            private static Exception Finalizer(Exception __exception)
            {
                if (_navigating > 0) _navigating--;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(BuildUi), "OnHoverPiece")]
        private static class Hovered
        {
            private static void Postfix(BuildUiPieceButton button)
            {
                try
                {
                    // Hovers during auto-selection, empty hovers and pieces that are not new all
                    // reset the candidate, so nothing counts down for them.
                    if (_auto > 0 || button == null || !IsNew(button.Piece))
                    {
                        _candidate = null;
                        return;
                    }
                    bool moved = _navigating > 0 || PointerTravel() > 0f;
                    // The same button still showing the same piece keeps its original timer. Only
                    // a timer still waiting for travel starts here, on a moving frame.
                    if (button == _candidate && button.Piece == _candidatePiece)
                    {
                        if (_candidateSince < 0f && moved) _candidateSince = Time.unscaledTime;
                        return;
                    }
                    _candidate = button;
                    _candidatePiece = button.Piece;
                    // -1 means the pointer has not moved yet. The dwell then starts only after
                    // Resting has added up enough travel.
                    _candidateSince = moved ? Time.unscaledTime : -1f;
                    _candidateMoved = 0f;
                }
                catch (Exception e)
                {
                    _candidate = null;
                    Plugin.Log.LogError($"New recipes (build menu): {e}");
                }
            }
        }

        [HarmonyPatch(typeof(BuildUi), "OnSelectPiece")]
        private static class Chosen
        {
            private static void Postfix(BuildUi __instance, Piece piece)
            {
                try
                {
                    // The candidate is dropped because selection settles the piece on its own.
                    _candidate = null;
                    // The refresh is not animated, so the selection shows its final state at once.
                    if (IsNew(piece) && Mark(piece.m_name)) RefreshBuild(__instance, false);
                }
                catch (Exception e) { Plugin.Log.LogError($"New recipes (build menu): {e}"); }
            }
        }

        // The hovered piece is marked seen once the pointer has rested on it for the dwell.
        [HarmonyPatch(typeof(BuildUi), "Update")]
        private static class Resting
        {
            private static void Postfix(BuildUi __instance)
            {
                if (_candidate == null) return;
                try
                {
                    // The candidate is dropped when its button is hidden, when the hover has moved
                    // to another button, or when the button now shows a different piece.
                    if (!BindBuild() || !_candidate.isActiveAndEnabled || _hovered.Invoke(__instance) != _candidate
                        || _candidate.Piece != _candidatePiece)
                    {
                        _candidate = null;
                        return;
                    }
                    if (_candidateSince < 0f)
                    {
                        _candidateMoved += PointerTravel();
                        // Example: travel of 2, 3 and then 2 units over three frames reaches 7,
                        // which passes the 6-unit threshold, so the dwell starts on the third
                        // frame.
                        if (_candidateMoved >= Nudge) _candidateSince = Time.unscaledTime;
                        return;
                    }
                    if (Time.unscaledTime - _candidateSince < Dwell) return;
                    Piece piece = _candidatePiece;
                    _candidate = null;
                    // IsNew is checked again in case the piece was marked by another route while
                    // the pointer rested. The refresh then fades the dot out.
                    if (IsNew(piece) && Mark(piece.m_name)) RefreshBuild(__instance, true);
                }
                catch (Exception e)
                {
                    _candidate = null;
                    Plugin.Log.LogError($"New recipes (build menu): {e}");
                }
            }
        }

        [HarmonyPatch(typeof(BuildUi), "UpdateTagButtons")]
        private static class TagsBuilt
        {
            private static void Postfix(BuildUi __instance)
            {
                // Runs after the game rebuilds its tag buttons, which is when their dots need
                // setting again.
                try { RefreshTags(__instance, false); }
                catch (Exception e) { Plugin.Log.LogError($"New recipes (build menu): {e}"); }
            }
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static class PieceDetails
        {
            private static void Postfix(Hud __instance, Piece piece)
            {
                if (piece == null || _pieceDetailsBroken || !Enabled.Value) return;
                try
                {
                    TMP_Text text = __instance.m_pieceDescription;
                    // The heading appears only while piece selection is visible. Repair and
                    // removal pieces never get one, matching IsNew.
                    if (text == null || !Hud.IsPieceSelectionVisible() || piece.m_repairPiece || piece.m_removePiece
                        || !IsFresh(piece.m_name)) return;
                    // Pieces in the food, mead and feast categories are headed as a dish. Every
                    // other piece is headed as a build piece.
                    bool dish = piece.m_category == Piece.PieceCategory.Food || piece.m_category == Piece.PieceCategory.Meads
                        || piece.m_category == Piece.PieceCategory.Feasts;
                    text.text = dish ? WithLine("$msg_newdish", "New dish", text.text)
                        : WithLine("$msg_newpiece", "New build piece", text.text);
                }
                catch (Exception e)
                {
                    _pieceDetailsBroken = true;
                    Plugin.Log.LogError($"New recipes (piece details): {e}");
                }
            }
        }

        private static void RefreshBuild(BuildUi ui, bool animate)
        {
            if (!BindBuild()) return;
            // Every piece button is updated, not only the one just marked, because the same piece
            // may appear on more than one button.
            foreach (BuildUiPieceButton button in _pieceButtons.Invoke(ui))
                if (button != null) PieceDot(button, IsNew(button.Piece), animate);
            RefreshTags(ui, animate);
        }

        private static readonly List<Piece> _temp = new List<Piece>();
        private static PieceTable _scratch;

        // A tab gets a dot when its list holds a new piece, and the tags of the current list likewise.
        private static void RefreshTags(BuildUi ui, bool animate)
        {
            if (!BindBuild()) return;
            PieceTable tool = _currentTool.Invoke(ui);
            List<IPieceList> lists = _pieceLists.Invoke(ui);
            // When the setting is off, fresh stays null, so every tab and tag dot below is
            // switched off.
            PieceTable fresh = tool != null && Enabled.Value ? NewPieces(tool) : null;
            try
            {
                // With no new pieces at all, each Holds query is skipped and every dot is turned
                // off.
                bool any = fresh != null && fresh.m_availablePieces.Count > 0;
                List<Button> tabButtons = _tabButtons.Invoke(ui);
                for (int i = 0; i < tabButtons.Count; i++)
                    if (tabButtons[i] != null)
                        CornerDot(tabButtons[i].transform, any && i < lists.Count && Holds(lists[i], -1, fresh),
                            animate, 14f, new Vector2(1, 1), new Vector2(-9, -9));

                int current = _currentList.Invoke(ui);
                // Tags only look at the list currently shown. With no current list, every tag dot
                // turns off.
                IPieceList list = any && current >= 0 && current < lists.Count ? lists[current] : null;
                BuildUiTagButton all = _allTagsButton.Invoke(ui);
                if (all != null)
                    CornerDot(all.transform, list != null && Holds(list, -1, fresh), animate,
                        14f, new Vector2(1, 0.5f), new Vector2(-12, 0));
                foreach (BuildUiTagButton tag in _tagButtons.Invoke(ui))
                    if (tag != null)
                        CornerDot(tag.transform, list != null && Holds(list, tag.m_tagId, fresh), animate,
                            14f, new Vector2(1, 0.5f), new Vector2(-12, 0));
            }
            finally
            {
                // Emptied afterwards, so the shared scratch table never holds on to pieces between
                // refreshes.
                if (fresh != null) fresh.m_availablePieces.Clear();
            }
        }

        // A scratch table holding only the fresh pieces among the tool's own list, so filtering by tag
        // can ask which tags the fresh ones carry.
        private static PieceTable NewPieces(PieceTable tool)
        {
            // The scratch table is made once. Its GameObject is inactive, hidden and not saved,
            // and it survives scene loads. Because the object is inactive, Unity does not run the
            // component's Awake.
            if (_scratch == null)
            {
                GameObject obj = new GameObject("CyroTec_NewPieces");
                obj.SetActive(false);
                obj.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(obj);
                _scratch = obj.AddComponent<PieceTable>();
            }
            // Refilled from the tool's current list on every call, because the table is shared.
            _scratch.m_availablePieces.Clear();
            foreach (Piece piece in tool.m_availablePieces) if (IsNew(piece)) _scratch.m_availablePieces.Add(piece);
            return _scratch;
        }

        private static bool Holds(IPieceList list, int tagId, PieceTable fresh)
        {
            _temp.Clear();
            try
            {
                // The list fills _temp with the pieces of the scratch table that carry the tag.
                // Each one is then tested for newness again.
                list.GetAvailablePiecesWithTag(tagId, fresh, _temp);
                foreach (Piece piece in _temp) if (IsNew(piece)) return true;
                return false;
            }
            finally
            {
                // Cleared in finally, so the shared buffer is empty even if the game's query
                // throws.
                _temp.Clear();
            }
        }

        // Set again each time a button is set up, because the game reuses the buttons for other pieces.
        private static void PieceDot(BuildUiPieceButton button, bool on, bool animate)
        {
            Transform dot = button.transform.Find(DotName);
            if (dot == null)
            {
                // No dot is created for a button that does not need one.
                if (!on) return;
                // Top corner across from the game's own favourite star, so the two never cover each
                // other.
                float side = 0f;
                Image star = BindBuild() ? _favoriteStar.Invoke(button) : null;
                RectTransform box = (RectTransform)button.transform;
                // The centre of the star is moved into the button's local space. A star left of
                // the button's centre puts the dot at the top-right, anchor (1,1), offset (-8,-8).
                // Otherwise the dot goes top-left at (8,-8).
                if (star != null && box.InverseTransformPoint(star.rectTransform
                    .TransformPoint(star.rectTransform.rect.center)).x < box.rect.center.x) side = 1f;
                dot = NewDot(button.transform, 18f, new Vector2(side, 1), new Vector2(side > 0 ? -8 : 8, -8)).transform;
            }
            // Moved to last again each time it is shown, so children added to the reused button
            // later do not cover it.
            if (on) dot.SetAsLastSibling();
            SetMark(dot.gameObject, on, animate);
        }

        // A dot over a corner of a tab or tag button.
        private static void CornerDot(Transform parent, bool on, bool animate, float size, Vector2 anchor, Vector2 offset)
        {
            // Tabs and tags reuse the single dot found by name, the same way piece buttons do.
            Transform dot = parent.Find(DotName);
            if (dot == null)
            {
                if (!on) return;
                dot = NewDot(parent, size, anchor, offset).transform;
            }
            if (on) dot.SetAsLastSibling();
            SetMark(dot.gameObject, on, animate);
        }

        // A soft gold dot with a dark rim and a faint glow, drawn once.
        private static Sprite DotSprite()
        {
            if (_dot != null) return _dot;
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            Color32[] pixels = new Color32[32 * 32];
            Color warm = new Color(1f, 0.82f, 0.35f), bright = new Color(1f, 0.95f, 0.72f);
            Color edge = new Color(0.12f, 0.07f, 0.02f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f));
                    // A faint warm glow, 0.45 alpha from the centre out to radius 9.5, then fading
                    // as a square to nothing at 15.5. For example, at d = 12.5 the value is 0.45 ×
                    // 0.5², which is about 0.11.
                    float glow = d < 15.5f ? 0.45f * Mathf.Pow(1f - Mathf.Clamp01((d - 9.5f) / 6f), 2f) : 0f;
                    Color p = new Color(warm.r, warm.g, warm.b, glow);
                    // A dark rim, fully covering out to radius 9 and blending to nothing by 10,
                    // which gives a one-pixel soft edge.
                    p = Over(p, new Color(edge.r, edge.g, edge.b, 0.9f), Mathf.Clamp01(10f - d));
                    Color gem = Color.Lerp(bright, warm, Mathf.Clamp01(d / 7.5f));
                    // The gold centre covers out to radius 7 and softens to nothing by 8. It
                    // blends from bright at the middle to warm at 7.5.
                    p = Over(p, gem, Mathf.Clamp01(8f - d));
                    pixels[y * 32 + x] = p;
                }
            texture.SetPixels32(pixels);
            // Apply drops the CPU copy of the pixels, leaving the texture no longer readable.
            // Nothing reads it back.
            texture.Apply(false, true);
            _dot = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            return _dot;
        }

        // A colour over another, both straight alpha, composited in premultiplied form.
        private static Color Over(Color under, Color top, float cover)
        {
            // Standard over compositing. For example, an under alpha of 0.45 with a top alpha of
            // 0.9 at full cover gives outA = 0.9 + 0.45 × 0.1 = 0.945.
            float a = top.a * cover, outA = a + under.a * (1f - a);
            // Two fully transparent inputs return transparent black, which avoids dividing by
            // zero.
            if (outA <= 0f) return new Color(0f, 0f, 0f, 0f);
            Vector4 rgb = ((Vector4)top * a + (Vector4)under * under.a * (1f - a)) / outA;
            return new Color(rgb.x, rgb.y, rgb.z, outA);
        }

        // A gold wash behind a new recipe's row, fading out from left to right.
        private static Sprite WashSprite()
        {
            if (_wash != null) return _wash;
            const int n = 64;
            Texture2D texture = new Texture2D(n, 1, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] pixels = new Color32[n];
            for (int x = 0; x < n; x++)
                pixels[x] = new Color(1f, 0.8f, 0.35f, 0.24f * Mathf.Pow(1f - (float)x / (n - 1), 1.5f));
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            _wash = Sprite.Create(texture, new Rect(0, 0, n, 1), new Vector2(0.5f, 0.5f), 100f);
            return _wash;
        }

        // Fades a mark out over a moment, swelling it as it goes when asked to, and then hides it.
        private sealed class Vanish : MonoBehaviour
        {
            private const float Length = 0.3f;
            private Graphic _graphic;
            private bool _swell;
            private bool _hideNext;
            private float _alpha = 1f;
            private float _since = -1f;

            /// <summary>
            /// _since is -1 whenever no fade is running. _hideNext covers a fade that was cut off.
            /// </summary>
            internal bool Playing => _since >= 0f;

            internal void Play(bool swell)
            {
                if (_graphic == null) _graphic = GetComponent<Graphic>();
                // A mark with no Graphic cannot fade, so it is hidden at once.
                if (_graphic == null)
                {
                    gameObject.SetActive(false);
                    return;
                }
                // The starting opacity is recorded only when no fade or pending hide has already
                // changed it, so a restart never records a half-faded alpha.
                if (!Playing && !_hideNext) _alpha = _graphic.color.a;
                _swell = swell;
                _hideNext = false;
                _since = Time.unscaledTime;
            }

            internal void Stop()
            {
                // Alpha and scale are restored only when a fade changed them.
                if (Playing || _hideNext)
                {
                    SetAlpha(_alpha);
                    transform.localScale = Vector3.one;
                }
                _since = -1f;
                _hideNext = false;
            }

            private void Update()
            {
                if (_hideNext)
                {
                    Stop();
                    gameObject.SetActive(false);
                    return;
                }
                if (!Playing) return;
                float t = (Time.unscaledTime - _since) / Length;
                if (t >= 1f)
                {
                    Stop();
                    gameObject.SetActive(false);
                    return;
                }
                float left = 1f - t;
                // Alpha falls off as a square and the dot grows to 1.5 times its size. For
                // example, at t = 0.5 the alpha is a quarter of the original and the scale is
                // 1.25.
                SetAlpha(_alpha * left * left);
                if (_swell) transform.localScale = Vector3.one * (1f + 0.5f * t);
            }

            // Cut off half way, for instance by its panel closing: it stays invisible and is hidden for
            // good the next frame it is active.
            private void OnDisable()
            {
                if (!Playing) return;
                _since = -1f;
                _hideNext = true;
                // It is left invisible, so reactivating the panel does not flash the mark before
                // Update hides it.
                SetAlpha(0f);
                transform.localScale = Vector3.one;
            }

            private void SetAlpha(float a)
            {
                // A mark without a Graphic has nothing to fade.
                if (_graphic == null) return;
                Color color = _graphic.color;
                color.a = a;
                _graphic.color = color;
            }
        }

        // Sits on a marked recipe row; resting the pointer on the row for the dwell marks the recipe seen.
        private sealed class RowMark : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public string Token;
            public GameObject Dot;
            public GameObject Wash;
            private bool _over;
            private float _moved;
            private float _since = -1f;

            public void OnPointerEnter(PointerEventData data)
            {
                _over = true;
                _moved = 0f;
                // If the pointer moved on the frame it entered, the dwell starts at once.
                // Otherwise it waits, as in Update, for 6 units of travel.
                _since = PointerTravel() > 0f ? Time.unscaledTime : -1f;
            }

            public void OnPointerExit(PointerEventData data) => _over = false;

            /// <summary>
            /// Clears the hover, so a row that is hidden or rebuilt never fires a look later.
            /// </summary>
            private void OnDisable() => _over = false;

            private void Update()
            {
                if (!_over) return;
                if (_since < 0f)
                {
                    _moved += PointerTravel();
                    if (_moved >= Nudge) _since = Time.unscaledTime;
                    return;
                }
                if (Time.unscaledTime - _since < Dwell) return;
                // Cleared before Seen, so one entry gives at most one mark. Seen then refreshes
                // every row.
                _over = false;
                Seen(Token);
            }

            internal void Show(bool on, bool animate)
            {
                SetMark(Dot, on, animate);
                // The wash fades without swelling. Only the dot grows as it goes.
                SetMark(Wash, on, animate, false);
            }
        }
    }
}
