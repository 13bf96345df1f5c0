/*
 * Runs the lodge's shaped powers by their shape kind. Knows says whether a shape is handled here
 * or by one of the families (Signatures, Arts, Forms, FormsB). Ready checks what must hold before
 * the stone is spent, and it can write live.Target and live.Point. Run then dispatches to one
 * runner per kind, and Hold, Zone, Sky and Made read the target or point that Ready left, so Ready
 * must come first. Runners build their cast from Spec, run repeats and lasting effects as
 * coroutines through MidgardApi.Run, wrap each later cast in HitWatch.Enter/Leave, and stop once
 * Alive fails; Found, Told and Problem are static state shared by all calls.
 */
using System.Collections;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>Which shapes the lodge knows, what each needs before the stone is spent, and how each is run.</summary>
    internal static class Shapes
    {
        /// <summary>
        /// Seconds between a power and its twin repeat, used by Shot, Burst and Shove when
        /// built.Twin is set.
        /// </summary>
        private const float TwinGap = 0.3f;
        /// <summary>
        /// Seconds between successive sky bolts in Rain, also counted into the flight window Sky
        /// opens.
        /// </summary>
        private const float ShaftGap = 0.12f;
        private const float ShaftBlast = 0.3f;
        /// <summary>
        /// Passed to PvpMaths.PullMetres together with the pull amount and the current distance to
        /// the target.
        /// </summary>
        private const float PullKeep = 2f;
        /// <summary>
        /// Hush always lasts this long, whatever built.Time says.
        /// </summary>
        private const float HushSeconds = 0.5f;

        /// <summary>
        /// A null shape is unknown. For kinds named in the switch only the listed ids are known,
        /// and an unlisted id there returns false without asking the families. Shot, sky and burst
        /// accept any id.
        /// </summary>
        internal static bool Knows(ShapeInfo shape)
        {
            if (shape == null)
            {
                return false;
            }
            switch (shape.kind)
            {
                case "shot":
                case "sky":
                case "burst":
                    return true;
                case "area":
                    // Only snare gets special handling later (Trap snares with it); mist runs as a
                    // plain trap.
                    return shape.id == "snare" || shape.id == "mist";
                case "self":
                    return shape.id == "ironhide" || shape.id == "mend" || shape.id == "coat" ||
                           shape.id == "skin" || shape.id == "bulwark" || shape.id == "foresight" ||
                           shape.id == "echo";
                case "next":
                    return shape.id == "strike" || shape.id == "brand";
                case "move":
                    return shape.id == "rush" || shape.id == "slip";
                case "hold":
                    return shape.id == "pull" || shape.id == "fetter" || shape.id == "mark" || shape.id == "hush" || shape.id == "thread";
                case "made":
                    return shape.id == "blades" || shape.id == "stake";
                case "ultimate":
                    return shape.id == "hendr";
                default:
                    // Every other kind is handed on to its own family: signature powers, Megin
                    // arts, forms and Forms-1b.
                    return Signatures.Knows(shape) || Arts.Knows(shape) || Forms.Knows(shape) || FormsB.Knows(shape);
            }
        }

        /// <summary>What has to be true before the stone is read. "" spends it; anything else says what was missing.</summary>
        internal static string Ready(Player player, Live live)
        {
            Built built = live.Built;
            // Cases that break fall to the final return of "", which spends the stone; every
            // refusal is a localisation key. Ready is not read-only: the hold branch may store a
            // fresh target and the made, area and sky branches always set live.Point.
            switch (live.Shape.kind)
            {
                case "move":
                    if (player.IsAttached() || player.IsSwimming() || player.IsEncumbered())
                    {
                        return "lodge_cast_cannot_move";
                    }
                    break;
                case "hold":
                    // The existing target is kept only while it is alive and hittable; otherwise a
                    // new one is aimed within built.Range and stored on live, so Hold later acts
                    // on the same character.
                    if (live.Target == null || live.Target.IsDead() || !PowerApi.CanHit(player, live.Target, live.HitPlayers))
                    {
                        live.Target = Blows.Aimed(player, built.Range, live.HitPlayers);
                    }
                    if (live.Target == null)
                    {
                        return "lodge_cast_no_target";
                    }
                    // For a single-target oath, a slot already bound by HitWatch to some other
                    // character refuses the cast; an unbound slot lets any target through.
                    if (live.Single)
                    {
                        Character bound = HitWatch.BoundTo(live.Slot);
                        if (bound != null && bound != live.Target)
                        {
                            return "lodge_cast_oath_single";
                        }
                    }
                    if (live.Target.IsBoss())
                    {
                        // Bosses are refused for every hold, and pull reports its own key.
                        return live.Shape.id == "pull" ? "lodge_cast_too_heavy" : "lodge_cast_boss";
                    }
                    // Thread trades places with the target, so like the move kind it is refused
                    // while attached or swimming.
                    if (live.Shape.id == "thread" && (player.IsAttached() || player.IsSwimming()))
                    {
                        return "lodge_cast_cannot_move";
                    }
                    break;
                case "made":
                case "area":
                case "sky":
                    // Self-aimed placements go at the caster's feet. Otherwise a live target's
                    // position wins over the crosshair point within built.Range.
                    if (live.Shape.aim == "self")
                    {
                        live.Point = player.transform.position;
                    }
                    else
                    {
                        live.Point = live.Target != null && !live.Target.IsDead() ? live.Target.transform.position : Blows.AimPoint(player, built.Range);
                        // Sky bolts skip the ward check; made and area placements whose point
                        // fails PrivateArea.CheckAccess are refused.
                        if (live.Shape.kind != "sky" && !PrivateArea.CheckAccess(live.Point, 0f, false, true))
                        {
                            return "lodge_cast_ward";
                        }
                    }
                    break;
                case "self":
                    // Echo needs something to repeat, reported by Echo.Has.
                    if (live.Shape.id == "echo" && !Echo.Has)
                    {
                        return "lodge_cast_no_echo";
                    }
                    break;
                case "shot":
                case "burst":
                case "next":
                    // These need nothing more, and must not fall to the families' default below.
                    break;
                case "ultimate":
                    return Ultimate.Ready(player, live);
                case Signatures.Kind: return Signatures.Ready(player, live);
                case Arts.Kind: return Arts.Ready(player, live);
                case FormRules.Kind: return Forms.Ready(player, live);
                // A null answer from FormsB is turned into "", so it spends the stone like an
                // empty answer.
                default: return FormsB.Ready(player, live) ?? "";
            }
            return "";
        }

        /// <summary>
        /// Mirrors Ready's dispatch. Burst splits by id: shove runs the wedge, every other burst
        /// the pulse. The result says whether the power took effect.
        /// </summary>
        internal static bool Run(Player player, Live live)
        {
            switch (live.Shape.kind)
            {
                case "shot": return Shot(player, live);
                case "sky": return Sky(player, live);
                case "burst": return live.Shape.id == "shove" ? Shove(player, live) : Burst(player, live);
                case "area": return Zone(player, live);
                case "self": return Self(player, live);
                case "next": return Next(player, live);
                case "move": return Move(player, live);
                case "hold": return Hold(player, live);
                case "made": return Made(player, live);
                case "ultimate": return Ultimate.Begin(player, live);
                case Signatures.Kind: return Signatures.Run(player, live);
                case Arts.Kind: return Arts.Run(player, live);
                case FormRules.Kind: return Forms.Run(player, live);
                default: return FormsB.Run(player, live);
            }
        }

        /// <summary>The cast spec built from the power, which each shape then adjusts to its own needs.</summary>
        internal static CastSpec Spec(Live live, CastKind kind, CastAim aim)
        {
            // Every runner starts from this spec. Point aims get no prefab because nothing flies,
            // and a missing Def falls back to the "megin" element for the prefab. Damage is kept
            // at or above 0, Speed at or above 1 (so the range/speed flight windows below never
            // divide by zero), and Stagger at or above 1. Count is 1 unless the runner overrides
            // it.
            Built built = live.Built;
            return new CastSpec
            {
                Id = "lodge." + live.Shape.id,
                Kind = kind,
                Aim = aim,
                Prefab = aim == CastAim.Point ? "" : PowerFx.ShotPrefab(live.Shape.id, live.Def != null ? live.Def.element : "megin", live.Element, kind),
                Element = live.Element,
                Damage = Mathf.Max(0f, built.Damage),
                Count = 1,
                Speed = Mathf.Max(1f, built.Speed),
                Range = built.Range,
                Radius = built.Radius,
                Scale = live.Size,
                Push = built.Push,
                Stagger = Mathf.Max(1f, built.Stagger),
                Skill = Lodge.MeginSkill,
                HitPlayers = live.HitPlayers,
                Seeking = built.Seeking
            };
        }

        // --- throws: aim once, launch here ------------------------------------------------

        private static bool Fired(Live live, CastResult result)
        {
            // A null result is logged as "no answer". Only the open-menu problem writes Problem;
            // other failures leave it as it was.
            if (result != null && result.Fired)
            {
                return true;
            }
            string problem = result == null ? "no answer" : result.Problem ?? "";
            if (problem == "a menu is open")
            {
                Problem = "lodge_cast_fail_menu";
            }
            // Told is keyed on id and problem, so each pair is warned about only once while it
            // stays in the set.
            if (Told.Add(live.Shape.id + "|" + problem))
            {
                Plugin.Log.LogWarning("The power " + live.Shape.id + " did not fire: " + problem);
            }
            return false;
        }

        /// <summary>On a parry the shot is aimed at the creature that was parried; otherwise it flies along the crosshair.</summary>
        private static bool Shot(Player player, Live live)
        {
            Built built = live.Built;
            // Pinned only when the power was triggered by a parry and the parried creature still
            // lives; then the spec aims at it and the target is passed, otherwise the target is
            // null.
            bool pinned = live.Trigger == "parry" && live.Target != null && !live.Target.IsDead();
            CastSpec spec = Spec(live, CastKind.Bolt, pinned ? CastAim.Target : CastAim.Aim);
            spec.Count = Mathf.Max(1, built.Count);
            spec.Spread = built.Spread;
            Character target = pinned ? live.Target : null;
            if (!Fired(live, PowerApi.Cast(player, spec, target, Vector3.zero)))
            {
                return false;
            }
            // Keeps the hit window open for the flight time plus 1.5 s; for example range 30 at
            // speed 20 gives 3 s.
            HitWatch.Flying(live, built.Range / spec.Speed + 1.5f);
            if (built.Twin)
            {
                // The twin re-casts the same spec and target after TwinGap.
                MidgardApi.Run(Again(player, live, spec, target, Vector3.zero, TwinGap));
            }
            return true;
        }

        /// <summary>Bolts from above, each at a spot scattered around the aim point, one after another.</summary>
        private static bool Sky(Player player, Live live)
        {
            Built built = live.Built;
            CastSpec spec = Spec(live, CastKind.Bolt, CastAim.Sky);
            // Each bolt's radius is 30% of the power's, at least 1; radius 10 gives 3 m bolts.
            spec.Radius = Mathf.Max(1f, built.Radius * 0.3f);
            // Bolts drop from spec.Height, so range is set 8 m past it to reach the ground.
            spec.Range = spec.Height + 8f;
            // Twin doubles the bolts: Count 3 with Twin gives 6, the first fired here and five
            // more by Rain.
            int count = Mathf.Max(1, built.Count) * (built.Twin ? 2 : 1);
            if (!Fired(live, PowerApi.Cast(player, spec, null, Scatter(live.Point, built.Radius))))
            {
                return false;
            }
            // The window covers every gap plus one fall plus 1.5 s; with 6 bolts, height 20 and
            // speed 40 that is 0.72 + 0.5 + 1.5 = 2.72 s.
            HitWatch.Flying(live, count * ShaftGap + spec.Height / spec.Speed + 1.5f);
            if (count > 1)
            {
                MidgardApi.Run(Rain(player, live, spec, count - 1));
            }
            return true;
        }

        private static Vector3 Scatter(Vector3 centre, float radius)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            // The square root of the random value spreads points evenly over the disc's area
            // instead of bunching them at the centre. A negative radius gives the centre itself.
            float distance = Mathf.Max(0f, radius) * Mathf.Sqrt(Random.value);
            return centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
        }

        private static IEnumerator Rain(Player player, Live live, CastSpec spec, int shafts)
        {
            // One wait object is reused. Each bolt waits first, so the first Rain bolt lands
            // ShaftGap after the one Sky fired.
            WaitForSeconds gap = new WaitForSeconds(ShaftGap);
            for (int i = 0; i < shafts; i++)
            {
                yield return gap;
                // Checked after every wait, so the rain stops as soon as the caster dies, changes,
                // or the lodge is switched off.
                if (!Alive(player))
                {
                    yield break;
                }
                Live own = HitWatch.Enter(live);
                // Enter/Leave sit in try/finally, so an exception in Cast still closes HitWatch's
                // scope with the handle Enter returned.
                try
                {
                    PowerApi.Cast(player, spec, null, Scatter(live.Point, live.Built.Radius));
                }
                finally
                {
                    HitWatch.Leave(own);
                }
            }
        }

        /// <summary>
        /// Shared delayed repeat for Shot and Burst. It casts the given spec once after the wait,
        /// inside HitWatch's scope.
        /// </summary>
        private static IEnumerator Again(Player player, Live live, CastSpec spec, Character target, Vector3 point, float wait)
        {
            yield return new WaitForSeconds(wait);
            if (!Alive(player))
            {
                yield break;
            }
            Live own = HitWatch.Enter(live);
            try
            {
                PowerApi.Cast(player, spec, target, point);
            }
            finally
            {
                HitWatch.Leave(own);
            }
            // Only bolts fly, so only they reopen the flight window, timed like Shot's.
            if (spec.Kind == CastKind.Bolt)
            {
                HitWatch.Flying(live, live.Built.Range / spec.Speed + 1.5f);
            }
        }

        internal static bool Alive(Player player)
        {
            // True only for the local player while alive and with the lodge on; every coroutine
            // here tests it between beats.
            return player != null && player == Player.m_localPlayer && !player.IsDead() && Lodge.On;
        }

        // --- bursts: one pulse at your feet, whoever it reaches is told -------------------

        private static bool Burst(Player player, Live live)
        {
            CastSpec spec = Spec(live, CastKind.Burst, CastAim.Self);
            // The pulse's scale is FxApi.Big(0.7f, 1f) times the power's size. The look plays only
            // after the cast really fired.
            spec.Scale = FxApi.Big(0.7f, 1f) * live.Size;
            if (!Fired(live, PowerApi.Cast(player, spec, null, Vector3.zero)))
            {
                return false;
            }
            Looks.Play(live.Shape.id, live.Def.element, player.transform.position, player.transform.forward, true, live.Size);
            if (live.Built.Twin)
            {
                MidgardApi.Run(Again(player, live, spec, null, Vector3.zero, TwinGap));
            }
            return true;
        }

        /// <summary>The shouted ward: a wedge of force out in front of the caster.</summary>
        private static bool Shove(Player player, Live live)
        {
            // Shove casts nothing through PowerApi, so Fired never runs and it always reports
            // success. The look is placed one metre ahead of the body's centre.
            Looks.Play(live.Shape.id, live.Def.element, player.GetCenterPoint() + player.transform.forward, player.transform.forward, true, live.Size);
            Cone(player, live);
            if (live.Built.Twin)
            {
                MidgardApi.Run(ShoveAgain(player, live));
            }
            return true;
        }

        private static IEnumerator ShoveAgain(Player player, Live live)
        {
            // Same guard and HitWatch scope as Again, but repeats the wedge strike instead of a
            // cast.
            yield return new WaitForSeconds(TwinGap);
            if (!Alive(player))
            {
                yield break;
            }
            Live own = HitWatch.Enter(live);
            try
            {
                Cone(player, live);
            }
            finally
            {
                HitWatch.Leave(own);
            }
        }

        /// <summary>Strikes whoever stands in the wedge in front of the caster, pushing each away from the caster.</summary>
        private static void Cone(Player player, Live live)
        {
            Built built = live.Built;
            Vector3 look = player.GetLookDir();
            // The wedge is flat. A look almost straight up or down (square length at most 0.001)
            // falls back to the body's forward.
            look.y = 0f;
            look = look.sqrMagnitude > 0.001f ? look.normalized : player.transform.forward;
            List<Character> found = new List<Character>();
            InCone(player, player.transform.position, look, built.Radius, built.Spread, live.HitPlayers, found);
            foreach (Character target in found)
            {
                Vector3 away = target.transform.position - player.transform.position;
                away.y = 0f;
                // Each target is pushed from the caster toward it on the ground plane; within 0.1
                // m (square length 0.01) the look direction is used instead.
                Blows.Strike(player, target, built.Damage, live.Element, built.Push, Mathf.Max(1f, built.Stagger), away.sqrMagnitude > 0.01f ? away : look, live.HitPlayers);
            }
        }

        internal static void InCone(Player player, Vector3 from, Vector3 way, float range, float angle, bool hitPlayers, List<Character> into)
        {
            // The gather sphere is centred on the caster with the wedge's reach and padded by two
            // metres, so it covers the whole wedge at any spread before the angle filter.
            Blows.InRange(player, from, range + 2f, hitPlayers, into);
            // Spread is clamped to 10..360 degrees and halved; a spread of 90 keeps anything
            // within 45 degrees either side of the way.
            float half = Mathf.Clamp(angle, 10f, 360f) * 0.5f;
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = into.Count - 1; i >= 0; i--)
            {
                Vector3 there = into[i].transform.position - from;
                there.y = 0f;
                float distance = there.magnitude;
                // Reach is widened by each target's own radius. Within 1 m the angle test is
                // skipped, so someone pressed against the caster is hit whichever way they stand.
                if (distance > range + into[i].GetRadius() || (distance > 1f && Vector3.Angle(way, there) > half))
                {
                    into.RemoveAt(i);
                }
            }
        }

        // --- traps: one spot, a few seconds, whatever walks through --------------------

        private static bool Zone(Player player, Live live)
        {
            // The trap runs on as a coroutine; the power counts as done at once.
            MidgardApi.Run(Trap(player, live, live.Point, live.Shape.id == "snare"));
            return true;
        }

        private static IEnumerator Trap(Player player, Live live, Vector3 at, bool snares)
        {
            Built built = live.Built;
            // Duration is at least 1 s, scaled by Synergy.MadeTime; a tick of 0.1 s or less
            // becomes 1 s. With Time 6 and Tick 1.5 it pulses at 0, 1.5, 3 and 4.5 s, and 6 is not
            // below until.
            float time = Mathf.Max(1f, built.Time) * Synergy.MadeTime(player, live.Shape.family);
            float tick = built.Tick > 0.1f ? built.Tick : 1f;
            float until = Time.time + time;
            // A point burst with no push and a stagger of 1, so trap pulses hurt without knocking
            // anyone about.
            CastSpec spec = Spec(live, CastKind.Burst, CastAim.Point);
            spec.Push = 0f;
            spec.Stagger = 1f;
            Vector3 facing = player.transform.forward;
            // Players already snared by this trap, so each is snared only once.
            HashSet<Character> told = new HashSet<Character>();
            bool first = true;
            string shape = live.Shape.id;
            string element = live.Def.element;
            WaitForSeconds beat = new WaitForSeconds(tick);
            while (Time.time < until && Alive(player))
            {
                // The look is replayed each pulse, but only the first play carries the first flag
                // and the trap's whole lifetime.
                Looks.Play(shape, element, at, facing, first, live.Size, first ? time : 0f);
                first = false;
                Live own = HitWatch.Enter(live);
                try
                {
                    // Zero-damage traps skip the cast, so a damageless snare only slows.
                    if (spec.Damage > 0f)
                    {
                        PowerApi.Cast(player, spec, null, at);
                    }
                    if (snares)
                    {
                        // Found is filled and cleared with no yield in between, so traps running
                        // at once never see each other's entries.
                        Blows.InRange(player, at, built.Radius, live.HitPlayers, Found);
                        foreach (Character target in Found)
                        {
                            if (!target.IsPlayer())
                            {
                                // Creatures are snared for the tick plus 0.6 s on every pulse, so
                                // the snare overlaps the next pulse and lapses 0.6 s after they
                                // leave.
                                Statuses.Snare(target, built.Amount, tick + 0.6f);
                            }
                            else if (told.Add(target))
                            {
                                // A player is snared once, for whatever the trap has left;
                                // stepping in with 2.5 s to go gives 2.5 s.
                                Statuses.Snare(target, built.Amount, until - Time.time);
                            }
                        }
                        Found.Clear();
                    }
                }
                finally
                {
                    HitWatch.Leave(own);
                }
                yield return beat;
            }
        }

        // --- yourself: a stone laid before you ------------------------------------------

        private static bool Self(Player player, Live live)
        {
            // Each id grants its status for built.Time. Coat also adds a rider, echo hands off to
            // Echo.Run without a look, and an unknown id fails.
            Built built = live.Built;
            switch (live.Shape.id)
            {
                case "ironhide":
                    Statuses.Grant(player, Statuses.Ironhide, built.Amount, built.Time);
                    break;
                case "mend":
                    Statuses.Grant(player, Statuses.Mend, built.Amount, built.Time);
                    break;
                case "coat":
                    Riders.Add(live, built.Time, false, false, Statuses.Coat);
                    Statuses.Grant(player, Statuses.Coat, 0f, built.Time);
                    break;
                case "skin":
                    Statuses.Grant(player, Statuses.Skin, built.Amount, built.Time, 0f, live.Element);
                    break;
                case "bulwark":
                    Statuses.Grant(player, Statuses.Bulwark, 1f, built.Time, Mathf.Max(1f, built.Damage), live.Element);
                    break;
                case "foresight":
                    Statuses.Grant(player, Statuses.Foresight, 1f, built.Time);
                    break;
                case "echo":
                    return Echo.Run(player, live);
                default:
                    return false;
            }
            // The look lasts as long as the status it stands for.
            Looks.Play(live.Shape.id, live.Def.element, player.transform.position, player.transform.forward, true, live.Size, built.Time);
            return true;
        }

        // --- the next real blow, whatever the stone rides it with ------------------------

        private static bool Next(Player player, Live live)
        {
            // Both ids add an Armed rider lasting built.Time; they differ only in the fourth
            // argument to Riders.Add.
            Built built = live.Built;
            switch (live.Shape.id)
            {
                case "strike":
                    Riders.Add(live, built.Time, true, true, Statuses.Armed);
                    break;
                case "brand":
                    Riders.Add(live, built.Time, true, false, Statuses.Armed);
                    break;
                default:
                    return false;
            }
            // Armed is granted with amount 0 for the same time as the rider.
            Statuses.Grant(player, Statuses.Armed, 0f, built.Time);
            Looks.Play(live.Shape.id, live.Def.element, player.GetCenterPoint(), player.transform.forward, true, live.Size, built.Time);
            return true;
        }

        // --- you, moved ------------------------------------------------------------------

        private static bool Move(Player player, Live live)
        {
            Built built = live.Built;
            Vector3 from = player.transform.position;
            switch (live.Shape.id)
            {
                case "slip":
                {
                    // Slip only dashes; its look starts where the dash began and points along it.
                    Vector3 to = Blows.Dash(player, built.Range);
                    Looks.Play(live.Shape.id, live.Def.element, from, to - from, true, live.Size);
                    return true;
                }
                case "rush":
                {
                    Vector3 to = Blows.Dash(player, built.Range);
                    // Rush also strikes along the lane it crossed, at least 1 m wide, and its look
                    // plays where it ended.
                    Blows.Lane(player, from, to, Mathf.Max(1f, built.Radius), built.Damage, live.Element, built.Push, Mathf.Max(1f, built.Stagger), live.HitPlayers);
                    Looks.Play(live.Shape.id, live.Def.element, to, to - from, true, live.Size);
                    return true;
                }
                default:
                    return false;
            }
        }

        // --- following the body, or taking places with it ---------------------------------

        private static bool Hold(Player player, Live live)
        {
            // Target was chosen or confirmed by Ready.
            Character target = live.Target;
            if (target == null)
            {
                return false;
            }
            Built built = live.Built;
            // Points from the target to the caster on the ground plane; it is the pull's direction
            // and the looks' facing.
            Vector3 side = player.transform.position - target.transform.position;
            side.y = 0f;
            switch (live.Shape.id)
            {
                case "pull":
                {
                    float have = side.magnitude;
                    float want = PvpMaths.PullMetres(built.Amount, have, PullKeep);
                    Rigidbody body = target.GetComponent<Rigidbody>();
                    // A target without a rigidbody counts as mass 1.
                    float mass = body != null ? body.mass : 1f;
                    float force = PvpMaths.PullForce(want, mass);
                    Looks.Play(live.Shape.id, live.Def.element, target.GetCenterPoint(), side, true, live.Size);
                    // No force means nothing to pull: the look still plays and the power succeeds
                    // without a strike.
                    if (force <= 0f)
                    {
                        return true;
                    }
                    // Pull returns the strike's own answer and does not reach the Struck count
                    // below.
                    return Blows.Strike(player, target, 0f, HitData.DamageType.Damage, force, 0f, side, live.HitPlayers);
                }
                case "fetter":
                    Statuses.Hold(target, Statuses.Fettered, 1f, built.Time);
                    break;
                case "mark":
                    Statuses.Hold(target, Statuses.Marked, built.Amount, built.Time);
                    break;
                case "hush":
                    Statuses.Hold(target, Statuses.Hushed, 1f, HushSeconds);
                    break;
                case "thread":
                    // Thread never swaps with players, and a failed swap fails the power.
                    if (target.IsPlayer() || !Swap(player, target))
                    {
                        return false;
                    }
                    break;
                default:
                    return false;
            }
            // Counts holds that landed: fetter, mark, hush and thread.
            live.Struck++;
            // Let the look burn down with the hold it stands for, so nobody watches a fetter that is already gone.
            Looks.Play(live.Shape.id, live.Def.element, target.GetCenterPoint(), side, true, live.Size, live.Shape.id == "fetter" || live.Shape.id == "mark" ? built.Time : 0f);
            return true;
        }

        /// <summary>Trades the two bodies over. Someone else's body is handed over first, so the netcode can write it; yours always can.</summary>
        private static bool Swap(Player player, Character target)
        {
            // Moving the target requires a valid network view; without one nothing moves.
            ZNetView view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (!view.IsOwner())
            {
                // Ownership is claimed before writing, as the summary explains.
                view.ClaimOwnership();
            }
            // Both positions are read before either body moves, so the second write uses the
            // original spot.
            Vector3 here = player.transform.position;
            Vector3 there = target.transform.position;
            Quaternion facing = player.transform.rotation;
            Rigidbody theirs = target.GetComponent<Rigidbody>();
            target.transform.position = here;
            if (theirs != null)
            {
                theirs.position = here;
                // Velocity is zeroed so neither body carries its momentum into the new spot.
                theirs.linearVelocity = Vector3.zero;
            }
            Rigidbody yours = player.GetComponent<Rigidbody>();
            player.transform.position = there;
            player.transform.rotation = facing;
            if (yours != null)
            {
                yours.position = there;
                yours.linearVelocity = Vector3.zero;
            }
            // Pushes the new transforms into the physics scene immediately rather than at the next
            // simulation step.
            Physics.SyncTransforms();
            return true;
        }

        // --- things stayed: a stake in the ground, a circle about the body ---------------

        private static bool Made(Player player, Live live)
        {
            switch (live.Shape.id)
            {
                case "blades":
                    MidgardApi.Run(Blades(player, live));
                    return true;
                case "stake":
                {
                    // Same duration rule as Trap; LookRules.StakeTime turns it into the stake's
                    // visible lifetime.
                    float stone = Mathf.Max(1f, live.Built.Time) * Synergy.MadeTime(player, live.Shape.family);
                    float endure = LookRules.StakeTime(stone);
                    MadeLooks.Stake(live.Point, MeginFx.Tone(live.Own), endure);
                    // Remote clients get the look with its lifetime carried in the vector's y
                    // component.
                    LodgeNet.SendLook("fx.stake", live.Def.element, live.Point, Vector3.up * endure);
                    // The stake itself is a trap without snaring at the placed point.
                    MidgardApi.Run(Trap(player, live, live.Point, false));
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>Turns for as long as it lasts: a cage of blades about the body, and each swing of them what the shape deals around the ring, in the power's own light.</summary>
        private static IEnumerator Blades(Player player, Live live)
        {
            Built built = live.Built;
            // Same duration and tick rules as Trap.
            float time = Mathf.Max(1f, built.Time) * Synergy.MadeTime(player, live.Shape.family);
            float tick = built.Tick > 0.1f ? built.Tick : 1f;
            float until = Time.time + time;
            // Between 1 and 6 blades orbit at 60% of the radius, at least 1 m; radius 5 gives a 3
            // m ring.
            MadeLooks.Orbit(player.transform, MeginFx.Tone(live.Own), time, Mathf.Clamp(built.Count, 1, 6), Mathf.Max(1f, built.Radius * 0.6f));
            Looks.Play(live.Shape.id, live.Def.element, player.transform.position, player.transform.forward, true, live.Size);
            List<Character> near = new List<Character>();
            WaitForSeconds beat = new WaitForSeconds(tick);
            while (Time.time < until && Alive(player))
            {
                Live own = HitWatch.Enter(live);
                try
                {
                    // Gathered around the caster's current position each beat, so the ring travels
                    // with the body. Hits carry no push and a stagger of 1.
                    Blows.InRange(player, player.transform.position, built.Radius, live.HitPlayers, near);
                    foreach (Character target in near)
                    {
                        Vector3 away = target.transform.position - player.transform.position;
                        Blows.Strike(player, target, built.Damage, live.Element, 0f, 1f, away, live.HitPlayers);
                    }
                    near.Clear();
                }
                finally
                {
                    HitWatch.Leave(own);
                }
                yield return beat;
            }
        }

        /// <summary>
        /// Scratch list for Trap's snare search, shared by every trap and emptied after each use.
        /// </summary>
        private static readonly List<Character> Found = new List<Character>();
        /// <summary>
        /// Id and problem pairs already warned about by Fired.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>();
        /// <summary>Why the last power said no, as its own key, so the hotkey toast can say which of the lodge's words stood in the way.</summary>
        internal static string Problem = "";
    }
}
