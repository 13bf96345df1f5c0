using System.Collections;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Gandr, the staff: a creature that can be seen to be held. A small one that is not yet tame
    /// becomes tame and follows you, and after the time the release gives it back to the wild.
    /// </summary>
    internal sealed class Gandr : SigBase
    {
        /// <summary>
        /// The id also names this spell's entry in the visuals and the text keys.
        /// </summary>
        public override string Id { get { return "gandr"; } }

        /// <summary>
        /// Serves both as the health cap for a small creature and as the longest hold in seconds.
        /// </summary>
        internal const float Limit = 60f;

        internal static bool Small(float maxHealth, bool boss, bool player)
        {
            // Health must be positive; exactly 60 still counts as small.
            return !boss && !player && maxHealth > 0f && maxHealth <= Limit;
        }

        public override string Ready(Player player, Live live)
        {
            // first whether there is a target at all, then whether it is small enough and still wild
            string seen = Signatures.Target(player, live, false);
            // A non-empty answer is the refusal key from Target; an empty one means a target is
            // there.
            if (seen.Length > 0) return seen;
            Character beast = live.Target;
            // Health is judged per level: 90 at level 3 is 30, which is small. The Max keeps a
            // level of 0 from dividing by zero.
            if (!Small(beast.GetMaxHealth() / Mathf.Max(1, beast.GetLevel()), beast.IsBoss(), beast.IsPlayer())
                || beast.IsTamed())
                return "lodge_cast_sig_gandr_big";
            return "";
        }

        public override bool Run(Player player, Live live)
        {
            Character beast = live.Target;
            ZNetView view = beast.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            // Release only untames while this client still owns the creature.
            if (!view.IsOwner()) view.ClaimOwnership();
            beast.SetTamed(true);
            MonsterAI ai = beast.GetComponent<MonsterAI>();
            if (ai != null) ai.SetFollowTarget(player.gameObject);
            live.Struck++;
            MidgardApi.Run(Release(beast, live.Built.Time));
            Signatures.Play(player, live, beast.transform.position,
                Flat(beast.transform.position - player.transform.position) * Mathf.Max(1.05f, live.Built.Time), 0f);
            return true;
        }

        private static IEnumerator Release(Character foe, float seconds)
        {
            // The hold runs between 3 and 60 s; a built time of 1 still holds for 3.
            yield return new WaitForSeconds(Mathf.Clamp(seconds, 3f, Limit));
            if (foe == null || foe.IsDead()) yield break;
            ZNetView view = foe.GetComponent<ZNetView>();
            // If ownership has moved on meanwhile, the creature is left tame.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                foe.SetTamed(false);
                MonsterAI ai = foe.GetComponent<MonsterAI>();
                if (ai != null) ai.SetFollowTarget(null);
            }
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            // The held creature is found again near the effect point; with none in 3 m nothing is
            // drawn.
            Character held = SignatureFx.Nearest(at + Vector3.up * 0.5f, who, 3f);
            Color hue = Color.Lerp(SignatureFx.Rune, tone, 0.4f);
            float seconds = Mathf.Clamp(dir.magnitude, 1.05f, Limit);     // "how long you hold" is distance, as everywhere
            MidgardApi.Run(Strings(who, held, hue, seconds));
        }

        /// <summary>
        /// The strings the caster has drawn over the beast: the cage around it, and a line of thread
        /// from each to the runes, so it is plain that it is held and held by you. For the whole hold,
        /// whatever it is, not a shorter burst of it.
        /// </summary>
        private static IEnumerator Strings(Character who, Character held, Color hue, float seconds)
        {
            float until = Time.time + seconds;
            if (held != null)
            {
                SignatureFx.Hit("", held.GetCenterPoint(), hue, 1f);
                Layers.Glyph(held.transform.position, hue, Mathf.Max(1.2f, held.GetRadius() + 0.9f), seconds,
                    0.5f, held.transform);
                Layers.Motes(held.transform.position, hue, Mathf.Max(0.4f, held.GetRadius()), 8, 0.7f, seconds,
                    held.transform);
            }
            while (Time.time < until && held != null && !held.IsDead())
            {
                Vector3 t = held.transform.position + Vector3.up * 4f;
                Vector3 right = held.transform.right;
                SignatureFx.Line(t - right * 0.7f, t + right * 0.7f, new Color(hue.r, hue.g, hue.b, 0.6f), 0.08f, 0.6f);
                // a V of three threads going down to the spell
                for (int k = -1; k <= 1; k++)
                    SignatureFx.Line(t + right * 0.55f * k, held.GetCenterPoint() + right * 0.25f * k,
                        new Color(hue.r, hue.g, hue.b, 0.55f), 0.06f, 0.6f);
                if (who != null && Vector3.Distance(who.transform.position, held.transform.position) < 25f)
                    SignatureFx.Line(SignatureFx.HandOf(who), t, new Color(hue.r, hue.g, hue.b, 0.35f), 0.05f, 0.6f);
                // Lines last 0.6 s and are redrawn every 0.5 s, so the strings never blink out.
                yield return new WaitForSeconds(0.5f);
            }
        }
    }
}
