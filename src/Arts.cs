using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Megin arts: the shapes a thrower may command. Each runs through here, so a
    // word of power only comes to anything when its art is there too.
    //
    // Each kind is one small class. A kind's job is to say when it is ready and
    // what running means; the checks and the cost around it are the same for all.
    internal interface IArtKind
    {
        /// <summary>
        /// Must be a name ArtKinds knows, or Register refuses the kind.
        /// </summary>
        string Id { get; }

        // "" when the art runs now; otherwise the message key for why not
        // (lodge_cast_recharge, lodge_cast_art_not_ready, lodge_cast_art_missing).
        string Ready(Player player, Live live, ArtInfo art);

        /// <summary>
        /// True only when the art ran. Only then is a charge spent.
        /// </summary>
        bool Run(Player player, Live live, ArtInfo art);

        // Arts that cost the thrower something from minute to minute (a casting)
        // have a moment for it that is not the throw.
        void Tick(Player player, float dt);

        // Back to nothing, and nothing kept in the world besides.
        void Forget();
    }

    // Registers every kind and answers for them: which runner an art has,
    // whether it is ready, and what happens when it runs.
    internal static class Arts
    {
        /// <summary>
        /// The shape kind that marks a shape as an art.
        /// </summary>
        internal const string Kind = "art";
        internal const string Missing = "lodge_cast_art_missing";
        internal const string Later = "lodge_cast_later";

        private static readonly KindRegistry<IArtKind> Registry = new KindRegistry<IArtKind>();
        private static bool _registered;

        private static void RegisterOffence()
        {
            Register(new ProjectileKind());
            Register(new VolleyKind());
            Register(new BeamKind());
            Register(new BurstKind());
            Register(new MeleeKind());
            Register(new MarkKind());
            Register(new ZoneKind());
            Register(new BindKind());
            Register(new BlinkKind());
            Register(new MarkMoveKind());
            Register(new ForgeKind());
        }

        /// <summary>
        /// Each kind here registers an ArtStub, so its arts always answer lodge_cast_art_not_ready
        /// and never run.
        /// </summary>
        private static void RegisterBeings()
        {
            Register(new ArtStub("summon_beast"));
            Register(new ArtStub("summon_double"));
            Register(new ArtStub("control_creature"));
            Register(new ArtStub("control_object"));
            Register(new ArtStub("pocket_space"));
            Register(new ArtStub("transform_self"));
            Register(new ArtStub("steal_power"));
        }

        private static void RegisterSupport()
        {
            Register(new ArtStub("buff_self"));
            Register(new ArtStub("buff_ally"));
            Register(new ArtStub("heal"));
            Register(new ArtStub("shield"));
            Register(new ArtStub("stealth"));
            Register(new ArtStub("sense_reveal"));
            Register(new ArtStub("counter_store"));
            Register(new ArtStub("cleanse"));
            Register(new ArtStub("stance"));
        }

        internal static void RegisterAll()
        {
            if (_registered) return;
            // Set before registering, so the lookup-time calls from RunnerOf do nothing after the
            // first one.
            _registered = true;
            // Real runners must come before the gap-filling stubs. Register replaces entries, and
            // the stub loop only covers names still missing.
            RegisterOffence();
            RegisterBeings();
            RegisterSupport();
            // Any kind still without a runner refuses by its own name.
            foreach (var id in Registry.Missing())
                Register(new ArtStub(id));
        }

        internal static void Register(IArtKind kind)
        {
            // Logs for a null kind, an empty id or a name the book does not know.
            if (kind != null && Registry.Register(kind.Id, kind)) return;
            Plugin.Log.LogWarning("A Megin art kind with an unknown name was not registered: " + (kind != null ? kind.Id : "none"));
        }

        internal static IArtKind Find(string id) => Registry.Find(id);

        internal static IEnumerable<string> Registered => Registry.Ids;

        /// <summary>
        /// Needs both the "art" shape kind and an entry in the book.
        /// </summary>
        internal static bool Knows(ShapeInfo shape) =>
            shape != null && shape.kind == Kind && ArtBook.ByShape(shape.id) != null;

        /// <summary>
        /// live and live.Shape must not be null. Returns "" when the art may run now.
        /// </summary>
        internal static string Ready(Player player, Live live)
        {
            var art = ArtBook.ByShape(live.Shape.id);
            if (art == null) return Missing;
            // An art that is not live, or whose tier is off, answers "later". A null Def skips the
            // tier check.
            if (!ArtRules.Live(art) || (live.Def != null && !ArtRules.TierOn(live.Def.tier))) return Later;
            var runner = RunnerOf(art);
            if (runner == null) return Missing;
            try
            {
                // A runner that answers null counts as ready.
                return runner.Ready(player, live, art) ?? "";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The Megin art " + art.id + " could not get ready: " + e.Message);
                // A runner that throws reads as missing, never as ready.
                return Missing;
            }
        }

        internal static bool Run(Player player, Live live)
        {
            // Does not repeat the Ready checks. RunnerOf accepts a null art.
            var art = ArtBook.ByShape(live.Shape.id);
            var runner = RunnerOf(art);
            if (art == null || runner == null) return false;
            bool ran;
            try
            {
                ran = runner.Run(player, live, art);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The Megin art " + art.id + " failed: " + e.Message);
                return false;
            }
            // A charge is spent only after a run returns true. A throw or false costs nothing.
            if (ran) ArtOaths.Used(player, live);
            return ran;
        }

        internal static void Tick(Player player, float dt)
        {
            // Works from a copy of the names, so a Tick that changes the registry cannot break the
            // loop over the dictionary.
            foreach (var id in new List<string>(Registry.Ids))
            {
                var kind = Registry.Find(id);
                try
                {
                    if (kind != null) kind.Tick(player, dt);
                }
                catch (Exception e)
                {
                    // The "tick:" prefix keeps this warning apart from RunnerOf's warning for the
                    // same kind name.
                    if (Registry.WarnOnce("tick:" + id))
                        Plugin.Log.LogWarning("The Megin art kind " + id + " stumbled on a tick: " + e.Message);
                }
            }
        }

        internal static void Forget()
        {
            // Works from a copy for the same reason as Tick. One kind failing does not stop the
            // rest from forgetting.
            foreach (var id in new List<string>(Registry.Ids))
            {
                try
                {
                    Registry.Find(id)?.Forget();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("The Megin art kind " + id + " could not forget: " + e.Message);
                }
            }
            ArtOaths.Forget();
        }

        /// <summary>
        /// Registers every kind on the first lookup. After that every known kind has a runner, so
        /// null means the art's kind is not in ArtKinds.
        /// </summary>
        private static IArtKind RunnerOf(ArtInfo art)
        {
            if (art == null) return null;
            RegisterAll();
            var runner = Registry.Find(art.kind);
            // Warns once for each kind name. A null kind shares the "" slot.
            if (runner == null && Registry.WarnOnce(art.kind))
                Plugin.Log.LogWarning("No runner is registered for the Megin art kind " + art.kind + ", so " + art.id + " refuses to cast.");
            return runner;
        }
    }

    // An art whose kind has no runner refuses, by that art's own name.
    internal sealed class ArtStub : IArtKind
    {
        // The key it always refuses with.
        internal const string NotReady = "lodge_cast_art_not_ready";

        private readonly string _id;

        internal ArtStub(string id)
        {
            // A null id becomes "", which Register refuses.
            _id = id ?? "";
        }

        public string Id => _id;

        public string Ready(Player player, Live live, ArtInfo art)
        {
            return NotReady;
        }

        public bool Run(Player player, Live live, ArtInfo art)
        {
            return false;
        }

        public void Tick(Player player, float dt)
        {
        }

        public void Forget()
        {
        }
    }

    // One kind's state between ticks: what it acts on and its marks in the
    // world while it lasts.
    internal sealed class ArtMark
    {
        internal ArtInfo Art;
        internal Live Live;
        /// <summary>
        /// Rule and Kind start as "" rather than null.
        /// </summary>
        internal string Rule = "";
        internal string Kind = "";
        internal Character Foe;
        internal Transform Thing;
        internal float Start;
        internal float Until;
        internal float Next;
        internal int Beats;
        internal float Value;
        internal float Paused;
        internal int Side;
        internal float Low;
        internal Minimap.PinData Pin;
        internal readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
        internal Vector3 Spot;
        internal bool Done;
    }
}
