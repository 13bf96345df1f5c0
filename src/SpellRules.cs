using System;
using System.Collections.Generic;
using System.Globalization;

namespace MidgardPlus.Lodge
{
  /// <summary>The spell rules: costs, power, skills, hands and casts.</summary>
  public static class SpellRules
  {
    public const string FlowCharge = "charge";
    public const string FlowStream = "stream";
    public const string FlowToggle = "toggle";

    public const int Right = 0;
    public const int Left = 1;

    public const string Off = "off";
    public const string Unknown = "unknown";
    public const string Known = "known";
    public const string Bosses = "bosses";
    public const string Skill = "skill";
    public const string Coins = "coins";
    public const string Shut = "shut";
    public const string NotKnown = "not_known";
    public const string Loot = "loot";

    /// <summary>
    /// Two hands cost 2.8 times as much but carry 2.2 times the power, and the ceiling rises only
    /// by 1.5.
    /// </summary>
    public const float DualPower = 2.2f;
    public const float DualCost = 2.8f;
    public const float DualCeiling = 1.5f;
    public const float DualReach = 1.25f;

    /// <summary>
    /// Four ticks make a second, so a second of streaming costs and carries as much as one whole
    /// cast.
    /// </summary>
    public const float Tick = 0.25f;
    public const float XpShare = 0.5f;
    public const float OndBase = 100f;
    public const float OndPerBoss = 10f;
    public const float OndPerSkill = 0.5f;
    /// <summary>Fraction of own ond refilled per second (out of combat).</summary>
    public const float RegenShare = 0.03f;

    /// <summary>A fight slows the refill, never stops it.</summary>
    public const float CombatShare = 1f / 3f;

    /// <summary>Stagger multiplier for the rank's both-hand hits.</summary>
    public const float ImpactStagger = 3f;
    public const int LeastLevel = 1;
    public const int MostLevel = 100;
    public const int MostBosses = 7;
    public const int MostRunes = 1;

    public const int IdMask = 0x3FF;
    public const int PhaseShift = 10;
    public const int PhaseNone = 0;
    public const int PhaseCharging = 1;
    public const int PhaseActive = 2;

    /// <summary>Whether a school teaches anything at all: set from the
    /// runtime; null answers open.</summary>
    public static Func<string, bool> SchoolOn;

    /// <summary>The share of what summons deal that the caller keeps, before perks.</summary>
    public const float ConjuredShare = 0.9f;

    /// <summary>The share of the ceiling a summoned creature may hold.</summary>
    public const float SummonShare = 0.5f;

    private static readonly int[] RankSkill = { 0, 0, 25, 40, 65, 90 };
    private static readonly int[] RankBosses = { 0, 0, 1, 3, 4, 5 };

    /// <summary>Old rank numbers map onto the ladder by the school's own skill.</summary>
    public static int SkillFor(int rank)
    {
      // Ranks outside 1..5 read as the nearest end, so rank 0 needs no skill.
      return RankSkill[Math.Max(1, Math.Min(5, rank))];
    }

    public static int BossesFor(int rank)
    {
      return RankBosses[Math.Max(1, Math.Min(5, rank))];
    }

    /// <summary>Whether a cast is alive right now: its school must be open
    /// and, where a call is set, answer it.</summary>
    public static bool Open(SpellInfo spell)
    {
      SchoolInfo school = spell == null ? null : SpellBook.School(spell.school);
      if (school == null || !school.open) return false;
      Func<string, bool> on = SchoolOn;
      if (on == null) return true;
      // A school callback that throws reads as closed. With no callback set, an open school
      // answers open.
      try { return on(spell.school); } catch (Exception) { return false; }
    }

    /// <summary>Whether a character of this skill holds the perk.</summary>
    public static bool Has(string school, string kind, int skill, int rank = 0)
    {
      for (int i = 0; i < SpellBook.Perks.Count; i++)
      {
        SpellPerk perk = SpellBook.Perks[i];
        if (perk.school != school || perk.kind != kind || skill < perk.level) continue;
        // Rank 0 accepts a perk of any rank.
        if (rank == 0 || perk.rank == rank) return true;
      }
      return false;
    }

    /// <summary>The share a skill takes off a cast's cost, growing with the
    /// skill up to level 100.</summary>
    public static float SkillCut(int skill)
    {
      // Skill 25 takes about 16.5% off the cost and skill 100 about 40.6%. Levels beyond 0..100
      // count as the nearest end.
      return (float)Math.Pow(Math.Max(0, Math.Min(MostLevel, skill)) / 400.0, 0.65);
    }

