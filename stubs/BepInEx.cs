// Stand-in for BepInEx 5, logging to the console, and for HarmonyX's UnpatchSelf.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute { public readonly string Name = Name; }
    public sealed record PluginInfo(string Location);

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info => new(GetType().Assembly.Location);
        protected ManualLogSource Logger => new(GetType().GetCustomAttribute<BepInPlugin>().Name);
    }

    public static class Paths { public static string BepInExRootPath => Path.Combine(Environment.CurrentDirectory, "BepInEx"); }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Entries go straight to the console here, unlike BepInEx, which passes them to its log
        /// listeners and its log file.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); }
}
