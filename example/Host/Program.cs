// The start: does the host's part and no more. It loads the plug-in through the stand-in
// BepInEx chainloader, boots the stand-in game as a player-hosted world, runs it for a few
// seconds of game time, shuts it down and prints the log (everything the plug-in, Jotunn and
// the game log goes to the console as it happens).
//   dotnet run --project example/Host [-- --config <folder>] [--seconds <n>]
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BlightedHeart;
using UnityEngine;

string config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
float seconds = 10f;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--config") config = args[i + 1];
    else if (args[i] == "--seconds") seconds = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
    else throw new ArgumentException("unknown option " + args[i] + "; the options are --config <folder> and --seconds <n>");
}

Paths.ConfigPath = Path.GetFullPath(config);
Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(BlightedHeartPlugin).Assembly);
World.Start(WorldMode.PlayerHosted);
Frame.Run(seconds);
World.Stop();
Console.WriteLine($"World stopped after {Time.time:F1} s of game time; config and data are under {Paths.ConfigPath}");
