// Stand-in for the Travel Totems mod (world and built totems that players unlock and travel between,
// with map pins of their own) and for Jotunn's admin check. Neither can be had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VentureValheim.TravelTotems
{
    public class TravelTotemsPlugin
    {
        // The player's own Travel Totems settings.
        public static bool ShowMapPins;
        public static bool ShowDiscoverableMapPins;
        public static bool AdminBypass;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetShowMapPins() => ShowMapPins;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetShowDiscoverableMapPins() => ShowDiscoverableMapPins;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AdminAccess() => AdminBypass && Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin;
    }

    public class TravelTotems
    {
        // Every totem's ZDO: placed in the world or built by players. Each holds VV_TotemIDBin and VV_TotemID (one bit).
        public static List<ZDO> Totems = new List<ZDO>();
        public static ZDO TravelTotemTrackerZDO;

        public static List<ZDO> GetTravelTotems() => Totems;
    }

    public class TravelTotemPlayer
    {
        // The local player's known totem ids, a bitmask per bin.
        public static List<int> KnownTravelTotemIDs = new List<int>();

        public static void AddKnownTotem(int bin, int ids)
        {
            while (KnownTravelTotemIDs.Count <= bin)
            {
                KnownTravelTotemIDs.Add(0);
            }
            KnownTravelTotemIDs[bin] |= ids;
            TravelTotemMap.RefreshMapPins();
        }

        public static bool IsKnown(ZDO totem)
        {
            int bin = totem.GetInt("VV_TotemIDBin", -1);
            return bin >= 0 && bin < KnownTravelTotemIDs.Count && (KnownTravelTotemIDs[bin] & totem.GetInt("VV_TotemID", 0)) != 0;
        }
    }

    public class TravelTotemPortal
    {
        public enum TotemType { Unlockable = 0, AlwaysLocked = 3 }

        public static TotemType GetTotemType(ZDO totem) => (TotemType)totem.GetInt("VV_TotemType", 0);
    }

    public class TravelTotemMap
    {
        // The mod's own pins: totem position -> unlocked.
        public static Dictionary<Vector3, bool> Pins = new Dictionary<Vector3, bool>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddMapPin(ZDO totem, bool unlocked)
        {
            Pins[totem.GetPosition()] = unlocked;
        }

        public static void RefreshMapPins()
        {
            Pins.Clear();
            bool showUnlocked = TravelTotemsPlugin.GetShowMapPins();
            bool showLocked = TravelTotemsPlugin.GetShowDiscoverableMapPins();
            foreach (var totem in TravelTotems.GetTravelTotems())
            {
                bool unlocked = TravelTotemPlayer.IsKnown(totem);
                if (unlocked ? showUnlocked : showLocked)
                {
                    AddMapPin(totem, unlocked);
                }
            }
        }
    }

    public class AssetManager
    {
        // Prefab hashes of the totems that players build.
        public static int TravelTotemPieceHash = "VV_TravelTotem".GetHashCode();
        public static int TravelTotemPieceMistlandsHash = "VV_TravelTotemMistlands".GetHashCode();
        public static int TravelTotemPieceAshlandsHash = "VV_TravelTotemAshlands".GetHashCode();

        // Blank placeholder sprites; null until the mod's assets are loaded.
        public static Sprite TotemMapSprite { get; set; }
        public static Sprite TotemDiscoverableMapSprite { get; set; }

        public static void LoadAssets()
        {
            TotemMapSprite = new Sprite { name = "TotemMapSprite" };
            TotemDiscoverableMapSprite = new Sprite { name = "TotemDiscoverableMapSprite" };
        }
    }
}

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        // Whether the server counts the local player as an admin.
        public bool PlayerIsAdmin { get; set; }
    }
}
