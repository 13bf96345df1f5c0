using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The lodge's own models, loaded from the bundle embedded in this DLL.
    /// </summary>
    /// <remarks>
    /// AssetBundle.LoadFromStream is what lets the bytes travel inside the DLL instead of
    /// sitting loose in the BepInEx folder.
    /// </remarks>
    public static class LodgeArt
    {
        /// <summary>The name of the bundle embedded as an assembly resource.</summary>
        public const string BundleResource = "MidgardPlusLodge.Bundles.midgardplus_lodge.bundle";

        public const string RingModel = "MPL_Model_Eidbaugr";
        public const string RingIcon = "MPL_Icon_Eidbaugr";
        public const string GreatRingModel = "MPL_Model_Hringr";
        public const string TwigModel = "MPL_Model_Hlautteinn";
        public const string TwigIcon = "MPL_Icon_Hlautteinn";
        public const string WellModel = "MPL_Model_Mimisbrunnr";
        public const string WardenModel = "MPL_Model_Hringvordr";
        /// <summary>The cloak he hands over with the ring.</summary>
        public const string CloakModel = "MPL_Model_HringvordrCloak";
        public const string GiantModel = "MPL_Model_Starkadr";
        public const string BladeModel = "MPL_Model_MadeBlade";
        public const string StakeModel = "MPL_Model_Stake";
        public const string BoardModel = "MPL_Model_Maldagi";
        public const string ElderModelPrefix = "MPL_Model_Profari_";
        public const string MarkModel = "MPL_Model_Merki";
        public const string CairnModel = "MPL_Model_Varda";
        public const string DoorModel = "MPL_Model_Dyrr";
        public const string BannerModel = "MPL_Model_Gunnfani";
        public const string DoorPiece = "MPL_Set_Dyrr";
        public const string BannerPiece = "MPL_Set_Gunnfani";

        public const bool DevBuild = false;

        /// <summary>
        /// All these fields are static and never reset, so a bundle that fails to open stays absent
        /// for the whole session.
        /// </summary>
        private static AssetBundle _bundle;
        private static Stream _source;
        private static bool _tried;
        private static bool _hooked;
        private static bool _late;

        /// <summary>
        /// Reading HasBundle triggers the one-time load, so the first caller pays the cost of
        /// opening the bundle.
        /// </summary>
        public static bool HasBundle { get { Load(); return _bundle != null; } }

        /// <summary>The stand-ins may stand in for an absent bundle, never for a present one.</summary>
        public static bool StandIns { get { return false; } }

        /// <summary>
        /// StandIns always returns false, so Ready is the same as HasBundle.
        /// </summary>
        public static bool Ready { get { return HasBundle || StandIns; } }

        /// <summary>
        /// Once the vanilla assets exist, dress the hometown with the set pieces it needs: the
        /// hall door and the banners. Only when this mod made Ydalir.
        /// </summary>
        internal static void Bind(BepInEx.BaseUnityPlugin plugin)
        {
            // The guard keeps repeated Bind calls from adding the handler more than once, which
            // would dress the hall again on each event.
            if (_hooked) return;
            _hooked = true;
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Later;
        }

        /// <summary>
        /// Once the vanilla prefabs exist, waits for the vanilla locations and dresses the
        /// hometown once; later arrivals find it already hooked.
        /// </summary>
        private static void Later()
        {
            // Later subscribes DressHall only on its first run, even if the vanilla-prefab event
            // fires again.
            if (_late) return;
            _late = true;
            Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable += DressHall;
        }

        private static void DressHall()
        {
            try
            {
                // A missing bundle or an unregistered Ydalir leaves the location untouched rather
                // than half dressed.
                if (!HasBundle || !Ydalir.Registered) return;
                var custom = Jotunn.Managers.ZoneManager.Instance.GetCustomLocation("MPL_Loc_Ydalir");
                if (custom == null || custom.Prefab == null) return;
                int worn = Dress(custom.Prefab);
                if (worn > 0) Plugin.Log.LogInfo(
                    "Ydalir wears " + worn + " set pieces of its own: the carved door and the lodge banners.");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so one bad set piece never aborts the event
                // chain other mods also hook.
                Plugin.Log.LogWarning("Could not dress Ydalir with its set pieces: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the hall's carved door (with two solid posts) and its lodge banners into one
        /// Ydalir prefab, as children of it, so the hall still grows as a single piece. Returns
        /// the number of pieces placed; zero when a door is already dressed.
        /// </summary>
        public static int Dress(GameObject hall)
        {
            if (hall == null || !HasBundle) return 0;
            // The door's name marks a hall already dressed; without this check a second call would
            // add a second door and more banners.
            if (hall.transform.Find(DoorPiece) != null) return 0;
            int worn = 0;
            // Door and banners are turned half round to face out of the hall.
            var outward = Quaternion.Euler(0, 180, 0);
            // Door and banners are parented to the hall prefab itself, so every copy of the
            // location carries them.
            var door = SetPiece(hall, DoorModel, DoorPiece, new Vector3(1f, 0f, -2.2f), outward);
            if (door != null)
            {
                worn++;
                // The doorway's posts, 2.24 apart.
                Solid(door, new Vector3(-1.12f, 1.1f, 0f), new Vector3(0.24f, 2.6f, 0.24f));
                // Posts sit at plus and minus 1.12 from the door's centre, with their 1.1 centre
                // height lifting the 2.6-tall boxes to span roughly 0 to 2.4.
                Solid(door, new Vector3(1.12f, 1.1f, 0f), new Vector3(0.24f, 2.6f, 0.24f));
            }
            // The two banners sit at x -1.7 and 3.7, each 2.7 from the door at x 1, and 0.6
            // further out along z than the door.
            foreach (float x in new[] { -1.7f, 3.7f })
            {
                var banner = SetPiece(hall, BannerModel, BannerPiece, new Vector3(x, 0f, -2.8f), outward);
                if (banner != null)
                {
                    worn++;
                    Solid(banner, new Vector3(0f, 1.3f, 0f), new Vector3(0.12f, 2.8f, 0.12f));
                }
            }
            return worn;
        }

        private static GameObject SetPiece(GameObject hall, string model, string name, Vector3 at, Quaternion turn)
        {
            var prefab = Asset<GameObject>(model);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("The Lodge bundle lacks " + model + ", so Ydalir stands without it.");
                return null;
            }
            // Scale is reset after parenting so a scaled bundle prefab does not carry its own
            // scale into the hall.
            var piece = GameObject.Instantiate(prefab, hall.transform);
            piece.name = name;
            piece.transform.localPosition = at;
            piece.transform.localRotation = turn;
            piece.transform.localScale = Vector3.one;
            return piece;
        }

        private static void Solid(GameObject piece, Vector3 centre, Vector3 size)
        {
            var solid = new GameObject("solid");
            // SetParent with false keeps local values, so the centre below is measured from the
            // piece, turned with it.
            solid.transform.SetParent(piece.transform, false);
            solid.transform.localPosition = centre;
            var layer = LayerMask.NameToLayer("static_solid");
            // If the layer is not defined, the collider stays on the default layer and still
            // blocks, only without that layer's rules.
            if (layer >= 0) solid.layer = layer;
            var box = solid.AddComponent<BoxCollider>();
            box.size = size;
        }

        /// <summary>A named asset from the bundle, or null if the bundle could not be read.</summary>
        public static T Asset<T>(string name) where T : UnityEngine.Object
        {
            Load();
            if (_bundle == null) return null;
            try { return _bundle.LoadAsset<T>(name); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not load " + name + " from the Lodge bundle: " + ex.Message);
                return null;
            }
        }

        private static void Load()
        {
            // Load runs only once; after a failure, later calls see _tried and return without a
            // retry.
            if (_tried) return;
            _tried = true;
            try
            {
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BundleResource);
                // A missing resource is silent: no warning is logged, and HasBundle simply reports
                // false.
                if (stream == null) return;
                _bundle = AssetBundle.LoadFromStream(stream);
                // A failed open disposes the stream at once, since no bundle will ever read from
                // it.
                if (_bundle == null) { stream.Dispose(); Plugin.Log.LogWarning("The Lodge model bundle is in the DLL but could not be opened."); return; }
                // The stream backs the bundle for the rest of the session, so it is kept
                // rather than disposed (AssetBundle.LoadFromStream requires the data to stay
                // reachable until the bundle is unloaded).
                _source = stream;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not open the Lodge model bundle: " + ex.Message);
            }
        }
    }
}
