using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // The 14 Megin forms: their ids, their families and tiers, and the plain
    // rules each family keeps, free of any game object so they can be checked
    // anywhere.
    public static class FormRules
    {
        /// <summary>
        /// A shape is only counted as a form when its kind is exactly this text (see Forms.Knows).
        /// </summary>
        public const string Kind = "form";
        public const string Fylgja = "fylgja";
        public const string Hollow = "hollow";
        public const string Bifrost = "bifrost";
        public const string Fetch = "fetch";
        public const string Nid = "nid";

        /// <summary>
        /// Every id is its family's name, an underscore, then the form. FamilyOf depends on this:
        /// "fylgja_raven" gives "fylgja".
        /// </summary>
        public const string Raven = "fylgja_raven";
        public const string Wolf = "fylgja_wolf";
        public const string Bear = "fylgja_bear";
        public const string Stash = "hollow_stash";
        public const string Hall = "hollow_hall";
        public const string GreatHall = "hollow_great";
        public const string Blink = "bifrost_blink";
        public const string Gate = "bifrost_gate";
        public const string Call = "bifrost_call";
        public const string Decoy = "fetch_decoy";
        public const string Twin = "fetch_twin";
        public const string NidFlee = "nid_flee";
        public const string NidHand = "nid_hand";
        public const string NidGreat = "nid_great";

        // Fourteen powers, five families.
        public static readonly string[] Families = new[] { Fylgja, Hollow, Bifrost, Fetch, Nid };
        /// <summary>
        /// Grouped by family in tier order. Of yields ids in this order.
        /// </summary>
        public static readonly string[] All = new[]
        {
            Raven, Wolf, Bear,
            Stash, Hall, GreatHall,
            Blink, Gate, Call,
            Decoy, Twin,
            NidFlee, NidHand, NidGreat
        };

        // Each form's tier inside its family.
        private static readonly System.Collections.Generic.Dictionary<string, int> TierMap =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal)
            {
                { Raven, 1 }, { Wolf, 2 }, { Bear, 3 },
                { Stash, 1 }, { Hall, 2 }, { GreatHall, 3 },
                { Blink, 1 }, { Gate, 2 }, { Call, 3 },
                { Decoy, 1 }, { Twin, 2 },
                { NidFlee, 1 }, { NidHand, 2 }, { NidGreat, 3 }
            };

        public const float WheelFloor = 0.5f;
        public const float WheelCeiling = 1.5f;
        public const float StrengthFloor = 0.5f;
        public const float StrengthCeiling = 2f;

        // Fylgja: who, and how long the help lasts
        public const int BeastsAtOnce = 1;
        public const float BeastLeash = 60f;
        public const float BeastShareCeiling = 1f;
        public const float RavenFlight = 3f;
        public const float RavenMarkSeconds = 10f;
        public const float GuardRadius = 10f;
        public const float FetchTaunt = 15f;
        public const float FetchAhead = 3f;
        public const float FetchFightShare = 0.3f;
        /// <summary>
        /// How far, in metres, a summon point may be from the caster's body.
        /// </summary>
        public const float SummonReach = 30f;
        /// <summary>
        /// The least number of seconds between two accepted summons from one sender.
        /// </summary>
        public const float SummonEvery = 5f;

        // Hollow hall: the bubble and the chest
        public const float HallBase = 4200f;
        public const float HallStep = 40f;
        public const int HallSlots = 15;
        public const float HallTall = 4f;
        public const float HallBandLow = 4150f;
        public const float HallBandHigh = 4800f;
        public const float HallWarn = 30f;
        public const float StashSeconds = 60f;
        public const float StashLeash = 5f;
        public const int ChestWidth = 5;
        public const int ChestHeight = 2;

        // Bifrost: marks, gates and the call
        public const float MarkCooldown = 3f;
        public const float MarkCostShare = 0.25f;
        public const float CallNear = 15f;
        public const float CallConsent = 12f;
        public const float BlinkFloor = 3f;
        public const float BlinkCeiling = 20f;

        // Nid: what makes each curse fire, and how long it sticks
        public const string Flee = "flee";
        public const string Hand = "hand";
        public const float FleeFloor = 8f;
        public const float FleeSlack = 6f;
        public const float StunCeiling = 4f;
        public const float BurnTicks = 4f;

        public static bool Ours(string shapeId) { return shapeId != null && TierMap.ContainsKey(shapeId); }

        public static string FamilyOf(string shapeId)
        {
            // An unknown or null id has no family, so family switches and Run find nothing for it.
            if (!Ours(shapeId)) return "";
            int dot = shapeId.IndexOf('_');
            return dot > 0 ? shapeId.Substring(0, dot) : "";
        }

        public static int TierOf(string shapeId)
        {
            int tier;
            // Zero means the id is not one of ours; real tiers start at 1.
            return shapeId != null && TierMap.TryGetValue(shapeId, out tier) ? tier : 0;
        }

        public static System.Collections.Generic.IEnumerable<string> Of(string family)
        {
            foreach (string id in All) if (FamilyOf(id) == family) yield return id;
        }

        // The wheel: a favourite path costs less, distrust dearer.
        public static float Efficiency(Affinity own, string family) { return WheelRules.FormCost(own, family); }

        // What the body is owed — the spell's cost, scaled by the wheel. Never negative.
        public static float MeginCost(float built, Affinity own, string family)
        {
            // The clamp keeps a negative wheel factor from giving a refund.
            return System.Math.Max(0f, built * Efficiency(own, family));
        }

        // The amount a cast was built with, as a share of what the shape owes,
        // kept inside [0.5, 2]. A shape that owes nothing, or a built amount
        // that is not a number, gives 1.
        public static float Strength(float builtAmount, float baseAmount)
        {
            // NaN must be caught here because Math.Max and Math.Min pass NaN straight through. An
            // infinite amount is still clamped to 2. For example, 150 built on a base of 100 gives
            // 1.5, and 300 gives 2.
            if (baseAmount <= 0f || float.IsNaN(builtAmount)) return 1f;
            return System.Math.Max(StrengthFloor, System.Math.Min(StrengthCeiling, builtAmount / baseAmount));
        }

        // ---- Fylgja: prefab to summon --------------------------------------

        public static string BeastPrefab(string shapeId)
        {
            switch (shapeId)
            {
                case Wolf: return "Wolf";
                case Bear: return "Bjorn";
                case Decoy: case Twin: return "Skeleton_Friendly";
                // Because this is empty, Summons is false for the raven. It flies on the caster's
                // machine and is never spawned.
                default: return "";              // a raven, or a shape that is not one of ours
            }
        }

        public static bool Summons(string shapeId) { return BeastPrefab(shapeId).Length > 0; }
        public static bool Follows(string shapeId) { return shapeId == Wolf || shapeId == Bear || shapeId == Twin; }
        public static bool Guards(string shapeId) { return shapeId == Bear; }
        public static bool Fights(string shapeId) { return shapeId == Wolf || shapeId == Bear || shapeId == Twin; }

        // The share of its blows a fighting shape lands: the twin's grows with
        // its built strength, the beasts' is the built amount. Kept in [0, 1].
        public static float HitShare(string shapeId, float amount, float strength)
        {
            if (!Fights(shapeId)) return 0f;
            // The twin's share is 0.3 times its strength: 0.3 at strength 1, 0.6 at strength 2. A
            // beast's share is the built amount as given.
            float share = shapeId == Twin ? FetchFightShare * strength : amount;
            return System.Math.Max(0f, System.Math.Min(1f, share));
        }

        // The time a body can hold a beast or a clone for, given its built time and
        // the shape's own — kept inside [1, 2x shape].
        public static float Life(float builtTime, float shapeTime)
        {
            // The shape's time is held at 1 or more, so the ceiling is never below 2. A 10 s shape
            // built for 30 s lives 20 s.
            float shape = System.Math.Max(1f, shapeTime);
            return System.Math.Max(1f, System.Math.Min(shape * 2f, builtTime));
        }

        // Whether a deadline has passed; zero means there is none.
        public static bool Expired(long nowTicks, long untilTicks)
        {
            // A deadline of zero or less never expires.
            return untilTicks > 0 && nowTicks >= untilTicks;
        }

        // Which of two casts a beast belongs to: the later one.
        public static bool Newest(long mine, long other) { return mine >= other; }

        // Why a summon request is refused, "" to allow.
        // gap is how far from the player, sinceLast how long since they last
        // called one, life how much time they say it gets.
        public static string SummonProblem(string shapeId, bool packOpen, float gap, float sinceLast, float life, float shapeTime)
        {
            // Checks run in this order and only the first failure is reported.
            if (!Summons(shapeId)) return "shape";
            if (!packOpen) return "off";
            if (gap > SummonReach) return "far";
            if (sinceLast < SummonEvery) return "soon";
            // Same ceiling as Life, with 0.01 of slack so a value rounded at the ceiling is not
            // refused.
            if (life <= 0f || life > System.Math.Max(1f, shapeTime) * 2f + 0.01f) return "life";
            return "";
        }

        // ---- Hollow Hall: bubbles, looks, chest ----------------------------

        // Each player its own place, by id.
        public static float HallHeight(long playerId)
        {
            // In C#, % keeps the sign of a negative id, so the slot is flipped. For example, -17
            // gives -2, then 2, then 4280.
            long slot = playerId % HallSlots;
            if (slot < 0) slot = -slot;
            return HallBase + slot * HallStep;
        }

        public static bool InHallBand(float y) { return y >= HallBandLow && y <= HallBandHigh; }

        // A hall is 2R tiles across, R rounded and held between 2 and 6, so
        // between 4 and 12. The stash is a chest, so no floor.
        public static int HallSize(string shapeId, float radius)
        {
            // Math.Round rounds halves to even, so a radius of 2.5 gives 2 (size 4) and 3.5 gives
            // 4 (size 8).
            int half = (int)System.Math.Round(System.Math.Max(2f, System.Math.Min(6f, radius)));
            return shapeId == Stash ? 0 : half * 2;
        }

        // How long the place keeps you: the built time, kept in [30, 1200];
        // the stash always 60 s.
        public static float Stay(string shapeId, float builtTime)
        {
            return shapeId == Stash ? StashSeconds
                : System.Math.Max(30f, System.Math.Min(1200f, builtTime));
        }

        // Whether to say how long is left: as it crosses 30 s, then 10 s.
        public static bool Warn(float leftBefore, float leftNow)
        {
            // A single call that drops from above 30 to 10 or below crosses both marks but still
            // returns true only once.
            return (leftBefore > HallWarn && leftNow <= HallWarn)
                || (leftBefore > 10f && leftNow <= 10f);
        }

        // Only what a portal would carry, unless portals carry everything.
        public static bool MayStore(bool itemTeleportable, bool teleportAll) { return itemTeleportable || teleportAll; }

        // ---- Bifrost: the gate between places ------------------------------

        // Whether a body may cross: its bag must pass a portal, and it must be
        // alive and not inside a hall.
        public static bool MayCross(bool bagTeleportable, bool inHall, bool dead)
        { return bagTeleportable && !dead && !inHall; }

        // The blink's metres: what was built for, held between 3 and 20.
        public static float BlinkMetres(float builtRange)
        { return System.Math.Max(BlinkFloor, System.Math.Min(BlinkCeiling, builtRange)); }

        // The gate's one step: no mark yet or a foreign world means "set",
        // out of reach "far", in reach "go".
        public static string GateStep(bool hasMark, bool sameWorld, float gap, float reach)
        {
            // A missing mark and a mark from another world give the same answer, so either one
            // sets a new mark.
            if (!hasMark || !sameWorld) return "set";
            return gap <= reach ? "go" : "far";
        }

        // Why a call is refused, "" to allow: neither side in a hall, not too
        // near and not beyond reach.
        public static string CallProblem(float gap, float reach, bool targetInHall, bool callerInHall)
        {
            if (callerInHall || targetInHall) return "hall";
            // A gap under 15 m is refused as "near". A gap exactly at reach is allowed.
            if (gap < CallNear) return "near";
            return gap > reach ? "far" : "";
        }

        // A call is accepted by crouching within the consent window.
        public static bool Consents(float askedAt, float now, bool crouching)
        {
            // A request timed later than now is refused. The 12 s window includes its last
            // instant.
            return crouching && now >= askedAt && now - askedAt <= CallConsent;
        }

        // ---- Nid: the curse's words and its size ---------------------------

        public static bool Watches(string shapeId, string condition)
        {
            switch (shapeId)
            {
                case NidFlee: return condition == Flee;
                case NidHand: return condition == Hand;
                // The great curse answers to both conditions. Any other shape answers to none.
                case NidGreat: return condition == Flee || condition == Hand;
                default: return false;
            }
        }

        // Whether the foe got decisively away: a gap wider than where it
        // started (at least 8 m) by more than 6 m.
        public static bool Fled(float startGap, float gap)
        {
            // If the foe starts 5 m away it must pass 14 m. If it starts 12 m away it must pass 18
            // m.
            return gap > System.Math.Max(startGap, FleeFloor) + FleeSlack;
        }

        // The stun's seconds, held between 0.5 and 4.
        public static float StunSeconds(float builtAmount)
        {
            return System.Math.Max(0.5f, System.Math.Min(StunCeiling, builtAmount));
        }

        // The burn's damage per tick: four ticks, so what was built for is
        // what lands in total.
        public static float BurnEach(float builtDamage)
        {
            // 20 built damage lands as 5 per tick. A negative amount deals nothing.
            return System.Math.Max(0f, builtDamage) / BurnTicks;
        }
    }
}
