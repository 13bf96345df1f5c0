/*
 * Holds the look and placement of the lodge folk as fixed data, with no game calls made here.
 * `All` gives each of seven folk a body, clothes, stance, spot and a set of worn models tied to
 * named bones. `Props` lists the set pieces that stand in the enclosure. `Of` finds one entry by
 * id, and `Models` gathers every distinct model name from both tables, so a check against the
 * bundle has a single list to read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// How the lodge folk are dressed and what else stands in the enclosure: plain data kept away
    /// from the Jotunn calls so the next pass can see at a glance who looks the way they do.
    /// </summary>
    public static class FolkLooks
    {
        public const int Version = 1;

        /// <summary>The warden's id.</summary>
        public const string Warden = "hringvordr";

        // Equipped-item types the stances use.
        public const int Unarmed = 0;
        /// <summary>
        /// Stance codes are given only as these numbers. Entries that set no stance, frodi and
        /// hrafnkell, keep whatever default `FolkLook` gives the field.
        /// </summary>
        public const int TwoHandedClub = 2;
        public const int Bow = 3;
        public const int TwoHandedAxe = 8;
        public const int Staves = 12;

        // Bone names the wear attaches to.
        public const string RightHand = "RightHand_Attach";
        /// <summary>
        /// Only ylfa's bow rides the left hand. Every other hand-held wear in `All` goes to
        /// `RightHand`.
        /// </summary>
        public const string LeftHand = "LeftHand_Attach";
        /// <summary>
        /// Used for the head wear of hringvordr, frodi, gunnvor and bersi.
        /// </summary>
        public const string Head = "Helmet_attach";
        /// <summary>The torso attach a cape rides, so the cut hangs from the shoulder.</summary>
        public const string Chest = "Spine2";
        /// <summary>The waist attach a carried belt rides, not the chest.</summary>
        public const string Waist = "Hips";

        // What the pyre in the enclosure is built over.
        public const string FirePrefab = "MPL_Langeldr";

        /// <summary>
        /// `Of` returns the first entry whose id matches, so ids must stay unique. The first
        /// entry's id must also equal `Warden` for that constant to find it.
        /// </summary>
        public static readonly FolkLook[] All = new[]
        {
            new FolkLook
            {
                // `skin` and `hairColour` each hold three components. `x`, `z` and `yaw` place the
                // figure, and `near` names what it stands by. In every `FolkWear` in this table,
                // all six numbers after the bone are zero.
                id      = "hringvordr", hair = "HairNone", beard = "Beard1",
                skin    = new[] { 0.90f, 0.82f, 0.76f }, hairColour = new[] { 0.92f, 0.92f, 0.9f },
                chest   = "ArmorDress10", legs = "ArmorLeatherLegs",
                stance  = Staves, greet = "bow",
                idles   = new string[0],
                x = -2.4f, z = -0.5f, yaw = 90, near = "ring stone",
                wears   = new[]
                {
                    new FolkWear("MPL_Wear_Hetta",       Head, 0f, 0f, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Feldr",       Chest, 0f, 0f, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Hringstafr",  RightHand, 0f, 0, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Beltishringr", Waist, 0f, 0, 0f, 0f, 0f, 0f)
                }
            },
            new FolkLook
            {
                id      = "steinarr", hair = "Hair6", beard = "Beard18",
                skin    = new[] { 0.84f, 0.74f, 0.66f }, hairColour = new[] { 0.62f, 0.62f, 0.62f },
                chest   = "ArmorBronzeChest", legs = "ArmorBronzeLegs",
                stance  = TwoHandedClub, size = 1.04f, greet = "",
                idles   = new string[0],
                x = -8.2f, z = 1.6f, yaw = 100, near = "lifting stones",
                wears   = new[]
                {
                    new FolkWear("MPL_Wear_Steinhamarr", RightHand, 0f, 0, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Steinmen",    Chest, 0f, 0, 0f, 0f, 0f, 0f)
                }
            },
            new FolkLook
            {
                id      = "ylfa", woman = true, hair = "Hair2", beard = "BeardNone",
                skin    = new[] { 0.95f, 0.86f, 0.78f }, hairColour = new[] { 0.75f, 0.32f, 0.14f },
                chest   = "ArmorLeatherChest", legs = "ArmorLeatherLegs", shoulder = "CapeWolf",
                stance  = Bow, size = 0.96f, greet = "wave",
                idles   = new[] { "point" },
                x = 8.6f, z = 2.6f, yaw = 165, near = "shooting mark",
                wears   = new[]
                {
                    new FolkWear("MPL_Wear_Ylfubogi",  LeftHand, 0f, 0, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Orvamalr",  Waist, 0f, 0, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Ulfstennr", Chest, 0f, 0, 0f, 0f, 0f, 0f)
                }
            },
            new FolkLook
            {
                id      = "frodi", hair = "HairNone", beard = "Beard3",
                skin    = new[] { 0.88f, 0.78f, 0.7f }, hairColour = new[] { 0.5f, 0.36f, 0.22f },
                chest   = "ArmorTunic10", legs = "ArmorLeatherLegs",
                sits    = true, size = 0.97f, greet = "",
                idles   = new string[0],
                x = 2.6f, z = 5.9f, yaw = 215, near = "well",
                wears   = new[]
                {
                    new FolkWear("MPL_Wear_Frodahetta", Head, 0f, 0f, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Frodakragi", Chest, 0f, 0f, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Runamen",    Chest, 0f, 0, 0f, 0f, 0f, 0f)
                }
            },
            new FolkLook
            {
                id      = "hrafnkell", hair = "Hair34", beard = "Beard15",
                skin    = new[] { 0.8f, 0.72f, 0.66f }, hairColour = new[] { 0.16f, 0.14f, 0.13f },
                chest   = "ArmorFenringChest", legs = "ArmorFenringLegs", shoulder = "CapeFeather",
                greet   = "shrug",
                idles   = new[] { "shrug" },
                x = -6.9f, z = -4.9f, yaw = 160, near = "contract board",
                wears   = new[]
                {
                    new FolkWear("MPL_Wear_Hrafn", Chest, 0f, 0f, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Sax",   Waist, 0f, 0, 0f, 0f, 0f, 0f)
                }
            },
            new FolkLook
            {
                id      = "gunnvor", woman = true, hair = "Hair28", beard = "BeardNone",
                skin    = new[] { 0.96f, 0.88f, 0.82f }, hairColour = new[] { 0.95f, 0.82f, 0.52f },
                chest   = "ArmorDress1", legs = "ArmorLeatherLegs",
                stance  = Staves, size = 1.02f, greet = "bow",
                idles   = new string[0],
                x = 2.7f, z = -4.5f, yaw = 200, near = "door",
                wears   = new[]
                {
                    new FolkWear("MPL_Wear_Logstafr", RightHand, 0f, 0f, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Hlad",     Head, 0f, 0f, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Nisti",    Chest, 0f, 0, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Lyklar",   Waist, 0f, 0, 0f, 0f, 0f, 0f)
                }
            },
            new FolkLook
            {
                id      = "bersi", hair = "HairNone", beard = "Beard11",
                skin    = new[] { 0.86f, 0.72f, 0.62f }, hairColour = new[] { 0.42f, 0.27f, 0.15f },
                chest   = "ArmorWolfChest", legs = "ArmorWolfLegs", shoulder = "CapeLox",
                stance  = TwoHandedAxe, size = 1.1f, greet = "challenge",
                idles   = new[] { "flex", "laugh" },
                x = 5.1f, z = -5.5f, yaw = 277, near = "long fire",
                wears   = new[]
                {
                    new FolkWear("MPL_Wear_Bjarnarhetta", Head, 0f, 0f, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Bersax",       RightHand, 0f, 0, 0f, 0f, 0f, 0f),
                    new FolkWear("MPL_Wear_Drykkjarhorn", Waist, 0f, 0, 0f, 0f, 0f, 0f)
                }
            }
        };

        /// <summary>
        /// Each prop takes a set name, a model, x, z, a turn, three more numbers and a trailing
        /// string. Only the fireplace fills that string, with `FirePrefab`, and only its three
        /// numbers are all zero.
        /// </summary>
        public static readonly FolkProp[] Props = new[]
        {
            // The lifting stones, a shooting mark, a runestave and the fireplace, which is
            // built over MPL_Langeldr.
            new FolkProp("MPL_Set_Aflsteinar", "MPL_Model_Aflsteinar", -9.4f, 3.3f, 20f, 2.6f, 0.8f, 1.2f, ""),
            new FolkProp("MPL_Set_Skotmark",   "MPL_Model_Skotmark",    10.2f, -3.2f, -15f, 1.3f, 1.7f, 0.7f, ""),
            new FolkProp("MPL_Set_Runastafr",  "MPL_Model_Runastafr",   3.5f, 6.4f, 200f, 0.3f, 2.1f, 0.3f, ""),
            new FolkProp("MPL_Set_Eldstaedi",  "MPL_Model_Eldstaedi",   6.6f, -4.6f, 0f, 0f, 0f, 0f, FirePrefab),
            new FolkProp("MPL_Set_Hrafnastong", "MPL_Model_Hrafnastong", -8.1f, -5.6f, 140f, 0.3f, 2.2f, 0.3f, ""),
            new FolkProp("MPL_Set_Logsteinn", "MPL_Model_Logsteinn", 3.7f, -3.7f, 190f, 0.7f, 1.1f, 0.5f, "")
        };

        /// <summary>
        /// A linear, case-sensitive search over `All`. For example, "Steinarr" finds nothing, while
        /// "steinarr" returns the second entry.
        /// </summary>
        public static FolkLook Of(string id)
        {
            // Ordinal comparison: no culture or case folding. A null id matches no entry, since
            // every entry sets its id.
            foreach (var look in All)
                if (string.Equals(look.id, id, System.StringComparison.Ordinal)) return look;
            // Callers must handle null for an id not in `All`.
            return null;
        }

        /// <summary>Every model the folk wear or stand, for the diagnostic to read the bundle against.</summary>
        public static List<string> Models()
        {
            // `Contains` on a list keeps the first-seen order and drops repeats. This costs a scan
            // per add, which is fine at this size.
            var seen = new List<string>();
            // Wear models go in first, in the order of `All` and then each entry's wears. The 21
            // wear names here are all different, so none is dropped.
            foreach (var look in All)
                foreach (var wear in look.wears)
                    if (!seen.Contains(wear.model)) seen.Add(wear.model);
            // Props come after the wears, and only their model names are added. `FirePrefab` and
            // the set names are never collected, so the result holds 27 names.
            foreach (var prop in Props)
                if (!seen.Contains(prop.model)) seen.Add(prop.model);
            // A fresh list is built on every call, so a caller may change it without touching the
            // tables.
            return seen;
        }
    }
}
