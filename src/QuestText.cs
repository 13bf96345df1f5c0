/*
 * Builds the quest strings players see by composing localization keys for TextApi.T from codes in
 * loaded quest data, then filling them with resolved names of creatures, items, lands and rivals.
 * Durations go through Clock, and failure text splits a pipe-joined fail record. Task and job
 * lines first resolve each step through QuestRules.Resolve and then phrase it by task kind.
 * Greeting lines are filtered by rank, story and calling. A line tagged with the latest deed shows
 * only while Fresh allows it; otherwise the greeting is a hashed pick from the untagged pool that
 * stays stable through a game day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal static class QuestText
    {
        // Quest language for players.
        // Texts, names, items, monsters and land come from loaded data.
        private const float GreetHold = 180f;

        // ===== Plain Text =====
        // Converts internal reason codes to simple player words.
        internal static string Clock(double seconds)
        {
            // Rounds up to whole seconds and clamps negatives to zero. For example, 3725 gives
            // hours 1 and minutes 2 with seconds dropped, while 125 gives minutes 2 and seconds
            // "05".
            int s = Mathf.Max(0, Mathf.CeilToInt((float)seconds));
            return s >= 3600
                ? TextApi.T("lodgeq_time_hours", s / 3600, s % 3600 / 60)
                : TextApi.T("lodgeq_time_minutes", s / 60, (s % 60).ToString("00"));
        }

        internal static string Reason(string code)
        {
            // A null or empty code falls back to the "stale" reason key.
            return TextApi.T("lodgeq_reason_" + (string.IsNullOrEmpty(code) ? "stale" : code));
        }

        internal static string Reason(string code, string extra)
        {
            double wait;
            // Only the "wait" code uses extra, and only when extra parses as a positive
            // invariant-culture number. For example, "90.5" becomes 91 seconds and reads as 1:31;
            // any other input falls through to the plain reason.
            if (code == "wait" && double.TryParse(extra, NumberStyles.Float, CultureInfo.InvariantCulture, out wait) && wait > 0)
                return TextApi.T("lodgeq_reason_wait_left", Clock(wait));
            return Reason(code);
        }

        internal static bool FailParts(string lastFail, out string key, out string job, out string why)
        {
            // Expects key|job|why. Null becomes one empty part, and any count other than three,
            // including a field that itself holds a pipe, leaves all outputs empty and returns
            // false.
            string[] parts = (lastFail ?? "").Split('|');
            key = parts.Length == 3 ? parts[0] : "";
            job = parts.Length == 3 ? parts[1] : "";
            why = parts.Length == 3 ? parts[2] : "";
            return parts.Length == 3;
        }

        internal static string FailText(string lastFail)
        {
            string job;
            string why;
            if (!FailParts(lastFail, out _, out job, out why)) return Reason("failed");
            JobInfo info = QuestBook.Job(job);
            // Vow failures are caught before the switch, and their inner key is the why code
            // itself.
            if (why.StartsWith("vow_", StringComparison.Ordinal))
                return TextApi.T("lodgeq_vow_failed", TextApi.T("lodgeq_" + why));
            switch (why)
            {
                case "fell":
                    return TextApi.T("lodgeq_fail_fell");
                case "token_lost":
                case "duel_left":
                case "duel_lost":
                    return TextApi.T("lodgeq_" + why);
                case "escort_lost":
                    // Names the first escort or defend step that has a rival; an unknown job or no
                    // such step fills the key with an empty string.
                    TaskSpec watched = info != null ? info.steps.Find(s => s.rival.Length > 0 && (s.kind == "escort" || s.kind == "defend")) : null;
                    return TextApi.T("lodgeq_escort_lost", watched != null ? Rival(watched.rival) : "");
                case "late":
                    // With a time limit, the message shows that limit through Clock; otherwise it
                    // uses the generic "late" reason.
                    return info != null && info.limit > 0 ? TextApi.T("lodgeq_why_late", Clock(info.limit)) : Reason("late");
                case "judged":
                    return TextApi.T("lodgeq_why_judged");
                case "abandon":
                    return TextApi.T("lodgeq_why_abandon");
                default:
                    return Reason("failed");
            }
        }

        // ===== Names And Lands =====
        // Uses prefab names and item names when the game data is ready.
        internal static string Creature(string prefabName)
        {
            // Falls back to the raw prefab name if the scene, the prefab, its Character or
            // Localization is missing.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            Character c = prefab != null ? prefab.GetComponent<Character>() : null;
            return c == null || Localization.instance == null ? prefabName : Localization.instance.Localize(c.m_name);
        }

        internal static string Creatures(List<string> prefabs)
        {
            List<string> names = new List<string>();
            foreach (string p in prefabs)
            {
                string name = Creature(p);
                // Deduplicates by localized name, so two prefabs with the same display name count
                // once, and keeps at most five names.
                if (!names.Contains(name) && names.Count < 5) names.Add(name);
            }
            return string.Join(", ", names.ToArray());
        }

        internal static string Item(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop == null || Localization.instance == null ? prefabName : Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        internal static string ItemToken(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Returns the unlocalized name token, or an empty string when the item is unknown,
            // where Item would fall back to the prefab name.
            return drop == null ? "" : drop.m_itemData.m_shared.m_name;
        }

        internal static string Land(int tier)
        {
            // The key uses the tier stored on the QuestBook land record rather than the argument
            // itself.
            return TextApi.T("lodgeq_land_" + QuestBook.Land(tier).tier);
        }

        internal static string Rival(string id)
        {
            return TextApi.T("lodgeq_rival_" + id);
        }

        internal static string Calling(string id)
        {
            return string.IsNullOrEmpty(id) ? "" : TextApi.T("lodgeq_idn_" + id);
        }

        // ===== Titles =====
        // Tiers in a path show as stars.
        internal static string Stars(int stars)
        {
            // Caps at three stars, so 5 gives "***", and zero or negative gives an empty string.
            return stars > 0 ? new string('*', Mathf.Clamp(stars, 0, 3)) : "";
        }

        internal static string Title(string calling, int stars)
        {
            if (string.IsNullOrEmpty(calling)) return "";
            string mark = Stars(stars);
            return mark.Length > 0 ? Calling(calling) + " " + mark : Calling(calling);
        }

        internal static string JobTitle(JobInfo info, int tier, int seed)
        {
            if (info == null) return "";
            // Way-list jobs take a fixed title keyed by id with dots turned into underscores, with
            // no subject or land.
            if (info.list == "way") return TextApi.T("lodgeq_way_" + info.id.Replace('.', '_'));
            // The first step is resolved with megin 0, so the title does not depend on the megin
            // used for the job lines.
            QuestTask first = QuestRules.Resolve(info, 0, tier, 0, seed);
            return TextApi.T("lodgeq_job_" + info.id, Subject(first), Land(tier));
        }

        // ===== Tasks =====
        internal static string Subject(QuestTask task)
        {
            if (task == null) return "";
            switch (task.Kind)
            {
                case "mark":
                    // A named mark uses its own name key; otherwise the mark shows its target
                    // creature.
                    return task.Spec.name.Length > 0 ? TextApi.T("lodgeq_name_" + task.Spec.name) : Creature(task.Target);
                case "kill":
                case "boss":
                    return Creatures(task.Targets);
                case "bring":
                    return Item(task.Item);
                case "duel":
                case "meet":
                case "token":
                case "escort":
                    return Rival(task.Spec.rival);
                default:
                    // Any other kind, such as travel, shows only the land.
                    return Land(task.Tier);
            }
        }

        internal static string TaskLine(QuestTask task)
        {
            if (task == null) return "";
            // Timed tasks show Need as a duration, and all other tasks show it as a count.
            string count = task.Timed ? Clock(task.Need) : task.Need.ToString();
            // Riddle, return and trigger lines return early, so they never get the star or night
            // suffixes.
            if (task.Kind == "bring" && task.Spec.name.Length > 0)
                return TextApi.T("lodgeq_riddle_" + task.Spec.name);
            if (task.Kind == "travel" && task.Spec.atLodge)
                return TextApi.T("lodgeq_task_return");
            if (task.Kind == "trigger")
                return TextApi.T("lodgeq_task_trigger", count, TextApi.T("lodgeq_word_" + task.Spec.word));
            string line = TextApi.T("lodgeq_task_" + task.Kind, count, Subject(task), Land(task.Tier));
            // The stars suffix applies only to kill tasks, while the night suffix can follow any
            // kind that reaches this point.
            if (task.Kind == "kill" && task.Spec.stars > 0) line += " " + TextApi.T("lodgeq_task_stars", task.Spec.stars);
            if (task.Spec.night) line += " " + TextApi.T("lodgeq_task_night");
            return line;
        }

        internal static string JobLines(JobInfo info, int tier, int megin, int seed)
        {
            StringBuilder sb = new StringBuilder();
            // Steps are numbered only when there is more than one, and every line, including the
            // last, ends with a newline.
            for (int i = 0; i < info.steps.Count; i++)
            {
                if (info.steps.Count > 1) sb.Append(i + 1).Append(". ");
                sb.Append(TaskLine(QuestRules.Resolve(info, i, tier, megin, seed))).Append('\n');
            }
            return sb.ToString();
        }

        // ===== Side Words =====
        internal static string Vows(List<string> vows)
        {
            List<string> parts = new List<string>();
            foreach (string v in vows) parts.Add(TextApi.T("lodgeq_vow_" + v));
            return string.Join(", ", parts.ToArray());
        }

        internal static string Pay(Payout pay)
        {
            List<string> parts = new List<string>();
            if (pay.coins > 0) parts.Add(TextApi.T("lodgeq_pay_coins", pay.coins));
            if (pay.standing > 0) parts.Add(TextApi.T("lodgeq_pay_standing", pay.standing));
            // Megin is shown as a whole percent, so 0.25 appears as 25.
            if (pay.megin > 0f) parts.Add(TextApi.T("lodgeq_pay_megin", Mathf.RoundToInt(pay.megin * 100f)));
            if (!string.IsNullOrEmpty(pay.item) && pay.count > 0) parts.Add(TextApi.T("lodgeq_pay_item", pay.count, Item(pay.item)));
            return string.Join(", ", parts.ToArray());
        }

        internal static string Chain(string id)
        {
            return TextApi.T("lodgeq_chain_" + id);
        }

        internal static string Elder(string id)
        {
            return TextApi.T("lodgeq_elder_" + id);
        }

        // Greets once for each change in finished jobs and recent deeds.
        private static string _greeted = "";
        private static float _greetedAt = -1000f;

        private static bool Fresh(Player player, QuestView view)
        {
            // The greeting state is the finished-job count plus the recent deeds, so any change in
            // either counts as new.
            string seen = view.done + "|" + string.Join(";", view.recent.ToArray());
            // Within GreetHold, which is 180 seconds, of greeting this same state, Fresh keeps
            // answering true, so repeated calls keep showing the tagged line.
            if (seen == _greeted && Time.time - _greetedAt < GreetHold) return true;
            // Stores the state per player, so a state already greeted in an earlier session
            // returns false. A new state is saved, which makes Fresh a call with side effects.
            if (PlayerDataApi.Get(player, "MPL_Greeted") == seen) return false;
            PlayerDataApi.Set(player, "MPL_Greeted", seen);
            _greeted = seen;
            _greetedAt = Time.time;
            return true;
        }

        internal static string Line(Player player)
        {
            QuestView view = QuestNet.View;
            int rank = (int)(Lodge.RankOf(player));
            List<LineInfo> tagged = new List<LineInfo>();
            List<LineInfo> pool = new List<LineInfo>();
            // The most recent deed is at index 0, and only that deed can match a tagged line.
            string last = view.recent.Count > 0 ? view.recent[0] : "";
            foreach (LineInfo line in QuestBook.Lines)
            {
                if (rank < line.rankMin || rank > line.rankMax) continue;
                // A negative story value means the line has no story requirement.
                if (line.story >= 0 && view.story < line.story) continue;
                if (line.calling.Length > 0 && line.calling != view.calling) continue;
                if (line.tag.Length > 0)
                {
                    // A tagged line is eligible only when its tag matches the latest deed; it
                    // never joins the general pool.
                    if (line.tag == last) tagged.Add(line);
                    continue;
                }
                pool.Add(line);
            }
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // Fresh is reached, and its player data written, only when at least one tagged line
            // matched.
            if (tagged.Count > 0 && Fresh(player, view))
                return TextApi.T(tagged[day % tagged.Count].key, player.GetPlayerName());
            if (pool.Count == 0) return "";
            // Hashing player id, day and finished count keeps the same pool line until the day or
            // the count changes. The uint cast keeps the modulus non-negative.
            uint mix = QuestRules.Hash(player.GetPlayerID() + "|" + day + "|" + view.done);
            return TextApi.T(pool[(int)(mix % (uint)pool.Count)].key, player.GetPlayerName());
        }
    }
}
