using System;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge;

// What a rival is wearing. The row is picked from the band's tier and kind, and it is put on the model
// the same way a character is dressed, which also gives a death something to show. Set once when the
// band is built; the zdo keeps the result.
//
// A row, not an item about to be spawned: an item would need the world loaded when the band is written.

public static class RivalWear
{
    public const string WearKey = "MPL_RivalWear";
    public const int Slots = 4;

    // Seven tiers, two rows each; the band's id picks the row within its tier.
    private static readonly string[][][] Tiers = new string[][][]
    {
        new string[][]
        {
            new[] {"ArmorRagsChest", "ArmorRagsLegs", "", ""},
            new[] {"ArmorLeatherChest", "ArmorRagsLegs", "", "CapeDeerHide"},
        },
        new string[][]
        {
            new[] {"ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide"},
            new[] {"ArmorLeatherChest", "ArmorLeatherLegs", "", "CapeDeerHide"},
        },
        new string[][]
        {
            new[] {"ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide"},
            new[] {"ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "CapeDeerHide"},
        },
        new string[][]
        {
            new[] {"ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeTrollHide"},
            new[] {"ArmorBronzeChest", "ArmorTrollLeatherLegs", "HelmetBronze", "CapeTrollHide"},
        },
        new string[][]
        {
            new[] {"ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf"},
            new[] {"ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeWolf"},
        },
        new string[][]
        {
            new[] {"ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen"},
            new[] {"ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeLox"},
        },
        new string[][]
        {
            new[] {"ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather"},
            new[] {"ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen"},
        },
    };

    // What an outlaw band wears: rags and hide, the rough end of the ladder.
    private static readonly string[][] Rough = new string[][]
    {
        new[] {"ArmorRagsChest", "ArmorRagsLegs", "", ""},
        new[] {"ArmorLeatherChest", "ArmorRagsLegs", "", "CapeDeerHide"},
        new[] {"ArmorTrollLeatherChest", "ArmorLeatherLegs", "", "CapeTrollHide"},
        new[] {"ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide"},
    };

    public static string[] For(string id, string role, int tier)
    {
        // A tier below 1 wears the first tier and one above the last wears the last, so the index
        // is always in range.
        int t = Mathf.Clamp(tier, 1, Tiers.Length) - 1;
        int pick = Pick(id);
        if (role == "outlaw")
        {
            // Outlaws cap at the fourth rough row, so a high tier outlaw still wears troll hide at
            // most.
            int row = Mathf.Clamp(t, 0, Rough.Length - 1);
            // A clone is returned so a caller cannot change the shared table.
            return (string[])Rough[row].Clone();
        }
        string[][] rows = Tiers[t];
        return (string[])rows[pick % rows.Length].Clone();
    }

    // The row a band wears is picked by its id.
    // StableHashCode, so every machine and reading back the same spawn wears the same row.
    public static int Pick(string id)
    {
        // The mask clears the sign bit, so the modulo in For never gives a negative index.
        return string.IsNullOrEmpty(id) ? 0 : (id.GetStableHashCode() & int.MaxValue);
    }

    public static string Join(string[] wear) { return String.Join(",", wear); }

    public static string[] Split(string text)
    {
        string[] parts = new string[Slots];
        string[] bits = string.IsNullOrEmpty(text) ? new string[0] : text.Split(',');
        // A short or empty text pads with empty slots, and entries past Slots are dropped, so the
        // result always has four.
        for (int i = 0; i < Slots; i++) parts[i] = i < bits.Length ? bits[i].Trim() : "";
        return parts;
    }

    // The only place a band gets its wear: two rivals of one tier may wear different rows, since the
    // row follows the id.
    public static void Put(ZDO zdo, string id, string role, int tier)
    {
        if (zdo == null) return;
        // The row is kept as names, so it is read back against whichever items this game has.
        zdo.Set(WearKey, Join(For(id, role, tier)));
        // Reading back the stored string passes the same names a later Hashes call would see.
        Show(zdo, Hashes(zdo.GetString(WearKey, "")));
    }

    // What it wears, as stable hashes: 0 on an empty slot and on an item this game does not know.
    public static int[] Hashes(string text)
    {
        string[] names = Split(text);
        int[] hash = new int[Slots];
        for (int i = 0; i < Slots; i++) hash[i] = Hash(names[i]);
        return hash;
    }

    private static int Hash(string item)
    {
        // A row whose item is no longer in this game sheds that piece instead of losing all of it.
        if (string.IsNullOrEmpty(item)) return 0;
        // Without ObjectDB nothing can be checked, so every name keeps its hash.
        return ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(item) != null ? item.GetStableHashCode() : 0;
    }

    // Writes the items onto a ZDO and says whether it wrote anything, so whoever holds the zdo flushes it.
    public static bool Show(ZDO zdo, int[] hashes)
    {
        bool changed = false;
        // Fewer than four hashes writes nothing and reports no change.
        if (zdo == null || hashes == null || hashes.Length < Slots) return false;
        changed |= Keep(zdo, ZDOVars.s_chestItem, hashes[0]);
        changed |= Keep(zdo, ZDOVars.s_legItem, hashes[1]);
        changed |= Keep(zdo, ZDOVars.s_helmetItem, hashes[2]);
        changed |= Keep(zdo, ZDOVars.s_shoulderItem, hashes[3]);
        return changed;
    }

    // Only a write that changes the zdo says so.
    private static bool Keep(ZDO zdo, int slot, int hash)
    {
        if (zdo.GetInt(slot, 0) == hash) return false;
        zdo.Set(slot, hash);
        return true;
    }

    // A rival's ragdoll is dressed from its zdo, so the body it leaves looks like the rival that fell:
    // the model and colours first, then the wear written for it.
    [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
    internal static class Ragdolls
    {
        private static void Postfix(Humanoid __instance, Ragdoll ragdoll)
        {
            try
            {
                if (__instance == null || ragdoll == null) return;
                if (__instance.GetComponent<LodgeRival>() == null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                VisEquipment vis = ragdoll.GetComponent<VisEquipment>();
                if (nview == null || !nview.IsValid() || vis == null) return;
                // The rig has to know what the model is before anything is put on it.
                ZDO zdo = nview.GetZDO();
                vis.SetModel(zdo.GetInt(ZDOVars.s_modelIndex));
                vis.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
                vis.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
                vis.SetHairItem(zdo.GetInt(ZDOVars.s_hairItem));
                vis.SetBeardItem(zdo.GetInt(ZDOVars.s_beardItem));
                int[] hash = RivalWear.Hashes(zdo.GetString(RivalWear.WearKey, ""));
                vis.SetChestItem(hash[0]);
                vis.SetLegItem(hash[1]);
                vis.SetHelmetItem(hash[2]);
                // The ragdoll takes its look from the rival's zdo and not from the rival, which is
                // already gone.
                vis.SetShoulderItem(hash[3], 0, 1);
            }
            catch (Exception) { }
        }
    }
}
