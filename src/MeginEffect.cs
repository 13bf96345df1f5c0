using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // One status effect serves every megin work, told apart by What. Works held on other bodies
    // are asked about through Statuses.Holds; the local player's own rows are taken only while
    // Statuses is granting them.
    internal sealed class MeginEffect : StatusEffect
    {
        // which work this status effect carries; one definition serves them all
        internal int What;

        // how much the work is worth, read from the level it was granted with
        internal float Share;

        // how much is left to give out, for the one counting damage rather than time
        internal float Pool;

        // the element whose resistance this character reports
        internal HitData.DamageType Element = HitData.DamageType.Blunt;

        private float _beat;
        /// <summary>
        /// The SetLevel guard reads this so a held work on a player cannot be set or lengthened
        /// again.
        /// </summary>
        private bool _set;          // whether the level has been set once

        private bool Held
        {
            get { return Statuses.Holds(What); }
        }

        private bool OnPlayer
        {
            get { return m_character != null && m_character.IsPlayer(); }
        }

        public override bool CanAdd(Character character)
        {
            if (character == null) return false;
            // A work that is not held is only taken by the local player, and only while Statuses
            // is granting it.
            if (!Held) return Statuses.Granting && character == Player.m_localPlayer;

            // a creature takes it unless it is a boss
            if (!character.IsPlayer()) return !character.IsBoss();
            // a player only where this is the local one and control over them is allowed
            return character == Player.m_localPlayer && VictimGuard.ControlAllowed(Player.m_localPlayer);
        }

        // a held work on a player may not be wound back
        public override void ResetTime()
        {
            if (Held && OnPlayer) return;
            // A work that is not held is only restarted while Statuses is granting.
            if (!Held && !Statuses.Granting) return;

            base.ResetTime();
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // a held work on a player is set only once
            if (Held && OnPlayer && _set) return;
            if (!Held && !Statuses.Granting) return;
            bool fresh = !_set;
            _set = true;

            // The level is read as thousandths. For example, 250 gives a share of 0.25, and
            // anything from 1000 up gives 1.
            Share = Mathf.Clamp(itemLevel / 1000f, 0f, 1f);
            if (!Held)
            {
                Pool = Statuses.PendingPool;
                Element = Statuses.PendingElement;
            }

            // Skill 9999 or more marks a held work. With ttl set to 0 the work has no time limit,
            // and healing stops because the heal step needs a ttl above 0.
            if (skillLevel >= Statuses.Endless)
            {
                m_ttl = 0f;
                _beat = 0f;
                return;
            }

            // a held player is shut down for a span shortened by the PvP control setting
            float held = Mathf.Clamp(skillLevel, 0.1f, 120f);
            if (Held && OnPlayer)
            {
                held = Mathf.Max(0.1f, PvpMaths.ControlSeconds(held, PvpSettings.Control,
                    What == Statuses.Fettered ? 1.2f : 0f));
                VictimGuard.Held(held);
            }

            m_ttl = held;
            _beat = 0f;

            // a rider which shoves counts once, however long the effect then stands
            if (What == Statuses.Hushed && fresh && m_character != null)
            {
                m_character.Stagger(-m_character.transform.forward);
            }
        }

        // heals in beats of half a second rather than a drip of single points
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            if (What != Statuses.Mend || m_character == null || m_ttl <= 0f) return;

            _beat += dt;
            if (_beat < 0.5f) return;

            // Over the whole ttl this heals Share of max health. For example, a share of 0.3 over
            // 10 seconds heals 1.5% of max health every half second.
            float whole = Share * _beat / m_ttl;
            _beat = 0f;
            m_character.Heal(m_character.GetMaxHealth() * whole, true);
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null) return;

            switch (What)
            {
                case Statuses.Ironhide:
                    // a part of what is taken is kept off
                    if (Share <= 0f) break;
                    // At most three quarters of a hit is kept off, whatever the share.
                    hit.ApplyModifier(1f - Mathf.Clamp(Share, 0f, 0.75f));
                    break;

                case Statuses.Bulwark:
                    // harm first takes what the rope is still holding back; only the rest is dealt.
                    // Close once it is spent
                    float taken = hit.GetTotalDamage();
                    if (taken <= 0f || Pool <= 0f) break;
                    // For example, a 40 hit against a pool of 30 leaves a modifier of 0.25, so 10
                    // gets through.
                    float absorbed = Mathf.Min(Pool, taken);
                    Pool -= absorbed;
                    hit.ApplyModifier((taken - absorbed) / taken);
                    // A pool at or below 0.01 counts as spent, so leftover crumbs do not keep the
                    // work alive.
                    if (Pool <= 0.01f) End();
                    break;

                case Statuses.Foresight:
                    // the one blow kept off passes once, and only that one
                    if (hit.GetTotalDamage() <= 0f) return;
                    hit.ApplyModifier(0f);
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    End();
                    break;

                case Statuses.Marked:
                    // the blow lands harder by the share; on a player, blows tagged as the mod's own are
                    // left alone and the share is weighed by the PvP setting
                    if (Share > 0f && (!OnPlayer || !Blows.Tagged(hit)))
                    {
                        // The extra damage is capped at half, and on players it is further weighed
                        // by the PvP setting, capped at 1.
                        float share = Mathf.Clamp(Share, 0f, 0.5f);
                        if (OnPlayer) share *= Mathf.Min(1f,
                            PvpMaths.Share(PvpSettings.Scale, 10f, 200f));
                        hit.ApplyModifier(1f + share);
                    }
                    break;
            }
        }

        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            // report this character as resistant to the element, keeping any stronger standing
            if (What != Statuses.Skin) return;

            switch (Element)
            {
                case HitData.DamageType.Fire: modifiers.m_fire = Better(modifiers.m_fire); break;
                case HitData.DamageType.Frost: modifiers.m_frost = Better(modifiers.m_frost); break;
                case HitData.DamageType.Lightning: modifiers.m_lightning = Better(modifiers.m_lightning); break;
                case HitData.DamageType.Poison: modifiers.m_poison = Better(modifiers.m_poison); break;
                case HitData.DamageType.Spirit: modifiers.m_spirit = Better(modifiers.m_spirit); break;
            }
        }

        private static HitData.DamageModifier Better(HitData.DamageModifier had)
        {
            switch (had)
            {
                // Immune, Ignore and VeryResistant are already at least as strong, so they are
                // kept. Anything else becomes Resistant.
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore:
                case HitData.DamageModifier.VeryResistant:
                    return had;
                default:
                    return HitData.DamageModifier.Resistant;
            }
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            switch (What)
            {
                case Statuses.Rooted:
                case Statuses.Fettered:
                    speed = 0f;
                    break;
                case Statuses.Snared:
                    // A slow is capped at 90%, so the character can always move a little.
                    speed = speed * (1f - Mathf.Clamp(Share, 0f, 0.9f));
                    break;
            }
        }

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            if (What == Statuses.Rooted || What == Statuses.Fettered)
            {
                jump = Vector3.zero;
            }
        }

        // the guise scales noise and stealth by its share
        public override void ModifyNoise(float baseNoise, ref float noise)
        {
            if (What != Statuses.StanceHljod) return;
            // The share is kept to at least a tenth, so noise never drops to nothing.
            noise = noise * Mathf.Clamp(Share, 0.1f, 1f);
        }

        public override void ModifyStealth(float baseStealth, ref float stealth)
        {
            if (What != Statuses.StanceHljod) return;
            stealth = stealth * Mathf.Clamp(Share, 0.1f, 1f);
        }

        private void End()
        {
            // A ttl below the elapsed time makes the effect expire on its next update.
            m_ttl = 0.05f;
            m_time = 1f;
        }
    }
}
