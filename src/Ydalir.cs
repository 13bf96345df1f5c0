/*
 * Builds a hall out of the game's own pieces as a custom location, then keeps each world holding
 * one working copy of it. On the server, Step runs EnsureSite on a timer once locations are
 * generated. EnsureSite takes the listed hall, or recovers one from a location proxy or a ring
 * warden, or else searches for a site and spawns it through Settle. Tidy then picks a single
 * working hall when several exist. On every client with a player, Step tracks the hall's spot to
 * show a greeting and a one-time rumour. Admin console words raise, move or clear the hall: a
 * client sends a routed RPC, the server checks admin rights again, and move and clear send an
 * Outcome packet back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Ydalir, the hall the Lodge is for. It stands once in a world, well away
    // from spawn, on dry meadow or black forest ground.
    public static class Ydalir
    {
        // Admin asks. One raises the hall where they stand, one moves it there,
        // and one takes down what an old camp left behind. Each is refused if
        // its caller is not an admin.
        public const string RaiseRpc = "MPL_Raise";
        /// <summary>
        /// Move and raise carry the asker's position. The answer to a move or clear comes back on
        /// MoveToldRpc as a package holding a key string and then two ints, written in that order
        /// by OnMove and OnClear and read in the same order by OnMoveTold.
        /// </summary>
        public const string MoveRpc = "MPL_Move";
        public const string MoveToldRpc = "MPL_MoveTold";
        public const string ClearRpc = "MPL_ClearOld";

        /// <summary>
        /// Radius around a spot in which Clear and Tidy take the Lodge's own pieces and folk.
        /// ClearAt's 52 m refusal is twice this, so a cleared circle can never reach the live
        /// hall's own 26 m circle.
        /// </summary>
        private const float ClearReach = 26f;

        /// <summary>
        /// Radius of the tree ring, in metres from the hall's origin. Clear recomputes the same
        /// ring spots so that it only matches trees standing on them.
        /// </summary>
        private const float TreeRing = 15f;

        /// <summary>
        /// Used as the location's ExteriorRadius and passed to every site check (IntoZone, Refusal,
        /// Ground, BuildsNear), so the placed hall and the checked ground cover the same circle.
        /// </summary>
        public const float SiteRadius = 18f;
        /// <summary>
        /// Distance band from the world's centre, given both to the location config and to the
        /// search in EnsureSite and Fits through SiteMath.Band.
        /// </summary>
        public const float MinDistance = 500f;
        public const float MaxDistance = 2500f;
        /// <summary>
        /// Horizontal distance within which a player gets the one-time greeting in Step.
        /// </summary>
        public const float PinRange = 300f;

        /// <summary>
        /// Minimum altitude and maximum terrain height difference for the location config; RingStep
        /// is handed to SiteCheck.Seek as its step.
        /// </summary>
        private const float MinRise = 2f;
        private const float MaxDelta = 5f;
        private const float RingStep = 48f;

        /// <summary>
        /// Vanilla piece prefab names used to build the hall; Clear lists the same names, so a
        /// piece added to Build must also be added there to be removed.
        /// </summary>
        private const string WallPiece = "wood_wall_half";
        private const string GablePiece = "wood_wall_roof_45";
        private const string RoofPiece = "wood_roof_45";
        private const string FloorPiece = "wood_floor";
        private const string RumourKey = "MPL_Rumour";

        // The server turns the hall's bench once afterwards (TurnBench below).
        private const string BenchPiece = "piece_bench01";
        /// <summary>
        /// Used both when building the bench and when TurnBench checks and sets its yaw, so the two
        /// agree.
        /// </summary>
        private const float BenchYaw = 180f;
        /// <summary>
        /// Bench position relative to the hall origin. The hall is spawned with no rotation, so
        /// TurnBench can add this straight to the world position.
        /// </summary>
        private static readonly Vector3 BenchSpot = new Vector3(2.6f, 0.1f, 1.4f);
        /// <summary>
        /// Set as soon as the bench's zone is generated, whether or not a bench was found to turn,
        /// so TurnBench runs at most once per world after that.
        /// </summary>
        private static bool _benchTurned;
        /// <summary>
        /// Time.time at which TurnBench may be tried again; Step spaces tries 30 seconds apart.
        /// </summary>
        private static float _nextBench;

        /// <summary>
        /// Stable hash of the game's location proxy prefab, compared against each object's prefab
        /// in Clear.
        /// </summary>
        private static readonly int ProxyHash = "LocationProxy".GetStableHashCode();

        /// <summary>
        /// Set on the first call, even when registration then fails, so Register runs at most once
        /// per session. The public Registered is only true when the location was accepted.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// True once the server has checked this world for a hall. It is cleared by End, Unsettle,
        /// a refused EnsureSite and a failed move, each of which makes Step look again.
        /// </summary>
        private static bool _settled;
        /// <summary>
        /// Time.time deadlines: site check every 5 s (600 s after a refusal), local look every 5 s,
        /// server re-find every 10 s.
        /// </summary>
        private static float _nextCheck;
        private static float _nextLook;
        private static float _nextFind;
        /// <summary>
        /// Vector3.zero stands for "not known". Known and Tidy both read it that way.
        /// </summary>
        private static Vector3 _where = Vector3.zero;
        /// <summary>
        /// Cleared when the hall moves more than a metre, so the player is greeted again near the
        /// new spot.
        /// </summary>
        private static bool _greeted;
        /// <summary>
        /// Makes Recover's full scan of the world's objects happen at most once per world; Start
        /// clears it.
        /// </summary>
        private static bool _recoverTried;

        // The hall floor, remembered only while the spot asked does not move,
        // and looked for again no sooner than five seconds later.
        private static bool _floorKnown;
        /// <summary>
        /// _floorFor is the spot last asked about, _floorY the height found for it, and _floorNext
        /// the earliest time a failed search for that same spot may run again.
        /// </summary>
        private static Vector3 _floorFor;
        private static float _floorY;
        private static float _floorNext;

        /// <summary>
        /// True only when the location has been added; Step, RaiseHere, MoveHere and ClearHere all
        /// do nothing useful while it is false.
        /// </summary>
        public static bool Registered { get; private set; }
        public static bool Known => _where != Vector3.zero;
        public static Vector3 Where => _where;

        /// <summary>
        /// Builds the hall once into a location container and hands it to ZoneManager with a config
        /// that marks it unique and restricts it to meadow or black forest. Quantity is 0, so the
        /// hall enters a world through EnsureSite and the admin commands rather than through the
        /// generator's own count.
        /// </summary>
        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            // The hall's custom models must be loaded first; since _registered is already set, a
            // missing model means no retry in this session.
            if (!LodgeArt.Ready || !LodgePrefabs.Ready)
            {
                Plugin.Log.LogInfo("The hall of Ydalir is not registered in this session because its models are missing.");
                return;
            }

            try
            {
                GameObject container = ZoneManager.Instance.CreateLocationContainer("MPL_Loc_Ydalir");
                if (container == null) { Plugin.Log.LogWarning("Could not make a location container for Ydalir."); return; }

                // Build fills the container and returns the count of pieces placed. The
                // one-argument Settle then adjusts their wear. The three-argument Settle overload
                // is the one that spawns the hall into a world.
                int pieces = Build(container);
                Settle(container);

                // Once in a world.
                LocationConfig cfg = new LocationConfig
                {
                    Biome = ZoneManager.AnyBiomeOf(Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest),
                    Quantity = 0,
                    Unique = true,
                    MinDistance = MinDistance,
                    MaxDistance = MaxDistance,
                    MinDistanceFromSimilar = 0f,
                    ExteriorRadius = SiteRadius,
                    ClearArea = true,
                    RandomRotation = false,
                    SlopeRotation = false,
                    // A flat site, above the sea, and not inside a forest.
                    MinTerrainDelta = 0f,
                    MaxTerrainDelta = MaxDelta,
                    MinAltitude = MinRise,
                    InForest = false,
                    Group = "MPL_Loc_Ydalir",
                    IconAlways = true,
                    IconPlaced = true
                };

                // fixReference is false, so the container keeps the real prefabs it was built
                // from.
                CustomLocation location = new CustomLocation(container, fixReference: false, locationConfig: cfg);
                // The hall spawns undamaged, forbids building inside its area and clears the
                // ground it lands on.
                if (location.Location != null)
                {
                    location.Location.m_applyRandomDamage = false;
                    location.Location.m_noBuild = true;
                    location.Location.m_clearArea = true;
                }

                // Only a location accepted here makes Registered true and enables everything else
                // in this class.
                Registered = ZoneManager.Instance.AddCustomLocation(location);
                if (Registered)
                    Plugin.Log.LogInfo("Built the hall of Ydalir from " + pieces + " pieces. It is placed once in a world when The Lodge is on.");
            }
            catch (Exception ex)
            {
                // The whole exception is logged, stack included, and Registered stays false.
                Plugin.Log.LogWarning("Could not register Ydalir: " + ex);
            }
        }

        /// <summary>
        /// The class is static and outlives a world, so every per-world flag and timer is reset
        /// here before the new world's routed RPC handlers are registered. End only clears the few
        /// values the client display depends on.
        /// </summary>
        internal static void Start()
        {
            _recoverTried = false;
            _tidied = false;
            _settled = false;
            _nextCheck = 0f;
            _nextLook = 0f;
            _nextFind = 0f;
            _where = Vector3.zero;
            _greeted = false;
            _benchTurned = false;
            _nextBench = 0f;
            _floorKnown = false;
            _floorNext = 0f;
            _floorFor = Vector3.zero;
            // The Lodge's folk keep their own per-world state and are restarted together with the
            // hall's.
            LodgeFolk.WorldStart();
            // Without a routed RPC instance no handler is registered, and asks from clients would
            // go unanswered in this world.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<Vector3>(RaiseRpc, OnRaise);
                ZRoutedRpc.instance.Register<Vector3>(MoveRpc, OnMove);
                ZRoutedRpc.instance.Register<ZPackage>(MoveToldRpc, OnMoveTold);
                ZRoutedRpc.instance.Register<Vector3>(ClearRpc, OnClear);
            }
        }

        /// <summary>
        /// Clears only the hall's spot, the greeting and the settled flag; the rest is reset by the
        /// next Start.
        /// </summary>
        internal static void End()
        {
            _where = Vector3.zero;
            _greeted = false;
            _settled = false;
        }

        /// <summary>
        /// Lets other code make the server run the site check again on the next Step whose timer
        /// has passed.
        /// </summary>
        internal static void Unsettle()
        {
            _settled = false;
        }

        /// <summary>
        /// Called every frame. The server half waits for the world's locations to be generated,
        /// then checks the site once. For example, a refusal at Time.time 100 sets the next check
        /// to 700. After that, while the spot is unknown, it keeps asking where the hall is every
        /// 10 s, keeps the folk in place and tries the bench every 30 s. The client half runs every
        /// 5 s for whoever has a local player, and a listen host runs both halves.
        /// </summary>
        internal static void Step(float dt)
        {
            if (!Registered || !Lodge.On || ZoneSystem.instance == null || ZNet.instance == null) return;

            if (ZNet.instance.IsServer() && !_settled && Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 5f;
                if (ZoneSystem.instance.LocationsGenerated)
                {
                    // _settled is set before the check, so an exception thrown inside leaves it
                    // true and the check is not repeated until something unsettles it.
                    _settled = true;
                    try
                    {
                        // A refusal is not forever: the check comes around
                        // again in ten minutes. A hall that is already there
                        // is the answer and is never asked again.
                        if (!EnsureSite())
                        {
                            _settled = false;
                            _nextCheck = Time.time + 600f;
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Could not check this world for Ydalir: " + ex.Message);
                    }
                }
            }

            if (ZNet.instance.IsServer())
            {
                // Covers the case where the site was settled but not yet found, such as right
                // after a move or a recovery.
                if (!Known && _settled && Time.time >= _nextFind)
                {
                    _nextFind = Time.time + 10f;
                    // Find already sets the out value to zero on failure; the assignment keeps
                    // _where at "not known".
                    if (!Find(out _where)) _where = Vector3.zero;
                }
                LodgeFolk.Ensure();
                // The bench is only looked for once the hall's spot is known, because its world
                // position is built from _where.
                if (Known && !_benchTurned && Time.time >= _nextBench) { _nextBench = Time.time + 30f; TurnBench(); }
            }

            Player local = Player.m_localPlayer;
            if (local == null || Time.time < _nextLook) return;
            _nextLook = Time.time + 5f;

            // A failed Find keeps the last known spot. A hall found more than a metre away counts
            // as moved, so the greeting is reset.
            Vector3 at;
            if (Find(out at))
            {
                if (Known && Utils.DistanceXZ(at, _where) > 1f) _greeted = false;
                _where = at;
            }

            if (Known && !_greeted && Utils.DistanceXZ(local.transform.position, _where) <= PinRange)
            {
                _greeted = true;
                local.Message(MessageHud.MessageType.Center, "lodgew_hall_near".T());
            }

            // Checked on the same 5 s beat as the greeting; Rumour itself returns early once the
            // player has its known text.
            Rumour(local);
        }

        // ---------------------------------------------------------- location

        public static bool Find(out Vector3 where)
        {
            where = Vector3.zero;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || ZNet.instance == null) return false;
            try
            {
                if (ZNet.instance.IsServer())
                {
                    ZoneSystem.LocationInstance found;
                    if (zones.FindClosestLocation("MPL_Loc_Ydalir", Vector3.zero, out found))
                    {
                        where = found.m_position;
                        return true;
                    }
                    return false;
                }
                return zones.GetLocationIcon("MPL_Loc_Ydalir", out where);
            }
            catch (Exception) { return false; }
        }

        // ----------------------------------------------------------- raising

        internal static string RaiseHere()
        {
            Player local = Player.m_localPlayer;
            if (local == null || ZNet.instance == null) return "lodgew_raise_nowhere".T();
            if (!Registered || !Lodge.On) return "lodgew_reason_off".T();

            if (ZNet.instance.IsServer())
                return RaiseAt(local.transform.position);
            if (!SettingsApi.LocalIsAdmin) return "lodgew_raise_admin".T();

            RpcTally.Count(RaiseRpc);
            ZRoutedRpc.instance.InvokeRoutedRPC(RaiseRpc, local.transform.position);
            return "lodgew_raise_asked".T();
        }

        /// <summary>
        /// Unlike a move or clear, the result of a raise asked from a client is only written to the
        /// server's log and is not sent back.
        /// </summary>
        private static void OnRaise(long sender, Vector3 at)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!SettingsApi.IsAdmin(sender))
            {
                Plugin.Log.LogWarning("Peer " + sender + " asked to raise Ydalir without being an admin. Nothing was done.");
                return;
            }
            Plugin.Log.LogInfo("Ydalir: " + RaiseAt(at));
        }

        // One outcome of a move or a clear: a message key, and the two
        // numbers it may carry. Carried back to the asker's client so it
        // shows there too, rather than only in the server's log.
        private sealed class Outcome
        {
            public string Key = "";
            public int A;
            public int B;
            public string Text { get { return Key.T(A, B); } }
        }

        // Move and clear are the same ask as raise but aimed at what is
        // already there. A player build is never removed. Both have to be
        // asked for twice, so a slip of the hand moves nothing, and the
        // outcome is sent back to the asker.
        internal static string MoveHere(bool confirm)
        {
            Player local = Player.m_localPlayer;
            if (local == null || ZNet.instance == null) return "lodgew_raise_nowhere".T();
            if (!Registered || !Lodge.On) return "lodgew_reason_off".T();

            if (!ZNet.instance.IsServer() && !SettingsApi.LocalIsAdmin) return "lodgew_raise_admin".T();

            if (!confirm)
            {
                Vector3 here;
                if (!Find(out here)) return "lodgew_move_none".T();
                return "lodgew_move_preview".T(Mathf.RoundToInt(here.x), Mathf.RoundToInt(here.z));
            }

            if (ZNet.instance.IsServer()) return MoveAt(local.transform.position).Text;

            RpcTally.Count(MoveRpc);
            ZRoutedRpc.instance.InvokeRoutedRPC(MoveRpc, local.transform.position);
            return "lodgew_move_asked".T();
        }

        /// <summary>
        /// Same two steps as MoveHere. The preview shows ClearReach rounded (26 m), because the
        /// clear is aimed at where the asker stands and not at the hall.
        /// </summary>
        internal static string ClearHere(bool confirm)
        {
            Player local = Player.m_localPlayer;
            if (local == null || ZNet.instance == null) return "lodgew_raise_nowhere".T();
            if (!Registered || !Lodge.On) return "lodgew_reason_off".T();

            if (!ZNet.instance.IsServer() && !SettingsApi.LocalIsAdmin) return "lodgew_raise_admin".T();

            if (!confirm)
                return "lodgew_clear_preview".T(Mathf.RoundToInt(ClearReach));

            if (ZNet.instance.IsServer()) return ClearAt(local.transform.position).Text;

            RpcTally.Count(ClearRpc);
            ZRoutedRpc.instance.InvokeRoutedRPC(ClearRpc, local.transform.position);
            return "lodgew_clear_asked".T();
        }

        /// <summary>
        /// Runs only on the server, and only for an admin sender. The outcome is packed in the same
        /// order as OnMove packs it, so OnMoveTold reads both.
        /// </summary>
        private static void OnClear(long sender, Vector3 at)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!SettingsApi.IsAdmin(sender))
            {
                Plugin.Log.LogWarning("Peer " + sender + " asked to clear an old Ydalir camp without being an admin. Nothing was done.");
                return;
            }
            Outcome outcome = ClearAt(at);
            ZPackage told = new ZPackage();
            told.Write(outcome.Key);
            told.Write(outcome.A);
            told.Write(outcome.B);
            RpcTally.Count(MoveToldRpc);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, MoveToldRpc, told);
        }

        // Takes down what an old Ydalir camp left where `at` is. Refused
        // when the hall that stands now is too close to `at`.
        private static Outcome ClearAt(Vector3 at)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || ZDOMan.instance == null || !Registered || !Lodge.On) return Out("lodgew_reason_off");

            ZoneSystem.LocationInstance live;
            if (zones.FindClosestLocation("MPL_Loc_Ydalir", at, out live) &&
                Utils.DistanceXZ(live.m_position, at) < 52f)
            {
                Plugin.Log.LogInfo("Ydalir clear: the hall that stands now is at "
                    + Mathf.RoundToInt(live.m_position.x) + ", " + Mathf.RoundToInt(live.m_position.z)
                    + ", too close to " + Mathf.RoundToInt(at.x) + ", " + Mathf.RoundToInt(at.z) + ". Nothing was removed.");
                return Out("lodgew_clear_live", Mathf.RoundToInt(live.m_position.x), Mathf.RoundToInt(live.m_position.z));
            }

            int pieces, folk, other;
            Clear(at, out pieces, out folk, out other);
            Plugin.Log.LogInfo("Ydalir clear: removed " + pieces + " pieces, " + folk + " folk and " + other
                + " markers and trees the lodge left at " + Mathf.RoundToInt(at.x) + ", "
                + Mathf.RoundToInt(at.z) + ".");
            return Out("lodgew_clear_done", pieces + other, folk);
        }

        private static Outcome Out(string key, int a = 0, int b = 0)
        {
            return new Outcome { Key = key, A = a, B = b };
        }

        /// <summary>
        /// Checks like OnClear, then runs the move and sends its outcome back only to the peer that
        /// asked.
        /// </summary>
        private static void OnMove(long sender, Vector3 at)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!SettingsApi.IsAdmin(sender))
            {
                Plugin.Log.LogWarning("Peer " + sender + " asked to move Ydalir without being an admin. Nothing was done.");
                return;
            }
            Outcome outcome = MoveAt(at);
            ZPackage told = new ZPackage();
            told.Write(outcome.Key);
            told.Write(outcome.A);
            told.Write(outcome.B);
            RpcTally.Count(MoveToldRpc);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, MoveToldRpc, told);
        }

        /// <summary>
        /// Shows a move or clear result on the asker's client, both in the console and in the
        /// top-left corner. Only keys that start with the Lodge's own prefix and are at most 60
        /// characters long are formatted. A package that cannot be read is dropped without a
        /// message.
        /// </summary>
        private static void OnMoveTold(long sender, ZPackage package)
        {
            try
            {
                string key = package.ReadString() ?? "";
                int a = package.ReadInt();
                int b = package.ReadInt();
                if (!key.StartsWith("lodgew_", StringComparison.Ordinal) || key.Length > 60) return;
                string told = Out(key, a, b).Text;
                if (Console.instance != null) Console.instance.Print(told);
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, told);
            }
            catch (Exception) { }
        }

        // Takes Ydalir out where it is and puts a new one where the asker
        // stands, once the new spot has passed the site checks.
        private static Outcome MoveAt(Vector3 at)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || ZDOMan.instance == null || !Registered || !Lodge.On) return Out("lodgew_reason_off");

            ZoneSystem.LocationInstance here;
            // The hall nearest the world's centre is the one moved; Tidy keeps only one listed
            // hall in a world.
            if (!zones.FindClosestLocation("MPL_Loc_Ydalir", Vector3.zero, out here))
            {
                Plugin.Log.LogInfo("Ydalir move: this world has no Ydalir to move.");
                return Out("lodgew_move_none");
            }

            Vector3 from = here.m_position;
            Vector2s oldZone = ZoneSystem.GetZone(from);
            // The asked position is first moved into a zone by SiteCheck.IntoZone, so all later
            // checks use that adjusted spot and not the raw one.
            Vector3 spot = SiteCheck.IntoZone(at, SiteRadius);
            Vector2s zone = ZoneSystem.GetZone(spot);
            // When the new spot is in the hall's own zone, that zone's listing is the hall itself,
            // so the zone check below does not refuse it.
            bool sameZone = zone.x == oldZone.x && zone.y == oldZone.y;
            Plugin.Log.LogInfo("Ydalir move: asked to move the hall at " + Mathf.RoundToInt(from.x) + ", " + Mathf.RoundToInt(from.z) + " to " + Mathf.RoundToInt(spot.x) + ", " + Mathf.RoundToInt(spot.z) + ".");
            // A zone that already has a location is not taken, unless it is
            // the one being moved out of.
            if (!sameZone && zones.ZoneHasLocation(zone))
            {
                Plugin.Log.LogInfo("Ydalir move: the new zone already holds a location. Nothing was removed.");
                return Out("lodgew_raise_taken");
            }

            string refusal = SiteCheck.Refusal(spot, SiteRadius);
            if (refusal != null)
            {
                Plugin.Log.LogInfo("Ydalir move: the new spot was refused (" + refusal + "). Nothing was removed.");
                // The refusal word becomes part of the message key, so each kind of refusal shows
                // its own text.
                return Out("lodgew_raise_" + refusal);
            }

            Plugin.Log.LogInfo("Ydalir move: the new spot passed the site checks. Clearing the old hall.");
            int pieces, folk, gone;
            // Cleared around the listed position of the old hall, not around the asker.
            Clear(from, out pieces, out folk, out gone);

            // The old place comes out of the world's list, so the new one
            // can be spawned.
            zones.m_locationInstances.Remove(oldZone);
            _where = Vector3.zero;
            Plugin.Log.LogInfo("Ydalir move: removed " + pieces + " pieces, " + folk + " folk and " + gone + " markers and trees at " + Mathf.RoundToInt(from.x) + ", " + Mathf.RoundToInt(from.z) + ", and took the old place out of the world's locations.");

            Vector3 landed;
            if (!Settle(zones, spot, out landed))
            {
                // The world will look for a spot on its own.
                _settled = false;
                _nextCheck = 0f;
                Plugin.Log.LogWarning("Ydalir move: the old hall is gone but the game refused the new one. The world will look for a spot on its own.");
                return Out("lodgew_move_failed");
            }

            // Folk state is restarted so the Lodge's and the quest folk look again for the hall at
            // its new spot.
            LodgeFolk.WorldStart();
            QuestFolk.WorldStart();
            Plugin.Log.LogInfo("Ydalir move: the hall now stands at " + Mathf.RoundToInt(landed.x) + ", " + Mathf.RoundToInt(landed.z) + ".");
            return Out("lodgew_move_done", Mathf.RoundToInt(landed.x), Mathf.RoundToInt(landed.z));
        }

        // Everything the Lodge left within ClearReach of `from`: the hall's
        // pieces, its folk and the ring's trees, and the hall's own location
        // proxy right at `from`. A piece a player has built stays.
        private static void Clear(Vector3 from, out int pieces, out int folk, out int other)
        {
            pieces = 0;
            folk = 0;
            other = 0;

            var pieceHashes = new HashSet<int>();
            // Maldagi is counted here as a piece, while HallFolk counts it as folk.
            foreach (string piece in new[] { WallPiece, GablePiece, RoofPiece, FloorPiece, "piece_groundtorch_wood", BenchPiece, "piece_banner01", "MPL_Hringr", "MPL_Mimisbrunnr", "MPL_Maldagi" })
                pieceHashes.Add(piece.GetStableHashCode());
            // The folk's own props and their fires go with the hall.
            foreach (FolkProp look in FolkLooks.Props)
            {
                if (!String.IsNullOrEmpty(look.prefab)) pieceHashes.Add(look.prefab.GetStableHashCode());
                if (!String.IsNullOrEmpty(look.fire)) pieceHashes.Add(look.fire.GetStableHashCode());
            }
            // The folk Ydalir nests: the Ring-Warden and the Elders.
            var folkHashes = new HashSet<int> { "MPL_Hringvordr".GetStableHashCode() };
            foreach (string id in QuestFolk.ElderIds())
                folkHashes.Add(("MPL_Profari_" + id).GetStableHashCode());
            // The tree name is looked up again here, so it matches Build only while the same tree
            // prefab is available.
            int treeHash = TreeName().GetStableHashCode();
            var ring = RingSpots();
            int locationHash = "MPL_Loc_Ydalir".GetStableHashCode();

            Vector2s centre = ZoneSystem.GetZone(from);
            var all = new List<ZDO>();
            var sector = new List<ZDO>();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    sector.Clear();
                    ZDOMan.instance.FindSectorObjects(new Vector2s(centre.x + dx, centre.y + dz), new SimulationDistance(0, 0, false), sector, null);
                    all.AddRange(sector);
                }

            var doomed = new List<ZDO>();
            foreach (ZDO zdo in all)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) continue; // A player's build stays where they put it.
                int hash = zdo.GetPrefab();
                Vector3 at = zdo.GetPosition();
                float reach = Utils.DistanceXZ(at, from);
                if (hash == ProxyHash)
                {
                    // The site's own proxy, and only that one.
                    if (reach < 2f && zdo.GetInt(ZDOVars.s_location, 0) == locationHash)
                    {
                        other++;
                        doomed.Add(zdo);
                    }
                    continue;
                }
                if (reach > ClearReach) continue;
                if (pieceHashes.Contains(hash)) { pieces++; doomed.Add(zdo); }
                else if (folkHashes.Contains(hash)) { folk++; doomed.Add(zdo); }
                else if (hash == treeHash)
                {
                    // Only the trees the ring put down: a tree anywhere else
                    // near the site is not the lodge's.
                    foreach (var spot in ring)
                        if (Utils.DistanceXZ(from + spot.Key, at) < 1.5f) { other++; doomed.Add(zdo); break; }
                }
            }
            foreach (ZDO zdo in doomed) Remove(zdo);
        }

        // Turns the hall's bench around once its zone has generated and the
        // bench is where it was placed. A bench no longer on its spot is
        // left as it is.
        private static void TurnBench()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || ZDOMan.instance == null) return;
            Vector3 bench = _where + BenchSpot;
            Vector2s centre = ZoneSystem.GetZone(bench);
            if (!SiteCheck.Generated(zones, centre)) return;
            // Set before the search, so a zone without a matching bench also ends the tries.
            _benchTurned = true;
            int hash = BenchPiece.GetStableHashCode();
            var around = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(centre, new SimulationDistance(0, 0, false), around, null);
            foreach (ZDO zdo in around)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                if (zdo.GetPrefab() != hash) continue;
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) continue;
                if (Utils.DistanceXZ(zdo.GetPosition(), bench) > 0.6f) continue;
                Quaternion current = zdo.GetRotation();
                if (Mathf.Abs(Mathf.DeltaAngle(current.eulerAngles.y, BenchYaw)) < 5f) continue;
                try
                {
                    Quaternion turned = Quaternion.Euler(current.eulerAngles.x, BenchYaw, current.eulerAngles.z);
                    if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.SetRotation(turned);

                    // The loaded instance is turned too, so it does not wait
                    // for the next sync.
                    ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    if (view != null) view.transform.rotation = turned;

                    Plugin.Log.LogInfo("Ydalir: turned the hall's bench around so it faces into the room.");
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Ydalir: could not turn the hall's bench around: " + ex.Message); }
            }
        }

        // One of our pieces, removed through its loaded instance where there
        // is one. An unloaded one is destroyed directly.
        private static void Remove(ZDO zdo)
        {
            try
            {
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Ydalir move: one old piece could not be removed: " + ex.Message); }
        }

        // Pine where the game has it, fir otherwise.
        private static string TreeName()
        {
            return PrefabManager.Instance.GetPrefab("Pinetree_01") != null ? "Pinetree_01" : "FirTree";
        }

        // A ring of fourteen trees TreeRing metres round the hall, with the
        // one straight in front left out so the way in stays clear. Each
        // spot carries the yaw its tree is turned by.
        private static List<KeyValuePair<Vector3, float>> RingSpots()
        {
            var spots = new List<KeyValuePair<Vector3, float>>();
            for (int i = 0; i < 14; i++)
            {
                float yaw = i * (360f / 14f) + 12f;
                Vector3 spot = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, TreeRing);
                if (spot.z < -11f && Mathf.Abs(spot.x) < 5f) continue;
                spots.Add(new KeyValuePair<Vector3, float>(spot, yaw));
            }
            return spots;
        }

        // Raises the hall where an admin stands, if the world has none and
        // the spot passes the site checks.
        private static string RaiseAt(Vector3 at)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !Registered || !Lodge.On) return "lodgew_reason_off".T();

            Vector3 here;
            if (Find(out here))
                return "lodgew_raise_exists".T(Mathf.RoundToInt(here.x), Mathf.RoundToInt(here.z));

            if (zones.ZoneHasLocation(at)) return "lodgew_raise_taken".T();
            Vector3 spot = SiteCheck.IntoZone(at, SiteRadius);
            string refusal = SiteCheck.Refusal(spot, SiteRadius);
            if (refusal != null)
            {
                Plugin.Log.LogInfo("Ydalir was not raised at " + Mathf.RoundToInt(spot.x) + ", " + Mathf.RoundToInt(spot.z) + ": " + refusal + ".");
                return ("lodgew_raise_" + refusal).T();
            }
            Vector3 landed;
            if (!Settle(zones, spot, out landed)) return "lodgew_raise_failed".T();
            Plugin.Log.LogInfo("Ydalir was raised by an admin at " + Mathf.RoundToInt(landed.x) + ", " + Mathf.RoundToInt(landed.z) + ".");
            return "lodgew_raise_done".T(Mathf.RoundToInt(landed.x), Mathf.RoundToInt(landed.z));
        }

        // The spawn every way is taken through, split from RaiseAt so a move
        // runs the same sequence at the new spot.
        private static bool Settle(ZoneSystem zones, Vector3 spot, out Vector3 landed)
        {
            if (!zones.SpawnLocationMidGame("MPL_Loc_Ydalir", spot, out landed))
                return false;
            Vector2s zone = ZoneSystem.GetZone(landed);
            if (SiteCheck.Generated(zones, zone))
            {
                // Where the zone is already generated, the location is
                // spawned into it directly and marked as placed.
                ZoneSystem.ZoneLocation def = ZoneManager.Instance.GetZoneLocation("MPL_Loc_Ydalir");
                if (def == null || SpawnLocation == null)
                {
                    zones.m_locationInstances.Remove(zone);
                    return false;
                }
                SpawnLocation.Invoke(zones, new object[] { def, UnityEngine.Random.Range(0, 99999), landed, Quaternion.identity, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false });
                ZoneSystem.LocationInstance made;
                if (zones.m_locationInstances.TryGetValue(zone, out made))
                {
                    made.m_placed = true;
                    zones.m_locationInstances[zone] = made;
                }
            }
            // Only a successful spawn updates _where and announces the hall.
            _where = landed;
            SiteCheck.Announce();
            return true;
        }

        // Raises Ydalir on its own when a world has none. A world that
        // already has one never asks again.
        private static bool EnsureSite()
        {
            Vector3 existing;
            ZoneSystem zones = ZoneSystem.instance;
            if (Find(out existing))
            {
                _where = existing;
                Plugin.Log.LogInfo("Ydalir stands at " + Mathf.RoundToInt(existing.x) + ", " + Mathf.RoundToInt(existing.z) + " in this world.");
                Tidy(zones);
                return true;
            }

            Vector3 remembered;
            if (Recover(zones, out remembered))
            {
                _where = remembered;
                Plugin.Log.LogWarning("Ydalir had dropped off this world's list of places but its hall still stands at " + Mathf.RoundToInt(remembered.x) + ", " + Mathf.RoundToInt(remembered.z) + ", so that hall is used again and no second one is built.");
                Tidy(zones);
                SiteCheck.Announce();
                return true;
            }

            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null) return false;

            SiteCheck.Probe fits = (ref Vector3 spot, int search, out float spread) =>
                Fits(zones, gen, ref spot, search, out spread);
            Vector3 site;
            // The starting angle comes from the world seed: a seed of -1234 gives 1234 mod 360 =
            // 154 degrees, about 2.69 rad. The same world therefore starts its search from the
            // same angle on every load. Seek returns the round it found a site in, or a negative
            // number if none fitted.
            int used = SiteCheck.Seek(Mathf.Abs(gen.GetSeed()) % 360 * Mathf.Deg2Rad, 560f, MaxDistance, RingStep, 6f, 16, fits, out site);
            if (used < 0)
            {
                Plugin.Log.LogWarning("This world has no dry meadow or black forest free of player buildings between "
                    + Mathf.RoundToInt(SiteMath.Band(MinDistance, 2, false)) + " and " + Mathf.RoundToInt(SiteMath.Band(MaxDistance, 2, true))
                    + " metres of the centre, so Ydalir was not placed. The search runs again in a while and on the next world load. An admin can stand on a flat dry spot and run the console command: mpl_lodge raise");
                return false;
            }

            Vector3 landed;
            if (!Settle(zones, site, out landed))
            {
                Plugin.Log.LogWarning("The game refused to take Ydalir into this world.");
                return false;
            }
            Plugin.Log.LogInfo("Ydalir was set down at " + Mathf.RoundToInt(landed.x) + ", " + Mathf.RoundToInt(landed.z) + SiteCheck.Where(used));
            return true;
        }

        // Finds a hall this world already has but no longer holds in its list
        // of places, from its location proxy or else from its ring warden,
        // and lists it again. Tried once per world.
        private static bool Recover(ZoneSystem zones, out Vector3 where)
        {
            where = Vector3.zero;
            if (_recoverTried || zones == null || ZDOMan.instance == null) return false;
            _recoverTried = true;

            ZoneSystem.ZoneLocation def = ZoneManager.Instance.GetZoneLocation("MPL_Loc_Ydalir");
            if (def == null) return false;

            int locationHash = "MPL_Loc_Ydalir".GetStableHashCode();
            List<ZDO> proxies = new List<ZDO>();
            int page = 0, guard = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("LocationProxy", proxies, ref page)) if (guard++ >= 100000) break;

            foreach (ZDO proxy in proxies)
            {
                if (proxy == null || !proxy.IsValid()) continue;
                if (proxy.GetInt(ZDOVars.s_location, 0) != locationHash) continue;
                Vector3 spot = proxy.GetPosition();
                Vector2s zone = ZoneSystem.GetZone(spot);
                if (zones.m_locationInstances.ContainsKey(zone)) continue;
                zones.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = def, m_position = spot, m_placed = true };
                where = spot;
                return true;
            }
            foreach (ZDO warden in AllOf("MPL_Hringvordr"))
            {
                if (warden.GetLong(ZDOVars.s_creator, 0L) != 0L) continue;
                Vector3 spot = WardenHall(warden.GetPosition());
                Vector2s zone = ZoneSystem.GetZone(spot);
                if (zones.m_locationInstances.ContainsKey(zone)) continue;
                zones.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = def, m_position = spot, m_placed = true };
                Plugin.Log.LogWarning("Ydalir had no place mark left in this world, but its ring warden still stands near " + Mathf.RoundToInt(spot.x) + ", " + Mathf.RoundToInt(spot.z) + ", so the hall there is used again.");
                where = spot;
                return true;
            }
            return false;
        }

        // One prefab's objects, every one of them.
        private static List<ZDO> AllOf(string prefabName)
        {
            List<ZDO> found = new List<ZDO>();
            int page = 0, guard = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, found, ref page)) if (guard++ >= 100000) break;
            found.RemoveAll(zdo => zdo == null || !zdo.IsValid());
            return found;
        }

        // The hall's site centre, worked back from where its ring warden stands.
        private static Vector3 WardenHall(Vector3 warden)
        {
            FolkLook looks = FolkLooks.Of("hringvordr");
            if (looks == null) return warden;
            return warden - LodgeFolk.Spot(looks);
        }

        // Where the hall stands over its own floor: the height of the
        // location proxy SiteMath.HallFloor picks near the spot.
        internal static bool Floor(Vector3 site, out Vector3 hall)
        {
            hall = site;
            if (_floorKnown && Utils.DistanceXZ(_floorFor, site) < 0.5f)
            {
                hall.y = _floorY;
                return true;
            }
            if (ZDOMan.instance == null || (Utils.DistanceXZ(_floorFor, site) < 0.5f && Time.time < _floorNext))
                return false;
            _floorKnown = false;
            _floorFor = site;
            _floorNext = Time.time + 5f;
            List<ZDO> around = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(site), new SimulationDistance(0, 0, false), around, null);
            int proxy = "LocationProxy".GetStableHashCode();
            int thisHall = "MPL_Loc_Ydalir".GetStableHashCode();
            around.RemoveAll(zdo => zdo == null || !zdo.IsValid() || zdo.GetPrefab() != proxy);
            var xs = new float[around.Count];
            var ys = new float[around.Count];
            var own = new bool[around.Count];
            for (int i = 0; i < around.Count; i++)
            {
                Vector3 at = around[i].GetPosition();
                xs[i] = at.x;
                ys[i] = at.z;
                own[i] = around[i].GetInt(ZDOVars.s_location, 0) == thisHall;
            }
            int found = SiteMath.HallFloor(site.x, site.z, xs, ys, own);
            if (found < 0) return false;
            _floorY = around[found].GetPosition().y;
            _floorKnown = true;
            hall.y = _floorY;
            return true;
        }

        // The folk a hall nests: the Ring-Warden, Maldagi and the Elders.
        private static HashSet<int> HallFolk()
        {
            var hashes = new HashSet<int> { "MPL_Hringvordr".GetStableHashCode(), "MPL_Maldagi".GetStableHashCode() };
            foreach (string id in QuestFolk.ElderIds()) hashes.Add(("MPL_Profari_" + id).GetStableHashCode());
            return hashes;
        }

        /// <summary>
        /// Every object in the 3 by 3 block of zones around `at`, which covers any object up to 64
        /// m away.
        /// </summary>
        private static List<ZDO> Around(Vector3 at)
        {
            List<ZDO> all = new List<ZDO>();
            List<ZDO> sector = new List<ZDO>();
            Vector2s centre = ZoneSystem.GetZone(at);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    sector.Clear();
                    ZDOMan.instance.FindSectorObjects(new Vector2s(centre.x + dx, centre.y + dz), new SimulationDistance(0, 0, false), sector, null);
                    all.AddRange(sector);
                }
            return all;
        }

        // Halls whose spots sit within 60 metres of each other merge into
        // one, taking the exact spot where either has it.
        private static void AddHall(List<Hall> halls, Hall hall)
        {
            foreach (Hall kept in halls)
            {
                if (Utils.DistanceXZ(kept.At, hall.At) < SiteMath.HallSame)
                {
                    kept.Listed |= hall.Listed;
                    if (!kept.Exact && hall.Exact)
                    {
                        kept.At = hall.At;
                        kept.Zone = hall.Zone;
                        kept.Exact = true;
                    }
                    return;
                }
            }
            halls.Add(hall);
        }

        /// <summary>
        /// A listed location is a hall when its definition carries this hall's prefab name.
        /// </summary>
        private static bool IsHall(ZoneSystem.LocationInstance place)
        {
            return place.m_location != null && place.m_location.m_prefabName == "MPL_Loc_Ydalir";
        }

        /// <summary>
        /// Keeps Tidy to one run per world; Start clears it.
        /// </summary>
        private static bool _tidied;

        // A world may hold more than one Ydalir. Once per world, one hall is
        // kept as the working one; the others come off the list of places
        // and lose their quest folk, while their walls and every player
        // build stay as they are.
        private static void Tidy(ZoneSystem zones)
        {
            if (_tidied || zones == null || ZDOMan.instance == null) return;
            _tidied = true;
            try
            {
                // Every hall the world holds: the one the Lodge knows, the
                // listed ones, every location proxy of the hall, and every
                // ring warden no player built.
                var halls = new List<Hall>();
                if (_where != Vector3.zero)
                    AddHall(halls, new Hall { At = _where, Recorded = true, Listed = true, Exact = true, Zone = ZoneSystem.GetZone(_where) });
                foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> pair in zones.m_locationInstances)
                    if (IsHall(pair.Value))
                        AddHall(halls, new Hall { At = pair.Value.m_position, Listed = true, Exact = true, Zone = pair.Key });
                int locationHash = "MPL_Loc_Ydalir".GetStableHashCode();
                foreach (ZDO proxy in AllOf("LocationProxy"))
                    if (proxy.GetInt(ZDOVars.s_location, 0) == locationHash)
                        AddHall(halls, new Hall { At = proxy.GetPosition(), Exact = true, Zone = ZoneSystem.GetZone(proxy.GetPosition()) });
                foreach (ZDO warden in AllOf("MPL_Hringvordr"))
                    if (warden.GetLong(ZDOVars.s_creator, 0L) == 0L)
                        AddHall(halls, new Hall { At = WardenHall(warden.GetPosition()), Zone = ZoneSystem.GetZone(WardenHall(warden.GetPosition())) });

                // A single hall, or none, leaves nothing to choose between.
                if (halls.Count < 2) return;

                // Which ones a folk still stands at, and how many player
                // builds are near each.
                var folk = HallFolk();
                foreach (Hall hall in halls)
                {
                    // Player builds count within 60 m of the hall's spot; unbuilt folk count
                    // within ClearReach.
                    foreach (ZDO near in Around(hall.At))
                    {
                        if (near == null || !near.IsValid()) continue;
                        float reach = Utils.DistanceXZ(near.GetPosition(), hall.At);
                        if (near.GetLong(ZDOVars.s_creator, 0L) != 0L)
                        {
                            if (reach < 60f) hall.Builds++;
                            continue;
                        }
                        if (reach < ClearReach && folk.Contains(near.GetPrefab())) hall.Folk = true;
                    }
                }
                int chosen = SiteMath.KeepHall(
                    halls.ConvertAll(h => h.Recorded).ToArray(),
                    halls.ConvertAll(h => h.Listed).ToArray(),
                    halls.ConvertAll(h => h.Exact).ToArray(),
                    halls.ConvertAll(h => h.Folk).ToArray(),
                    halls.ConvertAll(h => h.Builds).ToArray());
                // KeepHall may decline to choose, and then nothing in the world is changed.
                if (chosen == SiteMath.NoHall) return;

                Hall kept = halls[chosen];
                if (kept.Listed && !halls.Exists(h => h != kept && (h.Listed || h.Folk))) return;

                Plugin.Log.LogWarning("This world has " + halls.Count + " Ydalir halls. The one at " + Mathf.RoundToInt(kept.At.x) + ", " + Mathf.RoundToInt(kept.At.z) + (kept.Recorded ? " is the one the Lodge uses" : " has the most player builds near it (" + kept.Builds + ")") + " and stays the working hall.");

                if (!kept.Listed)
                {
                    ZoneSystem.ZoneLocation def = ZoneManager.Instance.GetZoneLocation("MPL_Loc_Ydalir");
                    // Another location already stands in the kept hall's
                    // zone: this world then keeps the listed hall.
                    if (def == null || zones.m_locationInstances.ContainsKey(kept.Zone))
                    {
                        Hall listed = halls.Find(h => h.Listed);
                        if (listed == null) return;
                        Plugin.Log.LogWarning("Ydalir: the hall at " + Mathf.RoundToInt(kept.At.x) + ", " + Mathf.RoundToInt(kept.At.z) + " could not go back on the world's list of places, so the listed one at " + Mathf.RoundToInt(listed.At.x) + ", " + Mathf.RoundToInt(listed.At.z) + " stays the working hall instead.");
                        kept = listed;
                    }
                    else
                    {
                        zones.m_locationInstances[kept.Zone] = new ZoneSystem.LocationInstance { m_location = def, m_position = kept.At, m_placed = true };
                        kept.Listed = true;
                    }
                }

                foreach (Hall hall in halls)
                {
                    if (hall == kept) continue;
                    ZoneSystem.LocationInstance present;
                    // A listing is removed only when the entry in that zone is a hall, so another
                    // location sharing the zone stays listed.
                    if (zones.m_locationInstances.TryGetValue(hall.Zone, out present) && IsHall(present))
                        zones.m_locationInstances.Remove(hall.Zone);
                    int gone = 0;
                    foreach (ZDO near in Around(hall.At))
                    {
                        if (near == null || !near.IsValid()) continue;
                        if (near.GetLong(ZDOVars.s_creator, 0L) != 0L) continue;
                        // Only unbuilt folk within ClearReach go; the walls, other pieces and
                        // every player build stay.
                        if (!folk.Contains(near.GetPrefab()) || Utils.DistanceXZ(near.GetPosition(), hall.At) >= ClearReach) continue;
                        Remove(near);
                        gone++;
                    }
                    Plugin.Log.LogWarning("Ydalir: the other hall at " + Mathf.RoundToInt(hall.At.x) + ", " + Mathf.RoundToInt(hall.At.z) + " is not Ydalir anymore. " + gone + " of its quest folk and its contract board were sent away. Its walls, its other pieces and every player build there stay as they are.");
                }
                _where = kept.At;
                LodgeFolk.WorldStart();
                QuestFolk.WorldStart();
                SiteCheck.Announce();
                Plugin.Log.LogInfo("Ydalir: the hall at " + Mathf.RoundToInt(kept.At.x) + ", " + Mathf.RoundToInt(kept.At.z) + " is now the only Ydalir, and only its folk give quests.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not check this world for a second Ydalir: " + ex.Message); }
        }

        // One spot on the search, moved into its zone and measured: Unfit where
        // it is too close in, already taken, not meadow or black forest, on
        // unusable ground or too near another location; otherwise the kind
        // of ground it stands on.
        private static int Fits(ZoneSystem zones, WorldGenerator gen, ref Vector3 spot, int search, out float spread)
        {
            spread = 0f;
            spot = SiteCheck.IntoZone(spot, SiteRadius);
            Vector2s zone = ZoneSystem.GetZone(spot);
            // Any refusal returns Unfit, which SiteMath.Usable does not accept as ground. The distance
            // band grows with `search`, so later rounds of the search allow a different distance.
            if (Utils.LengthXZ(spot) < SiteMath.Band(MinDistance, search, false) || zones.ZoneHasLocation(spot)) return SiteMath.Unfit;
            bool generated = SiteCheck.Generated(zones, zone);
            bool probed = SiteMath.Explored(search);
            if (generated && !probed) return SiteMath.Unfit;
            if ((gen.GetBiome(spot) & (Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest)) == 0) return SiteMath.Unfit;
            float height = gen.GetHeight(spot.x, spot.z);
            int ground = SiteCheck.Ground(gen, spot, SiteRadius, out spread);
            if (!SiteMath.Usable(ground)) return SiteMath.Unfit;
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    ZoneSystem.LocationInstance near;
                    if (zones.m_locationInstances.TryGetValue(ZoneSystem.GetZone(spot + new Vector3(dx * 64f, 0f, dz * 64f)), out near) &&
                        Utils.DistanceXZ(near.m_position, spot) < 60f)
                        return SiteMath.Unfit;
                }
            if (!SiteMath.MayUse(generated, probed, generated && SiteCheck.BuildsNear(spot, SiteRadius))) return SiteMath.Unfit;
            spot.y = height;
            return ground;
        }

        // ------------------------------------------------ first encounter

        // One line, once a boss has been felled in this world. Kept as a
        // known text on the player, so it is said once.
        private static void Rumour(Player player)
        {
            string key = "lodgew_rumour_title".Token();
            foreach (var known in player.GetKnownTexts())
                if (known.Key == key) return;

            if (string.IsNullOrEmpty(SagaApi.HighestBossFelled()))
            {
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey("defeated_eikthyr")) return;
            }

            player.AddKnownText(key, "lodgew_rumour_text".Token());
            player.Message(MessageHud.MessageType.Center, "lodgew_rumour_text".T());
        }

        // ------------------------------------------------------ the hall

        // Returns how many pieces went in, for the log.
        private static int Build(GameObject parent)
        {
            int pieces = 0;

            if (Ground(parent)) pieces++;
            Peace(parent);

            // Four bays of floor, a back wall along z 2 and a front wall
            // along z -2 with the door left open at x 1.
            for (int x = -3; x <= 3; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                    if (Flat(parent, FloorPiece, new Vector3(x, 0f, z), 0f)) pieces++;
                pieces += Wall(parent, new Vector3(x, 0f, 2f), 0f);
                if (x != 1) pieces += Wall(parent, new Vector3(x, 0f, -2f), 0f);
            }
            for (int z = -1; z <= 1; z += 2)
            {
                pieces += Wall(parent, new Vector3(4f, 0f, z), 90f);
                pieces += Wall(parent, new Vector3(-4f, 0f, z), 90f);
            }

            // The roof runs to a ridge along the hall's length with a
            // gable at each end.
            float wall = WallHeight();
            for (int x = -3; x <= 3; x += 2)
            {
                // Each side climbs from its wall line toward z = 0 (forward from z -2, back from z
                // 2) and stops after covering 2 m of run.
                pieces += Slope(parent, RoofPiece, new Vector3(x, wall, -2f), Vector3.forward, 2f);
                pieces += Slope(parent, RoofPiece, new Vector3(x, wall, 2f), Vector3.back, 2f);
            }
            if (Gable(parent, new Vector3(4f, wall, -2f), Vector3.forward)) pieces++;
            if (Gable(parent, new Vector3(4f, wall, 2f), Vector3.back)) pieces++;
            if (Gable(parent, new Vector3(-4f, wall, -2f), Vector3.forward)) pieces++;
            if (Gable(parent, new Vector3(-4f, wall, 2f), Vector3.back)) pieces++;

            // Torches either side of the door and either side of the well.
            if (Torch(parent, new Vector3(-0.4f, 0f, -3.2f))) pieces++;
            if (Torch(parent, new Vector3(2.4f, 0f, -3.2f))) pieces++;
            if (Torch(parent, new Vector3(-2.2f, 0f, 8.2f))) pieces++;
            if (Torch(parent, new Vector3(2.2f, 0f, 8.2f))) pieces++;
            if (Place(parent, BenchPiece, BenchSpot, Quaternion.Euler(0f, BenchYaw, 0f)) != null) pieces++;
            if (Place(parent, "piece_banner01", new Vector3(-3.7f, 1.4f, -1.2f), Quaternion.Euler(0f, 90f, 0f)) != null) pieces++;

            FolkLook ringwarden = FolkLooks.Of("hringvordr");
            // The warden's spot and turn come from its look data, the same data WardenHall uses to
            // work back from a warden to the hall.
            if (LodgeFolk.Nest(parent, "MPL_Hringvordr", LodgeFolk.Spot(ringwarden), LodgeFolk.Turn(ringwarden))) pieces++;
            if (Place(parent, "MPL_Hringr", new Vector3(-2.8f, 0.12f, 1f), Quaternion.identity) != null) pieces++;
            if (Place(parent, "MPL_Mimisbrunnr", new Vector3(0f, 0f, 8f), Quaternion.identity) != null) pieces++;
            pieces += QuestFolk.Place(parent);
            pieces += LodgeFolk.Place(parent);

            // The ring of trees round the hall, each turned from its ring angle.
            string tree = TreeName();
            foreach (var spot in RingSpots())
                if (Place(parent, tree, spot.Key, Quaternion.Euler(0f, spot.Value * 3f, 0f)) != null) pieces++;

            return pieces;
        }

        // The hall's pieces wear as built pieces do and carry what rests on them.
        private static void Settle(GameObject parent)
        {
            foreach (WearNTear wear in parent.GetComponentsInChildren<WearNTear>(true))
            {
                if (wear == null) continue;
                wear.m_noSupportWear = false;
                wear.m_noRoofWear = false;
                wear.m_supports = true;
            }
        }

        // A 22-metre area round the hall that counts as a player base and
        // keeps monsters from spawning.
        private static void Peace(GameObject parent)
        {
            GameObject yard = new GameObject("MPL_YdalirPeace");
            yard.transform.SetParent(parent.transform, false);
            yard.transform.localPosition = Vector3.zero;
            yard.layer = LayerMask.NameToLayer("character_trigger");
            SphereCollider sphere = yard.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = 22f;

            EffectArea area = yard.AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters;
        }

        // Levels, smooths and paints the ground the hall stands on.
        private static bool Ground(GameObject parent)
        {
            GameObject go = new GameObject("MPL_YdalirGround");
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = new Vector3(0f, -0.1f, 2f);

            TerrainModifier terrain = go.AddComponent<TerrainModifier>();
            terrain.m_playerModifiction = false;
            terrain.m_useTerrainCompiler = false;
            terrain.m_sortOrder = 0;
            terrain.m_levelOffset = 0f;
            terrain.m_level = true;
            terrain.m_levelRadius = 12f;
            terrain.m_square = false;
            terrain.m_smooth = true;
            terrain.m_smoothRadius = 17f;
            terrain.m_smoothPower = 3f;
            terrain.m_paintCleared = true;
            terrain.m_paintHeightCheck = false;
            terrain.m_paintType = TerrainModifier.PaintType.Dirt;
            terrain.m_paintRadius = 7f;
            terrain.m_paintStrength = 1f;
            return true;
        }

        /// <summary>
        /// Instantiates the prefab as a child of the container and renames it to the exact prefab
        /// name, dropping the "(Clone)" suffix Unity adds. A missing prefab is logged and gives
        /// null, and every caller treats null as "not placed".
        /// </summary>
        private static GameObject Place(GameObject parent, string prefabName, Vector3 at, Quaternion turn)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for Ydalir; that part is left out.");
                return null;
            }
            GameObject piece = UnityEngine.Object.Instantiate(prefab, parent.transform);
            piece.name = prefabName;
            piece.transform.localPosition = at;
            piece.transform.localRotation = turn;
            return piece;
        }

        // A torch that burns for good.
        private static bool Torch(GameObject parent, Vector3 at)
        {
            GameObject placed = Place(parent, "piece_groundtorch_wood", at, Quaternion.identity);
            if (placed == null) return false;
            Fireplace fire = placed.GetComponent<Fireplace>();
            if (fire != null)
            {
                fire.m_infiniteFuel = true;
                fire.m_startFuel = fire.m_maxFuel;
            }
            return true;
        }

        // ----- building to fit the prefab's own snap points.

        private static List<Vector3> Snaps(GameObject prefab)
        {
            var marks = new List<Vector3>();
            if (prefab == null) return marks;
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                if (child != null && child.CompareTag("snappoint")) marks.Add(child.localPosition);
            }
            return marks;
        }

        /// <summary>
        /// Lowest and highest mark height; an empty list gives 0.
        /// </summary>
        private static float Lowest(List<Vector3> marks) { float least = marks.Count == 0 ? 0f : marks[0].y; foreach (Vector3 at in marks) least = Mathf.Min(least, at.y); return least; }

        private static float Highest(List<Vector3> marks) { float most = marks.Count == 0 ? 0f : marks[0].y; foreach (Vector3 at in marks) most = Mathf.Max(most, at.y); return most; }

        // The middle of a piece's own marks at its lowest or its highest
        // height.
        private static Vector3 Edge(List<Vector3> marks, bool lowest)
        {
            float height = lowest ? Lowest(marks) : Highest(marks);
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Vector3 at in marks)
                if (Mathf.Abs(at.y - height) < 0.05f) { sum += at; count++; }
            return count == 0 ? Vector3.zero : sum / count;
        }

        /// <summary>
        /// Average of all marks, or the zero vector when there are none.
        /// </summary>
        private static Vector3 Middle(List<Vector3> marks)
        {
            Vector3 sum = Vector3.zero;
            foreach (Vector3 at in marks) sum += at;
            return marks.Count == 0 ? Vector3.zero : sum / marks.Count;
        }

        // The direction a piece runs in, in degrees, taken from its two
        // farthest-apart marks.
        private static float Bearing(List<Vector3> marks)
        {
            Vector3 along = Vector3.zero;
            float far = 0f;
            for (int i = 0; i < marks.Count; i++)
                for (int j = i + 1; j < marks.Count; j++)
                {
                    Vector3 span = new Vector3(marks[j].x - marks[i].x, 0f, marks[j].z - marks[i].z);
                    if (span.magnitude > far) { far = span.magnitude; along = span; }
                }
            if (far < 0.1f) return 0f;
            if (along.x < -0.001f || (Mathf.Abs(along.x) <= 0.001f && along.z < 0f)) along = -along;
            return Mathf.Atan2(-along.z, along.x) * Mathf.Rad2Deg;
        }

        // How tall a prefab runs, top mark to bottom, taken off the prefab
        // itself.
        private static float Tall(string prefabName)
        {
            List<Vector3> marks = Snaps(PrefabManager.Instance.GetPrefab(prefabName));
            if (marks.Count == 0) return 1f;
            float high = Highest(marks) - Lowest(marks);
            return high < 0.5f ? 1f : high;
        }

        // Two courses of wall.
        private static float WallHeight() { return Tall(WallPiece) * 2f; }

        // A flat piece centred on `at` by the middle of its marks.
        private static bool Flat(GameObject parent, string prefabName, Vector3 at, float yaw)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) { Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for Ydalir; that part is left out."); return false; }
            Quaternion aim = Quaternion.Euler(0f, yaw, 0f);
            return Place(parent, prefabName, at - aim * Middle(Snaps(prefab)), aim) != null;
        }

        // A piece standing straight up, turned by `yaw` against its own run,
        // with the middle of its lowest marks at `at`.
        private static bool Upright(GameObject parent, string prefabName, Vector3 at, float yaw)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) { Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for Ydalir; that part is left out."); return false; }
            List<Vector3> marks = Snaps(prefab);
            Quaternion aim = Quaternion.Euler(0f, yaw - Bearing(marks), 0f);
            return Place(parent, prefabName, at - aim * Edge(marks, true), aim) != null;
        }

        // Two courses of wall, one over the other.
        private static int Wall(GameObject parent, Vector3 at, float yaw)
        {
            float stand = Tall(WallPiece);
            int pieces = 0;
            for (int i = 0; i < 2; i++)
                pieces += Upright(parent, WallPiece, at + new Vector3(0f, i * stand, 0f), yaw) ? 1 : 0;
            return pieces;
        }

        // A run of roof pieces up from `eave` along `heading`, each one
        // stepping up and along by what its own marks span, until `reach`
        // is covered, at most four.
        private static int Slope(GameObject parent, string prefabName, Vector3 eave, Vector3 heading, float reach)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) { Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for Ydalir, so the hall keeps an open top."); return 0; }
            List<Vector3> marks = Snaps(prefab);
            Vector3 low = Edge(marks, true);
            Vector3 rise = Edge(marks, false) - low;
            Vector3 run = new Vector3(rise.x, 0f, rise.z);
            if (run.magnitude < 0.1f || rise.y < 0.1f) return 0;
            Quaternion aim = Quaternion.Euler(0f, Vector3.SignedAngle(run.normalized, heading, Vector3.up), 0f);
            Vector3 at = eave;
            float covered = 0f;
            int placed = 0;
            while (covered + 0.05f < reach && placed < 4)
            {
                if (Place(parent, prefabName, at - aim * low, aim) == null) break;
                placed++;
                covered += run.magnitude;
                at += heading * run.magnitude + Vector3.up * rise.y;
            }
            return placed;
        }

        // A gable end, its lowest mark farthest from the peak set on `eave`
        // and its peak pointing along `heading`.
        private static bool Gable(GameObject parent, Vector3 eave, Vector3 heading)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(GablePiece);
            if (prefab == null) return false;
            List<Vector3> marks = Snaps(prefab);
            Vector3 peak = Edge(marks, false);
            float bottom = Lowest(marks);
            Vector3 foot = Vector3.zero;
            float far = -1f;
            foreach (Vector3 mark in marks)
            {
                if (Mathf.Abs(mark.y - bottom) >= 0.05f) continue;
                float span = new Vector3(mark.x - peak.x, 0f, mark.z - peak.z).magnitude;
                if (span > far) { far = span; foot = mark; }
            }
            Vector3 run = new Vector3(peak.x - foot.x, 0f, peak.z - foot.z);
            if (run.magnitude < 0.1f || peak.y - foot.y < 0.1f) return false;
            Quaternion aim = Quaternion.Euler(0f, Vector3.SignedAngle(run.normalized, heading, Vector3.up), 0f);
            return Place(parent, GablePiece, eave - aim * foot, aim) != null;
        }

        /// <summary>
        /// The game's own location spawn method, looked up once by name; null when not found, which
        /// makes Settle fail for generated zones.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SpawnLocation = HarmonyLib.AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");

        /// <summary>
        /// One candidate hall for Tidy. Recorded marks the spot the Lodge already uses; Listed, one
        /// on the world's location list; Exact, a spot taken from a listing or proxy rather than
        /// worked back from a warden. Zone is where its listing goes, Builds counts player builds
        /// within 60 m, and Folk is true when hall folk still stand near it.
        /// </summary>
        private sealed class Hall
        {
            public Vector3 At;
            public bool Recorded;
            public bool Listed;
            public bool Exact;
            public Vector2s Zone;
            public int Builds;
            public bool Folk;
        }

        // The console command: where Ydalir is, and the admin asks that
        // raise, move or clear it or change a player's Lodge state.
        internal sealed class LodgeCommand : ConsoleCommand
        {
            public override string Name => "mpl_lodge";

            public override string Help => "Megin add-on: 'mpl_lodge where' tells where Ydalir is, 'mpl_lodge raise' (admin) raises it where you stand if the world has none, 'mpl_lodge move' (admin) says what moving it does and 'mpl_lodge move confirm' moves it to where you stand, 'mpl_lodge clear confirm' (admin) takes down what an old or broken Ydalir camp left where you stand. Admin only, add a player name at the end for someone online: 'mpl_lodge megin <level>', 'mpl_lodge megin add <n>', 'mpl_lodge rank <0 to 4>', 'mpl_lodge reset confirm', 'mpl_lodge state'.";

            /// <summary>
            /// No argument means "where". Raise, move and clear go to the matching Here method; the
            /// player words go to AdminLodge. Any other word is answered as "where", which shows
            /// the spot only to a server or an admin. The `&amp;` evaluates Find even for others,
            /// who get the admin message whether a hall exists or not.
            /// </summary>
            public override void Run(string[] args)
            {
                string word = args != null && args.Length != 0 ? args[0].ToLowerInvariant() : "where";
                if (word == "raise")
                {
                    Console.instance.Print(Ydalir.RaiseHere());
                    return;
                }
                if (word == "move")
                {
                    bool confirm = args.Length > 1 && args[1].ToLowerInvariant() == "confirm";
                    Console.instance.Print(Ydalir.MoveHere(confirm));
                    return;
                }
                if (word == "clear")
                {
                    bool confirm = args.Length > 1 && args[1].ToLowerInvariant() == "confirm";
                    Console.instance.Print(Ydalir.ClearHere(confirm));
                    return;
                }
                if (word == "megin" || word == "rank" || word == "reset" || word == "state")
                {
                    Console.instance.Print(AdminLodge(word, args));
                    return;
                }
                if (!Lodge.On)
                {
                    Console.instance.Print("lodgew_reason_off".T());
                    return;
                }
                bool allowed = ZNet.instance != null && (ZNet.instance.IsServer() || SettingsApi.LocalIsAdmin);
                Vector3 at;
                if (Ydalir.Find(out at) & allowed)
                {
                    Console.instance.Print("lodgew_where".T(Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z)));
                    return;
                }
                Console.instance.Print((allowed ? "lodgew_where_none" : "lodgew_raise_admin").T());
            }

            /// <summary>
            /// Checks the Lodge state and admin rights, then checks the arguments and sends one
            /// line "ask:rest" through LodgeNet, with the leftover words joined by spaces. For
            /// example, "megin add 5 Bob" sends "add:5 Bob", and "reset confirm Bob" sends
            /// "wipe:Bob". The numbers are parsed here only to reject bad input, and a rank must be
            /// from 0 to 4.
            /// </summary>
            private static string AdminLodge(string word, string[] args)
            {
                if (!Lodge.On) return "lodgew_reason_off".T();
                if (ZNet.instance == null || Player.m_localPlayer == null) return "lodgew_raise_nowhere".T();
                if (!ZNet.instance.IsServer() && !SettingsApi.LocalIsAdmin) return "lodgew_admin_only".T();

                var rest = new List<string>();
                for (int i = 1; i < args.Length; i++)
                    if (!string.IsNullOrEmpty(args[i])) rest.Add(args[i]);

                string ask;
                if (word == "megin")
                {
                    ask = "level";
                    if (rest.Count > 0 && rest[0].ToLowerInvariant() == "add")
                    {
                        ask = "add";
                        rest.RemoveAt(0);
                    }
                    int amount;
                    if (rest.Count == 0 || !int.TryParse(rest[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                        return "lodgew_admin_lodge_help".T();
                }
                else if (word == "rank")
                {
                    ask = "rank";
                    int rank;
                    if (rest.Count == 0 || !int.TryParse(rest[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out rank) || rank < 0 || rank > 4)
                        return "lodgew_admin_lodge_help".T();
                }
                else if (word == "reset")
                {
                    ask = "wipe";
                    // "confirm" may stand anywhere after "reset"; without it, the reply repeats
                    // the exact command to type, with any player name given.
                    int confirm = rest.FindIndex(a => a.ToLowerInvariant() == "confirm");
                    if (confirm < 0)
                    {
                        string who = string.Join(" ", rest.ToArray());
                        if (who.Length <= 0) return "lodgew_admin_reset_ask".T("mpl_lodge reset confirm");
                        return "lodgew_admin_reset_ask_for".T(who, "mpl_lodge reset confirm " + who);
                    }
                    rest.RemoveAt(confirm);
                }
                else
                {
                    ask = "state";
                }
                LodgeNet.SendAdmin(ask + ":" + string.Join(" ", rest.ToArray()));
                return "lodgew_admin_asked".T();
            }

            /// <summary>
            /// The words offered to the console's completion, matching the ones Run handles.
            /// </summary>
            public override List<string> CommandOptionList()
            {
                return new List<string> { "where", "raise", "move", "clear", "megin", "rank", "reset", "state" };
            }
        }
    }
}
