/*
 * Sets up the spell system and keeps its fixed catalogue of schools, spells and perks. Init binds
 * the settings, applies the Harmony patch groups in separate tries, defers prefab registration
 * until vanilla prefabs exist, adds per-frame steps, and adds a casting bar whose value, maximum
 * and text are read from Spellcraft each time the bar asks. The bar's maximum is floored at 1, so
 * an OndMax of zero or below still gives a maximum of 1. WorldStart and WorldEnd pass world
 * changes on to the spell parts that hold per-world state. SpellBook serves the catalogue by id or
 * by list index; the other types are plain data records.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Both the casting bar text and the Ready/Moves flags live in static fields, so they are
    /// shared by every instance of this module.
    /// </summary>
    internal sealed class SpellModule : ILodgeModule
    {
        /// <summary>
        /// One Harmony instance under a single id carries every patch group Init applies; it is
        /// only created once the first try block is entered.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// Used as the Id of the casting bar spec added in Init; internal so other code in the
        /// assembly can refer to the same bar.
        /// </summary>
        internal const string BarId = "midgardplus.lodge.ond";
        /// <summary>
        /// Cached bar text with the language it was built for; BarWord rebuilds both together and
        /// returns the cached text otherwise.
        /// </summary>
        private static string _word;
        private static string _wordLanguage;

        // True once the casting patches took in this game build.
        internal static bool Ready { get; private set; }

        // True once the animation patches took in this game build, so casting may slow the walk or
        // turn the body.
        internal static bool Moves { get; private set; }

        /// <summary>
        /// Constant 55, returned to the ILodgeModule host on every read.
        /// </summary>
        public int Order
        {
            get { return 55; }
        }

        /// <summary>
        /// SpellSettings.Bind runs before any patching, so the settings exist even when the casting
        /// patches fail and spells stay off.
        /// </summary>
        public void Init(BaseUnityPlugin plugin)
        {
            SpellSettings.Bind(plugin);

            // A build that will not hold a patch leaves that part off rather than running it midway,
            // so each patch below is its own bet.
            try
            {
                // The Harmony id is a fixed string, so every patch made here is filed under that
                // one owner.
                _harmony = new Harmony("midgardplus.lodge.spells");
                _harmony.PatchAll(typeof(Spellcraft));
                _harmony.PatchAll(typeof(SpellTomes.Reading));
                // Ready is set only after both the Spellcraft and the tome-reading groups patch
                // without throwing; if either throws it stays false.
                Ready = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Spellcraft cannot read the attack keys in this game build, so spells stay off: " + e.Message);
                // Returning here skips everything below: no tooltip or animation patches, no
                // prefab registration, no frame steps, no casting bar and no save hook are added.
                return;
            }
            try
            {
                // A failure here is only logged and Init goes on; the tomes themselves are still
                // registered further down.
                _harmony.PatchAll(typeof(SpellTomes.Tooltip));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Spell tomes keep a plain tooltip in this game build: " + e.Message);
            }
            try
            {
                _harmony.PatchAll(typeof(SpellAnim));
                // Moves is set only after PatchAll for SpellAnim returns without throwing.
                Moves = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Casting cannot slow the walk or turn the body in this game build, spells still cast: " + e.Message);
            }
            // Tome and stall registration are deferred to the event Jotunn raises once the vanilla
            // prefabs can be found, rather than run now.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += SpellTomes.Register;
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += SpellStall.Register;
            // Unlike the prefab registrations above, SpellEffects.Register is called at once,
            // before its patch group is applied.
            SpellEffects.Register();
            try
            {
                // If this group fails, the failure is logged and SpellEffects.Step is still added
                // to the frame loop below.
                _harmony.PatchAll(typeof(SpellEffects));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Dromi's bond can slow a creature but not stop its blows in this game build: " + e.Message);
            }
            // Added whether or not the SpellEffects patch took.
            Plugin.Frame += SpellEffects.Step;
            // Conjured-item registration also waits for the vanilla prefabs event.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += SpellConjured.Register;
            try
            {
                // All four groups share one try: if one throws, the groups after it in this block
                // are not applied, while those already applied stay.
                _harmony.PatchAll(typeof(SpellSummons));
                _harmony.PatchAll(typeof(SpellConjured));
                _harmony.PatchAll(typeof(SpellIllusion));
                _harmony.PatchAll(typeof(SpellLoot));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Spell summons and conjured weapons may not hold back in this game build: " + e.Message);
            }
            // These three steps are added to the frame loop whatever happened in the try block
            // above.
            Plugin.Frame += SpellSummons.Step;
            Plugin.Frame += SpellConjured.Step;
            Plugin.Frame += SpellStall.Step;
            // The casting bar, its word the current pool over the most the pool can reach.
            BarApi.Add(new BarSpec
            {
                Id = BarId,
                LabelToken = TextApi.Token("lodge_spell_ond_name"),
                Fill = new Color(0.50f, 0.56f, 0.95f, 1f),
                Visible = BarVisible,
                Value = () => Spellcraft.Ond,
                Max = () => Mathf.Max(1f, Spellcraft.OndMax),
                Word = BarWord
            });
            // Spellcraft.Keep runs on the PlayerDataApi save event, so spell state is written out
            // along with the player's data.
            PlayerDataApi.Saving += Spellcraft.Keep;
            Plugin.Frame += Spellcraft.Step;
            Plugin.Frame += SpellGlow.Step;
            Plugin.Frame += SpellMenu.Step;
        }

        // Whether the bar shows now: a local player, the option on, the bar not hidden, and a spell
        // of theirs known.
        private static bool BarVisible()
        {
            // With no local player (for example before a world is entered) the bar is hidden.
            Player p = Player.m_localPlayer;
            // A HideBar setting that is null counts as "not hidden", so a missing setting never
            // blocks the bar on its own.
            if (p == null || !Spellcraft.On || (SpellSettings.HideBar != null && SpellSettings.HideBar.Value)) return false;
            // The bar appears only once the local player knows at least one spell; a fresh
            // SpellState has an empty known list, so Count is 0 and the bar stays hidden.
            return Spellcraft.State(p).known.Count > 0;
        }

        /// <summary>
        /// Whole-point values the cached text was built from; they start at -1, and the first call
        /// rebuilds anyway because _word starts null.
        /// </summary>
        private static int _wordOnd = -1;
        private static int _wordMost = -1;

        // The bar's word, rebuilt only once the whole points or the shown language differ from the
        // last frame's.
        private static string BarWord()
        {
            // Only whole points count: with Ond at 37.2 then 37.9 and OndMax at 120, both give 37
            // / 120, so the cached string is returned and no new one is built.
            int on = Mathf.FloorToInt(Spellcraft.Ond);
            int most = Mathf.FloorToInt(Spellcraft.OndMax);
            // The current language is part of the cache key, so switching language rebuilds the
            // label even when the numbers are unchanged.
            string lang = TextApi.Current();
            // Languages are compared ordinally, so two codes that differ only in letter case count
            // as a change.
            if (_word == null || on != _wordOnd || most != _wordMost || !string.Equals(lang, _wordLanguage, StringComparison.Ordinal))
            {
                _wordOnd = on;
                _wordMost = most;
                _wordLanguage = lang;
                // Example: with a translated label L, Ond 37.8 and OndMax 120.4 this builds "L 37
                // / 120".
                _word = TextApi.T("lodge_spell_ond_name") + " " + on + " / " + most;
            }
            return _word;
        }

        /// <summary>
        /// Only SpellEffects is told about a world starting; the other parts set themselves up
        /// through their own steps and registrations.
        /// </summary>
        public void WorldStart()
        {
            SpellEffects.WorldStart();
        }

        /// <summary>
        /// The menu is closed and the animation stopped before the per-world state of Spellcraft,
        /// SpellGlow, SpellSummons and SpellConjured is dropped.
        /// </summary>
        public void WorldEnd()
        {
            SpellMenu.Close();
            SpellAnim.Stop();
            Spellcraft.Forget();
            SpellGlow.Forget();
            SpellSummons.Forget();
            SpellConjured.Forget();
        }
    }

    // One student's arts, saved with the game.
    [System.Serializable]
    public sealed class SpellState
    {
        /// <summary>
        /// New states start with v at 2; the value is stored along with the rest of the state.
        /// </summary>
        public int v = 2;
        /// <summary>
        /// The lists start empty rather than null, so counting or scanning a newly made state never
        /// meets a null list.
        /// </summary>
        public List<string> known = new List<string>();
        /// <summary>
        /// Empty strings by default; right and left hold spell ids, which SpellBook.Spell turns
        /// into null when empty.
        /// </summary>
        public string right = "";
        public string left = "";
        public List<string> skill = new List<string>();
        public List<string> favs = new List<string>();
        /// <summary>
        /// A new state starts with ond at -1 rather than 0.
        /// </summary>
        public float ond = -1f;
    }

    /// <summary>
    /// Every school in SpellBook's list is created with open set to true.
    /// </summary>
    public sealed class SchoolInfo
    {
        public string id = "";
        public bool open;
    }

    /// <summary>
    /// Defaults matter for catalogue entries that leave fields out: flow is "charge", rank is 1,
    /// coin is 0, numeric stats are 0, and the colour is white.
    /// </summary>
    public sealed class SpellInfo
    {
        public string id = "";
        public string school = "";
        public string element = "";     // fire | frost | lightning | spirit, or empty for no element
        /// <summary>
        /// Kind takes one of SpellBook's kind constants; the Stream constant "stream" serves both
        /// as a kind and as a flow value.
        /// </summary>
        public string kind = "";
        public string flow = "charge";  // charge | stream | toggle
        public int rank = 1;
        /// <summary>
        /// In the catalogue, rank 1 entries have coin 50, rank 2 have 150 and rank 3 have 400,
        /// while rank 4 and 5 entries leave coin at 0.
        /// </summary>
        public int coin = 0;
        public float cost;
        public float power;
        public float charge;
        public float range;
        public float radius;
        public float time;
        public float push;
        public bool heals;
        /// <summary>
        /// In the catalogue, both is set to true on exactly the rank 5 entries.
        /// </summary>
        public bool both;
        public int jumps;
        public float jump;
        public float speed;
        public float regen;
        /// <summary>
        /// For summons form holds a creature prefab name such as "Wolf", and for conjures a
        /// lowercase weapon word; other spells leave it empty.
        /// </summary>
        public string form = "";
        /// <summary>
        /// Colour channels in the 0 to 1 range, defaulting to white when an entry gives none.
        /// </summary>
        public float r = 1f, g = 1f, b = 1f;
    }

    /// <summary>
    /// Level is the level at which the perk is listed; rank is only set on "half" perks (1 to 5),
    /// and amount only on the kinds that carry a number.
    /// </summary>
    public sealed class SpellPerk
    {
        public string id = "";
        public string school = "";
        public string kind = "";
        public int level;
        public int rank;
        public float amount = 0f;
    }

    /// <summary>
    /// Plain holder of a hand number, a dual flag and a spell id, with the id empty by default.
    /// </summary>
    public sealed class SpellLoose
    {
        public int Hand;
        public bool Dual;
        public string Spell = "";
    }

    /// <summary>
    /// The catalogue is built once from static lists; lookups compare exact ordinal strings against
    /// these constants, so a typo in an id or kind just finds nothing.
    /// </summary>
    public static class SpellBook
    {
        // Schools
        public const string Eyding = "eyding";
        public const string Graedsla = "graedsla";
        public const string Umskipti = "umskipti";
        public const string Saering = "saering";
        public const string Sjonhverfing = "sjonhverfing";

        // Kinds
        public const string Calm = "calm";
        public const string Flee = "flee";
        public const string Frenzy = "frenzy";
        /// <summary>
        /// Hide and PerkHide share the value "hide", so a kind and a perk kind can only be told
        /// apart by which field they are compared against.
        /// </summary>
        public const string Hide = "hide";
        public const string Hush = "hush";
        public const string Summon = "summon";
        public const string Conjure = "conjure";
        public const string Banish = "banish";
        public const string Sword = "sword";
        public const string Bow = "bow";
        public const string Axe = "axe";
        public const string Skin = "skin";

        public const string Light = "light";

        public const string Breath = "breath";
        public const string Sight = "sight";
        public const string Grasp = "grasp";
        public const string Feather = "feather";
        public const string Bind = "bind";

        public const string Stream = "stream";
        public const string Bolt = "bolt";
        public const string Rune = "rune";

        public const string Mend = "mend";
        public const string Chant = "chant";
        public const string Ward = "ward";

        public const string Cloak = "cloak";
        public const string Globe = "globe";
        public const string Chain = "chain";
        public const string March = "march";
        public const string Nova = "nova";
        public const string Storm = "storm";
        public const string Cleanse = "cleanse";
        public const string HealBolt = "healbolt";
        public const string Sunbeam = "sunbeam";
        public const string Wave = "wave";
        public const string Grove = "grove";

        // Elements
        public const string Spirit = "spirit";
        public const string Fire = "fire";
        public const string Frost = "frost";
        public const string Lightning = "lightning";

        // Perk kinds
        public const string PerkHalf = "half";
        public const string PerkDual = "dual";
        public const string PerkImpact = "impact";
        public const string PerkRegen = "regen";
        public const string PerkMight = "might";
        public const string PerkRespite = "respite";
        public const string PerkWarden = "warden";
        public const string PerkLong = "long";
        public const string PerkHide = "hide";
        public const string PerkKeen = "keen";
        public const string PerkPair = "pair";
        public const string PerkReach = "reach";

        /// <summary>
        /// These views stop callers from adding or removing entries, but the entries are the same
        /// objects the lookups return, so changing a field on one changes it everywhere.
        /// </summary>
        public static IReadOnlyList<SchoolInfo> Schools { get { return SchoolList; } }
        public static IReadOnlyList<SpellInfo> Spells { get { return SpellList; } }
        public static IReadOnlyList<SpellPerk> Perks { get { return PerkList; } }

        /// <summary>
        /// A linear scan that returns the first school whose id matches, or null; a null id matches
        /// none and also gives null.
        /// </summary>
        public static SchoolInfo School(string id)
        {
            foreach (SchoolInfo s in SchoolList) if (s.id == id) return s;
            return null;
        }

        /// <summary>
        /// Null and empty ids return null before the scan, which is why an unset right or left hand
        /// in SpellState resolves to no spell.
        /// </summary>
        public static SpellInfo Spell(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (SpellInfo s in SpellList) if (s.id == id) return s;
            return null;
        }

        /// <summary>
        /// The position of the spell in SpellList, or -1 if absent; for example IndexOf("eldtunga")
        /// is 0. Inserting or reordering entries shifts the index of every spell after that point.
        /// </summary>
        public static int IndexOf(string id)
        {
            for (int i = 0; i < SpellList.Count; i++) if (SpellList[i].id == id) return i;
            return -1;
        }

        /// <summary>
        /// Inverse of IndexOf: At(IndexOf(id)) gives back the entry for any known id, and any index
        /// outside 0..Count-1, including -1, gives null.
        /// </summary>
        public static SpellInfo At(int index)
        {
            if (index < 0 || index >= SpellList.Count) return null;
            return SpellList[index];
        }

        private static readonly List<SchoolInfo> SchoolList = new List<SchoolInfo>
        {
            new SchoolInfo { id = Eyding, open = true },
            new SchoolInfo { id = Graedsla, open = true },
            new SchoolInfo { id = Umskipti, open = true },
            new SchoolInfo { id = Saering, open = true },
            new SchoolInfo { id = Sjonhverfing, open = true }
        };

        /// <summary>
        /// Entries are grouped by school with rank mostly rising, but the last Graedsla spell sits
        /// after the Sjonhverfing block, so code wanting one school's spells has to filter on
        /// school rather than rely on a contiguous run.
        /// </summary>
        private static readonly List<SpellInfo> SpellList = new List<SpellInfo>
        {
            // Eyding
            new SpellInfo { id = "eldtunga", school = Eyding, element = Fire, kind = Stream, flow = Stream, rank = 1, coin = 50, cost = 9f, power = 10f, range = 6f, r = 1f, g = 0.52f, b = 0.2f },
            new SpellInfo { id = "hrimgustr", school = Eyding, element = Frost, kind = Stream, flow = Stream, rank = 1, coin = 50, cost = 9f, power = 8f, range = 6f, r = 0.6f, g = 0.85f, b = 1f },
            new SpellInfo { id = "leiptr", school = Eyding, element = Lightning, kind = Stream, flow = Stream, rank = 1, coin = 50, cost = 10f, power = 9f, range = 8f, r = 0.78f, g = 0.72f, b = 1f },
            new SpellInfo { id = "eldskeyti", school = Eyding, element = Fire, kind = Bolt, flow = "charge", rank = 2, coin = 150, cost = 28f, power = 30f, charge = 0.5f, range = 30f, push = 10f, r = 1f, g = 0.52f, b = 0.2f },
            new SpellInfo { id = "isbroddr", school = Eyding, element = Frost, kind = Bolt, flow = "charge", rank = 2, coin = 150, cost = 28f, power = 28f, charge = 0.5f, range = 30f, push = 10f, r = 0.6f, g = 0.85f, b = 1f },
            new SpellInfo { id = "thrumufleinn", school = Eyding, element = Lightning, kind = Bolt, flow = "charge", rank = 2, coin = 150, cost = 30f, power = 26f, charge = 0.5f, range = 36f, push = 6f, r = 0.78f, g = 0.72f, b = 1f },
            new SpellInfo { id = "eldrun", school = Eyding, element = Fire, kind = Rune, flow = "charge", rank = 3, coin = 400, cost = 60f, power = 70f, charge = 0.6f, range = 12f, radius = 4f, time = 300f, push = 20f, r = 1f, g = 0.52f, b = 0.2f },
            new SpellInfo { id = "helurun", school = Eyding, element = Frost, kind = Rune, flow = "charge", rank = 3, coin = 400, cost = 60f, power = 60f, charge = 0.6f, range = 12f, radius = 4f, time = 300f, push = 10f, r = 0.6f, g = 0.85f, b = 1f },
            new SpellInfo { id = "thorsrun", school = Eyding, element = Lightning, kind = Rune, flow = "charge", rank = 3, coin = 400, cost = 65f, power = 65f, charge = 0.6f, range = 12f, radius = 4f, time = 300f, push = 15f, r = 0.78f, g = 0.72f, b = 1f },
            new SpellInfo { id = "logahamr", school = Eyding, element = Fire, kind = Cloak, flow = "toggle", rank = 3, coin = 400, cost = 5f, power = 8f, radius = 2.5f, r = 1f, g = 0.52f, b = 0.2f },
            new SpellInfo { id = "heluhjupr", school = Eyding, element = Frost, kind = Cloak, flow = "toggle", rank = 3, coin = 400, cost = 5f, power = 6f, radius = 2.5f, r = 0.6f, g = 0.85f, b = 1f },
            new SpellInfo { id = "eldhnottr", school = Eyding, element = Fire, kind = Globe, flow = "charge", rank = 4, cost = 75f, power = 60f, charge = 0.8f, range = 30f, radius = 4f, push = 15f, r = 1f, g = 0.52f, b = 0.2f },
            new SpellInfo { id = "hridgangr", school = Eyding, element = Frost, kind = March, flow = "charge", rank = 4, cost = 80f, power = 14f, charge = 0.8f, range = 24f, radius = 2.5f, time = 6f, speed = 4f, r = 0.6f, g = 0.85f, b = 1f },
            new SpellInfo { id = "leiptrfesti", school = Eyding, element = Lightning, kind = Chain, flow = "charge", rank = 4, cost = 75f, power = 55f, charge = 0.8f, range = 30f, jumps = 3, jump = 8f, r = 0.78f, g = 0.72f, b = 1f },
            new SpellInfo { id = "surtarlogi", school = Eyding, element = Fire, kind = Nova, flow = "charge", rank = 5, cost = 190f, power = 150f, charge = 2f, radius = 8f, push = 30f, both = true, r = 1f, g = 0.52f, b = 0.2f },
            new SpellInfo { id = "fimbulhrid", school = Eyding, element = Frost, kind = Storm, flow = "charge", rank = 5, cost = 190f, power = 15f, charge = 2f, range = 30f, radius = 6f, time = 10f, both = true, r = 0.6f, g = 0.85f, b = 1f },
            new SpellInfo { id = "himinljomi", school = Eyding, element = Lightning, kind = Stream, flow = Stream, rank = 5, cost = 30f, power = 40f, range = 30f, both = true, r = 0.78f, g = 0.72f, b = 1f },
            // Graedsla
            new SpellInfo { id = "laeknishond", school = Graedsla, kind = Mend, flow = Stream, rank = 1, coin = 50, cost = 8f, power = 6f, r = 0.55f, g = 0.95f, b = 0.6f, heals = true },
            new SpellInfo { id = "vordr", school = Graedsla, kind = Ward, flow = Stream, rank = 1, coin = 50, cost = 12f, power = 40f, r = 0.75f, g = 0.9f, b = 1f, heals = true },
            new SpellInfo { id = "liknargaldr", school = Graedsla, kind = Chant, flow = "charge", rank = 2, coin = 150, cost = 45f, power = 40f, charge = 0.6f, radius = 6f, r = 0.55f, g = 0.95f, b = 0.6f, heals = true },
            new SpellInfo { id = "hreinsun", school = Graedsla, kind = Cleanse, flow = "charge", rank = 1, coin = 50, cost = 25f, power = 1f, charge = 0.4f, r = 0.8f, g = 1f, b = 0.85f, heals = true },
            new SpellInfo { id = "liknaror", school = Graedsla, kind = HealBolt, flow = "charge", rank = 2, coin = 150, cost = 35f, power = 45f, charge = 0.5f, range = 25f, r = 0.55f, g = 0.95f, b = 0.6f, heals = true },
            new SpellInfo { id = "solargeisli", school = Graedsla, element = Spirit, kind = Sunbeam, flow = "charge", rank = 2, coin = 150, cost = 30f, power = 45f, charge = 0.5f, range = 30f, r = 1f, g = 0.85f, b = 0.45f },
            new SpellInfo { id = "lifsbot", school = Graedsla, kind = Mend, flow = Stream, rank = 3, coin = 400, cost = 16f, power = 15f, r = 0.55f, g = 0.95f, b = 0.6f, heals = true },
            new SpellInfo { id = "skjaldve", school = Graedsla, kind = Ward, flow = Stream, rank = 3, coin = 400, cost = 20f, power = 100f, r = 0.75f, g = 0.9f, b = 1f, heals = true },
            new SpellInfo { id = "lifsalda", school = Graedsla, kind = Wave, flow = "charge", rank = 4, cost = 110f, power = 80f, charge = 1f, radius = 12f, time = 10f, regen = 5f, r = 0.55f, g = 0.95f, b = 0.6f, heals = true },
            new SpellInfo { id = "hlifargardr", school = Graedsla, kind = Ward, flow = Stream, rank = 4, cost = 30f, power = 200f, r = 0.75f, g = 0.9f, b = 1f, heals = true },
            // Umskipti
            new SpellInfo { id = "barkarhud", school = Umskipti, kind = Skin, flow = "charge", rank = 1, coin = 50, cost = 30f, power = 6f, charge = 0.4f, time = 90f, r = 0.65f, g = 0.5f, b = 0.3f },
            new SpellInfo { id = "vegljos", school = Umskipti, kind = Light, flow = "charge", rank = 1, coin = 50, cost = 15f, power = 1f, charge = 0.4f, time = 300f, radius = 12f, r = 1f, g = 0.9f, b = 0.7f },
            new SpellInfo { id = "marbendill", school = Umskipti, kind = Breath, flow = "charge", rank = 2, coin = 150, cost = 40f, power = 1f, charge = 0.4f, time = 120f, r = 0.45f, g = 0.8f, b = 0.9f },
            new SpellInfo { id = "skyggni", school = Umskipti, kind = Sight, flow = Stream, rank = 2, coin = 150, cost = 6f, power = 1f, radius = 40f, r = 0.85f, g = 0.75f, b = 1f },
            new SpellInfo { id = "seidtak", school = Umskipti, kind = Grasp, flow = Stream, rank = 2, coin = 150, cost = 5f, power = 1f, range = 20f, speed = 8f, r = 0.8f, g = 0.7f, b = 1f },
            new SpellInfo { id = "grjothud", school = Umskipti, kind = Skin, flow = "charge", rank = 3, coin = 400, cost = 60f, power = 12f, charge = 0.4f, time = 90f, r = 0.7f, g = 0.7f, b = 0.68f },
            new SpellInfo { id = "fjadrhamr", school = Umskipti, kind = Feather, flow = "charge", rank = 3, coin = 400, cost = 60f, power = 100f, charge = 0.4f, time = 300f, r = 0.9f, g = 0.92f, b = 1f },
            new SpellInfo { id = "jarnhud", school = Umskipti, kind = Skin, flow = "charge", rank = 4, cost = 100f, power = 20f, charge = 0.4f, time = 90f, r = 0.6f, g = 0.62f, b = 0.7f },
            new SpellInfo { id = "dromi", school = Umskipti, kind = Bind, flow = "charge", rank = 5, cost = 150f, power = 1f, charge = 2f, range = 25f, time = 6f, both = true, r = 0.75f, g = 0.65f, b = 1f },
            // Saering
            new SpellInfo { id = "vargstefna", school = Saering, kind = Summon, form = "Wolf", flow = "charge", rank = 1, coin = 50, cost = 40f, power = 1f, charge = 1f, range = 8f, time = 60f, r = 0.7f, g = 0.8f, b = 1f },
            new SpellInfo { id = "brottrekstr", school = Saering, element = Spirit, kind = Banish, flow = "charge", rank = 1, coin = 50, cost = 30f, power = 45f, charge = 0.5f, range = 25f, r = 0.9f, g = 0.85f, b = 1f },
            new SpellInfo { id = "ljosmaekir", school = Saering, kind = Conjure, form = "sword", flow = "charge", rank = 2, coin = 150, cost = 50f, power = 1f, charge = 0.5f, time = 60f, r = 0.75f, g = 0.85f, b = 1f },
            new SpellInfo { id = "ljosbogi", school = Saering, kind = Conjure, form = "bow", flow = "charge", rank = 3, coin = 400, cost = 70f, power = 1f, charge = 0.5f, time = 60f, r = 0.75f, g = 0.85f, b = 1f },
            new SpellInfo { id = "surtarbarn", school = Saering, kind = Summon, form = "Surtling", flow = "charge", rank = 3, coin = 400, cost = 80f, power = 1f, charge = 1f, range = 8f, time = 60f, r = 1f, g = 0.6f, b = 0.3f },
            new SpellInfo { id = "haugbui", school = Saering, kind = Summon, form = "Draugr", flow = "charge", rank = 3, coin = 400, cost = 90f, power = 1f, charge = 1f, range = 8f, time = 60f, r = 0.6f, g = 0.9f, b = 0.75f },
            new SpellInfo { id = "ljosox", school = Saering, kind = Conjure, form = "axe", flow = "charge", rank = 4, cost = 90f, power = 1f, charge = 0.5f, time = 60f, r = 0.75f, g = 0.85f, b = 1f },
            new SpellInfo { id = "hridreki", school = Saering, kind = Summon, form = "Hatchling", flow = "charge", rank = 4, cost = 120f, power = 1f, charge = 1.2f, range = 8f, time = 60f, r = 0.65f, g = 0.85f, b = 1f },
            new SpellInfo { id = "bergrisi", school = Saering, kind = Summon, form = "StoneGolem", flow = "charge", rank = 5, cost = 220f, power = 1f, charge = 2f, range = 10f, time = 60f, both = true, r = 0.75f, g = 0.72f, b = 0.68f },
            // Sjonhverfing
            new SpellInfo { id = "fridgaldr", school = Sjonhverfing, kind = Calm, flow = "charge", rank = 1, coin = 50, cost = 30f, power = 150f, charge = 0.5f, range = 25f, time = 20f, r = 0.7f, g = 0.95f, b = 0.85f },
            new SpellInfo { id = "hljodfeti", school = Sjonhverfing, kind = Hush, flow = "charge", rank = 1, coin = 50, cost = 25f, power = 1f, charge = 0.4f, time = 120f, r = 0.75f, g = 0.75f, b = 0.9f },
            new SpellInfo { id = "otti", school = Sjonhverfing, kind = Flee, flow = "charge", rank = 2, coin = 150, cost = 45f, power = 400f, charge = 0.5f, range = 25f, time = 12f, r = 0.75f, g = 0.55f, b = 0.95f },
            new SpellInfo { id = "heiftargaldr", school = Sjonhverfing, kind = Frenzy, flow = "charge", rank = 3, coin = 400, cost = 70f, power = 900f, charge = 0.6f, range = 25f, time = 15f, r = 0.95f, g = 0.5f, b = 0.55f },
            new SpellInfo { id = "hulinsfeldr", school = Sjonhverfing, kind = Hide, flow = "charge", rank = 4, cost = 100f, power = 1f, charge = 0.6f, time = 30f, r = 0.8f, g = 0.85f, b = 0.95f },
            new SpellInfo { id = "skelfing", school = Sjonhverfing, kind = Flee, flow = "charge", rank = 4, cost = 110f, power = 1800f, charge = 0.8f, radius = 12f, time = 12f, r = 0.75f, g = 0.55f, b = 0.95f },
            new SpellInfo { id = "gridastadr", school = Sjonhverfing, kind = Calm, flow = "charge", rank = 5, cost = 180f, power = 3500f, charge = 2f, radius = 20f, time = 30f, both = true, r = 0.7f, g = 0.95f, b = 0.85f },
            // Graedsla
            new SpellInfo { id = "idunnargardr", school = Graedsla, kind = Grove, flow = "charge", rank = 5, cost = 200f, power = 10f, charge = 2f, radius = 10f, time = 20f, both = true, r = 0.55f, g = 0.95f, b = 0.6f, heals = true }
        };

        /// <summary>
        /// Each of the five schools has "half" perks of ranks 1 to 5 at levels 10, 25, 50, 75 and
        /// 90 and a "dual" perk at level 20. The later Graedsla perks are appended at the end, so
        /// the list is not ordered by school or level, and readers must filter rather than slice.
        /// </summary>
        private static readonly List<SpellPerk> PerkList = new List<SpellPerk>
        {
            // Eyding
            new SpellPerk { id = "eyding_half_1", school = Eyding, kind = PerkHalf, level = 10, rank = 1 },
            new SpellPerk { id = "eyding_dual", school = Eyding, kind = PerkDual, level = 20 },
            new SpellPerk { id = "eyding_half_2", school = Eyding, kind = PerkHalf, level = 25, rank = 2 },
            new SpellPerk { id = "eyding_impact", school = Eyding, kind = PerkImpact, level = 40 },
            new SpellPerk { id = "eyding_half_3", school = Eyding, kind = PerkHalf, level = 50, rank = 3 },
            new SpellPerk { id = "eyding_might_1", school = Eyding, kind = PerkMight, level = 60, amount = 0.15f },
            new SpellPerk { id = "eyding_half_4", school = Eyding, kind = PerkHalf, level = 75, rank = 4 },
            new SpellPerk { id = "eyding_might_2", school = Eyding, kind = PerkMight, level = 85, amount = 0.15f },
            new SpellPerk { id = "eyding_half_5", school = Eyding, kind = PerkHalf, level = 90, rank = 5 },
            // Graedsla
            new SpellPerk { id = "graedsla_half_1", school = Graedsla, kind = PerkHalf, level = 10, rank = 1 },
            new SpellPerk { id = "graedsla_dual", school = Graedsla, kind = PerkDual, level = 20 },
            new SpellPerk { id = "graedsla_half_2", school = Graedsla, kind = PerkHalf, level = 25, rank = 2 },
            new SpellPerk { id = "graedsla_regen_1", school = Graedsla, kind = PerkRegen, level = 30, amount = 0.25f },
            new SpellPerk { id = "graedsla_regen_2", school = Graedsla, kind = PerkRegen, level = 60, amount = 0.25f },
            // Umskipti
            new SpellPerk { id = "umskipti_half_1", school = Umskipti, kind = PerkHalf, level = 10, rank = 1 },
            new SpellPerk { id = "umskipti_dual", school = Umskipti, kind = PerkDual, level = 20 },
            new SpellPerk { id = "umskipti_half_2", school = Umskipti, kind = PerkHalf, level = 25, rank = 2 },
            new SpellPerk { id = "umskipti_long", school = Umskipti, kind = PerkLong, level = 40, amount = 0.5f },
            new SpellPerk { id = "umskipti_half_3", school = Umskipti, kind = PerkHalf, level = 50, rank = 3 },
            new SpellPerk { id = "umskipti_hide", school = Umskipti, kind = PerkHide, level = 60, amount = 0.5f },
            new SpellPerk { id = "umskipti_half_4", school = Umskipti, kind = PerkHalf, level = 75, rank = 4 },
            new SpellPerk { id = "umskipti_half_5", school = Umskipti, kind = PerkHalf, level = 90, rank = 5 },
            // Saering
            new SpellPerk { id = "saering_half_1", school = Saering, kind = PerkHalf, level = 10, rank = 1 },
            new SpellPerk { id = "saering_dual", school = Saering, kind = PerkDual, level = 20 },
            new SpellPerk { id = "saering_half_2", school = Saering, kind = PerkHalf, level = 25, rank = 2 },
            new SpellPerk { id = "saering_long", school = Saering, kind = PerkLong, level = 40, amount = 1f },
            new SpellPerk { id = "saering_half_3", school = Saering, kind = PerkHalf, level = 50, rank = 3 },
            new SpellPerk { id = "saering_keen", school = Saering, kind = PerkKeen, level = 60, amount = 0.1f },
            new SpellPerk { id = "saering_pair", school = Saering, kind = PerkPair, level = 70, amount = 2f },
            new SpellPerk { id = "saering_half_4", school = Saering, kind = PerkHalf, level = 75, rank = 4 },
            new SpellPerk { id = "saering_half_5", school = Saering, kind = PerkHalf, level = 90, rank = 5 },
            // Sjonhverfing
            new SpellPerk { id = "sjonhverfing_half_1", school = Sjonhverfing, kind = PerkHalf, level = 10, rank = 1 },
            new SpellPerk { id = "sjonhverfing_dual", school = Sjonhverfing, kind = PerkDual, level = 20 },
            new SpellPerk { id = "sjonhverfing_half_2", school = Sjonhverfing, kind = PerkHalf, level = 25, rank = 2 },
            new SpellPerk { id = "sjonhverfing_reach_1", school = Sjonhverfing, kind = PerkReach, level = 30, amount = 0.25f },
            new SpellPerk { id = "sjonhverfing_long", school = Sjonhverfing, kind = PerkLong, level = 50, amount = 0.5f },
            new SpellPerk { id = "sjonhverfing_half_3", school = Sjonhverfing, kind = PerkHalf, level = 50, rank = 3 },
            new SpellPerk { id = "sjonhverfing_reach_2", school = Sjonhverfing, kind = PerkReach, level = 60, amount = 0.25f },
            new SpellPerk { id = "sjonhverfing_half_4", school = Sjonhverfing, kind = PerkHalf, level = 75, rank = 4 },
            new SpellPerk { id = "sjonhverfing_half_5", school = Sjonhverfing, kind = PerkHalf, level = 90, rank = 5 },
            // Graedsla
            new SpellPerk { id = "graedsla_respite", school = Graedsla, kind = PerkRespite, level = 45, amount = 0.5f },
            new SpellPerk { id = "graedsla_half_3", school = Graedsla, kind = PerkHalf, level = 50, rank = 3 },
            new SpellPerk { id = "graedsla_warden", school = Graedsla, kind = PerkWarden, level = 70, amount = 0.25f },
            new SpellPerk { id = "graedsla_half_4", school = Graedsla, kind = PerkHalf, level = 75, rank = 4 },
            new SpellPerk { id = "graedsla_half_5", school = Graedsla, kind = PerkHalf, level = 90, rank = 5 }
        };
    }
}
