/*
 * Registers every casting key and two display toggles in the plugin's BepInEx config file, and
 * keeps the entries in static fields that other code reads. Bind must run once with the plugin
 * before any of them are used: until then the arrays hold nulls and the single fields are null.
 * Each entry is followed by a LodgeSettings.Add call that repeats its section and key and adds a
 * short id. All key defaults are KeyboardShortcut.Empty, so nothing fires until the player chooses
 * a key.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // casting settings: the four power keys, the stance and technique keys, the flow keys, and the display options.
    public static class CastSettings
    {
        /// <summary>
        /// Power keys by slot, index 0 to 3, filled by Bind.
        /// </summary>
        public static readonly ConfigEntry<KeyboardShortcut>[] Keys = new ConfigEntry<KeyboardShortcut>[4];
        // the stance keys, all empty until the player picks them, as with the power keys
        public static readonly ConfigEntry<KeyboardShortcut>[] StanceKeys = new ConfigEntry<KeyboardShortcut>[6];
        // technique keys, one per technique, empty until the player picks one
        public static readonly string[] TechniqueIds = { "tech_myrkvi", "tech_ofsi", "tech_bersyn", "tech_hulinhjalmr", "tech_vapnhud", "tech_skynhringr", "tech_oddkraftr", "tech_straumr", "tech_steinhamr" };
        /// <summary>
        /// Display names matched to TechniqueIds by index; the Bind loop reads both lists up to
        /// TechniqueIds.Length, so this list must be at least as long.
        /// </summary>
        private static readonly string[] TechniqueKeyNames = { "Myrkvi", "Ofsi", "Bersyn", "Hulinhjalmr", "Vapnhud", "Skynhringr", "Oddkraftr", "Straumr", "Steinhamr" };
        /// <summary>
        /// Field initializers run in the order they are written, so TechniqueIds is already set
        /// when its Length is read here; moving this line above it would throw.
        /// </summary>
        public static readonly ConfigEntry<KeyboardShortcut>[] TechniqueKeys = new ConfigEntry<KeyboardShortcut>[TechniqueIds.Length];
        public static ConfigEntry<KeyboardShortcut> FlowAttackKey;
        public static ConfigEntry<KeyboardShortcut> FlowGuardKey;
        /// <summary>
        /// Display toggles come from SettingsApi.Option rather than config.Bind and stay null until
        /// Bind runs.
        /// </summary>
        public static PlayerOption<bool> ChantSound;
        public static PlayerOption<bool> HideAuras;
        /// <summary>
        /// Set on the first Bind so that later calls do nothing.
        /// </summary>
        private static bool _bound;

        public static void Bind(BaseUnityPlugin plugin)
        {
            // Without this guard a second call would repeat every Bind and every
            // LodgeSettings.Add.
            if (_bound) return;
            _bound = true;
            // Every entry below goes into this one file, under the sections "Lodge - Keys" or
            // "Lodge - Display".
            ConfigFile config = plugin.Config;
            Keys[0] = config.Bind("Lodge - Keys", "Power key 1", KeyboardShortcut.Empty,
                "Casts the oath power in your first slot. Empty until you pick a key. " +
                "You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Caster.Power1.");
            // The short ids count from 1 ("key1" to "key4"), while the Keys array counts from 0.
            LodgeSettings.Add("Lodge - Keys", "Power key 1", "key1");
            Keys[1] = config.Bind("Lodge - Keys", "Power key 2", KeyboardShortcut.Empty,
                "Casts the oath power in your second slot. Empty until you pick a key. " +
                "You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Caster.Power2.");
            LodgeSettings.Add("Lodge - Keys", "Power key 2", "key2");
            Keys[2] = config.Bind("Lodge - Keys", "Power key 3", KeyboardShortcut.Empty,
                "Casts the oath power in your third slot. Empty until you pick a key. " +
                "You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Caster.Power3.");
            LodgeSettings.Add("Lodge - Keys", "Power key 3", "key3");
            Keys[3] = config.Bind("Lodge - Keys", "Power key 4", KeyboardShortcut.Empty,
                "Casts the oath power in your fourth slot. Empty until you pick a key. " +
                "You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Caster.Power4.");
            LodgeSettings.Add("Lodge - Keys", "Power key 4", "key4");
            // Both display toggles default to false.
            ChantSound = SettingsApi.Option(config, "Lodge - Display", "Chant sound", false,
                "Plays a sound while you chant a spoken oath power. Off keeps the chant silent.");
            LodgeSettings.Add("Lodge - Display", "Chant sound", "chant");
            HideAuras = SettingsApi.Option(config, "Lodge - Display", "Hide Megin auras", false,
                "Hides the Megin auras on your own screen, yours and those of other hunters. Others still see yours. Off, as it starts, shows them.");
            LodgeSettings.Add("Lodge - Display", "Hide Megin auras", "hide_aura");
            // Stance order in the array is Hlif, Modr, Hljod, Sjon, Skjaldborg, Ofrefli at indexes
            // 0 to 5, with ids stance1 to stance6.
            StanceKeys[0] = config.Bind("Lodge - Keys", "Stance key Hlif", KeyboardShortcut.Empty,
                "Takes or drops the guard stance Hlif. Empty until you pick a key. You can also " +
                "put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Hlif.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Hlif", "stance1");
            StanceKeys[1] = config.Bind("Lodge - Keys", "Stance key Modr", KeyboardShortcut.Empty,
                "Gathers or lets go of the focus stance Modr. Empty until you pick a key. " +
                "You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Modr.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Modr", "stance2");
            StanceKeys[2] = config.Bind("Lodge - Keys", "Stance key Hljod", KeyboardShortcut.Empty,
                "Takes or drops the hidden stance Hljod. Empty until you pick a key. You can also " +
                "put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Hljod.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Hljod", "stance3");
            StanceKeys[3] = config.Bind("Lodge - Keys", "Stance key Sjon", KeyboardShortcut.Empty,
                "Sends out the sensing pulse Sjon. Empty until you pick a key. You can also put it on the " +
                "MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Sjon.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Sjon", "stance4");
            StanceKeys[4] = config.Bind("Lodge - Keys", "Stance key Skjaldborg", KeyboardShortcut.Empty,
                "Takes or drops the shield wall stance Skjaldborg. Empty until you pick a key. " +
                "You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Skjaldborg.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Skjaldborg", "stance5");
            StanceKeys[5] = config.Bind("Lodge - Keys", "Stance key Ofrefli", KeyboardShortcut.Empty,
                "Gathers or lets go of the all in stance Ofrefli. Empty until you pick a key. " +
                "You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Ofrefli.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Ofrefli", "stance6");
            for (int i = 0; i < TechniqueIds.Length; i++)
            {
                // For i = 0 the setting is named "Technique key Myrkvi".
                string name = "Technique key " + TechniqueKeyNames[i];
                // Removes the five-letter "tech_" prefix, so "tech_myrkvi" gives "myrkvi" and the
                // id becomes "tech_key_myrkvi"; each listed id starts with that prefix, which
                // Substring needs.
                string key = TechniqueIds[i].Substring("tech_".Length);
                TechniqueKeys[i] = config.Bind("Lodge - Keys", name, KeyboardShortcut.Empty,
                    "Takes or drops the Megin technique " + TechniqueKeyNames[i] + " once you have learned it. Empty until you pick a key.");
                LodgeSettings.Add("Lodge - Keys", name, "tech_key_" + key);
            }
            // The two flow keys are bound after the technique loop, with ids outside the tech_key_
            // pattern.
            FlowAttackKey = config.Bind("Lodge - Keys", "Straumr toward attack", KeyboardShortcut.Empty,
                "While Straumr flows, moves its slider one step toward attack. Empty until you pick a key.");
            LodgeSettings.Add("Lodge - Keys", "Straumr toward attack", "tech_flow_attack");
            FlowGuardKey = config.Bind("Lodge - Keys", "Straumr toward guard", KeyboardShortcut.Empty,
                "While Straumr flows, moves its slider one step toward guard. Empty until you pick a key.");
            LodgeSettings.Add("Lodge - Keys", "Straumr toward guard", "tech_flow_guard");
        }
    }
}
