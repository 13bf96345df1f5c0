using System;
using System.Collections.Generic;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>What a forming power strikes with, and the lane it strikes along.</summary>
    internal static class Blows
    {
        /// <summary>The layers a power treats as solid: ground, rock, building pieces and vehicles.</summary>
        internal static int Solid
        {
            get
            {
                // The mask is looked up on first use and kept; -1 marks "not yet looked up".
                if (_solid == -1)
                    _solid = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _solid;
            }
        }

        private static int _solid = -1;

        /// <summary>Scratch list for the characters found around a point.</summary>
        private static readonly List<Character> Near = new List<Character>();

        /// <summary>Whether a hit was dealt by a power: its skill carries the Lodge's tag.</summary>
        internal static bool Tagged(HitData hit) =>
            hit != null && PvpMaths.SameTag((int)hit.m_skill, (int)Lodge.MeginSkill);

        /// <summary>A seat's bent, served out: the vanilla kind it lands as.</summary>
        internal static HitData.DamageType ElementOf(string element)
        {
            // An element missing from the catalogue, or whose type does not parse as a vanilla
            // damage kind, lands as blunt. Parsing ignores case.
            var info = Catalog.Element(element);
            return info != null && Enum.TryParse(info.type, true, out HitData.DamageType vanilla)
                ? vanilla : HitData.DamageType.Blunt;
        }

        /// <summary>
        /// Puts the whole amount into one damage kind. Any kind not listed below, such as chop,
        /// lands as blunt.
        /// </summary>
        internal static HitData.DamageTypes Bite(HitData.DamageType element, float amount)
        {
            var types = new HitData.DamageTypes();
            switch (element)
            {
                case HitData.DamageType.Fire: types.m_fire = amount; break;
                case HitData.DamageType.Frost: types.m_frost = amount; break;
                case HitData.DamageType.Lightning: types.m_lightning = amount; break;
                case HitData.DamageType.Poison: types.m_poison = amount; break;
                case HitData.DamageType.Spirit: types.m_spirit = amount; break;
                case HitData.DamageType.Slash: types.m_slash = amount; break;
                case HitData.DamageType.Pierce: types.m_pierce = amount; break;
                default: types.m_blunt = amount; break;
            }
            return types;
        }

        /// <summary>Books one strike and reports whether it landed. Refuses the caster, the dead,
        /// and anyone the pact with players forbids.</summary>
        internal static bool Strike(Player me, Character target, float damage,
            HitData.DamageType element, float push, float stagger, Vector3 dir, bool hitPlayers)
        {
            // With no Lodge skill registered there is no tag to put on the hit, so nothing is
            // struck.
            if (me == null || target == null || target == me || target.IsDead()
                || Lodge.MeginSkill == Skills.SkillType.None)
                return false;
            if (!PowerApi.CanHit(me, target, hitPlayers)) return false;

            var hit = new HitData();
            // Negative damage counts as zero before the caster's random skill factor scales it.
            hit.m_damage = Bite(element, Mathf.Max(0f, damage) * me.GetRandomSkillFactor(Lodge.MeginSkill));
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = stagger;
            hit.m_skill = Lodge.MeginSkill;
            hit.m_skillRaiseAmount = 0f;   // a power's strike raises no skill
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = target.GetCenterPoint();
            // A zero or near-zero direction falls back to the way the caster faces.
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : me.transform.forward;
            hit.SetAttacker(me);
            target.Damage(hit);
            return true;
        }

        /// <summary>Every soul standing within a ribbon's width of the ribbon, once each.</summary>
        internal static int Lane(Player me, Vector3 from, Vector3 to, float wide,
            float damage, HitData.DamageType element, float push, float stagger, bool hitPlayers)
        {
            var path = to - from;
            var span = path.magnitude;
            var forward = span > 0.01f ? path / span : me.transform.forward;
            Near.Clear();
            // The search sphere sits mid-lane and reaches half the length, plus the width, plus a
            // metre, so it holds every body the ribbon can touch. A 10 m lane 2 m wide searches 8
            // m around its middle.
            Character.GetCharactersInRange((from + to) * 0.5f, span * 0.5f + wide + 1f, Near);
            var struck = 0;
            foreach (var beast in Near)
            {
                if (beast == null || beast == me || beast.IsDead()) continue;
                // The foot point is clamped to the segment, so bodies behind the start or past the
                // end measure to the ends, giving the ribbon rounded caps.
                var along = Mathf.Clamp(Vector3.Dot(beast.transform.position - from, forward), 0f, span);
                var nearest = from + forward * along;
                var flat = beast.transform.position - nearest;
                // Height is dropped: only the flat distance counts, so a body above or below the
                // lane within its width is still struck.
                flat.y = 0f;
                // A body's own radius widens the ribbon for it.
                if (flat.magnitude > wide + beast.GetRadius()) continue;
                if (Strike(me, beast, damage, element, push, stagger, forward, hitPlayers)) struck++;
            }
            // Near is shared with InRange, so it is emptied here and the list keeps no characters
            // between calls.
            Near.Clear();
            return struck;
        }

        /// <summary>Every living soul around one point that the caster may hit.</summary>
        internal static void InRange(Player me, Vector3 at, float radius, bool hitPlayers,
            List<Character> into)
        {
            // The caller's list is emptied first, so it holds only this call's result.
            into.Clear();
            Near.Clear();
            Character.GetCharactersInRange(at, radius, Near);
            foreach (var beast in Near)
                if (beast != null && beast != me && !beast.IsDead()
                    && PowerApi.CanHit(me, beast, hitPlayers))
                    into.Add(beast);
            Near.Clear();
        }

        /// <summary>The soul the caster is looking at, weighing how far off the eye line it sits
        /// against how far away it is.</summary>
        internal static Character Aimed(Player me, float range, bool hitPlayers)
        {
            var eye = me.GetEyePoint();
            var heading = me.GetLookDir();
            Character best = null;
            var standing = float.MaxValue;
            foreach (var beast in Character.GetAllCharacters())
            {
                if (beast == null || beast == me || beast.IsDead()) continue;
                var to = BodyPoint(beast, eye, heading) - eye;
                var far = to.magnitude;
                // Bodies nearer than half a metre are skipped, since the angle to them means
                // little.
                if (far > range || far < 0.5f) continue;
                var off = Vector3.Angle(heading, to);
                // This is the body's distance off the eye line. At 20 m and 10 degrees off, it
                // comes to about 3.5 m.
                var aside = Mathf.Sin(Mathf.Min(off, 89f) * Mathf.Deg2Rad) * far;
                // Within 14 degrees a body always passes. Beyond that it passes only if it sits
                // within its radius plus a metre of the line.
                if (off > 14f && aside > beast.GetRadius() + 1f) continue;
                if (off > 60f) continue;
                if (!PowerApi.CanHit(me, beast, hitPlayers)) continue;
                if (Hidden(eye, to, far)) continue;   // no aiming through walls
                // Each degree off counts as much as 10 m of distance. 5 degrees at 20 m scores 7,
                // and 2 degrees at 40 m scores 6, so the second wins.
                var score = off + far * 0.1f;
                // On an equal score the body met first is kept.
                if (score >= standing) continue;
                standing = score;
                best = beast;
            }
            return best;
        }

        /// <summary>Whether anything solid stands between the eye and a body.</summary>
        private static bool Hidden(Vector3 eye, Vector3 to, float far)
        {
            // Under 1.5 m nothing is tested for walls.
            if (far < 1.5f) return false;
            // The ray stops 0.6 m short of the body, so whatever it stands in or against does not
            // hide it. Vehicles do not block the view here.
            return Physics.Raycast(eye, to / far, far - 0.6f, Solid & ~LayerMask.GetMask("vehicle"),
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>The level where a soul is met, its own point clamped to the height its doll
        /// actually stands at, kept whole when the ask is too flat to trust.</summary>
        internal static Vector3 BodyPoint(Character who, Vector3 eye, Vector3 look)
        {
            var point = who.GetCenterPoint();
            var col = who.GetCollider();
            if (col == null || !col.enabled) return point;
            var box = col.bounds;
            // The flat length of the look direction divides the vertical slope. Looking nearly
            // straight up or down makes it tiny, so that case keeps the centre.
            var span = new Vector2(look.x, look.z).magnitude;
            var flat = new Vector2(point.x - eye.x, point.z - eye.z).magnitude;
            if (span < 0.05f || float.IsNaN(box.min.y) || float.IsNaN(box.max.y) || box.max.y <= box.min.y)
                return point;
            // This is the height of the gaze line at the body's flat distance. With a slope of
            // -0.2 and 10 m away, that is 2 m below the eye.
            var at = eye.y + look.y / span * flat;
            // The height is kept within the collider's bounds, so the point stays on the body.
            point.y = Mathf.Clamp(at, box.min.y, box.max.y);
            return point;
        }

        /// <summary>Where a point cast should fall: on whatever solid the stare meets, else out ahead.</summary>
        internal static Vector3 AimPoint(Player me, float range)
        {
            var eye = me.GetEyePoint();
            var heading = me.GetLookDir();
            // With nothing solid in the way the point falls at full range ahead.
            var point = eye + heading * range;
            if (Physics.Raycast(eye, heading, out var hit, range, Solid, QueryTriggerInteraction.Ignore))
                point = hit.point;
            return Floor(point);
        }

        /// <summary>Where a shot lands: the first living doll the bolt meets that may be hit,
        /// else the first solid, set down on the floor.</summary>
        internal static Vector3 ShotPoint(Player me, float range, bool hitPlayers)
        {
            var eye = me.GetEyePoint();
            var heading = me.GetLookDir();
            var ray = new Ray(eye, heading);
            // Reach is at least a metre, even for a zero or negative range.
            var reach = Mathf.Max(1f, range);
            var end = eye + heading * reach;
            if (Physics.Raycast(ray, out var hit, reach, Solid, QueryTriggerInteraction.Ignore))
            {
                // A solid hit shortens the reach, so no body behind a wall can take the shot.
                reach = hit.distance;
                end = hit.point;
            }
            var struck = false;
            foreach (var beast in Character.GetAllCharacters())
            {
                if (beast == null || beast == me || beast.IsDead()) continue;
                if (!PowerApi.CanHit(me, beast, hitPlayers)) continue;   // a guarded soul breaks no ray
                var col = beast.GetCollider();
                // Each body hit shortens the reach, so the body that ends the loop is the nearest
                // along the ray, whatever the order.
                if (col == null || !col.enabled || !col.Raycast(ray, out var to, reach)) continue;
                reach = to.distance;
                end = to.point;
                struck = true;
            }
            return struck ? end : Floor(end);   // a living doll needs no pass down to a floor
        }

        /// <summary>Where a point cast should fall: set down on whatever floor it is over, kept level.</summary>
        internal static Vector3 Floor(Vector3 at)
        {
            // The ray starts 1.5 m up, so a point just under a surface still finds it, and
            // searches 40 m down. Without a hit, the terrain height is used.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 40f,
                Solid, QueryTriggerInteraction.Ignore))
                at.y = hit.point.y;
            else if (ZoneSystem.instance != null)
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        /// <summary>A step the keeper is aiming: up to the metres, stopped by a wall, set down
        /// upon the solid it reaches, and the body moved there.</summary>
        internal static Vector3 Dash(Player me, float metres)
        {
            var heading = me.GetLookDir();
            heading.y = 0f;
            // Looking straight up or down leaves no flat heading, so the body's facing is used.
            heading = heading.sqrMagnitude > 0.001f ? heading.normalized : me.transform.forward;
            var from = me.transform.position;
            var reach = Mathf.Max(0f, metres);
            // The sweep runs a metre up with a 0.35 m sphere. A wall stops the step a further 0.35
            // m short.
            if (Physics.SphereCast(from + Vector3.up * 1f, 0.35f, heading, out var wall, reach,
                Solid, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0f, wall.distance - 0.35f);
            var to = from + heading * reach;
            // The ray finds ground from 1.5 m above to 4.5 m below the end point. Without ground,
            // the height is kept.
            if (Physics.Raycast(to + Vector3.up * 1.5f, Vector3.down, out var ground, 6f,
                Solid, QueryTriggerInteraction.Ignore))
                to.y = Mathf.Max(ground.point.y, to.y - 6f);
            var body = me.GetComponent<Rigidbody>();
            // The transform and the rigidbody are both moved, so physics does not pull the body
            // back, and a 3 m/s drift carries on forward.
            me.transform.position = to;
            me.transform.rotation = Quaternion.LookRotation(heading);
            if (body != null)
            {
                body.position = to;
                body.linearVelocity = heading * 3f;
            }
            return to;
        }
    }

    /// <summary>A power in the air: shape, pact, aim, and what it costs, worked out before it lands.</summary>
    internal sealed class Live
    {
        internal int Slot;
        internal PowerDef Def;
        internal ShapeInfo Shape;
        internal Built Built;
        internal Affinity Own;
        internal HitData.DamageType Element = HitData.DamageType.Blunt;
        internal Character Target;
        internal Vector3 Point;
        internal bool HitPlayers;
        internal bool Single;
        internal float Cost;
        internal int Runes;
        internal float Owed;       // megin still owed, paid on a landed strike
        internal float OwedUntil;  // ... until this moment
        internal int Struck;       // souls the working actually landed on
        internal ShapeInfo Sworn;  // the shape sworn on the seat
        internal int Tier;         // the caster's standing when this working was let go
        internal bool Master;      // whether this seat's tests are met as of now
        internal float Size = 1f;  // the tier's size factor

        // The cue the working is let go by
        internal string Trigger = "key";

        internal string Charged = "";

        internal bool Echoed;

        internal bool Impacted;

        // Set once the working has been cast
        internal bool Loosed;

        internal bool UseSent;
    }
}
