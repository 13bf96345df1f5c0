using System;
using System.Collections.Generic;
using System.Globalization;
using MidgardPlus.Lodge;
namespace MidgardPlus.Lodge
{
    /// <summary>An art's catalogue row: its common fields and its free-form parameters.</summary>
    public class ArtInfo
    {
        /// <summary>The spell's own shape, 'art.&lt;id&gt;'.</summary>
        public string ShapeId => "art." + id;
        public string id = "", family = "", group = "", affinity = "";
        public int tier = 1;
        public float cost, cooldown;
        public string kind = "", teacher = "";
        public int bosses, rank;
        public bool license, technique;
        public List<string> covered = new List<string>();
        public string build = "", toggle = "", extraToggle = "";
        public List<string> oaths = new List<string>(), visual = new List<string>();
        /// <summary>
        /// Keys are case-sensitive.
        /// </summary>
        public Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.Ordinal);
        public ShapeInfo shape;
        /// <summary>The element the art deals in.</summary>
        public string element = "megin";

        public bool Has(string key) => key != null && parameters.ContainsKey(key);
        /// <summary>
        /// Numbers count only when stored as double. An int or float value here falls to the
        /// fallback, as does a list.
        /// </summary>
        public float F(string key, float fallback = 0f)
        {
            object v; if (key == null || !parameters.TryGetValue(key, out v)) return fallback;
            if (v is double) return (float)(double)v;
            if (v is bool) return (bool)v ? 1f : 0f;
            float f;
            return v is string s && float.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out f) ? f : fallback;
        }
        public int I(string key, int fallback)
        {
            object v; if (key == null || !parameters.TryGetValue(key, out v)) return fallback;
            // Math.Round rounds halves to even: 2.5 gives 2, 3.5 gives 4.
            if (v is double) return (int)Math.Round((double)v);
            if (v is bool) return (bool)v ? 1 : 0;
            int n;
            return v is string s && int.TryParse(s, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out n) ? n : fallback;
        }
        public string S(string key, string fallback)
        {
            // A null value, a list or any other type gives the fallback.
            object v; if (key == null || !parameters.TryGetValue(key, out v) || v == null) return fallback;
            if (v is string) return (string)v;
            return v is double ? ((double)v).ToString(CultureInfo.InvariantCulture)
                : v is bool ? ((bool)v ? "true" : "false") : fallback;
        }
        public bool B(string key, bool fallback = false)
        {
            object v; if (key == null || !parameters.TryGetValue(key, out v)) return fallback;
            if (v is bool) return (bool)v;
            if (v is double) return (double)v != 0;
            // Only the exact lowercase "true", "yes" or "1" is true. Any other string, "True"
            // included, is false rather than the fallback.
            return v is string ? ((string)v == "true" || (string)v == "yes" || (string)v == "1") : fallback;
        }
        /// <summary>A string list parameter: a list value, or a plain string split on '+'.</summary>
        public List<string> L(string key)
        {
            var list = new List<string>(); object v;
            // A list value keeps only its non-empty strings. Otherwise "a + b" gives ["a", "b"],
            // and a missing key gives an empty list because S returns "".
            if (key != null && parameters.TryGetValue(key, out v) && v is List<object> l)
            {
                foreach (object o in l) if (o is string s && s.Length > 0) list.Add(s);
                return list;
            }
            foreach (string part in S(key, "").Split('+')) { var t = part.Trim(); if (t.Length > 0) list.Add(t); }
            return list;
        }
    }

    /// <summary>A technique, with the stance it holds.</summary>
    public sealed class TechInfo : ArtInfo
    {
        public string stance = "";       // the state row's master id while it's held
    }

    public sealed class OathTierInfo
    {
        public string id = "", onBreak = "", onUse = "", toggle = "";
        public float boost, costCut;
        public int uses;
        public float time;
    }

    public sealed class ArtKindInfo
    {
        public string id = "";
        public float cost, cooldown;
    }

    public sealed class ArtFamilyInfo
    {
        public string id = "", group = "", branch = "", master = "";
    }

    /// <summary>What a hunter brings to a learning or reswearing.</summary>
    public sealed class ArtAsk
    {
        public bool Licensed;
        public int Bosses;
        public bool AtTeacher;
        public bool AtRing;
        public int Coins;
        public int VirdingPaid;
        /// <summary>
        /// At -1 the virding test in LearnProblem is skipped, and Learn records nothing paid.
        /// </summary>
        public int Virding = -1;         // below zero: not counted
    }

    /// <summary>The rules for oath arts: switches, tiers, learning, breaking, spending,
    /// reswearing, eating and their fees.</summary>
    public static class ArtRules
    {
        public const string TierPlain = "", TierDeath = "daudaeidr", TierLife = "lifeidr",
            Unknown = "art_unknown", Off = "art_off", Unlearned = "art_unlearned",
            Burned = "art_burned", Spent = "art_spent", OdrOnly = "art_odr", BadTier = "art_tier",
            Version = "art_version", Teacher = "art_teacher", License = "art_license", Trial = "art_trial",
            Known = "art_known", Stance = "art_stance", MasterOff = "art_master_off", Ring = "art_ring",
            NotBurned = "art_not_burned", Virding = "art_virding";
        public const int VirdingPerTier = 10;
        public const string OpLearn = "learn", OpBurn = "burn", OpSpend = "spend",
            OpReswear = "reswear", OpDuel = "duel", OpEat = "eat", EatFull = "art_eat_full", EatBad = "art_eat_bad";
        public const int EatenCap = 3;            // three meals at most
        public const string EaterArt = "atmegin";  // the spell that lets the devourer call for the swallowing
        public const string EatSwitch = "megin_eat_power";
        public const string PvpSwitchPrefix = "megin_pvp_";   // the duel rows stand or fall on theirs alone
        public const int CoinPerTier = 60, SynergyRefund = 1;

        /// <summary>Live switch states by id; without it the catalogue's defaults apply, and a
        /// failing read counts as off.</summary>
        public static Func<string, bool> Setting;
        /// <summary>
        /// An empty id is always off. Without Setting, an id missing from the catalogue is off.
        /// </summary>
        public static bool On(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            var f = Setting;
            if (f == null) { var t = ArtBook.Toggle(id); return t != null && t.fallback; }
            try { return f(id); }
            catch (Exception) { return false; }
        }
        /// <summary>The whole catalogue's master switch.</summary>
        public static bool CatalogOn => On(ArtBook.MasterToggle);

        /// <summary>A usable art: catalogue on, its own switch on, not held by a pack, and its
        /// extra switch on unless that is a duel switch.</summary>
        public static bool Live(ArtInfo art)
        {
            if (art == null || !CatalogOn || !On(art.toggle) || Packs.Held(art.ShapeId)) return false;
            // A duel switch doesn't gate Live. It gates only AgainstPlayers.
            return string.IsNullOrEmpty(art.extraToggle) || PvpOnly(art.extraToggle) || On(art.extraToggle);
        }

        /// <summary>A duel row's switch, known by its prefix.</summary>
        public static bool PvpOnly(string toggle) =>
            toggle != null && toggle.StartsWith(PvpSwitchPrefix, StringComparison.Ordinal);

        /// <summary>Whether an art would land on a player right now: live, and its duel switch
        /// on where it has one.</summary>
        public static bool AgainstPlayers(ArtInfo art) =>
            Live(art) && (string.IsNullOrEmpty(art.extraToggle) || !PvpOnly(art.extraToggle) || On(art.extraToggle));

        /// <summary>Eating is on: the eater art is live and its switch is on.</summary>
        public static bool EatOn() => Live(ArtBook.Art(EaterArt)) && On(EatSwitch);

        /// <summary>A meal's row, 'kind:Name' with letters, digits and '_' only: any creature but
        /// a boss, or an art that is neither a technique nor the eater art.</summary>
        public static bool EatenValid(string entry)
        {
            if (string.IsNullOrEmpty(entry) || entry.Length > 48) return false;
            int cut = entry.IndexOf(':');
            // The colon needs text on both sides. The first colon splits, so any later colon lands
            // in the name and fails the character test.
            if (cut <= 0 || cut == entry.Length - 1) return false;
            string kind = entry.Substring(0, cut), name = entry.Substring(cut + 1);
            foreach (char ch in name)
                if (!char.IsLetterOrDigit(ch) || ch >= 128) { if (ch != '_') return false; }
            // Boss names match case-sensitively. Any other creature name is accepted as it stands.
            if (kind == "creature") return Array.IndexOf(Bosses, name) < 0;
            if (kind == "art")
            {
                var art = ArtBook.Art(name);
                return art != null && !art.technique && art.id != EaterArt;
            }
            return false;
        }

        /// <summary>Why a meal can't be taken right now, or "" when it can: the switch, the
        /// eater art held, a valid new row, and the cap.</summary>
        public static string EatProblem(LodgeState state, string entry)
        {
            if (!EatOn()) return Off;
            if (state == null) return "rank";
            Mend(state);
            if (!state.arts.Contains(EaterArt) || state.artBurned.Contains(EaterArt)
                || state.artSpent.Contains(EaterArt)) return Unlearned;
            // Validity and repeats are tested before the cap, so a repeated meal at the cap
            // reports EatBad, not EatFull.
            if (!EatenValid(entry) || state.eaten.Contains(entry)) return EatBad;
            if (state.eaten.Count >= EatenCap) return EatFull;
            return "";
        }

        /// <summary>Drops invalid and duplicate meals, the first kept, and trims to the cap;
        /// returns how many went.</summary>
        public static int SiftEaten(LodgeState state)
        {
            if (state == null) return 0;
            Mend(state);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int before = state.eaten.Count;
            // The predicate runs front to back, so the first copy of a duplicate is the one seen
            // and kept.
            state.eaten.RemoveAll(e => !EatenValid(e) || !seen.Add(e));
            while (state.eaten.Count > EatenCap) state.eaten.RemoveAt(state.eaten.Count - 1);
            return before - state.eaten.Count;
        }

        /// <summary>A teacher's switch: the lodge teaches whenever the catalogue is on; any other
        /// teacher needs a known switch that is on.</summary>
        public static bool TeacherOn(string teacher)
        {
            // The lodge needs no teacher switch entry.
            if (teacher == "lodge") return CatalogOn;
            string toggle = ArtBook.TeacherToggle(teacher ?? "");
            return CatalogOn && toggle.Length > 0 && On(toggle);
        }

        /// <summary>Learnable by catalogue and switches.</summary>
        public static bool Teachable(ArtInfo art) => Live(art) && TeacherOn(art.teacher);

        /// <summary>
        /// The literal "plain" is never a known tier, even if the catalogue has a row by that name.
        /// The empty tier is always known and always on.
        /// </summary>
        public static bool TierKnown(string tier) =>
            string.IsNullOrEmpty(tier) || (tier != "plain" && ArtBook.OathTier(tier) != null);
        public static bool TierOn(string tier)
        {
            if (string.IsNullOrEmpty(tier)) return true;
            var def = ArtBook.OathTier(tier);
            if (def == null || tier == "plain") return false;
            return CatalogOn && (string.IsNullOrEmpty(def.toggle) || On(def.toggle));
        }

        /// <summary>The parts of an art by tier, the tier clamped to 1..5.</summary>
        public static int Parts(int tier) => 6 + 3 * Math.Max(1, Math.Min(5, tier));

        /// <summary>How many distinct oaths on a power's row are ones its art lists.</summary>
        public static int Synergy(PowerDef def)
        {
            var art = def != null ? ArtBook.ByShape(def.shape) : null;
            if (art == null || def.oaths == null) return 0;
            int count = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string oath in def.oaths)
                if (oath != null && seen.Add(oath) && art.oaths.Contains(oath)) count++;
            return count;
        }

        /// <summary>The tier's damage boost, 0 when unknown.</summary>
        public static float Boost(string tier)
        {
            var def = string.IsNullOrEmpty(tier) ? null : ArtBook.OathTier(tier);
            return def == null ? 0f : def.boost;
        }

        /// <summary>The tier's cost cut, clamped to 0..0.9, 0 when unknown.</summary>
        public static float CostCut(string tier)
        {
            var def = string.IsNullOrEmpty(tier) ? null : ArtBook.OathTier(tier);
            // The cap keeps a cost from falling below a tenth of itself.
            return def == null ? 0f : Math.Max(0f, Math.Min(0.9f, def.costCut));
        }

        /// <summary>A death oath burns the art when it breaks.</summary>
        public static bool BreakBurns(string tier) => tier == TierDeath;

        /// <summary>A life oath spends the art when it's used.</summary>
        public static bool UseSpends(string tier) => tier == TierLife;

        /// <summary>A death oath's boost and cost cut on a built art power.</summary>
        public static void Apply(PowerDef def, Built built)
        {
            // Only death oaths get the boost and cut, even if another tier defines them. With
            // boost 0.5 and cut 0.2, damage 100 becomes 150 and cost 20 becomes 16.
            if (def == null || built == null || !ArtBook.IsArt(def.shape) || def.tier != TierDeath) return;
            built.Damage *= 1f + Boost(def.tier);
            built.MeginCost *= 1f - CostCut(def.tier);
        }

        // ===== swearing, breaking, spending, teaching ============================

        /// <summary>Whether a power's row may exist at all, or "" when it may.</summary>
        public static string Problem(PowerDef def, Affinity own)
        {
            if (def == null) return Unknown;
            if (!ArtBook.IsArt(def.shape))
                return string.IsNullOrEmpty(def.tier) ? "" : BadTier;   // only arts carry a tier
            var art = ArtBook.ByShape(def.shape);
            if (art == null) return Unknown;
            if (art.technique) return Stance;       // techniques have no rows, ever
            if (!Live(art)) return Off;
            if (art.affinity == "odr" && own != Affinity.Odr) return OdrOnly;
            if (!TierKnown(def.tier) || !TierOn(def.tier)) return BadTier;
            return "";
        }

        /// <summary>Whether the state lets a player use this power right now: learnt, and
        /// neither burned nor spent.</summary>
        public static string StateProblem(PowerDef def, LodgeState state, bool versionOk)
        {
            // Powers that aren't arts have no state to check.
            if (def == null || !ArtBook.IsArt(def.shape)) return "";
            if (!versionOk) return Version;
            string id = ArtBook.IdOf(def.shape);
            if (state == null || state.arts == null || !state.arts.Contains(id)) return Unlearned;
            if (state.artBurned != null && state.artBurned.Contains(id)) return Burned;
            if (state.artSpent != null && state.artSpent.Contains(id)) return Spent;
            return "";
        }

        public static int Fee(ArtInfo art)
        {
            // Not clamped: tier 3 costs 180 coins.
            return art == null ? 0 : CoinPerTier * art.tier;
        }
        /// <summary>The fee to reswear a burned art: 100 per part of its tier.</summary>
        public static int ReswearFee(ArtInfo art)
        {
            // The tier is clamped through Parts. Tier 3 costs 15 × 100 = 1500, and tier 0 costs
            // 900.
            return art == null ? 0 : Parts(art.tier) * 100;
        }

        /// <summary>Why an art can't be learnt here, or "" with the coin fee set.</summary>
        public static string LearnProblem(ArtInfo art, LodgeState state, ArtAsk ask, out int fee)
        {
            fee = 0;
            if (art == null) return Unknown;
            if (!Live(art)) return Off;
            if (!TeacherOn(art.teacher)) return MasterOff;
            if (state == null) return "rank";
            Mend(state);
            // An art still in the learnt list reports Burned or Known even if it was also spent.
            // Spent is reported only for arts no longer listed.
            if (state.arts.Contains(art.id))
                return state.artBurned.Contains(art.id) ? Burned : Known;
            if (state.artSpent.Contains(art.id)) return Spent;
            // A null ask counts as bringing nothing, so the next test refuses.
            ask = ask ?? new ArtAsk();
            if (!ask.AtTeacher) return Teacher;
            if (art.license && !ask.Licensed) return License;
            if (state.rank < art.rank) return "rank";
            if (ask.Bosses < art.bosses) return "boss";
            if (art.teacher != "lodge" && !state.artTrials.Contains(art.teacher)) return Trial;
            // From here the fee stays set even when a later test refuses. Learn sets it back to
            // zero.
            fee = Fee(art);
            if (ask.Coins < fee) return "coin";
            // Tier 2 needs 20 virding. A negative count skips this test.
            if (ask.Virding >= 0 && ask.Virding < VirdingFee(art)) return Virding;
            return "";
        }

        public static string Learn(ArtInfo art, LodgeState state, ArtAsk ask, out int fee)
        {
            string why = LearnProblem(art, state, ask, out fee);
            // A refusal reports no fee, so nothing is charged.
            if (why.Length > 0) { fee = 0; return why; }
            // No coins or virding are taken here. The caller charges fee, and VirdingPaid on the
            // caller's ask.
            state.arts.Add(art.id);
            ask = ask ?? new ArtAsk();
            ask.VirdingPaid = ask.Virding >= 0 ? VirdingFee(art) : 0;
            return "";
        }
        /// <summary>The virding paid to learn an art, per tier.</summary>
        public static int VirdingFee(ArtInfo art)
        {
            return art == null ? 0 : VirdingPerTier * art.tier;
        }

        // ===== Techniques and their meter ========================================

        /// <summary>A technique the hunter knows: the lodge's own, or one learnt.</summary>
        public static bool TechniqueKnown(LodgeState state, ArtInfo art)
        {
            // The lodge's techniques count as known without being learnt.
            return art != null && art.technique
                && (art.teacher == "lodge"
                    || (state != null && state.arts != null && state.arts.Contains(art.id)));
        }

        /// <summary>A technique's meter row, 'id:uses'.</summary>
        public static string TechRow(string id, int uses) =>
            id + ":" + Math.Max(0, uses).ToString(CultureInfo.InvariantCulture);

        /// <summary>The meter's own count of a technique row, 0 when absent.</summary>
        public static int TechUses(List<string> rows, string id)
        {
            if (rows == null || string.IsNullOrEmpty(id)) return 0;
            foreach (string row in rows)
            {
                // LastIndexOf keeps an id that contains ':' whole. Rows with an empty id are
                // skipped, and the first matching row that parses wins, negatives read as 0.
                int cut = row != null ? row.LastIndexOf(':') : -1;
                if (cut <= 0 || row.Substring(0, cut) != id) continue;
                int n;
                if (int.TryParse(row.Substring(cut + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out n)) return Math.Max(0, n);
            }
            return 0;
        }

        /// <summary>The same row rebuilt with a new count, a line removed at zero.</summary>
        public static void SetTechUses(List<string> rows, string id, int uses)
        {
            if (rows == null || string.IsNullOrEmpty(id)) return;
            // Every row for the id goes, along with null rows, before at most one is added back. A
            // count of zero or less leaves none.
            rows.RemoveAll(row => row == null || row.StartsWith(id + ":", StringComparison.Ordinal));
            if (uses > 0) rows.Add(TechRow(id, uses));
        }
        /// <summary>Why a burned art can't be resworn here, or "" with the coin fee set.</summary>
        public static string ReswearProblem(ArtInfo art, LodgeState state, ArtAsk ask, out int fee)
        {
            fee = 0;
            if (art == null) return Unknown;
            // Only death oaths burn, so reswearing needs that tier switched on.
            if (!Live(art) || !TierOn(TierDeath)) return Off;
            if (state == null) return "rank";
            Mend(state);
            if (!state.artBurned.Contains(art.id)) return NotBurned;
            ask = ask ?? new ArtAsk();
            if (!ask.AtRing) return Ring;
            fee = ReswearFee(art);
            if (ask.Coins < fee) return "coin";
            return "";
        }

        public static string Reswear(ArtInfo art, LodgeState state, ArtAsk ask, out int fee)
        {
            string why = ReswearProblem(art, state, ask, out fee);
            if (why.Length > 0) { fee = 0; return why; }
            // The art stays learnt. Clearing the burn makes it usable again, and no coins are
            // taken here.
            state.artBurned.Remove(art.id);
            return "";
        }

        /// <summary>Breaking burns a death oath's art; using spends a life oath's art.</summary>
        public static string Lose(PowerDef def, LodgeState state, string op)
        {
            var art = def != null ? ArtBook.ByShape(def.shape) : null;
            if (art == null || state == null) return Unknown;
            Mend(state);
            // Burning needs a death oath and spending a life oath.
            if (op == OpBurn ? !BreakBurns(def.tier) : (op == OpSpend && !UseSpends(def.tier))) return BadTier;
            var list = op == OpSpend ? state.artSpent : state.artBurned;
            // Losing the same art twice adds it once.
            if (!list.Contains(art.id)) list.Add(art.id);
            return "";
        }

        /// <summary>A master's trial passed. Idempotent.</summary>
        public static void PassTrial(LodgeState state, string master)
        {
            if (state == null || string.IsNullOrEmpty(master)) return;
            Mend(state);
            if (!state.artTrials.Contains(master)) state.artTrials.Add(master);
        }

        /// <summary>Sets the art lists on a state that was read before they existed.</summary>
        public static void Mend(LodgeState state)
        {
            if (state == null) return;
            // Older saves may lack any of these lists. Every rule calls Mend before touching them.
            state.arts = state.arts ?? new List<string>();
            state.artTrials = state.artTrials ?? new List<string>();
            state.artBurned = state.artBurned ?? new List<string>();
            state.artSpent = state.artSpent ?? new List<string>();
            state.techMastery = state.techMastery ?? new List<string>();
            state.eaten = state.eaten ?? new List<string>();
        }

        /// <summary>Drops ids the catalogue doesn't carry and duplicates; returns how many went.</summary>
        public static int Sift(LodgeState state)
        {
            if (state == null) return 0;
            Mend(state);
            return Keep(state.arts, id => ArtBook.Art(id) != null)
                + Keep(state.artBurned, id => ArtBook.Art(id) != null)
                + Keep(state.artSpent, id => ArtBook.Art(id) != null)
                + Keep(state.artTrials, id => id.Length > 0 && id.Length <= 32 && ArtBook.TeacherToggle(id).Length > 0);
        }

        /// <summary>Both lists' ids, once each, in order.</summary>
        public static List<string> Union(List<string> a, List<string> b)
        {
            var list = new List<string>();
            foreach (var source in new[] { a, b })
                if (source != null) foreach (string id in source)
                        if (!string.IsNullOrEmpty(id) && !list.Contains(id)) list.Add(id);
            return list;
        }

        static int Keep(List<string> list, Func<string, bool> good)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int before = list.Count;
            // Null is tested first, so the filter never sees it.
            list.RemoveAll(id => id == null || !good(id) || !seen.Add(id));
            return before - list.Count;
        }
        /// <summary>The bosses, never eaten.</summary>
        public static readonly string[] Bosses = new[]
        { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

        /// <summary>Every refusal word these rules give.</summary>
        public static readonly string[] Reasons = new[]
        { "art_unknown", "art_off", "art_unlearned", "art_burned", "art_spent", "art_odr", "art_tier",
          "art_version", "art_teacher", "art_license", "art_trial", "art_known", "art_stance",
          "art_master_off", "art_ring", "art_not_burned", "art_virding",
          EatFull, EatBad };
    }
}
