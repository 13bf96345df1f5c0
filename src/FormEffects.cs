/*
 * Creates seven status effects once, registers them with Jotunn a single time, and at each world
 * start makes sure ObjectDB lists them and gives them an icon borrowed from an item. The constants
 * index four parallel arrays: key, text token stem, icon item and owning pack. Give, Has and Drop
 * turn a constant into the key's stable hash and go through the character's status manager, so
 * they depend on Register having filled that hash table.
 */
using System;
using System.Linq;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge;

/// <summary>The seven statuses the forms show, each with a name, a tooltip and an icon taken from
/// an item, and each tied to the pack it belongs to.</summary>
internal static class FormEffects {
  /// <summary>
  /// These values are indexes into the arrays below, so every array must hold exactly Count entries
  /// in this order.
  /// </summary>
  internal const int Mend = 0;
  internal const int Shield = 1;
  internal const int Wind = 2;
  internal const int Ward = 3;
  internal const int Store = 4;
  internal const int Cleansed = 5;
  internal const int Armed = 6;
  internal const int Count = 7;

  /// <summary>
  /// Each key names the created object, and its GetStableHashCode is the id the status manager
  /// looks the effect up by.
  /// </summary>
  static readonly string[] Keys = { "MPL_FB_SE_Graedi", "MPL_FB_SE_Vardlokkur", "MPL_FB_SE_Byrr",
    "MPL_FB_SE_Haugvord", "MPL_FB_SE_Hefnd", "MPL_FB_SE_Soleldr", "MPL_FB_SE_Eidr" };
  static readonly string[] Words = { "lodge_formb_se_mend", "lodge_formb_se_shield", "lodge_formb_se_wind",
    "lodge_formb_se_ward", "lodge_formb_se_store", "lodge_formb_se_cleansed", "lodge_formb_se_armed" };
  static readonly string[] Icons = { "MeadHealthMinor", "ShieldWood", "Feathers", "Wisp", "Bloodbag",
    "MeadPoisonResist", "TrophyDraugr" };
  /// <summary>
  /// For example, index 3 (Ward) and index 6 (Armed) both belong to forms_draugr.
  /// </summary>
  static readonly string[] PackFor = { "forms_galdr", "forms_galdr", "forms_galdr", "forms_draugr",
    "forms_vengeance", "forms_cleanse", "forms_draugr" };

  static readonly FormEffect[] Made = new FormEffect[Count];
  static readonly int[] Hashes = new int[Count];
  static bool _added;

  /// <summary>
  /// An index outside 0 to 6, such as 7 or -1, gives an empty string rather than throwing.
  /// </summary>
  internal static string? PackOf(int what) => what >= 0 && what < Count ? PackFor[what] : "";

  internal static void Register() {
    for (var i = 0; i < Count; i++) {
      // Existing entries are kept, so repeated calls reuse the same instances that WorldStart
      // checks ObjectDB for.
      if (Made[i] != null) continue;
      var se = ScriptableObject.CreateInstance<FormEffect>();
      se.name = Keys[i];
      se.m_name = TextApi.Token(Words[i] + "_name");
      se.m_tooltip = TextApi.Token(Words[i] + "_tip");
      se.m_ttl = 1f;
      se.What = i;
      Made[i] = se;
      Hashes[i] = Keys[i].GetStableHashCode();
    }
    // Register runs from Init and again from every WorldStart, so this flag limits the Jotunn
    // registration to one pass.
    if (_added) return;
    _added = true;
    foreach (var se in Made) {
      try {
        // A false result or an exception only logs a warning, and the effect still goes into
        // ObjectDB in WorldStart.
        if (!Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false)))
          Plugin.Log.LogWarning("The Lodge could not add the status " + se.name + ", so that effect does nothing.");
      } catch (Exception e) {
        Plugin.Log.LogWarning("The Lodge could not add the status " + se.name + ": " + e.Message);
      }
    }
  }

  /// <summary>Added into every world, and the icons read from their items once those are there.</summary>
  internal static void WorldStart() {
    Register();
    if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null) return;
    for (var i = 0; i < Count; i++) {
      // The Contains check stops a second copy being added when later worlds start.
      if (!ObjectDB.instance.m_StatusEffects.Contains(Made[i]))
        ObjectDB.instance.m_StatusEffects.Add(Made[i]);
      // The icon is set only once; if the item or its icons are missing, it stays null and a later
      // world start tries again.
      if (Made[i].m_icon != null) continue;
      var prefab = ObjectDB.instance.GetItemPrefab(Icons[i]);
      var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_icons is { Length: > 0 })
        Made[i].m_icon = drop.m_itemData.m_shared.m_icons[0];
    }
  }

  // ---------------------------------------------------------------------------------------------
  //  Given and inspected, through the engine's own calls
  // ---------------------------------------------------------------------------------------------

  internal static void Give(Character who, int what, int level, float seconds) {
    if (who == null || who.IsDead()) return;
    if (what < 0 || what >= Count) return;
    // A negative level is raised to zero, so a level of -2 is applied as 0.
    who.GetSEMan()?.AddStatusEffect(Hashes[what], true, Mathf.Max(0, level), seconds);
  }

  internal static bool Has(Character who, int what) {
    var man = who != null ? who.GetSEMan() : null;
    return man != null && what >= 0 && what < Count && man.HaveStatusEffect(Hashes[what]);
  }

  internal static void Drop(Character who, int what) {
    var man = who != null ? who.GetSEMan() : null;
    // Nothing is removed unless the character currently has that effect.
    if (man == null || what < 0 || what >= Count || !man.HaveStatusEffect(Hashes[what])) return;
    man.RemoveStatusEffect(Hashes[what], true);
  }
}
