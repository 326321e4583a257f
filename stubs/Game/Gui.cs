// Plain stand-in of the game's classes: the HUD, the inventory and crafting screen, the map, the
// pause menu, the build menu, messages and text input. Each builds its own children in Awake,
// as its prefab would hold them, and its per-frame methods call, in plain form, the ones the
// game calls from them, so that the mod's patches run as they do in the game.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Builders for the stand-in's own UI objects.</summary>
public static class GuiParts
{
    /// <summary>A UI object that fills its parent.</summary>
    public static GameObject Rect(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        if (parent != null) go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return go;
    }

    public static TMP_Text Text(string name, Transform parent, string text = "")
    {
        var t = Rect(name, parent, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        t.text = text;
        t.fontSize = 18f;
        return t;
    }

    public static Image Image(string name, Transform parent) => Rect(name, parent, typeof(Image)).GetComponent<Image>();

    public static Button Button(string name, Transform parent, string label)
    {
        var go = Rect(name, parent, typeof(Image), typeof(Button));
        Text("Text", go.transform, label);
        return go.GetComponent<Button>();
    }

    public static void Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        rt.anchorMin = rt.anchorMax = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_value = 1f, m_maxValue = 1f;
    public float m_width = 200f;

    private void Awake()
    {
        m_bar = GuiParts.Image("bar", transform).rectTransform;
        m_bar.pivot = new Vector2(0f, 0.5f);
    }

    public void SetValue(float value) { m_value = value; Resize(); }
    public void SetMaxValue(float value) { m_maxValue = value; Resize(); }
    private void Resize() { if (m_bar != null) m_bar.sizeDelta = new Vector2(m_width * Mathf.Clamp01(m_maxValue > 0 ? m_value / m_maxValue : 0f), 16f); }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool s_userHidden;

    public GameObject m_rootObject;
    public TMP_Text m_healthText;
    public RectTransform m_healthPanel;
    public RectTransform m_healthBarRoot;
    public GuiBar m_healthBarFast;
    public RectTransform m_staminaBar2Root;
    public GuiBar m_staminaBar2Slow;
    public RectTransform m_eitrBarRoot;
    public GuiBar m_eitrBarSlow;
    public RectTransform m_adrenalineBarRoot;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;
    public int m_effectsPerRow = 7;
    public List<RectTransform> m_statusEffects = new();
    public GameObject m_buildHud;
    public BuildUi m_buildUi;
    public TMP_Text m_pieceDescription;
    public GameObject m_eventBar;
    public GameObject m_loadingScreen;
    public Piece m_hoveredPiece;

    private void Awake()
    {
        instance = this;
        m_rootObject = GuiParts.Rect("hudroot", transform);
        var root = m_rootObject.transform;
        m_healthPanel = GuiParts.Rect("healthpanel", root).GetComponent<RectTransform>();
        GuiParts.Place(m_healthPanel, new Vector2(0f, 0f), new Vector2(120f, 120f), new Vector2(200f, 200f));
        m_healthBarRoot = GuiParts.Rect("HealthBar", m_healthPanel).GetComponent<RectTransform>();
        GuiParts.Place(m_healthBarRoot, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200f, 16f));
        m_healthBarFast = m_healthBarRoot.gameObject.AddComponent<GuiBar>();
        m_healthText = GuiParts.Text("HealthText", m_healthBarRoot);
        m_staminaBar2Root = GuiParts.Rect("staminapanel", root).GetComponent<RectTransform>();
        GuiParts.Place(m_staminaBar2Root, new Vector2(0.5f, 0f), new Vector2(0f, 160f), new Vector2(200f, 16f));
        m_staminaBar2Slow = GuiParts.Rect("bar_slow", m_staminaBar2Root, typeof(GuiBar)).GetComponent<GuiBar>();
        m_eitrBarRoot = GuiParts.Rect("eitrpanel", root).GetComponent<RectTransform>();
        GuiParts.Place(m_eitrBarRoot, new Vector2(0.5f, 0f), new Vector2(0f, 140f), new Vector2(200f, 16f));
        m_eitrBarSlow = GuiParts.Rect("bar_slow", m_eitrBarRoot, typeof(GuiBar)).GetComponent<GuiBar>();
        m_adrenalineBarRoot = GuiParts.Rect("adrenaline", root).GetComponent<RectTransform>();
        // The list's origin is its top-right corner, below the minimap; icons run left from it.
        m_statusEffectListRoot = GuiParts.Rect("StatusEffects", root).GetComponent<RectTransform>();
        GuiParts.Place(m_statusEffectListRoot, new Vector2(1f, 1f), new Vector2(-240f, -20f), Vector2.zero);
        m_statusEffectListRoot.pivot = new Vector2(1f, 1f);
        m_statusEffectTemplate = GuiParts.Rect("SEElement", m_statusEffectListRoot, typeof(Image)).GetComponent<RectTransform>();
        GuiParts.Place(m_statusEffectTemplate, new Vector2(1f, 1f), Vector2.zero, new Vector2(50f, 50f));
        m_statusEffectTemplate.pivot = new Vector2(1f, 1f);
        GuiParts.Image("Icon", m_statusEffectTemplate);
        GuiParts.Text("Name", m_statusEffectTemplate);
        GuiParts.Text("TimeText", m_statusEffectTemplate);
        m_statusEffectTemplate.gameObject.SetActive(false);
        m_buildHud = GuiParts.Rect("BuildHud", root).gameObject;
        var info = GuiParts.Rect("SelectedInfo", m_buildHud.transform).GetComponent<RectTransform>();
        GuiParts.Place(info, new Vector2(0.5f, 0f), new Vector2(0f, 120f), new Vector2(400f, 80f));
        m_pieceDescription = GuiParts.Text("PieceDescription", info);
        m_buildUi = GuiParts.Rect("BuildUi", m_buildHud.transform, typeof(BuildUi)).GetComponent<BuildUi>();
        m_buildHud.SetActive(false);
        m_eventBar = GuiParts.Rect("EventBar", root).gameObject;
        m_eventBar.SetActive(false);
        m_loadingScreen = GuiParts.Rect("LoadingScreen", transform).gameObject;
        m_loadingScreen.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() => s_userHidden;
    /// <summary>
    /// Always false in this stub, while the game reports here whether its radial menu is open.
    /// </summary>
    public static bool InRadial() => false;
    public static bool InBuildUi() => instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeInHierarchy && instance.m_buildHud.activeSelf;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.m_selectionVisible;

    public void Update()
    {
        var player = Player.m_localPlayer;
        float dt = Time.deltaTime;
        m_rootObject.SetActive(!s_userHidden && player != null);
        if (player == null) return;
        UpdateHealth(player);
        UpdateStamina(player, dt);
        UpdateEitr(player, dt);
        var effects = new List<StatusEffect>();
        player.GetSEMan().GetHUDStatusEffects(effects);
        UpdateStatusEffects(effects);
        UpdateBuild(player, false);
    }

    public void UpdateHealth(Player player)
    {
        m_healthBarFast.SetMaxValue(player.GetMaxHealth());
        m_healthBarFast.SetValue(player.GetHealth());
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
    }

    public void UpdateStamina(Player player, float dt)
    {
        m_staminaBar2Slow.SetMaxValue(player.GetMaxStamina());
        m_staminaBar2Slow.SetValue(player.GetStamina());
    }

    public void UpdateEitr(Player player, float dt)
    {
        m_eitrBarRoot.gameObject.SetActive(player.GetMaxEitr() > 0f);
        m_eitrBarSlow.SetMaxValue(player.GetMaxEitr());
        m_eitrBarSlow.SetValue(player.GetEitr());
    }

    /// <summary>One icon a status effect, laid in rows of m_effectsPerRow from the right, as the game lays them.</summary>
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[^1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            var icon = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            icon.gameObject.SetActive(true);
            m_statusEffects.Add(icon);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            var se = statusEffects[i];
            var rt = m_statusEffects[i];
            rt.anchoredPosition = new Vector2(-4f - i % m_effectsPerRow * m_statusEffectSpacing, -(i / m_effectsPerRow) * m_statusEffectSpacing);
            rt.Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            rt.Find("Name").GetComponent<TMP_Text>().text = Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name;
            rt.Find("TimeText").GetComponent<TMP_Text>().text = se.GetIconText();
        }
    }

