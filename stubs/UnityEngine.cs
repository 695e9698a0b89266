// Stand-in for the Unity engine, which is not rebuilt here. It holds only what the plug-in calls:
// objects with names and instance IDs that can all be found by type, and the static application
// path and clock, which the host (the example or a test) sets.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // Every object ever made, so that Resources can find them by type.
        internal static readonly List<Object> allObjects = new List<Object>();

        private static int lastInstanceId;

        private readonly int instanceId;

        public Object()
        {
            instanceId = ++lastInstanceId;
            allObjects.Add(this);
        }

        public string name { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>()
            where T : Object
        {
            return Object.allObjects.OfType<T>().ToArray();
        }
    }

    public static class Application
    {
        public static string dataPath { get; set; }
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA
    }
}
