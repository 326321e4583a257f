/*
 * Checks what loading writes to the plug-in's settings file, and how Plugin.BindAll reads and
 * upgrades older files. The first test compares the section headers in the written file with the
 * sections of the bound keys. Start writes the given text to a randomly named .cfg under the test
 * folder. It binds every feature to that file and returns the ConfigFile with the text as binding
 * left it. In its finally it binds back to the plug-in's own file, so later tests see the usual
 * entries.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using CyroTec.Example;
using CyroTec.Features;
using UnityEngine;
using Xunit;

namespace CyroTec.Tests
{
    [Collection("Plugin")]
    public class StartTests
    {
        [Fact]
        public void LoadingWritesEverySectionThatBindAllBinds()
        {
            var config = Loaded.Plugin.Config;
            Assert.Equal(Path.Combine(Loaded.Folder, "BepInEx", "config", "fenrebex.cyrotec.cfg"), config.ConfigFilePath);
            Assert.Contains("CyroTec 0.17.6 loaded", Host.Log.ToString());
            Assert.Empty(EngineLoop.Exceptions);

            // Multiline makes ^ and $ match per line, so only lines that are a whole [Name] header
            // count.
            var written = Regex.Matches(File.ReadAllText(config.ConfigFilePath), @"^\[(.+)\]$", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Value).ToHashSet();
            var bound = config.Keys.Select(k => k.Section).ToHashSet();
            // The named sections must be among those bound, and every bound section must have a
            // header in the file, with no extra headers.
            Assert.Superset(new[] { "General", "Weight", "Compass", "Buff Reminder", "New Recipes", "Auto Repair" }.ToHashSet(), bound);
            Assert.Equal(bound, written);
        }

        /// <summary>Binds every feature to a settings file of its own text, as a start does, then
        /// binds them back to the plug-in's own file.</summary>
        private static (ConfigFile Config, string Text) Start(string text)
        {
            var path = Path.Combine(Loaded.Folder, Path.GetRandomFileName() + ".cfg");
            File.WriteAllText(path, text);
            var config = new ConfigFile(path, false);
            try
            {
                Plugin.BindAll(config);
                // The file is read after binding, so the text holds the values that binding wrote
                // back.
                return (config, File.ReadAllText(path));
            }
            finally
            {
                Plugin.BindAll(Loaded.Plugin.Config);
            }
        }

        [Fact]
        public void VersionZeroFileGetsBothUpgradeSteps()
        {
            var (config, text) = Start("[General]\nConfigVersion = 0\n\n[Compass]\nOffsetY = 25\n\n[Build Support]\nEnabled = false\n");

            // One upgrade step flips the compass offset's sign, 25 to -25, and the other turns
            // Build Support back on; the version then ends at 2.
            Assert.Equal(-25f, (float)config[new ConfigDefinition("Compass", "OffsetY")].BoxedValue);
            Assert.True((bool)config[new ConfigDefinition("Build Support", "Enabled")].BoxedValue);
            Assert.Equal(2, (int)config[new ConfigDefinition("General", "ConfigVersion")].BoxedValue);
            Assert.Contains("OffsetY = -25", text);
            Assert.Contains("ConfigVersion = 2", text);
        }

        [Fact]
        public void CurrentFileIsReadBackAsItWas()
        {
            var (config, text) = Start("[General]\nConfigVersion = 2\n\n[Compass]\nOffsetY = -30\n\n[Build Support]\nEnabled = false\n\n[Weight]\nBarLength = 150\n");

            // At version 2 no step runs: -30 keeps its sign, and the disabled feature stays off.
            Assert.Equal(-30f, (float)config[new ConfigDefinition("Compass", "OffsetY")].BoxedValue);
            Assert.False((bool)config[new ConfigDefinition("Build Support", "Enabled")].BoxedValue);
            Assert.Contains("OffsetY = -30", text);
            Assert.Contains("BarLength = 150", text);
            // The plug-in's own entries are bound to its own file again.
            Assert.Same(Loaded.Plugin.Config, WeightDisplay.BarLength.ConfigFile);
        }
    }
}