    /// <summary>Ond a cast takes: cut by skill, halved by a perk, raised
    /// for two hands.</summary>
    public static float Cost(SpellInfo spell, int skill, bool dual, float scale = 1f)
    {
      if (spell != null && spell.both) dual = false;
      if (spell == null) return 0f;
      // For example, a cost of 20 at skill 100 becomes about 11.9, and about 33.3 with two hands.
      float cost = spell.cost * (1f - SkillCut(skill));
      if (Has(spell.school, "half", skill, spell.rank)) cost *= 0.5f;
      if (dual) cost *= DualCost;
      if (float.IsNaN(scale) || scale <= 0f) scale = 1f;
      return cost * scale;
    }

    /// <summary>Ond one tick of a streamed work takes: a quarter of a cast.</summary>
    public static float TickCost(SpellInfo spell, int skill, bool dual, float scale = 1f)
    {
      return Cost(spell, skill, dual, scale) * Tick;
    }

    /// <summary>The power a cast carries: raised by both hands and boost,
    /// held under the bosses' ceiling unless the kind is exempt.</summary>
    public static float Power(SpellInfo spell, int bosses, bool dual, float boost = 1f)
    {
      if (spell == null) return 0f;
      if (spell.both) dual = false;
      if (float.IsNaN(boost) || boost < 1f) boost = 1f;
      if (Change(spell)) dual = false;
      // Heals ignore the boost unless they are wards. Change kinds never take two hands.
      float raw = spell.power * (dual ? DualPower : 1f) * ((spell.heals && spell.kind != "ward") ? 1f : boost);
      // These kinds skip the bosses' ceiling entirely.
      if (Change(spell) || spell.heals || spell.flow == FlowStream || spell.flow == FlowToggle ||
          spell.kind == "march" || spell.kind == "storm") return raw;
      // A spell that takes both hands always gets the raised ceiling, even without dual.
      float cap = PowerRules.Ceiling(bosses) * ((dual || spell.both) ? DualCeiling : 1f);
      return Math.Min(raw, cap);
    }

    /// <summary>Power one tick of a streamed work carries.</summary>
    public static float TickPower(SpellInfo spell, int bosses, bool dual, float boost = 1f)
    {
      return Power(spell, bosses, dual, boost) * Tick;
    }

    /// <summary>The figure a cast writes into its packet: streamed works
    /// other than wards carry one tick, everything else its full power.</summary>
    public static float CastPower(SpellInfo spell, int bosses, bool dual, float boost = 1f)
    {
      if (spell == null) return 0f;
      // Streamed wards carry their full strength, because WardUp builds the pool from it tick by
      // tick.
      if (spell.flow == FlowStream && spell.kind != "ward")
        return TickPower(spell, bosses, dual, boost);
      return Power(spell, bosses, dual, boost);
    }

    /// <summary>The boost the caster's school perks give a spell.</summary>
    public static float Boost(SpellState state, SpellInfo spell)
    {
      if (spell == null) return 1f;
      int skill = SkillLevel(state, spell.school);
      float share = 1f;
      foreach (SpellPerk perk in SpellBook.Perks)
        if (perk.school == spell.school && skill >= perk.level &&
            (perk.kind == "might" && !spell.heals ||
             perk.kind == "warden" && spell.kind == "ward" ||
             perk.kind == "hide" && spell.kind == "skin")) share += perk.amount;
      return share;
    }

    /// <summary>The pool a standing ward holds after one more tick of
    /// casting, bounded by its strength.</summary>
    public static float WardUp(float pool, float strength, bool fresh)
    {
      if (strength <= 0f) return 0f;
      // Strength 40 gives a fresh pool of 10, then 20, 30, 40, where it stays. A negative pool
      // counts as 0.
      if (!fresh) return Math.Min(strength, Math.Max(0f, pool) + strength * Tick);
      return strength * Tick;
    }

    /// <summary>How far a cast reaches: widens with two hands.</summary>
    public static float Reach(SpellInfo spell, bool dual)
    {
      return spell == null ? 0f : spell.radius * ((dual && !spell.both) ? DualReach : 1f);
    }

    /// <summary>Whether both hands may loose one cast together: the school's
    /// dual-control perk.</summary>
    public static bool DualOk(SpellState state, SpellInfo spell)
    {
      return spell != null && Has(spell.school, "dual", SkillLevel(state, spell.school));
    }

