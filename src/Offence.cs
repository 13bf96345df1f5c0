using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Pure maths for the offence arts, kept free of Unity so that every formula can be checked
    /// without loading the game.
    /// </summary>
    /// <remarks>
    /// <c>string.Contains(string, StringComparison)</c> does not exist on this framework, so the
    /// haystack is lower-cased instead. <c>System.Math</c> is used over <c>Mathf</c>.
    /// </remarks>
    internal static class OffenceMaths
    {
        /// <summary>Hard ceiling on a coefficient.</summary>
        internal const float MaxCoef = 3.5f;

        /// <summary>The reference health that scaling refers to.</summary>
        internal const float RefHealth = 1000f;

        /// <summary>The fastest a foe may be made to die, whatever the scaling decides.</summary>
        internal const float DeathFloor = 20f;

        /// <summary>
        /// The element of a hit: the art's own value when it named one, else inferred from the
        /// resolved effects, else megin.
        /// </summary>
        internal static string ElementOf(string element, IList<string> visuals)
        {
            // Only these five names are taken as given. Anything else, including "megin" or null,
            // falls through to inference.
            if (element == "fire" || element == "frost" || element == "lightning" ||
                element == "poison" || element == "spirit")
            {
                return element;
            }
            if (visuals == null)
            {
                return "megin";
            }
            // The first visual that matches decides. Within a name the tests run lightning, frost,
            // poison, then fire, so "fire_lightning" reads as lightning.
            foreach (string e in visuals)
            {
                string c = (e ?? "").ToLowerInvariant();
                // Weapon trail / spell FX names, not status_effect ids
                if (c.Contains("projectile") || c.Contains("arbalest") || c.Contains("crossbow") || c.Contains("staff"))
                {
                    continue;
                }

                if (c.Contains("lightning"))
                {
                    return "lightning";
                }

                if (c.Contains("frost") || c.Contains("icenova") || c.Contains("ice_"))
                {
                    return "frost";
                }

                if (c.Contains("poison") || c.Contains("tar_") || c.Contains("swamp"))
                {
                    return "poison";
                }

                if (c.Contains("fire") || c.Contains("burn") || c.Contains("lava") || c.Contains("ember") ||
                    c.Contains("dynamite") || c.Contains("siegebomb"))
                {
                    return "fire";
                }
            }

            return "megin";
        }

        /// <summary><c>min(coef, cap) × scale × unit</c>. Nothing when there is nothing to strike with.</summary>
        internal static float Hit(float unit, float coef, float scale)
        {
            // Example: a unit of 50, coef 5 and scale 1.2 gives min(5, 3.5) × 1.2 × 50 = 210.
            if (unit <= 0f || coef <= 0f || scale <= 0f || float.IsNaN(unit) || float.IsNaN(coef))
            {
                return 0f;
            }

            return Math.Min(coef, MaxCoef) * scale * unit;
        }

        /// <summary>
        /// A fall's blow: base plus scale per metre, with the metres counted to at most
        /// <paramref name="capMetres"/>.
        /// </summary>
        internal static float Fall(float coef, float perMetre, float metres, float capMetres)
        {
            // A negative cap counts no metres. Example: coef 1, 0.1 per metre, 30 m fallen, cap 20
            // gives 1 + 0.1 × 20 = 3.
            float counted = Math.Max(0f, Math.Min(metres, Math.Max(0f, capMetres)));
            return Math.Max(0f, coef) + Math.Max(0f, perMetre) * counted;
        }

        /// <summary>Extra turns bought by spare stamina: whole turns, capped at <paramref name="most"/>.</summary>
        internal static int Turns(float spare, float perTurn, int most)
        {
            if (perTurn <= 0f || spare <= 0f)
            {
                return 0;
            }

            // Example: 45 spare at 20 per turn with at most 3 turns gives floor(2.25) = 2. A
            // negative most gives 0.
            return Math.Max(0, Math.Min(most, (int)Math.Floor(spare / perTurn)));
        }

        /// <summary>Per turn, times the turns granted.</summary>
        internal static float Wind(float perTurn, int turns)
        {
            return Math.Max(0f, perTurn) * Math.Max(0, turns);
        }

        /// <summary>The healing fraction: starts, grows per beat, caps at <c>0.5</c>.</summary>
        internal static float Leech(float start, float grow, int beats)
        {
            // Example: start 0.1, grow 0.05, 10 beats gives 0.6, held to 0.5.
            return Math.Min(0.5f, Math.Max(0f, start) + Math.Max(0f, grow) * Math.Max(0, beats));
        }

        /// <summary>
        /// Borrowed health after periods elapsed: <c>loan × (1 + interest) ^ periods</c>. No
        /// interest, no compounding.
        /// </summary>
        internal static float Debt(float loan, float interest, int periods)
        {
            // Example: a loan of 20 at 0.1 over 3 periods gives 20 × 1.331 = 26.62.
            return Math.Max(0f, loan) * (float)Math.Pow(1f + Math.Max(0f, interest), Math.Max(0, periods));
        }

        /// <summary>
        /// Whether a debt is owed at all: only what came to more than the given share of 100 health.
        /// </summary>
        internal static bool Owes(float debt, float healthShare)
        {
            // The comparison is strict: with a share of 0.25, a debt of exactly 25 is not owed.
            return debt > Math.Max(0f, healthShare) * 100f;
        }

        /// <summary>
        /// How long a foe lives before it is killed: the base, scaled by health. A foe at the
        /// reference health keeps the base; a weaker one dies sooner, a stronger one no later.
        /// <paramref name="weakerShorter"/> off: flat. Never under <see cref="DeathFloor"/>.
        /// </summary>
        internal static float DeathCount(float seconds, float maxHealth, bool weakerShorter)
        {
            float baseSeconds = Math.Max(DeathFloor, seconds);
            if (!weakerShorter || maxHealth <= 0f)
            {
                return baseSeconds;
            }

            // Example with a 60 s base: 400 health gives 24 s, 200 health gives 12 s raised to 20,
            // and 3000 health stays at 60 s.
            return Math.Max(DeathFloor, Math.Min(baseSeconds, baseSeconds * maxHealth / RefHealth));
        }

        /// <summary>
        /// What a spoken line is worth: its length, cut at <paramref name="lineMax"/>, times
        /// <paramref name="wordsScale"/>, lowered by up to half for repeated words. Nothing below
        /// <paramref name="lineMin"/> or with fewer than two words, capped at <paramref name="coefMax"/>.
        /// </summary>
        internal static float Verse(string text, int lineMin, int lineMax, float wordsScale, float coefMax)
        {
            string said = (text ?? "").Trim();
            // The minimum is checked on the trimmed text before the cut, and a minimum under 1 is
            // taken as 1.
            if (said.Length < Math.Max(1, lineMin))
            {
                return 0f;
            }

            if (lineMax > 0 && said.Length > lineMax)
            {
                // The cut may split a word, and the cut length is what gets scaled.
                said = said.Substring(0, lineMax);
            }

            // Lower-casing makes "Go" and "go" count as the same word.
            string[] words = said.ToLowerInvariant().Split(
                new[] { ' ', ',', '.', '!', '?', ';', ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2)
            {
                return 0f;
            }

            var distinct = new HashSet<string>(words, StringComparer.Ordinal);
            // This is the share of distinct words: 1 when nothing repeats. For "go go go now" it
            // is 2/4, giving a factor of 0.75. With length 12 and scale 0.1 the worth is 12 × 0.1
            // × 0.75 = 0.9.
            float repeats = (float)distinct.Count / words.Length;
            return Math.Min(Math.Max(0f, coefMax), said.Length * Math.Max(0f, wordsScale) * (0.5f + 0.5f * repeats));
        }

        /// <summary>
        /// The falloff: full at the caster, a quarter of full at the edge and beyond.
        /// </summary>
        internal static float Falloff(float distance, float range)
        {
            if (range <= 0f)
            {
                return 1f;
            }

            float left = 1f - Math.Max(0f, distance) / range;
            // Example: range 10 at distance 5 gives 0.25 + 0.75 × 0.5 = 0.625. A range of zero or
            // less always gives full.
            return 0.25f + 0.75f * Math.Max(0f, Math.Min(1f, left));
        }

        /// <summary>
        /// The offset of the <paramref name="index"/>-th of <paramref name="count"/> within a line
        /// of <paramref name="spread"/> metres. One: zero.
        /// </summary>
        internal static float Fan(int index, int count, float spread)
        {
            if (count <= 1)
            {
                return 0f;
            }

            // Example: 3 across 4 m gives -2, 0 and 2.
            return (-spread * 0.5f) + (spread * index / (count - 1));
        }

        /// <summary>
        /// The pool: <c>perAlly × (1 + allies)</c> with the allies counted to at most
        /// <paramref name="most"/>.
        /// </summary>
        internal static float Pooled(float perAlly, int allies, int most)
        {
            // The caster counts as one. Example: 2 per ally with 5 allies, most 3, gives 2 × 4 =
            // 8.
            return Math.Max(0f, perAlly) * (1 + Math.Max(0, Math.Min(most, allies)));
        }

        /// <summary>
        /// Held force: <c>stored × perStored</c>, held to at least <paramref name="floor"/> and at
        /// most <see cref="MaxCoef"/>.
        /// </summary>
        internal static float Stored(float stored, float perStored, float floor)
        {
            // The floor is applied after the cap, so a floor above MaxCoef wins.
            return Math.Max(floor, Math.Min(MaxCoef, Math.Max(0f, stored) * Math.Max(0f, perStored)));
        }

        /// <summary>
        /// The index wrapped into <c>0..count-1</c>; zero when there is nothing to cycle.
        /// </summary>
        internal static int Cycle(int index, int count)
        {
            if (count <= 0)
            {
                return 0;
            }

            // C#'s % keeps the sign of the left operand, so -1 % 4 is -1, which is wrapped to 3.
            int next = index % count;
            return next < 0 ? next + count : next;
        }

        /// <summary>
        /// Whether two bodies are close enough to touch: the radii plus a metre, never less than
        /// <c>2.5</c>.
        /// </summary>
        internal static bool Touching(float gap, float radiusA, float radiusB)
        {
            // Example: radii 0.5 and 0.5 give 2 m, so 2.5 m is used.
            return gap <= Math.Max(2.5f, radiusA + radiusB + 1f);
        }

        /// <summary><c>perHit × min(most, stacks)</c>.</summary>
        internal static float Grow(float perHit, int stacks, int most)
        {
            return Math.Max(0f, perHit) * Math.Max(0, Math.Min(most, stacks));
        }

        /// <summary>The pull: zero once within <paramref name="keep"/>, growing with the gap beyond it up to the full force.</summary>
        internal static float Pull(float force, float gap, float keep)
        {
            // Example: force 10, gap 5, keep 2 gives 10 × 3/5 = 6. The divisor is never below 1.
            return gap <= keep ? 0f : Math.Max(0f, force) * Math.Min(1f, (gap - keep) / Math.Max(1f, gap));
        }

        /// <summary>Where the ejected foe is thrown: the caster's radius plus the extra metres.</summary>
        internal static float Ejected(float radius, float extra)
        {
            return Math.Max(0f, radius) + Math.Max(0f, extra);
        }

        /// <summary>
        /// How long a charge lasts: its seconds of charging, capped at <paramref name="most"/>.
        /// </summary>
        internal static float Charge(float seconds, float most)
        {
            return Math.Max(0f, Math.Min(seconds, most));
        }

        /// <summary>Whether a mark is still fresh at <paramref name="now"/>.</summary>
        internal static bool Fresh(float now, float until)
        {
            // At exactly until the mark is no longer fresh.
            return now < until;
        }

        /// <summary><c>1 + growPer × fights</c> damage multiplier.</summary>
        internal static float Brood(float growPer, int fights)
        {
            // Example: 0.05 per fight over 4 fights gives 1.2.
            return 1f + Math.Max(0f, growPer) * Math.Max(0, fights);
        }
    }

    /// <summary>
    /// A temporary run and walk speed boost for one player, given back when it runs out, when the
    /// player changes or dies, or when swimming on a land tick.
    /// </summary>
    internal static class Haste
    {
        private static float _until;
        private static float _run;
        private static float _walk;

        // The player the boost rides.
        private static Player _on;

        /// <summary>Whether a run of haste is in hand.</summary>
        internal static bool Active => _on != null;

        /// <summary>Arm the boost: more speed, for a number of seconds.</summary>
        internal static void Start(Player player, float more, float seconds)
        {
            if (player == null)
            {
                return;
            }

            // Base speeds are captured only when the boost moves to a new player, after the old
            // one has been given back. Re-arming the same player therefore scales the first
            // snapshot again instead of compounding.
            if (_on != player)
            {
                Stop();
                _on = player;
                _run = player.m_runSpeed;
                _walk = player.m_walkSpeed;
            }

            // The extra is clamped to 0..1, so speed is at most doubled.
            float scale = 1f + Mathf.Clamp(more, 0f, 1f);
            player.m_runSpeed = _run * scale;
            player.m_walkSpeed = _walk * scale;
            // A re-arm can only lengthen the boost, never shorten it. With a current end at t=20
            // and a new 5 s re-arm at t=10, the end stays at 20.
            _until = Mathf.Max(_until, Time.time + Mathf.Clamp(seconds, 0.5f, 600f));
        }

        /// <summary>Give the speed back once the run is out, the player changed, swims on a land tick, or died.</summary>
        internal static void Tick(Player player, bool land)
        {
            if (_on == null)
            {
                return;
            }

            // Nothing here is owed to the land check when the caller passes false, as the blink
            // tick does.
            if (Time.time >= _until || _on != player || _on.IsDead() || (land && _on.IsSwimming()))
            {
                Stop();
            }
        }

        internal static void Stop()
        {
            if (_on != null)
            {
                // Speeds are restored before the player is dropped. Clearing _on first would lose
                // the player to restore.
                _on.m_runSpeed = _run;
                _on.m_walkSpeed = _walk;
            }

            _on = null;
            _until = 0f;
        }
    }

    /// <summary>
    /// Blink: through a wall, to a target, in short air bursts, as a speed boost, or a plain dash
    /// forward. Reads <c>throughWalls</c>, <c>openTime</c>, <c>bursts</c>, <c>impulse</c>,
    /// <c>air</c>, <c>toTarget</c>, <c>speedMode</c>, <c>speedTime</c>, <c>speed</c>,
    /// <c>range</c> and <c>allies</c>.
    /// </summary>
    internal sealed class BlinkKind : OffenceKind
    {
        private const int StepFlash = 0;
        private const int StepSeam = 1;
        private const int StepBurst = 2;
        private const int StepRun = 3;

        public override string Id => "teleport_blink";

        /// <summary>No blink while attached, encumbered or teleporting, nor through a wall with no exit.</summary>
        public override string Ready(Player player, Live live, ArtInfo art)
        {
            if (player.IsAttached() || player.IsEncumbered() || player.IsTeleporting())
            {
                return "lodge_cast_cannot_move";
            }

            // A step through walls needs an exit on the far side: refuse rather than spend the cast.
            if (art.B("throughWalls", false) && Exit(player, Range(live, art), out _, out _) == ExitNone)
            {
                return "lodge_arts_b_no_wall";
            }

            return "";
        }

        /// <summary>The reach: built, else configured, else the default.</summary>
        private static float Range(Live live, ArtInfo art)
        {
            return live.Built.Range > 0f ? live.Built.Range : art.F("range", 10f);
        }

        private const int ExitNone = 0;
        private const int ExitOpen = 1;
        private const int ExitWall = 2;

        /// <summary>
        /// Where the caster comes out in clear air on the far side of the wall ahead, if any.
        /// </summary>
        private static int Exit(Player player, float range, out Vector3 entry, out Vector3 exit)
        {
            Vector3 aim = Off.Flat(Off.Look(player));
            Vector3 from = player.transform.position + Vector3.up;
            entry = player.transform.position;
            exit = entry;
            if (!Physics.Raycast(from, aim, out RaycastHit hit, range, Blows.Solid, QueryTriggerInteraction.Ignore))
            {
                // Open air ahead counts as no wall, so a through-walls blink with nothing in the
                // way is refused.
                return ExitNone;
            }

            // The entry point is pulled 0.4 m back from the hit, so the seam's near end stands
            // outside the wall.
            entry = hit.point - (aim * 0.4f);
            // The exit scan starts 0.6 m past the hit and steps 0.4 m up to two metres beyond the
            // range, so an exit may lie slightly farther than the reach. The first probe with no
            // solid in it wins.
            for (float d = hit.distance + 0.6f; d <= range + 2f; d += 0.4f)
            {
                Vector3 spot = from + (aim * d);
                // The probe capsule spans 0.6 m to 1.7 m above the height the ray left from, less
                // one metre, with a radius of 0.3 m.
                if (!Physics.CheckCapsule(spot - (Vector3.up * 0.4f), spot + (Vector3.up * 0.7f), 0.3f, Blows.Solid, QueryTriggerInteraction.Ignore))
                {
                    exit = Off.Floor(spot);
                    // The floor found may not lift or drop the caster far from the current height.
                    if (Mathf.Abs(exit.y - player.transform.position.y) > 4f)
                    {
                        // When the floor found is more than 4 m above or below the caster, the
                        // exit is put one metre under the probe. That is the caster's own height
                        // when the aim is level.
                        exit.y = spot.y - 1f;
                    }

                    return ExitWall;
                }
            }

            return ExitNone;
        }

        /// <summary>Performs the blink in the configured mode and plays its visuals.</summary>
        public override bool Run(Player player, Live live, ArtInfo art)
        {
            Off.Prime(live, art);
            Vector3 from = player.transform.position;

            // Modes are tried in this order: through walls, bursts, to target, speed, plain dash.
            // The first that applies takes the cast.
            if (art.B("throughWalls", false))
            {
                // Far side of the wall dead ahead, or no act.
                if (Exit(player, Range(live, art), out Vector3 entry, out Vector3 exit) != ExitWall)
                {
                    return Off.Refuse("lodge_arts_b_no_wall");
                }

                Off.Move(player, exit + (Vector3.up * 0.1f));
                // Step 1 is the seam, carrying openTime. Show clamps it to 0.5..10 s.
                Off.Play(player, art, StepSeam, entry, exit - entry, art.F("openTime", 4f), true);
                return true;
            }

            if (art.Has("bursts"))
            {
                Off.Run(Bursts(player, live, art));
                return true;
            }

            if (art.B("toTarget", false))
            {
                // A live locked target is preferred. Otherwise the aimed character within reach is
                // used.
                Character target = live.Target != null && !live.Target.IsDead()
                    ? live.Target
                    : Blows.Aimed(player, Range(live, art), live.HitPlayers);
                if (target != null)
                {
                    // To striking distance, not into the foe.
                    Vector3 back = Off.Flat(from - target.transform.position);
                    // The landing spot is the foe's radius plus 1.2 m out, on the caster's side.
                    Vector3 spot = Off.Floor(target.transform.position + (back * (target.GetRadius() + 1.2f)));
                    Off.Move(player, spot + (Vector3.up * 0.1f));

                    PilotFace(player, target.transform.position);

                    Off.Strike(player, live, target, live.Built.Damage > 0f ? live.Built.Damage : Off.Hit(live, art, 0.4f), 2f, target.transform.position - spot);
                    Off.Play(player, art, StepFlash, from + Vector3.up, spot - from, 1f, true);
                    return true;
                }

                // With no target, speed mode still goes.
                if (!art.B("speedMode", false))
                {
                    return Off.Refuse("lodge_cast_no_target");
                }
            }

            if (art.B("speedMode", false))
            {
                // A run-speed boost for a number of seconds, scaled by the wheel.
                float seconds = art.F("speedTime", 8f) * Mathf.Max(0.5f, live.Built.Wheel);
                Haste.Start(player, art.F("speed", 0.4f), seconds);
                Off.Say(player, "lodge_arts_b_haste", Mathf.RoundToInt(seconds));
                // The seconds ride in the direction's length. Show clamps them to 1..30, so sparks
                // can stop before a longer haste ends.
                Off.Play(player, art, StepRun, from, Vector3.up * seconds, 0f, true);
                return true;
            }

            // The plain step forward is a dash.
            Vector3 to = Blows.Dash(player, Range(live, art));
            Off.Play(player, art, StepFlash, from + Vector3.up, to - from, 0.5f, true);
            return true;
        }

        /// <summary>
        /// Turn the player's body to face a point, on the flat.
        /// </summary>
        private static void PilotFace(Player player, Vector3 at)
        {
            Vector3 facing = Off.Flat(at - player.transform.position);
            player.transform.rotation = Quaternion.LookRotation(facing);
        }

        /// <summary>
        /// Short pushes along the look direction, always tilted upwards, with shoves eased while
        /// they run. A burst stops early when it would run into something solid.
        /// </summary>
        private IEnumerator Bursts(Player player, Live live, ArtInfo art)
        {
            int bursts = Mathf.Clamp(art.I("bursts", 3), 1, 5);
            float impulse = art.F("impulse", 12f);
            Rigidbody body = player.GetComponent<Rigidbody>();
            // Each burst takes about 0.38 s, counting 0.3 s of push and a 0.08 s pause. Three
            // bursts keep shoves eased for 3 × 0.35 + 3 = 4.05 s from the start.
            _softUntil = Time.time + (bursts * 0.35f) + 3f;
            for (int i = 0; i < bursts; i++)
            {
                if (!Off.Alive(player) || body == null)
                {
                    yield break;
                }

                // Without "air" the first burst must start on the ground.
                if (!art.B("air", false) && !player.IsOnGround() && i == 0)
                {
                    yield break;
                }

                Vector3 aim = Off.Look(player);

                // The push always climbs a little.
                Vector3 push = aim;
                // The upward part is raised to at least 0.35 before normalising, so a downward
                // look still lifts.
                push.y = Mathf.Max(push.y, 0.35f);
                push = push.normalized;

                Off.Play(player, art, StepBurst, player.transform.position, -aim, 0f, true);
                float t = 0f;
                const float life = 0.3f;
                while (t < life)
                {
                    // Move the rigidbody with the transform so the step is not undone on the
                    // next physics update.
                    Vector3 eye = player.transform.position + Vector3.up;
                    float step = impulse * Time.deltaTime;
                    // The probe reaches 0.4 m past this frame's step. A hit ends this burst only;
                    // the pause and the next burst still follow.
                    if (Physics.SphereCast(eye, 0.35f, push, out RaycastHit wall, step + 0.4f, Blows.Solid, QueryTriggerInteraction.Ignore))
                    {
                        break;
                    }

                    Vector3 to = player.transform.position + (push * step);
                    player.transform.position = to;
                    body.position = to;
                    // Half the impulse is left as velocity, so the body keeps moving along the
                    // push between frames.
                    body.linearVelocity = push * impulse * 0.5f;
                    Off.Soft(player);
                    t += Time.deltaTime;
                    yield return null;
                }

                yield return new WaitForSeconds(0.08f);
            }
        }

        private static float _softUntil;

        /// <summary>
        /// Ease shoves while bursts are live, and carry the local player across an ally's open seam.
        /// </summary>
        public override void Tick(Player player, float dt)
        {
            Haste.Tick(player, false);
            if (Time.time < _softUntil)
            {
                Off.Soft(player);
            }

            // Stepping into an ally's open seam in time carries the player to its far end.
            if (Time.time < _seamUntil && Vector3.Distance(player.transform.position, _seamFrom) < 1.6f)
            {
                // The window is cleared before the move, so one seam carries the player only once.
                _seamUntil = 0f;
                Off.Move(player, _seamTo + (Vector3.up * 0.1f));
            }
        }

        public override void Forget()
        {
            Haste.Stop();
            _seamUntil = 0f;
            _softUntil = 0f;
        }

        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            Color tone = Off.Tone(who);
            Color hue = Off.Hue(art, tone);
            // Only megin effects are tinted; other elements keep their own colours.
            bool tint = Off.Element(art) == "megin";
            switch (step)
            {
                case StepFlash:
                    // Spark out, spark in: the step's two points.
                    Vector3 landing = at + dir;
                    SignatureFx.Jag(at, landing, Color.Lerp(hue, OffenceFx.Bolt, 0.5f), 0.25f, 0.5f, 0.6f);
                    OffenceFx.Fx(Off.Visual(art, 0), at, dir, 0.6f, 1.5f, hue, tint, null);
                    OffenceFx.Fx(Off.Visual(art, 1), landing, dir, 0.6f, 1.5f, hue, tint, null);
                    OffenceFx.Ring(landing, 0.3f, 2f, hue, 0.5f, 0.15f, 0f);
                    break;
                case StepSeam:
                    // A seam over the wall, for the time it was opened with.
                    Vector3 to = at + dir;
                    float seconds = Mathf.Clamp(f, 0.5f, 10f);
                    Off.Run(Seam(art, at, to, seconds, hue, tint));

                    // With "allies" the seam is open to allied players as well as the caster.
                    Player mine = Player.m_localPlayer;
                    // Only another player allied to the local one, casting with "allies", opens a
                    // seam for the local player. The caster itself was already moved in Run.
                    if (mine != null && who != mine && who is Player asked && FormsB.Ally(mine, asked) && art.B("allies", false))
                    {
                        _seamFrom = at;
                        _seamTo = to;
                        // The carry window uses the clamped seconds, matching how long the seam is
                        // drawn.
                        _seamUntil = Time.time + seconds;
                    }

                    break;
                case StepBurst:
                    // A burst: a flush behind and a lift under.
                    OffenceFx.Fx(Off.Visual(art, 0), at, dir, 0.45f, 1.2f, hue, false, null);
                    OffenceFx.Fx(Off.Visual(art, 1), at, dir, 0.6f, 1.2f, hue, false, null);
                    OffenceFx.Ring(at, 0.2f, 1.6f, hue, 0.4f, 0.12f, 0f);
                    break;
                case StepRun:
                    // Speed mode: sparks trailing, for the time the haste runs.
                    Off.Run(Sparks(who, art, Mathf.Clamp(dir.magnitude, 1f, 30f), hue));
                    break;
            }
        }

        /// <summary>The open seam an allied player is carried across.</summary>
        private static Vector3 _seamFrom;
        private static Vector3 _seamTo;
        private static float _seamUntil;

        /// <summary>The seam: twin pylons, for the time it is held open.</summary>
        private static IEnumerator Seam(ArtInfo art, Vector3 from, Vector3 to, float seconds, Color hue, bool tint)
        {
            float until = Time.time + seconds;
            OffenceFx.Fx(Off.Visual(art, 1), from, to - from, 0.8f, 1.5f, hue, tint, null);
            OffenceFx.Fx(Off.Visual(art, 1), to, to - from, 0.8f, 1.5f, hue, tint, null);
            while (Time.time < until)
            {
                for (int i = 0; i < 2; i++)
                {
                    Vector3 p = i == 0 ? from : to;
                    OffenceFx.Line(p + (Vector3.up * 0.1f), p + (Vector3.up * 2.2f), Color.Lerp(hue, Color.white, 0.4f), 0.25f, 0.5f);
                    OffenceFx.Line(p + (Vector3.up * 0.4f) + (Vector3.left * 0.15f), p + (Vector3.up * 1.9f) + (Vector3.right * 0.15f), hue, 0.12f, 0.5f);
                }

                // The pylons are redrawn every 0.4 s until the seam closes.
                yield return new WaitForSeconds(0.4f);
            }
        }

        /// <summary>The speed mode's trail: sparks behind the caster for the time the haste runs.</summary>
        private static IEnumerator Sparks(Character who, ArtInfo art, float seconds, Color hue)
        {
            float until = Time.time + seconds;
            Vector3 last = who.transform.position;
            while (Time.time < until && who != null && !who.IsDead())
            {
                Vector3 now = who.transform.position;
                // A segment is drawn only when the caster moved more than 0.6 m since the last
                // 0.15 s sample.
                if (Vector3.Distance(now, last) > 0.6f)
                {
                    SignatureFx.Jag(last + Vector3.up * 0.6f, now + Vector3.up * 0.6f, Color.Lerp(hue, OffenceFx.Bolt, 0.5f), 0.12f, 0.35f, 0.25f);
                }

                last = now;
                yield return new WaitForSeconds(0.15f);
            }
        }
    }
}
