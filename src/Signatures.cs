using BepInEx;
using MidgardPlus.Api;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The registry of signature powers, keyed by their id.
    /// </summary>
    internal static class Signatures
    {
        /// <summary>
        /// Ids are compared ordinally, so they are case-sensitive and must match exactly.
        /// </summary>
        private static readonly Dictionary<string, ISignature> Registry = new Dictionary<string, ISignature>(StringComparer.Ordinal);

        /// <summary>Every signature power announces itself here.</summary>
        internal static void Register(ISignature power)
        {
            // Null powers and empty ids are ignored, and a later power with the same id replaces
            // the earlier one.
            if (power != null && !string.IsNullOrEmpty(power.Id)) Registry[power.Id] = power;
        }

        /// <summary>The signature power registered under an id, or null.</summary>
        internal static ISignature Find(string id)
        {
            // Checking for null first matters because TryGetValue throws on a null key.
            if (id == null || !Registry.TryGetValue(id, out ISignature power)) return null;
            return power;
        }

        /// <summary>Whether a shape is of the signature kind and has a registered power.</summary>
        internal static bool Knows(ShapeInfo shape)
        {
            // A registered id alone is not enough; the shape must also be of the "sig" kind.
            return shape != null && shape.kind == Kind && Find(shape.id) != null;
        }

        /// <summary>The reason the shape cannot be cast, or empty when it can.</summary>
        internal static string Ready(Player player, Live live)
        {
            ISignature power = Find(live.Shape.id);
            if (power != null) return power.Ready(player, live);
            return "lodge_cast_failed";
        }

        /// <summary>Casts the signature.</summary>
        internal static bool Run(Player player, Live live)
        {
            ISignature power = Find(live.Shape.id);
            return power != null && power.Run(player, live);
        }

        /// <summary>Shows a caster's look for a signature.</summary>
        internal static void Show(Character who, string shape, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            ISignature power = Find(shape);
            if (power == null || who == null) return;

            // Size is held to 0.6–1.6 and a missing element falls back to megin. A failing look is
            // only logged, so the caller's cast still goes on.
            try { power.Show(who, element ?? "megin", at, dir, tone, Mathf.Clamp(size, 0.6f, 1.6f)); }
            catch (Exception ex) { Plugin.Log.LogDebug("A signature look could not be shown: " + ex.Message); }
        }

        /// <summary>
        /// Plays the shape's own look.
        /// </summary>
        internal static void Play(Player player, Live live, Vector3 at, Vector3 dir, float seconds)
        {
            Looks.Play(live.Shape.id, live.Def != null ? live.Def.element : "megin", at, dir, true, live.Size, seconds);
        }

        /// <summary>
        /// Marks a slot whose next cooldown is waived.
        /// </summary>
        internal static void NoCooldown(int slot) { Free.Add(slot); }

        /// <summary>
        /// Remove is true only for a marked slot, so each waiver is used once. Marking a slot twice
        /// still gives one waiver.
        /// </summary>
        internal static bool TakeFree(int slot) { return Free.Remove(slot); }

        /// <summary>
        /// Keeps the sign's mark on its quarry, or finds one.
        /// </summary>
        internal static string Target(Player player, Live live, bool bossesToo)
        {
            // The mark is sought again when it is missing, dead or no longer hittable. The search
            // range is at least 5.
            if (live.Target == null || live.Target.IsDead() || !PowerApi.CanHit(player, live.Target, live.HitPlayers))
                live.Target = Blows.Aimed(player, Mathf.Max(5f, live.Built.Range), live.HitPlayers);

            if (live.Target == null) return "lodge_cast_no_target";

            // The boss check runs after the search, so a refused boss still stays as the mark.
            if (!bossesToo && live.Target.IsBoss()) return "lodge_cast_boss";
            return "";
        }

        /// <summary>A mark on the ground, and never one a ward would not let them strike.</summary>
        internal static string Point(Player player, Live live)
        {
            live.Point = AimAt(player, live);
            if (!PrivateArea.CheckAccess(live.Point, 0f, false, true)) return "lodge_cast_ward";
            return "";
        }

        /// <summary>Where the strokes fall. A living marked quarry is preferred.</summary>
        internal static Vector3 AimAt(Player player, Live live)
        {
            float range = Mathf.Max(5f, live.Built.Range);
            // A living mark wins; otherwise the aimed foe is taken and kept as the new mark, and
            // with none the plain aim point is used.
            Character quarry = live.Target != null && !live.Target.IsDead() ? live.Target : Blows.Aimed(player, range, live.HitPlayers);
            if (quarry != null && !quarry.IsDead()) { live.Target = quarry; return quarry.transform.position; }
            return Blows.AimPoint(player, range);
        }

        /// <summary>Strikes every foe within the radius of a point.</summary>
        internal static void Strike(Player player, Live live, Vector3 at, float radius, float damage, float push)
        {
            List<Character> caught = new List<Character>();
            // Enter returns the watch that was active and the finally restores it, so a strike
            // inside another strike hands back the outer one.
            Live was = HitWatch.Enter(live);

            try
            {
                Blows.InRange(player, at, radius, live.HitPlayers, caught);
                foreach (Character foe in caught)
                {
                    Vector3 way = foe.transform.position - at;
                    // Push is horizontal. A foe within 0.1 of the point (squared length 0.01 or
                    // less) is pushed along the caster's facing instead of by a near-zero vector.
                    way.y = 0f;
                    // Only blows that land add to Struck. Stagger is at least 1.
                    if (Blows.Strike(player, foe, damage, live.Element, push, Mathf.Max(1f, live.Built.Stagger), way.sqrMagnitude > 0.01f ? way : player.transform.forward, live.HitPlayers)) live.Struck++;
                }
            }
            finally { HitWatch.Leave(was); }
        }

        /// <summary>
        /// The newest foe the local player killed, recently and nearby.
        /// A consumed foe is not offered again.
        /// </summary>
        internal static Fallen LastFallen(Vector3 near)
        {
            Fallen found = null;
            foreach (Fallen one in Recent)
            {
                // Only the local player's unconsumed kills count, no older than 30 s and within 25
                // of the point. The newest of those wins.
                if (!one.Mine) continue;
                if (Time.time - one.When > FallenMemory) continue;
                if (Vector3.Distance(one.At, near) > FallenReach) continue;
                if (found == null || one.When > found.When) found = one;
            }
            return found;
        }

        /// <summary>
        /// Only the ownership flag is cleared, so the foe stays in Recent and FallenAt can still
        /// find it.
        /// </summary>
        internal static void Consume(Fallen one) { if (one != null) one.Mine = false; }

        /// <summary>The nearest remembered foe within reach.</summary>
        internal static Fallen FallenAt(Vector3 near, float reach)
        {
            Fallen found = null;
            // The bound shrinks to each closer match, so the nearest wins; on a tie the later
            // entry wins. Ownership and age are not checked here.
            float bound = reach;
            foreach (Fallen one in Recent)
            {
                float distance = Vector3.Distance(one.At, near);
                if (distance <= bound) { bound = distance; found = one; }
            }
            return found;
        }

        /// <summary>Writes down a foe that has gone, while the body still remembers its kind.</summary>
        internal static void Died(Character who, HitData last)
        {
            // Players are never recorded.
            if (who == null || who.IsPlayer()) return;

            Player self = Player.m_localPlayer;
            Character killer = null;
            // With no attacker the killer stays null, which records an empty Killer and never
            // counts as the local player's kill.
            if (last != null && !last.m_attacker.IsNone()) killer = last.GetAttacker();

            // Boss kills are recorded but never marked as the local player's.
            Recent.Add(new Fallen { Prefab = Utils.GetPrefabName(who.gameObject), Level = who.GetLevel(), At = who.transform.position, Killer = killer != null ? (killer is Player p ? p.GetPlayerName() : killer.m_name) : "", When = Time.time, Mine = self != null && killer == self && !who.IsBoss() });
            while (Recent.Count > 24) Recent.RemoveAt(0);
        }

        /// <summary>Every blow the local player is dealt, with it still in hand.</summary>
        internal static void Hurt(HitData hit)
        {
            // Each listener is isolated, so one that throws does not stop the rest.
            foreach (Action<HitData> came in Hurts)
            {
                try { came(hit); }
                catch (Exception ex) { Plugin.Log.LogDebug("A signature listener tripped: " + ex.Message); }
            }
        }

        internal static void Tick(float dt)
        {
            // No ticks run without a local player.
            if (Player.m_localPlayer == null) return;
            foreach (Action<float> mark in Ticks)
            {
                try { mark(dt); }
                catch (Exception ex) { Plugin.Log.LogDebug("A signature tick tripped: " + ex.Message); }
            }
        }

        /// <summary>Clears the remembered foes and free casts, and tells every listener to forget.</summary>
        internal static void Forget()
        {
            Recent.Clear();
            Free.Clear();
            foreach (Action once in Forgets) once();
        }

        internal static readonly List<Action<float>> Ticks = new List<Action<float>>();
        internal static readonly List<Action<HitData>> Hurts = new List<Action<HitData>>();
        internal static readonly List<Action> Forgets = new List<Action>();

        internal const string Kind = "sig";

        // The most recent foes that died, at most 24.
        private static readonly List<Fallen> Recent = new List<Fallen>();
        private static readonly HashSet<int> Free = new HashSet<int>();
        /// <summary>
        /// Seconds, compared against Time.time.
        /// </summary>
        internal const float FallenMemory = 30f;
        /// <summary>
        /// Distance in world units.
        /// </summary>
        internal const float FallenReach = 25f;
    }

    /// <summary>A foe that died nearby: its kind and level, where and when, who struck last, and whether it is still the local player's own kill to use.</summary>
    internal sealed class Fallen
    {
        internal string Prefab = "";
        internal int Level;
        internal Vector3 At;
        internal string Killer = "";
        internal float When;
        internal bool Mine;
    }
}
