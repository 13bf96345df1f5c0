/*
 * Binds every Lodge setting to a plugin's config file on the first call to Bind and keeps each
 * handle in a public static field for the rest of the code to read. Most entries go through the
 * SettingsApi helpers Bind, Choice, Range and Option, while the text size and book key bind
 * straight on the BepInEx ConfigFile. After each entry, Add records its "section/key" pair and
 * registers translated names and descriptions for the other languages. Publish then hands the
 * collected pairs to SettingsApi as one panel group, so it belongs after Bind; before it the list
 * is empty and nothing is grouped.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// What an admin chooses for the Lodge, every choice where it applies to all.
    /// Synced, the server's value wins, and every client learns a change straight
    /// away. Binding is idempotent, two bundles that both want this share the same
    /// entries instead of writing the file twice.
    /// </summary>
    public static class LodgeSettings
    {
        // What the ring remembers. Per character, rank and powers travel with the
        // character and the server checks them. Per server, the record kept by the
        // server wins and strangers start as guests.
        public const string RecordCharacter = "Character";
        /// <summary>
        /// These two strings are both the default and the option list handed to SettingsApi.Choice
        /// for Record, so any code comparing Record's value should use these constants rather than
        /// retyped text.
        /// </summary>
        public const string RecordServer = "Server";

        // How the ring tests a swearing-in. Saga Book reads deeds, bounties and
        // replayed bosses, and falls back to kill and trophy counts for whichever
        // of those a server has turned off. Simple takes kills and trophies for
        // everything. None lets anyone swear.
        public const string TrialsSaga = "Saga Book";
        /// <summary>
        /// Offered as the three options of TrialMode, with Saga Book as the default.
        /// </summary>
        public const string TrialsSimple = "Simple";
        public const string TrialsNone = "None";

        /// <summary>
        /// Every field below stays null until Bind has run, so code reading them outside Bind must
        /// check for null first, as TalesOn does.
        /// </summary>
        public static Synced<bool> Master;
        public static Synced<float> MeginGrowth;
        public static Synced<float> CastGrowth;
        public static Synced<float> RewardGrowth;
        public static Synced<bool> Tales;
        public static Synced<int> PowerSlots;
        public static Synced<int> RareChance;
        public static Synced<string> Record;
        public static Synced<string> TrialMode;
        public static Synced<string> DeathLoss;

        public static Synced<bool> HamskiptiOn;
        public static Synced<int> HamskiptiLoss;
        public static Synced<int> HamskiptiCoin;
        public static Synced<int> HamskiptiWait;

        public static Synced<bool> PathsOn;
        public static Synced<int> PathCoin;
        public static Synced<int> PathWait;
        public static Synced<int> PathBurn;

        public static Synced<bool> OathRunes;

        /// <summary>
        /// Unlike the Synced fields, HideBar comes from SettingsApi.Option, and TextSize and
        /// BookKey are plain BepInEx entries bound straight on the config file.
        /// </summary>
        public static PlayerOption<bool> HideBar;
        public static ConfigEntry<int> TextSize;
        public static ConfigEntry<KeyboardShortcut> BookKey;

        /// <summary>
        /// Bind works only once per process, so when several bundles call it, only the first
        /// caller's config file receives the entries.
        /// </summary>
        private static bool _bound;
        /// <summary>
        /// "section/key" strings in bind order and without duplicates, later passed whole to the
        /// panel group in Publish.
        /// </summary>
        private static readonly List<string> PanelKeys = new List<string>();

        /// <summary>Bind every setting, once. Call from Awake of any bundle that uses them.</summary>
        public static void Bind(BaseUnityPlugin plugin)
        {
            if (_bound) { return; }
            // The flag is set before any entry is bound, so every later call returns at the check
            // above.
            _bound = true;

            ConfigFile config = plugin.Config;

            // Each binding is followed by Add with the same section and key, so the panel key
            // matches the entry's name in the file.
            Master = SettingsApi.Bind(config, "Lodge", "The Lodge", false,
                "Turns on the Megin add-on: the hall of Ydalir, the trials, the oath ring, " +
                "Megin and the omen at the well. Off means nothing spawns, nothing shows and " +
                "nothing saved is lost.");
            // The last argument forms the text ids, here lodge_set_master_name and
            // lodge_set_master_desc.
            Add("Lodge", "The Lodge", "master");

            TrialMode = SettingsApi.Choice(config, "Lodge", "Trials", TrialsSaga,
                new[] { TrialsSaga, TrialsSimple, TrialsNone },
                "What the ring warden asks before the oath. Saga Book reads deeds, bounties " +
                "and replay bosses, and uses simple counts for whichever of those is off. " +
                "Simple always uses kills and trophies. None lets anyone swear.");
            Add("Lodge", "Trials", "trials");

            // By the curve in the description, level 3 needs (3 + 1) to the power 1.5 = 8, times
            // 0.5 = 4, plus 0.5 = 4.5 points before this multiplier is applied.
            MeginGrowth = SettingsApi.Range(config, "Lodge", "Megin growth", 1f, 0.25f, 5f,
                "How fast the Megin skill rises, as a multiplier on every Megin point earned. " +
                "1 is the normal pace. A cast earns its Megin cost divided by 10, a quarter at " +
                "once and the rest only if it strikes something soon after. Quest and Himinbjörg " +
                "rewards pay a share of the level you are on. A level needs " +
                "(level + 1) to the power 1.5, times 0.5, plus 0.5 points, the game's own skill " +
                "curve. Points are multiplied by this, then by Megin from casts or Megin from " +
                "rewards, then by Skill XP multiplier and the world's skill speed.");
            Add("Lodge", "Megin growth", "growth");

            // Zero is allowed here, while Megin growth has a floor of 0.25, so casting can be made
            // to teach nothing while rewards still pay.
            CastGrowth = SettingsApi.Range(config, "Lodge", "Megin from casts", 1f, 0f, 5f,
                "Multiplies only the Megin earned by casting oath powers, on top of Megin " +
                "growth. 1 is the normal pace, 2 is twice as fast, 0 means casting teaches " +
                "nothing and only rewards raise Megin.");
            Add("Lodge", "Megin from casts", "growth_cast");

            RewardGrowth = SettingsApi.Range(config, "Lodge", "Megin from rewards", 1f, 0f, 5f,
                "Multiplies only the Megin paid by quests and by floors won at Himinbjörg, on " +
                "top of Megin growth. 1 is the normal pace, 2 pays twice as much, 0 pays no " +
                "Megin and leaves the coin.");
            Add("Lodge", "Megin from rewards", "growth_reward");

            Tales = SettingsApi.Bind(config, "Lodge", "Lodge tales", false,
                "The ring warden at Ýdalir and the keeper of Himinbjörg tell who founded " +
                "their hall and what it stands for when you ask. Off keeps the talk as it was.");
            Add("Lodge", "Lodge tales", "tales");

            // The default is also the upper bound, so an admin can only lower the number of slots,
            // never raise it above 4.
            PowerSlots = SettingsApi.Range(config, "Lodge", "Power slots", 4, 1, 4,
                "The most oath powers one hunter may hold.");
            Add("Lodge", "Power slots", "slots");

            RareChance = SettingsApi.Range(config, "Lodge", "Rare affinity chance", 5, 0, 25,
                "Chance in percent that the well names the rare affinity. The draw is fixed for each character.");
            Add("Lodge", "Rare affinity chance", "rare");

            // The default, RecordCharacter, comes from the constants above, as do both options.
            Record = SettingsApi.Choice(config, "Lodge", "Lodge record", RecordCharacter,
                new[] { RecordCharacter, RecordServer },
                "Character: rank and powers travel with the character and the server checks " +
                "them. Server: the record kept by the server wins and strangers start as guests.");
            Add("Lodge", "Lodge record", "record");

            // The options come from DeathRules.Options, and the default is the literal "As now"
            // rather than a constant from this class.
            DeathLoss = SettingsApi.Choice(config, "Lodge", "Megin lost on death", "As now", DeathRules.Options,
                "How much of the Megin skill a death takes. As now: the same share the game " +
                "takes from every skill. Small: a quarter of that. Off: none. The server picks for everyone.");
            Add("Lodge", "Megin lost on death", "death");

            HamskiptiOn = SettingsApi.Bind(config, "Lodge - Hamskipti", "Hamskipti", false,
                "Lets a hunter change affinity at the well, at the price set below.");
            Add("Lodge - Hamskipti", "Hamskipti", "ham_on");

            HamskiptiLoss = SettingsApi.Range(config, "Lodge - Hamskipti", "Hamskipti Megin loss", 50, 0, 100,
                "Share of Megin levels lost on a change of affinity, in percent. The level " +
                "never drops below 1.");
            Add("Lodge - Hamskipti", "Hamskipti Megin loss", "ham_loss");

            // By the description's doubling, the default runs 500, 1000, 2000, 4000 and then 8000,
            // so the cap is reached at the fifth change.
            HamskiptiCoin = SettingsApi.Range(config, "Lodge - Hamskipti", "Hamskipti coin", 500, 0, 5000,
                "Coins for the first change of affinity. It doubles each time, up to 8000.");
            Add("Lodge - Hamskipti", "Hamskipti coin", "ham_coin");

            HamskiptiWait = SettingsApi.Range(config, "Lodge - Hamskipti", "Hamskipti wait days", 2, 0, 60,
                "Real days a hunter waits between two changes of affinity on a server. Alone " +
                "it counts game days, about three for each real day.");
            Add("Lodge - Hamskipti", "Hamskipti wait days", "ham_wait");

            PathsOn = SettingsApi.Bind(config, "Lodge - Paths", "Megin paths", false,
                "Lets a Drengr walk one of five paths: points from Megin levels, rank trials " +
                "and contracts buy perks and small steps of health, stamina, eitr, carry " +
                "weight, weapon damage or Megin. Off keeps every chosen path saved but " +
                "without effect.");
            Add("Lodge - Paths", "Megin paths", "path_on");

            // At the default the price goes 300, 600, 1200 and 2400, and the next doubling, 4800,
            // is held to 4000.
            PathCoin = SettingsApi.Range(config, "Lodge - Paths", "Path change coin", 300, 0, 5000,
                "Coins for the first change of path. It doubles each time, up to 4000. " +
                "Choosing the first path is free.");
            Add("Lodge - Paths", "Path change coin", "path_coin");

            PathWait = SettingsApi.Range(config, "Lodge - Paths", "Path change wait days", 1, 0, 30,
                "Real days after choosing a path before it can be changed on a server. Alone " +
                "it counts game days, about three for each real day.");
            Add("Lodge - Paths", "Path change wait days", "path_wait");

            // At the default of 3 per change, the 12-point limit in the description is reached
            // after four changes.
            PathBurn = SettingsApi.Range(config, "Lodge - Paths", "Path change points lost", 3, 0, 6,
                "Path points lost for good on each change of path, up to 12 in all. Every " +
                "perk and step of the old path is forgotten as well.");
            Add("Lodge - Paths", "Path change points lost", "path_burn");

            OathRunes = SettingsApi.Bind(config, "Lodge", "Oath runes", false,
                "Oath runes, paid by Haldor for his Megin bounties in MidgardPlus, work " +
                "while carried: each rune whose oath a power is sworn to makes it hit a " +
                "fifth harder and cost less Megin. Off leaves the runes in your bag without " +
                "effect.");
            Add("Lodge", "Oath runes", "oath_runes");

            HideBar = SettingsApi.Option(config, "Lodge - Display", "Hide the Megin bar", false,
                "Hides your own Megin bar. Megin still works.");
            Add("Lodge - Display", "Hide the Megin bar", "hide_bar");

            // The AcceptableValueRange keeps the value between 100 and 150 in the config file
            // itself.
            TextSize = config.Bind("Lodge - Display", "Megin text size", 100,
                new ConfigDescription(
                    "How big the words in the Megin windows and the quest tracker are, in percent. " +
                    "100 is the readable size it starts at, up to 150 for bigger words.",
                    new AcceptableValueRange<int>(100, 150)));
            Add("Lodge - Display", "Megin text size", "text_size");

            // A KeyboardShortcut takes its main key first and its modifiers after, so the default
            // is J held with Left Alt.
            BookKey = config.Bind("Lodge - Keys", "Megin book key",
                new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt),
                "Opens your Megin book: your next step, your quests with their steps and your " +
                "powers as cards. You can also put it on the MidgardPlus radial menu or a " +
                "custom key with method: MidgardPlus.Lodge.MeginBook.Toggle. Empty turns the key off.");
            Add("Lodge - Keys", "Megin book key", "book_key");
        }

        /// <summary>True when the halls tell who founded them.</summary>
        public static bool TalesOn { get { return Tales != null && Tales.Value; } }

        /// <summary>
        /// Records one entry for the panel group and registers its non-English words; wordsId is
        /// only the middle part of the text ids.
        /// </summary>
        public static void Add(string section, string key, string wordsId)
        {
            // For example, "Lodge" and "The Lodge" give "Lodge/The Lodge", the same form that is
            // passed both to the panel group and to the translation calls.
            string entryKey = section + "/" + key;
            // The check keeps the list free of duplicates, so calling Add again for the same entry
            // changes nothing in the list.
            if (!PanelKeys.Contains(entryKey)) { PanelKeys.Add(entryKey); }

            foreach (string language in Words.Languages)
            {
                // English is skipped, because the English name and description are the ones passed
                // when the entry was bound.
                if (language == "English") { continue; }
                // Only the name id is checked, so a language that has a name but no description
                // still gets registered with whatever Words.In returns for the missing id.
                if (!Words.Has(language, "lodge_set_" + wordsId + "_name")) { continue; }

                SettingsApi.AddSettingWords(language, entryKey,
                    Words.In(language, "lodge_set_" + wordsId + "_name"),
                    Words.In(language, "lodge_set_" + wordsId + "_desc"));
            }
        }

        /// <summary>Group everything bound so far under one heading.</summary>
        internal static void Publish()
        {
            // Nothing is grouped while no entry has been added, as when Publish runs before Bind.
            if (PanelKeys.Count > 0) { SettingsApi.AddPanelGroup("lodge", TextApi.Token("lodge_panel_group"), PanelKeys); }
        }
    }
}
