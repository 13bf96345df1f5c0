/*
 * Declares every Lodge configuration entry and registers it with the MidgardPlus settings panel.
 * Bind creates the entries on the plugin's ConfigFile, mostly through SettingsApi, and follows
 * each one with Add. Add gives the panel that setting's name and description in each language
 * Words has, and keeps its section/key path in PanelKeys. Publish then hands the collected paths
 * to SettingsApi as one panel group, so it shows only what was added before it ran. Every entry
 * field stays null until Bind runs, which is why readers such as TalesOn check for null.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Every Lodge setting, each with its words in every language Words holds
    /// and a place in the SettingsApi panel's Lodge group.
    /// </summary>
    public static class LodgeSettings
    {
        /// <summary>
        /// Entries are assigned only inside Bind. For SettingsApi.Range, the arguments after the
        /// default are the minimum and the maximum. SettingsApi.Choice takes the default and then
        /// the allowed strings.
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
        /// HideBar is a per-player option, bound through SettingsApi.Option rather than as a Synced
        /// value. MeginFlow's bar treats a null HideBar as not hidden.
        /// </summary>
        public static PlayerOption<bool> HideBar;
        /// <summary>
        /// TextSize and BookKey are plain BepInEx entries, bound straight on the ConfigFile and not
        /// through SettingsApi.
        /// </summary>
        public static ConfigEntry<int> TextSize;
        public static ConfigEntry<KeyboardShortcut> BookKey;

        /// <summary>
        /// These are the exact strings offered by the Record and TrialMode choices, and code
        /// comparing a choice's Value must use these same strings.
        /// </summary>
        public const string RecordCharacter = "Character";
        public const string RecordServer = "Server";
        public const string TrialsSaga = "Saga Book";
        public const string TrialsSimple = "Simple";
        public const string TrialsNone = "None";

        /// <summary>
        /// Set on the first Bind, so later calls return at once. They keep the entries bound on the
        /// first plugin's ConfigFile, and Add is not repeated for them.
        /// </summary>
        private static bool _bound;
        /// <summary>
        /// Panel paths, in the order Add first saw them, with no duplicates.
        /// </summary>
        private static readonly List<string> PanelKeys = new List<string>();

        public static void Bind(BaseUnityPlugin plugin)
        {
            if (_bound) return;
            _bound = true;
            ConfigFile cfg = plugin.Config;

            // Each entry is followed by Add with the same section and key, so the panel path
            // matches the config entry. The last argument is the trunk of its Words ids, so
            // "master" looks up lodge_set_master_name, _desc and _gloss.
            Master = SettingsApi.Bind(cfg, "Lodge", "The Lodge", false,
                "Turns on the Megin add-on: the hall of Ydalir, the trials, the oath ring, Megin and the omen at the well. Off means nothing spawns, nothing shows and nothing saved is lost.");
            Add("Lodge", "The Lodge", "master");
            TrialMode = SettingsApi.Choice(cfg, "Lodge", "Trials", TrialsSaga,
                new[] { TrialsSaga, TrialsSimple, TrialsNone },
                "What the ring warden asks before the oath. Saga Book reads deeds, bounties and replay bosses, and uses simple counts for whichever of those is off. Simple always uses kills and trophies. None lets anyone swear.");
            Add("Lodge", "Trials", "trials");
            MeginGrowth = SettingsApi.Range(cfg, "Lodge", "Megin growth", 1f, 0.25f, 5f,
                "How fast the Megin skill rises, as a multiplier on every Megin point earned. 1 is the normal pace. A cast earns its Megin cost divided by 10, a quarter at once and the rest only if it strikes something soon after. Quest and Himinbjörg rewards pay a share of the level you are on. A level needs (level + 1) to the power 1.5, times 0.5, plus 0.5 points, the game's own skill curve. Points are multiplied by this, then by Megin from casts or Megin from rewards, then by Skill XP multiplier and the world's skill speed.");
            Add("Lodge", "Megin growth", "growth");
            CastGrowth = SettingsApi.Range(cfg, "Lodge", "Megin from casts", 1f, 0f, 5f,
                "Multiplies only the Megin earned by casting oath powers, on top of Megin growth. 1 is the normal pace, 2 is twice as fast, 0 means casting teaches nothing and only rewards raise Megin.");
            Add("Lodge", "Megin from casts", "growth_cast");
            RewardGrowth = SettingsApi.Range(cfg, "Lodge", "Megin from rewards", 1f, 0f, 5f,
                "Multiplies only the Megin paid by quests and by floors won at Himinbjörg, on top of Megin growth. 1 is the normal pace, 2 pays twice as much, 0 pays no Megin and leaves the coin.");
            Add("Lodge", "Megin from rewards", "growth_reward");
            Tales = SettingsApi.Bind(cfg, "Lodge", "Lodge tales", false,
                "The ring warden at Ýdalir and the keeper of Himinbjörg tell who founded their hall and what it stands for when you ask. Off keeps the talk as it was.");
            Add("Lodge", "Lodge tales", "tales");
            // The default and the maximum are both 4, so this setting can only lower the slot
            // count, down to 1.
            PowerSlots = SettingsApi.Range(cfg, "Lodge", "Power slots", 4, 1, 4,
                "The most oath powers one hunter may hold.");
            Add("Lodge", "Power slots", "slots");
            RareChance = SettingsApi.Range(cfg, "Lodge", "Rare affinity chance", 5, 0, 25,
                "Chance in percent that the well names the rare affinity. The draw is fixed for each character.");
            Add("Lodge", "Rare affinity chance", "rare");
            Record = SettingsApi.Choice(cfg, "Lodge", "Lodge record", RecordCharacter,
                new[] { RecordCharacter, RecordServer },
                "Character: rank and powers travel with the character and the server checks them. Server: the record kept by the server wins and strangers start as guests.");
            Add("Lodge", "Lodge record", "record");
            // The options come from DeathRules.Options, with "As now" as the default.
            // MeginDeath.Rule passes the value through DeathRules.Read and falls back to "As now"
            // while this entry is null.
            DeathLoss = SettingsApi.Choice(cfg, "Lodge", "Megin lost on death", "As now", DeathRules.Options,
                "How much of the Megin skill a death takes. As now: the same share the game takes from every skill. Small: a quarter of that. Off: none. The server picks for everyone.");
            Add("Lodge", "Megin lost on death", "death");

            // The Hamskipti and path settings sit in their own sections, so their panel paths
            // carry that prefix, such as "Lodge - Hamskipti/Hamskipti coin".
            HamskiptiOn = SettingsApi.Bind(cfg, "Lodge - Hamskipti", "Hamskipti", false,
                "Lets a hunter change affinity at the well, at the price set below.");
            Add("Lodge - Hamskipti", "Hamskipti", "ham_on");
            HamskiptiLoss = SettingsApi.Range(cfg, "Lodge - Hamskipti", "Hamskipti Megin loss", 50, 0, 100,
                "Share of Megin levels lost on a change of affinity, in percent. The level never drops below 1.");
            Add("Lodge - Hamskipti", "Hamskipti Megin loss", "ham_loss");
            HamskiptiCoin = SettingsApi.Range(cfg, "Lodge - Hamskipti", "Hamskipti coin", 500, 0, 5000,
                "Coins for the first change of affinity. It doubles each time, up to 8000.");
            Add("Lodge - Hamskipti", "Hamskipti coin", "ham_coin");
            HamskiptiWait = SettingsApi.Range(cfg, "Lodge - Hamskipti", "Hamskipti wait days", 2, 0, 60,
                "Real days a hunter waits between two changes of affinity on a server. Alone it counts game days, about three for each real day.");
            Add("Lodge - Hamskipti", "Hamskipti wait days", "ham_wait");

            PathsOn = SettingsApi.Bind(cfg, "Lodge - Paths", "Megin paths", false,
                "Lets a Drengr walk one of five paths: points from Megin levels, rank trials and contracts buy perks and small steps of health, stamina, eitr, carry weight, weapon damage or Megin. Off keeps every chosen path saved but without effect.");
            Add("Lodge - Paths", "Megin paths", "path_on");
            PathCoin = SettingsApi.Range(cfg, "Lodge - Paths", "Path change coin", 300, 0, 5000,
                "Coins for the first change of path. It doubles each time, up to 4000. Choosing the first path is free.");
            Add("Lodge - Paths", "Path change coin", "path_coin");
            PathWait = SettingsApi.Range(cfg, "Lodge - Paths", "Path change wait days", 1, 0, 30,
                "Real days after choosing a path before it can be changed on a server. Alone it counts game days, about three for each real day.");
            Add("Lodge - Paths", "Path change wait days", "path_wait");
            PathBurn = SettingsApi.Range(cfg, "Lodge - Paths", "Path change points lost", 3, 0, 6,
                "Path points lost for good on each change of path, up to 12 in all. Every perk and step of the old path is forgotten as well.");
            Add("Lodge - Paths", "Path change points lost", "path_burn");

            OathRunes = SettingsApi.Bind(cfg, "Lodge", "Oath runes", false,
                "Oath runes, paid by Haldor for his Megin bounties in MidgardPlus, work while carried: each rune whose oath a power is sworn to makes it hit a fifth harder and cost less Megin. Off leaves the runes in your bag without effect.");
            Add("Lodge", "Oath runes", "oath_runes");

            HideBar = SettingsApi.Option(cfg, "Lodge - Display", "Hide the Megin bar", false,
                "Hides your own Megin bar. Megin still works.");
            Add("Lodge - Display", "Hide the Megin bar", "hide_bar");
            // The AcceptableValueRange makes BepInEx keep the value between 100 and 150.
            TextSize = cfg.Bind("Lodge - Display", "Megin text size", 100,
                new ConfigDescription("How big the words in the Megin windows and the quest tracker are, in percent. 100 is the readable size it starts at, up to 150 for bigger words.",
                    new AcceptableValueRange<int>(100, 150)));
            Add("Lodge - Display", "Megin text size", "text_size");
            // The default shortcut is J held with Left Alt.
            BookKey = cfg.Bind("Lodge - Keys", "Megin book key", new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt),
                "Opens your Megin book: your next step, your quests with their steps and your powers as cards. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.MeginBook.Toggle. Empty turns the key off.");
            Add("Lodge - Keys", "Megin book key", "book_key");

            // ArtSettings binds on the same ConfigFile after all Lodge entries, still inside the
            // once-only guard.
            ArtSettings.Bind(cfg);
        }

        /// <summary>
        /// This is false before Bind has run, as well as when the setting is off.
        /// </summary>
        public static bool TalesOn { get { return Tales != null && Tales.Value; } }

        /// <summary>
        /// Records a setting's words in every language it exists for, under the key the
        /// settings panel displays. English is only recorded when it carries a gloss.
        /// </summary>
        /// <param name="section">The setting's section.</param>
        /// <param name="key">The setting's key.</param>
        /// <param name="wordsId">The trunk of its words ids: name, desc and gloss follow it.</param>
        public static void Add(string section, string key, string wordsId)
        {
            // For example, section "Lodge - Paths" and key "Megin paths" give "Lodge - Paths/Megin
            // paths".
            string path = section + "/" + key;
            // A repeated call adds no second path, but its words are still registered again below.
            if (!PanelKeys.Contains(path)) PanelKeys.Add(path);
            foreach (string lang in Words.Languages)
            {
                // A language without the _name id is skipped entirely, even if it has a
                // description.
                if (!Words.Has(lang, "lodge_set_" + wordsId + "_name")) continue;
                // A missing gloss becomes the empty string, and languages other than English are
                // still recorded with it.
                string gloss = Words.Has(lang, "lodge_set_" + wordsId + "_gloss")
                    ? Words.In(lang, "lodge_set_" + wordsId + "_gloss") : "";
                if (lang == "English" && gloss.Length == 0) continue;
                // The shown name is Glossary.Join of the name and the gloss. The description comes
                // from the _desc id, which is read without checking that it exists.
                SettingsApi.AddSettingWords(lang, path,
                    Glossary.Join(Words.In(lang, "lodge_set_" + wordsId + "_name"), gloss),
                    Words.In(lang, "lodge_set_" + wordsId + "_desc"));
            }
        }

        internal static void Publish()
        {
            // Nothing is published when Add never ran. Otherwise the group is keyed "lodge",
            // labelled by the lodge_panel_group token, and lists the paths in PanelKeys.
            if (PanelKeys.Count > 0) SettingsApi.AddPanelGroup("lodge", TextApi.Token("lodge_panel_group"), PanelKeys);
        }
    }
}
