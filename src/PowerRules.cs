using System;

namespace MidgardPlus.Lodge
{
    /// <summary>Everything one build is worth: damage, cooldown, reach.</summary>
    public sealed class Built
    {
        public float Damage;
        public float MeginCost;
        public float Cooldown;
        public float Range;
        public float Radius;
        public float Time;
        public float Speed;
        public float Push;
        public float Stagger;
        public int Count;
        public bool Twin;
        public bool Seeking;
        public float Leech;
        public float Amount;
        public float Tick;
        public float Spread;

        /// <summary>The slope every damage factor stands on.</summary>
        public float Might;

        /// <summary>Mastery this build was resolved at.</summary>
        public int Mastery;

        /// <summary>How the player's wheel bears on the family of the shape.</summary>
        public float Wheel = 1f;

        /// <summary>The budget's strength factor applied to damage.</summary>
        public float Strength = 1f;

        /// <summary>
        /// All fields are value types, so the shallow clone is a full, independent copy.
        /// </summary>
        public Built Copy()
        {
            return (Built)MemberwiseClone();
        }
    }

    /// <summary>
    /// The arithmetic of a power, with no engine in it.
    /// </summary>
    public static class PowerRules
    {
        /// <summary>
        /// The highest might allowed for the number of bosses defeated.
        /// </summary>
        public static float Ceiling(int bosses)
        {
            // The boss count is clamped into the table: a negative count reads 45, and eight or
            // more reads 180.
            return CeilingByBosses[Math.Max(0, Math.Min(CeilingByBosses.Length - 1, bosses))];
        }

        /// <summary>Read at the moment of the cast.</summary>
        public static Func<int> Bosses;

        public static float Might(int meginLevel)
        {
            // Level 0 or below gives 0, and level 50 gives 20 + 80 = 100. The level counts only up
            // to 100, which gives 180.
            float slope = meginLevel <= 0 ? 0f : 20f + 1.6f * Math.Min(100, meginLevel);
            Func<int> bosses = Bosses;
            if (bosses == null || slope <= 0f)
            {
                return slope;
            }
            int answered;
            try
            {
                answered = bosses();
            }
            catch (Exception)
            {
                // A failing boss count leaves might uncapped, unlike ShapeGate.Reached, which
                // closes the shape in that case.
                return slope;
            }
            // Example: level 50 with no boss defeated gives min(100, 45) = 45.
            return Math.Min(slope, Ceiling(answered));
        }

        public static float MaxMegin(int meginLevel)
        {
            // Level 1 gives 51.5, and level 100 and above gives 200.
            return meginLevel <= 0 ? 0f : 50f + 1.5f * Math.Min(100, meginLevel);
        }

        public static float Regen(int meginLevel)
        {
            // Level 100 and above gives 3.
            return meginLevel <= 0 ? 0f : 1f + 0.02f * Math.Min(100, meginLevel);
        }

        /// <summary>Ranks this build put in a mod.</summary>
        public static int Rank(PowerDef def, string mod)
        {
            if (def == null || def.mods == null)
            {
                return 0;
            }

            ModInfo info = Catalog.Mod(mod);
            if (info == null)
            {
                return 0;
            }

            foreach (PartRank part in def.mods)
            {
                if (part != null && part.id == mod)
                {
                    // The first entry for the mod wins. Its rank is kept between 1 and the mod's
                    // rank count, so a listed rank of 0 still counts as 1.
                    return Math.Max(1, Math.Min(info.ranks, part.rank));
                }
            }
            return 0;
        }

        /// <summary>The core build without mastery.</summary>
        public static Built Resolve(PowerDef def, Affinity own, int meginLevel)
        {
            return Resolve(def, own, meginLevel, 0);
        }

        /// <summary>
        /// The core, then the place on the path.
        /// </summary>
        public static Built Resolve(PowerDef def, Affinity own, int meginLevel, int mastery, LodgeState path, int moment = 0)
        {
            Built b = Resolve(def, own, meginLevel, mastery);
            if (path != null && def != null)
            {
                PathRules.Apply(b, Catalog.Shape(def.shape), path, moment);
            }
            return b;
        }

