// Stand-in for BepInEx, the mod loader that hosts the plug-in inside the game; the host is not
// rebuilt here. It holds only what the plug-in calls: the plug-in attribute, the plug-in base class
// and a logger that writes to the console.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info =
                (BepInPlugin)Attribute.GetCustomAttribute(
                    GetType(),
                    typeof(BepInPlugin));

            // The log source is named after the plug-in, as the host names it.
            Logger =
                new ManualLogSource(
                    info != null ? info.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            Console.WriteLine(
                "[" + level + ":" + sourceName + "] " + data);
        }
    }
}