    public void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        bool build = player.InPlaceMode();
        m_buildHud.SetActive(build);
        if (!build) return;
        var piece = player.GetSelectedPiece();
        if (piece != m_hoveredPiece || forceUpdateAllBuildStatuses) { m_hoveredPiece = piece; SetupPieceInfo(piece); }
    }

    public void SetupPieceInfo(Piece piece)
    {
        m_pieceDescription.text = piece == null ? "" : Localization.instance != null ? Localization.instance.Localize(piece.m_description) : piece.m_description;
    }
}

/// <summary>Texts that float over the world for a while: each a text object under this one.</summary>
public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public float m_timer;
        public TMP_Text m_textField;
        public TextType m_type;
    }

    public static DamageText instance;
    public float m_textDuration = 1.5f;
    public List<WorldTextInstance> m_worldTexts = new();

    private void Awake() => instance = this;

    /// <summary>
    /// Only ages each text and removes it once m_textDuration has passed; the game also moves each
    /// text to its world position on screen and fades it while it lives.
    /// </summary>
    public void LateUpdate()
    {
        foreach (var t in m_worldTexts.ToArray())
        {
            t.m_timer += Time.deltaTime;
            if (t.m_timer < m_textDuration) continue;
            Destroy(t.m_gui);
            m_worldTexts.Remove(t);
        }
    }

    /// <summary>
    /// The distance and mySelf arguments go unused in this stub, which always adds the text. The
    /// game skips texts farther away than its maximum text distance and picks colours by type and
    /// by whether the local player is involved.
    /// </summary>
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        var field = GuiParts.Text("WorldText", transform, text);
        field.color = type == TextType.Bonus ? new Color(1f, 0.9f, 0.5f) : Color.white;
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_gui = field.gameObject, m_textField = field, m_type = type });
    }
}

