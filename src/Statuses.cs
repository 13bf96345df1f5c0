using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The Lodge's own status effects: their names, icons and grants.
    /// </summary>
    internal static class Statuses
    {
        /// <summary>
        /// The nineteen parallel tables here, Keys, WordKeys, Icons, Art, Made and Hashes, are all
        /// read by the same index, so an entry added or moved in one has to move in every other and
        /// in the numbers below.
        /// </summary>
        private static readonly string[] Keys =
        {
            "MPL_SE_Ironhide",
            "MPL_SE_Mend",
            "MPL_SE_Rooted",
            "MPL_SE_Snared",
            "MPL_SE_Coat",
            "MPL_SE_Armed",
            "MPL_SE_Skin",
            "MPL_SE_Bulwark",
            "MPL_SE_Foresight",
            "MPL_SE_Fettered",
            "MPL_SE_Marked",
            "MPL_SE_Hushed",
            "MPL_SE_Open",
            "MPL_SE_Hlif",
            "MPL_SE_Modr",
            "MPL_SE_Hljod",
            "MPL_SE_Sjon",
            "MPL_SE_Skjaldborg",
            "MPL_SE_Ofrefli"
        };

        /// <summary>The text key each effect's name and tooltip are built from.</summary>
        private static readonly string[] WordKeys =
        {
            "lodge_cast_se_ironhide", "lodge_cast_se_mend", "lodge_cast_se_rooted",
            "lodge_cast_se_snared", "lodge_cast_se_coat", "lodge_cast_se_armed",
            "lodge_se_skin", "lodge_se_bulwark", "lodge_se_foresight",
            "lodge_se_fettered", "lodge_se_marked", "lodge_se_hushed", "lodge_se_open",
            "lodge_stance_hlif", "lodge_stance_modr", "lodge_stance_hljod",
            "lodge_stance_sjon", "lodge_stance_skjaldborg", "lodge_stance_ofrefli"
        };

        /// <summary>
        /// Icons is a fallback and is used only when the effect's own sprite in Art cannot be
        /// found; each name is looked up as an item prefab, and that item's first icon is taken.
        /// </summary>
        private static readonly string[] Icons =
        {
            "ShieldBanded", "MeadHealthMedium", "Root", "Root",
            "Resin", "Flint", "MeadFrostResist", "ShieldBlackmetal", "Crystal",
            "Chain", "TrophyDeer", "Feathers", "Bloodbag",
            "ShieldWood", "SurtlingCore", "CapeTrollHide", "Thunderstone",
            "ShieldSerpentscale", "Flametal"
        };

        /// <summary>
        /// Made and Hashes are sized by Count; Register walks Made.Length while Grant checks against
        /// Count, so all three have to agree.
        /// </summary>
        private static readonly MeginEffect[] Made = new MeginEffect[Count];

        /// <summary>Each effect's name hash.</summary>
        private static readonly int[] Hashes = new int[Count];

        /// <summary>
        /// These numbers index the tables above, in the same order as Keys.
        /// </summary>
        internal const int Ironhide = 0;
        internal const int Mend = 1;
        internal const int Rooted = 2;
        internal const int Snared = 3;
        internal const int Coat = 4;
        internal const int Armed = 5;
        internal const int Skin = 6;
        internal const int Bulwark = 7;
        internal const int Foresight = 8;
        internal const int Fettered = 9;
        internal const int Marked = 10;
        internal const int Hushed = 11;
        internal const int Open = 12;
        /// <summary>
        /// The six stances run from 13 to 18; OfStance counts up from here.
        /// </summary>
        internal const int StanceFirst = 13;
        internal const int StanceHljod = 15;
        internal const int Count = 19;

        /// <summary>A length that does not run out.</summary>
        internal const float Endless = 9999f;

        /// <summary>True while the Lodge is the one who puts the effect on.</summary>
        internal static bool Granting { get; private set; }

        /// <summary>PendingPool is what the next grant of Bulwark holds, and PendingElement the kind of harm the grant carries, read by the effect as it starts.</summary>
        internal static float PendingPool { get; private set; }
        /// <summary>
        /// The defaults here are the same values that Grant puts back in its finally block, so
        /// between grants they always read zero and Blunt.
        /// </summary>
        internal static HitData.DamageType PendingElement { get; private set; } = HitData.DamageType.Blunt;

        /// <summary>True for the effects put on what is struck rather than on the player.</summary>
        internal static bool Holds(int what)
        {
            // Only these four may be put on another character through Hold, and Grant refuses them
            // on the player.
            return what == Snared || what == Fettered || what == Marked
                || what == Hushed;
        }

        /// <summary>The effect of the stance at the given order, from one to six.</summary>
        internal static int OfStance(int order)
        {
            // An order outside one to six is clamped, so for example 0 gives 13 and 9 gives 18;
            // the result never falls outside the stance range.
            return StanceFirst + Mathf.Clamp(order, 1, 6) - 1;
        }

        /// <summary>
        /// The effects are built once and kept, and a second call builds nothing new, so that the
        /// same objects reach ObjectDB every time.
        /// </summary>
        internal static void Register()
        {
            for (int i = 0; i < Made.Length; i++)
            {
                if (Made[i] == null)
                {
                    MeginEffect made = ScriptableObject.CreateInstance<MeginEffect>();
                    made.name = Keys[i];
                    // Stances take their name from a "_name" key and their text from "_desc",
                    // while the other effects use the plain key and "_tip".
                    made.m_name = Api.TextApi.Token(WordKeys[i] + (i >= StanceFirst ? "_name" : ""));
                    // A one-second ttl is only the default; each grant passes its own length.
                    made.m_ttl = 1f;
                    made.m_tooltip = Api.TextApi.Token(WordKeys[i] + (i >= StanceFirst ? "_desc" : "_tip"));
                    made.What = i;
                    Made[i] = made;
                    Hashes[i] = Keys[i].GetStableHashCode();
                }
            }

            // The objects are handed to Jotunn only once for the run, even though WorldStart calls
            // this method again for each world.
            if (_added)
            {
                return;
            }
            _added = true;

            // Added once for the run, and handed to whatever world comes next.
            foreach (MeginEffect effect in Made)
            {
                try
                {
                    if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
                    {
                        Plugin.Log.LogWarning("The Lodge could not add the status " + effect.name + ", so that effect does nothing.");
                    }
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("The Lodge could not add the status " + effect.name + ": " + error.Message);
                }
            }
        }

        /// <summary>
        /// This runs for each world. It puts any effect ObjectDB lacks into its list, and fills in
        /// icons now, because the art and the item prefabs are only reachable once ObjectDB exists.
        /// </summary>
        internal static void WorldStart()
        {
            Register();

            if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null)
            {
                return;
            }

            for (int i = 0; i < Made.Length; i++)
            {
                if (!ObjectDB.instance.m_StatusEffects.Contains(Made[i]))
                {
                    ObjectDB.instance.m_StatusEffects.Add(Made[i]);
                }

                // The effect's own sprite is tried first. An icon that was already set is kept, so
                // a later world does not look it up again.
                if (Made[i].m_icon == null)
                {
                    Made[i].m_icon = LodgeArt.Asset<Sprite>(Art[i]);
                }

                if (Made[i].m_icon == null)
                {
                    GameObject item = ObjectDB.instance.GetItemPrefab(Icons[i]);
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                    {
                        Made[i].m_icon = drop.m_itemData.m_shared.m_icons[0];
                    }
                }
            }
        }

        /// <summary>
        /// A grant on the local player.
        /// </summary>
        internal static void Grant(Player player, int what, float share, float seconds)
        {
            Grant(player, what, share, seconds, 0f, HitData.DamageType.Blunt);
        }

        /// <summary>
        /// A grant on the local player, with the pool a grant of Bulwark holds and the kind of harm the effect reads as it starts.
        /// </summary>
        internal static void Grant(Player player, int what, float share, float seconds, float pool, HitData.DamageType element)
        {
            // Only the local player may be granted an effect, and only with an index that is in
            // range and is not one of the holds.
            if (player == null || player != Player.m_localPlayer || what < 0 || what >= Count || Holds(what))
            {
                return;
            }
            SEMan man = player.GetSEMan();
            if (man == null)
            {
                return;
            }

            // The pending values are set only for the span of AddStatusEffect, which is when the
            // effect reads them as it starts. The finally block clears them even if that call
            // throws.
            Granting = true;
            PendingPool = pool;
            PendingElement = element;
            try
            {
                // The share rides as the effect's item level, in thousandths.
                man.AddStatusEffect(Hashes[what], true, Mathf.RoundToInt(Mathf.Clamp01(share) * 1000f), seconds, -1);
            }
            finally
            {
                Granting = false;
                PendingPool = 0f;
                PendingElement = HitData.DamageType.Blunt;
            }
        }

        internal static bool Has(Player player, int what)
        {
            if (player == null || what < 0 || what >= Count)
            {
                return false;
            }
            SEMan man = player.GetSEMan();
            return man != null && man.HaveStatusEffect(Hashes[what]);
        }

        internal static void Drop(Player player, int what)
        {
            // Drop checks against Hashes.Length while the others check Count; both are nineteen.
            if (player == null || what < 0 || what >= Hashes.Length)
            {
                return;
            }
            SEMan man = player.GetSEMan();
            if (man != null && man.HaveStatusEffect(Hashes[what]))
            {
                man.RemoveStatusEffect(Hashes[what], true);
            }
        }

        /// <summary>
        /// Snares what was struck.
        /// </summary>
        internal static void Snare(Character who, float share, float seconds)
        {
            Hold(who, Snared, share, seconds);
        }

        /// <summary>
        /// Puts a hold on what was struck.
        /// </summary>
        internal static void Hold(Character who, int what, float share, float seconds)
        {
            // A dead target, or an effect that is not a hold, is ignored.
            if (who == null || who.IsDead() || !Holds(what))
            {
                return;
            }
            SEMan man = who.GetSEMan();
            if (man != null)
            {
                // As in Grant, the share is clamped to zero to one and sent as the item level in
                // thousandths: 0.4 becomes 400.
                man.AddStatusEffect(Hashes[what], true, Mathf.RoundToInt(Mathf.Clamp01(share) * 1000f), seconds, -1);
            }
        }

        private static bool _added;

        /// <summary>Each effect's own sprite, in the order of this class's own numbers.</summary>
        private static readonly string[] Art =
        {
            "MPL_Icon_SE_Ironhide",  "MPL_Icon_SE_Mend",     "MPL_Icon_SE_Rooted",
            "MPL_Icon_SE_Snared",    "MPL_Icon_SE_Coat",     "MPL_Icon_SE_Armed",
            "MPL_Icon_SE_Skin",      "MPL_Icon_SE_Bulwark",  "MPL_Icon_SE_Foresight",
            "MPL_Icon_SE_Fettered",  "MPL_Icon_SE_Marked",   "MPL_Icon_SE_Hushed",
            "MPL_Icon_SE_Open",      "MPL_Icon_Stance_hlif", "MPL_Icon_Stance_modr",
            "MPL_Icon_Stance_hljod", "MPL_Icon_Stance_sjon", "MPL_Icon_Stance_skjaldborg",
            "MPL_Icon_Stance_ofrefli"
        };
    }
}
