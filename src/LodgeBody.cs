using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// One of the lodge's own folk: a dressed Humanoid that keeps to its place,
    /// stands or sits as its look says, turns toward whoever talks to it,
    /// watches players nearby and makes a gesture now and then. Its health is
    /// kept full so it stays up.
    /// </summary>
    public sealed class LodgeBody : MonoBehaviour
    {
        public string Id = "";

        private ZNetView _view;
        private Character _character;
        private ZSyncAnimation _anim;
        private CharacterAnimEvent _events;
        private Rigidbody _rigid;
        private FolkLook _look;

        private bool _worn;
        private bool _talking;
        private float _next;
        private float _nextIdle;
        private float _greeted = -100f;
        private float _spoken = -100f;
        private bool _turned;
        private Quaternion _facing = Quaternion.identity;
        private string _nameLanguage;
        private string _name;

        private ZDO Zdo()
        { return _view != null && _view.IsValid() ? _view.GetZDO() : null; }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _anim = GetComponent<ZSyncAnimation>();
            _events = GetComponentInChildren<CharacterAnimEvent>();
            _rigid = GetComponent<Rigidbody>();
            if (_character != null)
            {
                Bodies.Add(_character);
                MidgardPlus.Api.NpcGuard.Register(_character);
            }

            _look = FolkLooks.Of(Id);
            // The first gesture comes 15 to 40 seconds in, so bodies loaded together do not all
            // move at once.
            _nextIdle = Time.time + Random.Range(15f, 40f);
            if (_look != null)
            {
                // Sizes are held between 0.8 and 1.25, so a look of 2 still gives a body 1.25
                // times as large.
                transform.localScale = Vector3.one * Mathf.Clamp(_look.size, 0.8f, 1.25f);
                _facing = LodgeFolk.Turn(_look);
            }

            Name();
        }

        private void OnDestroy()
        {
            if (_character != null)
            {
                Bodies.Remove(_character);
                MidgardPlus.Api.NpcGuard.Unregister(_character);
            }
        }

        /// <summary>
        /// Whether a character is one of the lodge's folk.
        /// </summary>
        internal static bool Is(Character character)
        { return Bodies.Contains(character); }

        private static readonly HashSet<Character> Bodies = new HashSet<Character>();

        private void Name()
        {
            if (_character == null || Id.Length == 0) return;

            // Read once and held, rather than asked for the whole nameplate every time round.
            string language = MidgardPlus.Api.TextApi.Current();
            // Nothing is looked up again while the language is unchanged and the character's name
            // is still the one set here; if something else renamed it, it is set back.
            if (_nameLanguage != null && string.Equals(language, _nameLanguage, System.StringComparison.Ordinal) && _character.m_name == _name)
                return;

            _nameLanguage = language;
            _name = MidgardPlus.Api.TextApi.T(LodgeFolk.NameKey(Id));
            _character.m_name = _name;
        }

        // ------------------------------------------------------------------
        private void Update()
        {
            if (_look == null || _character == null) return;
            ZDO zdo = Zdo();
            if (zdo == null) return;

            // Turning is done every frame and only where someone is driving the body.
            if (_view.IsOwner()) Face();

            // Everything below runs at most every 0.2 seconds; only the turn above runs every
            // frame.
            if (Time.time < _next) return;
            _next = Time.time + 0.2f;

            // A failing step is logged and the next try pushed 5 seconds out, so a body that keeps
            // throwing logs at most once every 5 seconds instead of five times a second.
            try { Step(zdo); }
            catch (System.Exception ex) { _next = Time.time + 5f; Plugin.Log.LogWarning("One of the lodge folk (" + Id + ") could not be looked after: " + ex.Message); }
        }

        private void Step(ZDO zdo)
        {
            if (!_worn) Wear();
            Name();

            Player player = Player.m_localPlayer;

            // Talking to one of them makes this client its owner, so the body
            // being spoken to is driven from here.
            bool talking = player != null && TalkMenu.IsOpen && TalkMenu.Speaker == transform;

            // The owner is claimed before the ownership check below, so the body being spoken to
            // is placed and turned from this client in the same step.
            if (talking && !_view.IsOwner()) _view.ClaimOwnership();

            if (!_view.IsOwner())
            {
                // Only the owner dresses, places and poses the body; here just
                // whether it is being spoken to is kept.
                _talking = talking;
                return;
            }

            Dress(zdo);
            Heal();
            Hold(zdo);
            Pose();

            if (talking)
            {
                _spoken = Time.time;

                Vector3 toward = player.transform.position - transform.position; toward.y = 0f;
                // A player standing within 0.2 units horizontally gives no usable direction, so
                // the last facing is kept.
                if (toward.sqrMagnitude > 0.04f) _facing = Quaternion.LookRotation(toward.normalized, Vector3.up);

                // A greeting is made only when talking starts, at most once every 45 seconds, and
                // never by a body that sits.
                if (!_talking && Time.time - _greeted > 45f && _look.greet.Length > 0 && !_look.sits)
                {
                    _greeted = Time.time;
                    Gesture(_look.greet);
                }
            }
            else if (Time.time - _spoken > 5f)
            {
                _facing = LodgeFolk.Turn(_look);
            }
            _talking = talking;

            Watch();
            Idle(talking);
        }

        // ------------------------------------------------------------------
        private void Dress(ZDO zdo)
        {
            // Items are stored as hashes, which is how the game itself stores a
            // character's clothes and how a Humanoid is asked to wear them.
            int chest = Hash(_look.chest);

            // Repainted only when the look has not been set yet or the chest
            // item no longer matches it.
            if (zdo.GetInt("MPL_FolkLook", 0) == 1
                && zdo.GetInt(ZDOVars.s_chestItem, 0) == chest)
                return;

            zdo.Set(ZDOVars.s_modelIndex, _look.woman ? 1 : 0);
            zdo.Set(ZDOVars.s_skinColor, new Vector3(_look.skin[0], _look.skin[1], _look.skin[2]));
            zdo.Set(ZDOVars.s_hairColor, new Vector3(_look.hairColour[0], _look.hairColour[1], _look.hairColour[2]));
            zdo.Set(ZDOVars.s_hairItem, Hash(_look.hair));

            // Women wear no beard.
            zdo.Set(ZDOVars.s_beardItem, _look.woman ? Hash("BeardNone") : Hash(_look.beard));
            zdo.Set(ZDOVars.s_chestItem, chest);
            zdo.Set(ZDOVars.s_legItem, Hash(_look.legs));
            zdo.Set(ZDOVars.s_helmetItem, Hash(_look.helmet));
            zdo.Set(ZDOVars.s_shoulderItem, Hash(_look.shoulder));
            zdo.Set(ZDOVars.s_utilityItem, Hash(_look.utility));
            zdo.Set(ZDOVars.s_leftItem, Hash(_look.left));
            zdo.Set(ZDOVars.s_rightItem, Hash(_look.right));

            zdo.Set("MPL_FolkLook", 1);
        }

        private static int Hash(string item)
        {
            if (string.IsNullOrEmpty(item)) return 0;
            // An item the game does not have is left off rather than set.
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(item) == null) return 0;
            return item.GetStableHashCode();
        }

        // ------------------------------------------------------------------
        /// <summary>
        /// Keeps them up: their health is refilled so they do not go down.
        /// </summary>
        private void Heal()
        {
            MidgardPlus.Api.NpcGuard.Refill(_character);
        }

        // ------------------------------------------------------------------
        /// <summary>
        /// Keeps the body at its home spot. Near Ydalir the home is the found
        /// floor plus the look's own spot; where no floor is found only the
        /// horizontal position is taken from it. Without a home the current
        /// position becomes one. A body found out of place is put back.
        /// </summary>
        private void Hold(ZDO zdo)
        {
            Vector3 now = transform.position;

            Vector3 home = zdo.GetVec3("MPL_FolkHome", Vector3.zero);
            bool grounded = true;

            if (Ydalir.Known && Utils.DistanceXZ(Ydalir.Where, now) < 60f)
            {
                Vector3 found;
                grounded = Ydalir.Floor(Ydalir.Where, out found);
                Vector3 sit = found + LodgeFolk.Spot(_look);

                if (grounded)
                {
                    // The stored home follows the found floor whenever it moves by more than 0.05
                    // units.
                    if (home == Vector3.zero || Vector3.Distance(home, sit) > 0.05f)
                    {
                        home = sit;
                        zdo.Set("MPL_FolkHome", home);
                    }
                }
                else if (!grounded) { home.x = sit.x; home.z = sit.z; }
            }

            // A zero vector means no home was ever set, so a home lying exactly at the world
            // origin would be taken again each step.
            if (home == Vector3.zero)
            {
                // No home yet: where it stands now becomes one.
                home = now;
                zdo.Set("MPL_FolkHome", home);
            }

            // Put back just above the home spot when it has strayed from it.
            if (SiteMath.OutOfPlace(Utils.DistanceXZ(now, home), now.y, home.y, grounded))
            {
                // Set 0.25 units above the home so the body does not start inside the floor, with
                // its velocity cleared so it does not carry on falling.
                Vector3 set = new Vector3(home.x, home.y + 0.25f, home.z);
                transform.position = set;
                if (_rigid != null) { _rigid.position = set; _rigid.linearVelocity = Vector3.zero; }
            }
        }

        // ------------------------------------------------------------------
        private void Pose()
        {
            if (_anim == null) return;
            // The stance goes into both the float and the int state parameters.
            _anim.SetFloat("statef", _look.stance);
            _anim.SetInt("statei", _look.stance);
            _anim.SetBool("emote_sit", _look.sits);
        }

        private void Face()
        {
            // Within half a degree the turn counts as done; otherwise it turns at up to 200
            // degrees a second.
            if (Quaternion.Angle(transform.rotation, _facing) < 0.5f)
            {
                // Once the turn is done, the look direction is set to the body's facing one last time.
                if (_turned) { _turned = false; _character.SetLookDir(transform.forward); }
                return;
            }
            _turned = true;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, _facing, 200f * Time.deltaTime);
            _character.SetLookDir(transform.forward);
        }

        // Looks at the nearest living player within reach who is not behind it.
        private void Watch()
        {
            if (_events == null) return;
            Transform gaze = null;
            // Only players closer than 7 units count, and each nearer one found narrows the reach.
            float nearest = 7f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.m_eye == null || player.IsDead()) continue;
                float distance = Vector3.Distance(player.transform.position, transform.position);
                if (distance >= nearest) continue;
                // A dot product of -0.2 or less means the player is well behind the body.
                if (Vector3.Dot(transform.forward, (player.transform.position - transform.position).normalized) <= -0.2f) continue;
                nearest = distance;
                // The eye is where a gaze is read from.
                gaze = player.m_eye;
            }
            _events.m_lookAt = gaze;
        }

        private void Idle(bool talking)
        {
            if (Time.time < _nextIdle) return;
            // The next try is set before the checks below, so a skipped gesture waits a full 28 to
            // 60 seconds.
            _nextIdle = Time.time + Random.Range(28f, 60f);
            if (talking || _look.sits || _look.idles.Length == 0 || Time.time - _spoken < 10f) return;

            Player player = Player.m_localPlayer;
            // Gestures are made only while the local player is within 25 units.
            if (player == null || Vector3.Distance(player.transform.position, transform.position) > 25f) return;

            Gesture(_look.idles[Random.Range(0, _look.idles.Length)]);
        }

        private void Gesture(string emote)
        {
            if (_anim != null && !string.IsNullOrEmpty(emote)) _anim.SetTrigger("emote_" + emote);
        }

        // ------------------------------------------------------------------
        /// <summary>
        /// Puts the look's worn pieces on the skeleton. Each piece is placed
        /// on its own joint, scaled to the body, and stripped of its colliders.
        /// </summary>
        private void Wear()
        {
            // Tried once only, whether or not every piece is found.
            _worn = true;
            // A headless process has nothing to show, so no pieces are made.
            if (Lodge.Headless) return;
            float scale = transform.lossyScale.x;
            Transform armature = Utils.FindChild(transform, "Armature", Utils.IterativeSearchType.DepthFirst) ?? transform;
            foreach (FolkWear piece in _look.wears)
            {
                try
                {
                    GameObject prefab = LodgeArt.Asset<GameObject>(piece.model);
                    if (prefab == null) { LodgeFolk.Report(piece.model); continue; }
                    Transform joint = Utils.FindChild(armature, piece.joint, Utils.IterativeSearchType.DepthFirst);
                    if (joint == null) { LodgeFolk.Report(piece.model + " (no joint " + piece.joint + ")"); continue; }
                    GameObject part = Object.Instantiate(prefab);
                    part.name = piece.model;
                    part.transform.localScale = Vector3.one * scale;
                    part.transform.rotation = joint.rotation * Quaternion.Euler(piece.pitch, piece.yaw, piece.roll);
                    // The offset is scaled with the body and turned into the joint's space, so it
                    // stays in the same place on a larger body.
                    part.transform.position = joint.position + joint.rotation * (new Vector3(piece.x, piece.y, piece.z) * scale);
                    part.transform.SetParent(joint, true);
                    // Colliders are removed so the worn pieces do not push against the body or
                    // block other things.
                    foreach (Collider collider in part.GetComponentsInChildren<Collider>(true)) Object.Destroy(collider);
                    LodgeFolk.Lamps(part);
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("Could not put " + piece.model + " on " + Id + ": " + ex.Message);
                }
            }
        }
    }
}
