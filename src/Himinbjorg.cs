/*
 * Places and keeps one combat arena location per world. At load, Register builds a container from
 * vanilla building pieces, turns off their wear and hands it to the zone manager with a quantity
 * of zero, so world generation does not scatter it. For each world, Start resets the session state
 * and registers the raise RPC; Step then runs every frame. In Step, the server finds the arena or
 * searches for a site, settles it and puts the keeper in place, while each client looks the site
 * up and greets its player once nearby. Admins can raise the arena at their position with the
 * console command, which on a client reaches the server as an RPC and ends in the same Settle path
 * the search uses.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Himinbjörg – the combat arena: a location placed once in each world, with a stone tower, a ring of walls and
    /// braziers and a keeper at its foot. An admin can raise it where they stand with the console command 'mpl_arena raise'.
    /// </summary>
    public static class Himinbjorg
    {
        /// <summary>The location's prefab name.</summary>
        public const string LocationPrefab = "MPL_Loc_Himinbjorg";

        /// <summary>Client to server: please raise Himinbjörg here.</summary>
        public const string RaiseRpc = "MPL_ArenaRaise";

        /// <summary>Flag kept by a character who has already been greeted for the arena.</summary>
        public const string SeenKey = "MPL_ArenaSeen";

        /// <summary>Radius handed to the site checks.</summary>
        public const float SiteRadius = 24f;

        /// <summary>
        /// MinDistance and MaxDistance feed the location config and bound the automatic search.
        /// RingRadius sets the paved circle, with the ring walls 2 m and the braziers 3.5 m beyond
        /// it. RingReach is the smoothing radius of the levelled ground, and PinRange is the
        /// distance at which a player is greeted. FromYdalir is both the least distance kept from
        /// Ydalir and, in Step, the number of seconds before a failed search runs again.
        /// </summary>
        public const float MinDistance = 1000f;
        public const float MaxDistance = 3500f;
        public const float RingRadius = 11f;
        public const float RingReach = 26f;
        public const float NearRange = 70f;      // start no nearer another location than this
        public const float PinRange = 250f;
        public const float FromYdalir = 600f;

        /// <summary>The yaw the keeper and the banners face.</summary>
        public const float KeeperYaw = 180f;

        /// <summary>
        /// Courses is the tower's height in wall rows. MinRise is both the least altitude in the
        /// config and the fallback course height, and MaxDelta caps terrain unevenness in the
        /// config. RingStep, 64 m, reaches the neighbouring zones in Fits and is also handed to the
        /// search. The strings are vanilla prefab names looked up through the prefab manager.
        /// </summary>
        private const int Courses = 6;
        private const float MinRise = 2f;
        private const float MaxDelta = 5f;
        private const float RingStep = 64f;
        private const string TowerWall = "stone_wall_4x2";
        private const string RingWall = "stone_wall_2x1";
        private const string TopFloor = "stone_floor_2x2";
        private const string Brazier = "piece_brazierfloor01";
        private const string Banner = "piece_banner01";

        /// <summary>
        /// Zero means no site is known, so a site exactly at the world origin would read as
        /// unknown. The _next fields hold Time.time deadlines that throttle the checks in Step and
        /// EnsureKeeper.
        /// </summary>
        private static UnityEngine.Vector3 _where = UnityEngine.Vector3.zero;
        /// <summary>
        /// Guards the single attempt in Register, while the Registered property records whether the
        /// game accepted the location.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Set on the server once the world has been checked, and while a check is under way;
        /// Unsettle, Start and End clear it.
        /// </summary>
        private static bool _settled;
        private static float _nextCheck;
        private static float _nextLook;
        private static float _nextFind;
        private static float _nextKeeper;
        /// <summary>
        /// Set once the keeper pass has run for the current site, so the pass runs once per site
        /// unless Unsettle or Settle clears the flag.
        /// </summary>
        private static bool _keeperSet;
        /// <summary>
        /// Limits the greeting to one per session, while the per-character SeenKey flag keeps it
        /// from repeating across sessions.
        /// </summary>
        private static bool _greeted;

        /// <summary>
        /// Offset from the location's centre where the keeper stands: between the ring walls at 13
        /// m and the tower's near face at 17 m.
        /// </summary>
        public static readonly Vector3 KeeperSpot = new Vector3(0f, 0.1f, 15.2f);
        /// <summary>
        /// Centre of the tower's footprint in local space, outside the ring beyond the gate that
        /// faces +z.
        /// </summary>
        private static readonly Vector3 TowerAt = new Vector3(0f, 0f, 19f);
        /// <summary>
        /// The game's private SpawnLocation, found by reflection so Settle can build the location
        /// in a zone that is already generated; if the lookup finds nothing, Settle gives up.
        /// </summary>
        private static readonly MethodInfo SpawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");

        /// <summary>Whether the location was offered to the game at load.</summary>
        public static bool Registered { get; private set; }

        /// <summary>Whether this world is known to have a Himinbjörg.</summary>
        public static bool Known => _where != Vector3.zero;

        /// <summary>Where Himinbjörg stands.</summary>
        public static Vector3 Where => _where;

        /// <summary>Whether a spot is within 'range' of Himinbjörg.</summary>
        public static bool Near(Vector3 at, float range) =>
            Known && global::Utils.DistanceXZ(at, _where) <= range;

        /// <summary>Builds the location from vanilla pieces and offers it to the game, once per session.</summary>
        internal static void Register()
        {
            // The flag is set before the work, so a failure is not retried in the same session.
            if (_registered)
            {
                return;
            }

            _registered = true;
            try
            {
                GameObject container = ZoneManager.Instance.CreateLocationContainer(LocationPrefab);
                // Without a container there is nothing to build on, so Registered stays false for
                // the session.
                if (container == null)
                {
                    Plugin.Log.LogWarning("Could not make a location container for Himinbjörg.");
                    return;
                }

                // Build returns the count of parts placed. Parts whose prefab is missing are left
                // out with a warning, so the count can fall below the full 54.
                int built = Build(container);
                // Settled before the container is handed over, so the copies the game spawns keep
                // the wear settings.
                Settle(container);

                // Quantity 0: the game does not scatter it; EnsureSite places it once in a world.
                LocationConfig config = new LocationConfig
                {
                    Biome = ZoneManager.AnyBiomeOf(Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains),
                    Quantity = 0,
                    Unique = true,
                    MinDistance = MinDistance,
                    MaxDistance = MaxDistance,
                    MinDistanceFromSimilar = 0f,
                    ExteriorRadius = SiteRadius,
                    ClearArea = true,
                    RandomRotation = false,
                    SlopeRotation = false,
                    MinTerrainDelta = 0f,
                    MaxTerrainDelta = MaxDelta,
                    MinAltitude = MinRise,
                    InForest = false,
                    Group = LocationPrefab,
                    IconAlways = true,
                    IconPlaced = true
                };

                // fixReference is false because the pieces were instantiated from prefabs already
                // looked up in Place.
                CustomLocation location = new CustomLocation(container, fixReference: false, locationConfig: config);
                if (location.Location != null)
                {
                    // These values are set on the Location component as well as in the config, so
                    // random damage stays off and players cannot build inside.
                    location.Location.m_applyRandomDamage = false;
                    location.Location.m_noBuild = true;
                    location.Location.m_clearArea = true;
                }

                // Registered stays false when the location is refused, and every other path checks it.
                Registered = ZoneManager.Instance.AddCustomLocation(location);
                if (Registered)
                {
                    Plugin.Log.LogInfo("Built Himinbjörg from " + built + " pieces. It is placed once in a world when the arena is on.");
                }
            }
            catch (Exception e)
            {
                // An exception leaves Registered false, and that turns off Step, RaiseHere and
                // RaiseAt for the session.
                Plugin.Log.LogWarning("Could not register Himinbjörg: " + e);
            }
        }

        // ---- per-world life ---------------------------------------------------------------

        internal static void Start()
        {
            // Clears every timer and the found site, so each new world is checked from scratch,
            // then registers the handler for client raise requests when the routed RPC system
            // exists.
            _settled = false;
            _nextCheck = 0f;
            _nextLook = 0f;
            _nextFind = 0f;
            _nextKeeper = 0f;
            _keeperSet = false;
            _where = Vector3.zero;
            _greeted = false;
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<Vector3>(RaiseRpc, OnRaise);
            }
        }

        /// <summary>
        /// Clears the site and the one-shot flags so nothing carries into the next world; Start
        /// resets the timers.
        /// </summary>
        internal static void End()
        {
            _where = Vector3.zero;
            _greeted = false;
            _settled = false;
            _keeperSet = false;
        }

        /// <summary>Re-check this world on the next step.</summary>
        internal static void Unsettle()
        {
            // The found site in _where is kept. Clearing the keeper flag lets EnsureKeeper run
            // again once its 20-second timer allows.
            _settled = false;
            _keeperSet = false;
        }

        // ---- runtime driver ---------------------------------------------------------------

        internal static void Step(float dt)
        {
            // Nothing runs until the location is registered, the arena setting is on and the
            // game's zone and network systems exist.
            if (!Registered || !ArenaSettings.On || ZoneSystem.instance == null || ZNet.instance == null)
            {
                return;
            }

            bool server = ZNet.instance.IsServer();
            // The server's site check runs at most every 5 seconds, and only after the world's
            // locations are generated.
            if (server && !_settled && Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 5f;
                if (ZoneSystem.instance.LocationsGenerated)
                {
                    // _settled is set before EnsureSite runs. A false result clears it and pushes
                    // the next check FromYdalir, 600, seconds away, while an exception leaves it
                    // set.
                    _settled = true;
                    try
                    {
                        if (!EnsureSite())
                        {
                            _settled = false;
                            _nextCheck = Time.time + FromYdalir;
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Could not check this world for Himinbjörg: " + e.Message);
                    }
                }
            }

            if (server)
            {
                // If a settled check still left no site known, the server retries Find every 10
                // seconds.
                if (!Known && _settled && Time.time >= _nextFind)
                {
                    _nextFind = Time.time + 10f;
                    // The reset keeps _where at zero after a miss, so Known stays false.
                    if (!Find(out _where))
                    {
                        _where = Vector3.zero;
                    }
                }

                // Called on every server frame; EnsureKeeper throttles itself with its own
                // 20-second timer.
                EnsureKeeper();
            }

            // The client part runs wherever there is a local player, the host included, at most
            // every 5 seconds.
            Player player = Player.m_localPlayer;
            if (player == null || Time.time < _nextLook)
            {
                return;
            }

            _nextLook = Time.time + 5f;
            // On a client, Find reads the map icon, so no greeting is possible until the site is
            // known.
            if (!Known && !Find(out _where))
            {
                _where = Vector3.zero;
            }

            // A greeting needs a known site, no greeting yet this session and the player within
            // PinRange, 250 m, measured horizontally.
            if (!Known || _greeted || global::Utils.DistanceXZ(player.transform.position, _where) > PinRange)
            {
                return;
            }

            // Set even when the character already carries SeenKey, so the stored flag is read only
            // once per session.
            _greeted = true;
            // The flag is stored as the string "1", and any other stored value counts as not yet
            // seen.
            if (PlayerDataApi.Get(player, SeenKey) != "1")
            {
                PlayerDataApi.Set(player, SeenKey, "1");
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgea_hall_near"));
            }
        }

        /// <summary>Where Himinbjörg stands in this world.</summary>
        public static bool Find(out Vector3 where)
        {
            where = Vector3.zero;
            // The server reads its own location instances and takes the arena closest to the world
            // origin, while a client reads the arena's map icon instead. Any exception counts as
            // not found, with where left at zero.
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || ZNet.instance == null)
            {
                return false;
            }

            try
            {
                if (ZNet.instance.IsServer())
                {
                    if (zones.FindClosestLocation(LocationPrefab, Vector3.zero, out ZoneSystem.LocationInstance closest))
                    {
                        where = closest.m_position;
                        return true;
                    }

                    return false;
                }

                return zones.GetLocationIcon(LocationPrefab, out where);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ---- keeper -----------------------------------------------------------------------

        /// <summary>Puts the arena's keeper at the foot of the tower once the location is placed, if she is not there yet.</summary>
        private static void EnsureKeeper()
        {
            // Runs only while no keeper pass has happened for this site, the site is known, the
            // keeper is ready and 20 seconds have passed since the last attempt.
            if (_keeperSet || !Known || !ArenaKeeper.Ready || Time.time < _nextKeeper || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            _nextKeeper = Time.time + 20f;
            ZoneSystem zones = ZoneSystem.instance;
            Vector2s zone = ZoneSystem.GetZone(_where);
            // The keeper waits until the location's zone instance is marked placed; until then the
            // check repeats on the 20-second timer.
            if (!zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance located) || !located.m_placed)
            {
                return;
            }

            // Set before the work, so an exception or a false result from Fixture brings no new
            // attempt until Settle or Unsettle clears the flag.
            _keeperSet = true;
            try
            {
                List<ZDO> objects = new List<ZDO>();
                // The network objects already in the arena's zone are collected and handed to
                // Fixture, together with the keeper's prefab name, spot and rotation.
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, true), objects, null);
                Vector3 at = located.m_position + KeeperSpot;
                // The spot is dropped onto solid ground 0.1 m up. If no height is found, it keeps
                // the location's height plus the 0.1 m in KeeperSpot.
                if (ZoneSystem.instance.GetSolidHeight(at, out float ground))
                {
                    at.y = ground + 0.1f;
                }

                if (LodgeFolk.Fixture(objects, "MPL_Vardrun", at, Quaternion.Euler(0f, KeeperYaw, 0f)))
                {
                    Plugin.Log.LogInfo("The keeper of Himinbjörg took her place at the foot of the tower.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not check Himinbjörg for its keeper: " + e.Message);
            }
        }

        // ---- raising ----------------------------------------------------------------------

        internal static string RaiseHere()
        {
            // Runs on the machine where the command was typed and returns the text to print. The
            // host raises the arena directly, while a client asks the server.
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                return TextApi.T("lodgew_raise_nowhere");
            }

            if (!Registered || !ArenaSettings.On)
            {
                return TextApi.T("lodgea_reason_off");
            }

            // The host raises the arena at its own player's position and gets the result text back
            // at once.
            if (ZNet.instance.IsServer())
            {
                return RaiseAt(player.transform.position);
            }

            // Admin only. The server double-checks regardless.
            if (!SettingsApi.LocalIsAdmin)
            {
                return TextApi.T("lodgew_raise_admin");
            }

            // The request is tallied under the RPC's name before it is sent. It carries only the
            // player's position, and the server reports the outcome in its own log, not back to
            // the client.
            RpcTally.Count(RaiseRpc);
            ZRoutedRpc.instance.InvokeRoutedRPC(RaiseRpc, player.transform.position);
            return TextApi.T("lodgea_raise_asked");
        }

        /// <summary>
        /// Handles a client's raise request on the server and checks the sender's admin status
        /// here, because the client's check ran on the sender's machine.
        /// </summary>
        private static void OnRaise(long sender, Vector3 at)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // A refused peer is only logged, and nothing is sent back.
            if (!SettingsApi.IsAdmin(sender))
            {
                Plugin.Log.LogWarning("Peer " + sender + " asked to raise Himinbjörg without being an admin. Nothing was done.");
                return;
            }

            Plugin.Log.LogInfo("Himinbjörg: " + RaiseAt(at));
        }

        /// <summary>Also the console command's path: the player asking is the host or an admin (the caller checks).</summary>
        private static string RaiseAt(Vector3 at)
        {
            // Refusals come in this order: arena off, an arena already standing (its rounded x and
            // z are reported), the zone already holding a location, then the site checks. Only
            // after all of these does it call Settle.
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !Registered || !ArenaSettings.On)
            {
                return TextApi.T("lodgea_reason_off");
            }

            if (Find(out Vector3 standing))
            {
                return TextApi.T("lodgea_raise_exists", Mathf.RoundToInt(standing.x), Mathf.RoundToInt(standing.z));
            }

            if (zones.ZoneHasLocation(at))
            {
                return TextApi.T("lodgew_raise_taken");
            }

            // IntoZone moves the asked position before any check, so the spot checked and reported
            // can differ from where the admin stands.
            Vector3 spot = SiteCheck.IntoZone(at, SiteRadius);
            string reason = SiteCheck.Refusal(spot, SiteRadius);
            if (reason != null)
            {
                Plugin.Log.LogInfo("Himinbjörg was not raised at " + Mathf.RoundToInt(spot.x) + ", " + Mathf.RoundToInt(spot.z) + ": " + reason + ".");
                // The refusal reason doubles as a text key suffix: a reason r is shown through
                // lodgew_raise_r and logged as it is.
                return TextApi.T("lodgew_raise_" + reason);
            }

            if (!Settle(zones, spot, out Vector3 landed))
            {
                return TextApi.T("lodgea_raise_failed");
            }

            Plugin.Log.LogInfo("Himinbjörg was raised by an admin at " + Mathf.RoundToInt(landed.x) + ", " + Mathf.RoundToInt(landed.z) + ".");
            return TextApi.T("lodgea_raise_done", Mathf.RoundToInt(landed.x), Mathf.RoundToInt(landed.z));
        }

        // ---- shared: set down, construct, announce ---------------------------------------

        private static bool Settle(ZoneSystem zones, Vector3 spot, out Vector3 landed)
        {
            // SpawnLocationMidGame records a location instance at the spot and returns where it
            // landed. In a zone not yet generated, building the location is left to the game's
            // zone generation.
            if (!zones.SpawnLocationMidGame(LocationPrefab, spot, out landed))
            {
                return false;
            }

            // Where the zone is already generated the location is built here and marked as placed.
            Vector2s zone = ZoneSystem.GetZone(landed);
            if (SiteCheck.Generated(zones, zone))
            {
                ZoneSystem.ZoneLocation data = ZoneManager.Instance.GetZoneLocation(LocationPrefab);
                if (data == null || SpawnLocation == null)
                {
                    // Without the zone location data or the reflected method, the instance just
                    // added is removed, so the world is not left with an arena that was never
                    // built.
                    zones.m_locationInstances.Remove(zone);
                    return false;
                }

                // Arguments follow the reflected method's parameters: the location data, a random
                // seed from 0 to 99998, the landed position, no rotation, full spawn mode, a
                // throwaway list for spawned objects and a final false.
                SpawnLocation.Invoke(zones, new object[]
                {
                    data,
                    UnityEngine.Random.Range(0, 99999),
                    landed,
                    Quaternion.identity,
                    ZoneSystem.SpawnMode.Full,
                    new List<GameObject>(),
                    false
                });
                if (zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance raised))
                {
                    // The value read from the dictionary is a copy, so it is written back after
                    // marking it placed; EnsureKeeper waits for m_placed before putting the keeper
                    // in place.
                    raised.m_placed = true;
                    zones.m_locationInstances[zone] = raised;
                }
            }

            // Both the search and an admin raise end here, so in either case the site is known at
            // once.
            _where = landed;
            _keeperSet = false; // keeper pass runs again next Step
            SiteCheck.Announce();
            return true;
        }

        /// <summary>Finds Himinbjörg in this world, or searches for a fitting spot and sets it down there.</summary>
        private static bool EnsureSite()
        {
            // An arena already in the world takes priority, and the server searches only when Find
            // fails.
            ZoneSystem zones = ZoneSystem.instance;
            if (Find(out Vector3 standing))
            {
                _where = standing;
                Plugin.Log.LogInfo("Himinbjörg stands at " + Mathf.RoundToInt(standing.x) + ", " + Mathf.RoundToInt(standing.z) + " in this world.");
                return true;
            }

            WorldGenerator world = WorldGenerator.instance;
            if (world == null)
            {
                return false;
            }

            // The probe binds Fits to this world's zones and generator. SiteCheck.Seek calls it
            // for each candidate with a search stage that Fits uses to widen its rules.
            SiteCheck.Probe meadow = (ref Vector3 at, int search, out float spread) =>
                Fits(zones, world, ref at, search, out spread);
            // The start bearing comes from the seed. For example, with seed 1234, 1234 % 360 is
            // 154, and adding KeeperYaw gives 334 degrees, which is then turned into radians; the
            // same world therefore starts its search the same way on every load.
            int found = SiteCheck.Seek(
                (Mathf.Abs(world.GetSeed()) % 360 + KeeperYaw) * Mathf.Deg2Rad,
                1100f, MaxDistance, RingStep, 8f, 24, meadow, out Vector3 spot);
            // A negative result means no candidate passed. A non-negative one is passed to
            // SiteCheck.Where to word the log line.
            if (found < 0)
            {
                // The range in this message is computed by SiteMath.Band for stage 2 from
                // MinDistance and MaxDistance.
                Plugin.Log.LogWarning("This world has no dry meadow, black forest or plains free of player buildings between " +
                    Mathf.RoundToInt(SiteMath.Band(MinDistance, 2, false)) + " and " + Mathf.RoundToInt(SiteMath.Band(MaxDistance, 2, true)) +
                    " metres of the centre, so Himinbjörg was not placed. The search runs again in a while and on the next world load. " +
                    "An admin can stand on a flat dry spot and run the console command: mpl_arena raise");
                return false;
            }

            // Returning false makes Step clear _settled and try again after its long delay.
            if (!Settle(zones, spot, out Vector3 landed))
            {
                Plugin.Log.LogWarning("The game refused to take Himinbjörg into this world.");
                return false;
            }

            Plugin.Log.LogInfo("Himinbjörg was set down at " + Mathf.RoundToInt(landed.x) + ", " + Mathf.RoundToInt(landed.z) + SiteCheck.Where(found));
            return true;
        }

        private static int Fits(ZoneSystem zones, WorldGenerator world, ref Vector3 spot, int search, out float spread)
        {
            // Judges one candidate for the search. Every refusal returns 4, and a pass returns the
            // rejected count from SiteCheck.Ground, with spot moved into its zone and given the
            // generated terrain height. The refusals, in order, are: too near the centre for this
            // stage or in a zone with a location, within 600 m of Ydalir, a generated zone when
            // the stage allows no explored land, a biome not allowed, unusable ground, another
            // location within 70 m in this or any neighbouring zone, and player buildings that
            // MayUse forbids.
            spread = 0f;
            // spot is passed by ref, so the search gets the moved position back.
            spot = SiteCheck.IntoZone(spot, SiteRadius);
            Vector2s zone = ZoneSystem.GetZone(spot);
            if (global::Utils.LengthXZ(spot) < SiteMath.Band(MinDistance, search, false) || zones.ZoneHasLocation(spot))
            {
                return 4;
            }

            if (Ydalir.Known && global::Utils.DistanceXZ(spot, Ydalir.Where) < FromYdalir)
            {
                return 4;
            }

            bool generated = SiteCheck.Generated(zones, zone);
            bool explored = SiteMath.Explored(search);
            if (generated && !explored)
            {
                return 4;
            }

            // Stages 0 and 1 accept only meadows and black forest, and from stage 2 plains are
            // accepted too, matching the biomes in the location config.
            Heightmap.Biome allowed = search < 2
                ? Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest
                : Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
            if ((world.GetBiome(spot) & allowed) == 0)
            {
                return 4;
            }

            // The height is read here but written into spot only after every later check passes.
            float height = world.GetHeight(spot.x, spot.z);
            int rejected = SiteCheck.Ground(world, spot, SiteRadius, out spread);
            if (!SiteMath.Usable(rejected))
            {
                return 4;
            }

            // The nine zones around the spot, its own included, are searched, because a location
            // in a neighbouring zone can still stand within NearRange of the spot.
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    Vector3 offset = new Vector3(x * RingStep, 0f, z * RingStep);
                    if (zones.m_locationInstances.TryGetValue(ZoneSystem.GetZone(spot + offset), out ZoneSystem.LocationInstance nearby) &&
                        global::Utils.DistanceXZ(nearby.m_position, spot) < NearRange)
                    {
                        return 4;
                    }
                }
            }

            // BuildsNear is asked only for generated zones, so elsewhere the scan for buildings is
            // skipped.
            if (!SiteMath.MayUse(generated, explored, generated && SiteCheck.BuildsNear(spot, SiteRadius)))
            {
                return 4;
            }

            spot.y = height;
            return rejected;
        }

        // ---- construction ------------------------------------------------------------------

        private static int Build(GameObject parent)
        {
            // Builds the arena under the container in local space, with the ring centred on the
            // origin and the tower beyond the +z gate, and returns how many pieces were placed.
            int built = 0;
            Ground(parent);
            Peace(parent);
            // The course height is the tower wall's snap-point height, so each row sits on the one
            // below. With no usable snap points it falls back to MinRise, 2 m.
            float course = Tall(TowerWall);
            for (int n = 0; n < Courses; n++)                     // the tower's four walls, course by course
            {
                float height = n * course;
                // Walls at z ±2 run along x, and those at x ±2 are turned 90 degrees to run along
                // z, closing a square with faces 2 m from TowerAt.
                built += Upright(parent, TowerWall, TowerAt + new Vector3(0f, height, -2f), 0f) ? 1 : 0;
                built += Upright(parent, TowerWall, TowerAt + new Vector3(0f, height, 2f), 0f) ? 1 : 0;
                built += Upright(parent, TowerWall, TowerAt + new Vector3(-2f, height, 0f), 90f) ? 1 : 0;
                built += Upright(parent, TowerWall, TowerAt + new Vector3(2f, height, 0f), 90f) ? 1 : 0;
            }

            // topAt is the top of the last course: with a 2 m course, 6 courses give 12 m.
            float topAt = Courses * course;
            for (int sx = -1; sx <= 1; sx += 2) // lid over the tower, with the brazier on top
            {
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    // Four floor pieces centred at ±1 m in x and z cover the top of the square.
                    built += Flat(parent, TopFloor, TowerAt + new Vector3(sx, topAt, sz), 0f) ? 1 : 0;
                }
            }

            built += Fire(parent, TowerAt + new Vector3(0f, topAt + 0.3f, 0f)) ? 1 : 0;
            // The banners hang 2.6 m from the tower's centre toward the arena, 0.6 m outside the
            // near wall, and face KeeperYaw like the keeper. Two hang 2.2 courses up and one hangs
            // 4.2 courses up.
            built += Place(parent, Banner, TowerAt + new Vector3(-1f, course * 2.2f, -2.6f), Quaternion.Euler(0f, KeeperYaw, 0f)) != null ? 1 : 0;
            built += Place(parent, Banner, TowerAt + new Vector3(1f, course * 2.2f, -2.6f), Quaternion.Euler(0f, KeeperYaw, 0f)) != null ? 1 : 0;
            built += Place(parent, Banner, TowerAt + new Vector3(0f, course * 4.2f, -2.6f), Quaternion.Euler(0f, KeeperYaw, 0f)) != null ? 1 : 0;

            for (int i = 0; i < 16; i++)                          // the ring of walls around the arena
            {
                // Slot 0, toward +z and the tower, and slot 8, toward -z, are skipped, which
                // leaves 14 walls.
                if (i == 0 || i == 8)                              // the two gate gaps
                {
                    continue;
                }

                float angle = i * 22.5f;
                // Each wall stands RingRadius + 2 = 13 m out and is turned by its own angle, which
                // lays it along the circle's tangent.
                Vector3 at = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, RingRadius + 2f);
                built += Upright(parent, RingWall, at, angle) ? 1 : 0;
            }

            for (int n = 0; n < 8; n++)                           // braziers outside the ring
            {
                // The braziers are offset half a slot, 11.25 degrees, and spaced 45 degrees apart
                // at 14.5 m, so they stand between walls and none sits on a gate's angle.
                float angle = 11.25f + n * 45f;
                Vector3 at = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, RingRadius + 3.5f);
                built += Fire(parent, at) ? 1 : 0;
            }

            return built;
        }

        /// <summary>Levels and smooths the ground around the arena with a dirt patch, and paves the ring inside the walls.</summary>
        private static void Ground(GameObject parent)
        {
            // The levelling patch is centred 4 m toward the tower, so its 20 m radius reaches from
            // the far braziers, about 14 m behind the centre, to past the tower's back wall at z
            // 21. Smoothing blends out to RingReach, 26 m, and dirt is painted within 6 m.
            GameObject hearth = new GameObject("MPL_HiminbjorgGround");
            hearth.transform.SetParent(parent.transform, false);
            hearth.transform.localPosition = new Vector3(0f, -0.1f, 4f);
            TerrainModifier forming = hearth.AddComponent<TerrainModifier>();
            forming.m_playerModifiction = false;
            forming.m_useTerrainCompiler = false;
            forming.m_sortOrder = 0;
            forming.m_levelOffset = 0f;
            forming.m_level = true;
            forming.m_levelRadius = 20f;
            forming.m_square = false;
            forming.m_smooth = true;
            forming.m_smoothRadius = RingReach;
            forming.m_smoothPower = 3f;
            forming.m_paintCleared = true;
            forming.m_paintHeightCheck = false;
            forming.m_paintType = TerrainModifier.PaintType.Dirt;
            forming.m_paintRadius = 6f;
            forming.m_paintStrength = 1f;

            // The second modifier only paints paving out to RingRadius, 11 m, inside the ring
            // walls at 13 m, and it has a higher sort order than the levelling patch.
            GameObject ring = new GameObject("MPL_HiminbjorgRing");
            ring.transform.SetParent(parent.transform, false);
            ring.transform.localPosition = new Vector3(0f, -0.1f, 0f);
            TerrainModifier berm = ring.AddComponent<TerrainModifier>();
            berm.m_playerModifiction = false;
            berm.m_useTerrainCompiler = false;
            berm.m_sortOrder = 1;
            berm.m_level = false;
            berm.m_smooth = false;
            berm.m_paintCleared = true;
            berm.m_paintHeightCheck = false;
            berm.m_paintType = TerrainModifier.PaintType.Paved;
            berm.m_paintRadius = RingRadius;
            berm.m_paintStrength = 1f;
        }

        /// <summary>A base-type effect area over the arena.</summary>
        private static void Peace(GameObject parent)
        {
            // The trigger sphere has a 30 m radius and is centred like the levelled ground at z 4.
            // Because it is on the character_trigger layer and marked as a trigger, characters
            // pass into it without colliding.
            GameObject grid = new GameObject("MPL_HiminbjorgPeace");
            grid.transform.SetParent(parent.transform, false);
            grid.transform.localPosition = new Vector3(0f, 0f, 4f);
            grid.layer = LayerMask.NameToLayer("character_trigger");
            SphereCollider sphere = grid.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = 30f;
            EffectArea field = grid.AddComponent<EffectArea>();
            field.m_type = EffectArea.Type.PlayerBase;
        }

        /// <summary>Turns off the support and roof wear of the pieces under the parent, so the arena does not fall apart.</summary>
        private static void Settle(GameObject parent)
        {
            // Inactive children are included. Register calls this before handing the container
            // over, so every spawned copy keeps these values.
            WearNTear[] walls = parent.GetComponentsInChildren<WearNTear>(true);
            foreach (WearNTear wall in walls)
            {
                if (wall != null)
                {
                    wall.m_noSupportWear = true;
                    wall.m_noRoofWear = true;
                    wall.m_supports = true;
                }
            }
        }

        private static GameObject Place(GameObject parent, string prefabName, Vector3 at, Quaternion turn)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for Himinbjörg; that part is left out.");
                return null;
            }

            // The prefab is instantiated as a child of parent, and its local position and rotation
            // are set afterwards, so all offsets are relative to the container. Its name is reset
            // to the prefab name, dropping Unity's "(Clone)" suffix.
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, parent.transform);
            spawned.name = prefabName;
            spawned.transform.localPosition = at;
            spawned.transform.localRotation = turn;
            return spawned;
        }

        /// <summary>A brazier that never runs out of fuel.</summary>
        private static bool Fire(GameObject parent, Vector3 at)
        {
            GameObject brazier = Place(parent, Brazier, at, Quaternion.identity);
            if (brazier == null)
            {
                return false;
            }

            Fireplace fire = brazier.GetComponent<Fireplace>();
            if (fire != null)
            {
                // Infinite fuel plus a full start keeps the brazier lit without players feeding
                // it.
                fire.m_infiniteFuel = true;
                fire.m_startFuel = fire.m_maxFuel;
            }

            return true;
        }

        /// <summary>The local positions of a prefab's snap points.</summary>
        private static List<Vector3> Snaps(GameObject prefab)
        {
            List<Vector3> points = new List<Vector3>();
            if (prefab == null)
            {
                // With an empty list, Lowest, Highest, Bottom, Middle and Bearing all return zero,
                // and Tall falls back to MinRise.
                return points;
            }

            // Registered snap points only: the direct children tagged as such.
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                if (child != null && child.CompareTag("snappoint"))
                {
                    points.Add(child.localPosition);
                }
            }

            return points;
        }

        private static float Lowest(List<Vector3> marks)
        {
            // Starting from the first mark rather than zero keeps negative heights correct, and an
            // empty list gives 0.
            float lowest = marks.Count == 0 ? 0f : marks[0].y;
            foreach (Vector3 mark in marks)
            {
                lowest = Mathf.Min(lowest, mark.y);
            }

            return lowest;
        }

        private static float Highest(List<Vector3> marks)
        {
            float highest = marks.Count == 0 ? 0f : marks[0].y;
            foreach (Vector3 mark in marks)
            {
                highest = Mathf.Max(highest, mark.y);
            }

            return highest;
        }

        private static Vector3 Bottom(List<Vector3> marks)
        {
            // Averages the marks that lie within 0.05 m of the lowest height. For example, marks
            // at (-2,0,0), (2,0,0), (-2,2,0) and (2,2,0) give (0,0,0), the middle of the bottom
            // edge.
            float lowest = Lowest(marks);
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Vector3 mark in marks)
            {
                if (Mathf.Abs(mark.y - lowest) < 0.05f)
                {
                    sum += mark;
                    count++;
                }
            }

            return count == 0 ? Vector3.zero : sum / count;
        }

        private static Vector3 Middle(List<Vector3> marks)
        {
            // Plain average of all marks; for four corner marks of a floor piece it is the piece's
            // centre.
            Vector3 sum = Vector3.zero;
            foreach (Vector3 mark in marks)
            {
                sum += mark;
            }

            return marks.Count == 0 ? Vector3.zero : sum / marks.Count;
        }

        private static float Bearing(List<Vector3> marks)
        {
            // Finds the longest horizontal line between any two marks and returns its yaw in
            // degrees. The line is flipped to point toward +x, or toward +z when it has no x part,
            // so the order of its ends does not matter, and Atan2(-z, x) then gives the yaw. For
            // example, a line along +z gives -90 and one along +x gives 0, while lines shorter
            // than 0.1 m give 0.
            Vector3 along = Vector3.zero;
            float longest = 0f;
            for (int a = 0; a < marks.Count; a++)
            {
                for (int b = a + 1; b < marks.Count; b++)
                {
                    Vector3 reach = new Vector3(marks[b].x - marks[a].x, 0f, marks[b].z - marks[a].z);
                    if (reach.magnitude > longest)
                    {
                        longest = reach.magnitude;
                        along = reach;
                    }
                }
            }

            if (longest < 0.1f)
            {
                return 0f;
            }

            if (along.x < -0.001f || Mathf.Abs(along.x) <= 0.001f && along.z < 0f)
            {
                along = -along;
            }

            return Mathf.Atan2(-along.z, along.x) * Mathf.Rad2Deg;
        }

        /// <summary>How far apart the courses are: the snap points' own height range.</summary>
        private static float Tall(string prefabName)
        {
            // For example, snap points at heights 0 and 2 give a 2 m course, and spans under 0.5 m
            // are treated as no height.
            List<Vector3> marks = Snaps(PrefabManager.Instance.GetPrefab(prefabName));
            if (marks.Count == 0)
            {
                return MinRise;
            }

            float span = Highest(marks) - Lowest(marks);
            return span < 0.5f ? MinRise : span;
        }

        /// <summary>A floor or lid: its snap points' middle goes where it is pointed at.</summary>
        private static bool Flat(GameObject parent, string prefabName, Vector3 at, float yaw)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for Himinbjörg; that part is left out.");
                return false;
            }

            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            // The snap middle, turned by the yaw, is subtracted so that the piece's centre, not
            // its pivot, lands on at.
            return Place(parent, prefabName, at - turn * Middle(Snaps(prefab)), turn) != null;
        }

        /// <summary>A wall: turned along its snap points, with the middle of its lowest snap points where it is pointed at.</summary>
        private static bool Upright(GameObject parent, string prefabName, Vector3 at, float yaw)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for Himinbjörg; that part is left out.");
                return false;
            }

            List<Vector3> marks = Snaps(prefab);
            // Subtracting Bearing first turns the wall's own long axis onto x. For example, a wall
            // whose snap points run along z has a bearing of -90, so it is turned yaw + 90, and
            // with yaw 0 it then runs along x.
            Quaternion turn = Quaternion.Euler(0f, yaw - Bearing(marks), 0f);
            // The turned bottom middle is subtracted so the centre of the wall's bottom edge lands
            // on at.
            return Place(parent, prefabName, at - turn * Bottom(marks), turn) != null;
        }

        /// <summary>Console command: 'mpl_arena where' or 'mpl_arena raise'.</summary>
        internal sealed class ArenaCommand : ConsoleCommand
        {
            public override string Name => "mpl_arena";

            public override string Help => "Megin add-on: 'mpl_arena where' tells where Himinbjörg stands, 'mpl_arena raise' (admin) raises it where you stand if the world has none.";

            public override void Run(string[] args)
            {
                // No argument means where. raise goes straight to RaiseHere, which does its own
                // setting and admin checks.
                string verb = args != null && args.Length != 0 ? args[0].ToLowerInvariant() : "where";
                if (verb == "raise")
                {
                    global::Console.instance.Print(RaiseHere());
                    return;
                }

                if (!ArenaSettings.On)
                {
                    global::Console.instance.Print(TextApi.T("lodgea_reason_off"));
                    return;
                }

                // Only the host or an admin sees the coordinates. Anyone else gets the admin-only
                // text, even when the arena exists.
                bool allowed = ZNet.instance != null && (ZNet.instance.IsServer() || SettingsApi.LocalIsAdmin);
                bool found = Find(out Vector3 standing);
                if (found && allowed)
                {
                    global::Console.instance.Print(TextApi.T("lodgea_where", Mathf.RoundToInt(standing.x), Mathf.RoundToInt(standing.z)));
                    return;
                }

                // An allowed caller with no arena found gets the none text instead.
                global::Console.instance.Print(TextApi.T(allowed ? "lodgea_where_none" : "lodgew_raise_admin"));
            }

            /// <summary>
            /// The two verbs offered to the console's completion.
            /// </summary>
            public override List<string> CommandOptionList() => new List<string> { "where", "raise" };
        }
    }
}
