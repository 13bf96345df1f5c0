/*
 * Runs the local player's side of several Megin powers: Nid curses that end in a stun or a delayed
 * fire burn, credit for outgoing power hits, key-clash hints for the tooltip, the effect prefab
 * each shape borrows, and the facts that oaths are checked against. Nid keeps its curses in one
 * static list. Step ages them, and Struck, fed by a Harmony prefix on Character.RPC_Damage with
 * whoever hit the local player, breaks them. HitWatch remembers which Live is striking, set by
 * Enter/Leave around a strike or by Flying, and its prefix on Character.Damage reads that to
 * block, bind, count, pay owed Megin and leech health. KeyCheck caches clash results for four
 * slots, Looks picks, shows and sends effects, and OathChecks fills OathFacts and watches for the
 * player's death to apply doom. Each holder of static state has a Forget that clears it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Holds the local caster's Nid curses and decides how each ends. Expiry, a dead target or a
    /// lost player just drops the mark. Fleeing past the starting gap burns the target, and the
    /// cursed creature striking the caster fetters and staggers it. The last two apply only for
    /// shapes that FormRules.Watches reports as watching "flee" or "hand".
    /// </summary>
    internal static class Nid
    {
        /// <summary>
        /// Cap on curses standing at once; casting a fourth on a new target pushes out the oldest.
        /// </summary>
        private const int MostCurses = 3;
        /// <summary>
        /// Read by the damage patch so it can skip all work while no curse is up.
        /// </summary>
        internal static int Count { get { return Curses.Count; } }

        /// <summary>
        /// Checks whether a Nid can be cast and returns the text key explaining why not, or no key
        /// when the cast can go ahead. As a side effect it picks and stores the target on the Live,
        /// which Run relies on.
        /// </summary>
        internal static string Ready(Player player, Live live)
        {
            // The search reach never drops below 5 units, so a built range of 3 still aims 5 units
            // out.
            float range = Mathf.Max(5f, live.Built.Range);
            // A previous target is kept across calls while it lives and is not a player; otherwise
            // a fresh one is aimed for.
            if (live.Target == null || live.Target.IsDead() || live.Target.IsPlayer())
            {
                live.Target = Blows.Aimed(player, range, false);
            }
            // Checked again after re-aiming, because the aim may find nothing, a player or a tamed
            // creature.
            if (live.Target == null || live.Target.IsPlayer() || live.Target.IsTamed())
            {
                return "lodge_cast_no_target";
            }
            if (live.Target.IsBoss())
            {
                return "lodge_cast_boss";
            }
            return "";
        }

        /// <summary>
        /// Places the curse on the target chosen by Ready and returns false if there is none. It
        /// builds a Curse from the built power, adds a rune mark, plays and sends the look, and
        /// tells the caster.
        /// </summary>
        internal static bool Run(Player player, Live live)
        {
            Character target = live.Target;
            if (target == null)
            {
                return false;
            }

            // One curse per creature: recasting on the same target drops its earlier entry before
            // the new one is added.
            Curses.RemoveAll(delegate(Curse c) { return c.Target == target; });
            // The list is oldest first because Add appends, so index 0 is evicted. With three up
            // and a fresh target, the first is ended and removed, leaving two, and the new one
            // makes three.
            while (Curses.Count >= MostCurses)
            {
                End(Curses[0]);
                Curses.RemoveAt(0);
            }

            float strength = Forms.Strength(live);
            Color tone = Forms.Tone(live);
            // Duration is built time scaled by strength, with a floor of 2 seconds. Time 4 at
            // strength 1.5 gives 6 seconds, and time 1 at strength 1 is raised to 2.
            float lives = Mathf.Max(2f, live.Built.Time * strength);
            // StartGap is taken at casting, so fleeing is later judged against how far apart the
            // two stood at that moment.
            Curse made = new Curse
            {
                Target = target,
                Shape = live.Shape.id,
                StartGap = Vector3.Distance(player.transform.position, target.transform.position),
                Until = Time.time + lives,
                Burn = FormRules.BurnEach(live.Built.Damage),
                Stun = FormRules.StunSeconds(live.Built.Amount),
                Tone = tone,
                Live = live,
            };
            // The mark may come back without a RuneMark; the curse still runs, and only its visual
            // is skipped.
            GameObject mark = FormLooks.Mark(target, tone, lives);
            made.Mark = mark != null ? mark.GetComponent<RuneMark>() : null;
            Curses.Add(made);

            // The cast itself counts as one strike for this Live.
            live.Struck++;
            FormLooks.Play("rune", target.GetCenterPoint(), Vector3.up, live.Size, tone);
            // The same rune look is played here and sent to others, carrying the owner as an int.
            FormNet.SendLook("rune", target.GetCenterPoint(), Vector3.up, live.Size, (int)live.Own);
            Forms.Tell(player, "lodge_fa_" + live.Shape.id);
            return true;
        }

        /// <summary>
        /// Ages every curse against the current time and the local player. Curses that end quietly
        /// are removed with their mark ended, and flight breaks go through Broken.
        /// </summary>
        internal static void Step(Player player)
        {
            if (Curses.Count == 0)
            {
                return;
            }

            // Walks backwards so that RemoveAt does not shift the entries still to be visited.
            for (int i = Curses.Count - 1; i >= 0; i--)
            {
                Curse mark = Curses[i];
                // A null player ends every curse on this pass.
                if (player == null || mark.Target == null || mark.Target.IsDead() || (Time.time >= mark.Until))
                {
                    End(mark);
                    Curses.RemoveAt(i);
                    continue;
                }

                if (FormRules.Watches(mark.Shape, "flee"))
                {
                    float gap = Vector3.Distance(player.transform.position, mark.Target.transform.position);
                    // FormRules.Fled compares the starting gap with the current one. The entry is
                    // removed before Broken runs so the burn that follows is not seen as a live
                    // curse.
                    if (FormRules.Fled(mark.StartGap, gap))
                    {
                        Curses.RemoveAt(i);
                        Broken(player, mark, "flee");
                    }
                }
            }
        }

        /// <summary>
        /// Called with whoever damaged the local player. It breaks each curse on that attacker
        /// whose shape watches "hand".
        /// </summary>
        internal static void Struck(Character attacker)
        {
            // Works only for the local player and does nothing when there is no attacker or no
            // curse.
            Player player = Player.m_localPlayer;
            if (player == null || attacker == null || Curses.Count == 0)
            {
                return;
            }
            for (int i = Curses.Count - 1; i >= 0; i--)
            {
                Curse mark = Curses[i];
                if (mark.Target == attacker && FormRules.Watches(mark.Shape, "hand"))
                {
                    Curses.RemoveAt(i);
                    Broken(player, mark, "hand");
                }
            }
        }

        /// <summary>
        /// Ends a curse that was broken rather than one that ran out. The mark flashes and ends,
        /// and a bite look is played and sent. The caster is told, and then either a fetter and
        /// stagger are applied for "hand" or a burn is started for any other condition.
        /// </summary>
        private static void Broken(Player player, Curse mark, string condition)
        {
            Character target = mark.Target;
            if (mark.Mark != null)
            {
                mark.Mark.Flash();
                mark.Mark.End();
            }
            // Sent at size 1 with the owner of the Live that drew the curse, not with the local
            // player's affinity.
            FormNet.SendLook("bite", target.GetCenterPoint(), Vector3.up, 1f, (int)mark.Live.Own);
            FormLooks.Play("bite", target.GetCenterPoint(), Vector3.up, 1f, mark.Tone);
            Forms.Tell(player, "lodge_fa_nid_broken");

            if (condition == "hand")
            {
                // The fetter lasts mark.Stun seconds, the value FormRules.StunSeconds gave from
                // the built amount.
                Statuses.Hold(target, Statuses.Fettered, 1.0f, mark.Stun);
                Vector3 away = target.transform.position - player.transform.position;
                // Pushes directly away from the caster. When the two stand within 0.1 units (a
                // squared distance of 0.01), the caster's facing is used instead of a near-zero
                // vector.
                target.Stagger(away.sqrMagnitude > 0.01f ? away.normalized : player.transform.forward);
                return;
            }

            // The mark ran out or it drew too far. The wound lands
            // afterwards, spread over a few beats so it is felt.
            MidgardApi.Run(Burn(player, mark));
        }

        /// <summary>
        /// Deals four fire strikes of mark.Burn one second apart, the first at once, so a Burn of 5
        /// lands 20 over about three seconds. It stops early if the local player changes or goes
        /// away, or if the target dies.
        /// </summary>
        private static System.Collections.IEnumerator Burn(Player player, Curse mark)
        {
            // One WaitForSeconds is reused across all beats.
            WaitForSeconds beat = new WaitForSeconds(1f);
            for (int i = 0; i < 4; i++)
            {
                Character target = mark.Target;
                if (player == null || player != Player.m_localPlayer || target == null || target.IsDead())
                {
                    yield break;
                }

                // The strike still has to count as one of this Nid's.
                Live owner = HitWatch.Enter(mark.Live);
                // Enter and Leave bracket the strike so HitWatch.Outgoing credits it to the
                // curse's Live. The finally restores the previous Live even if Strike throws.
                try
                {
                    Blows.Strike(player, target, mark.Burn, HitData.DamageType.Fire, 0f, 1f, target.transform.position - player.transform.position, false);
                }
                finally
                {
                    HitWatch.Leave(owner);
                }
                // The first beat plays no look of its own, because Broken has just played a bite
                // at the same spot.
                if (i > 0)
                {
                    FormLooks.Play("bite", target.GetCenterPoint(), Vector3.up, 0.7f, mark.Tone);
                }
                yield return beat;
            }
        }

        /// <summary>
        /// Ends only the visual; removing the entry from the list is left to the caller.
        /// </summary>
        private static void End(Curse mark)
        {
            if (mark.Mark != null)
            {
                mark.Mark.End();
            }
        }

        /// <summary>
        /// Ends every mark and empties the list, for when all Nid state has to be dropped at once.
        /// </summary>
        internal static void Forget()
        {
            for (int i = 0; i < Curses.Count; i++)
            {
                End(Curses[i]);
            }
            Curses.Clear();
        }

        /// <summary>
        /// Oldest first; eviction in Run and iteration order in Step depend on that.
        /// </summary>
        private static readonly List<Curse> Curses = new List<Curse>();

        /// <summary>
        /// One standing curse. Shape is the shape id used for FormRules.Watches, Burn and Stun come
        /// from the built power, and Live is the cast that owns it.
        /// </summary>
        private sealed class Curse
        {
            internal Character Target; internal string Shape = ""; internal float StartGap;
            internal float Until; internal float Burn; internal float Stun;
            internal Color Tone; internal RuneMark Mark;
            internal Live Live;   // who drew this one, kept so the bite is counted against them
        }
    }

    /// <summary>
    /// Feeds damage taken by the local player into Nid so that curses watching "hand" can break.
    /// </summary>
    [HarmonyPatch]
    internal static class FormNidPatch
    {
        /// <summary>
        /// Runs before Character.RPC_Damage on every character and returns nothing, so the game's
        /// damage always goes ahead.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Felt(Character __instance, HitData hit)
        {
            // Works only while a curse is up and only when the damage lands on the local player.
            if (Nid.Count == 0 || __instance == null || __instance != Player.m_localPlayer || hit == null)
            {
                return;
            }
            // Errors are caught and passed to Forms.Warn so that a failure here cannot stop the
            // damage RPC.
            try
            {
                Nid.Struck(hit.GetAttacker());
            }
            catch (Exception ex)
            {
                Forms.Warn("nid", ex);
            }
        }
    }

    /// <summary>
    /// Tracks which Live a landing power hit belongs to and, through a prefix on Character.Damage,
    /// applies that power's rules to the local player's tagged hits. These rules cover blocking,
    /// PvP, single-target binding, strike counts, owed Megin and leech.
    /// </summary>
    [HarmonyPatch]
    internal static class HitWatch
    {
        // Who is on the hit that is about to land. Yourself is never among
        // these, so when this cannot say, a strike is read as your own. That
        // keeps a striker this cannot place on the side that keeps working.
        private static Live _now;
        /// <summary>
        /// The Live set by Flying, consulted only when nothing is set through Enter and only until
        /// _flyingUntil.
        /// </summary>
        private static Live _flying;
        private static float _flyingUntil;
        /// <summary>
        /// Set while Riders.WeaponHit runs, so that if it leads back into Character.Damage the
        /// nested call does not run it again.
        /// </summary>
        private static bool _riding;

        /// <summary>
        /// The Live set through Enter, without the fallback to a flight that Of adds.
        /// </summary>
        internal static Live Current { get { return _now; } }

        /// <summary>
        /// Returns the Live it replaces so the caller can pass it back to Leave. Nested strikes
        /// restore in order: Enter(a) then Enter(b), then Leave gives back a, then Leave gives back
        /// whatever stood before a.
        /// </summary>
        internal static Live Enter(Live live)
        {
            Live was = _now;
            _now = live;
            return was;
        }

        internal static void Leave(Live was)
        {
            _now = was;
        }

        // A cast that takes time is still being cast when it lands, on the
        // far side of its own trip. Naming the one it is hitting with holds
        // the reading of it until the trip is over, so the beat that pushed
        // it is not read as the wearer's swing.
        internal static void Flying(Live live, float seconds)
        {
            // The hold lasts at least half a second, so Flying(x, 0.2) still covers 0.5 seconds.
            _flying = live;
            _flyingUntil = Time.time + Mathf.Max(0.5f, seconds);
        }

        // How long a charge is owed when its mark goes down again. Longer
        // than the mark, because the blow comes back from somewhere: the
        // shove's own trip is part of it, and the blow does not land the
        // instant the swing ends.
        internal static float OwedSeconds(Live live)
        {
            Built built = live.Built;
            // The trip time is range over speed, and counts only when speed is above 1. Range 20
            // at speed 10 gives 2, and with time 3 the total is 2 + 3 + 2 = 7 seconds.
            float beat = built.Speed > 1f ? built.Range / built.Speed : 0f;
            // Nothing is owed for less than 6 seconds; time 1 with no trip gives 3, which is
            // raised to 6.
            return Mathf.Max(6f, beat + built.Time + 2f);
        }

        /// <summary>
        /// Prefers the Live set through Enter and falls back to the flying one while its hold
        /// lasts. When it returns null, Outgoing treats the strike as the wearer's own.
        /// </summary>
        private static Live Of()
        {
            if (_now != null)
            {
                return _now;
            }
            // Only while the flight is still going; after that it is not known.
            return _flying != null && Time.time < _flyingUntil ? _flying : null;
        }

        // What a caster's die-back hush is stuck to. Null once it has gone
        // or none is up.
        internal static Character BoundTo(int slot)
        {
            // A slot outside the four bonds has nothing bound.
            if (slot < 0 || slot >= Bonds.Length)
            {
                return null;
            }
            Bond bond = Bonds[slot];
            if (bond == null)
            {
                return null;
            }
            // OathRules.SingleHolds decides from the foe being alive and the bond's end time. A
            // bond that no longer holds is cleared here, which frees the slot for the next foe
            // touched.
            bool foeAlive = bond.Foe != null && !bond.Foe.IsDead();
            if (!OathRules.SingleHolds(true, foeAlive, Time.time, bond.Until))
            {
                Bonds[slot] = null;
                return null;
            }
            return bond.Foe;
        }

        /// <summary>
        /// Clears every bond together with the current, flying and re-entry state.
        /// </summary>
        internal static void Forget()
        {
            for (int i = 0; i < Bonds.Length; i++)
            {
                Bonds[i] = null;
            }
            _now = null;
            _flying = null;
            _riding = false;
        }

        /// <summary>
        /// Runs at high priority before Character.Damage on any character. Returning false skips
        /// the game's damage entirely, and returning true lets it land.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static bool Outgoing(Character __instance, HitData hit)
        {
            // With the Lodge off, or nothing to read, damage is left alone.
            if (hit == null || __instance == null || !Lodge.On)
            {
                return true;
            }
            Player player = Player.m_localPlayer;
            // Only hits whose attacker id is the local player are handled; all others pass through
            // untouched.
            if (player == null || hit.m_attacker.IsNone() || hit.m_attacker != player.GetZDOID())
            {
                return true;
            }
            // Not a hit of any Megin power. Weapons arrive the same way.
            if (!Blows.Tagged(hit))
            {
                // Weapon hits on others are handed to Riders.WeaponHit once, with _riding guarding
                // against re-entry, and then land as normal.
                if (!_riding && __instance != player)
                {
                    _riding = true;
                    try { Riders.WeaponHit(player, __instance, hit); }
                    finally { _riding = false; }
                }
                return true;
            }
            // Tagged power hits never land on the caster or on tamed creatures.
            if (__instance == player || __instance.IsTamed())
            {
                return false;
            }

            // A known Live decides PvP for itself. An unknown one follows the guarded PvP module,
            // the harm setting and the player's own PvP toggle.
            Live now = Of();
            bool pvp = now != null
                ? now.HitPlayers
                : PvpModule.Guarded && PvpSettings.Harm && player.IsPVPEnabled();
            if (!PowerApi.CanHit(player, __instance, pvp))
            {
                return false;
            }

            // A power hit whose Live cannot be placed lands without any of the per-power rules
            // below.
            if (now == null)
            {
                return true;
            }
            // A die-back hush holds onto the first it touches and passes
            // through anyone else, so it cannot be parked against two enemies.
            if (now.Single)
            {
                // Once bound, every other creature is refused while the bond holds. The first
                // creature touched with no bond up becomes the bound foe for 60 seconds, and the
                // caster is told its name.
                Character bound = BoundTo(now.Slot);
                if (bound != null && bound != __instance)
                {
                    return false;
                }
                if (bound == null)
                {
                    Bonds[now.Slot] = new Bond { Foe = __instance, Until = Time.time + 60f };
                    Caster.Say(player, TextApi.T("lodge_cast_bound", __instance.GetHoverName()));
                }
            }
            // Struck counts every landed hit of this Live, and the impact effect plays only on the
            // first one.
            now.Struck++;
            if (now.Struck == 1)
            {
                CastFx.Impact(player, now, __instance.GetCenterPoint());
            }
            Combos.Struck(now);

            // A charge that was minted while this mark was up is paid as
            // this blow lands, once and only once. The pull that waited
            // under a hush arrives on the back of the hit that broke it.
            if (now.Owed > 0f && Time.time < now.OwedUntil)
            {
                Lodge.RaiseMegin(now.Owed, false);
            }
            // Cleared whether it was paid or had expired, so a later hit of the same Live cannot
            // pay it again.
            now.Owed = 0f;

            // Drained back into the caster. On players it scales with the
            // same PvP share as everything else it can do to one.
            if (now.Built.Leech > 0f)
            {
                // Heals by a share of the hit's total damage: 40 damage at a leech of 0.1 drains
                // 4.
                float drained = hit.GetTotalDamage() * now.Built.Leech;
                if (__instance.IsPlayer())
                {
                    // Against players the drain is scaled by PvpMaths.Share of the PvP scale
                    // setting, which is given 10 and 200.
                    drained *= PvpMaths.Share(PvpSettings.Scale, 10f, 200f);
                }
                // Amounts under half a point are dropped rather than healed.
                if (drained >= 0.5f)
                {
                    player.Heal(drained, true);
                }
            }
            return true;
        }

        /// <summary>
        /// Indexed by Live.Slot; BoundTo reads and clears these, and Outgoing sets them.
        /// </summary>
        private static readonly Bond[] Bonds = new Bond[4];

        private sealed class Bond
        {
            internal Character Foe;
            internal float Until;
        }
    }

    // What the wearer's own binds are, for the tooltip.
    //
    // Binds are compared by key-set rather than by string: "Ctrl + D"
    // and "D + LeftControl" are the same bind and must be seen as one.
    internal static class KeyCheck
    {
        internal const string None = "";
        internal const string Hotbar = "hotbar";
        internal const string Mouse = "mouse";
        internal const string Other = "other"; // a different MidgardPlus key already holds it
        /// <summary>
        /// Seconds between rescans of all four key slots; calls in between return the cached
        /// result.
        /// </summary>
        private const float Every = 5f;

        // Shown the way the file is read back in, not as Unity names it.
        internal static string Name(KeyboardShortcut shortcut)
        {
            // A shortcut with no main key gets no name.
            if (shortcut.MainKey == KeyCode.None)
            {
                return "";
            }
            List<string> parts = new List<string>();
            // Modifiers come first and the main key last, so Ctrl with D reads "LControl + D".
            foreach (KeyCode mod in shortcut.Modifiers)
            {
                parts.Add(Plain(mod));
            }
            parts.Add(Plain(shortcut.MainKey));
            return string.Join(" + ", parts.ToArray());
        }

        /// <summary>
        /// Shortens Unity key names: "Alpha1" becomes "1", "LeftControl" becomes "LControl" and
        /// "RightShift" becomes "RShift". A bare "Left" or "Right" is kept as it is.
        /// </summary>
        private static string Plain(KeyCode key)
        {
            string text = key.ToString();
            if (text.StartsWith("Alpha", StringComparison.Ordinal) && text.Length == 6)
            {
                return text.Substring(5);
            }
            if (text.StartsWith("Left", StringComparison.Ordinal) && text.Length > 4)
            {
                return "L" + text.Substring(4);
            }
            if (text.StartsWith("Right", StringComparison.Ordinal) && text.Length > 5)
            {
                return "R" + text.Substring(5);
            }
            return text;
        }

        /// <summary>
        /// Returns the clash kind for a power key slot: hotbar, mouse, another setting, or nothing
        /// to show.
        /// </summary>
        internal static string Clash(int slot)
        {
            if (slot < 0 || slot >= Found.Length)
            {
                return "";
            }
            float now = Time.unscaledTime;
            // Rescans when more than 5 seconds have passed or when the clock reads earlier than
            // the last scan. Because _at starts at -100, the first call always scans.
            if (now - _at > Every || now < _at)
            {
                _at = now;
                for (int i = 0; i < Found.Length; i++)
                {
                    Found[i] = Look(i);
                }
            }
            // A slot that has not been filled reads as no clash.
            return Found[slot] ?? "";
        }

        /// <summary>
        /// Works out one slot's clash, checking game keys first and other settings after.
        /// </summary>
        private static string Look(int slot)
        {
            ConfigEntry<KeyboardShortcut> entry = CastSettings.Keys[slot];
            if (entry == null || entry.Value.MainKey == KeyCode.None)
            {
                return "";
            }
            KeyboardShortcut key = entry.Value;
            List<KeyCode> mods = new List<KeyCode>(key.Modifiers);
            // Number keys 1 to 8 without modifiers are reported as hotbar clashes; 9 and 0 are
            // not.
            if (mods.Count == 0 && key.MainKey >= KeyCode.Alpha1 && key.MainKey <= KeyCode.Alpha8)
            {
                return Hotbar;
            }
            if (mods.Count == 0)
            {
                // The three main mouse buttons without modifiers are reported as mouse clashes.
                if (key.MainKey == KeyCode.Mouse0 || key.MainKey == KeyCode.Mouse1 || key.MainKey == KeyCode.Mouse2)
                {
                    return Mouse;
                }
            }

            string holder = "";
            try
            {
                PluginInfo info;
                // The plugin registered as "midgardplus" is searched first, then this plugin's own
                // config if nothing was found there.
                if (Chainloader.PluginInfos.TryGetValue("midgardplus", out info) && info.Instance != null)
                {
                    holder = Same(info.Instance.Config, entry, key);
                }
                if (holder.Length == 0 && Plugin.Instance != null)
                {
                    holder = Same(Plugin.Instance.Config, entry, key);
                }
            }
            catch (Exception)
            {
                // Any failure while reading configs counts as no holder, so the hint is dropped
                // rather than thrown.
                holder = "";
            }

            if (holder.Length == 0)
            {
                // Forgetting the logged holder lets the same clash be logged again if it comes
                // back later.
                Logged[slot] = null;
                return "";
            }
            // Logs only when the holder for a slot changes, not on every five-second rescan.
            if (Logged[slot] != holder)
            {
                Logged[slot] = holder;
                Plugin.Log.LogInfo("Power key " + (slot + 1).ToString() + " (" + Name(key) + ") is also the key of " + holder + ".");
            }
            return Other;
        }

        /// <summary>
        /// Finds another shortcut setting in the file with the same main key and the same set of
        /// modifiers, and returns it as "Section / Key". The entry being checked is skipped by
        /// reference.
        /// </summary>
        private static string Same(ConfigFile file, ConfigEntryBase mine, KeyboardShortcut key)
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in file)
            {
                if (pair.Value == null || pair.Value == mine || pair.Value.SettingType != typeof(KeyboardShortcut))
                {
                    continue;
                }
                object boxed = pair.Value.BoxedValue;
                if (boxed is KeyboardShortcut)
                {
                    KeyboardShortcut other = (KeyboardShortcut)boxed;
                    // Modifier order does not matter here: Ctrl+Shift+D and Shift+Ctrl+D match.
                    if (other.MainKey == key.MainKey && Mods(other).SetEquals(Mods(key)))
                    {
                        return pair.Key.Section + " / " + pair.Key.Key;
                    }
                }
            }
            return "";
        }

        private static HashSet<KeyCode> Mods(KeyboardShortcut key)
        {
            return new HashSet<KeyCode>(key.Modifiers);
        }

        /// <summary>
        /// Builds the tooltip line for a clash from the text key "lodgew_key_clash_" plus the clash
        /// kind, with the key's name filled in.
        /// </summary>
        internal static string Words(int slot)
        {
            string clash = Clash(slot);
            if (clash == "")
            {
                return "";
            }
            string name = Name(CastSettings.Keys[slot].Value);
            return TextApi.T("lodgew_key_clash_" + clash, name);
        }

        /// <summary>
        /// Both arrays are indexed by power slot 0 to 3. Found holds the last scan and Logged holds
        /// the holder last written to the log.
        /// </summary>
        private static readonly string[] Found = new string[4];
        private static readonly string[] Logged = new string[4];
        private static float _at = -100f;
    }

    // The game effects each Megin shape borrows for its look, and how they
    // are shown here and told to others nearby.
    internal static class Looks
    {
        /// <summary>
        /// These two names are passed as shapes and are matched in Prefab like any power shape.
        /// </summary>
        internal const string Chanting = "chant";
        internal const string ChantLoud = "chant_loud";
        /// <summary>
        /// Looks told by other casters are ignored beyond this distance.
        /// </summary>
        private const float Far = 80f;
        /// <summary>
        /// Placement codes passed to FxApi.Show; Ground is used for shapes on the ground or at the
        /// caster's feet.
        /// </summary>
        private const int Push = 0;
        private const int Ground = 1;
        /// <summary>
        /// Alpha given to MeginFx.Thin for the ironhide and stake looks.
        /// </summary>
        private const float WardAlpha = 0.12f;

        /// <summary>
        /// Maps a shape to the game prefab it borrows. Unknown shapes get no prefab, and only
        /// "mist" depends on the element.
        /// </summary>
        internal static string Prefab(string shape, string element)
        {
            switch (shape)
            {
                case "ironhide":
                    return "fx_guardstone_activate";
                case "mend":
                    return "vfx_Potion_health_medium";
                case "coat":
                    return "vfx_HealthUpgrade";
                case "strike":
                case "blades":
                case "brand":
                    return "vfx_perfectblock";
                case "rush":
                    return "vfx_sledge_hit";
                case "slip":
                case "skin":
                    return "vfx_Potion_stamina_medium";
                case "fetter":
                case "snare":
                    return "fx_guardstone_permitted_add";
                case "pull":
                case "hush":
                case "shove":
                    return "vfx_blocked";
                case "bulwark":
                    return "vfx_StaffShield";
                case "foresight":
                    return "fx_perfectdodge";
                case "mark":
                    return "vfx_offering";
                case "thread":
                    return "vfx_Potion_eitr_minor";
                case "stake":
                    return "fx_guardstone_activate";
                case "mist":
                    return Cloud(element);
                case Chanting:
                    return "vfx_Potion_eitr_minor";
                case ChantLoud:
                    return "fx_GP_Activation";
                default:
                    return "";
            }
        }

        /// <summary>
        /// An unlisted or null element falls to the default smoke.
        /// </summary>
        private static string Cloud(string element)
        {
            switch (element)
            {
                case "fire":
                    return "vfx_FireAddFuel";
                case "frost":
                    return "vfx_Frost";
                case "lightning":
                    return "fx_chainlightning_spread";
                case "poison":
                    return "vfx_blob_hit";
                case "spirit":
                    return "vfx_ghost_hit";
                default:
                    return "vfx_Smoked";
            }
        }

        // A prefab with its own network view already reaches everyone when spawned.
        private static bool Networked(string prefab)
        {
            // Gives false while no ZNetScene is loaded or the prefab is not found.
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            return found != null && found.GetComponent<ZNetView>() != null;
        }

        internal static void Play(string shape, string element, Vector3 at, Vector3 dir, bool tell)
        {
            Play(shape, element, at, dir, tell, 1f);
        }

        internal static void Play(string shape, string element, Vector3 at, Vector3 dir, bool tell, float size)
        {
            Play(shape, element, at, dir, tell, size, 0f);
        }

        /// <summary>
        /// Shows a shape's look here and, when tell is set, also runs the PowerFx shape for
        /// catalogued shapes and sends the look to others. That send is skipped when the shown
        /// prefab carries its own network view.
        /// </summary>
        internal static void Play(string shape, string element, Vector3 at, Vector3 dir, bool tell, float size, float seconds)
        {
            string prefab = Prefab(shape, element);
            // A look is shown only when the prefab exists in the game; Known logs a missing prefab
            // once.
            bool shown = prefab.Length > 0 && Known(shape, prefab);
            if (shown)
            {
                Show(shape, element, at, dir, size);
            }
            if (!tell)
            {
                return;
            }

            Vector3 sent = dir;
            // A duration is carried in the sent direction's length. Its flat part is normalised
            // and scaled by at least 1.05, so a direction of (0, 1, 1) for 3 seconds is sent as
            // (0, 0, 3).
            if (seconds > 0f)
            {
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                sent = (flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward) * Mathf.Max(1.05f, seconds);
            }

            Player player = Player.m_localPlayer;
            // The tone comes from the player's affinity. A failure here is only logged at debug
            // level and does not stop the send.
            if (player != null && Catalog.Shape(shape) != null)
            {
                try
                {
                    PowerFx.Shape(player, shape, element ?? "megin", at, sent, MeginFx.Tone(Lodge.AffinityOf(player)), size);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("A Megin power look could not be shown: " + ex.Message);
                }
            }

            // A networked prefab already reached everyone when it was spawned above, so nothing
            // more is sent.
            if (shown && Networked(prefab))
            {
                return;
            }
            if (shown || Catalog.Shape(shape) != null)
            {
                // Effect marks follow the tier of the player's Megin level, and tier 1 is used
                // when there is no player.
                int marks = player != null
                    ? CastFx.Marks(Tiers.Of(LodgeNet.Level(player)), 0, false, 2)
                    : CastFx.Marks(1, 0, false, 2);
                LodgeNet.SendLook(shape, element ?? "", at, sent, marks);
            }
        }

        internal static GameObject Show(string shape, string element, Vector3 at, Vector3 dir, float size)
        {
            return Show(shape, element, at, dir, size, false);
        }

        /// <summary>
        /// Spawns the prefab facing along dir's flat part, scaled and placed by shape. With alone
        /// set, it is spawned for this client only.
        /// </summary>
        internal static GameObject Show(string shape, string element, Vector3 at, Vector3 dir, float size, bool alone)
        {
            string prefab = Prefab(shape, element);
            if (!Known(shape, prefab))
            {
                return null;
            }

            Vector3 flat = dir;
            flat.y = 0f;
            // A direction that is straight up or near zero falls back to the identity rotation.
            Quaternion facing = flat.sqrMagnitude > 0.001f ? Quaternion.LookRotation(flat.normalized) : Quaternion.identity;
            bool onGround = shape == "snare" || shape == "stake" || shape == "mist" || shape == "fetter";
            // Size is clamped to 0.5 to 2 before scaling, so a size of 3 shows like a size of 2.
            float scale = FxApi.Big(0.8f, 1f) * Mathf.Clamp(size, 0.5f, 2f);
            int place = onGround || OnMe(at) ? Ground : Push;

            GameObject made;
            if (!alone)
            {
                made = FxApi.Show(prefab, at, facing, scale, 4f, place);
            }
            else
            {
                // Spawned for this client only, without a network view of its own.
                bool was = ZNetView.m_forceDisableInit;
                // The previous flag is put back in finally, so a failed spawn does not leave every
                // later ZNetView unable to start.
                ZNetView.m_forceDisableInit = true;
                try
                {
                    made = FxApi.Show(prefab, at, facing, scale, 4f, place);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = was;
                }
            }
            Calm(shape, made);
            return made;
        }

        /// <summary>
        /// Dresses a spawned effect with fixed limits of 32 particles and one dim light, and thins
        /// the ward shapes to a pale blue.
        /// </summary>
        private static void Calm(string shape, GameObject made)
        {
            if (made == null)
            {
                return;
            }
            MeginFx.Dress(made, new FxStyle
            {
                Tint = false,
                Mute = false,
                KeepScripts = true,
                Borrowed = true,
                Particles = 32,
                Lights = 1,
                LightPower = 0.45f,
                LightRange = 3.5f,
            });
            if (shape == "ironhide" || shape == "stake")
            {
                MeginFx.Thin(made, WardTone, WardAlpha);
            }
        }

        /// <summary>
        /// Asks LookRules.OnCaster whether the point lies on the local player, using only its
        /// horizontal offset.
        /// </summary>
        private static bool OnMe(Vector3 at)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }
            Vector3 p = player.transform.position;
            return LookRules.OnCaster(at.x - p.x, at.z - p.z);
        }

        /// <summary>
        /// Gives true when PowerApi knows the prefab. Otherwise it warns once per prefab name, and
        /// only after ZNetScene exists, so a check made before loading can still warn later.
        /// </summary>
        private static bool Known(string shape, string prefab)
        {
            if (prefab.Length == 0)
            {
                return false;
            }
            if (PowerApi.PrefabKnown(prefab))
            {
                return true;
            }
            if (ZNetScene.instance != null && Missing.Add(prefab))
            {
                Plugin.Log.LogWarning("The Megin power " + shape + " asks for the effect " + prefab + ", which this game does not have, so it is cast without that look.");
            }
            return false;
        }

        // Another caster's look, told to this client.
        internal static void Seen(ZDOID caster, string shape, string element, Vector3 at, Vector3 dir)
        {
            Player player = Player.m_localPlayer;
            // A caster's own look, already shown when it was cast, is not shown again.
            if (!Lodge.On || player == null || caster == player.GetZDOID())
            {
                return;
            }
            // Squared distances are compared, so 80 units becomes 6400.
            if ((at - player.transform.position).sqrMagnitude > Far * Far)
            {
                return;
            }
            CastFx.Seen(caster, shape, element, at, dir, LodgeNet.LookedMarks);
        }

        /// <summary>
        /// Prefab names already warned about, so each is logged only once.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Color WardTone = new Color(0.6f, 0.78f, 1f, 1f);
    }

    /// <summary>
    /// Gathers the facts oaths are checked against, applies oaths that begin after a cast, and
    /// loses a Megin level when the player dies soon after a doom-sworn cast.
    /// </summary>
    internal static class OathChecks
    {
        private const string Workbench = "$piece_workbench";
        /// <summary>
        /// Whether the player was dead on the last Tick, used to catch the moment of death once.
        /// </summary>
        private static bool _wasDead;

        /// <summary>
        /// Time of the last doom cast for each power slot; 0 means none is pending.
        /// </summary>
        private static readonly float[] DoomAt = new float[4];

        /// <summary>
        /// Snapshot of the world and the player for oath checks. Without a player every fact keeps
        /// its default.
        /// </summary>
        internal static OathFacts Facts(Player player, int slot)
        {
            OathFacts facts = new OathFacts();
            if (player == null)
            {
                return facts;
            }

            facts.Night = EnvMan.IsNight();
            facts.Day = EnvMan.IsDay();
            facts.Health = player.GetHealth();
            facts.MaxHealth = player.GetMaxHealth();

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // A shield counts as no weapon, so the weapon skill is left empty.
            facts.WeaponSkill = weapon != null && weapon.m_shared != null && weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                ? weapon.m_shared.m_skillType.ToString()
                : "";

            List<Player.Food> foods = player.GetFoods();
            facts.Foods = foods != null ? foods.Count : 0;

            Vector3 at = player.transform.position;
            facts.InWard = PrivateArea.InsideFactionArea(at, Character.Faction.Players);
            // Near a workbench means one within 30 units.
            facts.NearWorkbench = CraftingStation.FindClosestStationInRange(Workbench, at, 30f) != null;

            Inventory inventory = player.GetInventory();
            if (inventory != null)
            {
                // Any equipped shield or chest piece sets the matching flag.
                foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
                {
                    if (item == null || item.m_shared == null)
                    {
                        continue;
                    }
                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    {
                        facts.Shield = true;
                    }
                    else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
                    {
                        facts.ChestArmour = true;
                    }
                }
            }

            // Asks OathRules whether the slot was already used on the current game day, from the
            // saved day list.
            facts.UsedToday = OathRules.UsedToday(Lodge.State(player).dayUsed, slot, Day());
            facts.Wet = EnvMan.IsWet();
            facts.Shore = Shore(player);
            facts.Kin = Kin(player);
            return facts;
        }

        private static bool Shore(Player player)
        {
            if (player.IsSwimming() || player.InWater())
            {
                return true;
            }
            // Near water rather than over it.
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Uses 30 as the water level when ZoneSystem is missing.
            Vector3 p = player.transform.position;
            // Standing more than 3 units above the water level is never the shore.
            if (p.y - level > 3f)
            {
                return false;
            }
            // Samples eight points 12 units away at 45-degree steps; any ground below the water
            // level means water is near.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * 2f / 8f;
                Vector3 ring = p + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 12f;
                if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(ring.x, ring.z) < level)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts other living players within 20 units.
        /// </summary>
        private static int Kin(Player player)
        {
            int near = 0;
            Vector3 p = player.transform.position;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other != null && other != player && !other.IsDead() && Vector3.Distance(other.transform.position, p) <= 20f)
                {
                    near++;
                }
            }
            return near;
        }

        /// <summary>
        /// Game day, or 0 without an EnvMan.
        /// </summary>
        internal static int Day()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        /// <summary>
        /// Gives the first unmet oath as OathRules.Unmet reports it, or nothing when the power has
        /// no oaths.
        /// </summary>
        internal static string Unmet(Player player, PowerDef def, int slot)
        {
            if (player == null || def == null || def.oaths == null || def.oaths.Count == 0)
            {
                return "";
            }
            return OathRules.Unmet(def.oaths, def.arg, Facts(player, slot));
        }

        /// <summary>
        /// Text for an oath. The weapon oath names its skill, and an oath OathRules does not know
        /// gets a generic line.
        /// </summary>
        internal static string Words(string oath, PowerDef def)
        {
            if (oath == "weapon")
            {
                return TextApi.T("lodge_cast_oath_weapon", WeaponWords(def != null ? def.arg : ""));
            }
            if (!OathRules.Known(oath))
            {
                return TextApi.T("lodge_cast_oath_unknown");
            }
            return TextApi.T("lodge_cast_oath_" + oath);
        }

        // Shown from the skill's own word where the game has one, so a
        // weapon that names "Polearms" is not shown as "polearms" - and
        // shown at all, rather than the upkeep naming nothing.
        internal static string WeaponWords(string skill)
        {
            // No skill gives no words.
            if (string.IsNullOrEmpty(skill))
            {
                return "";
            }
            // Trims and lowercases before building the key, so " Polearms " looks up
            // "$skill_polearms".
            string key = "$skill_" + skill.Trim().ToLowerInvariant();
            string localised = Localization.instance != null ? Localization.instance.Localize(key) : skill;
            // An empty result or one starting with "[" is taken as untranslated, and the raw skill
            // name is shown.
            return !string.IsNullOrEmpty(localised) && !localised.StartsWith("[")
                ? localised
                : skill;
        }

        // After the cast has gone: starts Oaths that are measured forward
        // from now rather than checked beforehand.
        internal static void After(Player player, Live live)
        {
            // Read from the cast's definition; a power without oaths does nothing here.
            List<string> oaths = live.Def.oaths;
            if (oaths == null || oaths.Count == 0)
            {
                return;
            }
            if (OathRules.Has(oaths, "rooted"))
            {
                // "rooted" roots the caster for 1.5 seconds after the cast.
                Statuses.Grant(player, Statuses.Rooted, 1.0f, 1.5f);
            }
            if (OathRules.Has(oaths, "once"))
            {
                // "once" records the slot as used today and saves at once, so the mark outlasts
                // this session.
                OathRules.MarkUsed(Lodge.State(player).dayUsed, live.Slot, Day());
                Lodge.SaveState(player);
            }
            if (OathRules.Has(oaths, "doom"))
            {
                // "doom" stamps the slot's cast time for Died to check.
                DoomAt[live.Slot] = Time.time;
            }
        }

        /// <summary>
        /// Meant to be called repeatedly. It triggers Died once on the change from alive to dead,
        /// and a missing player resets the edge.
        /// </summary>
        internal static void Tick(Player player)
        {
            if (player == null)
            {
                _wasDead = false;
                return;
            }
            bool dead = player.IsDead();
            if (dead && !_wasDead)
            {
                Died(player);
            }
            _wasDead = dead;
        }

        /// <summary>
        /// Loses one Megin level if any slot's doom still falls at the moment of death, as
        /// OathRules.DoomFalls judges it. Every stamp is cleared either way.
        /// </summary>
        private static void Died(Player player)
        {
            bool doom = false;
            for (int i = 0; i < DoomAt.Length; i++)
            {
                if (OathRules.DoomFalls(DoomAt[i], Time.time))
                {
                    doom = true;
                }
                DoomAt[i] = 0f;
            }
            if (!doom)
            {
                return;
            }

            // The message is shown only when a level was actually lost.
            if (Lodge.LoseMeginLevels(1) > 0)
            {
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_cast_doom"));
            }
        }

        /// <summary>
        /// Clears all doom stamps and the death edge.
        /// </summary>
        internal static void Forget()
        {
            for (int i = 0; i < DoomAt.Length; i++)
            {
                DoomAt[i] = 0f;
            }
            _wasDead = false;
        }
    }

    /// <summary>
    /// Plain facts filled by OathChecks.Facts and handed to OathRules; each defaults to false, zero
    /// or empty.
    /// </summary>
    public sealed class OathFacts
    {
        public bool Night;
        public bool Day;
        public float Health;
        public float MaxHealth;
        /// <summary>
        /// Holds the skill type of the held weapon, left empty for shields or no weapon.
        /// </summary>
        public string WeaponSkill = "";
        public int Foods;
        public bool InWard;
        public bool NearWorkbench;
        public bool Shield;
        public bool ChestArmour;
        public bool UsedToday;
        public bool Wet;
        public bool Shore;
        public int Kin;
    }
}
