/*
 * Checks the session side of the plugin: the config file written at load, server overrides of the
 * player's Travel Totems settings, and the merging of unlocks into the tracker and back to the
 * player. It also covers parsing of the unlock and state messages, reloading a hand-edited config,
 * and what leaving the game or disabling the plugin leaves behind. The static using makes the
 * plugin's config entries bare names. These are distinct from the same-named fields on
 * TravelTotemsPlugin, which hold the player's own values.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using TotemPins.Example;
using UnityEngine;
using VentureValheim.TravelTotems;
using Xunit;
using static TotemPins.TotemPinsPlugin;

namespace TotemPins.Tests
{
    public class SyncTests : PluginTest
    {
        public SyncTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// The bin 0 mask of totem ids the player knows.
        /// </summary>
        private static int Known => TravelTotemPlayer.KnownTravelTotemIDs[0];

        [Fact]
        public void LoadingWritesTheConfigAndAppliesThePatches()
        {
            Assert.Contains("TotemPins 3.0.0 loaded (2 location methods patched, Travel Totems hooks on).", Fixture.Log.ToString());
            var lines = File.ReadAllLines(Fixture.Plugin.Config.ConfigFilePath);
            // Setting lines are the key = value lines Save writes; comment lines start with #.
            var settings = Enumerable.Range(0, lines.Length).Where(i => !lines[i].StartsWith("#") && lines[i].Contains(" = ")).ToList();
            Assert.Equal(13, settings.Count);
            // Each setting line must follow its ## description line of at least ten characters.
            Assert.All(settings, i => Assert.Matches("^## .{10,}", lines[i - 1]));
            Assert.Contains("Enabled = true", lines);
        }

        [Fact]
        public void ServerOverridesReplaceThePlayersOwnSettings()
        {
            ShowDiscoverableMapPins.Value = Override.Off;
            var world = new World();
            // Set after the World is built, since its constructor would reset them.
            TravelTotemsPlugin.ShowDiscoverableMapPins = true;
            TravelTotemsPlugin.AdminBypass = false;
            Frames(world);
            Assert.True(TravelTotemsPlugin.GetShowMapPins());              // On, over the player's false
            Assert.False(TravelTotemsPlugin.GetShowDiscoverableMapPins()); // Off, over the player's true
            Assert.False(TravelTotemsPlugin.AdminAccess());                 // PlayerChoice: the player's false

            AdminBypass.Value = Override.On;
            Frames(world, 1);
            Assert.True(TravelTotemsPlugin.AdminAccess());
            // Even with AdminBypass forced on, access still needs the player to be an admin.
            SynchronizationManager.Instance.PlayerIsAdmin = false;
            Assert.False(TravelTotemsPlugin.AdminAccess());
        }

        [Fact]
        public void UnlocksAreRecordedOnTheTrackerAndSharedWithThePlayer()
        {
            var world = new World();
            Frames(world);
            // 27: the tracker's 2 | 16 plus the player's 1 | 8.
            Assert.Equal(1 | 2 | 8 | 16, world.Tracker.GetInt("TotemPins_Visited_0", 0));
            // Recording takes ownership of the tracker for this session.
            Assert.Equal(ZDOMan.GetSessionID(), world.Tracker.Owner);
            Assert.Equal(1 | 2 | 8, Known);   // not the always-locked 16
        }

        [Fact]
        public void BuiltTotemsAreSharedOnlyWithShareBuiltTotemsAndNothingWithoutShareUnlocks()
        {
            var world = new World();
            world.AddTotem(P(600, 600), AssetManager.TravelTotemPieceMistlandsHash, 0, 32);
            // Id 32 is a Mistlands built piece that another player unlocked.
            world.Tracker.Set("TotemPins_Visited_0", 2 | 16 | 32);
            Frames(world);
            // 32 is held back by default; ShareBuiltTotems lets it through on the next frame.
            Assert.Equal(1 | 2 | 8, Known);
            ShareBuiltTotems.Value = true;
            Frames(world, 1);
            Assert.Equal(1 | 2 | 8 | 32, Known);

            ShareUnlocks.Value = false;
            world = new World();
            Frames(world);
            // With ShareUnlocks off, nothing reaches the player, yet the player's own 1 | 8 is
            // still recorded on the tracker.
            Assert.Equal(1 | 8, Known);
            Assert.Equal(1 | 2 | 8 | 16, world.Tracker.GetInt("TotemPins_Visited_0", 0));
        }

        [Fact]
        public void MalformedReportAndStatePartsAreSkippedAndTheRestApplied()
        {
            var world = new World();
            Frames(world);
            // In these parts, x:1 has a non-number bin, 2 has no colon, -1:5 has a negative bin
            // and the empty tail has nothing; only 3:8 is applied.
            ZRoutedRpc.instance.InvokeRoutedRPC("TotemPins_Unlocked", "x:1;2;-1:5;3:8;");
            Assert.Equal(8, world.Tracker.GetInt("TotemPins_Visited_3", 0));
            Assert.Equal(0, world.Tracker.GetInt("TotemPins_Visited_-1", 0));

            // Likewise, junk has no equals sign and =On has no key; of the unlocks, only 0:64 is
            // well formed.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "TotemPins_State", "mappins=Off|junk|=On|unlocks=a:1,-2:4,5,0:64");
            Assert.False(TravelTotemsPlugin.GetShowMapPins());
            // Four frames of 0.5 s give two seconds of game time.
            Frames(world, 4);   // the next player tick applies the unlocks
            Assert.Equal(64, Known & 64);
        }

        [Fact]
        public void AHandEditOfTheConfigIsReloadedAndSentAtOnce()
        {
            var world = new World();
            Frames(world);
            Dictionary<Vector3, string> sent = null;
            // Captures the icons the plugin sends once it has reloaded the config.
            ZRoutedRpc.instance.Register<Dictionary<Vector3, string>>("LocationIcons", (_, icons) => sent = icons);

            string path = Fixture.Plugin.Config.ConfigFilePath;
            File.WriteAllText(path, File.ReadAllText(path)
                .Replace("PinStyle = Discoverable", "PinStyle = Unlocked").Replace("\nShowMapPins = On", "\nShowMapPins = Off"));
            // These frames carry no game time, so only real time can bring the reload; up to five
            // seconds are allowed.
            RealFrames(world, 5000, () => sent != null);
            Assert.Equal(UnlockedIconName, sent[P(300, -100)]);
            Assert.False(TravelTotemsPlugin.GetShowMapPins());

            // A second save within the second after that reload is applied once the second is up.
            sent = null;
            File.WriteAllText(path, File.ReadAllText(path).Replace("PinStyle = Unlocked", "PinStyle = Discoverable"));
            RealFrames(world, 5000, () => sent != null);
            Assert.Equal(DiscoverableIconName, sent?[P(300, -100)]);
        }

        [Fact]
        public void LeavingTheGameDropsTheSessionsState()
        {
            var world = new World();
            Frames(world);
            ZRoutedRpc.instance = null;
            Frames(world, 4);
            Assert.False(TravelTotemsPlugin.GetShowMapPins());
            Assert.False(TravelTotemsPlugin.GetShowDiscoverableMapPins());
            Assert.Empty(TravelTotemMap.Pins);   // redrawn with the player's own settings
        }

        [Fact]
        public void NothingHappensWhenDisabled()
        {
            Enabled.Value = false;
            var world = new World();
            world.Zones.m_locations[0].m_iconPlaced = true;   // flagged in an earlier session
            Frames(world);
            Assert.False(world.Zones.m_locations[1].m_iconPlaced);
            // The flagged meadows location shows its raw prefab name, not one of the plugin's icon
            // names.
            Assert.Equal(World.Prefix + "_Meadows", Icons(world)[P(100, 100)]);
            Assert.Single(world.Map.m_locationIcons);
            // The tracker and the known list keep the values World set.
            Assert.Equal(2 | 16, world.Tracker.GetInt("TotemPins_Visited_0", 0));
            Assert.Equal(1 | 8, Known);
            Assert.False(TravelTotemsPlugin.GetShowMapPins());
        }

        // Frames with no game time, for up to the given real time or until done.
        private void RealFrames(World world, int milliseconds, System.Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // Stops when done or when time is up; a timeout does not fail here, so the asserts
            // after the call report it. Each pass sleeps 20 ms, so five seconds allows about 250
            // frames.
            while (!done() && clock.ElapsedMilliseconds < milliseconds)
            {
                world.Frames(Fixture.Plugin, 1, 0f);
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
