using System;
using System.Collections.Generic;
using System.IO;
using TotemPins.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TotemPins.Tests
{
    // Loads the plugin once, as the example does: Harmony patches and the plugin's statics are process-wide.
    public sealed class PluginFixture
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly TotemPinsPlugin Plugin;
        public readonly string DefaultConfig;

        public PluginFixture()
        {
            Console.SetOut(Log);
            if (Directory.Exists("BepInEx"))
            {
                Directory.Delete("BepInEx", true);
            }
            new World();   // the game is loaded before its plugins
            Plugin = Host.Load();
            DefaultConfig = File.ReadAllText(Plugin.Config.ConfigFilePath);
        }
    }

    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    // Each test plays in a world of its own; the settings go back to their defaults afterwards.
    [Collection("Plugin")]
    public abstract class PluginTest : IDisposable
    {
        protected readonly PluginFixture Fixture;
        private readonly int _logStart;

        protected PluginTest(PluginFixture fixture)
        {
            Fixture = fixture;
            _logStart = fixture.Log.GetStringBuilder().Length;
        }

        public void Dispose()
        {
            File.WriteAllText(Fixture.Plugin.Config.ConfigFilePath, Fixture.DefaultConfig);
            Fixture.Plugin.Config.Reload();
        }

        protected string TestLog => Fixture.Log.ToString().Substring(_logStart);

        // Enough frames for the first sync tick, the next one that shares unlocks, and one more.
        protected void Frames(World world, int count = 12) => world.Frames(Fixture.Plugin, count);

        protected static Vector3 P(float x, float z) => new Vector3(x, 0, z);

        protected static Dictionary<Vector3, string> Icons(World world)
        {
            var icons = new Dictionary<Vector3, string>();
            world.Zones.GetLocationIcons(icons);
            return icons;
        }
    }
}
