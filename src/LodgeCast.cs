/*
 * Keeps the per-slot casting state for the local player's oath powers. It holds cooldown
 * deadlines, the last cast kept for an echo recast, a Harmony prefix on Character.Damage that
 * filters and accounts for hits made by tagged casts, combo effects applied when a use report
 * comes in, a two-second chant before a spoken power is loosed, and a check of power keys against
 * other key bindings. All state is static. HitWatch.Enter and Leave bracket the code that deals a
 * cast's damage, so the prefix can tell which Live a hit belongs to, and Flying keeps that link
 * for a while after Leave. Each class that holds state has a Forget that clears it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Ready times use Time.realtimeSinceStartup, so the game's time scale does not stretch or
    /// shrink a cooldown.
    /// </summary>
    internal static class Cooldowns
    {
        private static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();

        private static string Id(Player player, int slot)
        {
            // The key joins player id and slot, for example player 42, slot 1 gives "42:1", so
            // different players never share an entry.
            return player.GetPlayerID() + ":" + slot;
        }

        /// <summary>
        /// Returns the seconds still to wait, or 0 for a null player, an unknown key or a deadline
        /// already passed. Expired entries stay in the dictionary and simply read as 0.
        /// </summary>
        internal static float Left(Player player, int slot)
        {
            float ready;
            if (player == null || !ReadyAt.TryGetValue(Id(player, slot), out ready)) return 0f;
            float left = ready - Time.realtimeSinceStartup;
            return left > 0f ? left : 0f;
        }

        internal static void Start(Player player, int slot, float seconds)
        {
            if (player == null || seconds <= 0f) return;
            string key = Id(player, slot);
            float ready = Time.realtimeSinceStartup + seconds;
            float old;
            // A new cooldown only ever lengthens the wait: with 5 s left, Start(…, 3) keeps the 5
            // s deadline.
            if (!ReadyAt.TryGetValue(key, out old) || old < ready) ReadyAt[key] = ready;
        }

        internal static void Cut(Player player, int slot, float share)
        {
            if (player == null || share <= 0f) return;
            string key = Id(player, slot);
            float ready;
            if (!ReadyAt.TryGetValue(key, out ready)) return;
            float left = ready - Time.realtimeSinceStartup;
            // Scales only the remaining time. With 10 s left and share 0.3 the wait becomes 7 s,
            // and a share of 1 or more makes the slot ready now. Slots with no deadline or an
            // expired one are left alone.
            if (left > 0f) ReadyAt[key] = Time.realtimeSinceStartup + left * Mathf.Clamp01(1f - share);
        }

        internal static void Clear(Player player, int slot)
        {
            if (player != null) ReadyAt.Remove(Id(player, slot));
        }
    }

    /// <summary>
    /// Remembers the shape, stats and element of the last ordinary cast for 60 s of game time, so a
    /// later echo cast can replay it at the echo cast's own strength.
    /// </summary>
    internal static class Echo
    {
        private const float Keep = 60f;
        private static ShapeInfo _shape;
        private static Built _built;
        private static global::HitData.DamageType _element;
        private static float _at = -1000f;

        internal static bool Has
        {
            // Also false when Time.time reads earlier than the stored moment, so a clock that
            // restarts does not revive an old echo.
            get { return _shape != null && _built != null && Time.time - _at < Keep && Time.time >= _at; }
        }

        internal static void Remember(Live live)
        {
            if (live == null || live.Echoed) return;
            // Echo casts, casts without an oath definition, the "echo" power itself and master
            // powers are never remembered, which keeps an echo from replaying another echo.
            if (live.Sworn == null || live.Sworn.id == "echo" || live.Sworn.master) return;
            _shape = live.Shape;
            _built = live.Built.Copy();
            _element = live.Element;
            _at = Time.time;
        }

        internal static bool Run(Player player, Live live)
        {
            if (!Has || live.Echoed)
            {
                Shapes.Problem = "lodge_cast_no_echo";
                return false;
            }
            Built own = live.Built;
            // The echo's strength is its own Damage over Might, clamped to 0.1–1.5, or 0.6 when
            // Might is 0. For example Damage 30 and Might 40 give 0.75, so a remembered 100 damage
            // replays as 75.
            float share = own.Might > 0f ? Mathf.Clamp(own.Damage / own.Might, 0.1f, 1.5f) : 0.6f;
            Built shot = _built.Copy();
            shot.Damage *= share;
            shot.Amount *= share;
            // Cooldown, Megin cost and mastery come from the echo cast, not the remembered one,
            // and leech is always zeroed.
            shot.Cooldown = own.Cooldown;
            shot.MeginCost = own.MeginCost;
            shot.Mastery = own.Mastery;
            shot.Leech = 0f;
            // Marking the Live as echoed makes Remember skip it and makes a second Run on the same
            // Live fail.
            live.Echoed = true;
            live.Shape = _shape;
            live.Built = shot;
            live.Element = _element;
            // Players can be hit only when both the echo cast and the remembered shape allow it.
            live.HitPlayers = live.HitPlayers && _shape.pvp;
            live.Target = null;
            // A non-empty result from Shapes.Ready is a problem text key. It is stored in
            // Shapes.Problem and the cast is not run.
            string problem = Shapes.Ready(player, live);
            if (problem.Length > 0)
            {
                Shapes.Problem = problem;
                return false;
            }
            return Shapes.Run(player, live);
        }

        internal static void Forget()
        {
            _shape = null;
            _built = null;
            _at = -1000f;
        }
    }

    [HarmonyPatch]
    internal static class HitWatch
    {
        /// <summary>
        /// _now is the cast whose code is running right now, _flying a cast whose hits may still
        /// land until _flyingUntil, and _riding stops weapon-hit riders from re-entering
        /// themselves.
        /// </summary>
        private static Live _now;
        private static Live _flying;
        private static float _flyingUntil;
        private static bool _riding;
        /// <summary>
        /// One binding per power slot (0–3), holding the foe a single-target power has locked onto.
        /// </summary>
        private static readonly Bond[] Bonds = new Bond[4];

        private sealed class Bond
        {
            internal global::Character Foe;
            internal float Until;
        }

        internal static Live Current { get { return _now; } }

        /// <summary>
        /// Returns the previous cast so nested casts can restore it with Leave(was); every Enter
        /// needs a matching Leave.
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

        internal static void Flying(Live live, float seconds)
        {
            _flying = live;
            // The window is at least 0.5 s, whatever the caller passes.
            _flyingUntil = Time.time + Mathf.Max(0.5f, seconds);
        }

        internal static float OwedSeconds(Live live)
        {
            Built built = live.Built;
            // Flight time counts only when Speed is above 1. For example Range 30, Speed 15 and
            // Time 1 give 2 + 1 + 2 = 5 s, raised to the 6 s floor.
            float flight = built.Speed > 1f ? built.Range / built.Speed : 0f;
            return Mathf.Max(6f, flight + built.Time + 2f);
        }

        /// <summary>
        /// Prefers the cast in progress. Otherwise it uses the flying cast while its window is
        /// open, else null, which means the hit has no known cast.
        /// </summary>
        private static Live Of()
        {
            if (_now != null) return _now;
            if (_flying != null && Time.time < _flyingUntil) return _flying;
            return null;
        }

        internal static global::Character BoundTo(int slot)
        {
            if (slot < 0 || slot >= Bonds.Length) return null;
            Bond bond = Bonds[slot];
            if (bond == null) return null;
            bool alive = bond.Foe != null && !bond.Foe.IsDead();
            // When OathRules.SingleHolds rejects the binding, the slot is cleared so the next hit
            // can bind a new foe.
            if (!OathRules.SingleHolds(true, alive, Time.time, bond.Until))
            {
                Bonds[slot] = null;
                return null;
            }
            return bond.Foe;
        }

        internal static void Forget()
        {
            for (int i = 0; i < Bonds.Length; i++) Bonds[i] = null;
            _now = null;
            _flying = null;
            _riding = false;
        }

        [HarmonyPatch(typeof(global::Character), "Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool Outgoing(global::Character __instance, global::HitData hit)
        {
            // Returning true lets the game's own Damage run unchanged, which is the result for
            // every hit not made by the local player.
            if (hit == null || __instance == null || !Lodge.On) return true;
            Player me = Player.m_localPlayer;
            if (me == null || hit.m_attacker.IsNone() || hit.m_attacker != me.GetZDOID()) return true;
            // Untagged hits are ordinary weapon hits. They go to Riders.WeaponHit once, and
            // _riding blocks recursion if a rider deals damage itself; finally resets the flag
            // even when a rider throws.
            if (!Blows.Tagged(hit))
            {
                if (!_riding && __instance != me)
                {
                    _riding = true;
                    try { Riders.WeaponHit(me, __instance, hit); }
                    finally { _riding = false; }
                }
                return true;
            }
            // Returning false cancels the game's Damage entirely, so tagged casts never hurt the
            // caster or tamed creatures.
            if (__instance == me || __instance.IsTamed()) return false;
            Live live = Of();
            // With no known cast, players may be hit only when the PvP module is guarded, harm is
            // enabled and the caster has PvP on.
            bool hitPlayers = live != null ? live.HitPlayers : PvpModule.Guarded && PvpSettings.Harm && me.IsPVPEnabled();
            if (!PowerApi.CanHit(me, __instance, hitPlayers)) return false;
            if (live == null) return true;
            // A single-target power hits only its bound foe. The first hit with no live binding
            // binds that foe for 60 s and announces it.
            if (live.Single)
            {
                global::Character bound = BoundTo(live.Slot);
                if (bound != null && bound != __instance) return false;
                if (bound == null)
                {
                    Bonds[live.Slot] = new Bond { Foe = __instance, Until = Time.time + 60f };
                    Caster.Say(me, TextApi.T("lodge_cast_bound", __instance.GetHoverName()));
                }
            }
            live.Struck++;
            // The impact effect plays on the first struck target only.
            if (live.Struck == 1) CastFx.Impact(me, live, __instance.GetCenterPoint());
            Combos.Struck(live);
            // Owed Megin is refunded only while its window is open, and it is zeroed on any hit,
            // so it is paid at most once.
            if (live.Owed > 0f && Time.time < live.OwedUntil) Lodge.RaiseMegin(live.Owed, false);
            live.Owed = 0f;
            if (live.Built.Leech > 0f)
            {
                float heal = hit.GetTotalDamage() * live.Built.Leech;
                // Leech against players is scaled by the PvP share, and heals below 0.5 are
                // skipped.
                if (__instance.IsPlayer()) heal *= PvpMaths.Share(PvpSettings.Scale, 10f, 200f);
                if (heal >= 0.5f) me.Heal(heal, true);
            }
            return true;
        }
    }

    internal static class Combos
    {
        /// <summary>
        /// Ranks holds the last known mastery rank per slot, with -1 meaning unknown, and Paid
        /// holds the Megin cost of the slot's last cast for refunds.
        /// </summary>
        private static readonly int[] Ranks = new[] { -1, -1, -1, -1 };
        private static readonly float[] Paid = new float[4];

        internal static void Cast(Player player, Live live, bool struck)
        {
            if (player == null || live == null || live.Slot < 0 || live.Slot >= 4) return;
            Paid[live.Slot] = live.Cost;
            if (Ranks[live.Slot] < 0) Ranks[live.Slot] = live.Built.Mastery;
            // Powers that strike report their use only once they hit, unless the caller says they
            // already have. Other powers report at once.
            live.UseSent = struck || !live.Sworn.strikes;
            LodgeNet.SendUse(live.Slot, live.UseSent);
        }

        internal static void Struck(Live live)
        {
            // Sends the deferred use report on the first hit of a loosed cast whose report was
            // held back.
            if (live == null || !live.Loosed || live.UseSent || live.Slot < 0 || live.Slot >= 4) return;
            live.UseSent = true;
            LodgeNet.SendUse(live.Slot, true);
        }

        internal static void Used(int slot, int uses, string combo)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Lodge.On || slot < 0 || slot >= 4) return;
            PowerDef power = Caster.Find(player, slot);
            if (power != null)
            {
                // The rank is recomputed on every report. A message and flare show only when a
                // known rank rises; the first report after a reset just records the rank.
                int rank = Validation.MasteryRank(Lodge.State(player), power, LodgeNet.Level(player));
                if (Ranks[slot] >= 0 && rank > Ranks[slot])
                {
                    player.Message(MessageHud.MessageType.Center,
                        TextApi.T("lodge_mastery_up", Caster.NameOf(power), TextApi.T("lodge_mastery_rank_" + rank)));
                    Aura.Flare();
                }
                Ranks[slot] = rank;
            }
            ComboInfo info = string.IsNullOrEmpty(combo) ? null : Growth.Combo(combo);
            if (info != null) Run(player, slot, info);
        }

        private static void Run(Player player, int slot, ComboInfo combo)
        {
            switch (combo.effect)
            {
                case "burst":
                {
                    // Burst damage is Might at the player's level times the combo coefficient,
                    // with negative coefficients treated as 0.
                    float damage = PowerRules.Might(LodgeNet.Level(player)) * Mathf.Max(0f, combo.coef);
                    HitData.DamageType element = Blows.ElementOf(combo.element);
                    bool hitPlayers = PvpModule.Guarded && PvpSettings.Harm && player.IsPVPEnabled();
                    CastSpec spec = new CastSpec
                    {
                        Id = "lodge.combo." + combo.id,
                        Kind = CastKind.Burst,
                        Aim = CastAim.At,
                        Prefab = PowerApi.DefaultPrefab(CastKind.Burst, element),
                        Element = element,
                        Damage = damage,
                        Radius = Mathf.Max(1f, combo.radius),
                        Scale = FxApi.Big(0.7f, 1f),
                        Push = 10f,
                        Stagger = 1f,
                        Skill = Lodge.MeginSkill,
                        HitPlayers = hitPlayers,
                    };
                    PowerApi.Cast(player, spec, null, Vector3.zero);
                    break;
                }
                case "refund":
                {
                    LodgeState state = Lodge.State(player);
                    // Returns a share of the slot's last cost, capped at the maximum. For example
                    // Paid 20 and share 0.5 add 10 Megin.
                    state.megin = Mathf.Min(Lodge.MeginMax(player), state.megin + Paid[slot] * Mathf.Clamp01(combo.share));
                    break;
                }
                case "quick":
                    Cooldowns.Cut(player, slot, Mathf.Clamp01(combo.share));
                    break;
                default:
                    // Unknown effects return before the effect and message below, so nothing is
                    // shown for them.
                    return;
            }
            CastFx.Combo(player, combo);
            Caster.Say(player, TextApi.T("lodge_combo_done", TextApi.T("lodge_combo_" + combo.id + "_name"), TextApi.T("lodge_combo_" + combo.id + "_desc")));
        }

        /// <summary>
        /// After a reset the next Cast records a fresh rank, so a changed power does not trigger a
        /// mastery-up message.
        /// </summary>
        internal static void Reset(int slot)
        {
            if (slot >= 0 && slot < Ranks.Length) Ranks[slot] = -1;
        }

        internal static void Forget()
        {
            for (int i = 0; i < Ranks.Length; i++)
            {
                Ranks[i] = -1;
                Paid[i] = 0f;
            }
        }
    }

    internal static class Chant
    {
        /// <summary>
        /// Only one chant runs at a time; Begin replaces any chant already pending.
        /// </summary>
        private static Live _live;
        private static float _until;

        internal static bool Busy { get { return _live != null; } }

        internal static void Begin(Player player, Live live)
        {
            _live = live;
            // Tick looses the power once these 2 s have passed.
            _until = Time.time + 2f;
            Caster.Say(player, TextApi.T("lodge_cast_chant", Caster.NameOf(live.Def)));
            Looks.Play(CastSettings.ChantSound != null && CastSettings.ChantSound.Value ? "chant_loud" : "chant", live.Def.element, player.transform.position, player.transform.forward);
            PowerFx.Gather(player, MeginFx.Tone(live.Own), 2f);
            LodgeNet.SendLook("fx.gather", live.Def.element, player.transform.position, player.transform.forward * Mathf.Max(1.05f, 2f));
        }

        internal static void Tick(Player player)
        {
            if (_live == null) return;
            // Death, a missing player or Lodge being off drops the chant without any cost or
            // cooldown.
            if (player == null || player.IsDead() || !Lodge.On)
            {
                _live = null;
                return;
            }
            if (Time.time < _until) return;
            Live live = _live;
            // The chant is cleared before Loose, so Busy is false during the loose and the power
            // cannot be loosed twice.
            _live = null;
            Caster.Loose(player, live, true);
        }

        internal static void Hit(Player player)
        {
            if (_live == null || player == null) return;
            Live live = _live;
            _live = null;
            // The loss is capped at the Megin held, so a broken chant never spends more than the
            // player has; a 2 s cooldown follows.
            float loss = Mathf.Min(Lodge.Megin, OathRules.ChantLoss(live.Cost));
            if (loss > 0f) Lodge.SpendMegin(loss);
            Cooldowns.Start(player, live.Slot, 2f);
            Caster.Say(player, TextApi.T("lodge_cast_chant_broken", Mathf.RoundToInt(loss)));
        }

        internal static void Forget()
        {
            _live = null;
        }
    }

    /// <summary>
    /// Classifies each power key as a clash with a bare hotbar digit 1–8, a bare mouse button, or
    /// another KeyboardShortcut setting. Results are cached for up to 5 s of unscaled time.
    /// </summary>
    internal static class KeyCheck
    {
        internal const string None = "";
        internal const string Hotbar = "hotbar";
        internal const string Mouse = "mouse";
        internal const string Other = "other";
        private const float Every = 5f;
        private static readonly string[] Found = new string[4];
        private static readonly string[] Logged = new string[4];
        private static float _at = -100f;

        internal static string Name(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) return "";
            var words = new List<string>();
            foreach (KeyCode mod in shortcut.Modifiers) words.Add(Plain(mod));
            words.Add(Plain(shortcut.MainKey));
            return string.Join(" + ", words.ToArray());
        }

        private static string Plain(KeyCode key)
        {
            string name = key.ToString();
            // Shortens key names, for example Alpha3 to "3", LeftShift to "LShift" and RightAlt to
            // "RAlt".
            if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length == 6) return name.Substring(5);
            if (name.StartsWith("Left", StringComparison.Ordinal) && name.Length > 4) return "L" + name.Substring(4);
            if (name.StartsWith("Right", StringComparison.Ordinal) && name.Length > 5) return "R" + name.Substring(5);
            return name;
        }

        internal static string Clash(int slot)
        {
            if (slot < 0 || slot >= 4) return "";
            // Refreshes all four slots at once when the cache is older than 5 s or the clock reads
            // earlier than the last refresh.
            if (Time.unscaledTime - _at > Every || Time.unscaledTime < _at)
            {
                _at = Time.unscaledTime;
                for (int i = 0; i < 4; i++) Found[i] = Look(i);
            }
            return Found[slot] ?? "";
        }

        private static string Look(int slot)
        {
            ConfigEntry<KeyboardShortcut> entry = CastSettings.Keys[slot];
            if (entry == null || entry.Value.MainKey == KeyCode.None) return "";
            KeyboardShortcut key = entry.Value;
            var mods = new List<KeyCode>(key.Modifiers);
            // Only keys without modifiers count as hotbar or mouse clashes; keys with modifiers go
            // on to the settings search.
            if (mods.Count == 0 && key.MainKey >= KeyCode.Alpha1 && key.MainKey <= KeyCode.Alpha8) return Hotbar;
            if (mods.Count == 0 && (key.MainKey == KeyCode.Mouse0 || key.MainKey == KeyCode.Mouse1 || key.MainKey == KeyCode.Mouse2)) return Mouse;
            string other = "";
            try
            {
                BepInEx.PluginInfo info;
                // Searches the plugin registered as "midgardplus" first, then this plugin's own
                // settings. Any exception counts as no clash.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("midgardplus", out info) && info.Instance != null) other = Same(info.Instance.Config, entry, key);
                if (other.Length == 0 && Plugin.Instance != null) other = Same(Plugin.Instance.Config, entry, key);
            }
            catch (Exception) { other = ""; }
            if (other.Length == 0)
            {
                // Clearing the logged name lets a clash that returns later be logged again.
                Logged[slot] = null;
                return "";
            }
            // Each newly clashing setting is logged once per slot, not on every refresh.
            if (Logged[slot] != other)
            {
                Logged[slot] = other;
                Plugin.Log.LogInfo("Power key " + (slot + 1) + " (" + Name(key) + ") is also the key of " + other + ".");
            }
            return Other;
        }

        private static string Same(ConfigFile file, ConfigEntryBase mine, KeyboardShortcut key)
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in file)
            {
                ConfigEntryBase theirs = pair.Value;
                // Skips the key's own entry and entries that are not shortcuts.
                if (theirs == null || theirs == mine || theirs.SettingType != typeof(KeyboardShortcut)) continue;
                object boxed = theirs.BoxedValue;
                if (!(boxed is KeyboardShortcut)) continue;
                KeyboardShortcut other = (KeyboardShortcut)boxed;
                if (other.MainKey != key.MainKey) continue;
                // Modifiers are compared as sets, so their order does not matter.
                if (!Mods(other).SetEquals(Mods(key))) continue;
                return pair.Key.Section + " / " + pair.Key.Key;
            }
            return "";
        }

        private static HashSet<KeyCode> Mods(KeyboardShortcut key)
        {
            return new HashSet<KeyCode>(key.Modifiers);
        }

        internal static string Words(int slot)
        {
            string kind = Clash(slot);
            if (kind == "") return "";
            string name = Name(CastSettings.Keys[slot].Value);
            // The text key is built from the clash kind, for example "lodgew_key_clash_mouse" for
            // a mouse button.
            return TextApi.T("lodgew_key_clash_" + kind, name);
        }
    }
}
