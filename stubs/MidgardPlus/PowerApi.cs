// Stand-in for the MidgardPlus main mod's PowerApi (the main mod is not available here): casts
// powers (the blow lands through Character.Damage, the effect shows through FxApi), says who a
// power may hit, and raises the combat words that MidgardHooks hears in the game.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Api
{
    /// <summary>What a cast is: a single shot or a blow over an area.</summary>
    public enum CastKind
    {
        Shot,
        Bolt,
        Projectile,
        Burst,
        Area,
        Shaped
    }

    /// <summary>Where a cast is aimed.</summary>
    public enum CastAim
    {
        Aim,
        Look,
        Target,
        Point,
        At,
        Self,
        Around,
        Sky
    }

    /// <summary>One power to cast: its shape, look, element and strength.</summary>
    public sealed class CastSpec
    {
        public string Id = "";
        public CastKind Kind;
        public CastAim Aim;
        public string Prefab = "";
        public HitData.DamageType Element = HitData.DamageType.Damage;
        public float Damage;
        public int Count = 1;
        public float Speed;
        public float Range;
        public float Radius;
        public float Scale = 1f;
        public float Push;
        public float Stagger = 1f;
        public Skills.SkillType Skill;
        public bool HitPlayers;
        public bool Seeking;
        /// <summary>The angle in degrees between shots of one cast.</summary>
        public float Spread;
        /// <summary>How high above its point a shot from the sky starts.</summary>
        public float Height = 20f;
    }

    /// <summary>How a cast went: fired, or why not.</summary>
    public sealed class CastResult
    {
        public bool Fired;
        public string Problem;
    }

    /// <summary>Powers: casting them, who they may hit, and the combat words.</summary>
    public static class PowerApi
    {
        /// <summary>Item custom data key naming a legendary item's legend.</summary>
        public const string LegendKey = "midgardplus_legend";

        /// <summary>Item custom data key marking a Jarl weapon ("1").</summary>
        public const string JarlKey = "midgardplus_jarl";

        /// <summary>A combat word heard: who, with which item, the word, whom, where.</summary>
        public static event Action<Player, ItemDrop.ItemData, string, Character, Vector3> Triggered;

        /// <summary>A legendary finisher was loosed: the legend, and whether it was finished.</summary>
        public static event Action<string, bool> FinisherLoosed;

        private static readonly Dictionary<string, Func<Player, ItemDrop.ItemData, string, float>> PartScales =
            new Dictionary<string, Func<Player, ItemDrop.ItemData, string, float>>();

        /// <summary>Above zero while a power's blows land, so they are not heard as the player's own.</summary>
        internal static int Casting;

        /// <summary>Whether a power of attacker may hit target; players only when hitPlayers and both fight in PvP.</summary>
        public static bool CanHit(Character attacker, Character target, bool hitPlayers)
        {
            if (target == null || target.IsDead() || target == attacker || NpcGuard.IsGuarded(target))
            {
                return false;
            }
            if (target.IsPlayer())
            {
                return hitPlayers && target.IsPVPEnabled() && (attacker == null || !attacker.IsPlayer() || attacker.IsPVPEnabled());
            }
            // Tamed creatures belong to the players, so only a power allowed to hit players reaches them.
            return !target.IsTamed() || hitPlayers;
        }

        /// <summary>
        /// Casts the power: a shot flies to the target or the first foe along the aim, an area
        /// strikes every foe within its radius, and its effect shows where it lands.
        /// </summary>
        public static CastResult Cast(Player caster, CastSpec spec, Character target = null, Vector3 point = default(Vector3))
        {
            if (caster == null || caster.IsDead())
            {
                return new CastResult { Problem = "no living caster" };
            }
            if (spec == null)
            {
                return new CastResult { Problem = "no spec" };
            }
            if (InventoryGui.IsVisible())
            {
                return new CastResult { Problem = "a menu is open" };
            }
            float range = spec.Range > 0f ? spec.Range : 30f;
            Vector3 eye = caster.GetEyePoint();
            Vector3 look = caster.GetLookDir().sqrMagnitude > 0.01f ? caster.GetLookDir().normalized : caster.transform.forward;
            bool shot = spec.Kind == CastKind.Shot || spec.Kind == CastKind.Bolt || spec.Kind == CastKind.Projectile;
            bool placed = spec.Aim == CastAim.Point || spec.Aim == CastAim.At || spec.Aim == CastAim.Sky;
            Vector3 at;
            if (spec.Aim == CastAim.Self || spec.Aim == CastAim.Around)
            {
                at = caster.transform.position;
            }
            else if (placed && point != Vector3.zero)
            {
                at = point;
            }
            else if (target != null)
            {
                at = target.GetCenterPoint();
            }
            else
            {
                at = placed ? caster.transform.position : eye + look * range;
            }

            Character pinned = null;
            if (shot && !placed)
            {
                pinned = target != null && CanHit(caster, target, spec.HitPlayers) ? target : Along(caster, eye, (at - eye).normalized, range, spec.HitPlayers);
                at = pinned != null ? pinned.GetCenterPoint() : at;
            }
            // A shot flies at its speed (from its height when it falls from the sky) and strikes
            // when it arrives; an area strikes at once.
            float trip = !shot ? 0f : (spec.Aim == CastAim.Sky ? spec.Height : Vector3.Distance(eye, at)) / Mathf.Max(1f, spec.Speed);
            if (trip > 0.02f)
            {
                MidgardApi.Run(Fly(caster, spec, pinned, at, look, trip));
            }
            else
            {
                Land(caster, spec, pinned, at, look);
            }
            return new CastResult { Fired = true };
        }

        private static IEnumerator Fly(Player caster, CastSpec spec, Character pinned, Vector3 at, Vector3 look, float trip)
        {
            yield return new WaitForSeconds(trip);
            Land(caster, spec, pinned, pinned != null ? pinned.GetCenterPoint() : at, look);
        }

        // The blow lands: on the one it was aimed at, or on every foe within the radius.
        private static void Land(Player caster, CastSpec spec, Character pinned, Vector3 at, Vector3 look)
        {
            List<Character> struck = new List<Character>();
            if (pinned != null)
            {
                struck.Add(pinned);
            }
            else
            {
                Character.GetCharactersInRange(at, Mathf.Max(1f, spec.Radius), struck);
                struck.RemoveAll(c => !CanHit(caster, c, spec.HitPlayers));
            }
            Casting++;
            try
            {
                for (int n = 0; n < Mathf.Max(1, spec.Count); n++)
                {
                    foreach (Character victim in struck)
                    {
                        if (victim && !victim.IsDead())
                        {
                            victim.Damage(Blow(caster, spec, victim));
                        }
                    }
                }
            }
            finally
            {
                Casting--;
            }
            if (!string.IsNullOrEmpty(spec.Prefab))
            {
                FxApi.Show(spec.Prefab, at, Quaternion.LookRotation(look), spec.Scale > 0f ? spec.Scale : 1f, 4f);
            }
        }

        /// <summary>The game's effect the main mod shows for a kind of cast in an element.</summary>
        public static string DefaultPrefab(CastKind kind, HitData.DamageType element)
        {
            bool shot = kind == CastKind.Shot || kind == CastKind.Bolt || kind == CastKind.Projectile;
            switch (element)
            {
                case HitData.DamageType.Frost: return shot ? "staff_iceshard_projectile" : "fx_fenring_icenova";
                case HitData.DamageType.Lightning: return shot ? "staff_lightning_projectile" : "fx_chainlightning_spread";
                case HitData.DamageType.Poison: return shot ? "staff_fireball_projectile" : "vfx_BombBlob_explode_poison";
                case HitData.DamageType.Spirit: return shot ? "staff_fireball_projectile" : "vfx_ghost_hit";
                case HitData.DamageType.Fire: return shot ? "staff_fireball_projectile" : "fx_fireball_staff_explosion";
                default: return shot ? "staff_fireball_projectile" : "vfx_sledge_hit";
            }
        }

        /// <summary>Whether the game has a prefab of that name.</summary>
        public static bool PrefabKnown(string name)
        {
            return !string.IsNullOrEmpty(name) && ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null;
        }

        /// <summary>Whether the item is one of the main mod's Jarl weapons.</summary>
        public static bool IsJarl(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData.TryGetValue(JarlKey, out string jarl) && jarl == "1";
        }

        /// <summary>The legend of a legendary item, or "" for any other.</summary>
        public static string LegendId(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData.TryGetValue(LegendKey, out string legend) ? legend ?? "" : "";
        }

        /// <summary>Lets an add-on scale each part of a weapon power (for example "bar"), under its own name.</summary>
        public static void SetPartScale(string owner, Func<Player, ItemDrop.ItemData, string, float> scale)
        {
            if (scale == null)
            {
                PartScales.Remove(owner);
            }
            else
            {
                PartScales[owner] = scale;
            }
        }

        /// <summary>The share of a weapon power's part that is dealt: every add-on's scale multiplied.</summary>
        public static float PartScale(Player player, ItemDrop.ItemData item, string part)
        {
            float scale = 1f;
            foreach (Func<Player, ItemDrop.ItemData, string, float> one in PartScales.Values)
            {
                scale *= one(player, item, part);
            }
            return scale;
        }

        /// <summary>Raises a combat word ("swing", "hit", "kill", "parry", "block", "full_bar") for every listener.</summary>
        public static void Trigger(Player player, ItemDrop.ItemData item, string word, Character target, Vector3 point)
        {
            if (Triggered == null)
            {
                return;
            }
            foreach (Action<Player, ItemDrop.ItemData, string, Character, Vector3> listener in Triggered.GetInvocationList())
            {
                try { listener(player, item, word, target, point); }
                catch (Exception ex) { MidgardApi.Log.LogError("A listener of the combat word " + word + " failed: " + ex); }
            }
        }

        /// <summary>Raises a loosed finisher of a legend for every listener.</summary>
        public static void LooseFinisher(string legend, bool done)
        {
            FinisherLoosed?.Invoke(legend, done);
        }

        // The first foe the power may hit whose body lies within reach of the line of aim.
        private static Character Along(Player caster, Vector3 from, Vector3 dir, float range, bool hitPlayers)
        {
            Character best = null;
            float bestAlong = range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || !CanHit(caster, c, hitPlayers))
                {
                    continue;
                }
                Vector3 to = c.GetCenterPoint() - from;
                float along = Vector3.Dot(to, dir);
                if (along > 0f && along <= bestAlong && (to - dir * along).magnitude <= c.GetRadius() + 0.5f)
                {
                    best = c;
                    bestAlong = along;
                }
            }
            return best;
        }

        private static HitData Blow(Player caster, CastSpec spec, Character victim)
        {
            HitData hit = new HitData();
            switch (spec.Element)
            {
                case HitData.DamageType.Blunt: hit.m_damage.m_blunt = spec.Damage; break;
                case HitData.DamageType.Slash: hit.m_damage.m_slash = spec.Damage; break;
                case HitData.DamageType.Pierce: hit.m_damage.m_pierce = spec.Damage; break;
                case HitData.DamageType.Fire: hit.m_damage.m_fire = spec.Damage; break;
                case HitData.DamageType.Frost: hit.m_damage.m_frost = spec.Damage; break;
                case HitData.DamageType.Lightning: hit.m_damage.m_lightning = spec.Damage; break;
                case HitData.DamageType.Poison: hit.m_damage.m_poison = spec.Damage; break;
                case HitData.DamageType.Spirit: hit.m_damage.m_spirit = spec.Damage; break;
                default: hit.m_damage.m_damage = spec.Damage; break;
            }
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir = (hit.m_point - caster.GetCenterPoint()).normalized;
            hit.m_pushForce = spec.Push;
            hit.m_staggerMultiplier = spec.Stagger;
            hit.m_skill = spec.Skill;
            hit.m_ranged = true;
            hit.SetAttacker(caster);
            return hit;
        }
    }
}
