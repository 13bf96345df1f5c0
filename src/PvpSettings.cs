/*
 * Declares the synced settings for the player fight and weapon synergy. Bind binds each one once
 * under the Lodge's config sections and registers it with LodgeSettings under a short key. The
 * read-only properties return each value as a float or bool, and fall back to the same defaults
 * Bind uses while a setting is still unbound, so callers may read them before Bind. PvpMaths and
 * SynergyRules clamp these percentages again into the same ranges given to Range here.
 */
using MidgardPlus.Api;
using BepInEx;
using BepInEx.Configuration;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The whole of what can be asked about how the player fight is run.
    ///
    /// Off until switched on: a hunter's powers otherwise land exactly where the Lodge has always
    /// had them land — creatures are hit, players are not.
    /// </summary>
    public static class PvpSettings
    {
        public static Synced<bool> HitPlayers;
        public static Synced<int> PowerScale;
        public static Synced<int> HitCap;
        public static Synced<int> CooldownScale;
        public static Synced<int> ControlLength;
        public static Synced<int> WeaponSynergy;
        public static Synced<bool> SpareInWard;
        public static Synced<bool> ShowNames;
        public static Synced<int> SynergyStrength;

        /// <summary>
        /// Keeps a second call from binding and registering every setting again.
        /// </summary>
        private static bool _bound;

        /// <summary>
        /// False until bound, so nothing can harm a player before Bind runs.
        /// </summary>
        public static bool Harm => HitPlayers != null && HitPlayers.Value;
        /// <summary>
        /// For example, the default 50 means a power hits a player at half strength.
        /// </summary>
        public static float Scale => PowerScale != null ? PowerScale.Value : 50f;
        public static float Cap => HitCap != null ? HitCap.Value : 25f;
        public static float Cooldowns => CooldownScale != null ? CooldownScale.Value : 150f;
        public static float Control => ControlLength != null ? ControlLength.Value : 40f;
        public static float PvpSynergy => WeaponSynergy != null ? WeaponSynergy.Value : 50f;
        public static float Synergy => SynergyStrength != null ? SynergyStrength.Value : 100f;
        /// <summary>
        /// The null test is the reverse of Harm's, so an unbound setting spares, matching its
        /// default of true.
        /// </summary>
        public static bool Spare => SpareInWard == null || SpareInWard.Value;

        public static void Bind(BaseUnityPlugin plugin)
        {
            if (_bound) return;
            _bound = true;

            var config = plugin.Config;

            HitPlayers = SettingsApi.Bind<bool>(config, "Lodge - PvP", "Megin powers hit players", false,
                "Lets oath powers harm other players. When on, a power harms a player only while " +
                "both of you have the game's own PvP switch on, and never a group, party or guild " +
                "mate. Off, as it starts, means no oath power can ever harm a player.");
            // Each Add passes the same section and name as the setting bound just above, plus a
            // short key.
            LodgeSettings.Add("Lodge - PvP", "Megin powers hit players", "pvp_on");

            // The arguments after the name are the default, minimum and maximum; 10 to 200 is also
            // the range HitFactor clamps to.
            PowerScale = SettingsApi.Range<int>(config, "Lodge - PvP", "PvP power scale", 50, 10, 200,
                "How hard an oath power hits a player, in percent of what it does to a creature. " +
                "The struck player's own game applies it.");
            LodgeSettings.Add("Lodge - PvP", "PvP power scale", "pvp_scale");

            HitCap = SettingsApi.Range<int>(config, "Lodge - PvP", "PvP hit cap", 25, 5, 100,
                "The most one hit of an oath power may take from a player, in percent of that player's full health.");
            LodgeSettings.Add("Lodge - PvP", "PvP hit cap", "pvp_cap");

            CooldownScale = SettingsApi.Range<int>(config, "Lodge - PvP", "PvP cooldown scale", 150, 100, 400,
                "How long oath powers take to come back while your PvP switch is on, in percent of "
                + "the normal wait.");
            LodgeSettings.Add("Lodge - PvP", "PvP cooldown scale", "pvp_cooldown");

            // The 6 seconds in this text is PvpMaths.ImmuneSeconds, so changing one means changing
            // the other.
            ControlLength = SettingsApi.Range<int>(config, "Lodge - PvP", "PvP control length", 40, 0, 100,
                "How long binds, slows, pulls and staggers from oath powers last on a player, in " +
                "percent of what a creature gets. After one, that player cannot be held again for 6 seconds.");
            LodgeSettings.Add("Lodge - PvP", "PvP control length", "pvp_control");

            WeaponSynergy = SettingsApi.Range<int>(config, "Lodge - PvP", "PvP weapon synergy", 50, 0, 100,
                "How much of the affinity weapon bonus counts against a player, in percent.");
            LodgeSettings.Add("Lodge - PvP", "PvP weapon synergy", "pvp_synergy");

            SpareInWard = SettingsApi.Bind<bool>(config, "Lodge - PvP", "Powers spare players in their own ward", true,
                "A player standing inside a ward they may use cannot be harmed, pulled or slowed " +
                "by oath powers.");
            LodgeSettings.Add("Lodge - PvP", "Powers spare players in their own ward", "pvp_ward");

            ShowNames = SettingsApi.Bind<bool>(config, "Lodge - PvP", "Show power names to others", false,
                "Shows the name a hunter gave a power to players nearby when it is cast. Off keeps "
                + "the names private.");
            LodgeSettings.Add("Lodge - PvP", "Show power names to others", "pvp_names");

            // Sits in the plain Lodge section. SynergyRules.Strength divides it by 100, so 200
            // doubles each bonus; against a player it is also multiplied by the PvP synergy share,
            // so 100 and 50 give 1 × 0.5 = 0.5.
            SynergyStrength = SettingsApi.Range<int>(config, "Lodge", "Weapon synergy strength", 100, 0, 200,
                "How strong the affinity bonus on matching weapons and on Jarl legendaries is, in "
                + "percent. 0 turns it off. It only counts while your Megin bar is not empty.");
            LodgeSettings.Add("Lodge", "Weapon synergy strength", "synergy");
        }
    }

    /// <summary>
    /// The factors a swing or a shot is multiplied by; 1 everywhere is no bonus.
    /// </summary>
    public struct SynergyGain
    {
        public float Damage, Element, Push, Stagger, Speed;
        /// <summary>
        /// Start from this rather than default(SynergyGain), whose zero fields would wipe out a hit
        /// if applied.
        /// </summary>
        public static SynergyGain None => new SynergyGain { Damage = 1f, Element = 1f, Push = 1f, Stagger = 1f, Speed = 1f };
        /// <summary>
        /// Compares with exactly 1, so a factor that works out to 1 counts as no bonus.
        /// </summary>
        public bool Any => Damage != 1f || Element != 1f || Push != 1f || Stagger != 1f || Speed != 1f;
    }
}
