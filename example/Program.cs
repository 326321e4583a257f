using System;
using System.IO;
using CyroTec.Example;
using UnityEngine;

// Loads the plug-in in the working folder, builds a world, runs two seconds of frames and prints
// the log and what the mod put on screen.
var plugin = Host.LoadPlugin(Directory.GetCurrentDirectory());
var player = Host.CreateWorld();
EngineLoop.Frames(120);
System.Console.WriteLine();
System.Console.WriteLine("== Log");
System.Console.Write(Host.Log);
System.Console.WriteLine("== On screen");
System.Console.Write(Host.Screen());
System.Console.WriteLine("== Settings file: " + plugin.Config.ConfigFilePath);
return EngineLoop.Exceptions.Count == 0 ? 0 : 1;
