/*
 * Builds the Lodge's folk and set pieces and keeps them present in the world. Body turns a
 * borrowed companion prefab into a still, unhurtable, non-hostile figure tagged with LodgeBody.
 * Props registers the set-piece prefabs made from bundle models, plus the long fire, and Place and
 * Nest put copies under a parent. On the server, Ensure runs on a throttled timer and uses Fixture
 * to create ZDOs for any warden, prop or fire hull missing near Ydalir. The Harmony patches that
 * Patch installs block damage and the health bar for bodies, hand their hover text to the warden
 * or elder component, and log destroyed watched ZDOs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The Hall's folk and set pieces. A body is a borrowed companion prefab, with the parts that would make it tame, drop loot
    // or talk on its own taken off again.
    public static class LodgeFolk
    {
        public const string LookKey = "MPL_FolkLook";
        public const string HomeKey = "MPL_FolkHome";

        /// <summary>
        /// Health given to every body that Body prepares.
        /// </summary>
        private const float Life = 300f;
        /// <summary>
        /// Seconds between full hall checks once the location is placed. FolkGone also shows it as
        /// minutes: 180 / 60 = 3.
        /// </summary>
        internal const float EnsureEvery = 180f;
        /// <summary>
        /// Time.time before which Ensure returns at once. WorldStart sets it to 0, so the first
        /// call in a world checks right away.
        /// </summary>
        private static float _nextEnsure;

        // Models the bundle lacks, so each is reported only once.
        private static readonly HashSet<string> Missing = new HashSet<string>();

        // The prefab ids of ours, so the watch on destroyed ZDOs can say which one went rather than only that something did.
        private static readonly HashSet<int> Watched = new HashSet<int>();

        /// <summary>
        /// Returns null when the id has no look, the bundle is absent, the build throws or yields
        /// nothing, or the result has no Humanoid. An exception while adjusting the result is
        /// logged and also gives null, so callers only need a null check.
        /// </summary>
        internal static GameObject Body(string prefabName, string id)
        {
            // Checked before building, so no clone is made for an id without a look.
            if (FolkLooks.Of(id) == null || !LodgeArt.HasBundle) return null;
            GameObject made = null;
            try { made = BodyApi.Build(prefabName); }
            catch (Exception e) { Plugin.Log.LogWarning("The player body could not be made for " + id + ": " + e.Message); }
            if (made == null) return null;
            try
            {
                Humanoid humanoid = made.GetComponent<Humanoid>();
                if (humanoid == null) return null;

                humanoid.m_name = TextApi.Token(NameKey(id));
                humanoid.m_faction = Character.Faction.Players;         // nothing attacks them
                humanoid.m_group = prefabName;
                humanoid.m_boss = false;
                humanoid.m_health = Life;
                humanoid.m_staggerDamageFactor = 0f;
                humanoid.m_tolerateFire = true;
                // All ten damage types are set to Immune, in addition to the Harmony prefixes that
                // skip the damage methods for bodies.
                humanoid.m_damageModifiers = new HitData.DamageModifiers
                {
                    m_blunt = HitData.DamageModifier.Immune, m_slash = HitData.DamageModifier.Immune,
                    m_pierce = HitData.DamageModifier.Immune, m_chop = HitData.DamageModifier.Immune,
                    m_pickaxe = HitData.DamageModifier.Immune, m_fire = HitData.DamageModifier.Immune,
                    m_frost = HitData.DamageModifier.Immune, m_lightning = HitData.DamageModifier.Immune,
                    m_poison = HitData.DamageModifier.Immune, m_spirit = HitData.DamageModifier.Immune
                };

                MonsterAI ai = made.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    // Empty effect lists and a zero chance silence idle sounds and the alert
                    // effect.
                    ai.m_idleSoundChance = 0f;
                    ai.m_idleSound = new EffectList();
                    ai.m_alertedEffects = new EffectList();
                    ai.m_attackPlayerObjects = false;
                    ai.m_aggravatable = false;
                    ai.m_enableHuntPlayer = false;
                    ai.m_randomMoveRange = 0f;
                    ai.enabled = false;      // never swings, and never moves either
                }

                Tameable tame = made.GetComponent<Tameable>();
                // The true flag lets DestroyImmediate remove the component even when Unity treats
                // the object as an asset.
                if (tame != null) UnityEngine.Object.DestroyImmediate(tame, true);
                CharacterDrop drop = made.GetComponent<CharacterDrop>();
                // The CharacterDrop component stays but its list is emptied, so a killed body
                // drops nothing.
                if (drop != null && drop.m_drops != null) drop.m_drops.Clear();

                // One speaker a body, not two.
                foreach (NpcTalk old in made.GetComponentsInChildren<NpcTalk>(true))
                    UnityEngine.Object.DestroyImmediate(old, true);

                Rigidbody rb = made.GetComponent<Rigidbody>();
                // A heavy rigidbody is moved less by ordinary collisions.
                if (rb != null) rb.mass = 400f;
                ZNetView zn = made.GetComponent<ZNetView>();
                // A persistent ZNetView makes its ZDO be kept with the world rather than dropped.
                if (zn != null) zn.m_persistent = true;

                // This LodgeBody marker is what IsBody, Nest, Hurtable, Speaker and the health-bar
                // patch test for.
                made.AddComponent<LodgeBody>().Id = id;
                return made;
            }
            catch (Exception e) { Plugin.Log.LogWarning("The player body for " + id + " could not be made ready: " + e.Message); return null; }
        }

        /// <summary>
        /// "hringvordr" maps to the master name key, and any other id maps to an elder key. For
        /// example, "x" gives "lodgeq_elder_x".
        /// </summary>
        internal static string NameKey(string id) => id == "hringvordr" ? "lodgew_master_name" : "lodgeq_elder_" + id;

        /// <summary>
        /// True only for a registered prefab that carries LodgeBody. An unknown name gives false.
        /// </summary>
        internal static bool IsBody(string prefabName)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            return prefab != null && prefab.GetComponent<LodgeBody>() != null;
        }

        /// <summary>
        /// Position relative to the hall floor (Ensure adds the floor), lifted 0.12 above it.
        /// </summary>
        internal static Vector3 Spot(FolkLook look) => new Vector3(look.x, 0.12f, look.z);
        internal static Quaternion Turn(FolkLook look) => Quaternion.Euler(0f, look.yaw, 0f);

        /// <summary>
        /// Counts successful set pieces. A failing prop is logged and the loop goes on. Fire counts
        /// as made even when it was already registered.
        /// </summary>
        internal static int Props()
        {
            int made = 0;
            foreach (FolkProp prop in FolkLooks.Props)
            {
                try { if (Prop(prop)) made++; }
                catch (Exception e) { Plugin.Log.LogWarning("The set piece " + prop.prefab + " could not be made: " + e.Message); }
            }
            if (Fire()) made++;
            return made;
        }

        private static bool Prop(FolkProp prop)
        {
            // A missing bundle or model gives false, and nothing is registered.
            GameObject source = LodgeArt.HasBundle ? LodgeArt.Asset<GameObject>(prop.model) : null;
            if (source == null) return false;

            GameObject made = LodgePrefabs.Empty(prop.prefab);
            if (made == null) return false;

            LodgePrefabs.Show(made, source, Vector3.zero, Quaternion.identity, Vector3.one);
            Lamps(made);
            // NameToLayer gives -1 when the layer does not exist. The root then keeps its layer,
            // and Solids leaves the children's layers alone.
            int solid = LayerMask.NameToLayer("static_solid");
            if (solid >= 0) made.layer = solid;
            // Where the model marks no solid parts of its own, a box of the given size stands in for them.
            int boxes = Solids(made, solid);
            // The fallback box rests on the origin. For tall 3, the center is at y 1.5, so it
            // spans 0 to 3. All three sizes must be positive.
            if (boxes == 0 && prop.wide > 0f && prop.tall > 0f && prop.deep > 0f)
            {
                BoxCollider box = made.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, prop.tall * 0.5f, 0f);
                box.size = new Vector3(prop.wide, prop.tall, prop.deep);
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            return true;
        }

        // Every child named Solid_ without a collider of its own gets a box around its meshes.
        private static int Solids(GameObject made, int layer)
        {
            int count = 0;
            foreach (Transform part in made.GetComponentsInChildren<Transform>(true))
            {
                if (!part.name.StartsWith("Solid_", StringComparison.Ordinal) || part.GetComponent<Collider>() != null) continue;
                bool any = false;
                // The flag avoids encapsulating into the default bounds, which would stretch every
                // box to include the origin.
                Bounds all = default(Bounds);
                foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null) continue;
                    Bounds one = filter.sharedMesh.bounds;
                    one.center += part.InverseTransformPoint(filter.transform.position);
                    if (!any) { all = one; any = true; }
                    else all.Encapsulate(one);
                }
                // A Solid_ part with no meshes gets no box and is not counted.
                if (!any) continue;
                BoxCollider box = part.gameObject.AddComponent<BoxCollider>();
                box.center = all.center;
                box.size = all.size;
                if (layer >= 0) part.gameObject.layer = layer;
                count++;
            }
            return count;
        }

        // The long fire: a fire pit that never runs out, cannot be broken and is no building piece.
        private static bool Fire()
        {
            // An existing registration counts as success, so repeated calls never clone twice.
            if (PrefabManager.Instance.GetPrefab("MPL_Langeldr") != null) return true;
            GameObject made = null;
            try { made = PrefabManager.Instance.CreateClonedPrefab("MPL_Langeldr", "fire_pit"); }
            catch (Exception e) { Plugin.Log.LogWarning("The long fire could not be made: " + e.Message); }
            if (made == null) return false;

            Fireplace fire = made.GetComponent<Fireplace>();
            if (fire != null)
            {
                fire.m_infiniteFuel = true;
                // It starts with a full fire.
                fire.m_startFuel = fire.m_maxFuel;
            }
            WearNTear wear = made.GetComponent<WearNTear>();
            if (wear != null) UnityEngine.Object.DestroyImmediate(wear, true);
            Piece piece = made.GetComponent<Piece>();
            if (piece != null) UnityEngine.Object.DestroyImmediate(piece, true);
            ZNetView zn = made.GetComponent<ZNetView>();
            if (zn != null) zn.m_persistent = true;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            return true;
        }

        // Children named Lamp get a warm point light.
        internal static void Lamps(GameObject made)
        {
            foreach (Transform part in made.GetComponentsInChildren<Transform>(true))
            {
                // Only an exact name of "Lamp" matches. A part that already has a light keeps it.
                if (part.name != "Lamp" || part.GetComponent<Light>() != null) continue;
                Light light = part.gameObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.72f, 0.38f);
                light.range = 7f;
                light.intensity = 1.3f;
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Counts each copy that Nest placed. Bodies are never placed here because Nest refuses
        /// prefabs carrying LodgeBody.
        /// </summary>
        internal static int Place(GameObject parent)
        {
            int placed = 0;
            foreach (FolkProp prop in FolkLooks.Props)
            {
                // Positions are in the parent's local space, at height 0.
                placed += Nest(parent, prop.prefab, new Vector3(prop.x, 0f, prop.z), Quaternion.Euler(0f, prop.yaw, 0f)) ? 1 : 0;
                // The fire's second hull stands where the first stands.
                if (prop.fire.Length > 0)
                    placed += Nest(parent, prop.fire, new Vector3(prop.x, 0f, prop.z), Quaternion.identity) ? 1 : 0;
            }
            return placed;
        }

        /// <summary>
        /// Returns false for an unregistered prefab or a body. The copy takes the prefab's name, so
        /// its name carries no "(Clone)" suffix.
        /// </summary>
        internal static bool Nest(GameObject parent, string prefabName, Vector3 at, Quaternion turn)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null || prefab.GetComponent<LodgeBody>() != null) return false;
            GameObject made = UnityEngine.Object.Instantiate(prefab, parent.transform);
            made.name = prefabName;
            made.transform.localPosition = at;
            made.transform.localRotation = turn;
            // Valheim's fire pit burns out. This one does not.
            if (prefabName == "MPL_Langeldr")
            {
                Fireplace fire = made.GetComponent<Fireplace>();
                if (fire != null)
                {
                    fire.m_infiniteFuel = true;
                    fire.m_startFuel = fire.m_maxFuel;
                }
            }
            return true;
        }

        internal static void WorldStart() => _nextEnsure = 0f;

        /// <summary>
        /// Stores the stable hash, the same value that zdo.GetPrefab returns and that FolkGone
        /// looks up.
        /// </summary>
        internal static void Watch(string prefabName)
        {
            if (!string.IsNullOrEmpty(prefabName)) Watched.Add(prefabName.GetStableHashCode());
        }

        // Server only: the host sets back whatever of the folk and set pieces is missing at the hall.
        internal static void Ensure()
        {
            // The cheap checks come first, so clients and early frames leave before any world
            // work.
            if (!LodgePrefabs.Ready || ZNet.instance == null || !ZNet.instance.IsServer() || !Lodge.On || Time.time < _nextEnsure) return;
            // Until the location is known and placed, retries come every 20 s. Once placed, the
            // interval is EnsureEvery. Example: a check at t = 100 that finds nothing placed tries
            // again at 120; if the location is placed then, the next check is at 300.
            _nextEnsure = Time.time + 20f;
            ZoneSystem world = ZoneSystem.instance;
            if (world == null || ZDOMan.instance == null || ZNetScene.instance == null || !Ydalir.Known) return;
            Vector2s zone = ZoneSystem.GetZone(Ydalir.Where);
            ZoneSystem.LocationInstance found;
            if (!world.m_locationInstances.TryGetValue(zone, out found) || !found.m_placed) return;
            _nextEnsure = Time.time + EnsureEvery;
            try
            {
                List<ZDO> near = new List<ZDO>();
                // The collected list is what Fixture scans for copies already standing.
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, true), near, null);
                Vector3 floor;
                // Every spot below is offset from this floor position.
                Ydalir.Floor(found.m_position, out floor);
                int set = 0;
                FolkLook warden = FolkLooks.Of("hringvordr");
                // The warden is placed with Spot and Turn; props use their own x, z and yaw.
                if (warden != null) set += Fixture(near, "MPL_Hringvordr", floor + Spot(warden), Turn(warden)) ? 1 : 0;
                foreach (FolkProp prop in FolkLooks.Props)
                {
                    Vector3 at = floor + new Vector3(prop.x, 0f, prop.z);
                    Quaternion turn = Quaternion.Euler(0f, prop.yaw, 0f);
                    set += Fixture(near, prop.prefab, at, turn) ? 1 : 0;
                    if (prop.fire.Length > 0) set += Fixture(near, prop.fire, at, Quaternion.identity) ? 1 : 0;
                }
                // It logs only when something was actually created.
                if (set > 0) Plugin.Log.LogInfo("Ydalir was standing before its folk and set pieces were all there: " + set + " were set down at the hall.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not check Ydalir for the ring warden and the set pieces: " + e.Message); }
        }

        /// <summary>
        /// Any ZDO of the same prefab within 60 m horizontally counts as present, so a copy that
        /// has moved up to that far is not doubled. Only a ZDO is created here, no GameObject. It
        /// copies the persistent, type and distant flags from the prefab's ZNetView, and returns
        /// false when the prefab has none.
        /// </summary>
        internal static bool Fixture(List<ZDO> near, string prefabName, Vector3 at, Quaternion turn)
        {
            int id = prefabName.GetStableHashCode();
            foreach (ZDO zdo in near)
                if (zdo != null && zdo.GetPrefab() == id && Utils.DistanceXZ(zdo.GetPosition(), at) < 60f) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(id);
            ZNetView sample = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (sample == null) return false;
            ZDO created = ZDOMan.instance.CreateNewZDO(at, id);
            created.Persistent = sample.m_persistent;
            created.Type = sample.m_type;
            created.Distant = sample.m_distant;
            created.SetPrefab(id);
            created.SetRotation(turn);
            return true;
        }

        /// <summary>
        /// HashSet.Add returns false on a repeat, so each missing model is logged once.
        /// </summary>
        internal static void Report(string model)
        {
            if (Missing.Add(model)) Plugin.Log.LogInfo("The Lodge bundle has no " + model + ", so that piece is left off.");
        }

        /// <summary>
        /// Each PatchAll call applies the one patch class it is given.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            harmony.PatchAll(typeof(FolkHoverText));
            harmony.PatchAll(typeof(FolkHoverName));
            harmony.PatchAll(typeof(FolkNoBar));
            harmony.PatchAll(typeof(FolkNoDamage));
            harmony.PatchAll(typeof(FolkNoDamageRpc));
            harmony.PatchAll(typeof(FolkNoApply));
            harmony.PatchAll(typeof(FolkGone));
        }

        /// <summary>
        /// True lets the original method run: for null, for non-bodies, and when the check itself
        /// throws, so a failure never blocks damage to others.
        /// </summary>
        private static bool Hurtable(Character character)
        {
            try { return character == null || !LodgeBody.Is(character); }
            catch (Exception) { return true; }
        }

        // Whoever the body belongs to, the speaking part is the ring warden's or the elder's.
        private static global::Hoverable Speaker(Character character)
        {
            // Players are never redirected.
            if (character == null || character.IsPlayer() || !LodgeBody.Is(character)) return null;
            RingWarden ring = character.GetComponent<RingWarden>();
            // The warden is preferred over the elder. With neither, the result is null and the
            // original text stays.
            return ring != null ? (Hoverable)ring : character.GetComponent<LodgeElder>();
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class FolkNoDamage
        {
            private static bool Prefix(Character __instance) => Hurtable(__instance);
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class FolkNoDamageRpc
        {
            private static bool Prefix(Character __instance) => Hurtable(__instance);
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class FolkNoApply
        {
            private static bool Prefix(Character __instance) => Hurtable(__instance);
        }

        // Logs which of ours went, where and who owned it, only on the server and only for watched prefabs.
        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class FolkGone
        {
            /// <summary>
            /// As a prefix it runs before the ZDO is handled, so GetZDO can still find it and read
            /// its prefab, position and owner.
            /// </summary>
            private static void Prefix(ZDOID uid)
            {
                try
                {
                    if (Watched.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                    ZDO zdo = ZDOMan.instance.GetZDO(uid);
                    if (zdo == null || !Watched.Contains(zdo.GetPrefab())) return;
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                    Vector3 at = zdo.GetPosition();
                    long owner = zdo.GetOwner();
                    // Owner 0 means none. The server's own UID reads "the server"; a connected
                    // peer shows its name and id; anyone else shows "peer" and the id.
                    ZNetPeer peer = owner != 0 && owner != ZNet.GetUID() ? ZNet.instance.GetPeer(owner) : null;
                    string who = owner == ZNet.GetUID() ? "the server" : peer != null ? peer.m_playerName + " (" + owner + ")" : "peer " + owner;
                    Plugin.Log.LogInfo("A Lodge NPC was destroyed: " + (prefab != null ? prefab.name : zdo.GetPrefab().ToString())
                        + " at " + Mathf.RoundToInt(at.x) + ", " + Mathf.RoundToInt(at.y) + ", " + Mathf.RoundToInt(at.z) + ", owned by " + who
                        + ". The hall check sets it back within " + Mathf.RoundToInt(EnsureEvery / 60f) + " minutes.");
                }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static class FolkHoverText
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                // Swallowing exceptions leaves the original hover text in place.
                try { Hoverable spoken = Speaker(__instance); if (spoken != null) __result = spoken.GetHoverText(); }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class FolkHoverName
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                try { Hoverable spoken = Speaker(__instance); if (spoken != null) __result = spoken.GetHoverName(); }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        private static class FolkNoBar
        {
            /// <summary>
            /// Returning false skips ShowHud for bodies, so no health bar appears over them.
            /// </summary>
            private static bool Prefix(Character c)
            {
                try { return c == null || !LodgeBody.Is(c); }
                catch (Exception) { return true; }
            }
        }
    }
}