        /// <summary>
        /// One build from the shared data: the shape sets the base, each mod bends one
        /// number by its fixed percentage times its rank, then the strength, the affinity
        /// wheel, mastery and the art rules.
        /// </summary>
        public static Built Resolve(PowerDef def, Affinity own, int meginLevel, int mastery)
        {
            Built b = new Built();
            ShapeInfo s = def != null ? Catalog.Shape(def.shape) : null;
            if (s == null)
            {
                // An unknown shape yields an empty build: all numbers zero, with Wheel and
                // Strength at 1.
                return b;
            }

            float might = Might(meginLevel);
            float mighty = Rank(def, "mighty");
            b.Might = might;
            // Example: might 100 and coef 0.5, with mighty per 0.1 at rank 2, give 100 × 0.5 × 1.2
            // = 60.
            b.Damage = might * s.coef * (1f + Per("mighty") * mighty);
            b.Amount = s.amount;
            if (s.coef <= 0f)
            {
                // A meter is not hurt; mighty lengthens it instead.
                b.Amount = s.amount * (1f + Alt("mighty") * mighty);
            }

            // Cost and cooldown never fall below a tenth of the shape's base, however many ranks
            // are put in.
            b.MeginCost = s.megin * Math.Max(0.1f, 1f - Per("thrifty") * Rank(def, "thrifty"));
            b.Cooldown = s.cooldown * Math.Max(0.1f, 1f - Per("swift") * Rank(def, "swift"));

            // Far lengthens both range and speed by the same factor.
            float far = 1f + Per("far") * Rank(def, "far");
            b.Range = s.range * far;
            b.Speed = s.speed * far;
            b.Radius = s.radius * (1f + Per("wide") * Rank(def, "wide"));
            b.Time = s.time * (1f + Per("lasting") * Rank(def, "lasting"));

            float heavy = 1f + Per("heavy") * Rank(def, "heavy");
            b.Push = s.push * heavy;
            // Stagger has no base value; it is the heavy factor itself.
            b.Stagger = heavy;

            b.Count = Math.Max(1, s.count);
            b.Spread = s.spread;
            b.Tick = s.tick;
            b.Twin = Rank(def, "twin") > 0;
            if (b.Twin)
            {
                // Twin multiplies damage by its per value rather than adding a percentage.
                b.Damage *= Per("twin");
            }
            b.Seeking = Rank(def, "seeking") > 0;
            // Leech is flat: more ranks do not raise it.
            b.Leech = Rank(def, "leech") > 0 ? Per("leech") : 0f;

            b.Strength = Budget.Strength(def);
            b.Damage *= b.Strength;

            // The wheel: what the player's alignment does to the family's power.
            float wheel = WheelRules.Factor(own, WheelRules.SecondOf(own), s.family);
            // The wheel reaches damage, time and range, but not radius, cost or cooldown.
            b.Damage *= wheel;
            b.Time *= wheel;
            b.Range *= wheel;
            b.Wheel = wheel;

            b.Mastery = Math.Max(0, mastery);
            // Mastery comes after the wheel, so range carries both factors.
            if (b.Mastery > 0)
            {
                // Less Megin, a shorter wait, a little more reach.
                b.MeginCost *= MasteryRules.CostFactor(b.Mastery);
                b.Cooldown *= MasteryRules.CooldownFactor(b.Mastery);
                float reach = MasteryRules.ReachFactor(b.Mastery);
                b.Range *= reach;
                b.Radius *= reach;
            }

            // Art rules run last and see every factor above.
            ArtRules.Apply(def, b);
            return b;
        }

        private static float Per(string mod)
        {
            ModInfo info = Catalog.Mod(mod);
            // An unknown mod has no effect, whatever its rank.
            return info == null ? 0f : info.per;
        }

        private static float Alt(string mod)
        {
            ModInfo info = Catalog.Mod(mod);
            return info == null ? 0f : info.alt;
        }

        /// <summary>
        /// The might ceiling by number of bosses defeated; past the last entry the last one holds.
        /// </summary>
        private static readonly float[] CeilingByBosses = { 45f, 65f, 85f, 105f, 125f, 145f, 165f, 180f };
    }
}
