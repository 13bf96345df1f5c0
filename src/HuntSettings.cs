/*
 * Holds the Veiðiþing, tablet, display and key settings as static fields that Bind fills once from
 * the plugin's config. Each entry is bound and then added to LodgeSettings under the same section
 * and name with a short key. The fields stay null until Bind runs, and the read-only properties
 * cover that. The feature switches read as off when unbound, while the display options read as on.
 * Text values fall back to fixed defaults, and numeric values are clamped again to their ranges.
 * ThingOn and LicenseOn also need Lodge.On, and ContractsOn needs LicenseOn as well.
 */
using BepInEx;
using BepInEx.Configuration;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
/// <summary>
/// The Ullr add-on's settings. These cover the Veiðiþing's schedule, Ullr's
/// tablet and contracts, and the display and key options. Each one is
/// listed on the Lodge's settings board.
/// </summary>
public static class HuntSettings
{
    /// <summary>
    /// Only the Veiðiþing and tablet entries use this section; display and key entries name their
    /// own.
    /// </summary>
    public const string Section = "Lodge - Veidithing";

    public static Synced<bool> Thing;
    public static Synced<string> Days;
    public static Synced<string> Dates;
    public static Synced<string> StartTime;
    public static Synced<int> Countdown;
    public static Synced<float> Length;

    public static Synced<bool> License;
    public static Synced<bool> Contracts;

    public static PlayerOption<bool> Portraits;
    public static PlayerOption<bool> Tags;
    public static PlayerOption<bool> HudLine;

    public static ConfigEntry<KeyboardShortcut> CardKey;

    /// <summary>
    /// Guards Bind so a second call neither rebinds the entries nor replaces HuntLicense.Check.
    /// </summary>
    private static bool _bound;

    public static bool ThingOn => Lodge.On && Thing != null && Thing.Value;
    public static bool LicenseOn => Lodge.On && License != null && License.Value;
    /// <summary>
    /// Contracts go through LicenseOn, so with License false and Contracts true this reads false.
    /// </summary>
    public static bool ContractsOn => LicenseOn && Contracts != null && Contracts.Value;
    /// <summary>
    /// A missing option counts as on, the same as the bound default of true.
    /// </summary>
    public static bool PortraitsOn => Portraits == null || Portraits.Value;
    public static bool TagsOn => Tags == null || Tags.Value;
    public static bool HudOn => HudLine == null || HudLine.Value;

    /// <summary>
    /// The conditional applies before the null fallback, so an unbound setting gives "Sat" but a
    /// bound one holding null gives an empty string.
    /// </summary>
    public static string DaysText => Days == null ? "Sat" : Days.Value ?? "";
    public static string DatesText => Dates == null ? "" : Dates.Value ?? "";
    public static string TimeText => StartTime == null ? "20:00" : StartTime.Value ?? "";
    /// <summary>
    /// Clamped even though the entry is bound with a range: a stored 90 reads as 60 and 0 as 1;
    /// likewise a length of 5 reads as 3 and 0.2 as 0.5.
    /// </summary>
    public static int CountdownMinutes => Countdown == null ? 10 : Mathf.Clamp(Countdown.Value, 1, 60);
    public static float LengthScale => Length == null ? 1f : Mathf.Clamp(Length.Value, 0.5f, 3f);

