using System;

namespace MidgardPlus.Lodge
{
    // The numbers a power becomes for one player at one Megin level.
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
        public float Amount; // a burst's duration, or its altering percent

        // The factor the budget's Strength applied to the damage: 1 when
        // nothing was bought.
        public float Strength = 1f;

        public float Tick;   // seconds between a held power's ticks

        public float Spread; // a squall's fan

        public float Might; // the Might budget these numbers were bought from

        public int Mastery; // the mastery these numbers were resolved at

        public Built Copy()
        {
            return (Built)MemberwiseClone();
        }
    }

    public static class PowerRules
    {
        // The Megin budget: 20 plus 1.6 per Megin level, counted up to level
        // 100, and capped by the ceiling of the boss streak.
        public static float Might(int meginLevel)
        {
            float level = meginLevel <= 0 ? 0f : 20f + 1.6f * Math.Min(100, meginLevel);
            // The damage ceiling rises with the boss streak
            // (45/65/85/105/125/145/165/180).
            Func<int> bosses = Bosses;
            // With no boss callback, or a zero budget, no ceiling is applied.
            if (bosses == null || level <= 0f)
            {
                return level;
            }
            int streak;
            // A throwing callback is treated as no cap rather than failing the resolve.
            try { streak = bosses(); }
            catch (Exception) { return level; }
            // For example, level 50 gives 100, and with a streak of 2 the ceiling is 85, so Might
            // is 85.
            return Math.Min(level, Ceiling(streak));
        }

        public static float Ceiling(int bosses)
        {
            // Streaks below 0 read as the first entry (45), and streaks past the end read as the
            // last (180).
            return CeilingByBosses[Math.Max(0, Math.Min(CeilingByBosses.Length - 1, bosses))];
        }

        private static readonly float[] CeilingByBosses = { 45f, 65f, 85f, 105f, 125f, 145f, 165f, 180f };

        // The boss streak of the local player. Absent = no boss cap.
        public static Func<int> Bosses;

        // Megin pool: 50 plus 1.5 per level. Regeneration: 1 plus 0.02 per level.
        public static float MaxMegin(int meginLevel)
        {
            return meginLevel > 0 ? 50f + 1.5f * Math.Min(100, meginLevel) : 0f;
        }

        public static float Regen(int meginLevel)
        {
            return meginLevel > 0 ? 1f + 0.02f * Math.Min(100, meginLevel) : 0f;
        }

        // A mod's rank in this power: 0 when absent. The stored rank is
        // clamped to 1..ranks as a backstop for a hand-edited spec file.
        public static int Rank(PowerDef def, string mod)
        {
            if (def == null || def.mods == null)
            {
                return 0;
            }
            // A mod the catalog does not know counts as rank 0, even if the spec lists it.
            ModInfo info = Catalog.Mod(mod);
            if (info == null)
            {
                return 0;
            }
            // Only the first entry with this id counts, and later duplicates are ignored.
            foreach (PartRank part in def.mods)
            {
                if (part != null && part.id == mod)
                {
                    return Math.Max(1, Math.Min(info.ranks, part.rank));
                }
            }
            return 0;
        }

        public static Built Resolve(PowerDef def, Affinity own, int meginLevel)
        {
            return Resolve(def, own, meginLevel, 0);
        }

        // Path changes are applied after the standard mod math.
        public static Built Resolve(PowerDef def, Affinity own, int meginLevel, int mastery, LodgeState path, int moment)
        {
            Built b = Resolve(def, own, meginLevel, mastery);
            if (path != null && def != null)
            {
                PathRules.Apply(b, Catalog.Shape(def.shape), path, moment);
            }
            return b;
        }

        public static Built Resolve(PowerDef def, Affinity own, int meginLevel, int mastery)
        {
            // An unknown or null shape yields a Built of zeros, with Strength 1 and Count 0.
            Built b = new Built();
            ShapeInfo shape = def != null ? Catalog.Shape(def.shape) : null;
            if (shape == null)
            {
                return b;
            }
            float might = Might(meginLevel);
            float mighty = Rank(def, "mighty");

            b.Might = might;
            // Damage is Might times the shape's coefficient, times 1 + per-rank bonus times the
            // Mighty rank. With Might 100, coef 0.5, per 0.1 and rank 2, that gives 100 * 0.5 *
            // 1.2 = 60.
            b.Damage = might * shape.coef * (1f + Per("mighty") * mighty);
            b.Amount = shape.amount;
            if (shape.coef <= 0f)
            {
                // A utility burst: Might lengthens it.
                b.Amount = shape.amount * (1f + Alt("mighty") * mighty);
            }

            // Cheaper and quicker come off what the shape costs.
            b.MeginCost = shape.megin * Math.Max(0.1f, 1f - Per("thrifty") * Rank(def, "thrifty"));
            b.Cooldown = shape.cooldown * Math.Max(0.1f, 1f - Per("swift") * Rank(def, "swift"));

            // Far scales range and speed; Heavy scales push and stagger.
            float reach = 1f + Per("far") * Rank(def, "far");
            b.Range = shape.range * reach;
            b.Speed = shape.speed * reach;
            b.Radius = shape.radius * (1f + Per("wide") * Rank(def, "wide"));
            b.Time = shape.time * (1f + Per("lasting") * Rank(def, "lasting"));

            float heavy = 1f + Per("heavy") * Rank(def, "heavy");
            b.Push = shape.push * heavy;
            // Stagger holds only the Heavy factor, not a base value from the shape.
            b.Stagger = heavy;

            // At least one hit, even when the shape gives a count of 0.
            b.Count = Math.Max(1, shape.count);
            b.Spread = shape.spread;
            b.Tick = shape.tick;
            b.Twin = Rank(def, "twin") > 0;
            if (b.Twin)
            {
                // Each copy carries the Twin share of the damage.
                b.Damage *= Per("twin");
            }

            b.Seeking = Rank(def, "seeking") > 0;
            // Leech is all or nothing: any rank gives the full per value.
            b.Leech = Rank(def, "leech") > 0 ? Per("leech") : 0f;

            // The budget's Strength scales the damage.
            b.Strength = Budget.Strength(def);
            b.Damage *= b.Strength;
            b.Mastery = Math.Max(0, mastery);
            // Mastery factors come after every mod, so they scale the already modded cost,
            // cooldown and reach. Speed and Time are left alone.
            if (b.Mastery > 0)
            {
                b.MeginCost *= MasteryRules.CostFactor(b.Mastery);
                b.Cooldown *= MasteryRules.CooldownFactor(b.Mastery);
                float reachFactor = MasteryRules.ReachFactor(b.Mastery);
                b.Range *= reachFactor;
                b.Radius *= reachFactor;
            }
            return b;
        }

        private static float Per(string mod)
        {
            ModInfo info = Catalog.Mod(mod);
            return info == null ? 0f : info.per;
        }

        private static float Alt(string mod)
        {
            ModInfo info = Catalog.Mod(mod);
            return info == null ? 0f : info.alt;
        }
    }

    // What one of the two casts on the page of powers shows for one power:
    // the same Tiers, PowerRules and stage the real cast reads.
    public sealed class PreviewPane
    {
        // Which cast, which rung, and - for the entry pane - the level the
        // player actually stands on.
        public bool Full;
        public int Level;
        public int Tier;
        public int Mastery;
        public bool Master;

        // Whether the cast costs at least the aura's charge threshold.
        public bool Strong;

        // The styling layers and lights the cast would carry.
        public int Layers;
        public int Lights;

        public Built Built = new Built();
        public float Size = 1f;
        public int Hits = 1;

        // How far the preview stage's arms reach, how far its damage ring
        // stands (0 where the shape has no ring), and the stage raised.
        public float Reach;
        public float Ring;
        public string Stage = "sign";
    }

    // The pure half of the two-cast preview: which casts a draft becomes,
    // which stage each shape raises, and how many styling layers the cast
    // would carry. Unity lives in PowerPreview.
    public static class PreviewRules
    {
        // The level of the full pane.
        public const int FullLevel = 100;

        public const int MasteredFrom = 3;

        public static int TopMastery
        {
            // The top mastery is the number of growth steps, and it is used for the full pane.
            get { return Growth.MasterySteps.Count; }
        }

        // The entry pane's level: the level the player stands on, clamped to
        // 1..FullLevel.
        public static int StartLevel(int playerLevel)
        {
            // For example, a player at level 0 previews at 1, and one at level 140 previews at
            // 100.
            return Math.Max(1, Math.Min(FullLevel, playerLevel));
        }

        public const string Shot = "shot";
        public const string Sky = "sky";
        public const string Burst = "burst";
        public const string Cone = "cone";
        public const string Zone = "zone";
        public const string Self = "self";
        public const string Next = "next";
        public const string Dash = "dash";
        public const string Hold = "hold";
        public const string Blades = "blades";
        public const string Stake = "stake";
        public const string Figure = "figure";
        public const string Sign = "sign";

        // The stage a shape's preview scene raises.
        public static string StageOf(ShapeInfo shape)
        {
            if (shape == null)
            {
                return Sign;
            }
            switch (shape.kind)
            {
                case Shot:
                    return Shot;
                case Sky:
                    return Sky;
                case Burst:
                    // A burst previews as a cone only for the shove shape.
                    return shape.id == "shove" ? Cone : Burst;
                case "area":
                    return Zone;
                case Self:
                    // Echo has no live scene and falls back to the bare sign.
                    return shape.id == "echo" ? Sign : Self;
                case Next:
                    return Next;
                case "move":
                    return Dash;
                case Hold:
                    return Hold;
                case "made":
                    return shape.id == Blades ? Blades : shape.id == Stake ? Stake : Sign;
                case "ultimate":
                    return Figure;
                default:
                    return Sign;
            }
        }

        // Whether the stage is live for a shape: the bare signs stand there
        // without the pipeline, the rest are the casts themselves.
        public static bool Live(string stage)
        {
            return stage != Sign;
        }

        // The styling layers on top of the cast's starting light, within the
        // budget the effects level allows.
        public static int Layers(int tier, int effectsLevel, int mastery, bool master, bool strong)
        {
            int certified = Tiers.CastLayers(tier, effectsLevel);
            // For example, effects 0, certified 5, master and strong meet five conditions, but the
            // budget of 2 holds the result to 3.
            int budget = effectsLevel <= 0 ? 2 : effectsLevel == 1 ? 4 : 7;
            int extra = 0;
            if (certified >= 2 && extra < budget)
            {
                extra++;
            }
            if (certified >= 3 && extra < budget)
            {
                extra++;
            }
            if (certified >= 5 && extra < budget)
            {
                extra++;
            }
            if (certified >= 4 && extra < budget)
            {
                extra++;
            }
            if (master && extra < budget)
            {
                extra++;
            }
            if (strong && certified >= 2 && extra < budget)
            {
                extra++;
            }
            if (mastery >= 3 && extra < budget)
            {
                extra++;
            }
            return extra + 1;
        }

        // How far the preview's stage arms sit: the cast's own reach,
        // clamped so far travel never flies the stage off and near radii
        // still land visibly on it.
        public static float StageReach(string stage, Built built)
        {
            if (built == null)
            {
                return 3.5f;
            }
            switch (stage)
            {
                case Shot:
                case Zone:
                case Hold:
                case Dash:
                case Sky:
                case Stake:
                case Figure:
                    // Range is mapped onto arms of 3 to 9. Range 30 gives 6, and range 60 or more
                    // gives 9.
                    return 3f + 6f * Math.Max(0f, Math.Min(1f, built.Range / 60f));
                case Cone:
                case Burst:
                case Blades:
                    // The radius is scaled by 0.6 and held to 2.5 to 5. Radius 5 gives 3, and
                    // radius 2 gives 2.5.
                    return Math.Max(2.5f, Math.Min(5f, built.Radius * 0.6f));
                default:
                    return 3.5f;
            }
        }

        // How far the preview's damage ring stands: the cast's own radius,
        // capped at 7.
        public static float StageRing(string stage, Built built)
        {
            if (built == null || built.Radius <= 0f)
            {
                return 0f;
            }
            // These stages draw no damage ring whatever the radius.
            if (stage == Self || stage == Next || stage == Hold || stage == Sign || stage == Dash)
            {
                return 0f;
            }
            return Math.Min(7f, built.Radius);
        }

        // One pane's facts: the casting level, tier, mastery, the built
        // numbers, and the styling at that level.
        public static PreviewPane Make(PowerDef def, Affinity own, int playerLevel, bool full, bool master, int effectsLevel)
        {
            int level = full ? FullLevel : StartLevel(playerLevel);
            // The tier is at least 1, even when the level maps to none.
            int tier = Math.Max(1, Tiers.Of(level));
            // Only the full pane carries mastery, and the start pane always resolves with none.
            int mastery = full ? TopMastery : 0;
            PreviewPane pane = new PreviewPane();
            pane.Full = full;
            pane.Level = level;
            pane.Tier = tier;
            pane.Mastery = mastery;
            pane.Master = master;
            pane.Built = PowerRules.Resolve(def, own, level, mastery);
            // Strong compares the cost after mods and mastery with the aura's charge threshold.
            pane.Strong = pane.Built.MeginCost >= Growth.Aura.chargeFrom;
            pane.Layers = Layers(tier, effectsLevel, mastery, master, pane.Strong);
            pane.Lights = Tiers.Lights(tier, effectsLevel);
            TierInfo info = Tiers.Info(tier);
            // A tier's size is held to 0.5 to 2, with 1 when the tier is unknown.
            pane.Size = info != null ? Math.Max(0.5f, Math.Min(2f, info.size)) : 1f;
            // Twin doubles the hit count. For example, a count of 3 with Twin gives 6.
            pane.Hits = Math.Max(1, pane.Built.Count) * (pane.Built.Twin ? 2 : 1);
            ShapeInfo shape = def != null ? Catalog.Shape(def.shape) : null;
            pane.Stage = StageOf(shape);
            pane.Reach = StageReach(pane.Stage, pane.Built);
            pane.Ring = StageRing(pane.Stage, pane.Built);
            return pane;
        }

        // Everything the two panes read from a draft: shape, element,
        // trigger, affinity, mods, oaths, mastery, and the effects level and
        // player level the casts resolve at.
        public static string Signature(PowerDef def, Affinity own, int playerLevel, bool master, int effectsLevel)
        {
            if (def == null)
            {
                // A null draft gives an empty signature, the same as the reset value.
                return "";
            }
            string result = def.shape + "|" + def.element + "|" + def.trigger + "|" + ((int)own)
                + "|" + playerLevel + "|" + (master ? 1 : 0) + "|" + effectsLevel;
            if (def.mods != null)
            {
                foreach (PartRank part in def.mods)
                {
                    if (part != null)
                    {
                        result = result + "|" + part.id + ":" + part.rank;
                    }
                }
            }
            if (def.oaths != null)
            {
                foreach (string tag in def.oaths)
                {
                    result = result + "|" + tag;
                }
            }
            return result;
        }
    }
}
