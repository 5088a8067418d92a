/*
 * Lets a server put map pins on Travel Totems locations and share totem unlocks among players. On
 * the server, Harmony prefixes on ZoneSystem's location placement and icon lookup flag every
 * location whose prefab name starts with LocationPrefix. A postfix then renames those icons and
 * drops the ones at unlocked world totems. Each player periodically reports its known-totem
 * bitmasks over a routed RPC. The server merges them into the tracker ZDO and answers with a
 * '|'-separated state string of pin settings, overrides and shared unlock bits. Clients use that
 * state to style minimap pins, add missing unlocks and override Travel Totems' map-pin and admin
 * settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TotemPins
{
    /// <summary>
    /// The hard dependency makes BepInEx load Travel Totems first, so its types can be found by
    /// name while Awake resolves members.
    /// </summary>
    [BepInPlugin(Guid, "TotemPins", Version)]
    [BepInDependency(TravelTotemsGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class TotemPinsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID in ApplyPatches, so every patch this plugin makes
        /// has the same owner.
        /// </summary>
        public const string Guid = "valheimtotems.totempins";
        public const string Version = "3.0.0";
        /// <summary>
        /// Must match the Travel Totems plugin GUID for the hard dependency above to resolve.
        /// </summary>
        public const string TravelTotemsGuid = "com.orianaventure.mod.TravelTotems";

        // Names of the icons we add to the map's location icon list.
        public const string DiscoverableIconName = "TotemPins_Totem";
        /// <summary>
        /// FilterIconsPostfix writes both names into the location icon dictionary, and
        /// RegisterIconsPatch appends them to the minimap icon list. StylePinsPostfix compares pin
        /// icon names against them to pick the sprite.
        /// </summary>
        public const string UnlockedIconName = "TotemPins_TotemUnlocked";

        /// <summary>
        /// Both RPC names are registered again on every new ZRoutedRpc instance. RpcReport carries
        /// client unlock reports to the server, and RpcState carries server settings back to
        /// clients.
        /// </summary>
        private const string RpcReport = "TotemPins_Unlocked";
        private const string RpcState = "TotemPins_State";
        // ZDO key holding a world totem's unlocked totem IDs (bitmask).
        private const string VisitedKeyPrefix = "TotemPins_Visited_";
        /// <summary>
        /// A pin and a totem within this horizontal distance count as the same totem. IsNear
        /// compares against its square, 400.
        /// </summary>
        private const float TotemMatchDistance = 20f; // metres
        /// <summary>
        /// Seconds between sync ticks in Update. A settings change skips the remaining wait.
        /// </summary>
        private const float TickInterval = 2f;

        /// <summary>
        /// Set first thing in Awake, before any other code can log.
        /// </summary>
        internal static ManualLogSource Log;

        // Server settings.
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Compared with an ordinal, case-sensitive StartsWith against location names in
        /// EnsureFlagsPrefix and against icon strings in FilterIconsPostfix.
        /// </summary>
        internal static ConfigEntry<string> LocationPrefix;
        internal static ConfigEntry<bool> UseTravelTotemsIcon;
        internal static ConfigEntry<string> IconName;
        /// <summary>
        /// Read only on the server, when FilterIconsPostfix picks the icon name. It is not part of
        /// the synced state.
        /// </summary>
        internal static ConfigEntry<PinStyle> Style;
        /// <summary>
        /// Reaches clients through the state string. A client uses its own value only until the
        /// first state arrives in a session.
        /// </summary>
        internal static ConfigEntry<bool> SmallPins;
        internal static ConfigEntry<bool> HideDuplicatePins;
        /// <summary>
        /// Read only by the server in BuildState. Clients act on the 'share' flag they receive
        /// instead.
        /// </summary>
        internal static ConfigEntry<bool> ShareUnlocks;
        /// <summary>
        /// Built totems are shared only when both this and ShareUnlocks are on.
        /// </summary>
        internal static ConfigEntry<bool> ShareBuiltTotems;
        /// <summary>
        /// Overrides travel by enum name and are parsed back by ParseOverride. An unrecognised name
        /// becomes PlayerChoice.
        /// </summary>
        internal static ConfigEntry<Override> ShowMapPins;
        internal static ConfigEntry<Override> ShowDiscoverableMapPins;
        /// <summary>
        /// On grants access only to players the synchronization manager reports as admins. Off
        /// denies it to everyone.
        /// </summary>
        internal static ConfigEntry<Override> AdminBypass;

        // Diagnostics.
        internal static ConfigEntry<bool> LogIconNames;

        /// <summary>
        /// Discoverable selects DiscoverableIconName and Unlocked selects UnlockedIconName when
        /// FilterIconsPostfix assigns icons.
        /// </summary>
        public enum PinStyle { Discoverable, Unlocked }
        /// <summary>
        /// PlayerChoice lets the patched Travel Totems method run. On and Off replace its result.
        /// </summary>
        public enum Override { PlayerChoice, On, Off }

        // Settings the server syncs to this player.
        private sealed class ServerState
        {
            /// <summary>
            /// Keys missing from a received state string keep these defaults. The Override fields
            /// start as PlayerChoice, the enum's first value.
            /// </summary>
            public bool SmallPins = true;
            public bool HideDuplicatePins = true;
            public bool ShareUnlocks = true;
            public Override ShowMapPins;
            public Override ShowDiscoverableMapPins;
            public Override AdminBypass;
            /// <summary>
            /// Maps a tracker bin index to the bitmask of totem IDs unlocked in that bin.
            /// </summary>
            public Dictionary<int, int> SharedUnlocks = new Dictionary<int, int>();
        }

        // Size of the location list when its icon flags were last set.
        private static int _lastLocationCount = -1;

        // Fields on ZoneSystem / ZoneLocation.
        private static FieldInfo _fLocations;
        /// <summary>
        /// Only one of these two may exist. GetLocationName tries the prefab reference first.
        /// </summary>
        private static FieldInfo _fPrefabName;   // prefab name string
        private static FieldInfo _fPrefab;       // prefab reference object
        /// <summary>
        /// A bool on each location type, which EnsureFlagsPrefix sets true for matching names.
        /// </summary>
        private static FieldInfo _fIconPlaced;

        // Name of the prefab reference, where the location holds one.
        private static PropertyInfo _pRefName;

        // Map icon list (version-independent: name + sprite).
        private static object _lastLocations;   // location list whose icon flags were last set
        /// <summary>
        /// The minimap icon list that already holds our entries. A new list instance triggers
        /// registration again.
        /// </summary>
        private static object _registeredList;
        /// <summary>
        /// Stays null until registration succeeds, and StylePinsPostfix does nothing while it is
        /// null.
        /// </summary>
        private static object _discoverableSprite;
        private static object _unlockedSprite;
        /// <summary>
        /// Limits the missing-sprite warning to one per run.
        /// </summary>
        private static bool _warnedNoSprite;

        // Map location pins.
        private static List<Vector3> _pinPositions = new List<Vector3>();
        /// <summary>
        /// Sorted text of our pin positions in whole metres. When it changes, Travel Totems' pins
        /// are refreshed.
        /// </summary>
        private static string _pinSignature = "";
        /// <summary>
        /// These pin fields are looked up lazily from the first minimap and pin data seen, then
        /// cached.
        /// </summary>
        private static FieldInfo _fLocationPins;
        private static FieldInfo _fPinIcon;
        private static FieldInfo _fPinDoubleSize;
        /// <summary>
        /// Set in ResolveSyncMembers. StylePinsPostfix calls it through ?., so a null value only
        /// skips rebuilding the marker.
        /// </summary>
        private static MethodInfo _mDestroyPinMarker;

        // Reflection members of ZRoutedRpc, ZNet, ZDO, ZoneSystem and Travel Totems.
        private static MethodInfo _mRegister, _mInvokeToServer, _mInvokeToPeer, _mIsServer;
        /// <summary>
        /// All set by ResolveSyncMembers. _syncReady is true only when every one of them was found.
        /// </summary>
        private static MethodInfo _mGetLocationIcons, _mGetSessionId;
        private static MethodInfo _mZdoGetInt, _mZdoSetInt, _mZdoSetOwner, _mZdoGetPosition, _mZdoGetPrefab;
        private static MethodInfo _mSendLocationIcons;
        private static MethodInfo _mGetTravelTotems, _mGetTotemType, _mAddKnownTotem, _mRefreshMapPins;
        private static FieldInfo _fLocalPlayer, _fKnownTotemIds, _fTrackerZdo;
        // Travel Totem piece prefab hashes, loaded from TravelTotems' own AssetManager.
        private static readonly HashSet<int> PiecePrefabHashes = new HashSet<int>();
        /// <summary>
        /// A GetTotemType result, compared after Convert.ToInt32. Totems of this type never go into
        /// the shared unlock bits.
        /// </summary>
        private const int TotemTypeAlwaysLock = 3;
        /// <summary>
        /// True only when every sync member resolved. Cleared for the rest of the run if a tick
        /// throws, after which Update only handles config reloads.
        /// </summary>
        private static bool _syncReady;

        // Registered RPC target and its reflection entry points.
        private static PropertyInfo _pRpcInstance, _pZNetInstance, _pZoneSystemInstance;
        /// <summary>
        /// The ZRoutedRpc our handlers are registered on. Seeing a different instance means a new
        /// session has started.
        /// </summary>
        private static object _registeredRpc;

        // Last value reported to the server; re-sent whenever it changes.
        private static string _lastReport;

        // Last state sent to clients; re-sent when it changes and on reconnect.
        private static string _lastServerSignature;

        // Client copy of the server's settings.
        private static ServerState _state;

        // Settings changed by editing the config file, applied on the next tick.
        private static volatile bool _configFileChanged;
        /// <summary>
        /// Starts 10 s in the past, so the first file change after startup reloads at once.
        /// </summary>
        private static float _lastReloadTime = -10f;
        /// <summary>
        /// Set by any SettingChanged event. It makes the next Update run a tick at once and passes
        /// settingsChanged to ServerTick.
        /// </summary>
        private static bool _settingsDirty;

        /// <summary>
        /// Counts down by frame time. A tick runs when it reaches zero or when settings are dirty.
        /// </summary>
        private float _tickTimer;
        /// <summary>
        /// Disposed in OnDestroy.
        /// </summary>
        private FileSystemWatcher _watcher;

        /// <summary>
        /// Binds every setting, starts watching the config file and patches the game. The bindings
        /// come first because the patches and the watcher's handler read them.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Turns TotemPins on or off.");
            LocationPrefix = Config.Bind("General", "LocationPrefix", "VV_TravelTotemLocation",
                "Server: locations whose prefab name starts with this get a map pin.");
            UseTravelTotemsIcon = Config.Bind("General", "UseTravelTotemsIcon", true,
                "Server: use a Travel Totems map icon. Requires TotemPins on the server AND every player. " +
                "Set false to use the vanilla IconName below instead (server-only install works, but the " +
                "other features need TotemPins on players too).");
            IconName = Config.Bind("General", "IconName", "StartTemple",
                "Server: vanilla location icon used only when UseTravelTotemsIcon is false (e.g. StartTemple). " +
                "With StartTemple, Travel Totems' AllowSelectDefaultSpawn treats pins as spawn points.");

            Style = Config.Bind("Pins", "PinStyle", PinStyle.Discoverable,
                "Icon for totems nobody has unlocked. Discoverable = Travel Totems' grey 'not yet unlocked' icon, " +
                "Unlocked = the normal totem icon. Server setting: players get the server's value.");
            SmallPins = Config.Bind("Pins", "SmallPins", true,
                "Draw TotemPins pins at normal pin size instead of the large trader-icon size. " +
                "Server setting: players get the server's value.");
            HideDuplicatePins = Config.Bind("Pins", "HideDuplicatePins", true,
                "Hide Travel Totems' own grey pin where a TotemPins pin already marks the same totem. " +
                "Server setting: players get the server's value.");

            ShareUnlocks = Config.Bind("Unlocks", "ShareUnlocks", true,
                "When one player unlocks a world totem, unlock it for every player. " +
                "Unlocks are added to each character, as if they had walked there. " +
                "Server setting: players get the server's value.");
            ShareBuiltTotems = Config.Bind("Unlocks", "ShareBuiltTotems", false,
                "Also share unlocks of totems players have built. When false, built totems stay per player.");

            ShowMapPins = Config.Bind("Travel Totems", "ShowMapPins", Override.On,
                "Overrides Travel Totems' ShowMapPins for every player. " +
                "On = always show totem pins on the map, Off = only while using a totem, " +
                "PlayerChoice = each player's own Travel Totems setting. Server setting: players get the server's value.");
            ShowDiscoverableMapPins = Config.Bind("Travel Totems", "ShowDiscoverableMapPins", Override.On,
                "Overrides Travel Totems' ShowDiscoverableMapPins for every player: grey pins for totems a player " +
                "knows about but hasn't unlocked. PlayerChoice = each player's own Travel Totems setting. " +
                "Server setting: players get the server's value.");
            AdminBypass = Config.Bind("Travel Totems", "AdminBypass", Override.PlayerChoice,
                "Overrides Travel Totems' AdminBypass for admins. Off = admins must unlock totems like everyone " +
                "else, On = admins can use and change every totem, PlayerChoice = each admin's own Travel Totems " +
                "setting. Server setting: players get the server's value.");

            LogIconNames = Config.Bind("Debug", "LogIconNames", false,
                "Log every map location icon name the game knows.");

            // Any bound setting change marks the settings dirty. The next Update consumes the flag
            // and treats it as a forced tick.
            Config.SettingChanged += (_, __) => _settingsDirty = true;
            WatchConfigFile();
            ApplyPatches();
        }

        private void OnDestroy()
        {
            // Stops file events once the plugin is destroyed. It is null if creating the watcher
            // failed.
            _watcher?.Dispose();
        }

        // Applies settings when the config file is edited by hand.
        private void WatchConfigFile()
        {
            try
            {
                // Watches only this plugin's config file within its folder.
                _watcher = new FileSystemWatcher(
                    Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath));
                // Watcher events arrive on a worker thread, so they only set the volatile flag.
                // Update performs the reload on the main thread.
                _watcher.Changed += (_, __) => _configFileChanged = true;
                _watcher.Created += (_, __) => _configFileChanged = true;
                // Created and Renamed count too, since a file can be replaced rather than written
                // in place.
                _watcher.Renamed += (_, __) => _configFileChanged = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not watch the config file; changes need a restart: " + e.Message);
            }
        }

        /// <summary>
        /// Resolves reflection targets and then patches. Without the location fields nothing is
        /// patched. Missing Travel Totems members only turn off the sync and the setting-override
        /// hooks.
        /// </summary>
        private static void ApplyPatches()
        {
            // Builds a HarmonyMethod from one of this class's static methods, looked up by name.
            HarmonyMethod Hm(string name) => new HarmonyMethod(AccessTools.Method(typeof(TotemPinsPlugin), name));

            if (!ResolveLocationFields())
            {
                return;
            }

            // The location and minimap patches below are still applied when this fails. Only the
            // RPC sync and the Travel Totems hooks depend on it.
            _syncReady = ResolveSyncMembers();
            if (!_syncReady)
            {
                Log.LogWarning("Could not hook Travel Totems; unlock sharing and setting overrides are off.");
            }

            var harmony = new Harmony(Guid);
            int patched = 0;

            // --- Choosing which locations get map pins (server) ---
            // PlaceLocations and GetLocationIcons both flag the totem locations for map icons.
            foreach (var method in AccessTools.TypeByName("ZoneSystem").GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Methods are matched by name only, so every overload with this name gets the
                // prefix.
                if (method.Name == "PlaceLocations")
                {
                    harmony.Patch(method, prefix: Hm(nameof(EnsureFlagsPrefix)));
                    patched++;
                }
                else if (method.Name == "GetLocationIcons")
                {
                    // The prefix makes sure flags are set before icons are collected, and the
                    // postfix then rewrites the filled icon dictionary.
                    harmony.Patch(method, prefix: Hm(nameof(EnsureFlagsPrefix)), postfix: Hm(nameof(FilterIconsPostfix)));
                    patched++;
                }
            }

            // --- Map icons and client pin styling (all versions) ---
            var mapType = AccessTools.TypeByName("Minimap");
            // Each Minimap hook is optional. A missing method only leaves that part unpatched.
            var mapStart = AccessTools.Method(mapType, "Start");
            var mapUpdate = AccessTools.Method(mapType, "UpdateLocationPins");
            if (mapStart != null)
            {
                // Registering both at Start and before every pin update lets registration retry
                // until Travel Totems' sprites exist.
                harmony.Patch(mapStart, postfix: Hm(nameof(RegisterIconsPatch)));
            }
            if (mapUpdate != null)
            {
                // The prefix makes sure our icons are registered before pins are built, and the
                // postfix restyles the pins they produced.
                harmony.Patch(mapUpdate, prefix: Hm(nameof(RegisterIconsPatch)), postfix: Hm(nameof(StylePinsPostfix)));
            }

            // --- Travel Totems hooks ---
            if (_syncReady)
            {
                // These hooks are applied only when sync is ready, because they read the synced
                // _state and reflected members.
                var travelTotems = AccessTools.TypeByName("VentureValheim.TravelTotems.TravelTotemsPlugin");
                var totemMap = AccessTools.TypeByName("VentureValheim.TravelTotems.TravelTotemMap");
                PatchIfFound(harmony, AccessTools.Method(travelTotems, "GetShowMapPins"), Hm(nameof(ShowMapPinsPrefix)));
                PatchIfFound(harmony, AccessTools.Method(travelTotems, "GetShowDiscoverableMapPins"), Hm(nameof(ShowDiscoverablePrefix)));
                PatchIfFound(harmony, AccessTools.Method(travelTotems, "AdminAccess"), Hm(nameof(AdminAccessPrefix)));
                // This prefix can skip Travel Totems' own pin where one of ours already marks the
                // same totem.
                PatchIfFound(harmony, AccessTools.Method(totemMap, "AddMapPin"), Hm(nameof(AddMapPinPrefix)));
            }

            // The count covers only the ZoneSystem location methods, not the minimap or Travel
            // Totems hooks.
            Log.LogInfo($"TotemPins {Version} loaded ({patched} location methods patched, " +
                        $"Travel Totems hooks {(_syncReady ? "on" : "off")}).");
        }

        // Patches a Travel Totems method with a prefix, if the method exists.
        private static void PatchIfFound(Harmony harmony, MethodInfo target, HarmonyMethod prefix)
        {
            // A missing target disables only that one override. The other patches still apply.
            if (target == null)
            {
                Log.LogWarning("Travel Totems method not found; one setting override won't work.");
                return;
            }
            harmony.Patch(target, prefix: prefix);
        }

        // ZoneLocation holds either a prefab name string or a prefab reference, depending on the game version.
        private static bool ResolveLocationFields()
        {
            var zoneSystemType = AccessTools.TypeByName("ZoneSystem");
            // Tries the top-level type name first, then the nested form.
            var locationType = AccessTools.TypeByName("ZoneLocation") ?? AccessTools.TypeByName("ZoneSystem+ZoneLocation");
            if (zoneSystemType == null || locationType == null)
            {
                Log.LogError("Could not find ZoneSystem/ZoneLocation - game version not supported.");
                return false;
            }

            _fLocations = AccessTools.Field(zoneSystemType, "m_locations");
            _fPrefabName = AccessTools.Field(locationType, "m_prefabName");   // string
            _fPrefab = AccessTools.Field(locationType, "m_prefab");           // prefab reference object
            _fIconPlaced = AccessTools.Field(locationType, "m_iconPlaced");
            if (_fPrefab != null)
            {
                // The Name property of the prefab reference's type. If it is absent, only
                // m_prefabName is used.
                _pRefName = AccessTools.Property(_fPrefab.FieldType, "Name");
            }

            // m_locations and m_iconPlaced are required, and at least one of the two name sources
            // must exist.
            if (_fLocations == null || _fIconPlaced == null || (_fPrefab == null && _fPrefabName == null))
            {
                Log.LogError("Expected ZoneSystem/ZoneLocation fields are missing - game version not supported.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds every game and Travel Totems member the sync and overrides use. It returns true
        /// only if all of them are found and the set holds exactly three piece hashes.
        /// </summary>
        private static bool ResolveSyncMembers()
        {
            var rpcType = AccessTools.TypeByName("ZRoutedRpc");
            var znetType = AccessTools.TypeByName("ZNet");
            var zoneSystemType = AccessTools.TypeByName("ZoneSystem");
            var zdoType = AccessTools.TypeByName("ZDO");
            var zdoMan = AccessTools.TypeByName("ZDOMan");
            var playerType = AccessTools.TypeByName("Player");
            var mapType = AccessTools.TypeByName("Minimap");
            var totemsType = AccessTools.TypeByName("VentureValheim.TravelTotems.TravelTotems");
            var playerComp = AccessTools.TypeByName("VentureValheim.TravelTotems.TravelTotemPlayer");
            var portalComp = AccessTools.TypeByName("VentureValheim.TravelTotems.TravelTotemPortal");
            var totemMap = AccessTools.TypeByName("VentureValheim.TravelTotems.TravelTotemMap");
            var assetMgr = AccessTools.TypeByName("VentureValheim.TravelTotems.AssetManager");
            if (rpcType == null || znetType == null || zoneSystemType == null || zdoType == null ||
                zdoMan == null || playerType == null || mapType == null || totemsType == null ||
                playerComp == null || portalComp == null || totemMap == null || assetMgr == null)
            {
                return false;
            }

            _pRpcInstance = AccessTools.Property(rpcType, "instance");
            _pZNetInstance = AccessTools.Property(znetType, "instance");
            _pZoneSystemInstance = AccessTools.Property(zoneSystemType, "instance");

            // Picks members by shape: the one-type-argument Register with two parameters,
            // InvokeRoutedRPC(string, args) to reach the server, and InvokeRoutedRPC(long, string,
            // args) to reach a peer.
            foreach (var m in rpcType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var ps = m.GetParameters();
                if (m.Name == "Register" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1 && ps.Length == 2)
                {
                    // Closed over string, so registered handlers take (long sender, string
                    // payload) and match Action<long, string> in Register.
                    _mRegister = m.MakeGenericMethod(typeof(string));
                }
                else if (m.Name == "InvokeRoutedRPC" && ps.Length == 2 && ps[0].ParameterType == typeof(string))
                {
                    _mInvokeToServer = m;
                }
                else if (m.Name == "InvokeRoutedRPC" && ps.Length == 3 && ps[0].ParameterType == typeof(long) && ps[1].ParameterType == typeof(string))
                {
                    _mInvokeToPeer = m;
                }
            }
            _mIsServer = AccessTools.Method(znetType, "IsServer", Type.EmptyTypes);
            _mSendLocationIcons = AccessTools.Method(zoneSystemType, "SendLocationIcons", new Type[] { typeof(long) });
            _mGetLocationIcons = AccessTools.Method(zoneSystemType, "GetLocationIcons");
            _mGetSessionId = AccessTools.Method(zdoMan, "GetSessionID", Type.EmptyTypes);
            // GetInt is called with an explicit default. GetTotems and RPC_Report pass -1 or 0 and
            // treat that value as unset.
            _mZdoGetInt = AccessTools.Method(zdoType, "GetInt", new Type[] { typeof(string), typeof(int) });
            _mZdoSetInt = AccessTools.Method(zdoType, "Set", new Type[] { typeof(string), typeof(int) });
            // RPC_Report takes ownership of the tracker ZDO before writing to it.
            _mZdoSetOwner = AccessTools.Method(zdoType, "SetOwner", new Type[] { typeof(long) });
            _mZdoGetPosition = AccessTools.Method(zdoType, "GetPosition", Type.EmptyTypes);
            _mZdoGetPrefab = AccessTools.Method(zdoType, "GetPrefab", Type.EmptyTypes);

            _mGetTravelTotems = AccessTools.Method(totemsType, "GetTravelTotems", Type.EmptyTypes);
            _mGetTotemType = AccessTools.Method(portalComp, "GetTotemType", new Type[] { zdoType });
            _mAddKnownTotem = AccessTools.Method(playerComp, "AddKnownTotem", new Type[] { typeof(int), typeof(int) });
            _mRefreshMapPins = AccessTools.Method(totemMap, "RefreshMapPins", Type.EmptyTypes);
            _mDestroyPinMarker = AccessTools.Method(mapType, "DestroyPinMarker");

            // These are static fields, read later with a null target.
            _fTrackerZdo = AccessTools.Field(totemsType, "TravelTotemTrackerZDO");
            _fKnownTotemIds = AccessTools.Field(playerComp, "KnownTravelTotemIDs");
            _fLocalPlayer = AccessTools.Field(playerType, "m_localPlayer");

            foreach (string field in new string[] { "TravelTotemPieceHash", "TravelTotemPieceMistlandsHash", "TravelTotemPieceAshlandsHash" })
            {
                object h = AccessTools.Field(assetMgr, field)?.GetValue(null);
                // Missing or non-int fields are skipped, which then fails the count check below.
                if (h is int)
                {
                    PiecePrefabHashes.Add((int)h);
                }
            }

            // The Count == 3 check also fails if two fields hold the same hash, because the set
            // keeps one copy.
            return _pRpcInstance != null && _pZNetInstance != null && _pZoneSystemInstance != null &&
                _mRegister != null && _mInvokeToServer != null && _mInvokeToPeer != null && _mIsServer != null &&
                _mSendLocationIcons != null && _mGetLocationIcons != null && _mGetSessionId != null &&
                _mZdoGetInt != null && _mZdoSetInt != null && _mZdoSetOwner != null && _mZdoGetPosition != null && _mZdoGetPrefab != null &&
                _mGetTravelTotems != null && _mGetTotemType != null && _mAddKnownTotem != null && _mRefreshMapPins != null && _mDestroyPinMarker != null &&
                _fTrackerZdo != null && _fKnownTotemIds != null && _fLocalPlayer != null && PiecePrefabHashes.Count == 3;
        }

        // ------------------------------------------------------------------
        // Syncing settings, unlocks and pin style
        // ------------------------------------------------------------------

        private void Update()
        {
            // The reload happens here on the main thread, not in the watcher callback.
            if (_configFileChanged)
            {
                // A change within a second of the last reload stays flagged until the second is up.
                if (Time.realtimeSinceStartup - _lastReloadTime > 1f)
                {
                    // The flag is cleared before reloading, so an edit made during the reload sets
                    // it again. For example, a change 0.4 s after a reload waits until a full
                    // second has passed.
                    _configFileChanged = false;
                    _lastReloadTime = Time.realtimeSinceStartup;
                    try { Config.Reload(); } catch (Exception e) { Log.LogWarning("Could not reload config: " + e.Message); }
                }
            }

            // Without resolved members there is nothing to sync, but config reloads above still
            // work.
            if (!_syncReady)
            {
                return;
            }
            // With TickInterval 2 and 60 fps, the body runs about every 120 frames, or on the very
            // next frame after a setting changes.
            _tickTimer -= Time.deltaTime;
            if (_tickTimer > 0f && !_settingsDirty)
            {
                return;
            }
            _tickTimer = TickInterval;
            // The dirty flag is copied and then cleared, so a change raised during this tick is
            // handled on the next one.
            bool settingsChanged = _settingsDirty;
            _settingsDirty = false;

            try
            {
                object rpc = _pRpcInstance.GetValue(null, null);
                if (rpc == null)
                {
                    // Left the game: forget session state. _state must go too, so AdminAccessPrefix and the
                    // other Travel Totems overrides stop acting on a previous server's settings.
                    if (_registeredRpc != null)
                    {
                        // The reset only happens if a session was registered, so the main menu
                        // does not reset state every tick.
                        ResetSession();
                    }
                    return;
                }
                // A new RPC instance means a new connection. The old session's state is dropped
                // before the handlers are registered on it.
                if (rpc != _registeredRpc)
                {
                    ResetSession();
                    Register(rpc, RpcReport, nameof(RPC_Report));
                    Register(rpc, RpcState, nameof(RPC_State));
                    _registeredRpc = rpc;
                }

                // A host is both server and player, so ServerTick and PlayerTick can both run in
                // the same tick.
                if (IsServer())
                {
                    ServerTick(rpc, settingsChanged);
                }

                if (Enabled.Value && _fLocalPlayer.GetValue(null) != null)
                {
                    PlayerTick(rpc);
                }
            }
            catch (Exception e)
            {
                // Any reflection failure turns syncing off for the rest of the run instead of
                // throwing every tick.
                _syncReady = false;
                Log.LogWarning("TotemPins sync failed and is now off: " + e.Message);
            }
        }

        /// <summary>
        /// Wraps one of this class's static handlers as Action&lt;long, string&gt; and registers it
        /// on the RPC under the given name.
        /// </summary>
        private static void Register(object rpc, string name, string handler)
        {
            var action = Delegate.CreateDelegate(
                typeof(Action<long, string>), AccessTools.Method(typeof(TotemPinsPlugin), handler));
            _mRegister.Invoke(rpc, new object[] { name, action });
        }

        // New game session (left the world or connected somewhere new).
        private static void ResetSession()
        {
            // Travel Totems pins need a refresh only if a server's overrides had been in effect.
            bool hadState = _state != null;
            _registeredRpc = null;
            _lastReport = null;
            _lastServerSignature = null;
            _state = null;
            _pinSignature = "";
            // With no positions, AddMapPinPrefix lets every Travel Totems pin through until
            // StylePinsPostfix fills the list again.
            _pinPositions = new List<Vector3>();
            if (hadState)
            {
                RefreshTravelTotemsPins();
            }
        }

        /// <summary>
        /// Reads the local player's known-totem list, where the index is the bin and the value is
        /// its ID bitmask. It adds any shared unlocks the player lacks, then reports the non-zero
        /// bins to the server when the text has changed.
        /// </summary>
        private static void PlayerTick(object rpc)
        {
            var known = _fKnownTotemIds.GetValue(null) as IList<int>;
            if (known == null)
            {
                return;
            }

            // Apply the server's shared unlocks, then report our own.
            if (_state != null && _state.ShareUnlocks)
            {
                foreach (var unlocks in _state.SharedUnlocks)
                {
                    // Bins past the end of the list count as empty, so all of their shared bits
                    // are treated as missing.
                    int current = unlocks.Key < known.Count ? known[unlocks.Key] : 0;
                    // For example, shared 0b1011 with current 0b0010 gives missing 0b1001, so only
                    // the two new IDs are added.
                    int missing = unlocks.Value & ~current;
                    if (missing != 0)
                    {
                        // AddKnownTotem is static and receives the bin and only the bits being
                        // added.
                        _mAddKnownTotem.Invoke(null, new object[] { unlocks.Key, missing });
                    }
                }
            }

            var bins = new List<string>();
            for (int bin = 0; bin < known.Count; bin++)
            {
                if (known[bin] != 0)
                {
                    // The report format is bin:mask joined by ';'. For example, bins 0 and 2 with
                    // masks 5 and 8 give '0:5;2:8'.
                    bins.Add(bin + ":" + known[bin]);
                }
            }
            string report = string.Join(";", bins.ToArray());
            // An unchanged report is not resent. _lastReport is reset per session, so the first
            // report after connecting always goes out.
            if (report == _lastReport)
            {
                return;
            }
            // _lastReport is updated only after the send, so a throwing invoke leaves it
            // unchanged.
            _mInvokeToServer.Invoke(rpc, new object[] { RpcReport, new object[] { report } });
            _lastReport = report;
        }

        /// <summary>
        /// Runs on the server each tick. It re-sends location icons and the state to all peers when
        /// the unlocked world totem count or the state string changes, or when settings changed.
        /// </summary>
        private static void ServerTick(object rpc, bool settingsChanged)
        {
            if (settingsChanged)
            {
                // Forgets the flagged list, so the next EnsureFlagsPrefix rescans with the
                // possibly changed LocationPrefix.
                _lastLocations = null;
            }
            if (!Enabled.Value)
            {
                return;
            }

            string state = BuildState(out int unlockedWorldTotems);
            // For example, 3 unlocked world totems and state S give '3|S'. The count is added
            // because it can change which icons FilterIconsPostfix drops even when the shared bits
            // do not.
            string signature = unlockedWorldTotems + "|" + state;
            if (!settingsChanged && signature == _lastServerSignature)
            {
                return;
            }

            // The first signature after a session reset only records a baseline and sends nothing.
            bool firstTick = _lastServerSignature == null;
            _lastServerSignature = signature;
            if (firstTick)
            {
                return;   // clients already get everything on connect
            }

            // Newly unlocked totems change which location pins are shown, so re-send the location icons.
            object zoneSystem = _pZoneSystemInstance.GetValue(null, null);
            if (zoneSystem != null)
            {
                // Peer 0 is used here and in the call below to address every peer. Resending icons
                // lets clients drop pins at newly unlocked totems.
                _mSendLocationIcons.Invoke(zoneSystem, new object[] { 0L });
            }
            _mInvokeToPeer.Invoke(rpc, new object[] { 0L, RpcState, new object[] { state } });
        }

        // Server: records a client's reported unlocks (never removing any) and answers with the current state.
        private static void RPC_Report(long sender, string report)
        {
            // Bits are only ever OR'd into the tracker, so a report listing fewer unlocks never
            // removes any.
            try
            {
                // Runs only on the server, so a client receiving this RPC does nothing.
                if (!Enabled.Value || !IsServer())
                {
                    return;
                }

                object tracker = _fTrackerZdo.GetValue(null);
                if (tracker != null && !string.IsNullOrEmpty(report))
                {
                    bool owned = false;
                    foreach (string bin in report.Split(';'))
                    {
                        var parts = bin.Split(':');
                        int id, reported;
                        // Malformed entries and negative bins are skipped one by one. The rest of
                        // the report still counts.
                        if (parts.Length != 2 || !int.TryParse(parts[0], out id) ||
                            !int.TryParse(parts[1], out reported) || id < 0)
                        {
                            continue;
                        }
                        string key = VisitedKeyPrefix + id;
                        int known = (int)_mZdoGetInt.Invoke(tracker, new object[] { key, 0 });
                        // For example, reported 0b0110 with stored 0b0100 gives add 0b0010, and
                        // 0b0110 is written back.
                        int add = reported & ~known;
                        if (add != 0)
                        {
                            // Ownership is claimed at most once per report, and only when
                            // something must be written.
                            if (!owned)
                            {
                                // Takes the tracker with this server's session ID before the first
                                // write.
                                _mZdoSetOwner.Invoke(tracker, new object[] { _mGetSessionId.Invoke(null, null) });
                                owned = true;
                            }
                            _mZdoSetInt.Invoke(tracker, new object[] { key, known | add });
                        }
                    }
                }

                // Replies to the sender even when nothing was added, so a freshly connected client
                // still receives the state.
                object rpc = _pRpcInstance.GetValue(null, null);
                if (rpc != null)
                {
                    _mInvokeToPeer.Invoke(rpc, new object[] {
                        sender, RpcState, new object[] { BuildState(out _) }
                    });
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not record totem unlocks: " + e.Message);
            }
        }

        /// <summary>
        /// Rebuilds the client's ServerState from '|'-separated key=value parts. Unknown keys are
        /// ignored, and missing keys keep the defaults.
        /// </summary>
        private static void RPC_State(long sender, string message)
        {
            try
            {
                if (!Enabled.Value || message == null)
                {
                    return;
                }
                var state = new ServerState();
                foreach (string part in message.Split('|'))
                {
                    int eq = part.IndexOf('=');
                    // eq <= 0 skips parts that have no '=' or an empty key.
                    if (eq <= 0)
                    {
                        continue;
                    }
                    string key = part.Substring(0, eq);
                    string value = part.Substring(eq + 1);
                    switch (key)
                    {
                        // Only the exact text "1" means true.
                        case "small": state.SmallPins = value == "1"; break;
                        case "dedupe": state.HideDuplicatePins = value == "1"; break;
                        case "share": state.ShareUnlocks = value == "1"; break;
                        case "mappins": state.ShowMapPins = ParseOverride(value); break;
                        case "discover": state.ShowDiscoverableMapPins = ParseOverride(value); break;
                        case "bypass": state.AdminBypass = ParseOverride(value); break;
                        case "unlocks":
                            // An empty unlocks value splits into one empty entry, which fails to
                            // parse and adds nothing.
                            foreach (string pair in value.Split(','))
                            {
                                var kv = pair.Split(':');
                                int id, bits;
                                if (kv.Length == 2 && int.TryParse(kv[0], out id) && int.TryParse(kv[1], out bits) && id >= 0)
                                {
                                    // If a bin is repeated, its last value wins.
                                    state.SharedUnlocks[id] = bits;
                                }
                            }
                            break;
                    }
                }

                var old = _state;
                _state = state;
                // Refreshes Travel Totems pins on the first state of a session, or when a setting
                // that affects them changes. SmallPins and the unlock bits alone do not trigger
                // it.
                if (old == null || old.ShowMapPins != state.ShowMapPins ||
                    old.ShowDiscoverableMapPins != state.ShowDiscoverableMapPins ||
                    old.AdminBypass != state.AdminBypass || old.HideDuplicatePins != state.HideDuplicatePins)
                {
                    RefreshTravelTotemsPins();
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not read TotemPins settings from the server: " + e.Message);
            }
        }

        private static Override ParseOverride(string value)
        {
            Override parsed;
            // Names must match exactly, as sent by BuildState. Any rejected text gives
            // PlayerChoice.
            return Enum.TryParse(value, out parsed) ? parsed : Override.PlayerChoice;
        }

        private static bool IsServer()
        {
            // Returns false whenever ZNet has no instance.
            object znet = _pZNetInstance?.GetValue(null, null);
            return znet != null && (bool)_mIsServer.Invoke(znet, null);
        }

        /// <summary>
        /// One Travel Totems totem, read from its ZDO and the shared tracker.
        /// </summary>
        private sealed class TotemInfo
        {
            public Vector3 Position;
            /// <summary>
            /// Id is used as a mask within its bin's tracker value.
            /// </summary>
            public int Bin;
            public int Id;
            public bool Unlocked;
            /// <summary>
            /// True when the ZDO's prefab hash is one of the buildable totem pieces.
            /// </summary>
            public bool Built;
            public bool AlwaysLock;
        }

        /// <summary>
        /// Lists every totem Travel Totems returns, reading each tracker bin once. It returns an
        /// empty list when the tracker or the totem list is missing.
        /// </summary>
        private static List<TotemInfo> GetTotems()
        {
            var totems = new List<TotemInfo>();
            object tracker = _fTrackerZdo.GetValue(null);
            var list = tracker == null ? null : _mGetTravelTotems.Invoke(null, null) as IList;
            if (tracker == null || list == null)
            {
                return totems;
            }

            var visited = new Dictionary<int, int>();
            foreach (object zdo in list)
            {
                if (zdo == null)
                {
                    continue;
                }
                // The -1 defaults mark ZDOs without a bin or ID. Those, and any with ID 0, are
                // skipped.
                int bin = (int)_mZdoGetInt.Invoke(zdo, new object[] { "VV_TotemIDBin", -1 });
                int id = (int)_mZdoGetInt.Invoke(zdo, new object[] { "VV_TotemID", -1 });
                if (bin < 0 || id <= 0)
                {
                    continue;
                }
                int unlocked;
                // Caches tracker values per bin, so many totems in one bin cost a single ZDO read.
                if (!visited.TryGetValue(bin, out unlocked))
                {
                    // For example, a tracker value of 0b0101 for bin 2 makes totems with IDs 1 and
                    // 4 in bin 2 unlocked, but not ID 2.
                    visited[bin] = unlocked =
                        (int)_mZdoGetInt.Invoke(tracker, new object[] { VisitedKeyPrefix + bin, 0 });
                }
                totems.Add(new TotemInfo {
                    Position = (Vector3)_mZdoGetPosition.Invoke(zdo, null),
                    Bin = bin,
                    Id = id,
                    Unlocked = (unlocked & id) != 0,
                    Built = PiecePrefabHashes.Contains((int)_mZdoGetPrefab.Invoke(zdo, null)),
                    AlwaysLock = Convert.ToInt32(_mGetTotemType.Invoke(null, new object[] { zdo })) == TotemTypeAlwaysLock
                });
            }
            return totems;
        }

        // Server -> client state: pin settings, overrides and the shared unlock bits per bin.
        private static string BuildState(out int unlockedWorldTotems)
        {
            // Counts every unlocked unbuilt totem, even when sharing is off, because the count
            // also drives icon re-sends in ServerTick.
            unlockedWorldTotems = 0;
            // Sorted by bin so the same unlocks always give the same text, which keeps the server
            // signature stable.
            var unlocks = new SortedDictionary<int, int>();
            foreach (var t in GetTotems())
            {
                if (!t.Unlocked)
                {
                    continue;
                }
                if (!t.Built)
                {
                    unlockedWorldTotems++;
                }
                // When sharing is off, or the totem is always-lock, it stays out of the shared
                // bits.
                if (!ShareUnlocks.Value || t.AlwaysLock)
                {
                    continue;
                }
                if (t.Built && !ShareBuiltTotems.Value)
                {
                    continue;
                }
                int bits;
                unlocks.TryGetValue(t.Bin, out bits);
                // TryGetValue leaves bits at 0 for a new bin.
                unlocks[t.Bin] = bits | t.Id;
            }

            var parts = new List<string>();
            foreach (var unlock in unlocks)
            {
                parts.Add(unlock.Key + ":" + unlock.Value);
            }
            // For example:
            // 'small=1|dedupe=1|share=1|mappins=On|discover=On|bypass=PlayerChoice|unlocks=0:5,3:2'.
            // RPC_State reads these same keys back.
            return $"small={(SmallPins.Value ? "1" : "0")}" +
                   $"|dedupe={(HideDuplicatePins.Value ? "1" : "0")}" +
                   $"|share={(ShareUnlocks.Value ? "1" : "0")}" +
                   $"|mappins={ShowMapPins.Value}" +
                   $"|discover={ShowDiscoverableMapPins.Value}" +
                   $"|bypass={AdminBypass.Value}" +
                   "|unlocks=" + string.Join(",", parts.ToArray());
        }

        // ------------------------------------------------------------------
        // Map location icons
        // ------------------------------------------------------------------

        // Prefers the prefab reference's name, falling back to the prefab name string.
        private static string GetLocationName(object zoneLocation)
        {
            if (_fPrefab != null && _pRefName != null)
            {
                // Any failure reading the reference falls through to the string field below.
                try
                {
                    object prefab = _fPrefab.GetValue(zoneLocation);
                    if (prefab != null)
                    {
                        string name = _pRefName.GetValue(prefab, null) as string;
                        if (!string.IsNullOrEmpty(name))
                        {
                            return name;
                        }
                    }
                }
                catch (Exception) { }
            }
            // Null when neither source gives a name. EnsureFlagsPrefix skips those locations.
            return _fPrefabName?.GetValue(zoneLocation) as string;
        }

        /// <summary>
        /// Sets m_iconPlaced on every location type whose name starts with LocationPrefix. It runs
        /// before ZoneSystem places locations or collects their icons.
        /// </summary>
        private static void EnsureFlagsPrefix(object __instance)
        {
            if (!Enabled.Value || __instance == null)
            {
                return;
            }

            try
            {
                if (!(_fLocations.GetValue(__instance) is IList locations))
                {
                    return;
                }
                // Skips the scan while the same list with the same count was already handled.
                // ServerTick clears _lastLocations after a settings change to force a rescan.
                if (object.ReferenceEquals(locations, _lastLocations) && locations.Count == _lastLocationCount)
                {
                    return;
                }
                _lastLocations = locations;
                _lastLocationCount = locations.Count;

                string prefix = LocationPrefix.Value;
                int flagged = 0;
                foreach (object zoneLocation in locations)
                {
                    if (zoneLocation == null)
                    {
                        continue;
                    }
                    string name = GetLocationName(zoneLocation);
                    if (name == null || !name.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Writes only when the flag is false. Types that were already flagged still
                    // count toward the log total.
                    if (!(bool)_fIconPlaced.GetValue(zoneLocation))
                    {
                        _fIconPlaced.SetValue(zoneLocation, true);
                    }
                    flagged++;
                }
                Log.LogInfo($"Flagged {flagged} location type(s) matching '{prefix}' for map icons.");
            }
            catch (Exception e)
            {
                Log.LogWarning("EnsureFlags failed: " + e.Message);
            }
        }

        /// <summary>
        /// __0 is the dictionary GetLocationIcons filled, with positions as keys and icon names as
        /// values. Matching names are rewritten to our icon, after icons at unlocked world totems
        /// are dropped on the server.
        /// </summary>
        private static void FilterIconsPostfix(object __0)
        {
            if (!Enabled.Value || !(__0 is IDictionary icons) || icons.Count == 0)
            {
                return;
            }

            try
            {
                string prefix = LocationPrefix.Value;
                var totemPins = new List<object>();
                foreach (DictionaryEntry entry in icons)
                {
                    if (entry.Value is string icon && icon.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        totemPins.Add(entry.Key);
                    }
                }
                if (totemPins.Count == 0)
                {
                    return;
                }

                // Drop our pin where a world totem is already unlocked. Server only: this reads world
                // state directly.
                if (_syncReady && IsServer())
                {
                    var worldPositions = new List<Vector3>();
                    foreach (var totem in GetTotems())
                    {
                        if (totem.Unlocked && !totem.Built)   // built totems don't get a TotemPins pin
                        {
                            worldPositions.Add(totem.Position);
                        }
                    }
                    // Iterates backwards so RemoveAt keeps the remaining indexes valid. It stops
                    // early when there are no unlocked positions.
                    for (int i = totemPins.Count - 1; i >= 0 && worldPositions.Count > 0; i--)
                    {
                        if (IsNear((Vector3)totemPins[i], worldPositions))
                        {
                            icons.Remove(totemPins[i]);
                            totemPins.RemoveAt(i);
                        }
                    }
                }

                // With UseTravelTotemsIcon off, the configured vanilla name is used. With it on,
                // Style picks one of the two names RegisterIconsPatch adds.
                string iconName = !UseTravelTotemsIcon.Value ? IconName.Value :
                    (Style.Value == PinStyle.Unlocked ? UnlockedIconName : DiscoverableIconName);
                foreach (object pos in totemPins)
                {
                    // The keys were copied into totemPins first, so assigning here does not
                    // disturb an ongoing enumeration.
                    icons[pos] = iconName;
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Filtering location icons failed: " + e.Message);
            }
        }

        /// <summary>
        /// Compares only x and z, so height never prevents a match. A point exactly on the 20 m
        /// edge counts as near.
        /// </summary>
        private static bool IsNear(Vector3 pos, List<Vector3> others)
        {
            // Comparing squares avoids a square root. For example, a point 12 m east and 16 m
            // north gives 144 + 256 = 400, which matches.
            float maxSq = TotemMatchDistance * TotemMatchDistance;
            foreach (Vector3 other in others)
            {
                float dx = other.x - pos.x, dz = other.z - pos.z;
                if (dx * dx + dz * dz <= maxSq)
                {
                    return true;
                }
            }
            return false;
        }

        // Adds the Travel Totems sprites to the minimap's location icon list; retried until the
        // sprites are available.
        private static void RegisterIconsPatch(object __instance)
        {
            if (__instance == null || !Enabled.Value)
            {
                return;
            }

            try
            {
                var iconsField = AccessTools.Field(__instance.GetType(), "m_locationIcons");
                // A list already holding our entries is left alone, so repeated UpdateLocationPins
                // calls cost only a field read.
                if (!(iconsField?.GetValue(__instance) is IList list) || object.ReferenceEquals(list, _registeredList))
                {
                    return;
                }

                // The entry type comes from the list's generic argument. A non-generic list cannot
                // be extended.
                var entryType = list.GetType().IsGenericType ? list.GetType().GetGenericArguments()[0] : null;
                var fName = entryType == null ? null : AccessTools.Field(entryType, "m_name");
                var fIcon = entryType == null ? null : AccessTools.Field(entryType, "m_icon");
                if (fName == null || fIcon == null)
                {
                    // Marks the list as handled anyway, so the warning is logged once per list.
                    _registeredList = list;
                    Log.LogWarning("Minimap icon list has an unexpected format.");
                    return;
                }

                var names = new HashSet<string>();
                foreach (object entry in list)
                {
                    string name = entry == null ? null : fName.GetValue(entry) as string;
                    if (name != null)
                    {
                        names.Add(name);
                    }
                }
                if (LogIconNames.Value)
                {
                    Log.LogInfo("Map location icons: " + string.Join(", ", names));
                }

                // Travel Totems' TotemMapSprite (unlocked) / TotemDiscoverableMapSprite (locked) may not
                // be loaded yet.
                var assetManager = AccessTools.TypeByName("VentureValheim.TravelTotems.AssetManager");
                object discoverable = assetManager == null ? null :
                    AccessTools.Property(assetManager, "TotemDiscoverableMapSprite")?.GetValue(null, null);
                object unlocked = assetManager == null ? null :
                    AccessTools.Property(assetManager, "TotemMapSprite")?.GetValue(null, null);
                // Returns before marking the list registered, so the next Start or
                // UpdateLocationPins call tries again.
                if (discoverable == null || unlocked == null)
                {
                    if (!_warnedNoSprite)
                    {
                        _warnedNoSprite = true;
                        Log.LogWarning("Travel Totems map sprites not available yet; will retry.");
                    }
                    return;
                }

                // Append only the missing entries, so icons added by other mods survive.
                AddIcon(DiscoverableIconName, discoverable);
                AddIcon(UnlockedIconName, unlocked);
                // The sprites are kept for StylePinsPostfix. A non-null _discoverableSprite tells
                // it that registration finished.
                _discoverableSprite = discoverable;
                _unlockedSprite = unlocked;
                _registeredList = list;
                Log.LogInfo("Registered Travel Totems map icons.");

                void AddIcon(string name, object sprite)
                {
                    // Names already present are skipped, so a list seen again gets no duplicate
                    // entries.
                    if (names.Contains(name))
                    {
                        return;
                    }
                    object entry = Activator.CreateInstance(entryType);
                    fName.SetValue(entry, name);
                    fIcon.SetValue(entry, sprite);
                    list.Add(entry);
                }
            }
            catch (Exception e)
            {
                // Clearing the marker makes the next call retry from the beginning.
                _registeredList = null;
                Log.LogWarning("Could not register totem map icons: " + e.Message);
            }
        }

        // Gives our location pins the Travel Totems sprite and the configured size, and refreshes
        // Travel Totems' pins when our pin set changes.
        private static void StylePinsPostfix(object __instance)
        {
            // Does nothing until RegisterIconsPatch has stored the sprites.
            if (!Enabled.Value || _discoverableSprite == null || __instance == null)
            {
                return;
            }

            try
            {
                // Cached once found. While the field is missing, it is looked up again on each
                // call.
                if (_fLocationPins == null)
                {
                    _fLocationPins = AccessTools.Field(__instance.GetType(), "m_locationPins");
                }
                object zoneSystem = _pZoneSystemInstance?.GetValue(null, null);
                if (!(_fLocationPins?.GetValue(__instance) is IDictionary pins) || zoneSystem == null ||
                    _mGetLocationIcons == null)
                {
                    return;
                }

                // Icon name per location position.
                var locationIcons = new Dictionary<Vector3, string>();
                // Because GetLocationIcons is patched, EnsureFlagsPrefix and FilterIconsPostfix
                // also run on this call, so the names match what the patches assign.
                _mGetLocationIcons.Invoke(zoneSystem, new object[] { locationIcons });

                // Falls back to the local setting until the server's state arrives.
                bool small = _state != null ? _state.SmallPins : SmallPins.Value;
                var found = new List<Vector3>();
                foreach (DictionaryEntry pin in pins)
                {
                    if (!(pin.Key is Vector3) || pin.Value == null)
                    {
                        continue;
                    }
                    var position = (Vector3)pin.Key;
                    // Pins with no icon entry, or with an icon name that is not ours, are left
                    // untouched.
                    if (!locationIcons.TryGetValue(position, out string iconName))
                    {
                        continue;
                    }
                    object sprite = iconName == DiscoverableIconName ? _discoverableSprite :
                                    (iconName == UnlockedIconName ? _unlockedSprite : null);
                    if (sprite == null)
                    {
                        continue;
                    }

                    found.Add(position);

                    object data = pin.Value;
                    if (_fPinIcon == null)
                    {
                        // Resolved from the first matching pin's data type.
                        _fPinIcon = AccessTools.Field(data.GetType(), "m_icon");
                        _fPinDoubleSize = AccessTools.Field(data.GetType(), "m_doubleSize");
                        if (_fPinIcon == null || _fPinDoubleSize == null)
                        {
                            return;
                        }
                    }

                    // Only touch changed pins, so the pin markers are not rebuilt every tick.
                    if (_fPinIcon.GetValue(data) != sprite || (bool)_fPinDoubleSize.GetValue(data) != !small)
                    {
                        // For example, with small pins on, a pin showing the wrong sprite or with
                        // double size set is switched to our sprite with m_doubleSize false.
                        _fPinIcon.SetValue(data, sprite);
                        _fPinDoubleSize.SetValue(data, !small);
                        // Destroying the marker makes the minimap build it again with the new
                        // sprite and size.
                        _mDestroyPinMarker?.Invoke(__instance, new object[] { data });
                    }
                }

                // Order-independent signature of the pins, to know when duplicates may have changed.
                found.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z));
                // Positions are truncated to whole metres. For example, (105.7, 0, -32.2) adds
                // '105,-32;'.
                var sb = new StringBuilder();
                foreach (Vector3 p in found)
                {
                    sb.Append((int)p.x).Append(',').Append((int)p.z).Append(';');
                }
                // Stored on every call for AddMapPinPrefix, even when the signature is unchanged.
                _pinPositions = found;
                if (sb.ToString() != _pinSignature)
                {
                    _pinSignature = sb.ToString();
                    // A change in our pins refreshes Travel Totems' pins only when duplicate
                    // hiding is on, so AddMapPinPrefix reapplies it.
                    if (_state != null ? _state.HideDuplicatePins : HideDuplicatePins.Value)
                    {
                        RefreshTravelTotemsPins();
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not update totem pins: " + e.Message);
            }
        }

        /// <summary>
        /// Asks Travel Totems to rebuild its pins, so the overrides and duplicate hiding take
        /// effect. A failure is only logged.
        /// </summary>
        private static void RefreshTravelTotemsPins()
        {
            try
            {
                _mRefreshMapPins?.Invoke(null, null);
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not refresh Travel Totems pins: " + e.Message);
            }
        }

        // Replaces a Travel Totems setting with the value the server synced; PlayerChoice leaves the
        // original method to decide.
        private static bool ApplyOverride(Override value, ref bool result)
        {
            if (!Enabled.Value || value == Override.PlayerChoice)
            {
                return true;
            }
            // For example, On sets the result to true and Off sets it to false. Returning false
            // skips the Travel Totems method.
            result = value == Override.On;
            return false;
        }

        // Travel Totems map pins.
        private static bool ShowMapPinsPrefix(ref bool __result) => ApplyOverride(_state != null ? _state.ShowMapPins : Override.PlayerChoice, ref __result);
        /// <summary>
        /// Before any state arrives, PlayerChoice leaves Travel Totems' own setting in effect.
        /// </summary>
        private static bool ShowDiscoverablePrefix(ref bool __result) => ApplyOverride(_state != null ? _state.ShowDiscoverableMapPins : Override.PlayerChoice, ref __result);
        /// <summary>
        /// Unlike the other overrides, On grants access only when the player is an admin, and Off
        /// always denies it.
        /// </summary>
        private static bool AdminAccessPrefix(ref bool __result)
        {
            Override value = _state != null ? _state.AdminBypass : Override.PlayerChoice;
            if (!Enabled.Value || value == Override.PlayerChoice)
            {
                return true;
            }
            __result = value == Override.On && IsAdmin();
            return false;
        }

        /// <summary>
        /// Reads PlayerIsAdmin from a synchronization manager found by name. A missing type,
        /// instance or property, or any exception, counts as not admin.
        /// </summary>
        private static bool IsAdmin()
        {
            try
            {
                var syncType = AccessTools.TypeByName("Jotunn.Managers.SynchronizationManager");
                object manager = syncType == null ? null : AccessTools.Property(syncType, "Instance")?.GetValue(null, null);
                object value = manager == null ? null : AccessTools.Property(syncType, "PlayerIsAdmin")?.GetValue(manager, null);
                return value is bool && (bool)value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Hides Travel Totems' own pin for totems that already have a TotemPins pin.
        private static bool AddMapPinPrefix(object __0, bool __1)
        {
            // The original method runs unchanged when the second argument is true, when the ZDO is
            // null, when duplicate hiding is off, or when we have no pins.
            if (__1 || __0 == null || !Enabled.Value || !(_state != null ? _state.HideDuplicatePins : HideDuplicatePins.Value) || _pinPositions.Count == 0)
            {
                return true;
            }
            try
            {
                // Returning false skips Travel Totems' pin when its ZDO lies within 20 m of one of
                // our pins.
                return !IsNear((Vector3)_mZdoGetPosition.Invoke(__0, null), _pinPositions);
            }
            catch (Exception)
            {
                // On any failure the original method runs, so a pin is never lost to an error.
                return true;
            }
        }
    }
}