    internal static void Bind(BaseUnityPlugin plugin)
    {
        if (_bound) return;
        _bound = true;
        // The license check is installed on the first Bind only, before any entry is bound.
        HuntLicense.Check = new UllrLicense();

        var c = plugin.Config;
        Thing = SettingsApi.Bind(c, Section, "Veidithing", false,
            "Holds the Veiðiþing at Ýdalir: a hunters' thing with four trials, the run, the track, the night watch and the duel. " +
            "Candidates sign up with the ring warden while the horn counts down, and whoever passes all four earns Ullr's tablet. " +
            "It runs on the days and time below, or when an admin types mpl_thing start. Off means no thing is held and nothing saved is lost.");
        LodgeSettings.Add(Section, "Veidithing", "hunt_on");
        Days = SettingsApi.Bind(c, Section, "Veidithing days", "Sat",
            "Days of the week the Veiðiþing is held, like Sat or Fri,Sat,Sun. daily means every day. Not used while a date range is set.");
        LodgeSettings.Add(Section, "Veidithing days", "hunt_days");
        Dates = SettingsApi.Bind(c, Section, "Veidithing dates", "",
            "A date range for the Veiðiþing instead of week days, like 2026-11-14..2026-11-16, or one date. Empty uses the week days.");
        LodgeSettings.Add(Section, "Veidithing dates", "hunt_dates");
        StartTime = SettingsApi.Bind(c, Section, "Veidithing start time", "20:00",
            "When the first trial starts, on the server's clock, as hours and minutes like 20:00. The countdown starts before it.");
        LodgeSettings.Add(Section, "Veidithing start time", "hunt_time");
        // The bounds given to Range match the clamp in CountdownMinutes.
        Countdown = SettingsApi.Range(c, Section, "Veidithing countdown minutes", 10, 1, 60,
            "Minutes the horn counts down before the first trial. Candidates sign up with the ring warden in that time.");
        LodgeSettings.Add(Section, "Veidithing countdown minutes", "hunt_countdown");
        // The trial times quoted in the description are multiplied by this value, so 2 would give
        // the run 14 minutes.
        Length = SettingsApi.Range(c, Section, "Veidithing stage length", 1f, 0.5f, 3f,
            "Scales the time each trial gives. 1 is 7 minutes for the run, 15 for the track, 8 for the watch and 5 for the duel.");
        LodgeSettings.Add(Section, "Veidithing stage length", "hunt_length");

        License = SettingsApi.Bind(c, Section, "Ullr tablet", false,
            "Gives Ullr's tablet to whoever passes the Veiðiþing: a card with name, portrait, number, rank, affinity, path, date and trials, bound " +
            "to the character. Other players see Ullr's hunter beside the name. Off keeps the book of tablets but hides the tablet, the card and the tag.");
        LodgeSettings.Add(Section, "Ullr tablet", "hunt_licence");
        Contracts = SettingsApi.Bind(c, Section, "Ullr contracts", false,
            "Hunters who carry Ullr's tablet get one more slot on the contract board with work only they can take, paid like the rest of the board. " +
            "Needs Ullr's tablet and Lodge quests.");
        LodgeSettings.Add(Section, "Ullr contracts", "hunt_contracts");

        // The display options are bound through Option, not the synced Bind, and sit in their own
        // display section.
        Portraits = SettingsApi.Option(c, "Lodge - Display", "Tablet portraits", true,
            "Draws your face on Ullr's tablet with a small camera. Off shows a carved rune portrait instead.");
        LodgeSettings.Add("Lodge - Display", "Tablet portraits", "hunt_portraits");
        Tags = SettingsApi.Option(c, "Lodge - Display", "Ullr hunter tags", true,
            "Shows Ullr's hunter beside the names of players who hold Ullr's tablet.");
        LodgeSettings.Add("Lodge - Display", "Ullr hunter tags", "hunt_tags");
        HudLine = SettingsApi.Option(c, "Lodge - Display", "Veidithing line on screen", true,
            "Shows the Veiðiþing countdown and your trial under the compass while a thing is on.");
        LodgeSettings.Add("Lodge - Display", "Veidithing line on screen", "hunt_hud");
        // The key is a plain BepInEx entry with Left Alt plus L as its default, yet it still gets
        // listed on the settings board.
        CardKey = c.Bind("Lodge - Keys", "Tablet key", new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt),
            "Opens Ullr's tablet: yours, or the one of the player you look at. Empty turns the key off.");
        LodgeSettings.Add("Lodge - Keys", "Tablet key", "hunt_key");
    }
}
}
