// Stand-in for the few parts of the Unity engine that the mod touches: the behaviour base class,
// the clock, the debug log and a position.
using System;

namespace UnityEngine
{
    /// <summary>The host creates it, calls Awake once and Update every frame.</summary>
    public class MonoBehaviour
    {
    }

    public static class Time
    {
        /// <summary>Seconds since the game started; the host moves it on each frame.</summary>
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine($"[Warning:  Unity] {message}");
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