    /// <summary>The stagger multiplier a cast carries.</summary>
    public static float Stagger(SpellState state, SpellInfo spell, bool dual)
    {
      return dual && spell != null && Has(spell.school, "impact", SkillLevel(state, spell.school))
        ? ImpactStagger : 1f;
    }

    /// <summary>Whether a cast changes its target rather than striking it:
    /// such casts take neither two hands nor the ceiling.</summary>
    public static bool Change(SpellInfo spell)
    {
      if (spell == null) return false;
      switch (spell.kind)
      {
        case "skin":
        case "bind":
        case "calm":
        case "flee":
        case "hide":
        case "hush":
        case "light":
        case "sight":
        case "grasp":
        case "breath":
        case "summon":
        case "frenzy":
        case "feather":
        case "conjure":
          return true;
        default:
          return false;
      }
    }

    /// <summary>Whether a cast works on people's wills.</summary>
    public static bool Mind(SpellInfo spell)
    {
      return spell != null && (spell.kind == "calm" || spell.kind == "flee" || spell.kind == "frenzy");
    }

    /// <summary>Health above which a mind rests undaunted, read off the
    /// caster's own spell.</summary>
    public static float MindCap(SpellState state, SpellInfo spell, bool dual)
    {
      if (!Mind(spell)) return 0f;
      int skill = SkillLevel(state, spell.school);
      float reach = 1f;
      foreach (SpellPerk perk in SpellBook.Perks)
        if (perk.kind == "reach" && perk.school == spell.school && skill >= perk.level) reach += perk.amount;
      return spell.power * reach * ((dual && !spell.both) ? DualPower : 1f);
    }

    /// <summary>Whether a summoning sways a creature of this health: never a
    /// boss, never a character, nothing above its own power.</summary>
    public static bool Sways(float maxHealth, float cap, bool boss, bool player)
    {
      return !boss && !player && maxHealth > 0f && maxHealth <= cap;
    }

    /// <summary>The share the caller keeps on what their summons deal.</summary>
    public static float Keen(SpellState state, string school)
    {
      int skill = SkillLevel(state, school);
      float share = ConjuredShare;
      foreach (SpellPerk perk in SpellBook.Perks)
        if (perk.kind == "keen" && perk.school == school && skill >= perk.level) share += perk.amount;
      // Perks are added to 0.9 and the total is capped at the whole of the damage.
      return Math.Min(1f, share);
    }

    /// <summary>How many things one summoning may hold.</summary>
    public static int Summons(SpellState state)
    {
      int skill = SkillLevel(state, "saering");
      int count = 1;
      foreach (SpellPerk perk in SpellBook.Perks)
        if (perk.kind == "pair" && skill >= perk.level) count = Math.Max(count, (int)perk.amount);
      return count;
    }

    /// <summary>The strength a creature may hold: the ceiling, halved.</summary>
    public static float SummonCap(int bosses)
    {
      return PowerRules.Ceiling(bosses) * SummonShare;
    }

    /// <summary>Which strength of a folded cast arrives: the deepest the
    /// caster's bosses reach.</summary>
    public static int Tier(int bosses, int count)
    {
      // The tier is clamped to the last strength. For example, 4 bosses with 3 strengths give tier
      // 2.
      return count <= 0 ? 0 : Math.Max(0, Math.Min(count - 1, bosses));
    }

    /// <summary>How long a cast carries past its hit.</summary>
    public static float Lasts(SpellState state, SpellInfo spell, bool dual)
    {
      if (spell == null) return 0f;
      float span = spell.time * ((dual && !spell.both) ? DualPower : 1f);
      int skill = SkillLevel(state, spell.school);
      float extend = 1f;
      foreach (SpellPerk perk in SpellBook.Perks)
        if (perk.kind == "long" && perk.school == spell.school && skill >= perk.level && spell.kind != "bind")
          extend += perk.amount;
      return span * extend;
    }

    /// <summary>Health Graedsla's skill soothes back, in total.</summary>
    public static float Respite(SpellState state)
    {
      int skill = SkillLevel(state, "graedsla");
      float amount = 0f;
      foreach (SpellPerk perk in SpellBook.Perks)
        if (perk.kind == "respite" && skill >= perk.level) amount += perk.amount;
      return amount;
    }

    public static float Xp(float paid)
    {
      return Math.Max(0f, paid) * XpShare;
    }

    /// <summary>XP a level up needs.</summary>
    public static float Need(int level)
    {
      return (float)Math.Pow(level + 1, 1.5) * 0.5f + 0.5f;
    }