public class UITooltip : MonoBehaviour
{
    public static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";
    public RectTransform m_anchor;

    /// <summary>
    /// Only stores topic, text and anchor in this stub; fixedPosition is ignored, whereas the game
    /// uses it to place the tooltip.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
    }
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public class UIGamePad : MonoBehaviour
{
    public List<GameObject> m_blockingElements;
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    private void Awake() => instance = this;
}

/// <summary>The skills window: a frame with its title, close button and totals, and a scroll
/// list of skill rows made from the row prefab.</summary>
public class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public TMP_Text m_totalSkillText;
    public Scrollbar m_scrollbar;

    private void Awake()
    {
        var frame = GuiParts.Rect("SkillsFrame", transform).transform;
        GuiParts.Image("bkg", frame);
        GuiParts.Text("topic", frame, "$skills_title");
        GuiParts.Button("Closebutton", frame, "X");
        GuiParts.Text("totalskills_topic", frame, "$skills_total");
        m_totalSkillText = GuiParts.Text("totalskills", frame);
        var skills = GuiParts.Rect("Skills", frame).transform;
        m_listRoot = GuiParts.Rect("SkillList", skills, typeof(ScrollRect)).GetComponent<RectTransform>();
        var scroll = m_listRoot.GetComponent<ScrollRect>();
        scroll.content = m_listRoot;
        m_scrollbar = GuiParts.Rect("Scrollbar", skills, typeof(Scrollbar)).GetComponent<Scrollbar>();
        scroll.verticalScrollbar = m_scrollbar;
        m_elementPrefab = GuiParts.Rect("SkillElement", m_listRoot, typeof(UITooltip)).gameObject;
        GuiParts.Image("bkg", m_elementPrefab.transform);
        GuiParts.Image("icon_bkg", m_elementPrefab.transform);
        GuiParts.Text("name", m_elementPrefab.transform);
        GuiParts.Text("leveltext", m_elementPrefab.transform);
        m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab = GuiParts.Rect("Tooltip", transform).gameObject;
        m_elementPrefab.GetComponent<UITooltip>().m_tooltipPrefab.SetActive(false);
        m_elementPrefab.SetActive(false);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    /// <summary>A recipe in the list, with the row that shows it.</summary>
    public class RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject element, bool canCraft)
        {
            Recipe = recipe; ItemData = itemData; InterfaceElement = element; CanCraft = canCraft;
        }
    }

    public RectTransform m_player;
    public GameObject m_inventoryRoot;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize;
    public GameObject m_recipeElementPrefab;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public Button m_repairButton;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_armor;
    public TMP_Text m_weight;
    public SkillsDialog m_skillsDialog;
    public UIGroupHandler[] m_uiGroups = Array.Empty<UIGroupHandler>();
    public List<RecipeDataPair> m_availableRecipes = new();
    public RecipeDataPair m_selectedRecipe;
    public CraftingStation m_currentCraftingStation;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = GuiParts.Rect("root", transform).gameObject;
        var root = m_inventoryRoot.transform;
        m_player = GuiParts.Rect("Player", root).GetComponent<RectTransform>();
        GuiParts.Place(m_player, new Vector2(0.5f, 0.5f), new Vector2(0f, 150f), new Vector2(600f, 300f));
        m_armor = GuiParts.Text("ac_text", m_player);
        m_weight = GuiParts.Text("weight_text", m_player);
        m_crafting = GuiParts.Rect("Crafting", root).GetComponent<RectTransform>();
        GuiParts.Place(m_crafting, new Vector2(0.5f, 0.5f), new Vector2(0f, -200f), new Vector2(600f, 400f));
        var list = GuiParts.Rect("RecipeList", m_crafting);
        m_recipeListRoot = GuiParts.Rect("Recipes", list.transform).GetComponent<RectTransform>();
        m_recipeListScroll = GuiParts.Rect("scrollbar", list.transform, typeof(Scrollbar)).GetComponent<Scrollbar>();
        m_recipeElementPrefab = GuiParts.Rect("RecipeElement", transform, typeof(Image), typeof(Button)).gameObject;
        GuiParts.Image("icon", m_recipeElementPrefab.transform);
        GuiParts.Text("name", m_recipeElementPrefab.transform);
        GuiParts.Image("selected", m_recipeElementPrefab.transform);
        m_recipeElementPrefab.SetActive(false);
        m_tabCraft = GuiParts.Button("TabCraft", m_crafting, "$inventory_craftbutton");
        m_tabCraft.gameObject.AddComponent<ButtonSfx>();
        m_tabUpgrade = GuiParts.Button("TabUpgrade", m_crafting, "$inventory_upgradebutton");
        m_craftButton = GuiParts.Button("craftButton", m_crafting, "$inventory_craftbutton");
        m_repairButton = GuiParts.Button("RepairButton", m_crafting, "$inventory_repairbutton");
        m_recipeDecription = GuiParts.Text("Description", m_crafting);
        m_skillsDialog = GuiParts.Rect("Skills", root, typeof(SkillsDialog)).GetComponent<SkillsDialog>();
        m_skillsDialog.gameObject.SetActive(false);
        m_recipeListBaseSize = m_recipeListRoot.rect.height;
        m_inventoryRoot.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        m_visible = true;
        m_inventoryRoot.SetActive(true);
        m_currentCraftingStation = player.GetCurrentCraftingStation();
        UpdateCraftingPanel(true);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_inventoryRoot.SetActive(false);
    }

    public void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || !m_visible) return;
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab)) { Hide(); return; }
        UpdateRecipe(player, Time.deltaTime);
        UpdateRecipeGamepadInput();
        m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
        m_armor.text = Mathf.CeilToInt(player.GetBodyArmor()).ToString();
    }

    public void UpdateCraftingPanel(bool focusView = false) => UpdateRecipeList(AvailableRecipes(Player.m_localPlayer));

    private List<Recipe> AvailableRecipes(Player player)
    {
        var station = player?.GetCurrentCraftingStation();
        return ObjectDB.instance == null ? new List<Recipe>() : ObjectDB.instance.m_recipes
            .Where(r => r.m_item != null && player.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)
                && (r.m_craftingStation == null || station != null && r.m_craftingStation.m_name == station.m_name))
            .ToList();
    }

    /// <summary>One row a recipe, in the order given.</summary>
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (var pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        var player = Player.m_localPlayer;
        foreach (var recipe in recipes)
        {
            var element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            element.SetActive(true);
            var rt = (RectTransform)element.transform;
            rt.anchoredPosition = new Vector2(0f, m_availableRecipes.Count * -m_recipeListSpace);
            element.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance != null
                ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : recipe.m_item.m_itemData.m_shared.m_name;
            element.transform.Find("icon").GetComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
            bool canCraft = player != null && recipe.m_resources.All(r => r.m_resItem == null
                || player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(1));
            // A new craft: no item in hand to upgrade.
            var pair = new RecipeDataPair(recipe, null, element, canCraft);
            element.GetComponent<Button>().onClick.AddListener(() => { m_selectedRecipe = pair; OnSelectedRecipe(element); });
            m_availableRecipes.Add(pair);
        }
        if (m_selectedRecipe == null && m_availableRecipes.Count > 0) m_selectedRecipe = m_availableRecipes[0];
    }

    /// <summary>
    /// These five methods have empty bodies in this stub, so choosing a group or recipe, pressing
    /// craft, per-frame recipe updates and gamepad recipe input do nothing. In the game they drive
    /// the recipe panel, the crafting and the gamepad navigation.
    /// </summary>
    public void SetActiveGroup(UIGroupHandler group, bool playSound) { }
    public void OnSelectedRecipe(GameObject button) { }
    public void OnCraftPressed() { }
    public void UpdateRecipe(Player player, float dt) { }
    public void UpdateRecipeGamepadInput() { }

    public bool CanRepair(ItemDrop.ItemData item)
    {
        var station = Player.m_localPlayer?.GetCurrentCraftingStation();
        if (station == null || !item.m_shared.m_canBeReparied) return false;
        var recipe = ObjectDB.instance?.GetRecipe(item);
        return recipe != null && (recipe.m_craftingStation == null && recipe.m_repairStation == null
            || recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name
            || recipe.m_repairStation != null && recipe.m_repairStation.m_name == station.m_name);
    }
}

