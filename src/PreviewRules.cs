using System;

namespace MidgardPlus.Lodge
{
    /// <summary>One column of the picture: a request, or the same request at full Megin.</summary>
    public sealed class PreviewPane
    {
        public bool Full;
        public int Level;
        public int Tier;
        public int Mastery;
        public bool Master;
        public bool Strong;

        public Built Built = new Built();

        /// <summary>Particles on the spell, from <see cref="PreviewRules.Layers"/>.</summary>
        public int Layers;

        /// <summary>From <see cref="Tiers.Lights"/>.</summary>
        public int Lights;

        /// <summary>How far the stage reaches out, capped to the camera.</summary>
        public float Reach;

        /// <summary>Radius of the body's ring, 0 when it draws none.</summary>
        public float Ring;

        /// <summary>Size of the figure itself: 0.5 to 2.</summary>
        public float Size = 1f;

        /// <summary>How many strikes this draws (count × twin).</summary>
        public int Hits = 1;

        /// <summary>Which stage draws this shape: see the constants in <see cref="PreviewRules"/>.</summary>
        public string Stage = "sign";
    }

    /// <summary>
    /// What a power looks like and where it reaches, for a picture shown in the builder.
    /// </summary>
    public static class PreviewRules
    {
        /// <summary>
        /// The level at which the Megin formulas in PowerRules stop growing.
        /// </summary>
        public const int FullLevel = 100;

        public const int MasteredFrom = 3;

        // The stages. A stage is a way of drawing, not a shape: shapes that draw alike
        // share one.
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

        /// <summary>The highest mastery, from data.</summary>
        public static int TopMastery
        {
            // The full pane is resolved at this mastery.
            get { return Growth.MasterySteps.Count; }
        }

        /// <summary>
        /// The level the picture starts a player at, clamped between 1 and <see cref="FullLevel"/>.
        /// </summary>
        public static int StartLevel(int playerLevel)
        {
            // Levels of 0 or below show as 1, and 150 shows as 100.
            return Math.Max(1, Math.Min(FullLevel, playerLevel));
        }

        /// <summary>
        /// The stage a picture draws a shape on, from the shape and nothing else.
        /// </summary>
        public static string StageOf(ShapeInfo shape)
        {
            if (shape == null)
            {
                return Sign;
            }
            // Kinds not listed here, and a null shape, fall to Sign, which has no spatial picture.
            switch (shape.kind)
            {
                case Shot:
                    return Shot;
                case Sky:
                    return Sky;
                case Burst:
                    // Shove draws as a cone; every other burst draws as a burst.
                    return shape.id == "shove" ? Cone : Burst;
                case "area":
                    return Zone;
                case Self:
                    // Echo has no spatial picture.
                    return shape.id == "echo" ? Sign : Self;
                case Next:
                    return Next;
                case "move":
                    return Dash;
                case Hold:
                    return Hold;
                case "made":
                    return shape.id == Blades ? Blades
                        : shape.id == Stake ? Stake : Sign;
                case "ultimate":
                    return PreviewRules.Figure;
                case "sig":
                    // Signature powers draw by aim: target as hold, aim as zone, anything else as
                    // self.
                    return shape.aim == "target" ? Hold : shape.aim == "aim" ? Zone : Self;
                default:
                    return Sign;
            }
        }

        /// <summary>
        /// Whether a stage has a spatial picture at all.
        /// </summary>
        public static bool Live(string stage)
        {
            return stage != Sign;
        }

        /// <summary>
        /// How many particle layers a spell draws, from the tier and the effects level,
        /// each added only while the allowance lasts, plus the base.
        /// </summary>
        public static int Layers(int tier, int effectsLevel, int mastery, bool master, bool strong)
        {
            int cast = Tiers.CastLayers(tier, effectsLevel);
            // Effects level 0 or below allows 2, level 1 allows 4, and anything higher allows 7.
            int allowance = effectsLevel <= 0 ? 2 : effectsLevel == 1 ? 4 : 7;
            // Each check adds one only while under the allowance, so the result is min(allowance,
            // checks passed) + 1, from 1 to 8, whatever order the checks run in. Example: effects
            // level 0, with cast 5 and master, passes five checks and gives 2 + 1 = 3.
            int drawn = 0;
            if (cast >= 2 && drawn < allowance)
            {
                drawn++;
            }
            if (cast >= 3 && drawn < allowance)
            {
                drawn++;
            }
            if (cast >= 5 && drawn < allowance)
            {
                drawn++;
            }
            if (cast >= 4 && drawn < allowance)
            {
                drawn++;
            }
            if (master && drawn < allowance)
            {
                drawn++;
            }
            if (strong && cast >= 2 && drawn < allowance)
            {
                drawn++;
            }
            if (mastery >= MasteredFrom && drawn < allowance)
            {
                drawn++;
            }
            return drawn + 1;
        }