    public static int TotalSkill(SpellState state)
    {
      int total = 0;
      // Each school counts only its levels above the first, so a fresh character totals 0.
      foreach (SchoolInfo school in SpellBook.Schools) total += SkillLevel(state, school.id) - 1;
      return total;
    }

    public static float OndMax(SpellState state, int bosses)
    {
      // Bosses count only up to MostBosses. For example, 3 bosses with a total skill of 45 give
      // 100 + 30 + floor(22.5) = 152.
      return OndBase + OndPerBoss * Math.Max(0, Math.Min(MostBosses, bosses)) +
             (float)Math.Floor(TotalSkill(state) * OndPerSkill);
    }

    /// <summary>The share regen perks add to the refill.</summary>
    public static float RegenBonus(SpellState state)
    {
      float share = 1f;
      foreach (SpellPerk perk in SpellBook.Perks)
        if (perk.kind == "regen" && SkillLevel(state, perk.school) >= perk.level) share += perk.amount;
      return share;
    }

    /// <summary>Ond a second of rest brings back.</summary>
    public static float Regen(SpellState state, int bosses, bool combat, float scale = 1f)
    {
      if (float.IsNaN(scale) || scale < 0f) scale = 1f;
      // With a cap of 152 this gives 4.56 ond per second at rest and 1.52 in a fight, before perks
      // and scale. A scale of 0 stops the refill.
      return OndMax(state, bosses) * RegenShare * (combat ? CombatShare : 1f) * RegenBonus(state) * scale;
    }

    /// <summary>The ond a character has right now, never above the cap.</summary>
    public static float Ond(SpellState state, int bosses)
    {
      float max = OndMax(state, bosses);
      // A missing, negative or NaN stored pool reads as full.
      if (state == null || state.ond < 0f || float.IsNaN(state.ond)) return max;
      return Math.Min(max, state.ond);
    }

    /// <summary>Gives back what rest brought, never past the cap.</summary>
    public static void Refill(SpellState state, int bosses, float seconds, bool combat, float scale = 1f)
    {
      if (state == null || seconds <= 0f) return;
      // Refill starts from Ond, so a broken stored value first becomes the full pool.
      state.ond = Math.Min(OndMax(state, bosses), Ond(state, bosses) + Regen(state, bosses, combat, scale) * seconds);
    }

    /// <summary>Spends ond on a cast: false and nothing taken when short.</summary>
    public static bool Spend(SpellState state, int bosses, float amount)
    {
      if (state == null || amount < 0f || float.IsNaN(amount)) return false;
      float have = Ond(state, bosses);
      // The 0.001 slack lets a cast through when float rounding leaves the pool a hair under its
      // exact cost. The result is clamped at 0.
      if (have + 0.001f < amount) return false;
      state.ond = Math.Max(0f, have - amount);
      return true;
    }

    public static SpellState Parse(string json)
    {
      SpellState state = null;
      if (!string.IsNullOrEmpty(json))
      {
        // Only an ArgumentException from Wire.FromJson is turned into a fresh state.
        try { state = Wire.FromJson<SpellState>(json); }
        catch (ArgumentException) { state = null; }
      }
      return Clean(state);
    }

    /// <summary>Enforces the state's invariants on what was read back.</summary>
    public static SpellState Clean(SpellState state)
    {
      if (state == null) state = new SpellState();
      state.known = state.known ?? new List<string>();
      state.skill = state.skill ?? new List<string>();
      state.favs = state.favs ?? new List<string>();
      state.right = state.right ?? "";
      state.left = state.left ?? "";
      state.v = 2;
      // The order matters. Known spells are filtered first against the book, with duplicates
      // dropped. Favourites are then checked against that filtered list, and the hands last.
      List<string> known = new List<string>();
      foreach (string id in state.known)
        if (SpellBook.Spell(id) != null && !known.Contains(id)) known.Add(id);
      state.known = known;
      List<string> favs = new List<string>();
      foreach (string id in state.favs)
        if (known.Contains(id) && !favs.Contains(id)) favs.Add(id);
      state.favs = favs;
      // A hand holding a spell that is no longer known is emptied, which keeps Equip's rule on
      // read-back.
      if (!known.Contains(state.right)) state.right = "";
      if (!known.Contains(state.left)) state.left = "";
      return state;
    }

    public static bool Knows(SpellState state, string id)
    {
      return state != null && state.known != null && !string.IsNullOrEmpty(id) && state.known.Contains(id);
    }

