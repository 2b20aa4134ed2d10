// Part of the BepInEx stand-in: BepInEx's own log lines ("[Warning: BepInEx] ..."), written to the console.
using System;

namespace BepInEx
{
    internal static class ConsoleLog
    {
        public static void Write(string level, string message) =>
            Console.Out.WriteLine($"[{level,-7}: BepInEx] {message}");
    }
}