        /// <summary>
        /// How far a stage reaches out, capped well inside the camera.
        /// </summary>
        public static float StageReach(string stage, Built built)
        {
            // With no build, the reach falls back to the middle value.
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
                case PreviewRules.Figure:
                    // Range 0 gives 3, range 30 gives 6, and range 60 or more gives 9.
                    return 3f + 6f * Math.Max(0f, Math.Min(1f, built.Range / 60f));
                case Cone:
                case Burst:
                case Blades:
                    // Radius times 0.6, kept within 2.5 to 5: radius 5 gives 3, and radius 2 gives
                    // 2.5.
                    return Math.Max(2.5f, Math.Min(5f, built.Radius * 0.6f));
                default:
                    return 3.5f;
            }
        }

        /// <summary>How wide the body's ring is drawn, at most 7.</summary>
        public static float StageRing(string stage, Built built)
        {
            if (built == null || built.Radius <= 0f)
            {
                return 0f;
            }
            // Stages drawn on or from the body draw no ring. The rest show the radius, up to 7.
            return stage == Self || stage == Next || stage == Hold || stage == Sign || stage == Dash
                ? 0f : Math.Min(7f, built.Radius);
        }

        /// <summary>One column of one request.</summary>
        public static PreviewPane Make(PowerDef def, Affinity own, int playerLevel, bool full, bool master, int effectsLevel)
        {
            var pane = new PreviewPane();
            pane.Full = full;
            // The full pane ignores the player's level and uses level 100 with top mastery.
            pane.Level = full ? FullLevel : StartLevel(playerLevel);
            pane.Tier = Math.Max(1, Tiers.Of(pane.Level));
            pane.Mastery = full ? TopMastery : 0;
            pane.Master = master;
            // Resolved without a path, so path rules do not show in the picture.
            pane.Built = PowerRules.Resolve(def, own, pane.Level, pane.Mastery);
            // Strong once the Megin cost reaches the aura's charge threshold.
            pane.Strong = pane.Built.MeginCost >= Growth.Aura.chargeFrom;
            pane.Layers = Layers(pane.Tier, effectsLevel, pane.Mastery, pane.Master, pane.Strong);
            pane.Lights = Tiers.Lights(pane.Tier, effectsLevel);
            TierInfo info = Tiers.Info(pane.Tier);
            // Tier size is kept between 0.5 and 2, and with no tier data it is 1.
            pane.Size = info != null ? Math.Max(0.5f, Math.Min(2f, info.size)) : 1f;
            pane.Hits = Math.Max(1, pane.Built.Count) * (pane.Built.Twin ? 2 : 1);
            ShapeInfo shape = def != null ? Catalog.Shape(def.shape) : null;
            pane.Stage = StageOf(shape);
            pane.Reach = StageReach(pane.Stage, pane.Built);
            pane.Ring = StageRing(pane.Stage, pane.Built);
            return pane;
        }

        /// <summary>
        /// What the panel draws from: the request, the affinity, the level, mastery and the
        /// effects level, so a repaint happens only when one of them changes.
        /// </summary>
        public static string Signature(PowerDef def, Affinity own, int playerLevel, bool master, int effectsLevel)
        {
            if (def == null)
            {
                // No draft gives an empty signature.
                return "";
            }
            // Mods and oaths are joined in list order, so reordering them alone also causes a
            // repaint.
            string sig = def.shape + "|" + def.element + "|" + def.trigger + "|" + ((int)own).ToString()
                + "|" + playerLevel + "|" + (master ? 1 : 0) + "|" + effectsLevel;
            if (def.mods != null)
            {
                foreach (PartRank part in def.mods)
                {
                    if (part != null)
                    {
                        sig += "|" + part.id + ":" + part.rank;
                    }
                }
            }
            if (def.oaths != null)
            {
                foreach (string oath in def.oaths)
                {
                    sig += "|" + oath;
                }
            }
            return sig;
        }
    }
}
