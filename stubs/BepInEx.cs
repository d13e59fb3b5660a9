// Stand-in for BepInEx, the mod loader that hosts the plugin, which no registry serves. It holds the
// plugin attribute, the plugin base class with its logger, and a log source that writes to the console.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The logger is named after the plugin's BepInPlugin attribute.
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + SourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + SourceName + "] " + data);
        }
    }
}
