using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyroTec.Example
{
    /// <summary>
    /// The host's part, and no more: as the loader, it points the config at
    /// BepInEx/config/fenrebex.cyrotec.cfg under the working folder and adds Plugin to a new
    /// GameObject; as the game, it builds the HUD, the other screens, a world and a local player.
    /// </summary>
    public static class Host
    {
        public static readonly StringBuilder Log = new();

        /// <summary>Loads the plug-in as the loader does. Its Awake binds the settings, adds the
        /// settings window, applies the patches and loads the translations.</summary>
        public static Plugin LoadPlugin(string workFolder)
        {
            Paths.ConfigPath = Path.Combine(workFolder, "BepInEx", "config");
            ManualLogSource.LogWritten += (_, e) => Log.AppendLine(e.ToString());
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            return loader.AddComponent<Plugin>();
        }

        /// <summary>Builds what a loaded world holds: the game, its screens, and a local player.</summary>
        public static Player CreateWorld()
        {
            var main = new GameObject("_GameMain", typeof(Game), typeof(ZNet), typeof(EnvMan), typeof(AudioMan),
                typeof(ObjectDB), typeof(ZoneSystem), typeof(ZNetScene));
            new GameObject("EventSystem", typeof(EventSystem), typeof(BaseInputModule));
            // The ground: terrain, its top at height 0.
            var ground = new GameObject("Terrain", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
            ground.GetComponent<BoxCollider>().size = new Vector3(400f, 2f, 400f);
            ground.transform.position = new Vector3(0f, -1f, 0f);
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
            camera.transform.position = new Vector3(0f, 2f, -4f);
            // The screen-space canvas and each screen fill the screen.
            var gui = GuiParts.Rect("GUI", null, typeof(Canvas));
            foreach (var type in new[]
                     {
                         typeof(Hud), typeof(InventoryGui), typeof(Minimap), typeof(Menu), typeof(MessageHud), typeof(Chat),
                         typeof(global::Console), typeof(TextInput), typeof(TextViewer), typeof(StoreGui), typeof(DamageText),
                         typeof(EnemyHud), typeof(KeyHints),
                     })
                GuiParts.Rect(type.Name, gui.transform, type);

            var go = new GameObject("Player", typeof(Player), typeof(PlayerController));
            var player = go.GetComponent<Player>();
            player.m_skills.m_skills.AddRange(Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>()
                .Where(t => t != Skills.SkillType.None && t != Skills.SkillType.All)
                .Select(t => new Skills.SkillDef { m_skill = t, m_icon = Icon(t.ToString()) }));
            Player.m_localPlayer = player;
            ObjectDB.instance.m_items.AddRange(Items());
            Game.instance.GetPlayerProfile().LoadPlayerData(player);
            return player;
        }

        /// <summary>Item prefabs of the object database: a mead that gives a buff on use, and arrows.</summary>
        private static GameObject[] Items()
        {
            var buff = ScriptableObject.CreateInstance<SE_Stats>();
            buff.name = "Potion_tasty";
            buff.m_name = "$se_tastymead";
            buff.m_ttl = 600f;
            buff.m_icon = Icon("mead");
            var mead = Prefab("MeadTasty", "$item_mead_tasty", ItemDrop.ItemData.ItemType.Consumable);
            mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = buff;
            var arrow = Prefab("ArrowWood", "$item_arrowwood", ItemDrop.ItemData.ItemType.Ammo);
            arrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_arrows";
            var materials = new[] { "Wood", "Stone", "RoundLog", "FineWood", "Resin", "BronzeNails", "IronNails", "BlackMarble",
                "YggdrasilWood", "Grausten", "Blackwood" }
                .Select(m => Prefab(m, "$item_" + m.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material));
            return new[] { mead, arrow }.Concat(materials).ToArray();
        }

        /// <summary>A sprite of a texture of that name, as the game's icons are.</summary>
        public static Sprite Icon(string name) =>
            Sprite.Create(new Texture2D(32, 32) { name = name }, new Rect(0, 0, 32, 32), Vector2.zero);

        private static GameObject Prefab(string name, string token, ItemDrop.ItemData.ItemType type)
        {
            var go = new GameObject(name, typeof(ItemDrop));
            var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_itemType = type;
            shared.m_icons = new[] { Icon(name) };
            shared.m_maxStackSize = 100;
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            go.SetActive(false);
            return go;
        }

        /// <summary>What the mod put on screen: the objects it created, with their texts, and the
        /// controls its windows drew.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null))
                Describe(root, 0, false, sb);
            foreach (var control in GUI.Controls)
                sb.AppendLine("GUI " + control);
            return sb.ToString();
        }

        /// <summary>Shown: active, and no canvas group above it faded out.</summary>
        public static bool Visible(Transform t) =>
            t.gameObject.activeInHierarchy && t.GetComponentsInParent<CanvasGroup>().All(g => g.alpha > 0f);

        private static void Describe(Transform t, int depth, bool mine, StringBuilder sb)
        {
            mine |= t.name.StartsWith("CyroTec", StringComparison.Ordinal);
            if (mine)
            {
                var text = t.GetComponent<TMP_Text>();
                bool visible = Visible(t);
                sb.Append(' ', depth * 2).Append(t.name).Append(visible ? "" : " (hidden)")
                    .AppendLine(visible && text != null && text.text.Length > 0 && text.color.a > 0f ? ": " + text.text : "");
                if (!visible) return;
            }
            foreach (Transform child in t)
                Describe(child, mine ? depth + 1 : depth, mine, sb);
        }
    }
}
