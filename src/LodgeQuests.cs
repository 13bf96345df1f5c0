/*
 * Builds the Lodge's quest prefabs once at registration, then places them and raises quest
 * creatures during play. Register builds the contract board, one elder for each id from ElderIds,
 * and the rival hunter body. It sets Ready only when the board and the hunter were both made, and
 * Place and EnsureFixtures refuse to work until then. Place sets the pieces under a hall parent,
 * while EnsureFixtures, on the server and on a timer, puts them into a Ydalir hall already
 * standing in the world. The spawn methods tag each raised creature's ZDO under MarkKey so
 * FindMarked and CountMarked can find it again, and ContractBoard and LodgeElder hand use of the
 * board and elders to the quest UI.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The pieces on the floor of the Lodge: the contract board, the elders and the rival hunters.
    public static class QuestFolk
    {
        // the board
        public const string BoardPrefab = "MPL_Maldagi";

        // plus the elder's id
        public const string ElderPrefix = "MPL_Profari_";

        // the rival hunters
        public const string RivalPrefab = "MPL_Keppir";

        /// <summary>
        /// Asset names looked up in the art bundle; where one is absent, Board and Elder fall back
        /// as their own comments say.
        /// </summary>
        public const string BoardModel = "MPL_Model_Maldagi";
        public const string ElderModel = "MPL_Model_Profari_"; // plus the id
        public const string MarkModel = "MPL_Model_Merki";
        public const string CairnModel = "MPL_Model_Varda";

        public const string MarkKey = "MPL_Mark";      // on the creature: the job it belongs to
        /// <summary>
        /// Written only on the lead marked creature, and only when a name key is given.
        /// </summary>
        public const string MarkName = "MPL_MarkName";
        public const string FolkKey = "MPL_QNpc";      // which rival, if this body is one
        public const string RoleKey = "MPL_QRole";     // ally, holder, duel, outlaw, chaser
        public const string OwnerKey = "MPL_QOwner";   // which player raised it
        public const string YieldKey = "MPL_QYield";
        /// <summary>
        /// Values meant for RoleKey; SpawnRival stores whatever role it is handed, and a null role
        /// as empty.
        /// </summary>
        public const string RoleAlly = "ally";
        public const string RoleHolder = "holder";
        public const string RoleDuel = "duel";
        public const string RoleOutlaw = "outlaw";
        public const string RoleChaser = "chaser";

        /// <summary>
        /// Game prefabs cloned when nothing better can be built: the first for elders, the second
        /// for rival hunters.
        /// </summary>
        private const string StandInElder = "Haldor";
        private const string StandInBody = "Dverger";

        /// <summary>
        /// How many elders were built on the player body; raised in Elder and read only by the log
        /// line in Register.
        /// </summary>
        public static int Bodies { get; private set; }
        /// <summary>
        /// True only when the board and the rival hunter were both built; elders that fail do not
        /// clear it.
        /// </summary>
        public static bool Ready { get; private set; }
        public static bool Viking { get; private set; }       // rival hunters are built on the player body
        /// <summary>
        /// Register runs its body once; this is set before the readiness check, so a call made
        /// while the art or the quest book is not ready is not tried again.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Time.time before which EnsureFixtures does nothing; zero lets the next call through.
        /// </summary>
        private static float _nextEnsure;

        /// <summary>
        /// Measured with DistanceXZ in MasterNear, so height is ignored.
        /// </summary>
        private const float TeacherReach = 10f;
        /// <summary>
        /// Spare elders turn to face this point, given in the same frame as SpareAt.
        /// </summary>
        private static readonly Vector3 Hearth = new Vector3(0f, 0f, -4f);
        /// <summary>
        /// The board's offset: used as is under the parent in Place, and added to the hall's floor
        /// in EnsureFixtures; it is always turned 180 degrees about Y.
        /// </summary>
        private static readonly Vector3 BoardAt = new Vector3(-4.6f, 0.05f, -4.4f);

        // Where an elder with no look of his own stands.
        private static readonly Vector3[] SpareAt =
        {
            new Vector3(-7.5f, 0.1f, -2.5f), new Vector3(-6.5f, 0.1f, -6f), new Vector3(-3.5f, 0.1f, -8.5f),
            new Vector3(3.5f, 0.1f, -8.5f), new Vector3(6.5f, 0.1f, -6f), new Vector3(7.5f, 0.1f, -2.5f)
        };

        // the ids that have a place here
        internal static List<string> ElderIds()
        {
            // The quest book's order decides which elders get a place and which spare spot each
            // one falls to.
            List<string> ids = new List<string>();
            foreach (ElderInfo elder in QuestBook.Elders)
            {
                // The hringvordr id is skipped, and at most six ids are kept, one for each SpareAt
                // spot; later elders get no prefab and no place.
                if (elder.id == "hringvordr" || ids.Count >= SpareAt.Length) continue;
                ids.Add(elder.id);
            }
            return ids;
        }

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            // The teacher check is wired up even when the prefabs cannot be built, so LodgeNet can
            // still ask whether a master is near.
            LodgeNet.ArtTeacherNear = MasterNear;
            // Art and quest data must both be loaded; otherwise nothing is built and Ready stays
            // false.
            if (!LodgeArt.Ready || !QuestBook.Ready) return;
            try
            {
                bool board = Board();
                int placed = 0;
                // Each elder is built on its own, and placed counts the ones that got a prefab,
                // for the log only.
                foreach (string id in ElderIds())
                    placed += Elder(id) ? 1 : 0;
                bool rival = Rival();
                Ready = board && rival;
                Plugin.Log.LogInfo("The Lodge quest prefabs: contract board " + (board ? "ready" : "missing") + ", " + placed
                    + " elders (" + Bodies + " on the player body), rival hunters " + (rival ? (Viking ? "ready on the player body" : "ready on the stand-in body") : "missing") + ".");
            }
            catch (Exception ex)
            {
                // A throw leaves Ready false, so Place and EnsureFixtures stay idle.
                Plugin.Log.LogWarning("Could not build the Lodge quest prefabs: " + ex);
            }
        }

        // The board: its model where the bundle has one, else two poles and a sign.
        private static bool Board()
        {
            // A null from Empty reports the board as missing.
            GameObject board = LodgePrefabs.Empty(BoardPrefab);
            if (board == null) return false;
            GameObject model = LodgeArt.HasBundle ? LodgeArt.Asset<GameObject>(BoardModel) : null;
            if (model != null) LodgePrefabs.Show(board, model, Vector3.zero, Quaternion.identity, Vector3.one);
            else
            {
                // Without a bundle model the board is two poles 1.8 apart, with a sign raised 1.45
                // and scaled 1.8.
                LodgePrefabs.Decor(board, "wood_pole2", new Vector3(-0.9f, 0f, 0f), Quaternion.identity, Vector3.one);
                LodgePrefabs.Decor(board, "wood_pole2", new Vector3(0.9f, 0f, 0f), Quaternion.identity, Vector3.one);
                LodgePrefabs.Decor(board, "sign", new Vector3(0f, 1.45f, 0f), Quaternion.identity, new Vector3(1.8f, 1.8f, 1.8f));
            }

            // The box is 2.7 wide and 2.6 tall with its centre 1.3 up, so it rises from the ground
            // and covers the whole board for hovering and use.
            BoxCollider box = board.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1.3f, 0f);
            box.size = new Vector3(2.7f, 2.6f, 0.5f);
            board.layer = LayerMask.NameToLayer("piece");

            // ContractBoard supplies the hover text, the use action and the pinned notices.
            board.AddComponent<ContractBoard>();

            PrefabManager.Instance.AddPrefab(new CustomPrefab(board, false));
            return true;
        }

        // An elder: the player body where there is a model for it, else the stand-in, else an empty piece showing the model.
        private static bool Elder(string id)
        {
            // LodgeFolk.Watch is given the name whichever body ends up chosen below.
            string prefabNamed = ElderPrefix + id;
            LodgeFolk.Watch(prefabNamed);
            // The model falls back from the elder's own asset to the two shared assets in turn;
            // with no bundle there is no model.
            GameObject model = LodgeArt.HasBundle ? (LodgeArt.Asset<GameObject>(ElderModel + id) ?? LodgeArt.Asset<GameObject>("MPL_Model_Hringvordr") ?? LodgeArt.Asset<GameObject>("MPL_Model_HringvordrCloak")) : null;
            // The player body is tried only when a model exists, and each success raises Bodies.
            GameObject body = model != null ? LodgeFolk.Body(prefabNamed, id) : null;
            if (body != null) Bodies++;
            else if (model == null)
            {
                // With no model at all the Haldor prefab is cloned and all of its Trader
                // components are removed, so the elder does not trade.
                body = PrefabManager.Instance.CreateClonedPrefab(prefabNamed, StandInElder);
                if (body != null)
                    foreach (Trader trader in body.GetComponentsInChildren<Trader>(true)) UnityEngine.Object.DestroyImmediate(trader, true);
            }
            // Reached when the player body failed despite a model, or the clone failed: an empty
            // piece shows the model if there is one and gets a capsule 1.9 tall, radius 0.45,
            // centred at half its height so it stands on the ground.
            if (body == null)
            {
                body = LodgePrefabs.Empty(prefabNamed);
                if (body == null) return false;
                if (model != null) LodgePrefabs.Show(body, model, Vector3.zero, Quaternion.identity, Vector3.one);
                CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
                capsule.center = new Vector3(0f, 0.95f, 0f);
                capsule.radius = 0.45f;
                capsule.height = 1.9f;
                body.layer = LayerMask.NameToLayer("piece");
            }

            // Every elder ends with a persistent ZNetView, whichever path built it, so placed
            // elders are kept in the save.
            ZNetView record = body.GetComponent<ZNetView>();
            if (record == null) record = body.AddComponent<ZNetView>();
            record.m_persistent = true;

            // Id ties the body to its hover name and to the talk it opens.
            LodgeElder face = body.AddComponent<LodgeElder>();
            face.Id = id;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(body, false));
            return true;
        }

        // ---------------------------------------------------------------------------------------- the rival hunters

        // The hunters wear the player body where one can be built, and the stand-in otherwise.
        private static bool Rival()
        {
            GameObject body = null;
            try
            {
                // A throw from BodyApi.Build is logged and treated as no body, falling through to
                // the Dverger clone.
                body = BodyApi.Build(RivalPrefab);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The player body could not be made for the rival hunters: " + ex.Message);
            }
            // SpawnRival reads Viking later to decide whether to dress and arm each hunter.
            Viking = body != null;
            if (body == null)
                body = PrefabManager.Instance.CreateClonedPrefab(RivalPrefab, StandInBody);
            // If the clone fails too, no hunter is registered and Ready stays false.
            if (body == null) return false;

            Character character = body.GetComponent<Character>();
            if (character != null)
            {
                // Faction and group are set on the prefab itself; the faction is given again in
                // the creature config below.
                character.m_name = TextApi.Token("lodgeq_rival_any");
                character.m_faction = Character.Faction.Dverger;
                character.m_group = RivalPrefab;
                character.m_boss = false;
            }

            Tameable tameable = body.GetComponent<Tameable>();
            // Removing Tameable keeps hunters from being tamed.
            if (tameable != null) UnityEngine.Object.DestroyImmediate(tameable, true);

            // No drops.
            CharacterDrop drops = body.GetComponent<CharacterDrop>();
            if (drops != null && drops.m_drops != null) drops.m_drops.Clear();

            // No hunting and no fear: the hunters fight only what comes at them, and stay near their road.
            MonsterAI ai = body.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_attackPlayerObjects = false;
                ai.m_aggravatable = true;
                ai.m_enableHuntPlayer = false;
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfNotAlerted = false;
                ai.m_afraidOfFire = false;
                ai.m_avoidFire = false;
                ai.m_randomMoveRange = 3f;       // only a little looking about in its road
                ai.m_randomMoveInterval = 25f;
                ai.m_maxChaseDistance = 40f;
            }

            // Hunters do not talk.
            foreach (NpcTalk talk in body.GetComponentsInChildren<NpcTalk>(true)) UnityEngine.Object.DestroyImmediate(talk, true);

            // Not kept in the save.
            ZNetView view = body.GetComponent<ZNetView>();
            if (view != null) view.m_persistent = false;

            // SpawnRival finds this component on each clone and calls Apply after the ZDO is
            // filled.
            body.AddComponent<LodgeRival>();

            CustomCreature creature = new CustomCreature(body, false, new CreatureConfig
            {
                Name = RivalPrefab,
                Faction = Character.Faction.Dverger
            });
            // Register reads the result of AddCreature as whether the hunter is ready.
            return CreatureManager.Instance.AddCreature(creature);
        }

        // ------------------------------------------------------------------------------------------------- the board

        // Put the board and the elders down under the hall's parent.
        internal static int Place(GameObject parent)
        {
            // Returns how many pieces Nest set down, or 0 when not Ready or given no parent.
            if (!Ready || parent == null) return 0;
            int placed = 0;
            placed += Put(parent, BoardPrefab, BoardAt, Quaternion.Euler(0f, 180f, 0f)) ? 1 : 0;
            List<string> ids = ElderIds();
            // i is the id's place in ElderIds, so a spare spot follows list position: with ids a,
            // b, c where only b has a look, a stands at SpareAt[0] and c at SpareAt[2].
            for (int i = 0; i < ids.Count; i++)
                placed += Put(parent, ElderPrefix + ids[i], ElderSpot(ids[i], i), ElderTurn(ids[i], i)) ? 1 : 0;
            return placed;
        }

        // An elder's place: the spot his look sets, or a spare one.
        private static Vector3 ElderSpot(string id, int index)
        {
            FolkLook look = FolkLooks.Of(id);
            // FolkLooks.Of gives null for an id with no look; the modulo keeps the index in range,
            // though ElderIds already caps the list at SpareAt's length.
            return look != null ? LodgeFolk.Spot(look) : SpareAt[index % SpareAt.Length];
        }

        // Each one faces the way his look sets; a spare faces the hearth.
        private static Quaternion ElderTurn(string id, int index)
        {
            FolkLook look = FolkLooks.Of(id);
            if (look != null) return LodgeFolk.Turn(look);
            // Height is dropped so the elder turns only about Y; from the first spare spot the
            // direction is (7.5, 0, -1.5), mostly along +X.
            Vector3 toward = Hearth - SpareAt[index % SpareAt.Length];
            toward.y = 0f;
            // The guard keeps LookRotation from being handed a zero vector if a spot lay on the
            // hearth.
            return toward.sqrMagnitude < 0.01f ? Quaternion.identity : Quaternion.LookRotation(toward.normalized, Vector3.up);
        }

        // Whether the named master's body stands within TeacherReach of the player: the builder
        // opens at the warden, a few steps from each elder on the hall's floor.
        private static bool MasterNear(long player, string master, Vector3 at)
        {
            // The master's prefab name is hashed the same way ZDOs store their prefab, so the two
            // can be compared.
            int id = (ElderPrefix + master).GetStableHashCode();
            List<ZDO> near = new List<ZDO>();
            // The search starts from the zone that holds at.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, true), near, null);
            foreach (ZDO zdo in near)
                if (zdo != null && zdo.GetPrefab() == id && Utils.DistanceXZ(zdo.GetPosition(), at) <= TeacherReach) return true;
            return false;
        }

        private static bool Put(GameObject parent, string prefabName, Vector3 at, Quaternion turn)
        {
            return LodgeFolk.Nest(parent, prefabName, at, turn);
        }

        // ------------------------------------------------------------------------ back in a world built before the board

        internal static void WorldStart()
        {
            // Called on entering a world, so EnsureFixtures checks at its next call instead of
            // waiting out a timer left from an earlier world.
            _nextEnsure = 0f;
        }

        // Where Ydalir was placed before the board and the elders belonged there, set them down at the hall.
        internal static void EnsureFixtures()
        {
            // Only the server sets fixtures down, so a single peer places them.
            if (!Ready || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!QuestSettings.On || !Lodge.On || Time.time < _nextEnsure) return;
            // The 20 second wait holds while Ydalir is unknown or its hamlet is not yet placed;
            // once it is placed the wait grows to 180 seconds, even if the check below then
            // throws.
            _nextEnsure = Time.time + 20f;

            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || ZDOMan.instance == null || ZNetScene.instance == null || !Ydalir.Known) return;
            Vector2s hamlet = ZoneSystem.GetZone(Ydalir.Where);
            if (!zones.m_locationInstances.TryGetValue(hamlet, out ZoneSystem.LocationInstance inst) || !inst.m_placed) return;
            _nextEnsure = Time.time + 180f;

            try
            {
                List<ZDO> near = new List<ZDO>();
                // The hall's ZDOs are gathered once and handed to every Fixture call.
                ZDOMan.instance.FindSectorObjects(hamlet, new SimulationDistance(1, 0, true), near, null);
                Vector3 floorOfTheHall;
                // Floor's return value is ignored; floorOfTheHall is used as its out value leaves
                // it.
                Ydalir.Floor(inst.m_position, out floorOfTheHall);
                int placed = 0;
                // Each spot is the hall's floor plus the same offsets and turns that Place uses,
                // so both paths give one layout.
                placed += Fixture(near, BoardPrefab, floorOfTheHall + BoardAt, Quaternion.Euler(0f, 180f, 0f)) ? 1 : 0;
                List<string> ids = ElderIds();
                for (int i = 0; i < ids.Count; i++)
                    placed += Fixture(near, ElderPrefix + ids[i], floorOfTheHall + ElderSpot(ids[i], i), ElderTurn(ids[i], i)) ? 1 : 0;
                // Logged only when at least one piece was set down.
                if (placed > 0) Plugin.Log.LogInfo("Ydalir was standing before the contract board and the elders came: " + placed + " of them were set down at the hall.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not check Ydalir for the contract board and the elders: " + ex.Message);
            }
        }

        private static bool Fixture(List<ZDO> near, string prefabName, Vector3 at, Quaternion turn)
        {
            return LodgeFolk.Fixture(near, prefabName, at, turn);
        }

        // ------------------------------------------------------------------------------------------------ summoning

        private static Vector3 Grounded(Vector3 at, float lift)
        {
            // Without a zone system or a solid height, the point is kept as given; otherwise it
            // sits lift above the ground.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float height, 1000))
                at.y = height + lift;
            return at;
        }

        // Raise one of the rivals; tier and health set how much life he gets.
        public static Character SpawnRival(string id, string role, Vector3 at, string jobKey, float health, int tier)
        {
            // Needs the rival's quest data, the registered hunter prefab and a local player; if
            // any is missing the result is null.
            RivalInfo info = QuestBook.Rival(id);
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(RivalPrefab) : null;
            if (info == null || prefab == null || player == null) return null;

            try
            {
                // The hunter faces a random direction about Y.
                GameObject clone = UnityEngine.Object.Instantiate(prefab, Grounded(at, 0.3f), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Character character = clone.GetComponent<Character>();
                ZNetView view = clone.GetComponent<ZNetView>();
                // A clone without a Character or a valid ZDO is destroyed again at once.
                if (character == null || view == null || !view.IsValid())
                {
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }

                ZDO record = view.GetZDO();
                // These tags record which rival this is, his role, the raising player and the job;
                // a null role or job key is stored as empty.
                record.Set(FolkKey, id);
                record.Set(RoleKey, role ?? "");
                record.Set(OwnerKey, player.GetPlayerID());
                record.Set(MarkKey, jobKey ?? "");

                // On the player body, the hunter is dressed, given his gear and armed.
                if (Viking)
                {
                    // Women get model index 1 and beard 0, and men model 0; the name given to
                    // Dress pairs a fixed first name with the id.
                    BodyApi.Dress(record, (info.woman ? "Sigrid " : "Ketill ") + id);
                    record.Set(ZDOVars.s_modelIndex, info.woman ? 1 : 0);
                    if (info.woman) record.Set(ZDOVars.s_beardItem, 0);
                    // RivalWear then dresses him by id, role and tier, and the weapon and shield
                    // are armed only when named.
                    RivalWear.Put(record, id, role, tier);

                    Humanoid wearer = clone.GetComponent<Humanoid>();
                    if (wearer != null)
                    {
                        if (info.weapon.Length > 0) BodyApi.Arm(wearer, info.weapon);
                        if (info.shield.Length > 0) BodyApi.Arm(wearer, info.shield);
                    }
                }

                // Life comes from QuestRules.FolkLife using the tier, the rival's own health and
                // the caller's health; max and current are set equal so he starts unhurt.
                float life = QuestRules.FolkLife(tier, info.health, health);
                character.SetMaxHealth(life);
                character.SetHealth(life);

                LodgeRival behaviour = clone.GetComponent<LodgeRival>();
                if (behaviour != null) behaviour.Apply();
                return character;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A rival hunter could not be raised: " + ex.Message);
                return null;
            }
        }

        // Raise a creature that the quest is after. stars sets its level; health multiplies its own.
        public static Character SpawnMarked(string prefabName, Vector3 at, string jobKey, string nameKey, int stars, float health, bool lead)
        {
            // Any prefab with a Character can be raised; any other prefab gives null.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null) return null;
            try
            {
                GameObject clone = UnityEngine.Object.Instantiate(prefab, Grounded(at, 0.5f), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Character character = clone.GetComponent<Character>();
                ZNetView view = clone.GetComponent<ZNetView>();
                if (character == null || view == null || !view.IsValid())
                {
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }
                ZDO record = view.GetZDO();
                // Marked creatures are not kept in the save.
                record.Persistent = false;
                // The lead carries the bare job key and the others carry it with a leading +: for
                // job key j7 the lead holds j7 and its followers +j7, so FindMarked with j7 finds
                // only the lead and CountMarked with +j7 counts only the followers.
                record.Set(MarkKey, (lead ? "" : "+") + jobKey);
                if (!string.IsNullOrEmpty(nameKey) && lead) record.Set(MarkName, nameKey);

                // Level is stars plus one, held between 1 and 3: 0 stars gives level 1, 2 gives 3,
                // and 5 still gives 3.
                character.SetLevel(Mathf.Clamp(stars + 1, 1, 3));
                // Health multiplies only above 1.01: at 1.5 a max of 200 becomes 300, while 1.0 or
                // 0.5 leaves it unchanged; current health is then filled to max either way.
                if (health > 1.01f) character.SetMaxHealth(character.GetMaxHealth() * health);
                character.SetHealth(character.GetMaxHealth());
                return character;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("A marked creature could not be raised: " + ex.Message);
                return null;
            }
        }

        public static Character FindMarked(string mark, Vector3 near, float range)
        {
            // Returns the first living character within range whose mark matches exactly, in the
            // order GetAllCharacters gives; range is a full 3D distance.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead()) continue;
                if (Vector3.Distance(character.transform.position, near) > range) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                ZDO record = view != null && view.IsValid() ? view.GetZDO() : null;
                if (record != null && record.GetString(MarkKey, "") == mark) return character;
            }
            return null;
        }

        public static int CountMarked(string mark, Vector3 near, float range)
        {
            int count = 0;
            // Counts with the same tests FindMarked uses to pick one.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead()) continue;
                if (Vector3.Distance(character.transform.position, near) > range) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                ZDO record = view != null && view.IsValid() ? view.GetZDO() : null;
                if (record != null && record.GetString(MarkKey, "") == mark) count++;
            }
            return count;
        }

        // Take a raised creature out of the world.
        public static void Dismiss(Character character)
        {
            // Does nothing without a scene or a valid ZDO.
            if (character == null || ZNetScene.instance == null) return;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // Ownership is claimed first so that this client is the one that destroys the
            // networked object.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(character.gameObject);
        }
    }

    // ------------------------------------------------------------------------------------------------- the board, as a place
    // Using the board opens the contracts it holds.
    public sealed class ContractBoard : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Filled on the first counting pass with the children Notice_1 to Notice_6; any may be
        /// null, as on the pole-and-sign board.
        /// </summary>
        private Transform[] _notices;

        public string GetHoverText()
        {
            // Hover text is empty while the Lodge or the quests are off.
            if (!Lodge.On || !QuestSettings.On) return "";
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + TextApi.T("lodgeq_board_read"));
        }

        public string GetHoverName()
        {
            return TextApi.T("lodgeq_board_name");
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player local = Player.m_localPlayer;
            // Only the local player's plain press opens the board; a held press or another user is
            // refused.
            if (hold || local == null || user != local || !Lodge.On || !QuestSettings.On) return false;
            QuestBoard.Open();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // The contracts the board holds, counted on a slow beat, that have not been taken: each one gets a parchment pinned up.
        private void Update()
        {
            // The count runs once every 120 frames.
            if (Time.frameCount % 120 != 0) return;
            // Only offers not yet taken are counted, and none while quests are off or QuestNet is
            // not ready.
            int available = 0;
            if (QuestSettings.On && QuestNet.Ready)
                foreach (Offer offer in QuestNet.View.offers)
                    available += offer.taken ? 0 : 1;
            if (_notices == null)
            {
                _notices = new Transform[6];
                for (int i = 1; i <= 6; i++)
                    _notices[i - 1] = Utils.FindChild(transform, "Notice_" + i);
            }
            // Notice i shows when i is at most the count: with 4 open offers Notice_1 to Notice_4
            // show while 5 and 6 hide, and past six all show; SetActive is called only on a
            // change.
            for (int i = 1; i <= 6; i++)
            {
                Transform notice = _notices[i - 1];
                if (notice != null && notice.gameObject.activeSelf != (i <= available))
                    notice.gameObject.SetActive(i <= available);
            }
        }
    }

    // -------------------------------------------------------------------------------------------------- one of the elders
    // Using an elder starts a talk with him.
    public sealed class LodgeElder : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Set when the prefab is built; it picks the hover token lodgeq_elder_ plus the id, and
        /// the talk QuestTalk opens.
        /// </summary>
        public string Id = "";

        public string GetHoverText()
        {
            if (!Lodge.On || !QuestSettings.On) return "";
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + TextApi.T("lodgew_master_talk"));
        }

        public string GetHoverName()
        {
            return TextApi.T("lodgeq_elder_" + Id);
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player local = Player.m_localPlayer;
            // Same gate as the board; the talk is anchored at the elder's transform.
            if (hold || local == null || user != local || !Lodge.On || !QuestSettings.On) return false;
            QuestTalk.Elder(transform, Id);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
