/*
 * Declares every Spellcraft setting in the plugin's BepInEx config and exposes read helpers that
 * fall back to defaults until binding has run. Bind creates each entry, and right after each one
 * calls Add, which records its "section/key" name for the settings panel and attaches its name and
 * description in every language that has them. Bind then fills the school table, gives SpellRules
 * the SchoolOn lookup and registers the panel group. On, RegenScale, CostScale and SchoolOn are
 * what other code reads; each copes with fields that are still null.
 */
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace MidgardPlus.Lodge
{
    /// <summary>The things the settings list shows: the master switch, the schools,
    /// the Ond regen, the cast cost and the spell keys.</summary>
    public static class SpellSettings
    {
        /// <summary>
        /// Same "section/key" form that Add builds for the master entry; On passes it to
        /// MidgardApi.IsSteppedAside.
        /// </summary>
        public const string MasterKey = "Spellcraft/Spellcraft";
        /// <summary>
        /// Null until Bind runs, which is why every reader below checks for null before using
        /// Value.
        /// </summary>
        public static Synced<bool> Master, Eyding, Graedsla, Umskipti, Saering, Sjonhverfing;
        public static Synced<float> Regen, Cost;

        /// <summary>Your own Ond bar is hidden.</summary>
        public static PlayerOption<bool> HideBar;

        /// <summary>Opens the spell menu.</summary>
        public static ConfigEntry<KeyboardShortcut> MenuKey;

        /// <summary>Shoots the next favourite in the right hand, then the left.</summary>
        public static ConfigEntry<KeyboardShortcut> NextRightKey, NextLeftKey;

        /// <summary>The setting of each school, by its key.</summary>
        private static readonly Dictionary<string, Synced<bool>> Schools = new Dictionary<string, Synced<bool>>();
        /// <summary>
        /// Holds panel names in the order Add is called, without duplicates; this list becomes the
        /// panel group at the end of Bind.
        /// </summary>
        private static readonly List<string> PanelKeys = new List<string>();
        private static bool _bound;

        /// <summary>Binds the settings, once.</summary>
        public static void Bind(BaseUnityPlugin plugin)
        {
            // A second call returns here, so entries, panel names and words are never added twice
            // even if more than one caller binds.
            if (_bound) return;
            _bound = true;
            var config = plugin.Config;

            Master = SettingsApi.Bind(config, "Spellcraft", "Spellcraft", false,
                "Turns on Spellcraft, a magic of its own that needs nothing else on: a pool of Ond that "
                + "fills by itself, spell tomes you read once, a spell menu, and a spell in each empty hand. "
                + "The attack key casts from the right hand and the block key from the left. Build a tome "
                + "stall with the hammer to buy tomes. Off means no spell shows, casts or sells, and "
                + "nothing learned is lost.");
            // Add follows each bind, so the panel order is the order of the binds in this method.
            Add("Spellcraft", "Spellcraft", "spellcraft");

            Eyding = SettingsApi.Bind(config, "Spellcraft", "School of Eyding", true,
                "The destruction school of Spellcraft: fire, frost and lightning. Off hides its spells "
                + "and tomes and stops them from casting while Spellcraft is on.");
            Add("Spellcraft", "School of Eyding", "spell_eyding");

            Graedsla = SettingsApi.Bind(config, "Spellcraft", "School of Graedsla", true,
                "The restoration school of Spellcraft: healing and wards. Off hides its spells and tomes "
                + "and stops them from casting while Spellcraft is on.");
            Add("Spellcraft", "School of Graedsla", "spell_graedsla");

            Umskipti = SettingsApi.Bind(config, "Spellcraft", "School of Umskipti", true,
                "The change school of Spellcraft: coats of bark, crag and iron, a way light, water breath, "
                + "second sight, a far grasp, a feather cloak and Dromi's bond. Off hides its spells and "
                + "tomes and stops them from casting while Spellcraft is on.");
            Add("Spellcraft", "School of Umskipti", "spell_umskipti");

            Saering = SettingsApi.Bind(config, "Spellcraft", "School of Saering", true,
                "The summoning school of Spellcraft: spirit beasts and thralls that fight beside you for a "
                + "while, weapons of light, and the driving out. Off hides its spells and tomes and stops "
                + "them from casting while Spellcraft is on.");
            Add("Spellcraft", "School of Saering", "spell_saering");

            Sjonhverfing = SettingsApi.Bind(config, "Spellcraft", "School of Sjonhverfing", true,
                "The illusion school of Spellcraft: calm, dread and wrath on creatures, soft steps and a "
                + "hiding cloak. It never works on players or bosses. Off hides its spells and tomes and "
                + "stops them from casting while Spellcraft is on.");
            Add("Spellcraft", "School of Sjonhverfing", "spell_sjonhverfing");

            // Default 1 with an allowed range of 0.25 to 5; the same bounds are applied again in
            // RegenScale.
            Regen = SettingsApi.Range(config, "Spellcraft", "Ond regen", 1f, 0.25f, 5f,
                "How fast Ond comes back, as a multiplier. At 1 it fills 3 percent of the pool each second "
                + "out of a fight and a third of that while something hunts you.");
            Add("Spellcraft", "Ond regen", "spell_regen");

            Cost = SettingsApi.Range(config, "Spellcraft", "Spell cost", 1f, 0.25f, 5f,
                "Multiplies the Ond every spell costs. 1 is the normal cost, 2 is twice as dear, 0.5 is "
                + "half.");
            Add("Spellcraft", "Spell cost", "spell_cost");

            HideBar = SettingsApi.Option(config, "Spellcraft", "Hide the Ond bar", false,
                "Hides your own Ond bar. Spells still work.");
            Add("Spellcraft", "Hide the Ond bar", "spell_hide_bar");

            // The first key of a BepInEx KeyboardShortcut is the main key and the rest are
            // modifiers, so the default is K held with left Alt.
            MenuKey = config.Bind("Spellcraft", "Spell menu key", new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt),
                "Opens the spell menu: your schools, your spells, your hands and your favourites. You can "
                + "also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.SpellMenu.Toggle. "
                + "Empty turns the key off.");
            Add("Spellcraft", "Spell menu key", "spell_menu_key");
            // KeyboardShortcut.Empty as the default leaves both hand keys unassigned until the
            // player sets them.
            NextRightKey = config.Bind("Spellcraft", "Next right hand spell key", KeyboardShortcut.Empty,
                "Puts your next favourite spell in the right hand. Empty until you pick a key.");
            Add("Spellcraft", "Next right hand spell key", "spell_next_right");
            NextLeftKey = config.Bind("Spellcraft", "Next left hand spell key", KeyboardShortcut.Empty,
                "Puts your next favourite spell in the left hand. Empty until you pick a key.");
            Add("Spellcraft", "Next left hand spell key", "spell_next_left");

            // Keys here are the school ids that callers pass to SchoolOn, not the word ids given
            // to Add; the table is filled only after all five entries exist.
            Schools["eyding"] = Eyding; Schools["graedsla"] = Graedsla; Schools["umskipti"] = Umskipti;
            Schools["saering"] = Saering; Schools["sjonhverfing"] = Sjonhverfing;
            // Hands SchoolOn to SpellRules as a delegate, so its school checks read these
            // settings.
            SpellRules.SchoolOn = SchoolOn;

            if (PanelKeys.Count > 0)
                SettingsApi.AddPanelGroup("spellcraft", TextApi.Token("lodge_spell_panel_group"), PanelKeys);
        }

        /// <summary>On only while the module is loaded and the switch is open.</summary>
        public static bool On
        {
            // All four must hold. If the module is not ready, or Bind has not run, or the switch
            // is off, or the master key is stepped aside, spells count as off.
            get { return SpellModule.Ready && Master != null && Master.Value && !MidgardApi.IsSteppedAside(MasterKey); }
        }

        /// <summary>
        /// Clamped again so a value edited outside 0.25 to 5 still lands in range (8 reads as 5,
        /// 0.1 as 0.25). Before Bind the scale is a neutral 1.
        /// </summary>
        public static float RegenScale { get { return Regen == null ? 1f : Mathf.Clamp(Regen.Value, 0.25f, 5f); } }
        public static float CostScale { get { return Cost == null ? 1f : Mathf.Clamp(Cost.Value, 0.25f, 5f); } }

        /// <summary>Is a school of Spellcraft switched on. A school without a setting
        /// counts as off.</summary>
        public static bool SchoolOn(string school)
        {
            Synced<bool> synced;
            // A null name, a school missing from the table, or any call before Bind fills it
            // returns false.
            return school != null && Schools.TryGetValue(school, out synced) && synced != null && synced.Value;
        }

        /// <summary>
        /// Example: Add("Spellcraft", "Ond regen", "spell_regen") records "Spellcraft/Ond regen"
        /// and looks up lodge_set_spell_regen_name, _gloss and _desc in each language. A language
        /// without the name word gets no entry, and a missing gloss passes an empty string to
        /// Glossary.Join.
        /// </summary>
        private static void Add(string section, string key, string wordsId)
        {
            var name = section + "/" + key;
            if (!PanelKeys.Contains(name)) PanelKeys.Add(name);
            foreach (var language in Words.Languages)
                if (Words.Has(language, "lodge_set_" + wordsId + "_name"))
                    SettingsApi.AddSettingWords(language, name,
                        Glossary.Join(Words.In(language, "lodge_set_" + wordsId + "_name"),
                            Words.Has(language, "lodge_set_" + wordsId + "_gloss") ? Words.In(language, "lodge_set_" + wordsId + "_gloss") : ""),
                        Words.In(language, "lodge_set_" + wordsId + "_desc"));
        }
    }
}
