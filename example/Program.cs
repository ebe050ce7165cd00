// The start: does the host's part and no more. Loads both plugins through the BepInEx stand-in's
// chainloader with their cfg files in BepInEx/config under the current folder, hosts a small match,
// presses the menu key once, runs the player loop for the simulated seconds given on the command
// line (default 70) and prints the log as it goes.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using SuperBattleGolfChaosMod;
using UnityEngine;
using UnityEngine.InputSystem;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 70f;
Paths.ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config"));
Console.WriteLine("Config folder: " + Paths.ConfigPath);

Chainloader.LoadPlugins(typeof(StartUpName).Assembly);
Match.Host();
Engine.Step();

Keyboard.current.Press(ModMenu.ToggleKey.Value);
Engine.Step();
Console.WriteLine("Menu shows: " + string.Join(" | ", GUI.Shown.FindAll(s => s.StartsWith("Label")).GetRange(0, Math.Min(4, GUI.Shown.Count))));

Engine.Run(seconds);
Console.WriteLine("Ran " + seconds.ToString(CultureInfo.InvariantCulture) + " simulated seconds.");
