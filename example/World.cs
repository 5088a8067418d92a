/*
 * Builds the example's game state in static instances and drives the plugin frame by frame. Host
 * creates the plugin and calls its non-public Unity methods by reflection. World's constructor
 * sets every static the plugin reads, registers four locations, queues seven placements and adds
 * five totems. Frames places the queue and starts the map on the first frame, then runs Update
 * before the map's pin update on every frame. A new World replaces all these statics.
 */
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using VentureValheim.TravelTotems;

namespace TotemPins.Example
{
    // Does the host's part: BepInEx constructs the plugin, Unity calls Awake, Update and OnDestroy.
    public static class Host
    {
        public static TotemPinsPlugin Load()
        {
            var plugin = new TotemPinsPlugin();
            Call(plugin, "Awake");
            return plugin;
        }

        public static void Call(TotemPinsPlugin plugin, string method)
        {
            // GetMethod searches only non-public instance methods here and returns null for a name
            // it doesn't find, so a wrong or public method name ends in a NullReferenceException
            // at Invoke.
            typeof(TotemPinsPlugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }
    }

    // A small listen-server world in the game and Travel Totems stand-ins.
    public class World
    {
        public const string Prefix = "VV_TravelTotemLocation";
        public static readonly int WorldTotemPrefab = "VV_TravelTotemWorld".GetHashCode();

        public readonly ZoneSystem Zones = new ZoneSystem();
        public readonly Minimap Map = new Minimap();
        public readonly ZDO Tracker = new ZDO(0, new Vector3(0, 0, 0));
        /// <summary>
        /// Held until the first frame: Frames places these only once, so a Place call after the
        /// first frame is recorded but never placed.
        /// </summary>
        private readonly List<(ZoneLocation Location, Vector3 Position)> _placements = new List<(ZoneLocation, Vector3)>();
        private bool _started;

        public World(bool loadSprites = true)
        {
            ZRoutedRpc.instance = new ZRoutedRpc();
            ZNet.instance = new ZNet(true);
            ZoneSystem.instance = Zones;
            Player.m_localPlayer = new Player();
            TravelTotems.TravelTotemTrackerZDO = Tracker;
            TravelTotems.Totems = new List<ZDO>();
            TravelTotemMap.Pins = new Dictionary<Vector3, bool>();
            // Reset so that a World built with loadSprites false has no sprites, even after an
            // earlier World loaded them.
            AssetManager.TotemMapSprite = AssetManager.TotemDiscoverableMapSprite = null;
            if (loadSprites)
            {
                AssetManager.LoadAssets();
            }
            // Registered before the plugin runs, so it is the first location icon and, while
            // sprites are missing, the only one.
            Map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "StartTemple", m_icon = new Sprite { name = "StartTempleSprite" } });

            // The player's own Travel Totems settings.
            TravelTotemsPlugin.ShowMapPins = false;
            TravelTotemsPlugin.ShowDiscoverableMapPins = false;
            TravelTotemsPlugin.AdminBypass = true;
            SynchronizationManager.Instance.PlayerIsAdmin = true;

            // Meadows is named through its prefab reference and forest through its prefab name;
            // the temple starts flagged and the crypt does not.
            var meadows = Location(new ZoneLocation { m_prefab = new PrefabReference { Name = Prefix + "_Meadows" } });
            var forest = Location(new ZoneLocation { m_prefabName = Prefix + "_BlackForest" });
            var temple = Location(new ZoneLocation { m_prefabName = "StartTemple", m_iconPlaced = true });
            var crypt = Location(new ZoneLocation { m_prefabName = "Crypt2" });

            // Totem ids are single bits of bin 0 (1, 2, 4 and 16 here, 8 for the built piece), so
            // a mask such as 2 | 16 names a set of them.
            AddTotem(Place(meadows, 100, 100), WorldTotemPrefab, 0, 1);
            AddTotem(Place(forest, 500, -300), WorldTotemPrefab, 0, 2);
            AddTotem(Place(forest, 300, -100), WorldTotemPrefab, 0, 4);
            AddTotem(Place(meadows, -400, 250), WorldTotemPrefab, 0, 16).Set("VV_TotemType", (int)TravelTotemPortal.TotemType.AlwaysLocked);
            Place(meadows, -200, -600);   // its totem is not loaded
            Place(temple, 0, 0);
            Place(crypt, 50, 50);
            AddTotem(new Vector3(200, 0, 200), AssetManager.TravelTotemPieceHash, 0, 8);

            // Another player unlocked two totems earlier; this one knows its first totem and the one it built.
            Tracker.Set("TotemPins_Visited_0", 2 | 16);
            // One mask per bin, index 0 being bin 0: 1 | 8 is 9.
            TravelTotemPlayer.KnownTravelTotemIDs = new List<int> { 1 | 8 };
        }

        public ZoneLocation Location(ZoneLocation location)
        {
            Zones.m_locations.Add(location);
            return location;
        }

        public Vector3 Place(ZoneLocation location, float x, float z)
        {
            _placements.Add((location, new Vector3(x, 0, z)));
            return new Vector3(x, 0, z);
        }

        public ZDO AddTotem(Vector3 position, int prefab, int bin, int id)
        {
            var totem = new ZDO(prefab, position);
            totem.Set("VV_TotemIDBin", bin);
            totem.Set("VV_TotemID", id);
            TravelTotems.Totems.Add(totem);
            return totem;
        }

        // One frame: the zones load and the map starts on the first; then the plugin's Update and the map's pins.
        public void Frames(TotemPinsPlugin plugin, int count, float deltaTime = 0.5f)
        {
            for (int i = 0; i < count; i++)
            {
                // With the default 0.5 s, ten frames make five seconds of game time.
                Time.deltaTime = deltaTime;
                if (!_started)
                {
                    _started = true;
                    foreach (var placement in _placements)
                    {
                        Zones.PlaceLocations(placement.Location, placement.Position);
                    }
                    Map.Start();
                }
                Host.Call(plugin, "Update");
                // Update runs first, so anything it changes is drawn in the same frame.
                Map.UpdateLocationPins(deltaTime);
            }
        }
    }
}
