// Stand-in for the parts of Unity's UnityEngine that the plugin and the game stand-ins use; Unity
// itself can't be had here.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    // A blank placeholder: nothing is drawn here.
    public class Sprite
    {
        public string name { get; set; }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        // Set by whatever runs the frames.
        public static float deltaTime { get; set; }
    }
}