public class Container : MonoBehaviour { }

public class UIGroupHandler : MonoBehaviour
{
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_baseHud;

    private void Awake()
    {
        instance = this;
        m_baseHud = GuiParts.Rect("Hud", transform).gameObject;
        GuiParts.Image("star", GuiParts.Rect("level_2", m_baseHud.transform).transform);
        m_baseHud.SetActive(false);
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3,
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public MapMode m_mode = MapMode.Small;
    public readonly List<PinData> m_pins = new();

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public List<SpriteData> m_icons = new();

    private void Awake()
    {
        instance = this;
        m_smallRoot = GuiParts.Rect("small", transform).gameObject;
        GuiParts.Place(m_smallRoot.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-120f, -120f), new Vector2(200f, 200f));
        m_largeRoot = GuiParts.Rect("large", transform).gameObject;
        m_largeRoot.SetActive(false);
        foreach (PinType type in Enum.GetValues(typeof(PinType)))
            m_icons.Add(new SpriteData { m_name = type, m_icon = Sprite.Create(new Texture2D(16, 16) { name = "pin_" + type }, new Rect(0, 0, 16, 16), Vector2.zero) });
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID,
            m_icon = m_icons.Find(i => i.m_name == type)?.m_icon };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    public GameObject m_menuDialog;
    public Button m_settingsButton;
    public Button m_logoutButton;
    public Button m_continueButton;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_root = GuiParts.Rect("Menu", transform).gameObject;
        m_menuDialog = GuiParts.Rect("MenuRoot", m_root.transform).gameObject;
        m_continueButton = GuiParts.Button("Continue", m_menuDialog.transform, "$menu_continue");
        m_settingsButton = GuiParts.Button("Settings", m_menuDialog.transform, "$menu_settings");
        m_logoutButton = GuiParts.Button("Logout", m_menuDialog.transform, "$menu_logout");
        m_root.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show()
    {
        m_visible = true;
        m_root.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_root.SetActive(false);
    }

    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            if (m_visible) Hide(); else Show();
        }
        if (m_visible) UpdateNavigation();
    }

    /// <summary>
    /// Empty in this stub, so the open menu takes no keyboard or gamepad navigation as the game's
    /// menu does.
    /// </summary>
    public void UpdateNavigation() { }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<(MessageType Type, string Text)> m_shown = new();
    private void Awake() => instance = this;

    /// <summary>
    /// Only records the localized text in this stub; amount, icon and showAmountZero are ignored,
    /// and nothing is drawn. The game shows top-left messages with their icon and amount.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showAmountZero = false) =>
        m_shown.Add((type, Localization.instance != null ? Localization.instance.Localize(text) : text));
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>A list of the build menu: the pieces of a table that carry a tag.</summary>
public interface IPieceList
{
    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, List<Piece> pieces);
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece { get; private set; }
    public Image m_icon;
    public Image m_favoriteStar;

    private void Awake()
    {
        m_icon = GuiParts.Image("icon", transform);
        m_favoriteStar = GuiParts.Image("star", transform);
    }

    public void Setup(Piece piece)
    {
        Piece = piece;
        m_icon.sprite = piece != null ? piece.m_icon : null;
    }
}

