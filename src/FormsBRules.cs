using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    // The Megin forms' rules, apart from Unity so they can be checked on their own. The catalogue ids
    // never change, and a chosen shape turns the form on.
    public static class FormsBRules
    {
        public const string Resource = "MidgardPlusLodge.Data.catalog.forms_b.json";
        public const string BindPack = "forms_bind";
        public const string GaldrPack = "forms_galdr";
        public const string DraugrPack = "forms_draugr";
        public const string VengeancePack = "forms_vengeance";
        public const string CleansePack = "forms_cleanse";
        public static readonly string[] Packs = { BindPack, GaldrPack, DraugrPack, VengeancePack, CleansePack };
        /// <summary>
        /// Kinds, Packs and the Ladder's rows are matched by index, so they must be reordered
        /// together.
        /// </summary>
        public static readonly string[] Kinds = { Bind, Song, Fall, Store, Cleanse };

        // The ladder: each kind's three tiers, lesser first and mighty last.
        public const string Bind = "bind";
        public const string Song = "song";
        public const string Fall = "fall";
        public const string Store = "store";
        public const string Cleanse = "cleanse";

        public const string Taumr = "taumr", Beizl = "beizl", Valtr = "valtr";
        public const string Graedi = "graedi", Vardlokkur = "vardlokkur", Byrr = "byrr";
        public const string Andlat = "andlat", Aptrgangr = "aptrgangr", Haugvord = "haugvord";
        public const string Hefnd = "hefnd", Heipt = "heipt", Blodhefnd = "blodhefnd";
        public const string Vigeldr = "vigeldr", Hreinsun = "hreinsun", Soleldr = "soleldr";

        /// <summary>
        /// A shape's column is its tier minus one.
        /// </summary>
        public static readonly string[][] Ladder =
        {
            new[]{Taumr, Beizl, Valtr},
            new[]{Graedi, Vardlokkur, Byrr},
            new[]{Andlat, Aptrgangr, Haugvord},
            new[]{Hefnd, Heipt, Blodhefnd},
            new[]{Vigeldr, Hreinsun, Soleldr}
        };

        // Why a thing cannot be held Bound, the player's reason text.
        public const string Fine = "", NoBoss = "boss", NoPlayer = "player", NoTame = "tamed";
        public const string TooBig = "big", Taken = "bound";

        public const float MinBind = 3f, MaxBind = 30f;
        public const float MightyAlt = 0.1f;
        public const int MightyRanks = 3;

        // The ghost's own seconds, which is his stay.
        public const float GhostSeconds = 8f;

        // Skogr's ward stands 12 seconds and its share of every blow taken is at most half.
        public const float WardSeconds = 12f;
        public const float WardShareCeiling = 0.5f;

        // What the store holds against might, and the most of a blow it keeps.
        public const float StoreCeiling = 1.5f;
        public const float StoreShareCeiling = 0.5f;

        // Heipt's word: three times the amount in stamina, never past sixty percent, and speed never past a quarter.
        public const float WindStaminaPer = 3f;
        public const float WindStaminaCeiling = 0.6f;
        public const float WindSpeedCeiling = 0.25f;

        // Eight seconds, enough to mount and get moving, not enough to be held.
        public const float RiderSeconds = 8f;

        // How much of a blow's damage counts against a spirit. Plain fire does what fire does.
        public const float SpiritPlain = 1f;

        // Which statuses the forms make are not to be cleansed away by a plain Cleanse. The check takes a
        // hook rather than reaching beside this class, and falls back to the forms' own prefixes when no
        // hook is set.
        public static Func<string, bool> Curse;

        public static readonly string[] Debuffs = { "Poison", "Burning", "Frost", "Smoked", "Wet", "Tared", "Spirit" };
        private static readonly string[] SpiritNames = { "Ghost", "Wraith", "Draugr", "BogWitch_Kvastur", "Skeleton_Hildir" };

        public static bool Ours(string kind) { return kind != null && Array.IndexOf(Kinds, kind) >= 0; }

        public static string PackOf(string kind)
        {
            int i = kind == null ? -1 : Array.IndexOf(Kinds, kind);
            // A null or unknown kind gives an empty pack name.
            return i < 0 ? "" : Packs[i];
        }

        public static string KindOf(string id)
        {
            for (int i = 0; i < Ladder.Length; i++)
                if (Array.IndexOf(Ladder[i], id) >= 0) return Kinds[i];
            return "";
        }

        // The tier a shape is, 1 lesser, 2 middle, 3 mighty, zero when it is not a Megin form's.
        public static int TierOf(string id)
        {
            foreach (string[] row in Ladder)
            {
                int i = Array.IndexOf(row, id);
                if (i >= 0) return i + 1;
            }
            return 0;
        }

        // How much the form's own might counts, by the caster's affinity against the form's family.
        public static float Factor(Affinity own, string family) { return WheelRules.FormPower(own, family); }

        // From an amount the strength counts between the low floor and one, times the affinity factor.
        public static float Power(float strength, bool fromAmount, Affinity own, string family)
        {
            // From an amount, the strength is held to 0.1..1, so 0.05 becomes 0.1 and 1.7 becomes
            // 1. Otherwise it is 1. Either way it is then multiplied by the affinity factor.
            return (fromAmount ? Math.Max(MightyAlt, Math.Min(1f, strength)) : 1f) * Factor(own, family);
        }

        // Bind time is the word's own, between three seconds and thirty.
        public static float BindSeconds(float time) { return Math.Max(MinBind, Math.Min(MaxBind, time)); }

        // What a Bind's amount reaches, and what it holds before the spirit breaks free: 1.3 times the
        // amount.
        public static float BindLimit(float amount) { return Math.Max(0f, amount) * 1.3f; }

        // A target below the cap can be bound, and one that cannot be bound says why.
        public static string CanBind(float maxHealth, float cap, bool boss, bool player, bool tamed, bool bound)
        {
            // Only the first failing reason is given, checked in the order player, boss, bound,
            // tamed, size. A max health of exactly the cap still passes.
            if (player) return NoPlayer;
            if (boss) return NoBoss;
            if (bound) return Taken;
            if (tamed) return NoTame;
            // A max health of zero or less counts as too big.
            if (maxHealth <= 0f || maxHealth > cap) return TooBig;
            return "";
        }

        /// <summary>
        /// An until of zero or less never expires.
        /// </summary>
        public static bool Expired(double until, double now) { return until > 0 && now >= until; }
        /// <summary>
        /// The range has 5 units of slack, and a negative distance is always out.
        /// </summary>
        public static bool Within(float distance, float range) { return distance >= 0f && distance <= range + 5f; }

        // A way-of-war's friendly fire is off, which must mean friends, not just oneself: in normal play
        // (no PvP) everyone counts as a friend.
        public static bool IsAlly(bool self, bool sameParty, bool sameGuild, bool bothPvp)
        {
            // Unless both sides have PvP on, everyone is an ally. Party, guild and self decide
            // only between two PvP players.
            return self || sameParty || sameGuild || !bothPvp;
        }

        // Skogr's beat: the ward mends its share of their health over its seconds, however long a beat
        // took; a beat at least as long as the ward mends the whole ward at once.
        public static float HealPerBeat(float maxHealth, float share, float seconds, float beat)
        {
            if (maxHealth <= 0f || share <= 0f || seconds <= 0f || beat <= 0f) return 0f;
            // For example, a max health of 200 with share 0.8, held to 0.5, over 12 s mends 8.33
            // per 1 s beat. A 20 s beat mends all 100 at once.
            return maxHealth * Math.Min(share, WardShareCeiling) * Math.Min(beat, seconds) / seconds;
        }

        // Vardlokkur's shield total is out of the caster's might times the amount. Absorbs what it soaks.
        public static float ShieldPool(float might, float amount) { return Math.Max(0f, might) * Math.Max(0f, amount); }
        public static float Soak(ref float pool, float damage)
        {
            if (pool <= 0f || damage <= 0f) return 0f;
            // The pool gives up no more than it holds, so it never goes below zero.
            float soaked = Math.Min(pool, damage);
            pool -= soaked;
            return soaked;
        }

        // Byrr's reach: the speed share is capped at a quarter, and the stamina share at sixty percent.
        public static float WindSpeed(float amount)
        {
            return Math.Max(0f, Math.Min(WindSpeedCeiling, amount));
        }
        public static float WindStamina(float amount)
        {
            // An amount of 0.1 gives 0.3. An amount of 0.3 gives 0.9, held to 0.6.
            return Math.Max(0f, Math.Min(WindStaminaCeiling, amount * WindStaminaPer));
        }

        public static float WardShare(float amount)
        {
            return Math.Max(0f, Math.Min(WardShareCeiling, amount));
        }

        // Hefnd: blows are banked at a share of what falls, up to the ceiling, and Blodhefnd releases
        // whatever is there at its own multiplier.
        public static float StoreCap(float might) { return Math.Max(1f, might * StoreCeiling); }

        public static float Bank(ref float stored, float damage, float share, float cap)
        {
            if (damage <= 0f || share <= 0f || stored >= cap) return 0f;
            // For example, damage 40 at share 0.8, held to 0.5, banks 20. With 25 already stored
            // against a cap of 30, only 5 goes in.
            float booked = Math.Min(damage * Math.Min(share, StoreShareCeiling), cap - stored);
            stored += booked;
            return booked;
        }
        public static float Release(float stored, float multiplier, float cap)
        {
            if (stored <= 0f) return 0f;
            // Anything stored above the cap is released as the cap.
            return Math.Min(stored, cap) * Math.Max(0f, multiplier);
        }

        // The re-release window: Hefnd's press opens a window the same Blodhefnd casting can spend within.
        // Armed only inside the window.
        public static bool Armed(double armedUntil, double now) { return armedUntil > 0d && now <= armedUntil; }

        public static bool IsDebuff(string name)
        {
            // Names must match exactly, case included.
            return name != null && Array.IndexOf(Debuffs, name) >= 0;
        }

        public static bool IsSpirit(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // The "(Clone)" suffix is removed so spawned instances match. The prefix test is
            // case-sensitive.
            string key = prefab.Replace("(Clone)", "").Trim();
            foreach (string name in SpiritNames)
                if (key.StartsWith(name, StringComparison.Ordinal)) return true;
            return false;
        }

        // Vigeldr doubles, Hreinsun most, Soleldr most again.
        public static float SpiritMultiplier(string id)
        {
            if (id == Vigeldr) return 2f;
            if (id == Hreinsun) return 2.5f;
            if (id == Soleldr) return 3f;
            return 1f;
        }

        public static bool CleansesAllies(string id) { return id == Hreinsun || id == Soleldr; }

        // Soleldr's ward holds 6s; the others end at their instant.
        public static float CleanseWardSeconds(string id) { return id == Soleldr ? 6f : 0f; }

        // Whether a status counts as a curse: the hook's word first, then the forms' own prefixes. The
        // check sits behind the hook so the rule stays true never connected.
        public static bool IsCurse(string statusName)
        {
            if (string.IsNullOrEmpty(statusName)) return false;
            Func<string, bool> judge = Curse;
            if (judge != null)
            {
                // If the hook throws, the prefix rule is used instead. The hook can add curses but
                // can never clear one the prefix rule marks.
                try { if (judge(statusName)) return true; } catch (Exception) { }
            }
            // Without the hook, only MPL_ statuses naming Nid or Nith count as curses.
            if (statusName.StartsWith("MPL_", StringComparison.Ordinal))
                return statusName.IndexOf("Nid", StringComparison.Ordinal) >= 0
                    || statusName.IndexOf("Nith", StringComparison.Ordinal) >= 0;
            return false;
        }

        // What the books page a player may open teaches: the two texts, name and description, for any
        // of the forms.
        public static List<string> Words(string id)
        {
            return new List<string> { Glossary.ShapeKey(id, "name"), Glossary.ShapeKey(id, "desc") };
        }
    }
}
