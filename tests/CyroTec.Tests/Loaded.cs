using System;
using System.IO;
using CyroTec.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroTec.Tests
{
    /// <summary>The plug-in loaded once for the whole run, as the start loads it, in a world with a
    /// local player, after a second of frames.</summary>
    public sealed class Loaded
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cyrotec-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly Plugin Plugin;
        public static readonly Player Player;

        static Loaded()
        {
            Directory.CreateDirectory(Folder);
            Plugin = Host.LoadPlugin(Folder);
            Player = Host.CreateWorld();
            EngineLoop.Frames(60);
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<Loaded> { }
}
