/*
 * Sets up the world that every test in the "Plugin" collection shares, and supplies the helpers
 * those tests call. The static constructor creates a fresh temp folder, loads the plug-in into it
 * and creates a world with a local player. It then runs 60 frames. Reset returns settings, player
 * and screens to a known state between tests. The remaining helpers advance the engine loop by
 * frames, seconds or key presses, find objects by name and build items and status effects.
 * Parallel test runs are disabled because all tests share this one player and scene.
 */
using System;
using System.IO;
using System.Linq;
using CyroTec.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroTec.Tests
{
    /// <summary>The plug-in loaded once for the whole run, as the start loads it, in a world with a
    /// local player, after a second of frames.</summary>
    public sealed class Loaded
    {
        /// <summary>
        /// A new GUID per run keeps config and saved files from earlier runs out of the folder.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cyrotec-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly Plugin Plugin;
        public static readonly Player Me;

        static Loaded()
        {
            Directory.CreateDirectory(Folder);
            Plugin = Host.LoadPlugin(Folder);
            Me = Host.CreateWorld();
            // 60 frames is one second at the 60 frames per second that Seconds assumes.
            EngineLoop.Frames(60);
        }

        /// <summary>Every setting back to its default, the player with nothing, a few frames.</summary>
        public static void Reset()
        {
            foreach (var key in Plugin.Config.Keys.ToList())
                Plugin.Config[key].BoxedValue = Plugin.Config[key].DefaultValue;
            Me.m_inventory.m_inventory.Clear();
            Me.m_foods.Clear();
            Me.m_seman.m_statusEffects.Clear();
            Me.m_ammoItem = Me.m_rightItem = null;
            Me.m_dead = false;
            // 25 base HP and full health give each test the same starting health.
            Me.m_baseHP = 25f;
            Me.SetHealth(Me.GetMaxHealth());
            Input.ReleaseAll();
            // Screens an earlier test left open are shut.
            InventoryGui.instance.Hide();
            Menu.instance.Hide();
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Chat.instance.m_focused = false;
            // Three frames let the HUD catch up with the reset state before the test starts.
            Frames(3);
        }

        public static void Frames(int count) => EngineLoop.Frames(count);

        /// <summary>A key pressed for a frame, with a modifier held, then let go.</summary>
        public static void Key(KeyCode key, KeyCode held = KeyCode.None)
        {
            // The modifier goes down before the key and comes up after it, so the game sees the
            // combination in the pressed frame.
            if (held != KeyCode.None) Input.Press(held);
            Input.Press(key);
            Frames(1);
            Input.Release(key);
            if (held != KeyCode.None) Input.Release(held);
            // A second frame lets the release register before the test reads the result.
            Frames(1);
        }
        /// <summary>
        /// Rounded up to whole frames: 1.5 seconds runs 90 frames and 0.01 seconds runs 1.
        /// </summary>
        public static void Seconds(float seconds) => EngineLoop.Frames(Mathf.CeilToInt(seconds * 60f));

        public static Transform Find(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>(true).First(t => t.name == name);

        public static Transform Find(string parent, string path) => Find(parent).Find(path);
        public static string Text(string parent, string path) => Find(parent, path).GetComponent<TMP_Text>().text;
        public static bool Shown(string name) => Host.Visible(Find(name));

        /// <summary>Text without its rich-text tags.</summary>
        public static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "");

        public static Sprite Icon(string name) => Host.Icon(name);

        public static ItemDrop.ItemData Item(string name, float weight = 1f, int stack = 1,
            ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            var item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared.m_name = name;
            item.m_shared.m_weight = weight;
            item.m_shared.m_itemType = type;
            // A max stack of 100 lets stacks such as the 26 arrows fit in one slot.
            item.m_shared.m_maxStackSize = 100;
            item.m_shared.m_icons = new[] { Icon(name) };
            return item;
        }

        public static T Effect<T>(string name) where T : StatusEffect, new()
        {
            var se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            // For example, "Resting" gets the name "$se_resting".
            se.m_name = "$se_" + name.ToLowerInvariant();
            se.m_icon = Icon(name);
            return se;
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<Loaded> { }
}
