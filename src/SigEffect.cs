using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// One spirit of the moment. SetLevel carries the granted share and the time, so the status ends
    /// when the hold ends.
    /// </summary>
    internal sealed class SigEffect : StatusEffect
    {
        internal int What;
        internal float Share;
        private bool OnFoe { get { return SigStatus.OnFoes(What); } }

        /// <summary>
        /// Sealed reaches a creature that is neither a player nor a boss; every other spirit lands only
        /// on the local player, and only while it is being granted.
        /// </summary>
        public override bool CanAdd(Character character)
        {
            if (character == null) return false;
            // Sealed needs no Granting flag; it may land on any creature that is not a player or a
            // boss.
            if (OnFoe) return !character.IsPlayer() && !character.IsBoss();
            return SigStatus.Granting && character == Player.m_localPlayer;
        }

        /// <summary>
        /// The share comes in thousandths, and the time is held between a tenth of a second and two minutes.
        /// </summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // 250 thousandths is a share of 0.25; anything out of range is clamped.
            Share = Mathf.Clamp(itemLevel / 1000f, 0f, 1f);
            // The time is held between a tenth of a second and two minutes.
            m_ttl = Mathf.Clamp(skillLevel, 0.1f, 120f);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // The drain runs only on the local player. At 200 max health it takes 3 a second, and
            // never below 1 health.
            if (What == SigStatus.Ragnarok && m_character != null
                && m_character == Player.m_localPlayer && !m_character.IsDead())
            {
                float drain = m_character.GetMaxHealth() * SigStatus.RagnarokDrain * dt;
                m_character.SetHealth(Mathf.Max(1f, m_character.GetHealth() - drain));
            }
        }

        /// <summary>Surge only: incoming damage is cut to 0.85 of itself.</summary>
        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (hit == null) return;
            // Only a hit with damage is cut; 0.85 is one minus SurgeGuard.
            if (What == SigStatus.Surge && hit.GetTotalDamage() > 0f)
                hit.ApplyModifier(0.85f);
        }

        /// <summary>Surge adds its share of speed, Dance its fixed share, and Sealed stops the body.</summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            switch (What)
            {
                case SigStatus.Surge:
                    // The speed share is capped at half: a share of 0.2 gives 1.2 times speed, 0.8
                    // still only 1.5.
                    speed *= 1f + Mathf.Clamp(Share, 0f, 0.5f);
                    break;
                case SigStatus.Dance:
                    // 1.15 is one plus DanceSpeed.
                    speed *= 1.15f;
                    break;
                case SigStatus.Sealed:
                    // Zero whatever the other statuses added.
                    speed = 0f;
                    break;
            }
        }

        /// <summary>Sealed has no jump in it.</summary>
        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            if (What == SigStatus.Sealed) jump = Vector3.zero;
        }

        /// <summary>Cloak cuts noise to its share.</summary>
        public override void ModifyNoise(float baseNoise, ref float noise)
        {
            if (What == SigStatus.Cloak) noise *= SigStatus.CloakShare;
        }

        /// <summary>Cloak cuts the stealth factor to the same share.</summary>
        public override void ModifyStealth(float baseStealth, ref float stealth)
        {
            if (What == SigStatus.Cloak) stealth *= SigStatus.CloakShare;
        }
    }
}
