/*
 * Binds the BepInEx settings for four power keys, six stance keys and two display options,
 * registering each one with LodgeSettings under a short id. Bind takes effect once and returns
 * early on later calls. Every key starts empty, so no power or stance fires until the player picks
 * a key; the arrays stay filled with nulls until Bind has run.
 */
using BepInEx.Configuration;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    public static class CastSettings
    {
        /// <summary>
        /// Indexed by power slot 0–3; KeyCheck reads these entries to find clashes and name keys.
        /// </summary>
        public static readonly ConfigEntry<KeyboardShortcut>[] Keys = new ConfigEntry<KeyboardShortcut>[4];
        /// <summary>
        /// Index order is Hlif, Modr, Hljod, Sjon, Skjaldborg, Ofrefli.
        /// </summary>
        public static readonly ConfigEntry<KeyboardShortcut>[] StanceKeys = new ConfigEntry<KeyboardShortcut>[6];
        /// <summary>
        /// Chant.Begin reads this to choose the loud chant sound, and checks it for null in case
        /// Bind has not run.
        /// </summary>
        public static PlayerOption<bool> ChantSound;
        public static PlayerOption<bool> HideAuras;
        private static bool _bound;

        public static void Bind(BepInEx.BaseUnityPlugin plugin)
        {
            // The flag makes repeated calls do nothing, so no setting is bound or registered
            // twice.
            if (_bound) return;
            _bound = true;
            var file = plugin.Config;

            Keys[0] = file.Bind("Lodge - Keys", "Power key 1", KeyboardShortcut.Empty,
                "Casts the oath power in your first slot. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Caster.Power1.");
            // Each entry is paired with a short id through its section and key names, so both
            // strings must match the Bind call above exactly.
            LodgeSettings.Add("Lodge - Keys", "Power key 1", "key1");
            Keys[1] = file.Bind("Lodge - Keys", "Power key 2", KeyboardShortcut.Empty,
                "Casts the oath power in your second slot. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Caster.Power2.");
            LodgeSettings.Add("Lodge - Keys", "Power key 2", "key2");
            Keys[2] = file.Bind("Lodge - Keys", "Power key 3", KeyboardShortcut.Empty,
                "Casts the oath power in your third slot. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Caster.Power3.");
            LodgeSettings.Add("Lodge - Keys", "Power key 3", "key3");
            Keys[3] = file.Bind("Lodge - Keys", "Power key 4", KeyboardShortcut.Empty,
                "Casts the oath power in your fourth slot. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Caster.Power4.");
            LodgeSettings.Add("Lodge - Keys", "Power key 4", "key4");

            ChantSound = SettingsApi.Option(file, "Lodge - Display", "Chant sound", false,
                "Plays a sound while you chant a spoken oath power. Off keeps the chant silent.");
            LodgeSettings.Add("Lodge - Display", "Chant sound", "chant");
            HideAuras = SettingsApi.Option(file, "Lodge - Display", "Hide Megin auras", false,
                "Hides the Megin auras on your own screen, yours and those of other hunters. Others still see yours. Off, as it starts, shows them.");
            LodgeSettings.Add("Lodge - Display", "Hide Megin auras", "hide_aura");

            // Stance keys are bound after the display options, and each has its own short id from
            // stance1 to stance6.
            StanceKeys[0] = file.Bind("Lodge - Keys", "Stance key Hlif", KeyboardShortcut.Empty,
                "Takes or drops the guard stance Hlif. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Hlif.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Hlif", "stance1");
            StanceKeys[1] = file.Bind("Lodge - Keys", "Stance key Modr", KeyboardShortcut.Empty,
                "Gathers or lets go of the focus stance Modr. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Modr.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Modr", "stance2");
            StanceKeys[2] = file.Bind("Lodge - Keys", "Stance key Hljod", KeyboardShortcut.Empty,
                "Takes or drops the hidden stance Hljod. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Hljod.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Hljod", "stance3");
            StanceKeys[3] = file.Bind("Lodge - Keys", "Stance key Sjon", KeyboardShortcut.Empty,
                "Sends out the sensing pulse Sjon. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Sjon.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Sjon", "stance4");
            StanceKeys[4] = file.Bind("Lodge - Keys", "Stance key Skjaldborg", KeyboardShortcut.Empty,
                "Takes or drops the shield wall stance Skjaldborg. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Skjaldborg.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Skjaldborg", "stance5");
            StanceKeys[5] = file.Bind("Lodge - Keys", "Stance key Ofrefli", KeyboardShortcut.Empty,
                "Gathers or lets go of the all in stance Ofrefli. Empty until you pick a key. You can also put it on the MidgardPlus radial menu or a custom key with method: MidgardPlus.Lodge.Stances.Ofrefli.");
            LodgeSettings.Add("Lodge - Keys", "Stance key Ofrefli", "stance6");
        }
    }
}
