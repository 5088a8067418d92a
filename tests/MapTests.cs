/*
 * Checks the map side of the plugin in fresh Worlds. It covers which locations get flagged for
 * icons and which icon name a placed location gets from unlock state, PinStyle and
 * UseTravelTotemsIcon. It also covers the sprites registered under the plugin's icon names, how
 * totem minimap pins are sized and redrawn, and when Travel Totems' own pins are refreshed or
 * hidden. Positions follow World's placements; (300, -100), for instance, is the forest location
 * whose totem, id 4, nobody has unlocked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TotemPins.Example;
using UnityEngine;
using VentureValheim.TravelTotems;
using Xunit;

namespace TotemPins.Tests
{
    public class MapTests : PluginTest
    {
        public MapTests(PluginFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void TotemLocationsAreFlaggedWhenPlacedAndWhenIconsAreRead()
        {
            var world = new World();
            // Indexes follow World's Location calls: 0 meadows, 1 forest, 2 temple, 3 crypt.
            var meadows = world.Zones.m_locations[0];
            var forest = world.Zones.m_locations[1];
            // Placing only the meadows location flags the forest location as well.
            world.Zones.PlaceLocations(meadows, P(1, 1));
            Assert.True(meadows.m_iconPlaced);   // by the prefab reference's name
            Assert.True(forest.m_iconPlaced);    // by the prefab name
            Assert.True(world.Zones.m_locations[2].m_iconPlaced);    // the temple, as it was
            Assert.False(world.Zones.m_locations[3].m_iconPlaced);   // the crypt, as it was

            // Its prefab reference has an empty name, so its prefab name must be used; it is added
            // after the placing, so only reading the icons can flag it.
            var late = world.Location(new ZoneLocation { m_prefab = new PrefabReference { Name = "" }, m_prefabName = World.Prefix + "_Plains" });
            Icons(world);
            Assert.True(late.m_iconPlaced);
        }

        [Fact]
        public void TotemLocationsShowTheTotemIconWhileTheirWorldTotemIsLocked()
        {
            var world = new World();
            Frames(world);
            var icons = Icons(world);
            Assert.Equal(TotemPinsPlugin.DiscoverableIconName, icons[P(300, -100)]);
            // No totem is loaded near (-200, -600), so this location counts as locked.
            Assert.Equal(TotemPinsPlugin.DiscoverableIconName, icons[P(-200, -600)]);
            Assert.Equal("StartTemple", icons[P(0, 0)]);
            Assert.Equal(3, icons.Count);   // the totems at (100, 100), (500, -300) and (-400, 250) are unlocked
        }

        [Fact]
        public void TheIconFollowsPinStyleAndUseTravelTotemsIcon()
        {
            var world = new World();
            Frames(world, 1);
            TotemPinsPlugin.Style.Value = TotemPinsPlugin.PinStyle.Unlocked;
            // The icons are read right after the change with no frame between, so the name is
            // chosen when the icons are read.
            Assert.Equal(TotemPinsPlugin.UnlockedIconName, Icons(world)[P(300, -100)]);
            TotemPinsPlugin.UseTravelTotemsIcon.Value = false;
            // With UseTravelTotemsIcon off, the location shows the StartTemple icon name instead.
            Assert.Equal("StartTemple", Icons(world)[P(300, -100)]);
        }

        [Fact]
        public void BuiltTotemsKeepTheirPinAndOnlyTheServerDropsUnlockedOnes()
        {
            var world = new World();
            // This spot is 10 m from the built piece with id 8, which the player knows; that known
            // totem does not remove this location's icon.
            world.Place(world.Zones.m_locations[1], 200, 210);   // beside the built totem the player unlocked
            Frames(world);
            Assert.True(Icons(world).ContainsKey(P(200, 210)));
            // (100, 100) holds totem id 1, which the player knows, so its icon is gone.
            Assert.False(Icons(world).ContainsKey(P(100, 100)));

            ZNet.instance = new ZNet(false);
            // With a ZNet built from false instead of World's true, the unlocked location shows
            // the discoverable icon again.
            Assert.Equal(TotemPinsPlugin.DiscoverableIconName, Icons(world)[P(100, 100)]);
        }

        [Fact]
        public void MapIconsAreRegisteredWithTheTravelTotemsSprites()
        {
            TotemPinsPlugin.LogIconNames.Value = true;
            var world = new World();
            Frames(world, 1);
            var entries = world.Map.m_locationIcons.ToDictionary(e => e.m_name, e => e.m_icon);
            Assert.Same(AssetManager.TotemDiscoverableMapSprite, entries[TotemPinsPlugin.DiscoverableIconName]);
            Assert.Same(AssetManager.TotemMapSprite, entries[TotemPinsPlugin.UnlockedIconName]);
            Assert.Contains("Map location icons: StartTemple", TestLog);
        }

        [Fact]
        public void MissingSpritesWarnOnceAndAreRegisteredOnALaterUpdate()
        {
            var world = new World(loadSprites: false);
            Frames(world, 3);
            Assert.Single(Regex.Matches(TestLog, "map sprites not available yet"));
            // Only StartTemple is registered until the sprites exist; after that the plugin's two
            // icon names join it.
            Assert.Single(world.Map.m_locationIcons);

            AssetManager.LoadAssets();
            Frames(world, 1);
            Assert.Equal(3, world.Map.m_locationIcons.Count);
        }

        [Fact]
        public void TotemPinsGetTheSpriteAndSizeAndAreRedrawnOnlyWhenChanged()
        {
            var world = new World();
            Frames(world);
            var pin = world.Map.m_locationPins[P(300, -100)];
            Assert.Same(AssetManager.TotemDiscoverableMapSprite, pin.m_icon);
            Assert.Equal("TotemDiscoverableMapSprite, small", pin.m_marker);
            Assert.True(world.Map.m_locationPins[P(0, 0)].m_doubleSize);   // not a totem pin

            string marker = pin.m_marker;
            Frames(world, 1);
            // Same rather than Equal: the marker is the same string instance, so the pin was not
            // redrawn.
            Assert.Same(marker, pin.m_marker);

            TotemPinsPlugin.SmallPins.Value = false;
            Frames(world, 2);
            Assert.Equal("TotemDiscoverableMapSprite, large", pin.m_marker);
        }

        [Fact]
        public void TravelTotemsPinsAreRefreshedWhenTheTotemPinsChange()
        {
            var world = new World();
            Frames(world);
            // Emptying the pins by hand is not undone while the totem pins stay the same.
            TravelTotemMap.Pins.Clear();
            Frames(world, 1);
            Assert.Empty(TravelTotemMap.Pins);

            // A new meadows placement adds a totem pin, and that brings a refresh.
            world.Zones.PlaceLocations(world.Zones.m_locations[0], P(700, 700));
            Frames(world, 1);
            Assert.NotEmpty(TravelTotemMap.Pins);
        }

        [Fact]
        public void LockedTravelTotemsPinsWithin20MetresOfATotemPinAreHidden()
        {
            var world = new World();
            // These bin 1 totems are in neither the tracker nor the known list, so both are
            // locked; they lie 15 m and 25 m from the totem pin at (300, -100).
            world.AddTotem(P(300, -85), World.WorldTotemPrefab, 1, 1);
            world.AddTotem(P(300, -75), World.WorldTotemPrefab, 1, 2);
            world.Place(world.Zones.m_locations[1], 200, 210);
            Frames(world);
            var pins = TravelTotemMap.Pins;
            Assert.False(pins.ContainsKey(P(300, -100)));
            Assert.False(pins.ContainsKey(P(300, -85)));
            Assert.False(pins[P(300, -75)]);
            // Totem 16 is always locked, but its location is unlocked and so has no totem pin,
            // which means its locked pin stays.
            Assert.False(pins[P(-400, 250)]);
            Assert.True(pins[P(200, 200)]);   // unlocked pins stay beside a totem pin

            TotemPinsPlugin.HideDuplicatePins.Value = false;
            Frames(new World());
            Assert.False(TravelTotemMap.Pins[P(300, -100)]);
        }
    }
}