public class BuildUiTagButton : MonoBehaviour
{
    public int m_tagId;
    public TMP_Text m_text;
    private void Awake() => m_text = GuiParts.Text("text", transform);
}

/// <summary>The build menu: a button a piece of the selected category.</summary>
public class BuildUi : MonoBehaviour
{
    public List<BuildUiPieceButton> m_pieceButtons = new();
    public List<BuildUiTagButton> m_tagButtons = new();
    public BuildUiTagButton m_showAllTagsButton;
    public List<Button> m_tabButtons = new();
    public List<IPieceList> m_pieceLists = new();
    public int m_currentPieceList;
    public BuildUiPieceButton m_currentHoveredPieceButton;
    public PieceTable m_currentBuildTool;
    public bool m_selectionVisible;

    /// <summary>A tab's list: the tool's pieces of one category.</summary>
    private sealed class CategoryList : IPieceList
    {
        public Piece.PieceCategory Category;

        public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, List<Piece> pieces)
        {
            foreach (var p in pieceTable.m_availablePieces)
                if (p.m_category == Category) pieces.Add(p);
        }
    }

    public void Update()
    {
        var tool = Player.m_localPlayer?.GetBuildTool();
        if (tool != m_currentBuildTool) { m_currentBuildTool = tool; m_selectionVisible = false; }
        UpdateTagButtons();
    }

    /// <summary>Opens the piece selection: a tab a category of the tool's pieces, a button a
    /// piece of the current tab.</summary>
    public void OpenBuildMenu()
    {
        m_selectionVisible = true;
        foreach (Transform child in transform) Destroy(child.gameObject);
        m_pieceLists.Clear();
        m_tabButtons.Clear();
        m_pieceButtons.Clear();
        var tool = m_currentBuildTool;
        if (tool == null) return;
        foreach (var category in tool.m_availablePieces.Select(p => p.m_category).Distinct())
        {
            m_pieceLists.Add(new CategoryList { Category = category });
            m_tabButtons.Add(GuiParts.Button("Tab_" + category, transform, category.ToString()));
        }
        m_currentPieceList = Mathf.Clamp(m_currentPieceList, 0, Math.Max(0, m_pieceLists.Count - 1));
        if (m_pieceLists.Count == 0) return;
        var shown = new List<Piece>();
        m_pieceLists[m_currentPieceList].GetAvailablePiecesWithTag(-1, tool, shown);
        foreach (var piece in shown)
        {
            var button = GuiParts.Rect("PieceButton", transform, typeof(BuildUiPieceButton)).GetComponent<BuildUiPieceButton>();
            button.Setup(piece);
            m_pieceButtons.Add(button);
        }
        SelectFirstAvailableButton();
    }
    /// <summary>
    /// SelectFirstAvailableButton and UpdateTagButtons are empty in this stub, so no button gets
    /// selected and the tag buttons never change. The game selects a button and refreshes its tags
    /// here.
    /// </summary>
    public void SelectFirstAvailableButton() { }
    public void UpdateTagButtons() { }

    public void OnHoverPiece(BuildUiPieceButton button) => m_currentHoveredPieceButton = button;

    /// <summary>
    /// Empty in this stub, so choosing a piece does not make it the player's selected piece, as it
    /// does in the game.
    /// </summary>
    public void OnSelectPiece(Piece piece) { }

    public void OnNavigatedToPieceButton(BuildUiPieceButton button) => OnHoverPiece(button);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    private void Awake() => instance = this;
    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    public void LateUpdate() => UpdateMouseCapture();

    public void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public class PlayerController : MonoBehaviour
{
    public Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    public void FixedUpdate()
    {
        if (!TakeInput()) m_character.m_lastInputBlocked = true;
        else m_character.m_lastInputBlocked = false;
    }

    public bool TakeInput() => m_character != null && m_character.TakeInput();
}
