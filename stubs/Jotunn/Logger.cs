// Stand-in for Jotunn's Logger: static log calls written to the console as "[Info   : Jotunn] message" lines, debug included.
using System;

namespace Jotunn
{
    public static class Logger
    {
        public static void LogDebug(object data) => Write("Debug", data);
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);

        private static void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}: Jotunn] {data}");
    }
}
