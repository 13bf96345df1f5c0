/*
 * Plain data classes with public fields, holding tuning and catalog entries such as tiers, auras,
 * stances, paths, perks and combos. The field defaults, such as size 1 or ranks 5, apply to
 * whatever fields a new instance does not set. Only StanceInfo has behaviour of its own: a copy
 * method.
 */
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    public sealed class TierInfo
    {
        public int id, from, lights, sounds;
        public float aura, size = 1f;
        public int layers = 1, auraLayers = 1;
        public float calm = 1f, dense = 1f;
    }

    public sealed class AuraInfo
    {
        public float from = 0.2f; public float range = 40f; public int others = 5; public float refresh = 7f;
        public float flare = 1.2f; public float chargeFrom = 30f; public float chargeTime = 0.35f;
        public int particles = 36; public float lightRange = 3.5f; public float lightPower = 0.6f;
    }

    public sealed class AffinityLook
    {
        public string id = ""; public float r = 1f, g = 1f, b = 1f; public string look = "";
        public float speed = 1f, size = 1f;
    }

    public sealed class LookInfo
    {
        public string id = ""; public List<string> prefabs = new List<string>();
    }

    public sealed class MasteryStep
    {
        public int uses;
        public float cost, cooldown, reach;
    }

    public sealed class StanceInfo
    {
        public string id = "";
        public List<string> needs = new List<string>();
        public int order, megin, rank;
        public string kind = "hold";
        public float drain, cost, costTimes = 1f, cooldown, time;
        public float regen = 1f, guard, front, rear, boost;
        public float open, openTime, range, stealth = 1f;
        public bool noCast, hidden;
        public string look = "";

        /// <summary>
        /// MemberwiseClone copies every field shallowly, so needs is replaced with a new list;
        /// editing the copy's needs then leaves the original alone.
        /// </summary>
        public StanceInfo Copy()
        {
            StanceInfo copy = (StanceInfo)MemberwiseClone();
            copy.needs = new List<string>(needs ?? new List<string>());
            return copy;
        }
    }

    public sealed class PathEffect
    {
        public float megin, cooldown, reach, damage, time, push, regen, drain, guard, boost, rest, wait;
        public List<string> families = new List<string>();
        public string when = "";
        public List<string> stances = new List<string>();
    }

    public sealed class PerkInfo
    {
        public string id = "";
        public int points = 1;
        /// <summary>
        /// effect starts as a non-null PathEffect, so an unset perk still has an effect with all
        /// zero values.
        /// </summary>
        public PathEffect effect = new PathEffect();
    }

    public sealed class StatLine
    {
        public string id = "";
        /// <summary>
        /// AdminRules.Max hands this count to PathRules.SetStat when it fills a path's stats to
        /// full.
        /// </summary>
        public int ranks = 5;
        public float per;
    }

    public sealed class PathInfo
    {
        public string id = "", aff = "";
        public PathEffect passive = new PathEffect();
        public List<StatLine> stats = new List<StatLine>();
        public List<PerkInfo> perks = new List<PerkInfo>();
    }

    public sealed class ComboInfo
    {
        /// <summary>
        /// ComboRules matches by against "element", "family" and "odr", and compares a and b with
        /// the pair in either order.
        /// </summary>
        public string id = "", by = "", a = "", b = "", effect = "", element = "megin", pack = "";
        public float coef, radius, share;
    }
}
