using System;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Where a Megin power's extra look comes from: the game's effect prefab each shape names, shown on the caster's screen and told to
    /// others over the net when that prefab does not carry a net view of its own. A prefab the game lacks is warned about once and is
    /// never asked of the pool again.
    /// </summary>
    internal static class Looks
    {
        /// <summary>The shape word of a quiet chant.</summary>
        internal const string Chanting = "chant";

        /// <summary>The shape word of a loud chant.</summary>
        internal const string ChantLoud = "chant_loud";

        /// <summary>Beyond this distance another character's cast is not shown.</summary>
        private const float Far = 80f;

        /// <summary>Placement handed to the effect for a look away from the caster.</summary>
        private const int Push = 0;

        /// <summary>Placement handed to the effect for a look on the caster, or one laid on the ground.</summary>
        private const int Ground = 1;

        /// <summary>
        /// Maps a shape word to the game's effect prefab; an unknown shape gets an empty name,
        /// which Known treats as no look.
        /// </summary>
        internal static string Prefab(string shape, string element)
        {
            switch (shape)
            {
                case "ironhide": return "fx_guardstone_activate";
                case "mend": return "vfx_Potion_health_medium";
                case "coat": return "vfx_HealthUpgrade";
                case "strike":
                case "blades":
                case "brand": return "vfx_perfectblock";
                case "rush": return "vfx_sledge_hit";
                case "slip":
                case "skin": return "vfx_Potion_stamina_medium";
                case "fetter":
                case "snare": return "fx_guardstone_permitted_add";
                case "pull":
                case "hush":
                case "shove": return "vfx_blocked";
                case "bulwark": return "vfx_StaffShield";
                case "foresight": return "fx_perfectdodge";
                case "mark": return "vfx_offering";
                case "thread": return "vfx_Potion_eitr_minor";
                case "stake": return "fx_guardstone_activate";
                case "mist": return Cloud(element);
                case Chanting: return "vfx_Potion_eitr_minor";
                case ChantLoud: return "fx_GP_Activation";
                default: return "";
            }
        }

        /// <summary>
        /// Mist takes its cloud from the element, and an unknown or null element gets plain smoke.
        /// </summary>
        private static string Cloud(string element)
        {
            switch (element)
            {
                case "fire": return "vfx_FireAddFuel";
                case "frost": return "vfx_Frost";
                case "lightning": return "fx_chainlightning_spread";
                case "poison": return "vfx_blob_hit";
                case "spirit": return "vfx_ghost_hit";
                default: return "vfx_Smoked";
            }
        }

        /// <summary>
        /// False while the net scene is not up, so such a look is still sent to others.
        /// </summary>
        private static bool Networked(string prefab)
        {
            GameObject own = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            return own != null && own.GetComponent<ZNetView>() != null;
        }

        /// <summary>
        /// Shows the shape's effect here and, when told to, runs the power's own look and sends the look to others, unless the effect's
        /// prefab already travels over the net by itself.
        /// </summary>
        internal static void Play(string shape, string element, Vector3 at, Vector3 dir, bool tell)
        {
            Play(shape, element, at, dir, tell, 1f);
        }

        private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>As Play, scaled by size.</summary>
        internal static void Play(string shape, string element, Vector3 at, Vector3 dir, bool tell, float size)
        {
            Play(shape, element, at, dir, tell, size, 0f);
        }

        /// <summary>As Play, with the told direction stretched flat to the given seconds when they are set.</summary>
        internal static void Play(string shape, string element, Vector3 at, Vector3 dir, bool tell, float size, float seconds)
        {
            string prefab = Prefab(shape, element);
            bool shown = prefab.Length > 0 && Known(shape, prefab);
            if (shown) Show(shape, element, at, dir, size);
            if (!tell) return;
            Vector3 hold = dir;
            if (seconds > 0f)
            {
                Vector3 away = new Vector3(dir.x, 0f, dir.z);
                // With seconds set, the told direction loses its height and its length carries the
                // time, never below 1.05; a flat zero direction falls back to forward, so 3
                // seconds toward +x becomes (3, 0, 0).
                hold = (away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward) * Mathf.Max(1.05f, seconds);
            }
            Player player = Player.m_localPlayer;
            if (player != null && Catalog.Shape(shape) != null)
            {
                // A failing power look is only logged, so the prefab effect and the net message
                // still go ahead.
                try
                {
                    PowerFx.Shape(player, shape, element ?? "megin", at, hold, MeginFx.Tone(Lodge.AffinityOf(player)), size);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("A Megin power look could not be shown: " + ex.Message);
                }
            }
            // A prefab that carries its own net view already reaches others when made, so sending
            // the look as well would show it twice.
            if (shown && Networked(prefab)) return;
            // A shape with its own power look is still told to others even when its prefab is
            // missing here.
            if (shown || Catalog.Shape(shape) != null)
            {
                // Without a local player the marks are worked out for tier 1.
                int step = player != null ? CastFx.Marks(Tiers.Of(LodgeNet.Level(player)), Push, false, 2) : CastFx.Marks(1, Push, false, 2);
                LodgeNet.SendLook(shape, element ?? "", at, hold, step);
            }
        }

        /// <summary>Shows the shape's effect at the given place, facing the flat direction.</summary>
        internal static GameObject Show(string shape, string element, Vector3 at, Vector3 dir, float size)
        {
            return Show(shape, element, at, dir, size, false);
        }

        /// <summary>
        /// As Show; when alone, the effect is made with net views kept from starting, so it is seen on this screen only.
        /// </summary>
        internal static GameObject Show(string shape, string element, Vector3 at, Vector3 dir, float size, bool alone)
        {
            string prefab = Prefab(shape, element);
            if (!Known(shape, prefab)) return null;
            Vector3 flat = dir;
            flat.y = 0f;
            Quaternion face = flat.sqrMagnitude > 0.001f ? Quaternion.LookRotation(flat.normalized) : Quaternion.identity;
            // These shapes are laid on the ground where they were cast, so they always take the
            // ground placement.
            bool hung = shape == "snare" || shape == "stake" || shape == "mist" || shape == "fetter";
            // The size is clamped to 0.5 through 2, so a size of 3 shows like 2.
            float sprite = Api.FxApi.Big(0.8f, 1f) * Mathf.Clamp(size, 0.5f, 2f);
            int push = hung || OnMe(at) ? Ground : Push;
            if (!alone) return Api.FxApi.Show(prefab, at, face, sprite, 4f, push);
            // The flag is global to the game, so its earlier value is kept and always put back,
            // even when Show throws.
            bool held = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try { return Api.FxApi.Show(prefab, at, face, sprite, 4f, push); }
            finally { ZNetView.m_forceDisableInit = held; }
        }

        private static bool OnMe(Vector3 at)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            Vector3 me = player.transform.position;
            return LookRules.OnCaster(at.x - me.x, at.z - me.z);
        }

        private static bool Known(string shape, string prefab)
        {
            if (prefab.Length == 0) return false;
            if (Api.PowerApi.PrefabKnown(prefab)) return true;
            // Each missing prefab is warned about once per run; before the net scene exists no
            // warning is given and the name is not recorded, so it can still be warned later.
            if (ZNetScene.instance != null && Missing.Add(prefab))
                Plugin.Log.LogWarning("The Megin power " + shape + " asks for the effect " + prefab + ", which this game does not have, so it is cast without that look.");
            return false;
        }

        /// <summary>Shows another character's cast when it is near enough; the local player's own casts are skipped.</summary>
        internal static void Seen(ZDOID caster, string shape, string element, Vector3 at, Vector3 dir)
        {
            Player player = Player.m_localPlayer;
            // The local player's casts are already shown by Play, so their echo from the net is
            // skipped.
            if (!Lodge.On || player == null || caster == player.GetZDOID()) return;
            // Compared squared, so 80 metres becomes 6400 and no root is taken.
            if ((at - player.transform.position).sqrMagnitude > Far * Far) return;
            CastFx.Seen(caster, shape, element, at, dir, LodgeNet.LookedMarks);
        }
    }
}
