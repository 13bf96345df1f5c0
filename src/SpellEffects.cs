/*
 * Makes one status effect for each lasting spell, puts them in the game's status list, and hands
 * them out, checks them, times them and removes them on characters by a hash of each spell's key.
 * Register must run before Give can find anything; WorldStart calls it again and then puts every
 * made effect into ObjectDB, borrowing an item icon where one is listed. Step keeps a found diving
 * breath value full while the local player wears marbendill. A Harmony prefix stops non-player
 * characters under bind, calm or flee from starting attacks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // Lasting spells live as status effects on whoever they are cast on. Diving is
    // looked for by type name, so none of this leans on that part being there.
    internal static class SpellEffects
    {
        private static bool _added;
        /// <summary>
        /// Keyed by spell id; an entry is never replaced, so later Register calls only add spells
        /// not yet made.
        /// </summary>
        private static readonly Dictionary<string, SpellEffect> Made = new();

        internal static string Key(string spell) { return "MPL_SE_Spell_" + spell; }
        /// <summary>
        /// The effect's name is set to Key in Register, so this hash is how Give, Has, Drop and
        /// Left find that effect on a character.
        /// </summary>
        internal static int Hash(string spell) { return Key(spell).GetStableHashCode(); }

        // which spells are lasting ones
        internal static bool Lasting(SpellInfo spell)
        {
            // Only the kind decides; for example kind "skin" is lasting, while a null spell or any
            // kind not listed is not.
            return spell != null && (spell.kind == "skin" || spell.kind == "light" || spell.kind == "breath"
                || spell.kind == "feather" || spell.kind == "bind" || spell.kind == "calm" || spell.kind == "flee"
                || spell.kind == "frenzy" || spell.kind == "hide" || spell.kind == "hush");
        }

        // One effect per lasting spell, with its own name and tooltip token.
        internal static void Register()
        {
            foreach (SpellInfo spell in SpellBook.Spells)
            {
                if (Lasting(spell) && !Made.ContainsKey(spell.id))
                {
                    SpellEffect made = ScriptableObject.CreateInstance<SpellEffect>();
                    made.name = Key(spell.id);
                    made.m_name = TextApi.Token("lodge_spell_" + spell.id + "_name");
                    made.m_tooltip = TextApi.Token("lodge_spell_" + spell.id + "_desc");
                    // The book's time and power are only defaults; Give overwrites both on each
                    // cast.
                    made.m_ttl = spell.time;
                    made.Spell = spell.id;
                    made.Kind = spell.kind;
                    made.Amount = spell.power;
                    Made[spell.id] = made;
                }
            }

            // The Jotunn hand-off happens on the first call alone, so effects made on later calls
            // reach the game only through WorldStart's direct add to ObjectDB.
            if (_added)
            {
                return;
            }
            _added = true;
            foreach (SpellEffect effect in Made.Values)
            {
                try { Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(effect, false)); }
                catch (Exception e) { Plugin.Log.LogWarning("Spellcraft could not add the status " + effect.name + ": " + e.Message); }
            }
        }

        // icons are borrowed from anything a spell stands in for, after ObjectDB exists
        private static readonly Dictionary<string, string> Icons = new()
        {
            { "barkarhud", "Wood" }, { "grjothud", "Stone" }, { "jarnhud", "Iron" }, { "vegljos", "Resin" },
            { "marbendill", "Bloodbag" }, { "fjadrhamr", "Feathers" }, { "dromi", "Chain" }, { "hljodfeti", "LeatherScraps" },
            { "hulinsfeldr", "Crystal" },
        };

        internal static void WorldStart()
        {
            Register();
            if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null)
            {
                return;
            }
            foreach (KeyValuePair<string, SpellEffect> entry in Made)
            {
                // The Contains check keeps a second world start from listing the same effect
                // twice.
                if (!ObjectDB.instance.m_StatusEffects.Contains(entry.Value))
                {
                    ObjectDB.instance.m_StatusEffects.Add(entry.Value);
                }
                // Icons is keyed by spell id, like Made, and an icon already set is kept.
                if (entry.Value.m_icon == null && Icons.TryGetValue(entry.Key, out string item))
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    // Any missing link in the chain, or an empty icon array, leaves the effect
                    // without an icon.
                    if (drop?.m_itemData?.m_shared?.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                    {
                        entry.Value.m_icon = drop.m_itemData.m_shared.m_icons[0];
                    }
                }
            }
        }

        // Given out anew each cast, and refreshed if one is already running.
        internal static SpellEffect Give(Character who, SpellInfo spell, float amount, float seconds)
        {
            if (who == null || spell == null)
            {
                return null;
            }
            SEMan sem = who.GetSEMan();
            if (sem == null)
            {
                return null;
            }
            // The cast yields null when nothing comes back or what comes back is not a
            // SpellEffect, and then null is returned untouched.
            SpellEffect effect = sem.AddStatusEffect(Hash(spell.id), true, 0, 0f, -1) as SpellEffect;
            if (effect != null)
            {
                effect.Amount = amount;
                effect.m_ttl = seconds;
                // Resetting after the new ttl is set makes the full given seconds count from this
                // cast, also for an effect already running.
                effect.ResetTime();
            }
            return effect;
        }

        internal static bool Has(Character who, string spell)
        {
            SEMan sem = who != null ? who.GetSEMan() : null;
            return sem != null && sem.HaveStatusEffect(Hash(spell));
        }

        internal static void Drop(Character who, string spell)
        {
            SEMan sem = who != null ? who.GetSEMan() : null;
            if (sem != null && sem.HaveStatusEffect(Hash(spell)))
            {
                sem.RemoveStatusEffect(Hash(spell), true);
            }
        }

        internal static float Left(Character who, string spell)
        {
            SEMan sem = who != null ? who.GetSEMan() : null;
            StatusEffect se = sem != null ? sem.GetStatusEffect(Hash(spell)) : null;
            // Returns 0 both when the spell is absent and when its time has run out.
            return se != null ? se.GetRemaningTime() : 0f;
        }

        // Marbendill keeps the breath clock full. Diving's field and gate are looked
        // for once, by name, here.
        private static FieldInfo _breath;
        private static PropertyInfo _diving;
        private static bool _looked;

        /// <summary>
        /// The search runs at most once per session; if it fails, the fields stay null and
        /// BreathReady stays false from then on.
        /// </summary>
        private static void Look()
        {
            if (_looked)
            {
                return;
            }
            _looked = true;
            try
            {
                Type diving = AccessTools.TypeByName("MidgardPlus.Content.Diving");
                if (diving == null)
                {
                    return;
                }
                _breath = AccessTools.Field(diving, "_breath");
                _diving = AccessTools.Property(diving, "Enabled");
                // Only a float field is kept, because Step writes a float into it.
                if (_breath == null || _breath.FieldType != typeof(float))
                {
                    _breath = null;
                }
            }
            catch (Exception e)
            {
                _breath = null;
                Plugin.Log.LogInfo("Spellcraft found no diving to breathe with: " + e.Message);
            }
        }

        internal static bool BreathReady
        {
            get
            {
                Look();
                if (_breath == null)
                {
                    return false;
                }
                // A missing Enabled property counts as always on; a failing read counts as off.
                try { return _diving == null || (bool)_diving.GetValue(null); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Each call sets the breath back to 1, so it stays full for as long as the effect lasts; a
        /// failed write is ignored.
        /// </summary>
        internal static void Step(float dt)
        {
            Player me = Player.m_localPlayer;
            if (me == null || !Has(me, "marbendill") || !BreathReady)
            {
                return;
            }
            try { _breath.SetValue(null, 1f); }
            catch (Exception) { }
        }

        // a bound, calmed or fleeing mob may not attack at all
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool Bound(Humanoid __instance, ref bool __result)
        {
            // SpellIllusion.Any is checked first so the per-kind lookups are skipped when nothing
            // is enchanted, and players are never stopped.
            if (!SpellIllusion.Any || __instance == null || __instance.IsPlayer() || (!SpellIllusion.HasKind(__instance, "bind") && !SpellIllusion.HasKind(__instance, "calm") && !SpellIllusion.HasKind(__instance, "flee")))
            {
                return true;
            }
            // Returning false skips the game's StartAttack, and __result false tells the caller no
            // attack began.
            __result = false;
            return false;
        }
    }
}
