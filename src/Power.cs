using MidgardPlus.Api;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The small rules that every shape leans on, kept together so the
    // shapes themselves read as what they do.
    internal static class Blows
    {
        // Everything a shot can be blocked by.
        internal static int Solid
        {
            get
            {
                // LayerMask.GetMask is looked up once and kept; -1 marks it not yet built, since
                // no real set of these layers gives an all-ones mask.
                if (_solid == -1)
                {
                    _solid = LayerMask.GetMask("Default", "static_solid", "Default_small",
                                               "piece", "terrain", "vehicle");
                }
                return _solid;
            }
        }

        // Hits a cast put on the world. This is what keeps a Megin bolt from
        // waking every piece Magic XP is watching the way the same damage
        // dealt with a stick would.
        internal static bool Tagged(HitData hit)
        {
            // Only the skill the hit carries is compared, so any hit with the Megin skill counts,
            // whoever dealt it.
            return hit != null && PvpMaths.SameTag((int)hit.m_skill, (int)Lodge.MeginSkill);
        }

        /// <summary>
        /// One shared scratch list for Lane and InRange; each clears it before and after, so
        /// neither may call the other while it is filled.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        private static int _solid = -1;

        // An element the catalogue does not know falls back to blunt.
        internal static HitData.DamageType ElementOf(string element)
        {
            // The element name goes through the catalogue's type string, matched without regard to
            // case, so a catalogue type of "fire" parses as Fire.
            ElementInfo info = Catalog.Element(element);
            HitData.DamageType element_type;
            if (info != null
                && System.Enum.TryParse(info.type, true, out element_type))
                return element_type;
            return HitData.DamageType.Blunt;
        }

        // The bite, in the element the spell declared. HitData carries one
        // entry per element.
        internal static HitData.DamageTypes Bite(
            HitData.DamageType element, float amount)
        {
            HitData.DamageTypes d = new HitData.DamageTypes();
            switch (element)
            {
                case HitData.DamageType.Fire: d.m_fire = amount; break;
                case HitData.DamageType.Frost: d.m_frost = amount; break;
                case HitData.DamageType.Lightning: d.m_lightning = amount; break;
                case HitData.DamageType.Poison: d.m_poison = amount; break;
                case HitData.DamageType.Spirit: d.m_spirit = amount; break;
                case HitData.DamageType.Slash: d.m_slash = amount; break;
                case HitData.DamageType.Pierce: d.m_pierce = amount; break;
                // Anything outside the seven listed, including a type that parsed but has no case
                // here, lands as blunt.
                default: d.m_blunt = amount; break;
            }
            return d;
        }

        internal static bool Strike(Player me, Character target, float damage,
                                    HitData.DamageType element, float push,
                                    float stagger, Vector3 dir,
                                    bool hitPlayers)
        {
            // A skill of None means the Megin skill was never registered; a hit made without it
            // would not be told apart by Tagged.
            if (me == null || target == null || target == me || target.IsDead()
                || Lodge.MeginSkill == Skills.SkillType.None)
                return false;

            if (!PowerApi.CanHit(me, target, hitPlayers)) return false;

            HitData hit = new HitData();
            hit.m_damage = Bite(
                element, Mathf.Max(0f, damage) * me.GetRandomSkillFactor(Lodge.MeginSkill));
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = stagger;
            hit.m_skill = Lodge.MeginSkill;
            // No skill is raised by the hit itself; experience is paid by the cast instead.
            hit.m_skillRaiseAmount = 0f;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = target.GetCenterPoint();
            // A near-zero direction would give a NaN when normalised, so the caster's facing
            // stands in.
            hit.m_dir = dir.sqrMagnitude > 0.001f
                ? dir.normalized
                : me.transform.forward;
            hit.SetAttacker(me);
            target.Damage(hit);
            return true;
        }

        // Everyone between two points. Measuring to the segment rather than
        // the point keeps a lane the length it was drawn and lets it run
        // through a crowd, which is what the eye sees it do.
        internal static int Lane(Player me, Vector3 from, Vector3 to,
                                 float wide, float damage,
                                 HitData.DamageType element, float push,
                                 float stagger,
                                 bool hitPlayers)
        {
            Vector3 leg = to - from;
            float metres = leg.magnitude;
            // A lane shorter than a centimetre takes the caster's facing as its direction, so the
            // dot product below still has a unit vector.
            Vector3 dir = metres > 0.01f ? leg / metres : me.transform.forward;
            Near.Clear();
            Character.GetCharactersInRange((from + to) * 0.5f,
                                           metres * 0.5f + wide + 1f, Near);
            int hits = 0;
            foreach (Character c in Near)
            {
                if (c == null || c == me || c.IsDead()) continue;
                float at = Mathf.Clamp(
                    Vector3.Dot(c.transform.position - from, dir), 0f, metres);
                Vector3 near = from + dir * at;
                Vector3 gap = c.transform.position - near;
                // Height is dropped so a tall or short body at the lane's side is judged by its
                // footprint alone.
                gap.y = 0f;
                // The body's own radius widens the lane for it, so a large creature at the edge is
                // still caught.
                if (gap.magnitude > wide + c.GetRadius()) continue;
                if (Strike(me, c, damage, element, push, stagger, dir, hitPlayers))
                    hits++;
            }
            Near.Clear();
            return hits;
        }

        // Everyone a charm can reach around a point, the caster left out.
        internal static void InRange(Player me, Vector3 at, float radius,
                                     bool hitPlayers,
                                     List<Character> into)
        {
            into.Clear();
            Near.Clear();
            Character.GetCharactersInRange(at, radius, Near);
            foreach (Character c in Near)
            {
                if (c == null || c == me || c.IsDead()) continue;
                if (!PowerApi.CanHit(me, c, hitPlayers)) continue;
                into.Add(c);
            }
            Near.Clear();
        }

        // The nearest thing within `range`, measured from the eye. The
        // radius widens with distance so that a body at range forty still
        // counts as a body at range ten, the way the foes aimed at.
        internal static Character Aimed(Player me, float range, bool hitPlayers)
        {
            Vector3 eye = me.GetEyePoint();
            Vector3 look = me.GetLookDir();
            Character best = null;
            float best_score = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c.IsDead()) continue;
                Vector3 to = BodyPoint(c, eye, look) - eye;
                float far = to.magnitude;
                // Anything closer than half a metre is skipped; at that distance the angle to it
                // is unreliable.
                if (far > range || far < 0.5f) continue;
                float angle = Vector3.Angle(look, to);
                float side = Mathf.Sin(
                    Mathf.Min(angle, 89f) * Mathf.Deg2Rad) * far;
                // Within 14 degrees everything counts; beyond it a body stays only if the ray
                // passes within its radius plus a metre. At 40 m and 20 degrees the ray misses by
                // about 13.7 m, so only a very large body stays.
                if (angle > 14f && side > c.GetRadius() + 1f) continue;
                // Past 60 degrees nothing is taken, whatever its size.
                if (angle > 60f) continue;
                if (!PowerApi.CanHit(me, c, hitPlayers)) continue;
                if (Hidden(eye, to, far)) continue;
                // Angle weighs most; distance breaks near-ties at a tenth of a degree per metre,
                // so 5 degrees at 10 m scores 6 and 3 degrees at 40 m scores 7.
                float score = angle + far * 0.1f;
                if (score < best_score) { best_score = score; best = c; }
            }
            return best;
        }

        // Something solid between the eye and the body means the body is
        // not being looked at. Without this an aimed bolt lands through a
        // wall when the wall is thin enough.
        private static bool Hidden(Vector3 eye, Vector3 to, float far)
        {
            // Under 1.5 m there is no room for a wall to stand between.
            if (far < 1.5f) return false;
            // Vehicles are left out of the sight check, so a body seen over a cart's side is still
            // aimed at.
            int mask = Solid & ~LayerMask.GetMask("vehicle");
            // The ray stops 0.6 m short of the body so its own collider or what it stands against
            // is not taken for a wall.
            return Physics.Raycast(eye, to / far, far - 0.6f, mask,
                                   QueryTriggerInteraction.Ignore);
        }

        // Where up the body the aim ray meets its height. The height is
        // where the ray crosses the body's own collider; without a usable
        // collider or with a look straight down it stays at the chest.
        internal static Vector3 BodyPoint(Character who, Vector3 eye, Vector3 look)
        {
            Vector3 chest = who.GetCenterPoint();
            Collider body = who.GetCollider();
            if (body == null || !body.enabled) return chest;
            Bounds box = body.bounds;
            float across = new Vector2(look.x, look.z).magnitude;
            float to = new Vector2(chest.x - eye.x, chest.z - eye.z).magnitude;
            // A look nearly straight up or down has no sideways part to divide by, and broken
            // bounds give no height to clamp to.
            if (across < 0.05f || float.IsNaN(box.min.y)
                || float.IsNaN(box.max.y) || box.max.y <= box.min.y)
                return chest;
            // The ray's height where it has travelled the flat distance to the chest: eye 2 m,
            // look down 0.2 against 0.98 across, chest 10 m off gives about -0.04 m, then clamped
            // into the collider.
            float height = eye.y + look.y / across * to;
            chest.y = Mathf.Clamp(height, box.min.y, box.max.y);
            return chest;
        }

        // Where a ray from the eye meets whatever it is pointed at, settled
        // to the ground under it.
        internal static Vector3 AimPoint(Player me, float range)
        {
            Vector3 eye = me.GetEyePoint();
            Vector3 dir = me.GetLookDir();
            Vector3 at = eye + dir * range;
            RaycastHit hit;
            if (Physics.Raycast(eye, dir, out hit, range, Solid,
                                QueryTriggerInteraction.Ignore))
                at = hit.point;
            return Floor(at);
        }

        // A point's height settled to the ground under it.
        internal static Vector3 Floor(Vector3 at)
        {
            RaycastHit drop;
            // The downward ray starts 1.5 m up so a point just under a surface lip still finds it.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out drop,
                                40f, Solid, QueryTriggerInteraction.Ignore))
                at.y = drop.point.y;
            else if (ZoneSystem.instance != null)
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        // The run, stopped short of a wall by a sphere cast along it.
        internal static Vector3 Dash(Player me, float metres)
        {
            Vector3 dir = me.GetLookDir();
            // Levelling the look keeps a dash along the ground even when aiming up or down.
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.001f
                ? dir.normalized
                : me.transform.forward;
            Vector3 at = me.transform.position;
            float reach = Mathf.Max(0f, metres);

            RaycastHit wall;
            if (Physics.SphereCast(at + Vector3.up, 0.35f, dir, out wall, reach,
                                   Solid, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0f, wall.distance - 0.35f);

            Vector3 to = at + dir * reach;
            RaycastHit drop;
            if (Physics.Raycast(to + Vector3.up * 1.5f, Vector3.down, out drop,
                                6f, Solid, QueryTriggerInteraction.Ignore))
                to.y = Mathf.Max(drop.point.y, to.y - 6f);

            // Move the body with the rigidbody as well.
            Rigidbody body = me.GetComponent<Rigidbody>();
            me.transform.position = to;
            me.transform.rotation = Quaternion.LookRotation(dir);
            if (body != null)
            {
                body.position = to;
                // A small forward velocity is left after the jump rather than a dead stop.
                body.linearVelocity = dir * 3f;
            }
            return to;
        }
    }

    // One cast in the air. Cost is settled when the cast is made.
    internal sealed class Live
    {
        internal int Slot;
        internal PowerDef Def;
        internal ShapeInfo Shape;
        internal Built Built;
        internal Affinity Own;
        internal Character Target;
        internal Vector3 Point;        // where a Line ends, where Strike lands
        internal bool HitPlayers;
        internal bool Single;
        internal float Cost;
        internal int Runes;            // runes burned on this cast, if any
        /// <summary>
        /// Owed is experience held back while the shot has yet to land.
        /// </summary>
        internal float Owed;           // part of the megin paid up front
        internal float OwedUntil;      // and how long the shot may have to land
        internal int Struck;           // how many bodies that cast dealt a blow to
        internal ShapeInfo Sworn;      // the catalogue entry worn at the loose
        internal int Tier;             // the band of the caster's level, at the loose
        internal bool Master;          // their stone in this slot, at the loose
        internal float Size = 1f;      // how large a band's wear makes a Body
        internal global::HitData.DamageType Element =
            global::HitData.DamageType.Blunt;  // what a Line or Strike deals
        internal string Trigger = "key";
        internal string Charged = "";      // a charged end that was paid to reach this loose
        internal bool Echoed;          // the echo of an Echoed cast loosed already
        internal bool Impacted;        // a Strike cast's fall has landed, once
        internal bool Loosed;          // the loose held, for a chant that held the key up
        internal bool UseSent;         // the loose's own tell, kept when the land follows
    }
}
