using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The three pieces the Lodge is built of: the ring warden who keeps it, the
    /// well, and the ring stone on which a swearing stands.
    ///
    /// Each is registered as a prefab under its own name. With dev stand-ins the
    /// warden is a clone of a stock character and the well and the stone are built
    /// from stock pieces; otherwise they wear the models from the Lodge's bundle.
    /// </summary>
    public static class LodgePrefabs
    {
        public const string RingStonePrefab = "MPL_Hringr";

        // Stock prefabs used while the Lodge runs on dev stand-ins: the trader's
        // figure for the warden, stone blocks for the well and a pillar for the stone.
        private const string StandInWarden = "Haldor";
        private const string StandInBlock = "stone_wall_1x1";
        private const string StandInPillar = "stone_pillar";

        private static bool _registered;

        /// <summary>True once the warden, the well and the ring stone are all registered.</summary>
        public static bool Ready { get; private set; }

        internal static void Register()
        {
            // The flag is set before the art check, so this runs at most once. If the art is not
            // ready on that one call, nothing is registered and Ready stays false.
            if (_registered) return;
            _registered = true;
            if (!LodgeArt.Ready) return;

            try
            {
                // All three builders run even if an earlier one fails, so the log reports each
                // piece's state.
                bool warden = Warden();
                bool well = Well();
                bool stone = RingStone();
                int props = LodgeFolk.Props();
                // The count of set pieces is only logged. Ready needs just the warden, the well
                // and the stone.
                Ready = warden && well && stone;
                Plugin.Log.LogInfo("The ring warden stands on " +
                    (LodgeFolk.IsBody("MPL_Hringvordr") ? "the player body" : "his own figure") +
                    ", and " + props + " set pieces are ready for the hall.");
                Plugin.Log.LogInfo("The Lodge prefabs: ring warden " + (warden ? "ready" : "missing") +
                    ", well " + (well ? "ready" : "missing") + ", ring stone " + (stone ? "ready" : "missing") +
                    (LodgeArt.StandIns ? ", all as dev stand-ins." : "."));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not build the Lodge prefabs: " + ex);
            }
        }

        /// <summary>
        /// The ring warden, who keeps the hall and the oath. As a dev stand-in he is a clone
        /// of the stock trader with his trading taken off; otherwise he stands on the player
        /// body, or failing that on an empty prefab wearing his model.
        /// </summary>
        private static bool Warden()
        {
            LodgeFolk.Watch("MPL_Hringvordr");
            GameObject host = null;
            if (LodgeArt.StandIns)
            {
                host = PrefabManager.Instance.CreateClonedPrefab("MPL_Hringvordr", StandInWarden);
                if (host != null)
                    foreach (Trader trader in host.GetComponentsInChildren<Trader>(true))
                        UnityEngine.Object.DestroyImmediate(trader, true);
            }

            if (host == null && !LodgeArt.StandIns) host = LodgeFolk.Body("MPL_Hringvordr", "hringvordr");

            if (host == null)
            {
                host = Empty("MPL_Hringvordr");
                if (host == null) return false;
                GameObject model = LodgeArt.Asset<GameObject>("MPL_Model_Hringvordr") ??
                                   LodgeArt.Asset<GameObject>("MPL_Model_HringvordrCloak");
                if (model != null) Show(host, model, Vector3.zero, Quaternion.identity, Vector3.one);
                else Plugin.Log.LogWarning("There is no model for the ring warden, so he stands unseen and can only be found by his name.");
                CapsuleCollider body = host.AddComponent<CapsuleCollider>();
                // A centre at half the 1.9 height puts the capsule's foot on the ground at y = 0.
                body.center = new Vector3(0f, 0.95f, 0f);
                body.radius = 0.45f;
                body.height = 1.9f;
                host.layer = LayerMask.NameToLayer("piece");
            }

            // A cloned or body host may already carry a ZNetView. One is added only when it is
            // absent, and either way it is made persistent so the warden is saved with the world.
            ZNetView net = host.GetComponent<ZNetView>();
            if (net == null) net = host.AddComponent<ZNetView>();
            net.m_persistent = true;
            host.AddComponent<RingWarden>();
            // The false argument asks Jötunn not to fix mock references on this prefab.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(host, false));
            return true;
        }

        /// <summary>
        /// Mímisbrunnr, the well.
        /// </summary>
        private static bool Well()
        {
            GameObject host = Empty("MPL_Mimisbrunnr");
            if (host == null) return false;

            if (LodgeArt.StandIns)
            {
                // eight stone blocks set in a ring around the middle
                for (int i = 0; i < 8; i++)
                {
                    // Eight steps of 45° close the full 360° ring.
                    float a = i * 45f;
                    // Each block sits 1.35 out from the middle, turned to face outward. For
                    // example, i = 2 gives 90°, placing the block at (1.35, 0, 0).
                    Vector3 at = Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 0f, 1.35f);
                    Decor(host, StandInBlock, at, Quaternion.Euler(0f, a, 0f), Vector3.one);
                }
            }
            else
            {
                GameObject model = LodgeArt.Asset<GameObject>("MPL_Model_Mimisbrunnr");
                if (model == null)
                {
                    Plugin.Log.LogWarning("The Lodge bundle lacks MPL_Model_Mimisbrunnr.");
                    return false;
                }
                Show(host, model, Vector3.zero, Quaternion.identity, Vector3.one);
            }

            CapsuleCollider body = host.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.5f, 0f);
            // The collider reaches well past the 1.35 ring radius, so the blocks stand inside it.
            body.radius = 1.9f;
            body.height = 1.2f;
            host.layer = LayerMask.NameToLayer("piece");

            host.AddComponent<MimirWell>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(host, false));
            return true;
        }

        /// <summary>
        /// Hringr, on which a swearing stands.
        /// </summary>
        private static bool RingStone()
        {
            GameObject host = Empty(RingStonePrefab);
            if (host == null) return false;

            if (LodgeArt.StandIns)
            {
                // The pillar is squashed to 0.6 of its height to serve as a low stone.
                Decor(host, StandInPillar, Vector3.zero, Quaternion.identity, new Vector3(1f, 0.6f, 1f));
            }
            else
            {
                GameObject model = LodgeArt.Asset<GameObject>("MPL_Model_Hringr");
                if (model == null)
                {
                    Plugin.Log.LogWarning("The Lodge bundle lacks MPL_Model_Hringr.");
                    return false;
                }
                Show(host, model, Vector3.zero, Quaternion.identity, Vector3.one);
            }

            CapsuleCollider body = host.AddComponent<CapsuleCollider>();
            // The centre is 0.8 and the height 1.6, so the capsule spans y = 0 to 1.6.
            body.center = new Vector3(0f, 0.8f, 0f);
            body.radius = 0.7f;
            body.height = 1.6f;
            host.layer = LayerMask.NameToLayer("piece");

            host.AddComponent<OathStone>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(host, false));
            return true;
        }

        /// <summary>An empty prefab that the world can save and that the widget can be pointed at.</summary>
        internal static GameObject Empty(string name)
        {
            GameObject host = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            if (host == null) return null;
            // Anything the empty prefab came with, such as a collider or a mesh, is stripped. Only
            // the looks and colliders added later take effect.
            foreach (Component leftover in new Component[]
                     { host.GetComponent<Collider>(), host.GetComponent<MeshRenderer>(), host.GetComponent<MeshFilter>() })
                if (leftover != null) UnityEngine.Object.DestroyImmediate(leftover, true);

            ZNetView net = host.GetComponent<ZNetView>();
            if (net != null)
            {
                // Persistent makes the world save the object. The Default type keeps it an
                // ordinary networked object.
                net.m_persistent = true;
                net.m_type = ZDO.ObjectType.Default;
            }
            return host;
        }

        /// <summary>Copies a look onto a piece as a child, placed, turned and scaled as asked.</summary>
        internal static GameObject Show(GameObject parent, GameObject look, Vector3 at, Quaternion turn, Vector3 scale)
        {
            GameObject copy = UnityEngine.Object.Instantiate(look, parent.transform);
            // Instantiate appends "(Clone)", so the look's own name is restored.
            copy.name = look.name;
            copy.transform.localPosition = at;
            copy.transform.localRotation = turn;
            copy.transform.localScale = scale;
            return copy;
        }

        /// <summary>
        /// Copies a stock prefab onto a piece of the Lodge's own as a look only: it shows its new
        /// state, and every behaviour and collider it carried is taken off. The copy is named
        /// "StandIn_" followed by the prefab's name.
        /// </summary>
        internal static void Decor(GameObject parent, string prefabName, Vector3 at, Quaternion turn, Vector3 scale)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No prefab called '" + prefabName + "' for a Lodge stand-in; that part is left out.");
                return;
            }
            GameObject copy = Show(parent, prefab, at, turn, scale);
            copy.name = "StandIn_" + prefabName;

            WearNTear wear = copy.GetComponent<WearNTear>();
            if (wear != null)
            {
                // Worn and broken are hidden only when they are separate objects from m_new, so
                // the new state is never switched off by mistake.
                if (wear.m_worn != null && wear.m_worn != wear.m_new) wear.m_worn.SetActive(false);
                if (wear.m_broken != null && wear.m_broken != wear.m_new) wear.m_broken.SetActive(false);
                if (wear.m_new != null) wear.m_new.SetActive(true);
            }

            // strip every behaviour and collider so the copy is only a look
            for (int pass = 0; pass < 3; pass++)
                foreach (MonoBehaviour part in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    if (part != null) UnityEngine.Object.DestroyImmediate(part, true);
            // Colliders go after the behaviours. The piece's own capsule then stays the only thing
            // that is hit.
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider, true);
        }
    }

    /// <summary>
    /// The ring warden. He keeps the hall and the oath, and opens the talk menu to the
    /// local player who speaks to him.
    /// </summary>
    public sealed class RingWarden : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
        {
            // An empty string shows no hover text while the Lodge is off.
            if (!Lodge.On) return "";
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                                                  Api.TextApi.T("lodgew_master_talk"));
        }

        public string GetHoverName()
        {
            return Api.TextApi.T(LodgeArt.StandIns ? "lodgew_master_name_dev" : "lodgew_master_name");
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap from the local player opens the menu. Holds and other humanoids are
            // ignored and reported as unhandled.
            if (hold || !Lodge.On || user != Player.m_localPlayer) return false;
            TalkMenu.Open(transform);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    /// <summary>
    /// The stone the oath is sworn on: a guest swears the ring here once the trials are
    /// passed, and a sveinn asks to wake.
    /// </summary>
    public sealed class OathStone : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
        {
            Player player = Player.m_localPlayer;
            if (!Lodge.On || player == null) return "";
            Rank rank = Lodge.RankOf(player);
            // Guests are offered the oath and sveinns the waking. Every other rank only touches
            // the stone.
            string key = rank == Rank.Gestr ? "lodgew_stone_swear"
                       : rank == Rank.Sveinn ? "lodgew_stone_wake"
                       : "lodgew_stone_touch";
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
                                                  Api.TextApi.T(key));
        }

        public string GetHoverName()
        {
            return Api.TextApi.T(LodgeArt.StandIns ? "lodgew_stone_name_dev" : "lodgew_stone_name");
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = Player.m_localPlayer;
            if (hold || !Lodge.On || player == null || user != player) return false;

            Rank rank = Lodge.RankOf(player);
            if (rank == Rank.Gestr)
            {
                // With quests on and trials defined, the check uses the networked exam state.
                // Otherwise it uses the local proof of the "ring" trial.
                if (QuestSettings.On && !Trials.None ? QuestNet.Ready && QuestNet.View.examState != 2
                    : !Trials.Passed("ring", Trials.Proof(player), out _))
                {
                    player.Message(MessageHud.MessageType.Center, Api.TextApi.T("lodgew_stone_trials_first"));
                    // True is returned even when refused, so the use counts as handled and the
                    // message stands.
                    return true;
                }
                Progression.Ask("ring");
                return true;
            }

            if (rank == Rank.Sveinn)
            {
                Progression.Ask("wake");
                return true;
            }

            // Ranks other than guest and sveinn only get a message. No progression is asked.
            player.Message(MessageHud.MessageType.Center,
                Api.TextApi.T("lodgew_stone_stands"));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
