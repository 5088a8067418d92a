/*
 * Runs the example world: loads the plugin, plays ten half-second frames, and prints the location
 * icons, minimap pins, Travel Totems' own pins, known and recorded unlocks and the effective
 * settings. It then clears the routed RPC instance, plays five more frames, prints the settings
 * again and calls OnDestroy.
 */
using System;
using System.Collections.Generic;
using TotemPins.Example;
using VentureValheim.TravelTotems;

var world = new World();
var plugin = Host.Load();
// Taken before the frames, because the plugin changes this list while they run; with World's setup
// bin 0 starts as 9 (1 | 8).
string knownBefore = string.Join(", ", TravelTotemPlayer.KnownTravelTotemIDs);
world.Frames(plugin, 10);

Console.WriteLine("Location icons:");
var icons = new Dictionary<UnityEngine.Vector3, string>();
world.Zones.GetLocationIcons(icons);
foreach (var icon in icons)
{
    Console.WriteLine($"  {icon.Key}  {icon.Value}");
}
Console.WriteLine("Minimap pins:");
foreach (var pin in world.Map.m_locationPins)
{
    Console.WriteLine($"  {pin.Key}  {pin.Value.m_icon?.name}, {(pin.Value.m_doubleSize ? "large" : "small")}");
}
Console.WriteLine("Travel Totems' own pins:");
foreach (var pin in TravelTotemMap.Pins)
{
    Console.WriteLine($"  {pin.Key}  {(pin.Value ? "unlocked" : "locked")}");
}
Console.WriteLine($"Known totems (bin 0): before {knownBefore}, after {string.Join(", ", TravelTotemPlayer.KnownTravelTotemIDs)}");
Console.WriteLine($"Tracker's recorded unlocks (bin 0): {world.Tracker.GetInt("TotemPins_Visited_0", 0)}");
PrintSettings("Travel Totems settings");

// Leaving the game: the plugin drops the session and the player's own settings apply again.
ZRoutedRpc.instance = null;
world.Frames(plugin, 5);
PrintSettings("After leaving the game");
// OnDestroy is non-public, so it goes through Host.Call like Awake and Update.
Host.Call(plugin, "OnDestroy");

static void PrintSettings(string title)
{
    Console.WriteLine($"{title}: ShowMapPins {TravelTotemsPlugin.GetShowMapPins()} (own {TravelTotemsPlugin.ShowMapPins}), " +
        $"ShowDiscoverableMapPins {TravelTotemsPlugin.GetShowDiscoverableMapPins()} (own {TravelTotemsPlugin.ShowDiscoverableMapPins}), " +
        $"AdminAccess {TravelTotemsPlugin.AdminAccess()}");
}