    /// <summary>Whether the spell is open to this character: empty when it
    /// is, otherwise why not.</summary>
    public static string CanLearn(SpellState state, string id, bool on, int bosses)
    {
      // The first failing check is the reason given, so an off switch hides every other refusal.
      if (!on) return Off;
      SpellInfo spell = SpellBook.Spell(id);
      if (spell == null) return Unknown;
      if (!Open(spell)) return Shut;
      if (Knows(state, id)) return Known;
      if (SkillLevel(state, spell.school) < SkillFor(spell.rank)) return Skill;
      if (bosses < BossesFor(spell.rank)) return Bosses;
      return "";
    }

    /// <summary>Writes the thing into the book. Empty when learned,
    /// otherwise why it was refused.</summary>
    public static string Learn(SpellState state, string id, bool on, int bosses)
    {
      string refusal = CanLearn(state, id, on, bosses);
      if (refusal.Length > 0) return refusal;
      // state.known must already be a list, as Clean leaves it.
      state.known.Add(id);
      return "";
    }

    /// <summary>Whether a shop will put this spell on a character's order:
    /// Off, Unknown, Shut, Loot, Coins, or empty to buy.</summary>
    public static string CanBuy(string id, bool on, int coins)
    {
      if (!on) return Off;
      SpellInfo spell = SpellBook.Spell(id);
      if (spell == null) return Unknown;
      if (!Open(spell)) return Shut;
      // A spell with no coin price is never sold and is marked as loot.
      if (spell.coin <= 0) return Loot;
      return coins >= spell.coin ? "" : Coins;
    }

    /// <summary>Sets a spell into a hand. An empty id clears it.</summary>
    public static string Equip(SpellState state, int hand, string id)
    {
      if (state == null || (hand != Right && hand != Left)) return Unknown;
      if (id == null) id = "";
      if (id.Length > 0)
      {
        if (SpellBook.Spell(id) == null) return Unknown;
        if (!Knows(state, id)) return NotKnown;
      }
      if (hand == Right) state.right = id;
      else state.left = id;
      return "";
    }

    /// <summary>The spell id in a hand, maybe empty.</summary>
    public static string InHand(SpellState state, int hand)
    {
      if (state == null) return "";
      string id = hand == Right ? state.right : state.left;
      return id == null ? "" : id;
    }

    /// <summary>Whether both hands hold the same spell.</summary>
    public static bool Twin(SpellState state)
    {
      return state != null && !string.IsNullOrEmpty(state.right) && state.right == state.left;
    }

    public static bool Fav(SpellState state, string id)
    {
      return state != null && state.favs != null && !string.IsNullOrEmpty(id) && state.favs.Contains(id);
    }

    /// <summary>Flips a spell's favourite mark. False for an unknown spell:
    /// favourites come from the known list only.</summary>
    public static bool ToggleFav(SpellState state, string id)
    {
      if (!Knows(state, id)) return false;
      if (state.favs == null) state.favs = new List<string>();
      // The return is the new mark: true when the spell was just marked.
      if (state.favs.Remove(id)) return false;
      state.favs.Add(id);
      return true;
    }

    /// <summary>Cycles a hand to its next favourite after the held one, so a
    /// caster who marked three spells turns between them by touch. Returns
    /// the spell in hand after the cycle; with no favourites, what is held
    /// now.</summary>
    public static string NextFav(SpellState state, int hand)
    {
      if (state == null || state.favs == null || state.favs.Count == 0) return InHand(state, hand);
      // A hand not holding a favourite gets index -1, so the first step lands on favs[0].
      int i = state.favs.IndexOf(InHand(state, hand));
      for (int step = 1; step <= state.favs.Count; step++)
      {
        string id = state.favs[(i + step + state.favs.Count) % state.favs.Count];
        SpellInfo spell = SpellBook.Spell(id);
        // Closed or unknown spells are skipped. When none qualify, the hand keeps what it holds.
        if (spell == null || !Open(spell) || !Knows(state, id)) continue;
        Equip(state, hand, id);
        return id;
      }
      return InHand(state, hand);
    }

    /// <summary>The character's level in a school, 1 to MostLevel.</summary>
    public static int SkillLevel(SpellState state, string school)
    {
      int level; float xp;
      Read(state, school, out level, out xp);
      return level;
    }

    public static float SkillXp(SpellState state, string school)
    {
      float xp; int level;
      Read(state, school, out level, out xp);
      return xp;
    }

