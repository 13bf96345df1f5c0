/*
 * Connects the five Forms 1b packs to the lodge. Init sets up their switches, creates the
 * statuses, applies two Harmony patch groups, hooks the per-frame clock and the local player ready
 * event, and registers the vengeance store. WorldStart puts the statuses into the world and
 * registers the network side, and WorldEnd leaves the network and clears per-world state.
 * FormsBSettings binds one synced switch per pack and wraps Packs.Gate so that those five packs
 * answer from their own switch.
 */
using System;
using BepInEx;
using HarmonyLib;

namespace MidgardPlus.Lodge;

/// <summary>One module for the five Forms 1b packs: their switches, their statuses, the watches on
/// bound creatures and on your fall, the per-frame clocks and the network side.</summary>
internal sealed class FormsBModule : ILodgeModule {
  static Harmony? _harmony;

  public int Order => 37;

  public void Init(BaseUnityPlugin plugin) {
    FormsBSettings.Setup(plugin);
    FormEffects.Register();

    _harmony = new Harmony("midgardplus.lodge.formsb");
    // Each patch group has its own try, so a failure in one leaves the other applied. Only a
    // BoundWatch failure marks BoundWill as broken; a DraugrWatch failure is only logged.
    try { _harmony.PatchAll(typeof(BoundWatch)); } catch (Exception e) {
      Plugin.Log.LogWarning("Bound will cannot watch the creatures it binds in this game build, so it stays off: " + e.Message);
      BoundWill.Broken = true;
    }
    try { _harmony.PatchAll(typeof(DraugrWatch)); } catch (Exception e) {
      Plugin.Log.LogWarning("Draugr oaths cannot watch for your fall in this game build, so they stay quiet: " + e.Message);
    }

    Plugin.Frame += FormsB.Frame;
    Api.MidgardApi.LocalPlayerReady += FormsB.Spawned;

    VengeanceStore.Register();
  }

  public void WorldStart() {
    FormEffects.WorldStart();
    FormsBNet.Register();
  }

  public void WorldEnd() {
    FormsBNet.Leave();
    FormsB.Forget();
  }
}

/// <summary>The five switches, under Lodge, one for each pack.</summary>
public static class FormsBSettings {
  /// <summary>
  /// These stay null until Setup runs, and while they are null Open reports every pack as closed.
  /// </summary>
  public static Synced<bool>? Bind, Galdr, Draugr, Vengeance, Cleanse;
  static bool _bound;

  public static void Setup(BaseUnityPlugin plugin) {
    // Setup is guarded so a second call cannot bind the settings again or wrap the gate around
    // itself.
    if (_bound) return;
    _bound = true;
    var c = plugin.Config;

    // Every switch starts off, so each pack is closed until it is turned on.
    Bind = Api.SettingsApi.Bind(c, "Lodge", "Bound will forms", false,
      "Three powers of the Bound will: Taumr bends a small creature to fight beside you for a few seconds after Eikthyr, Beizl a stronger one after Bonemass, and Valtr sends a log or a stone rolling into your foes after Yagluth. Bosses are never bound, and every creature goes back to the wild when the time runs out. Off hides them, and a power already sworn with one rests until it is on again. This is a server setting.");
    LodgeSettings.Add("Lodge", "Bound will forms", "f_bind");
    Galdr = Api.SettingsApi.Bind(c, "Lodge", "Galdr song forms", false,
      "Three galdr songs for you and the friends around you, your party and guild first: Graedi heals over time after Eikthyr, Vardlokkur raises a ward that soaks blows after Bonemass, and Byrr gives speed and quicker stamina after Yagluth. Off hides them, and a power already sworn with one rests until it is on again. This is a server setting.");
    LodgeSettings.Add("Lodge", "Galdr song forms", "f_galdr");
    Draugr = Api.SettingsApi.Bind(c, "Lodge", "Draugr oath forms", false,
      "Three oaths that wake when you fall: Andlat bursts with spirit after the Elder, Aptrgangr leaves your ghost fighting for a few seconds after Moder, and Haugvord leaves a ward over your friends after the Queen. Death, the tombstone and skill loss stay exactly as they are. Off hides them, and a power already sworn with one rests until it is on again. This is a server setting.");
    LodgeSettings.Add("Lodge", "Draugr oath forms", "f_draugr");
    Vengeance = Api.SettingsApi.Bind(c, "Lodge", "Vengeance store forms", false,
      "Three powers that bank part of the harm you take for a few seconds, shown on its own bar: Hefnd lets it out as a blast after Eikthyr, Heipt puts it into your next blow after Bonemass, and Blodhefnd banks more and bursts wider after Yagluth. Off hides them, and a power already sworn with one rests until it is on again. This is a server setting.");
    LodgeSettings.Add("Lodge", "Vengeance store forms", "f_vengeance");
    Cleanse = Api.SettingsApi.Bind(c, "Lodge", "Cleansing fire forms", false,
      "Three cleansing fires that burn away poison, burning, frost, smoke, wet and tar, break holds and curse marks, and hurt ghosts, wraiths and draugr far more: Vigeldr for you after the Elder, Hreinsun for your friends too after Moder, and Soleldr wider with a short guard after the Queen. Off hides them, and a power already sworn with one rests until it is on again. This is a server setting.");
    LodgeSettings.Add("Lodge", "Cleansing fire forms", "f_cleanse");

    // The five packs answer from their own switch; every other pack goes to the gate before.
    var before = Packs.Gate;
    // Gate("forms_galdr") returns Galdr.Value. Any other pack goes to the previous gate, or counts
    // as open when there was none. This gate does not check Lodge.On, although Open does.
    Packs.Gate = p => {
      var s = Entry(p);
      return s != null ? s.Value : before == null || before(p);
    };
  }

  /// <summary>
  /// An unknown pack name gives null, which both the gate and Open treat as not one of these five.
  /// </summary>
  internal static Synced<bool>? Entry(string pack) => pack switch {
    "forms_bind" => Bind,
    "forms_galdr" => Galdr,
    "forms_draugr" => Draugr,
    "forms_vengeance" => Vengeance,
    "forms_cleanse" => Cleanse,
    _ => null
  };

  /// <summary>
  /// All three conditions must hold. For example, forms_cleanse with Cleanse on but Lodge.On off
  /// gives false.
  /// </summary>
  internal static bool Open(string pack) {
    var s = Entry(pack);
    return Lodge.On && s != null && s.Value;
  }
}
