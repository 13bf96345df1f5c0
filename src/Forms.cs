using System;
using System.Collections.Generic;
using System.Globalization;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // What the Megin forms share: which are on (FormSettings), the spend,
    // the colour the look plays, and the small helpers every family uses.
    internal static class Forms
    {
        // A shape is ours when it is a form and one of the fourteen.
        internal static bool Knows(ShapeInfo shape)
        {
            // Both kind and id must match; an id that is one of ours but carries another kind is
            // not ours.
            return shape != null && shape.kind == FormRules.Kind && FormRules.Ours(shape.id);
        }

        // How strongly the body built the form: the built amount as a share of what
        // the shape owes, in [0.5, 2].
        internal static float Strength(Live live)
        {
            return FormRules.Strength(live.Built.Amount, live.Shape.amount);
        }

        // The spell's own checks before it is spent: not an echo, its family
        // switched on, the cost set by the wheel, then the family's own checks.
        internal static string Ready(Player player, Live live)
        {
            ShapeInfo shape = live.Shape;
            // Order matters: an unknown shape, then an echo, then the family switch, all before
            // any cost is touched.
            if (!Knows(shape)) return "lodge_cast_later";
            if (live.Echoed) return "lodge_fa_no_echo";
            string family = FormRules.FamilyOf(shape.id);
            // A family that is switched off gets the same answer as an unknown shape.
            if (!FormSettings.On(family)) return "lodge_cast_later";

            // This scales live.Cost in place by the wheel of the shape's own family, as the builder
            // reads it; a cast readies its fresh live once. The family checks below see the scaled cost.
            live.Cost = FormRules.MeginCost(live.Cost, live.Own, shape.family);
            switch (family)
            {
                case FormRules.Fylgja: return Fylgja.Ready(player, live);
                case FormRules.Hollow: return HollowHall.Ready(player, live);
                case FormRules.Bifrost: return BifrostGate.Ready(player, live);
                case FormRules.Fetch: return Fetch.Ready(player, live);
                case FormRules.Nid: return Nid.Ready(player, live);
                default: return "lodge_cast_later";
            }
        }

        internal static bool Run(Player player, Live live)
        {
            // There is no Knows check here; an unknown id has family "" and falls to false.
            switch (FormRules.FamilyOf(live.Shape.id))
            {
                case FormRules.Fylgja: return Fylgja.Run(player, live);
                case FormRules.Hollow: return HollowHall.Run(player, live);
                case FormRules.Bifrost: return BifrostGate.Run(player, live);
                case FormRules.Fetch: return Fetch.Run(player, live);
                case FormRules.Nid: return Nid.Run(player, live);
                default: return false;
            }
        }

        // The caster's own colour; without a cast, the fallback.
        internal static Color Tone(Live live)
        {
            // Without a cast the colour is Affinity.None's.
            return MeginFx.Tone(live != null ? live.Own : Affinity.None);
        }

        // Whether the player could pass a portal. A throw inside the game's
        // own check counts as no.
        internal static bool Teleportable(Player player)
        {
            if (player == null) return false;
            // Any exception from the game's check is treated as "cannot pass".
            try { return player.IsTeleportable(false); }
            catch (Exception) { return false; }
        }

        internal static bool TeleportAll()
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
        }

        // World time in ticks, the same clock everywhere a dash must agree on one.
        internal static long Now()
        {
            // Without a network instance this falls back to the system's UTC clock.
            return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
        }

        internal static long After(float seconds)
        {
            // Negative seconds are held at zero, so the deadline is now.
            return Now() + TimeSpan.FromSeconds(Mathf.Max(0f, seconds)).Ticks;
        }

        // The world's id as text, "" without a world.
        internal static string WorldKey()
        {
            // Invariant culture keeps the same id text on every machine.
            return ZNet.instance != null
                ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture)
                : "";
        }

        internal static Player FindPlayer(long id)
        {
            // Only players loaded on this machine are found; anyone else gives null.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        // What a player sees in the middle of the screen.
        internal static void Say(Player player, string key, params object[] args)
        {
            if (player != null) player.Message(MessageHud.MessageType.Center, TextApi.T(key, args));
        }

        // And what they see in the top-left corner.
        internal static void Tell(Player player, string key, params object[] args)
        {
            if (player != null) player.Message(MessageHud.MessageType.TopLeft, TextApi.T(key, args));
        }

        // One fault logged once per place and kind.
        internal static void Warn(string where, Exception ex)
        {
            // The key is the place plus the exception type. A second fault of the same type with a
            // different message is not logged. The set is never cleared, so it lives as long as
            // the process.
            if (Told.Add(where + "|" + ex.GetType().Name))
                Plugin.Log.LogWarning($"A Megin form stumbled in {where}: {ex.Message}");
        }

        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
    }

    // One switch per family, in its own section; the pack gate answers for
    // these families and leaves every other pack to the gate before it.
    public static class FormSettings
    {
        public const string Section = "Lodge - Forms";

        public static Synced<bool> Fylgja;
        public static Synced<bool> Hollow;
        public static Synced<bool> Bifrost;
        public static Synced<bool> Fetch;
        public static Synced<bool> Nid;

        private static bool _bound;
        private static Func<string, bool> _before;

        public static void Bind(BepInEx.BaseUnityPlugin plugin)
        {
            // Bind runs once; a second call would wrap the pack gate in itself.
            if (_bound) return;
            _bound = true;
            var cfg = plugin.Config;

            Fylgja = SettingsApi.Bind(cfg, Section, "Fylgja", false,
                "Three Megin forms that call a spirit beast to your side for a short while: " +
                "a raven that flies ahead, marks foes and fills in your map after Eikthyr, " +
                "a wolf that fights beside you after the Elder and a bear that guards you " +
                "after Moder. They glow softly, follow you and fade when their time runs out. " +
                "Off hides them, and a power already sworn with one rests until it is on again. " +
                "This is a server setting."
            );
            LodgeSettings.Add(Section, "Fylgja", "fa_fylgja");

            Hollow = SettingsApi.Bind(cfg, Section, "Hollow hall", false,
                "Three Megin forms for a personal place bound to your character: a stash chest " +
                "you can open anywhere after the Elder, a small hollow hall to step into after " +
                "Bonemass and a great hall after Yagluth. You come back where you left. Ores and " +
                "other things that cannot pass a portal cannot go in the chest or the hall. " +
                "Off hides them, and a power already sworn with one rests until it is on again. " +
                "This is a server setting."
            );
            LodgeSettings.Add(Section, "Hollow hall", "fa_hollow");

            Bifrost = SettingsApi.Bind(cfg, Section, "Bifrost gate", false,
                "Three Megin forms that bend the road: a short blink from the start, a gate mark " +
                "you can come back to after the Elder and a call that brings a friend to you after " +
                "Moder, if they crouch to accept. Portal rules for ores and metals hold for all " +
                "three. Off hides them, and a power already sworn with one rests until it is on " +
                "again. This is a server setting."
            );
            LodgeSettings.Add(Section, "Bifrost gate", "fa_bifrost");

            Fetch = SettingsApi.Bind(cfg, Section, "Fetch", false,
                "Two Megin forms that leave a glowing double of you behind: after Eikthyr it only " +
                "draws foes away, after Bonemass it also fights, weakly. It fades after a few " +
                "seconds. Off hides them, and a power already sworn with one rests until it is on " +
                "again. This is a server setting."
            );
            LodgeSettings.Add(Section, "Fetch", "fa_fetch");

            Nid = SettingsApi.Bind(cfg, Section, "Nid curse", false,
                "Three Megin forms that lay a rune curse on one foe: after Eikthyr it burns if it " +
                "flees, after Bonemass it is bound if it strikes you, after Yagluth both. Never on " +
                "bosses or players. Off hides them, and a power already sworn with one rests until " +
                "it is on again. This is a server setting."
            );
            LodgeSettings.Add(Section, "Nid curse", "fa_nid");

            // Keep the previous gate before installing Open. If the order were swapped, _before
            // would point at Open and the gate would call itself.
            _before = Packs.Gate;
            Packs.Gate = Open;
        }

        // Whether this pack is one of the form families.
        public static bool Owns(string pack) { return Array.IndexOf(FormRules.Families, pack) >= 0; }

        // Whether a family is switched on. An unknown one is off.
        public static bool On(string pack)
        {
            Synced<bool> entry = Entry(pack);
            // Before Bind the entries are null, so every family reads as off.
            return entry != null && entry.Value;
        }

        private static bool Open(string pack)
        {
            // A form family never falls through to an earlier gate. Other packs pass when there is
            // no earlier gate.
            if (Owns(pack)) return On(pack);
            Func<string, bool> before = _before;
            return before == null || before(pack);
        }

        private static Synced<bool> Entry(string pack)
        {
            switch (pack)
            {
                case FormRules.Fylgja: return Fylgja;
                case FormRules.Hollow: return Hollow;
                case FormRules.Bifrost: return Bifrost;
                case FormRules.Fetch: return Fetch;
                case FormRules.Nid: return Nid;
                default: return null;
            }
        }
    }
}