    /// <summary>Grows a school by what its rites paid, so xp must be greater
    /// than zero. True exactly when a level was gained.</summary>
    public static bool Raise(SpellState state, string school, float xp)
    {
      if (state == null || string.IsNullOrEmpty(school) || SpellBook.School(school) == null ||
          xp <= 0f || float.IsNaN(xp) || float.IsInfinity(xp)) return false;
      int level; float points;
      Read(state, school, out level, out points);
      int before = level;
      points += xp;
      // One large gain can climb several levels in a single call. Need(1) is about 1.91 and
      // Need(99) is 500.5.
      while (level < MostLevel && points >= Need(level)) { points -= Need(level); level++; }
      // At the top level, leftover xp is discarded rather than banked.
      if (level >= MostLevel) points = 0f;
      Write(state, school, level, points);
      return level != before;
    }

    public static void SetSkill(SpellState state, string school, int level)
    {
      if (state != null && SpellBook.School(school) != null)
        Write(state, school, Math.Max(LeastLevel, Math.Min(MostLevel, level)), 0f);
    }

    private static void Read(SpellState state, string school, out int level, out float xp)
    {
      level = LeastLevel;
      xp = 0f;
      if (state == null || state.skill == null || string.IsNullOrEmpty(school)) return;
      // The key carries the '=', so a school id that is a prefix of another id cannot match the
      // longer one's entry.
      string key = school + "=";
      foreach (string entry in state.skill)
      {
        if (entry == null || !entry.StartsWith(key, StringComparison.Ordinal)) continue;
        string[] parts = entry.Substring(key.Length).Split(':');
        int parsed;
        if (parts.Length > 0 && int.TryParse(parts[0], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out parsed)) level = Math.Max(LeastLevel, Math.Min(MostLevel, parsed));
        float points;
        // Stored xp is kept only when it is positive and finite. Anything else reads as 0.
        if (parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float,
            CultureInfo.InvariantCulture, out points) && points > 0f && !float.IsNaN(points) && !float.IsInfinity(points))
          xp = points;
        // Only the first entry for a school is read. Write also replaces only the first, so the
        // two agree on duplicates.
        return;
      }
    }

    private static void Write(SpellState state, string school, int level, float xp)
    {
      state.skill = state.skill ?? new List<string>();
      string key = school + "=";
      // Entries read "school=level:xp". The xp is rounded to three decimals, so a re-read can
      // differ slightly from what was held.
      string entry = key + level.ToString(CultureInfo.InvariantCulture) + ":" +
        xp.ToString("0.###", CultureInfo.InvariantCulture);
      for (int i = 0; i < state.skill.Count; i++)
        if (state.skill[i] != null && state.skill[i].StartsWith(key, StringComparison.Ordinal))
        { state.skill[i] = entry; return; }
      state.skill.Add(entry);
    }

    /// <summary>Whether the right hand is free to cast: nothing in it and no
    /// two-handed item in the left.</summary>
    public static bool RightFree(bool rightItem, bool leftItem, bool leftTwoHanded)
    {
      return !rightItem && !(leftItem && leftTwoHanded);
    }

    public static bool LeftFree(bool leftItem, bool rightItem, bool rightTwoHanded)
    {
      return !leftItem && !(rightItem && rightTwoHanded);
    }

    /// <summary>The network packing of one hand's cast: the spell's index
    /// plus one, with its phase in two bits above it; 0 is none.</summary>
    public static int Pack(string id, int phase = PhaseNone)
    {
      int index = SpellBook.IndexOf(id);
      // The index is stored plus one so that 0 can mean no cast. Index + 1 must fit in IdMask's 10
      // bits, and the phase is clamped to 0..3 in the two bits above. For example, index 4
      // charging gives 5 | (1 << 10) = 1029.
      return index < 0 ? 0 : (index + 1) | ((Math.Max(0, Math.Min(3, phase))) << PhaseShift);
    }

    /// <summary>The spell a packed cast names, or null.</summary>
    public static SpellInfo Unpack(int packed)
    {
      // A packed 0 asks SpellBook.At for index -1.
      return SpellBook.At((packed & IdMask) - 1);
    }

    public static int Phase(int packed)
    {
      return (packed >> PhaseShift) & 3;
    }

    public static bool Busy(int packed)
    {
      return Phase(packed) != PhaseNone;
    }

