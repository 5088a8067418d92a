// Stand-in for the game's classes that the plugin looks up by name: zones and locations, the minimap,
// routed RPCs, the network and ZDOs. The game itself can't be had here. One listen-server host: the
// server and the local player live in this one process.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneLocation
{
    public string m_prefabName;
    public PrefabReference m_prefab;
    public bool m_iconPlaced;
}

// A reference to a location's prefab, known by its name.
public class PrefabReference
{
    public string Name { get; set; }
}

public class ZoneSystem
{
    public static ZoneSystem instance { get; set; }

    // Location types; m_iconPlaced marks the ones that get a map icon.
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private readonly Dictionary<Vector3, ZoneLocation> _placed = new Dictionary<Vector3, ZoneLocation>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceLocations(ZoneLocation location, Vector3 position)
    {
        _placed[position] = location;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        icons.Clear();
        foreach (var placed in _placed)
        {
            if (placed.Value.m_iconPlaced)
            {
                icons[placed.Key] = placed.Value.m_prefab != null ? placed.Value.m_prefab.Name : placed.Value.m_prefabName;
            }
        }
    }

    // Sends the location icons to one peer, 0 = everybody.
    public void SendLocationIcons(long peer)
    {
        var icons = new Dictionary<Vector3, string>();
        GetLocationIcons(icons);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "LocationIcons", icons);
    }
}

public class Minimap
{
    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public class PinData
    {
        public Sprite m_icon;
        public bool m_doubleSize;
        // What is drawn for the pin; null until the next update draws it.
        public string m_marker;
    }

    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();

    // Unity calls Start once; the map's drawing setup is not needed here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    // One pin per location icon, with the sprite of that icon name, drawn large; pins gone are dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLocationPins(float dt)
    {
        var icons = new Dictionary<Vector3, string>();
        ZoneSystem.instance.GetLocationIcons(icons);
        foreach (var position in new List<Vector3>(m_locationPins.Keys))
        {
            if (!icons.ContainsKey(position))
            {
                m_locationPins.Remove(position);
            }
        }
        foreach (var icon in icons)
        {
            if (!m_locationPins.TryGetValue(icon.Key, out PinData pin))
            {
                pin = new PinData { m_icon = GetLocationIcon(icon.Value), m_doubleSize = true };
                m_locationPins.Add(icon.Key, pin);
            }
            if (pin.m_marker == null)
            {
                pin.m_marker = (pin.m_icon?.name ?? "no sprite") + (pin.m_doubleSize ? ", large" : ", small");
            }
        }
    }

    public void DestroyPinMarker(PinData pin)
    {
        pin.m_marker = null;
    }

    private Sprite GetLocationIcon(string name)
    {
        foreach (var entry in m_locationIcons)
        {
            if (entry.m_name == name)
            {
                return entry.m_icon;
            }
        }
        return null;
    }
}

// Routes calls between the peers; here the one host is both server and player, so a call to the
// server, to everybody (0) or to this peer reaches the handlers registered here.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; set; }

    private readonly Dictionary<string, List<Action<long, object[]>>> _handlers =
        new Dictionary<string, List<Action<long, object[]>>>();

    public void Register<T>(string name, Action<long, T> handler)
    {
        if (!_handlers.TryGetValue(name, out var list))
        {
            _handlers[name] = list = new List<Action<long, object[]>>();
        }
        list.Add((sender, parameters) => handler(sender, (T)parameters[0]));
    }

    public void InvokeRoutedRPC(string name, params object[] parameters)
    {
        Deliver(name, parameters);
    }

    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        if (target == 0 || target == ZDOMan.GetSessionID())
        {
            Deliver(name, parameters);
        }
    }

    private void Deliver(string name, object[] parameters)
    {
        if (_handlers.TryGetValue(name, out var list))
        {
            foreach (var handler in list.ToArray())
            {
                handler(ZDOMan.GetSessionID(), parameters);
            }
        }
    }
}

public class ZNet
{
    public static ZNet instance { get; set; }

    private readonly bool _isServer;

    public ZNet(bool isServer)
    {
        _isServer = isServer;
    }

    public bool IsServer() => _isServer;
}

public class ZDOMan
{
    private static readonly long SessionID = new System.Random().Next(1, int.MaxValue);

    public static long GetSessionID() => SessionID;
}

public class ZDO
{
    private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
    private readonly int _prefab;
    private readonly Vector3 _position;

    public ZDO(int prefab, Vector3 position)
    {
        _prefab = prefab;
        _position = position;
    }

    public long Owner { get; private set; }

    public int GetInt(string name, int defaultValue) => _ints.TryGetValue(name, out int value) ? value : defaultValue;
    public void Set(string name, int value) => _ints[name] = value;
    public void SetOwner(long owner) => Owner = owner;
    public Vector3 GetPosition() => _position;
    public int GetPrefab() => _prefab;
}

public class Player
{
    public static Player m_localPlayer;
}
