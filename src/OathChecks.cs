using System;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>Where a cast's oaths are checked: the caster's standing and the clock — night, day, health, food, wards, a workbench, gear — against the words its band carries.</summary>
    internal static class OathChecks
    {
        /// <summary>The game's workbench station name.</summary>
        private const string Workbench = "\u0024piece_workbench";

        /// <summary>
        /// Whether the player was dead at the last tick, so a death is acted on only once and not
        /// on every frame it lasts.
        /// </summary>
        private static bool _wasDead;

        internal static OathFacts Facts(Player player, int slot)
        {
            OathFacts facts = new OathFacts();
            if (player == null) return facts;
            facts.Night = EnvMan.IsNight();
            facts.Day = EnvMan.IsDay();
            facts.Health = player.GetHealth();
            facts.MaxHealth = player.GetMaxHealth();
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // A shield held as the weapon counts as no weapon, so the skill is empty.
            facts.WeaponSkill = weapon != null && weapon.m_shared != null && weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ? weapon.m_shared.m_skillType.ToString() : "";
            List<Player.Food> foods = player.GetFoods();
            facts.Foods = foods != null ? foods.Count : 0;
            Vector3 at = player.transform.position;
            facts.InWard = PrivateArea.InsideFactionArea(at, Character.Faction.Players);
            facts.NearWorkbench = CraftingStation.FindClosestStationInRange(Workbench, at, OathRules.WorkbenchRange) != null;
            Inventory inventory = player.GetInventory();
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
                {
                    if (item == null || item.m_shared == null) continue;
                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) facts.Shield = true;
                    else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) facts.ChestArmour = true;
                }
            }
            // The day comes from the game clock, and 0 when the clock is not up yet.
            facts.UsedToday = OathRules.UsedToday(Lodge.State(player).dayUsed, slot, Day());
            return facts;
        }

        internal static int Day()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        /// <summary>The first of the band's words that did not hold, or empty at a clean cast.</summary>
        internal static string Unmet(Player player, PowerDef def, int slot)
        {
            if (player == null || def == null || def.oaths == null || def.oaths.Count == 0) return "";
            return OathRules.Unmet(def.oaths, def.arg, Facts(player, slot));
        }

        internal static string Words(string oath, PowerDef def)
        {
            // The weapon word carries the band's skill name in its text; words not in the list
            // share one generic text.
            if (oath == OathRules.Weapon) return TextApi.T("lodge_cast_oath_weapon", WeaponWords(def != null ? def.arg : ""));
            if (!OathRules.Known(oath)) return TextApi.T("lodge_cast_oath_unknown");
            return TextApi.T("lodge_cast_oath_" + oath);
        }

        /// <summary>The implement the band names, named the way its own skill is: a skill's name when the game knows it, the word the craft wrote otherwise.</summary>
        internal static string WeaponWords(string skill)
        {
            if (string.IsNullOrEmpty(skill)) return "";
            string key = "$skill_" + skill.Trim().ToLowerInvariant();
            string name = Localization.instance != null ? Localization.instance.Localize(key) : skill;
            // A localized text that starts with "[" is taken as a key the game does not know, so
            // the raw skill word is shown.
            return !string.IsNullOrEmpty(name) && !name.StartsWith("[", System.StringComparison.Ordinal) ? name : skill;
        }

        /// <summary>Marks what the cast cost after it lands: rooting for an anchored band, the saved day for a once-a-day band, the cast time for a doomed band.</summary>
        internal static void After(Player player, Live live)
        {
            List<string> oaths = live.Def.oaths;
            if (oaths == null || oaths.Count == 0) return;
            if (OathRules.Has(oaths, OathRules.Rooted)) Statuses.Grant(player, 2, 1f, OathRules.RootedSeconds);
            if (OathRules.Has(oaths, OathRules.Once))
            {
                OathRules.MarkUsed(Lodge.State(player).dayUsed, live.Slot, Day());
                Lodge.SaveState(player);
            }
            // The cast time is kept per slot so that a death within the doom window can be traced
            // back to it.
            if (OathRules.Has(oaths, OathRules.Doom)) DoomAt[live.Slot] = Time.time;
        }

        /// <summary>Where the doomed death is noticed: one transition into dead.</summary>
        internal static void Tick(Player player)
        {
            if (player == null) { _wasDead = false; return; }
            bool dead = player.IsDead();
            if (dead && !_wasDead) Died(player);
            _wasDead = dead;
        }

        private static void Died(Player player)
        {
            bool taken = false;
            for (int i = 0; i < DoomAt.Length; i++)
            {
                // Every slot is cleared on death, whether or not its doom fell, so one cast can
                // never take levels twice.
                if (OathRules.DoomFalls(DoomAt[i], Time.time)) taken = true;
                DoomAt[i] = 0f;
            }
            if (!taken) return;
            if (Lodge.LoseMeginLevels(OathRules.DoomLevels) > 0)
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_cast_doom"));
        }

        /// <summary>Clears the doomed casts and the death watch.</summary>
        internal static void Forget()
        {
            for (int i = 0; i < DoomAt.Length; i++) DoomAt[i] = 0f;
            _wasDead = false;
        }

        /// <summary>
        /// One cast time per slot, four slots; 0 means no doomed cast is waiting.
        /// </summary>
        private static readonly float[] DoomAt = new float[4];
    }

    /// <summary>Everything a band's words are read against, gathered once per cast.</summary>
    public sealed class OathFacts
    {
        public bool Night;
        public bool Day;
        public float Health;
        public float MaxHealth;
        public string WeaponSkill = "";
        public int Foods;
        public bool InWard;
        public bool NearWorkbench;
        public bool Shield;
        public bool ChestArmour;
        public bool UsedToday;
    }
}
