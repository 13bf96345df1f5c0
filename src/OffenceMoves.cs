/*
 * Holds the offensive arts of Megin: the shared helpers every offensive art kind calls on, the
 * broadcast of an art's look to nearby players, the module that wires these into the lodge, a
 * patch that takes conjured weapons back before a grave is made, and the store of damage the local
 * hunter has taken. A kind's Run works out targets and damage through Off, lands blows through
 * Off.Strike or Off.Area, and calls Off.Play to show the look. Play then sends that look through
 * OffenceNet, whose receiver replays it with sending turned off. Off keeps per-art turn counters
 * and OffenceStore keeps damage totals; OffenceModule.WorldEnd clears both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using MidgardPlus.Api;
using Splatform;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// What every offensive art kind has in common. Each kind runs its art
    /// and shows its look; being ready, ticking and forgetting are optional.
    /// </summary>
    internal abstract class OffenceKind : IArtKind
    {
        /// <summary>
        /// The key Arts.Find looks kinds up by; Play matches it against an art's kind.
        /// </summary>
        public abstract string Id { get; }
        public abstract bool Run(Player player, Live live, ArtInfo art);
        /// <summary>
        /// Draws the look only and lands no blows, because Play calls it again on every client that
        /// receives the look.
        /// </summary>
        internal abstract void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f);

        /// <summary>
        /// An empty string means the art may be used; any other value is a text key naming why not.
        /// </summary>
        public virtual string Ready(Player player, Live live, ArtInfo art) => "";
        public virtual void Tick(Player player, float dt) { }
        public virtual void Forget() { }
    }

    /// <summary>What is common to every offensive art of Megin.</summary>
    internal static class Off
    {
        /// <summary>
        /// These four are text keys handed to Refuse or Say, not messages in their own right.
        /// </summary>
        internal const string Busy = "lodge_arts_b_busy";
        internal const string NoTarget = "lodge_cast_no_target";
        internal const string Boss = "lodge_cast_boss";
        internal const string TooStrong = "lodge_arts_b_too_strong";

        /// <summary>The damage type an offensive art carries.</summary>
        internal static string Element(ArtInfo art)
        {
            return OffenceMaths.ElementOf(art.S("element", ""), art.visual);
        }

        /// <summary>
        /// Any element that is not one of the five named falls back to Blunt, including the empty
        /// string ElementOf may return.
        /// </summary>
        internal static HitData.DamageType Type(ArtInfo art)
        {
            switch (Element(art))
            {
                case "fire": return HitData.DamageType.Fire;
                case "frost": return HitData.DamageType.Frost;
                case "lightning": return HitData.DamageType.Lightning;
                case "poison": return HitData.DamageType.Poison;
                case "spirit": return HitData.DamageType.Spirit;
                default: return HitData.DamageType.Blunt;
            }
        }

        /// <summary>Fixes the element of a live art from its definition.</summary>
        internal static void Prime(Live live, ArtInfo art)
        {
            // Stored on the live art so that Strike can read it for every blow without resolving
            // the element again.
            live.Element = Type(art);
        }

        /// <summary>The multiplier every one of these damage formulas reads.</summary>
        internal static float Scale(ArtInfo art)
        {
            // An art's own coefScale wins; otherwise the default for its tier from the book is
            // used.
            return art.F("coefScale", ArtBook.CoefScale(art.tier));
        }

        /// <summary>
        /// The damage behind a coefficient of 1.0.
        /// The live figure is used when there is one, the formula otherwise.
        /// </summary>
        internal static float Unit(Live live, ArtInfo art)
        {
            Built built = live.Built;
            float coef = live.Shape != null ? live.Shape.coef : 0f;
            // When a built damage and a shape coefficient exist, the unit is worked back from
            // them: damage 60 at coef 1.5 gives a unit of 40.
            if (coef > 0.001f && built.Damage > 0f) return built.Damage / coef;
            float boost = live.Def != null ? ArtRules.Boost(live.Def.tier) : 1f;
            // Without them the unit is built from its parts, each clamped so that no negative
            // factor can flip the sign: Strength counts as at least 0.1 and the tier boost as at
            // least 1.
            return Mathf.Max(0f, built.Might) * Mathf.Max(.1f, built.Strength) *
                Mathf.Max(0f, built.Wheel) * Mathf.Max(1f, boost);
        }

        internal static float Hit(Live live, ArtInfo art, float coef)
        {
            return OffenceMaths.Hit(Unit(live, art), coef, Scale(art));
        }

        internal static Color Tone(Live live)
        {
            return MeginFx.Tone(live.Own);
        }

        internal static Color Tone(Character who)
        {
            Player player = who as Player;
            return MeginFx.Tone(player != null ? Lodge.AffinityOf(player) : Affinity.None);
        }

        internal static Color Hue(ArtInfo art, Color tone)
        {
            return Spectacle.Hue(Element(art), tone);
        }

        internal static string Visual(ArtInfo art, int index)
        {
            // An art with no visuals yields an empty string; any index past either end is clamped
            // to the first or last visual.
            if (art.visual.Count == 0) return "";
            return art.visual[Mathf.Clamp(index, 0, art.visual.Count - 1)];
        }

        internal static bool Alive(Player player)
        {
            return Shapes.Alive(player);
        }

        internal static bool On(ArtInfo art)
        {
            return ArtRules.Live(art);
        }

        internal static void Run(IEnumerator work)
        {
            MidgardApi.Run(work);
        }

        internal static bool Refuse(string key)
        {
            // Sets the reason where the caller of Run can read it, and returns false so that a
            // kind can write return Off.Refuse(key).
            Shapes.Problem = key;
            return false;
        }

        internal static void Say(Player player, string key, params object[] args)
        {
            if (player != null)
                player.Message(MessageHud.MessageType.Center, TextApi.T(key, args));
        }

        internal static Vector3 Flat(Vector3 way)
        {
            way.y = 0f;
            // A direction that is nearly vertical has no usable flat part, so straight forward is
            // used instead of normalizing a near-zero vector.
            return way.sqrMagnitude > .001f ? way.normalized : Vector3.forward;
        }

        internal static Vector3 Look(Player player)
        {
            // Falls back to the body's facing when the look direction is close to zero.
            Vector3 dir = player.GetLookDir();
            return dir.sqrMagnitude > .001f ? dir.normalized : player.transform.forward;
        }

        internal static int Next(Player player, ArtInfo art, int count)
        {
            // Turns are counted by art id alone, so the player argument has no effect on the
            // count.
            string key = art.id;
            int turn;
            Turns.TryGetValue(key, out turn);
            // The counter goes up on every call; the first call for an art passes 0 to Cycle.
            Turns[key] = turn + 1;
            return OffenceMaths.Cycle(turn, count);
        }

        /// <summary>What stops there being a target, or who it may be.</summary>
        internal static string Target(Player player, Live live, float range, bool bossesToo)
        {
            // The held target is kept only while it lives and may still be hit; otherwise a new
            // one is aimed for, never searching closer than 3 units.
            if (live.Target == null || live.Target.IsDead() || !PowerApi.CanHit(player, live.Target, live.HitPlayers))
                live.Target = Blows.Aimed(player, Mathf.Max(3f, range), live.HitPlayers);
            if (live.Target == null) return NoTarget;
            if (!bossesToo && live.Target.IsBoss()) return Boss;
            // An empty string means the target is fine; otherwise the text key of the reason is
            // returned.
            return "";
        }

        internal static bool Controllable(Character who, ArtInfo art)
        {
            if (who == null || who.IsDead() || who.IsBoss() || who.IsPlayer()) return false;
            // A maxStars of -1, or any negative, means no limit. Stars are level minus one, so a
            // level 3 creature has 2 stars and is refused when maxStars is 1.
            int max = art.I("maxStars", -1);
            return max < 0 || who.GetLevel() - 1 <= max;
        }

        internal static ZNetView Own(Character who)
        {
            ZNetView net = who != null ? who.GetComponent<ZNetView>() : null;
            if (net == null || !net.IsValid()) return null;
            // Ownership is claimed so that changes made through this view come from this client.
            if (!net.IsOwner()) net.ClaimOwnership();
            return net;
        }

        internal static bool Strike(Player player, Live live, Character who, float damage, float push, Vector3 dir)
        {
            if (who == null || who.IsDead()) return false;
            // The live art is registered with HitWatch for the length of the blow. The prior one
            // is restored in the finally block, so nested strikes put back the outer art even when
            // a blow throws.
            Live prior = HitWatch.Enter(live);
            try
            {
                // Stagger is never passed below 1. Struck counts only the blows that Blows.Strike
                // reports as landed.
                if (Blows.Strike(player, who, damage, live.Element, push, Mathf.Max(1f, live.Built.Stagger), dir, live.HitPlayers))
                {
                    live.Struck++;
                    return true;
                }
            }
            finally
            {
                HitWatch.Leave(prior);
            }
            return false;
        }

        internal static bool Typed(Player player, Live live, Character who, HitData.DamageType type, float damage, float push, Vector3 dir)
        {
            // The element is changed only for this one blow and restored in the finally block, so
            // the art's own element survives even if the strike throws.
            HitData.DamageType prior = live.Element;
            live.Element = type;
            try
            {
                return Strike(player, live, who, damage, push, dir);
            }
            finally
            {
                live.Element = prior;
            }
        }

        private static readonly List<Character> Near = new List<Character>();

        internal static int Area(Player player, Live live, Vector3 at, float radius, float damage, float push, List<Character> struck = null)
        {
            // The query is made a unit wider than the radius, and at least 1.5, so that large
            // creatures whose centre lies just outside still come back for the test below.
            Blows.InRange(player, at, Mathf.Max(.5f, radius) + 1f, live.HitPlayers, Near);
            // The shared buffer is copied and cleared before any blow lands, so it is free again
            // while the strikes run.
            List<Character> within = new List<Character>(Near);
            within.RemoveAll(delegate(Character who)
            {
                // Distance is measured on the ground plane and widened by the creature's own
                // radius. At radius 4, a creature of radius 0.5 whose centre is 4.3 away is kept,
                // since 4.3 does not exceed 4.5.
                return Vector3.Distance(Planar(who.transform.position), Planar(at)) > radius + who.GetRadius();
            });
            Near.Clear();
            int hit = 0;
            for (int index = 0; index < within.Count; index++)
            {
                Character who = within[index];
                Vector3 away = who.transform.position - at;
                away.y = 0f;
                // A creature standing almost exactly on the point has no direction away from it,
                // so it is pushed along the caster's facing instead.
                if (Strike(player, live, who, damage, push,
                    away.sqrMagnitude > .01f ? away : player.transform.forward))
                {
                    hit++;
                    if (struck != null) struck.Add(who);
                }
            }
            // Returns the number of blows that landed, which may be lower than the number of
            // creatures in reach.
            return hit;
        }

        private static Vector3 Planar(Vector3 at)
        {
            at.y = 0f;
            return at;
        }

        /// <summary>Everyone near a point that an art is allowed to hit.</summary>
        internal static void Foes(Player player, Vector3 at, float radius, List<Character> into)
        {
            // Unlike Area, this search never includes players, and its radius is never below 0.5.
            Blows.InRange(player, at, Mathf.Max(.5f, radius), false, into);
        }

        internal static void Cone(Player player, Vector3 from, Vector3 way, float range, float angle, List<Character> into)
        {
            // The cone direction is flattened first, so the cone lies level whatever the pitch of
            // the look.
            Shapes.InCone(player, from, Flat(way), range, angle, false, into);
        }

        // ----- making something stop fighting ------------------------------
        //
        // An enemy carries its own idea of who it is going to kill next.
        // Taking the prey away and calming it down is what actually turns it.
        // The fields and the method are looked up once, and anything that
        // cannot be found is simply left alone.

        private static AccessTools.FieldRef<MonsterAI, Character> _target;
        /// <summary>
        /// Set by Bind to a field that holds a fall's starting height; Soft writes to it.
        /// </summary>
        private static AccessTools.FieldRef<Character, float> _air;
        private static Action<BaseAI, bool> _alert;
        /// <summary>
        /// Makes Bind run its lookups a single time. Because it is set before the lookups, a failed
        /// lookup is never retried.
        /// </summary>
        private static bool _bound;

        /// <summary>
        /// Each lookup is guarded by itself, so one missing member leaves only its own accessor
        /// null. Every user checks for null and skips that step.
        /// </summary>
        private static void Bind()
        {
            if (_bound) return;
            _bound = true;
            try
            {
                _target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
            }
            catch (Exception)
            {
                _target = null;
            }
            try
            {
                _air = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
            }
            catch (Exception)
            {
                _air = null;
            }
            try
            {
                MethodInfo method = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
                _alert = method != null ?
                    (Action<BaseAI, bool>)Delegate.CreateDelegate(typeof(Action<BaseAI, bool>), method) : null;
            }
            catch (Exception)
            {
                _alert = null;
            }
        }

        /// <summary>
        /// Clears an enemy's idea of who it is going to kill next, and takes
        /// it out of its alerted state.
        /// </summary>
        internal static void Forgets(Character who)
        {
            Bind();
            MonsterAI mind = who != null ? who.GetComponent<MonsterAI>() : null;
            if (mind == null) return;
            // Only creatures with a MonsterAI are changed; nothing else is touched.
            if (_target != null) _target(mind) = null;
            if (_alert != null) _alert(mind, false);
        }

        /// <summary>
        /// Sets a target by hand, for the one thing that is being sent at an
        /// enemy rather than an enemy that is choosing its own.
        /// </summary>
        internal static void Hunts(Character who, Character prey)
        {
            Bind();
            MonsterAI mind = who != null ? who.GetComponent<MonsterAI>() : null;
            // Does nothing unless the creature has a MonsterAI, the field was found, and the prey
            // is not null.
            if (mind != null && _target != null && prey != null) _target(mind) = prey;
        }

        /// <summary>Who a monster is currently trying to kill.</summary>
        internal static Character Hunting(Character who)
        {
            MonsterAI mind = who != null ? who.GetComponent<MonsterAI>() : null;
            return mind != null ? mind.GetTargetCreature() : null;
        }

        /// <summary>
        /// Sets the height a fall is measured from to where the caster stands
        /// now, so that what came before does not count towards the landing.
        /// </summary>
        internal static void Soft(Player player)
        {
            Bind();
            // Writing the current height into the field leaves no height from before to be counted
            // when the player lands.
            if (player != null && _air != null) _air(player) = player.transform.position.y;
        }

        /// <summary>
        /// Puts a creature somewhere else and stops it moving. The transform
        /// and the body are both set, taking ownership of a creature first.
        /// </summary>
        internal static void Move(Character who, Vector3 to)
        {
            if (who == null) return;
            // Players are moved as they are, while any other creature is claimed first so that its
            // new place is the one kept.
            if (!who.IsPlayer()) Own(who);
            Rigidbody body = who.GetComponent<Rigidbody>();
            who.transform.position = to;
            if (body != null)
            {
                body.position = to;
                // Velocity is zeroed so that the body does not carry its old motion away from the
                // new place.
                body.linearVelocity = Vector3.zero;
            }
            // Pushes the new positions into physics right away, so that queries made in the same
            // frame see the creature where it now stands.
            Physics.SyncTransforms();
        }

        /// <summary>Sets a creature's velocity outright.</summary>
        internal static void Shove(Character who, Vector3 velocity)
        {
            Rigidbody body = who != null ? who.GetComponent<Rigidbody>() : null;
            if (body != null) body.linearVelocity = velocity;
        }

        /// <summary>Where the ground is under a point.</summary>
        internal static Vector3 Floor(Vector3 at)
        {
            // Hands the point to Blows.Floor and returns whatever it gives.
            return Blows.Floor(at);
        }

        internal static bool Knows(Player player, string artId)
        {
            LodgeState state = player != null ? Lodge.State(player) : null;
            return state != null && state.arts != null && state.arts.Contains(artId);
        }

        internal static void Play(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f, bool tell = true)
        {
            if (who == null || art == null) return;
            // Arts whose kind is not registered as an OffenceKind are shown nothing, and nothing
            // is sent either.
            OffenceKind kind = Arts.Find(art.kind) as OffenceKind;
            if (kind == null) return;
            try { kind.Show(who, art, step, at, dir, f); }
            catch (Exception error)
            {
                // A failing look is logged at debug level. The broadcast below still goes out, so
                // others may see what this client could not.
                Plugin.Log.LogDebug("A Megin art look could not be shown: " + error.Message);
            }
            // Only the local player's own looks are sent, and Seen calls with tell false, so a
            // received look is never sent on again.
            if (tell && who == Player.m_localPlayer) OffenceNet.Send(art.id, step, at, dir, f);
        }

        /// <summary>
        /// Fills the shape and the size in where only the art defines them,
        /// and raises the damage to what the book calls for when it has not
        /// been set at all. The rest is carried over as it is.
        /// </summary>
        internal static Live Patch(Live live, ArtInfo art, string shapeId, float coef)
        {
            // Returns null when the shape id is unknown; callers must be ready for that.
            ShapeInfo solid = Catalog.Shape(shapeId);
            if (solid == null) return null;
            // Works on a copy, so the Built of the live art passed in is left as it was.
            Built build = live.Built.Copy();
            // Wheel stretches reach and duration: with Wheel 1.2, a shape range of 10 becomes 12.
            // A Wheel below 0.1 is treated as 0.1.
            float boost = Mathf.Max(.1f, build.Wheel);
            if (build.Range <= 0f) build.Range = solid.range * boost;
            if (build.Radius <= 0f) build.Radius = solid.radius;
            if (build.Time <= 0f) build.Time = solid.time * boost;
            // Shapes that give no speed of their own move at 30.
            if (build.Speed <= 0f) build.Speed = solid.speed > 0f ? solid.speed : 30f;
            if (build.Tick <= 0f) build.Tick = solid.tick;
            build.Count = Mathf.Max(build.Count, 1);
            // An art with a root entry takes an amount of 1 instead of the shape's own.
            if (build.Amount <= 0f) build.Amount = art.Has("root") ? 1f : solid.amount;
            // Damage is reckoned through Unit from the incoming live art's shape and figures, with
            // the given coef, or the new shape's when none is given.
            if (build.Damage <= 0f) build.Damage = Hit(live, art, coef > 0f ? coef : solid.coef);
            // A new Live is returned so the caller can hold both; every field is copied except
            // Shape and Built.
            return new Live
            {
                Slot = live.Slot,
                Def = live.Def,
                Shape = solid,
                Built = build,
                Own = live.Own,
                Element = live.Element,
                Trigger = live.Trigger,
                Target = live.Target,
                Point = live.Point,
                HitPlayers = live.HitPlayers,
                Single = live.Single,
                Cost = live.Cost,
                Runes = live.Runes,
                Tier = live.Tier,
                Master = live.Master,
                Size = live.Size,
                Sworn = live.Sworn
            };
        }

        internal static void Forget()
        {
            Turns.Clear();
        }

        private static readonly Dictionary<string, int> Turns = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Shows the look of an offensive art to the other hunters near enough
    /// to see it.
    /// </summary>
    internal static class OffenceNet
    {
        /// <summary>
        /// Sender and receiver must both know this RPC name for a look to arrive.
        /// </summary>
        internal const string RpcLook = "MPL_ArtB_Look";
        /// <summary>
        /// Looks farther than 90 units from the listener are dropped; the test compares squared
        /// distances, against 8100.
        /// </summary>
        private const float Far = 90f;

        private static ZRoutedRpc _registered;

        internal static void Ensure()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registers once per RPC instance; when a new world brings a new instance, the handler
            // is registered on it again.
            if (rpc == null || rpc == _registered) return;
            _registered = rpc;
            rpc.Register<ZPackage>(RpcLook, Seen);
        }

        internal static void Send(string art, int step, Vector3 at, Vector3 dir, float f)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            Ensure();
            ZPackage package = new ZPackage();
            package.Write(player.GetZDOID());
            package.Write(art ?? "");
            package.Write(step);
            package.Write(at);
            package.Write(dir);
            package.Write(f);
            // The routed target 0 sends the package to every peer. It is written in the same order
            // Seen reads it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcLook, new object[] { package });
        }

        private static void Seen(long sender, ZPackage package)
        {
            try
            {
                ZDOID who = package.ReadZDOID();
                string artId = package.ReadString();
                int step = package.ReadInt();
                Vector3 at = package.ReadVector3();
                Vector3 dir = package.ReadVector3();
                float f = package.ReadSingle();
                Player local = Player.m_localPlayer;
                // The sender's own echo is ignored, and so is everything while the lodge is off.
                if (!Lodge.On || local == null || who == local.GetZDOID()) return;
                if ((at - local.transform.position).sqrMagnitude > Far * Far) return;
                ArtInfo art = ArtBook.Art(artId);
                GameObject place = ZNetScene.instance != null ?
                    ZNetScene.instance.FindInstance(who) : null;
                Character caster = place != null ? place.GetComponent<Character>() : null;
                if (art == null || caster == null) return;
                // Only arts whose kind belongs to the offensive group "B" are replayed; any other
                // art id in a package is ignored.
                if (!ArtKinds.Owner(art.kind).Equals("B")) return;
                // tell is false, so the replayed look is not broadcast again.
                Off.Play(caster, art, step, at, dir, f, false);
            }
            catch (Exception error)
            {
                // A package that cannot be read is logged at debug level and dropped.
                Plugin.Log.LogDebug("A Megin art look from another hunter could not be read: " + error.Message);
            }
        }
    }

    internal sealed class OffenceModule : ILodgeModule
    {
        /// <summary>
        /// The lodge reads this number to place the module among the others.
        /// </summary>
        public int Order { get { return 57; } }

        public void Init(BaseUnityPlugin plugin)
        {
            // Every hurt the lodge reports reaches OffenceStore, even if the patching below fails.
            Signatures.Hurts.Add(OffenceStore.Hurt);
            try
            {
                _harmony = new Harmony("midgardplus.lodge.arts.offence");
                // A patch failure is logged and the session goes on without it, so conjured
                // weapons may then stay with the body at death.
                _harmony.PatchAll(typeof(OffencePatches));
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Conjured Megin weapons may fall into a grave in this session: " + error.Message);
            }
            try
            {
                // Items are registered once the base prefabs exist; if the hook fails, they cannot
                // be made this session.
                PrefabManager.OnVanillaPrefabsAvailable += ArtItems.Register;
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("The conjured Megin weapons cannot be made in this session: " + error.Message);
            }
        }

        private static Harmony _harmony;

        public void WorldStart()
        {
            // The RPC is registered as each world starts, because a new world brings a new RPC
            // instance.
            OffenceNet.Ensure();
            ArtItems.WorldStart();
        }

        public void WorldEnd()
        {
            // Turn counters and stored damage are cleared so that nothing carries into the next
            // world.
            Off.Forget();
            OffenceStore.Forget();
        }
    }

    /// <summary>Takes the conjured weapons back before a hunter's grave is made.</summary>
    [HarmonyPatch]
    internal static class OffencePatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        private static void Grave(Player __instance)
        {
            // Runs before the grave is made, and only for the local player, so the conjured
            // weapons are gone before its contents are gathered.
            if (__instance != null && __instance == Player.m_localPlayer)
                ArtItems.Sweep(__instance, true);
        }
    }

    /// <summary>
    /// The damage the hunter has taken, kept between blows so that an art
    /// can answer it, and who dealt it lately. It is his own, and it does
    /// not travel.
    /// </summary>
    internal static class OffenceStore
    {
        /// <summary>
        /// Stored is capped here: with 850 stored, a hit of 80 leaves 900, not 930.
        /// </summary>
        internal const float Most = 900f;

        internal static float Stored;
        internal static readonly List<KeyValuePair<Character, float>> Recent = new List<KeyValuePair<Character, float>>();

        internal static void Hurt(HitData hit)
        {
            if (hit == null) return;
            float dealt = hit.GetTotalDamage();
            // Only positive damage is stored, while an attacker is recorded below even when it
            // dealt none.
            if (dealt > 0f) Stored = Mathf.Min(Most, Stored + dealt);
            Character from = hit.GetAttacker();
            if (from == null) return;
            Recent.Add(new KeyValuePair<Character, float>(from, dealt));
            // At most 32 entries are kept; the oldest is dropped first.
            if (Recent.Count > 32) Recent.RemoveAt(0);
        }

        internal static float Take()
        {
            // Hands back everything stored and starts again from zero, so an art spends it once.
            float taken = Stored;
            Stored = 0f;
            return taken;
        }

        internal static float From(Character who)
        {
            float sum = 0f;
            // Walks backwards so that removing an entry does not skip the one after it. The
            // attacker's entries are consumed as they are summed.
            for (int index = Recent.Count - 1; index >= 0; index--)
            {
                if (Recent[index].Key != who) continue;
                sum += Recent[index].Value;
                Recent.RemoveAt(index);
            }
            // A creature with no entries gives 0.
            return sum;
        }

        internal static void Forget()
        {
            Stored = 0f;
            Recent.Clear();
        }
    }
}
