/*
 * Binds the config entries for the optional Lodge packs, the signature and utility powers and the
 * cast glow option, and registers each one with LodgeSettings under a short id. It then installs
 * Packs.Gate and the WheelRules callbacks, so other code asks these switches through those hooks.
 * Bind runs once, guarded by _bound, and PackModule.Init calls it. Open answers the gate: names
 * starting with "sig_" or "util_" need their group switch and their own power switch, the five
 * pack names map to their own entries, and any other name stays closed. The Powers table gives one
 * switch per power, stored in Each under its config name.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Settings for the optional packs and the signature powers; the gate of Packs and
    /// the wheel rules are wired here. Unknown packs stay closed.
    /// </summary>
    public static class PackSettings
    {
        /// <summary>
        /// Server-synced pack switches; all stay null until Bind runs, and every reader treats null
        /// as off.
        /// </summary>
        public static Synced<bool> Contracts;
        public static Synced<bool> Chains;
        public static Synced<bool> Shapes;
        public static Synced<bool> Oaths;
        public static Synced<bool> Combos;
        /// <summary>
        /// Set by the first Bind so that later calls do nothing.
        /// </summary>
        private static bool _bound;
        /// <summary>
        /// Read through WheelRules.On once Bind has run.
        /// </summary>
        public static Synced<bool> Wheel;

        public static PlayerOption<bool> FullGlow;

        /// <summary>
        /// Group switches that Open checks before the per-power switch of a "sig_" or "util_" name.
        /// </summary>
        public static Synced<bool> Signatures;
        public static Synced<bool> Utility;
        public static Synced<bool> Giant;

        /// <summary>config name, English name, tooltip</summary>
        internal static readonly string[][] Powers =
        {
            new[] { "thorstak", "Thors tak", "A Styrkr Drengr gathers Megin into one slam that cracks the ground. Spare Megin makes it hit harder and wider. After the Elder." },
            new[] { "thrigrip", "Thrigrip", "A Styrkr Drengr strikes in one of three forms: crouch for the fist, block for the blade, stand for the throw. After Bonemass." },
            new[] { "eldingarhamr", "Eldingarhamr", "A Hamr Drengr runs faster and takes less harm for a short while, with lightning crawling over the body. After Bonemass." },
            new[] { "villiveidr", "Villiveidr", "A Skot Drengr calls down a rain of ghostly spears on a wide circle. After the Elder." },
            new[] { "nidhogg", "Nidhoggs fall", "A Skot Meistari calls serpent shaped bolts down over a very wide circle. After Yagluth." },
            new[] { "gleipnir", "Gleipnir", "A Smid Drengr binds one foe in glowing rune chains: it cannot move or attack for a few seconds. After Bonemass." },
            new[] { "solmani", "Solmerki og Manamerki", "A Smid Drengr marks one foe with the sun and one with the moon. The marks burst when a marked foe hits you or the two come close. After Moder." },
            new[] { "nornahlutr", "Nornahlutr", "A Smid Drengr draws a conjured weapon from the norns for 30 seconds: blade, hammer, spear or bow, each with its own element. After the Elder." },
            new[] { "draugthraell", "Draugthraell", "A Stjorn Drengr raises the last foe they felled as a ghostly ally for a while. After Bonemass." },
            new[] { "valkyrjudans", "Valkyrjudans", "A Stjorn Drengr moves lighter, gets stamina back on each dodge and adds Megin to melee hits for a few seconds. After Moder." },
            new[] { "reykherr", "Reykherr", "A Stjorn Meistari raises two to four smoke warriors that draw foes away, over a smoke circle that slows. After Yagluth." },
            new[] { "odrerir", "Odrerir", "An Odr Drengr drinks one foe's might: it takes more harm and your hits carry its element for a while. After Moder." },
            new[] { "ragnarok", "Ragnarok oath", "An Odr Meistari runs every power at full might on the wheel for 20 seconds while health drains away. After the Queen." },
            new[] { "muspell", "Muspells glod", "A Meistari of any affinity stores the harm taken for a few seconds in a small sun and lets it go as a blast. After Yagluth." },
            new[] { "huginn", "Huginns eye", "A raven of Megin flies ahead and marks creatures and ore on the map for a while. After Eikthyr." },
            new[] { "bifrost", "Bifrost step", "Set a mark, then step back to it later from close by. Ores and anything a portal refuses stop it. After Bonemass." },
            new[] { "hulin", "Hulinhjalmr", "Creatures nearby lose you and you move unseen until you attack. After the Elder." },
            new[] { "seidr", "Seidr reading", "Read the item or fallen body you look at, and find hidden chests nearby for a while. After Eikthyr." },
            new[] { "gandr", "Gandr thread", "Bind a small creature, a boar or a neck or the like, to follow and fight for you for a short time. After the Elder." },
        };

        public static void Bind(BaseUnityPlugin plugin)
        {
            // A second call returns at once, so entries are never bound or registered twice.
            if (_bound) return;
            _bound = true;
            var cfg = plugin.Config;
            Contracts = SettingsApi.Bind(cfg, "Lodge - Quests", "New hunter contracts", false,
                "Adds thirteen more contracts to the board, two for every land from the Meadows to the Ashlands. Off keeps the board as it was. This is a server setting.");
            // Each entry is bound and then registered with LodgeSettings under its section, title
            // and short id.
            LodgeSettings.Add("Lodge - Quests", "New hunter contracts", "q_contracts");
            Chains = SettingsApi.Bind(cfg, "Lodge - Quests", "Bounty chains", false,
                "Four more elders' tales, each a bounty on one named beast: a bridge troll after Eikthyr, a white drake after Bonemass, a gjall after Yagluth and a lord of the charred after the Queen. Steinarr, Ylfa, Frodi and Gunnvor tell them. Off hides them and keeps what you finished. This is a server setting.");
            LodgeSettings.Add("Lodge - Quests", "Bounty chains", "q_chains");
            Shapes = SettingsApi.Bind(cfg, "Lodge", "New Megin shapes", false,
                "Five more shapes for the power builder: Spear, Pillar, Nova, Comet and Northern lights. Spear is open from the start, the others wake after Eikthyr, the Elder, Bonemass and Moder. Off hides them, and a power already sworn with one rests until it is on again. This is a server setting.");
            LodgeSettings.Add("Lodge", "New Megin shapes", "p_shapes");
            Oaths = SettingsApi.Bind(cfg, "Lodge", "New Megin oaths", false,
                "Four more oaths to bind a power with: Storm only, Shore, Kin and Lone. Off hides them, and a power already sworn with one rests until it is on again. This is a server setting.");
            LodgeSettings.Add("Lodge", "New Megin oaths", "p_oaths");
            Combos = SettingsApi.Bind(cfg, "Lodge", "New Megin combos", false,
                "Four more answers when two of your powers land close together: Thruma, Eitrhrim, Seidlogi and Veidiskot. Off keeps only the old combos. This is a server setting.");
            LodgeSettings.Add("Lodge", "New Megin combos", "p_combos");
            Wheel = SettingsApi.Bind(cfg, "Lodge", "Mimirs wheel", false,
                "Powers run at full might only on your own affinity: 80 percent for the two beside it on the wheel, 60 for the next two and 40 for the one across. Only Odr hunters can swear Odr shapes. The well sometimes reads you between two neighbours, 90 percent on both. Off keeps every power as it is today. This is a server setting.");
            LodgeSettings.Add("Lodge", "Mimirs wheel", "p_wheel");
            Signatures = SettingsApi.Bind(cfg, "Lodge - Signatures", "Signature powers", false,
                "The great powers of each affinity, sworn by a Drengr or Meistari once the right boss has fallen. Each one also has its own switch below. This is a server setting.");
            LodgeSettings.Add("Lodge - Signatures", "Signature powers", "p_sig");
            Utility = SettingsApi.Bind(cfg, "Lodge - Signatures", "Utility powers", false,
                "Powers that scout, hide, read and travel instead of hitting. Each one also has its own switch below. This is a server setting.");
            LodgeSettings.Add("Lodge - Signatures", "Utility powers", "p_util");
            Giant = SettingsApi.Bind(cfg, "Lodge - Signatures", "Hendr giant", false,
                "Hendr Starkadar raises a huge spectral giant whose fists rain down where the blows land. Off keeps the old look. This is a server setting.");
            LodgeSettings.Add("Lodge - Signatures", "Hendr giant", "p_giant");
            // Each row gives one switch, titled with the English name and using the tooltip,
            // stored in Each under the config name and registered as "sig_" plus that name. Each
            // is a static readonly field set up with the type, so it already exists when Bind
            // fills it.
            foreach (var tup in Powers)
            {
                var entry = SettingsApi.Bind(cfg, "Lodge - Signatures", tup[1], false, tup[2]);
                Each[tup[0]] = entry;
                LodgeSettings.Add("Lodge - Signatures", tup[1], "sig_" + tup[0]);
            }
            FullGlow = SettingsApi.Option(cfg, "Lodge - Display", "Full cast glow", false,
                "Shows the big glowing sphere of your Megin aura and of strong casts at full size. Off shrinks it to a small glow at your feet so you and your power stay in view.");
            LodgeSettings.Add("Lodge - Display", "Full cast glow", "p_glow");
            // The gate is installed only after every entry is bound, so Open never sees half-built
            // settings.
            Packs.Gate = Open;
            // The wheel counts as on only when its setting is bound and true.
            WheelRules.On = () => Wheel != null && Wheel.Value;
            // Unbound is true while the local player has the Ragnarok signature status.
            WheelRules.Unbound = () => SigStatus.Has(Player.m_localPlayer, SigStatus.Ragnarok);
            // The affinity passed in is not used; the answer is the local player's stored between
            // value, cast to Affinity.
            WheelRules.Second = own =>
            {
                var player = Player.m_localPlayer;
                // Without a local player this gives None; with one, Lodge.State may load the saved
                // state first.
                return player != null ? (Affinity)Lodge.State(player).between : Affinity.None;
            };
        }

        /// <summary>
        /// False when the option is not bound.
        /// </summary>
        public static bool GlowFull => FullGlow != null && FullGlow.Value;

        /// <summary>Hendr's signature giant, so the power code can skip building the figure.</summary>
        public static bool GiantOn => Giant != null && Giant.Value;

        private static bool Open(string pack)
        {
            // "sig_thorstak" needs Signatures on and the "thorstak" switch on; a name after the
            // prefix that is not in Each gives false.
            if (pack != null && pack.StartsWith("sig_", System.StringComparison.Ordinal))
            {
                Synced<bool> entry;
                return Signatures != null && Signatures.Value && Each.TryGetValue(pack.Substring(4), out entry) && entry.Value;
            }
            if (pack != null && pack.StartsWith("util_", System.StringComparison.Ordinal))
            {
                // Utility names look up the same Each table after the prefix, so "util_huginn"
                // needs Utility and the "huginn" switch.
                Synced<bool> entry;
                return Utility != null && Utility.Value && Each.TryGetValue(pack.Substring(5), out entry) && entry.Value;
            }
            // Any other name, null included, goes through Entry, and an unknown name comes back
            // null and therefore closed.
            var switched = Entry(pack);
            return switched != null && switched.Value;
        }

        /// <summary>
        /// Per-power switches keyed by config name, without the "sig_" or "util_" prefix.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Synced<bool>> Each =
            new System.Collections.Generic.Dictionary<string, Synced<bool>>();

        private static Synced<bool> Entry(string pack)
        {
            // Matches the Packs name constants exactly; any other string falls to the default.
            switch (pack)
            {
                case Packs.Contracts: return Contracts;
                case Packs.Chains: return Chains;
                case Packs.Shapes: return Shapes;
                case Packs.Oaths: return Oaths;
                case Packs.Combos: return Combos;
                default: return null;
            }
        }
    }

    /// <summary>
    /// Module that binds these settings when the plugin starts; it reports 36 as its order and does
    /// nothing at world start or end.
    /// </summary>
    internal sealed class PackModule : ILodgeModule
    {
        public int Order { get { return 36; } }
        public void Init(BaseUnityPlugin plugin) { PackSettings.Bind(plugin); }
        public void WorldStart() { }
        public void WorldEnd() { }
    }
}
