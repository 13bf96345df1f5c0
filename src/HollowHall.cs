/*
 * Builds a private room out of cube primitives high above the player, paints it with materials
 * borrowed from the game's wooden prefabs, teleports them in and sets a FormChest against the far
 * wall. A timer then walks them back out. Run either places a stash chest or calls Enter. Each
 * frame, Step checks the height band that FormRules.InHallBand tests. Dropping out of the band
 * closes the room, running out of time calls Leave, and waking up in the band with no room calls
 * Recover. The way home is kept in player custom data under EntryKey. BeforeLogout, called from
 * the SavePlayerProfile prefix in FormHallPatch, reads it so a saved logout point is never up in
 * the hall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// The hollow hall: one for each person, high above the place they stand. Its room is built from
    /// the game's own wooden pieces; what it owns is the floor under their feet, the door that leaves,
    /// and the chest that keeps what they brought in.

    internal static class HollowHall
    {
        /// Where their way home is kept.
        internal const string EntryKey = "MPL_FA_HallEntry";

        /// Whether the hall may be opened at all.
        internal static bool Guarded;

        /// <summary>
        /// Root of everything built for the hall; the door, lamps and ring are its children, so
        /// destroying it removes them all. Inside is just whether this is set, and Recover sets it
        /// to a bare floor.
        /// </summary>
        static GameObject          _room;
        /// <summary>
        /// Where they stood before entering; Leave teleports them back to it, raised by 0.3 m.
        /// </summary>
        static Vector3             _entry;
        static Quaternion          _facing = Quaternion.identity;
        /// <summary>
        /// _until is an absolute Time.time deadline, while _left is the time remaining at the
        /// previous Step, which FormRules.Warn compares against the new value.
        /// </summary>
        static float               _until;
        static float               _left;
        /// <summary>
        /// Set once the teleport out has been accepted, so the timer does not call Leave again
        /// while that teleport is under way; Close clears it.
        /// </summary>
        static bool                _leaving;
        static readonly Color      Warm = new Color(1f, 0.82f, 0.6f, 1f);

        /// Whether they have walked in.
        internal static bool Inside => _room != null;

        /// Why they may not step into one right now, or "" when they may.
        internal static string Ready(Player player, Live live)
        {
            // Checks run in order and the first that fails gives the text key shown.
            if (!Guarded || !FormChest.Guarded)
            {
                return "lodge_fa_hall_shut";
            }
            if (Inside)
            {
                return "lodge_fa_hall_here";
            }
            if (FormChest.Open)
            {
                return "lodge_fa_stash_open";
            }
            // The band test stops a hall from being opened while they are already at hall height.
            if (player.IsTeleporting() || player.IsAttached() || player.InInterior() ||
                FormRules.InHallBand(player.transform.position.y))
            {
                return "lodge_fa_hall_nowhere";
            }
            // A stash chest never moves the player, so only the hall needs the teleportable check.
            if (live.Shape.id == "hollow_stash")
            {
                return "";
            }
            return Forms.Teleportable(player) ? "" : "lodge_fa_no_teleport";
        }

        /// A stash chest set down in front of them, or a hall of their own above where they stand.
        internal static bool Run(Player player, Live live)
        {
            Color tone = Forms.Tone(live);

            if (live.Shape.id == "hollow_stash")
            {
                // The chest goes 1.4 m ahead of them, and its rotation looks back along their own
                // facing, so the chest faces them.
                Vector3 ahead = Blows.Floor(player.transform.position + player.transform.forward * 1.4f);
                Quaternion turn = Quaternion.LookRotation(-Flat(player.transform.forward));
                // Place refuses while any chest is already standing, so a second stash fails with
                // the nowhere message.
                if (FormChest.Place(player, ahead, turn, true, tone))
                {
                    FormLooks.Play("stash", ahead, Vector3.up, live.Size, tone);
                    FormNet.SendLook("stash", ahead, Vector3.up, live.Size, (int)live.Own);
                    return true;
                }
                Shapes.Problem = "lodge_fa_hall_nowhere";
                return false;
            }

            return Enter(player, live, tone);
        }

        static Vector3 Flat(Vector3 way)
        {
            way.y = 0f;
            // Looking almost straight up or down leaves almost no flat part, so the code falls
            // back to world forward rather than normalizing a near-zero vector.
            return way.sqrMagnitude > 0.001f ? way.normalized : Vector3.forward;
        }

        /// Step up out of the world and into it.
        static bool Enter(Player player, Live live, Color tone)
        {
            Vector3 from = player.transform.position;
            int     size = FormRules.HallSize(live.Shape.id, live.Built.Radius);
            // The room keeps their x and z; only the height comes from the player ID.
            Vector3 centre = new Vector3(from.x, FormRules.HallHeight(player.GetPlayerID()), from.z);
            _room = Build(centre, size, tone);
            if (_room == null)
            {
                Shapes.Problem = "lodge_fa_hall_nowhere";
                return false;
            }

            // They land 0.2 m above the floor, a quarter of the size toward the door side. For
            // size 8 that is 2 m behind the centre, and the door is at -4.
            Vector3 stand = centre + Vector3.up * 0.2f + Vector3.back * (size * 0.25f);
            // If the teleport is refused, the room is torn down before any other state changes, so
            // Inside reads false again.
            if (!player.TeleportTo(stand, Quaternion.LookRotation(Vector3.forward), false))
            {
                UnityEngine.Object.Destroy(_room);
                _room = null;
                Shapes.Problem = "lodge_fa_gate_busy";
                return false;
            }

            // The way home is recorded only after the teleport has been accepted.
            _entry = from;
            _facing = player.transform.rotation;
            Remember(player, from);

            // Two extra seconds are allowed for the trip in. For example, 60 seconds gives _until
            // = now + 62 and _left = 62.
            float seconds = FormRules.Stay(live.Shape.id, live.Built.Time * Forms.Strength(live));
            _until = Time.time + seconds + 2f;
            _left = seconds + 2f;
            _leaving = false;

            // The chest is placed against the far wall: for size 8 it is 3.1 m forward of centre,
            // facing back into the room. Its result is ignored, so the hall still opens without
            // it.
            FormChest.Place(player, centre + Vector3.forward * (size * 0.5f - 0.9f),
                            Quaternion.LookRotation(Vector3.back), false, tone);
            FormLooks.Play("hall", from, Vector3.up, live.Size, tone);
            FormNet.SendLook("hall", from, Vector3.up, live.Size, (int)live.Own);
            Forms.Tell(player, "lodge_fa_hall_in", Mathf.RoundToInt(seconds));
            return true;
        }

        /// The room itself, floor, ceiling, four walls and a door, drawn from wood the game already has.
        static GameObject Build(Vector3 centre, int size, Color tone)
        {
            GameObject room = new GameObject("MPL_FA_HollowHall");
            room.transform.position = centre;
            int solid = LayerMask.NameToLayer("static_solid");
            if (solid < 0)
            {
                solid = 0;
            }

            // Each material falls back to the one before it. If all are missing, the value is null
            // and Block keeps the cube's default material.
            Material floor = Borrow("wood_floor") ?? Borrow("woodwall");
            Material wall  = Borrow("woodwall") ?? floor;
            Material door  = Borrow("wood_door") ?? wall;

            // Slabs two metres across, so nothing is stretched to fit and every face lines up the way a
            // built room's does.
            float half = size * 0.5f;
            // The number of two-metre slabs along each side is size/2 in whole numbers. For size 8
            // that gives 4, with slab centres at -3, -1, 1 and 3.
            int   across = Mathf.Max(1, size / 2);
            for (int tx = 0; tx < across; tx++)
            {
                for (int tz = 0; tz < across; tz++)
                {
                    Vector3 at = new Vector3(-half + 1f + tx * 2f, 0f, -half + 1f + tz * 2f);
                    // The floor's top face is at 0, and the ceiling spans 4.0 to 4.2.
                    Block(room, at + Vector3.down * 0.1f, new Vector3(2f, 0.2f, 2f), floor, solid);
                    Block(room, at + Vector3.up * 4.1f, new Vector3(2f, 0.2f, 2f), floor, solid);
                }
            }

            // Two courses of 2 m wall, centred at y 1 and 3, fill the height from floor to
            // ceiling.
            for (int course = 0; course < 2; course++)
            {
                float y = 1f + course * 2f;
                for (int tx = 0; tx < across; tx++)
                {
                    float spot = -half + 1f + tx * 2f;
                    // Walls are set 0.1 m outside the edge, so their inner faces are flush with
                    // ±half.
                    Block(room, new Vector3(spot, y, half + 0.1f), new Vector3(2f, 2f, 0.2f), wall, solid);
                    Block(room, new Vector3(spot, y, -half - 0.1f), new Vector3(2f, 2f, 0.2f), wall, solid);
                    Block(room, new Vector3(half + 0.1f, y, spot), new Vector3(0.2f, 2f, 2f), wall, solid);
                    Block(room, new Vector3(-half - 0.1f, y, spot), new Vector3(0.2f, 2f, 2f), wall, solid);
                }
            }

            // The door slab sits just inside the -z wall. The player stands facing +z, so it is
            // behind them.
            GameObject gate = Block(room, new Vector3(0f, 1.1f, -half + 0.05f), new Vector3(1.3f, 2.2f, 0.12f), door, solid);
            gate.name = "door";
            gate.AddComponent<HallDoor>();

            if (!Lodge.Headless)
            {
                Lamp(room, new Vector3(0f, 3.2f, half * 0.4f), size);
                Lamp(room, new Vector3(0f, 3.2f, -half * 0.4f), size);
                Circle(room, Mathf.Max(1f, half * 0.55f), tone);

                FxStyle look = new FxStyle
                {
                    Tone = tone,
                    Particles = 8,
                    Loop = true,
                    Follow = room.transform,
                    Lights = 0,
                };
                MeginFx.Show("wear", centre + Vector3.up * 0.3f, Quaternion.identity, 0.7f,
                             FormRules.Stay("hollow_great", 1200f), 0, look);
            }

            // New colliders are pushed into physics at once, so they are there when the teleport
            // lands.
            Physics.SyncTransforms();
            return room;
        }

        static Material Borrow(string prefab)
        {
            GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (made == null)
            {
                return null;
            }
            // Uses the first renderer that has a material, searching inactive children as well.
            foreach (MeshRenderer r in made.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r != null && r.sharedMaterial != null)
                {
                    return r.sharedMaterial;
                }
            }
            return null;
        }

        static GameObject Block(GameObject room, Vector3 local, Vector3 scale, Material material, int layer)
        {
            // A primitive cube comes with a BoxCollider, so every block is solid to walk on and
            // against.
            GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            piece.name = "block";
            piece.layer = layer;
            // Passing false keeps the values that follow local to the room.
            piece.transform.SetParent(room.transform, false);
            piece.transform.localPosition = local;
            piece.transform.localScale = scale;
            MeshRenderer r = piece.GetComponent<MeshRenderer>();
            if (r != null)
            {
                if (material != null)
                {
                    r.sharedMaterial = material;
                }
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return piece;
        }

        static void Lamp(GameObject room, Vector3 local, int size)
        {
            GameObject lamp = new GameObject("lamp");
            lamp.transform.SetParent(room.transform, false);
            lamp.transform.localPosition = local;
            Light beam = lamp.AddComponent<Light>();
            beam.type = LightType.Point;
            beam.color = Warm;
            beam.range = size + 3f;
            beam.intensity = 1f;
            beam.shadows = LightShadows.None;
        }

        /// A circle in the floor.
        static void Circle(GameObject room, float radius, Color tone)
        {
            Material line = FormLooks.Line;
            if (line == null)
            {
                return;
            }
            GameObject ring = new GameObject("rune ring");
            ring.transform.SetParent(room.transform, false);
            ring.transform.localPosition = Vector3.up * 0.03f;
            LineRenderer l = ring.AddComponent<LineRenderer>();
            l.sharedMaterial = line;
            l.useWorldSpace = false;
            l.loop = true;
            // 48 points placed 7.5 degrees apart, closed into a loop.
            l.positionCount = 48;
            for (int i = 0; i < 48; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                l.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
            l.startWidth = 0.05f;
            l.endWidth = 0.05f;
            Color edge = new Color(tone.r, tone.g, tone.b, 0.35f);
            l.startColor = edge;
            l.endColor = edge;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
        }

        /// Keep the way home across a logout. The value carries the world it was taken in, so a way home
        /// from another world is never used.
        static void Remember(Player player, Vector3 at)
        {
            // Stored as world|x|y|z, rounded to two decimals in invariant culture so that
            // comma-decimal locales parse it back; for example, x 12.345 becomes 12.35.
            PlayerDataApi.Set(player, EntryKey, Forms.WorldKey() + "|" + at.x.ToString("0.##", CultureInfo.InvariantCulture)
                                                                       + "|" + at.y.ToString("0.##", CultureInfo.InvariantCulture)
                                                                       + "|" + at.z.ToString("0.##", CultureInfo.InvariantCulture));
        }

        static bool Remembered(Player player, out Vector3 at)
        {
            at = Vector3.zero;
            string raw = player != null ? PlayerDataApi.Get(player, EntryKey) : null;
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            string[] parts = raw.Split('|');
            // A value with the wrong number of parts, or one taken in another world, is ignored.
            if (parts.Length != 4 || parts[0] != Forms.WorldKey())
            {
                return false;
            }
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return false;
            }
            at = new Vector3(x, y, z);
            // A way home that lies inside the band is refused, so nobody is sent back up into the
            // hall's height.
            return !FormRules.InHallBand(y);
        }

        // ---------------------------------------------------------------------------------------
        //  While they are inside.

        /// Keep watch while somebody is in the hall. Leaving its height closes it, the timer walks them
        /// out, and a login that woke them up in it is recovered.
        internal static void Step(Player player, float dt)
        {
            if (player == null)
            {
                return;
            }

            // With no room standing, the only job is to notice a character left up in the band and
            // recover them.
            if (_room == null)
            {
                if (FormRules.InHallBand(player.transform.position.y) &&
                    !player.IsTeleporting() && !player.IsDead() && Remembered(player, out Vector3 _))
                {
                    Recover(player);
                }
                return;
            }

            // Right after Enter, the teleport is still running and the player is below the band;
            // without this wait, the next check would close the room at once.
            if (player.IsTeleporting())
            {
                return;
            }
            // Landing below the band, for example after Leave's teleport, tears the room down.
            if (!FormRules.InHallBand(player.transform.position.y))
            {
                Close(player);
                return;
            }

            float wait = _until - Time.time;
            if (FormRules.Warn(_left, wait))
            {
                Forms.Tell(player, "lodge_fa_hall_soon", Mathf.CeilToInt(Mathf.Max(0f, wait)));
            }
            _left = wait;
            // When wait reaches zero, Leave is called once; if that teleport is refused, Leave
            // moves _until forward and Step tries again later.
            if (wait <= 0f && !_leaving)
            {
                Leave(player);
            }
        }

        /// Walk them back to where they stood. Called by the door and by the timer.
        internal static void Leave(Player player)
        {
            if (player == null || _room == null || _leaving)
            {
                return;
            }
            // The chest is put away first, so its contents are saved while it is still valid.
            FormChest.Remove();
            if (!player.TeleportTo(_entry + Vector3.up * 0.3f, _facing, false))
            {
                // A refused teleport is retried in 3 seconds; _leaving stays false so Step calls
                // Leave again.
                _until = Time.time + 3f;
                return;
            }
            _leaving = true;
            Forms.Tell(player, "lodge_fa_hall_out");
        }

        static void Close(Player player)
        {
            FormChest.Remove();
            if (_room != null)
            {
                UnityEngine.Object.Destroy(_room);
            }
            _room = null;
            _leaving = false;
            // The way home is cleared only once they are really below the band; an empty value
            // makes Remembered return false.
            if (player != null && !FormRules.InHallBand(player.transform.position.y))
            {
                PlayerDataApi.Set(player, EntryKey, "");
                FormLooks.Play("hall", player.transform.position, Vector3.up, 1f, MeginFx.Tone(Lodge.AffinityOf(player)));
            }
        }

        /// They logged in while still up in the band, which is where a disconnect while the hall stood
        /// leaves a character. There is nothing of the hall left to find afterwards, so put a floor back
        /// under them and let everything that follows treat it as one that is standing.
        static void Recover(Player player)
        {
            Vector3 from = player.transform.position;
            // A 4 by 4 metre floor, without a material, placed just below their feet so they stop
            // falling.
            GameObject floor = new GameObject("MPL_FA_HallFloor");
            floor.transform.position = from;
            Block(floor, Vector3.down * 0.15f, new Vector3(4f, 0.2f, 4f), null,
                  Mathf.Max(0, LayerMask.NameToLayer("static_solid")));
            Physics.SyncTransforms();

            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Falling speed is cleared so they come to rest on the new floor.
                body.linearVelocity = Vector3.zero;
            }

            _room = floor;
            // The deadline is one second away, so Step calls Leave almost at once.
            _until = Time.time + 1f;
            _left = 1f;
            _leaving = false;
            _facing = player.transform.rotation;
            // With no usable way home, they go to the ground height at their x and z, or to 40
            // when there is no ZoneSystem.
            if (!Remembered(player, out _entry))
            {
                float ground = ZoneSystem.instance != null
                    ? ZoneSystem.instance.GetGroundHeight(new Vector3(from.x, 0f, from.z))
                    : 40f;
                _entry = new Vector3(from.x, ground, from.z);
            }
            Plugin.Log.LogInfo("You woke inside a hollow hall, so it walks you back out.");
        }

        /// Before a logout point is saved, put them back where they came from so the saved position is
        /// not up in the hall.
        internal static void BeforeLogout()
        {
            Player player = Player.m_localPlayer;
            // Nothing to do when they are neither inside nor up in the band.
            if (player == null || (!Inside && !FormRules.InHallBand(player.transform.position.y)))
            {
                return;
            }
            // A standing room uses _entry; otherwise the saved value must be read and valid.
            Vector3 home = _room != null ? _entry : Vector3.zero;
            if (_room == null && !Remembered(player, out home))
            {
                return;
            }
            FormChest.Remove();
            // The position is set directly rather than through TeleportTo, because the profile is
            // saved straight after this prefix returns.
            player.transform.position = home + Vector3.up * 0.3f;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                // The body is moved as well, so physics does not put back the old position.
                body.position = player.transform.position;
                body.linearVelocity = Vector3.zero;
            }
        }

        /// Drop the hall, as for a fresh world.
        internal static void Forget()
        {
            // Neither the chest nor the saved way home is touched here.
            if (_room != null)
            {
                UnityEngine.Object.Destroy(_room);
            }
            _room = null;
            _leaving = false;
        }
    }

    /// The door back out of the hall; it is taken down with the room.

    internal sealed class HallDoor : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
        {
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") +
                   TextApi.T("lodge_fa_hall_leave");
        }

        public string GetHoverName()
        {
            return TextApi.T("lodge_fa_hall_door");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses are ignored, and only the local player can use the door.
            if (hold || user == null || user != Player.m_localPlayer)
            {
                return false;
            }
            HollowHall.Leave(Player.m_localPlayer);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