    /// <summary>The gestures the book says the deeds take.</summary>
    public const string ShapeNone = "";
    public const string ShapeGather = "gather";
    public const string ShapeThrust = "thrust";
    public const string ShapeBless = "bless";
    public const string ShapeCup = "cup";
    public const string ShapeGuard = "guard";
    public const string AnimNone = "";
    public const string AnimThrust = "thrust";

    /// <summary>The cast's own animations play at this multiple of their
    /// recorded time.</summary>
    public const float CastSpeed = 0.6f;

    /// <summary>Whether a spell is read charging; every other kind is a
    /// plain act.</summary>
    public static bool Charges(SpellInfo spell)
    {
      return spell != null && spell.flow == FlowCharge;
    }

    /// <summary>The gesture one hand makes, from the book and the phase:
    /// gathering while a charged spell charges, then the kind's own
    /// gesture.</summary>
    public static string Shape(SpellInfo spell, int phase)
    {
      if (spell == null || phase == PhaseNone) return ShapeNone;
      if (phase == PhaseCharging)
        return Charges(spell) ? ShapeGather : ShapeNone;
      switch (spell.kind)
      {
        case "chant":
          return ShapeBless;
        case "mend":
          return ShapeCup;
        case "ward":
          return ShapeGuard;
        case "cloak":   case "grove":  case "light": case "sight": case "nova":
        case "wave":    case "skin":   case "hide":  case "hush":  case "cleanse":
        case "feather": case "breath": return ShapeBless;
        case "calm":
        case "flee":
          return spell.radius > 0f ? ShapeBless : ShapeThrust;
        default:
          return ShapeThrust;
      }
    }

    /// <summary>Whether both hands cast one gesture.</summary>
    public static bool Twin(string rightShape, string leftShape)
    {
      return rightShape != ShapeNone && rightShape == leftShape;
    }

    /// <summary>The engine animation a hand plays while its cast is active:
    /// a thrust for the kinds that strike out, none for the rest.</summary>
    public static string Anim(SpellInfo spell, int phase)
    {
      if (spell == null || phase != PhaseActive) return AnimNone;
      switch (spell.kind)
      {
        case FlowStream:
        case "summon":
        case "banish":
        case "frenzy":
        case "bolt":
        case "rune":
        case "bind":
        case "globe":
        case "chain":
        case "march":
        case "storm":
        case "grasp":
        case "healbolt":
        case "sunbeam":
        case "conjure":
          return AnimThrust;
        case "calm":
        case "flee":
          return spell.radius > 0f ? AnimNone : AnimThrust;
        default:
          return AnimNone;
      }
    }

