/*
 * Defines a usable in-world well and a static helper for choosing and checking sites. While
 * enabled, each well keeps itself in a shared list. Answer uses that list to show an affinity's
 * effects at the nearest well, or in front of the player when none is near. Interact routes the
 * local player's use by rank, quiz state, affinity and a pending Hamskipti choice. SiteCheck walks
 * rings of candidate points through a caller-supplied probe. It also classifies ground against the
 * water level and scans loaded ZDOs for player-built pieces.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    public sealed class MimirWell : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Adding here and removing in OnDisable keeps Wells limited to enabled wells, which is the
        /// set Answer searches.
        /// </summary>
        private void OnEnable()
        {
            Wells.Add(this);
        }

        private void OnDisable()
        {
            Wells.Remove(this);
        }

        public string GetHoverText()
        {
            Player player = Player.m_localPlayer;
            // With the lodge off or no local player the hover text is empty, so no prompt appears.
            if (!Lodge.On || player == null)
            {
                return "";
            }
            string line;
            // Below Veidimadr rank the well only offers a look.
            if (Lodge.RankOf(player) < Rank.Veidimadr)
            {
                line = "lodgew_well_look";
            }
            else if (Lodge.AffinityOf(player) == Affinity.None || Hamskipti.Chosen != Affinity.None)
            {
                line = "lodgew_well_cast";
            }
            else
            {
                line = "lodgew_well_look";
            }
            // The $KEY_Use token is left in the string so Localize can fill it in along with the
            // translated lines.
            return Localization.instance.Localize(
                GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + TextApi.T(line) + MimirQuiz.HoverLine(player));
        }

        public string GetHoverName()
        {
            return TextApi.T(LodgeArt.StandIns ? "lodgew_well_name_dev" : "lodgew_well_name");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = Player.m_localPlayer;
            // Held use is ignored, and only the local player acting as themselves is handled;
            // false tells the game nothing happened.
            if (hold || !Lodge.On || player == null || user != player)
            {
                return false;
            }
            // Returning true here counts the use as handled even though the only result is a
            // message.
            if (Lodge.RankOf(player) < Rank.Veidimadr)
            {
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgew_well_still"));
                return true;
            }
            // The alternate use opens Mímir's questions; a newcomer is offered them on the first use.
            if ((alt && MimirQuiz.Open()) || MimirQuiz.OfferAtWell(player)) return true;
            Affinity affinity = Lodge.AffinityOf(player);
            if (affinity == Affinity.None)
            {
                // The twig is only checked here; nothing in this method removes it.
                if (!LodgeItems.HasTwig(player))
                {
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgew_well_need_twig"));
                    return true;
                }
                // A player with no affinity who holds a twig starts the omen request.
                Progression.Ask("omen");
                return true;
            }
            // For a player who already has an affinity, a pending Hamskipti choice takes
            // precedence over simply naming the affinity, and it also needs a twig.
            if (Hamskipti.Chosen != Affinity.None)
            {
                if (!LodgeItems.HasTwig(player))
                {
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgew_well_need_twig"));
                    return true;
                }
                Hamskipti.Ask(player, Hamskipti.Chosen);
                return true;
            }
            player.Message(MessageHud.MessageType.Center,
                TextApi.T("lodgew_well_spoken", Progression.AffinityName(affinity)));
            return true;
        }

        /// <summary>
        /// Using items on the well is not handled, so false is returned for every item.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Shared by all wells. Entries may be destroyed Unity objects, which is why Answer skips
        /// ones that compare equal to null.
        /// </summary>
        private static readonly List<MimirWell> Wells = new List<MimirWell>();

        /// <summary>
        /// Effect names shown for each affinity. An affinity missing from this map shows no effect
        /// but still gets its messages.
        /// </summary>
        private static readonly Dictionary<Affinity, string[]> Looks =
            new Dictionary<Affinity, string[]>
            {
                { Affinity.Styrkr, new[] { "fx_WaterImpact_Big", "vfx_HealthUpgrade" } },
                { Affinity.Hamr, new[] { "fx_fenring_icenova", "vfx_HearthAddFuel" } },
                { Affinity.Skot, new[] { "fx_WaterImpact_Big", "fx_GP_Activation" } },
                { Affinity.Smid, new[] { "fx_DvergerMage_Support_start" } },
                { Affinity.Stjorn, new[] { "fx_DvergerMage_Nova_ring" } },
                { Affinity.Odr, new[] { "vfx_ghost_spawn", "fx_summon_spirit_spawn" } },
            };

        internal static void Answer(Player player, Affinity affinity)
        {
            // A null player or Affinity.None produces nothing, neither effects nor messages.
            if (player == null || affinity == Affinity.None)
            {
                return;
            }
            // The nearest well within reach, or a spot just in front of the player.
            Vector3 spot = player.transform.position + player.transform.forward * 1.5f;
            // Only wells closer than 30 units replace the default spot, and the closest one wins.
            // For example, with wells at 12 and 25 units the one at 12 is used, with the effects
            // raised 0.9 above its origin.
            float best = 30f;
            foreach (MimirWell well in Wells)
            {
                if (well == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(well.transform.position, player.transform.position);
                if (distance < best)
                {
                    best = distance;
                    spot = well.transform.position + Vector3.up * 0.9f;
                }
            }
            string[] looks;
            if (Looks.TryGetValue(affinity, out looks))
            {
                foreach (string effect in looks)
                {
                    // Allow is asked once per effect, so each effect can be dropped on its own.
                    if (FxApi.Allow())
                    {
                        FxApi.Show(effect, spot, Quaternion.identity, 1f, 6f, 40);
                    }
                }
            }
            // The id forms both message keys: lodgew_omen_<id> and lodgew_aff_<id>_desc.
            string id = Omen.Id(affinity);
            player.Message(MessageHud.MessageType.Center, TextApi.T("lodgew_omen_" + id));
            player.Message(MessageHud.MessageType.TopLeft, TextApi.T(
                "lodgew_omen_named", Progression.AffinityName(affinity),
                TextApi.T("lodgew_aff_" + id + "_desc")));
        }
    }

    internal static class SiteCheck
    {
        internal const float RetryAfter = 600f;

        internal static float Water
        {
            // With no ZoneSystem instance, 30 is used as the water level.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        /// <summary>
        /// Looked up by reflection with a Vector2s parameter. This is null when no such method
        /// exists, and Generated handles that case.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ZoneGenerated = AccessTools.Method(
            typeof(ZoneSystem), "IsZoneGenerated", new Type[] { typeof(Vector2s) });

        internal static bool Generated(ZoneSystem zones, Vector2s zone)
        {
            // Without the method or a zone system, every zone is treated as generated.
            if (ZoneGenerated == null || zones == null)
            {
                return true;
            }
            return (bool)ZoneGenerated.Invoke(zones, new object[] { zone });
        }

        /// <summary>
        /// Overload for callers that do not need the spread.
        /// </summary>
        internal static int Ground(WorldGenerator land, Vector3 spot, float radius)
        {
            float spread;
            return Ground(land, spot, radius, out spread);
        }
        internal static int Ground(WorldGenerator land, Vector3 spot, float radius, out float spread)
        {
            spread = 0;
            // With no world generator the ground code is 0. Refusal reads 1 or 2 as wet and 3 as
            // steep.
            return land == null ? 0
                : SiteMath.Survey(land.GetHeight, spot.x, spot.z, radius, Water, ref _heights, out spread);
        }
        /// <summary>
        /// A buffer shared by every call. Survey receives it by ref, so it may replace it with
        /// another array.
        /// </summary>
        private static float[] _heights = new float[64];

        /*
         * Walks rings outward band by band and returns the band of the best spot the probe
         * accepted, 3 for a fallback spot, or -1 when nothing was found.
         */
        internal static int Seek(float offset, float first, float last, float step, float spacing,
            int least, Probe probe, out Vector3 found)
        {
            // found stays at zero when -1 is returned.
            found = Vector3.zero;
            Vector3 fallback = Vector3.zero;
            float fallbackScore = float.MaxValue;
            // Three bands, 0 to 2. SiteMath.Band derives each band's inner bound from first and
            // its outer bound from last.
            for (int band = 0; band < 3; band++)
            {
                float low = SiteMath.Band(first, band, false);
                float high = SiteMath.Band(last, band, true);
                for (float distance = low; distance <= high; distance += step)
                {
                    Vector3 best = Vector3.zero;
                    float bestScore = 0f;
                    // The point count grows with the ring size but never drops below least. For
                    // example, distance 300 and spacing 50 give 6 points, or 8 if least is 8.
                    int ties = Mathf.Max(least, Mathf.RoundToInt(distance / spacing));
                    for (int tie = 0; tie < ties; tie++)
                    {
                        // Points are evenly spaced from offset, with x from sine and z from
                        // cosine. With 4 points and offset 0 they fall at +z, +x, -z and -x.
                        float angle = offset + (tie / (float)ties) * Mathf.PI * 2f;
                        Vector3 point = new Vector3(
                            Mathf.Sin(angle) * distance, 0f, Mathf.Cos(angle) * distance);
                        float score;
                        // The probe may move the point. A code of 0 accepts it, 3 marks it as a
                        // fallback candidate, and other codes are ignored. A lower score is
                        // better.
                        int heard = probe(ref point, band, out score);
                        if (heard == 0)
                        {
                            // Vector3.zero marks that no point has been accepted on this ring yet.
                            if (best == Vector3.zero || score < bestScore)
                            {
                                best = point;
                                bestScore = score;
                            }
                        }
                        else if (heard == 3 && score < fallbackScore)
                        {
                            fallback = point;
                            fallbackScore = score;
                        }
                    }
                    // The first ring with any accepted point ends the search, so a nearer ring
                    // wins over a better score further out.
                    if (best != Vector3.zero)
                    {
                        found = best;
                        return band;
                    }
                }
            }
            // Only after every band and ring fails does the lowest-scoring fallback come back,
            // with code 3.
            if (fallback != Vector3.zero)
            {
                found = fallback;
                return 3;
            }
            return -1;
        }

        internal static string Where(int search)
        {
            if (search == 0)
                return ", in land nobody has walked yet. It is built when someone first comes near.";
            if (search == 1)
                return ", in walked land with no player building near, because no unwalked "
                    + "dry spot was left in its rings.";
            // Any value below 3 other than 0 and 1, including -1, gets this text. 3 and above get
            // the last text.
            if (search < 3)
                return ", further out than its usual rings, because no dry flat spot was left "
                    + "inside them.";
            return ", on the gentlest dry ground found, because no spot was flat enough. "
                + "Its ground is levelled when it is built.";
        }

        internal static Vector3 IntoZone(Vector3 spot, float radius)
        {
            // Each coordinate is passed through SiteMath.IntoZone with the centre of the zone that
            // holds spot.
            Vector3 centre = ZoneSystem.GetZonePos(ZoneSystem.GetZone(spot));
            spot.x = SiteMath.IntoZone(spot.x, centre.x, radius);
            spot.z = SiteMath.IntoZone(spot.z, centre.z, radius);
            return spot;
        }

        /*
         * Whether any player-made piece (one with a creator) stands near the spot, read from
         * the loaded ZDOs of the surrounding sectors.
         */
        internal static bool BuildsNear(Vector3 spot, float radius)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null)
            {
                // With no ZDOMan, no builds are reported.
                return false;
            }
            Found.Clear();
            Vector2s zone = ZoneSystem.GetZone(spot);
            // Scans a square of (2·reach+1)² sectors around the spot's zone; a reach of 1 gives 9
            // sectors.
            int reach = SiteMath.Span(radius + 40f);
            SimulationDistance all = new SimulationDistance(0, 0, false);
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dz = -reach; dz <= reach; dz++)
                {
                    // Sector is cleared before each lookup, and its contents are copied into
                    // Found.
                    Sector.Clear();
                    zdoMan.FindSectorObjects(new Vector2s(zone.x + dx, zone.y + dz), all, Sector, null);
                    Found.AddRange(Sector);
                }
            }
            Sector.Clear();
            bool near = false;
            foreach (ZDO zdo in Found)
            {
                // Player objects are skipped by prefab hash, so only other objects are tested.
                if (zdo != null && zdo.IsValid() && zdo.GetPrefab() != PlayerHash)
                {
                    Vector3 placed = zdo.GetPosition();
                    // Objects placed above a height of 3000 are skipped.
                    if (placed.y > 3000f)
                    {
                        continue;
                    }
                    // An object counts only when SiteMath.Within accepts its flat distance against
                    // the radius with a 40 margin and it has a nonzero creator.
                    if (SiteMath.Within(Utils.DistanceXZ(placed, spot), radius, 40f) &&
                        zdo.GetLong(ZDOVars.s_creator, 0) != 0L)
                    {
                        near = true;
                        break;
                    }
                }
            }
            // Clearing both lists means the static buffers hold no ZDOs between calls.
            Found.Clear();
            return near;
        }

        internal static string Refusal(Vector3 spot, float radius)
        {
            // Checks run in order: wet, then steep, then builds. Null means no refusal; ground
            // codes other than 1 to 3 pass the ground check.
            int ground = Ground(WorldGenerator.instance, spot, radius);
            if (ground == 1 || ground == 2)
            {
                return Wet;
            }
            if (ground == 3)
            {
                return Steep;
            }
            return BuildsNear(spot, radius) ? Builds : null;
        }
        internal const string Wet = "wet";
        internal const string Steep = "steep";
        internal const string Builds = "builds";

        private static readonly MethodInfo SendIcons = AccessTools.Method(
            typeof(ZoneSystem), "SendLocationIcons", new Type[] { typeof(long) });
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly List<ZDO> Sector = new List<ZDO>();

        internal static void Announce()
        {
            try
            {
                // The reflected SendLocationIcons is invoked only on a server with routed RPC
                // available, with 0L as its argument.
                if (SendIcons != null && ZoneSystem.instance != null &&
                    ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                {
                    SendIcons.Invoke(ZoneSystem.instance, new object[] { 0L });
                }
            }
            catch (Exception e)
            {
                // Any failure from the reflected call is logged as a warning instead of being
                // thrown.
                Plugin.Log.LogWarning("Could not send the capital marks to the players: " + e.Message);
            }
        }
        /// <summary>
        /// Stable hash of the prefab name "Player", compared against ZDO prefabs in BuildsNear.
        /// </summary>
        private static readonly int PlayerHash = "Player".GetStableHashCode();

        /// <summary>
        /// Seek calls this for each point. The out value is read as the point's score, and the
        /// return value is the code that Seek sorts on.
        /// </summary>
        internal delegate int Probe(ref Vector3 spot, int search, out float spread);
    }
}
