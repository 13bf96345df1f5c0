using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Bifrost. The first cast sets the mark where the caster stands and says so, and costs no cooldown.
    /// The second steps there and spends the mark, as long as the caster is within reach of it and may
    /// pass a portal.
    /// </summary>
    internal sealed class Bifrost : SigBase
    {
        /// <summary>
        /// The id also names this spell's entry in the visuals and the text keys.
        /// </summary>
        public override string Id { get { return "bifrost"; } }

        /// <summary>
        /// Static, so one mark serves every cast of this spell in the process. _markUntil starts at
        /// zero, so the first cast always sets a mark.
        /// </summary>
        private static Vector3 _mark;
        private static float _markUntil;   // past this the mark is gone and the next cast sets a new one

        public override bool Run(Player player, Live live)
        {
            if (Time.time >= _markUntil)
            {
                _mark = player.transform.position;
                // The mark lives between 30 s and 15 minutes; a built time of 5 still gives 30 s.
                _markUntil = Time.time + Mathf.Clamp(live.Built.Time, 30f, 900f);
                // Setting the mark spends no cooldown, so the step can follow straight away.
                Signatures.NoCooldown(live.Slot);
                Say(player, "lodge_cast_sig_bifrost_set");
                Signatures.Play(player, live, _mark, Vector3.forward, 0f);
                return true;
            }
            // Reach is never under 20 m, whatever the built range.
            if (Vector3.Distance(player.transform.position, _mark) > Mathf.Max(20f, live.Built.Range))
                return Refuse("lodge_cast_sig_bifrost_far");

            // carrying what a portal will not take stops a trip the same way it stops a portal
            if (!player.IsTeleportable(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)))
                return Refuse("lodge_cast_sig_bifrost_heavy");

            Vector3 from = player.transform.position;
            Signatures.Play(player, live, from, Vector3.forward, 0f);
            Step(player, _mark);
            _markUntil = 0f;                 // the mark is spent the moment the rider lands

            // This is the landing effect, played at the mark after the step.
            Looks.Play(Id, Element(live), _mark, Vector3.forward, true, live.Size);
            return true;
        }

        private static void Step(Player player, Vector3 to)
        {
            // Landing 0.3 above the mark keeps the feet clear of the surface the mark was taken
            // on.
            Vector3 at = to + Vector3.up * 0.3f;

            // the character is what steps; the camera is parented under it and comes along
            player.transform.position = at;

            // A character carries a rigidbody, and the physics step writes the position back from it,
            // so a transform move by itself is undone on the next fixed step. Moving the body is what
            // makes the step stick, and zeroing the speed stops the character sliding after it.
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
            // Pushes the moved transforms into physics now, so queries before the next step see
            // the new place.
            Physics.SyncTransforms();
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            Vector3 foot = SignatureFx.Ground(at);
            // pillars of light round the foot, one per band of the spectrum
            for (int k = 0; k < Bands.Length; k++)
            {
                // With six bands the pillars stand 60 degrees apart.
                float a = k * Mathf.PI * 2f / Bands.Length;
                Vector3 t = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.95f;
                // Each pillar leans inward, its top at 0.45 of the foot radius and 16 up.
                SignatureFx.Line(foot + t, foot + t * 0.45f + Vector3.up * 16f, Bands[k],
                    SignatureFx.Light ? 0.18f : 0.26f, 1.4f);
            }
            // Bands[4] is the fifth band, so Bands must keep at least five colours.
            SignatureFx.Ring(foot, 0.4f, 3f, Bands[4], 0.9f, 0.3f);
            SignatureFx.Ring(foot, 1.6f, 1.6f, SignatureFx.Rune, 0.8f, 0.2f, 6f);
            // and the runes at the base of it
            for (int k = 0; k < 6; k++)
            {
                // Six runes at 60 degree steps, each running from 1.2 to 2.0 out from the foot.
                float a = k * Mathf.PI / 3f;
                Vector3 t = foot + new Vector3(Mathf.Cos(a), 0.15f, Mathf.Sin(a)) * 1.2f;
                Vector3 u = foot + new Vector3(Mathf.Cos(a), 0.15f, Mathf.Sin(a)) * 2.0f;
                SignatureFx.Line(t, u, SignatureFx.Rune, 0.16f, 3f);
            }
        }

        /// The bands of the bow, warm to cool, which is the whole visual identity of the spell.
        internal static readonly Color[] Bands =
        {
            new Color(0.85f, 0.35f, 0.30f),
            new Color(0.90f, 0.60f, 0.30f),
            new Color(0.90f, 0.85f, 0.40f),
            new Color(0.40f, 0.80f, 0.45f),
            new Color(0.40f, 0.60f, 0.90f),
            new Color(0.60f, 0.45f, 0.85f),
        };
    }
}