    /// <summary>Soaks what a hit would deal from the caster's pool. Returns
    /// what is left for the wearer.</summary>
    public static float Absorb(ref float pool, float damage)
    {
      // For example, a pool of 30 against 50 damage empties the pool and leaves 20 for the wearer.
      // NaN or non-positive damage passes through untouched.
      if (pool <= 0f || damage <= 0f || float.IsNaN(damage)) return damage;
      float taken = Math.Min(pool, damage);
      pool -= taken;
      return damage - taken;
    }
  }

  /// <summary>What the two hands do while their charge buttons are held.</summary>
  public sealed class SpellFlow
  {
    private sealed class Hand
    {
      internal bool Held;
      internal bool Armed;
      internal float Since;
      internal float NextTick;
      internal string Spell = "";
    }

    private readonly Hand[] _hands = new[] { new Hand(), new Hand() };

    /// <summary>Puts both hands down: every hold is over.</summary>
    public void Reset()
    {
      foreach (Hand hand in _hands)
      {
        hand.Held = false;
        hand.Armed = false;
        hand.Since = 0f;
        hand.NextTick = 0f;
        hand.Spell = "";
      }
    }

    /// <summary>Whether a hand is armed with a charging cast.</summary>
    public bool Charging(int hand)
    {
      return hand >= 0 && hand < _hands.Length && _hands[hand].Armed;
    }

    /// <summary>Whether a hand is holding a streamed work.</summary>
    public bool Streaming(int hand)
    {
      if (hand < 0 || hand >= _hands.Length || !_hands[hand].Held) return false;
      SpellInfo spell = SpellBook.Spell(_hands[hand].Spell);
      return spell != null && spell.flow == SpellRules.FlowStream;
    }

    /// <summary>How full a hand's charge is, 0..1; 1 for a spell that
    /// charges nothing.</summary>
    public float ChargeOf(int hand, float now)
    {
      if (hand < 0 || hand >= _hands.Length || !_hands[hand].Armed) return 0f;
      SpellInfo spell = SpellBook.Spell(_hands[hand].Spell);
      return spell == null ? 0f : Charge(spell, _hands[hand].Since, now);
    }

    /// <summary>One frame of the hands. Releases append the loosed spells;
    /// a full charge in one hand while the other is also charged loosens
    /// both together, when dual casting is allowed.</summary>
    public void Step(float now, bool rightHeld, bool leftHeld,
        string rightSpell, string leftSpell, bool dualOk, List<SpellLoose> loosed)
    {
      // Pressed and released are edges against the held flags stored at the end of the previous
      // Step, so this method must run once per frame with that frame's buttons.
      bool[] held = { rightHeld, leftHeld };
      string[] slots = { rightSpell ?? "", leftSpell ?? "" };
      bool[] pressed = new bool[2], released = new bool[2];
      for (int i = 0; i < 2; i++)
      {
        Hand hand = _hands[i];
        // Swapping the spell in a hand drops any charge or hold, so a charge built for one spell
        // never looses another. Because Held is cleared, a button still down counts as a fresh
        // press this frame.
        if (hand.Spell != slots[i])
        {
          hand.Spell = slots[i];
          hand.Armed = false;
          hand.Held = false;
        }
        // An empty hand cannot hold. Letting go while the hand is empty reads as a release of
        // whatever was held before.
        if (slots[i].Length == 0) held[i] = false;
        pressed[i] = held[i] && !hand.Held;
        released[i] = !held[i] && hand.Held;
      }
      SpellInfo rightInfo = SpellBook.Spell(slots[0]);
      // Twin needs the same id in both hands and either the school's dual perk or a spell that
      // already takes both hands. The spell info is read from the right hand alone, since both ids
      // match.
      bool twin = slots[0].Length > 0 && slots[0] == slots[1] && (dualOk || (rightInfo != null && rightInfo.both));
      for (int i = 0; i < 2; i++)
      {
        Hand hand = _hands[i];
        Hand other = _hands[1 - i];
        SpellInfo spell = SpellBook.Spell(slots[i]);
        if (spell == null) continue;
        if (spell.flow == SpellRules.FlowToggle)
        {
          if (pressed[i])
            loosed.Add(new SpellLoose { Hand = i, Spell = spell.id });
          continue;
        }
        if (spell.flow == SpellRules.FlowStream)
        {
          if (pressed[i]) hand.NextTick = now;
          if (held[i])
          {
            // While both hands stream the same twin spell, only the right hand (i == 0) looses,
            // giving one Dual tick for the pair instead of two single ticks.
            if (twin && held[1 - i])
            {
              if (i == 0 && now >= hand.NextTick)
              {
                hand.NextTick = now + SpellRules.Tick;
                // The left hand's next tick moves with the right one. If the pair breaks, the left
                // resumes on the shared schedule rather than firing at once.
                other.NextTick = hand.NextTick;
                loosed.Add(new SpellLoose { Hand = i, Spell = spell.id, Dual = true });
              }
            }
            else if (now >= hand.NextTick)
            {
              hand.NextTick = now + SpellRules.Tick;
              loosed.Add(new SpellLoose { Hand = i, Spell = spell.id });
            }
          }
          continue;
        }
        if (pressed[i])
        {
          hand.Armed = true;
          hand.Since = now;
        }
        if (!released[i] || !hand.Armed) continue;
        hand.Armed = false;
        // A release before the charge is full loses the cast. The hand is disarmed anyway, so
        // holding again starts a new charge from zero.
        if (Charge(spell, hand.Since, now) < 1f) continue;
        // Both hands loose together only when the other hand is armed and fully charged and is
        // still held or let go this same frame.
        bool dual = twin && other.Armed && (held[1 - i] || released[1 - i]) &&
          Charge(spell, other.Since, now) >= 1f;
        // Disarming the other hand keeps its own release, this frame or later, from loosing the
        // same cast a second time.
        if (dual) other.Armed = false;
        loosed.Add(new SpellLoose { Hand = i, Spell = spell.id, Dual = dual });
      }
      // Held is stored last so that the edge checks above compare against the previous frame.
      for (int i = 0; i < 2; i++)
        _hands[i].Held = held[i];
    }

    private static float Charge(SpellInfo spell, float since, float now)
    {
      // A spell with no charge time is full at once. Time running backwards reads as empty.
      if (spell.charge <= 0f) return 1f;
      float f = (now - since) / spell.charge;
      return f < 0f ? 0f : (f > 1f ? 1f : f);
    }
  }
}
