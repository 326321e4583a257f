// Working replacement of the BepInEx loader's library (BepInEx): the plug-in attribute, the base
// class that gives a plug-in its logger and its config file, the loader's paths and its input.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    /// <summary>The loader's folders. The config folder is BepInEx/config under the working folder
    /// unless the host points it elsewhere.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>A plug-in: a MonoBehaviour with its own log source and its own settings file,
    /// named after its GUID in the config folder.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                       ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetKeyUp(KeyCode key);
    }

    /// <summary>The loader's input: the engine's legacy Input.</summary>
    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInput();

        private sealed class LegacyInput : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
            public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
        }
    }
}
