using System;
using System.Collections;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Hulin. The Allfather's mask. Creatures close by that had the caster as their target lose it,
    /// and the cloak status holds for the life of the spell. It is done the moment the caster attacks.
    /// </summary>
    internal sealed class Hulin : SigBase
    {
        public override string Id { get { return "hulin"; } }

        /// <summary>
        /// Per instance, so Tick is added once for each Hulin made, not once per cast.
        /// </summary>
        private bool _hooked;

        public override bool Run(Player player, Live live)
        {
            if (!_hooked)
            {
                _hooked = true;
                // Once added, Tick stays and watches the local player every tick.
                Signatures.Ticks.Add(Tick);
            }
            // The share is 0 because Cloak uses the fixed CloakShare, not a granted one.
            SigStatus.Grant(player, SigStatus.Cloak, 0f, live.Built.Time);

            foreach (Character c in Character.GetAllCharacters())
            {
                // Players and anything without a MonsterAI are skipped; only creatures within 40 m
                // are touched.
                MonsterAI ai = c != null && !c.IsPlayer() ? c.GetComponent<MonsterAI>() : null;
                if (ai == null || Vector3.Distance(c.transform.position, player.transform.position) > 40f)
                    continue;
                // m_targetCreature is reached by reflection. Only a target that is the caster is
                // cleared; other targets are left alone.
                Traverse target = Traverse.Create(ai);
                if (target.Field("m_targetCreature").GetValue<Character>() == player)
                    target.Field("m_targetCreature").SetValue(null);
            }
            Signatures.Play(player, live, player.transform.position, player.transform.forward, 0f);
            return true;
        }

        private static void Tick(float dt)
        {
            Player me = Player.m_localPlayer;
            // The Has check makes the break fire once per cloak, not on every tick of the attack.
            if (me != null && me.InAttack() && SigStatus.Has(me, SigStatus.Cloak))
            {
                SigStatus.Drop(me, SigStatus.Cloak);
                me.Message(MessageHud.MessageType.TopLeft, TextApi.T("lodge_cast_sig_hulin_broke"));
                // A dir of length 2 is over the 1.5 that Show reads as the broken mask, so this
                // draws the rings, not the haze.
                Looks.Play("hulin", "megin", me.transform.position, me.transform.forward * 2f, true, 1f);
            }
        }

        public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            Color shimmer = Color.Lerp(SignatureFx.Smoke, tone, 0.35f);

            // the broken mask: two rings on the ground where it fell
            if (dir.magnitude > 1.5f)
            {
                Vector3 foot = SignatureFx.Ground(at);
                SignatureFx.Ring(foot, 0.3f, 4.0f, shimmer, 0.8f, 0.3f);
                SignatureFx.Ring(foot, 0.2f, 2.6f, Color.white, 0.6f, 0.15f);
                return;
            }
            // or a haze about the caster while it holds
            ShapeInfo shape = Catalog.Shape(Id);
            // The haze lasts the catalog time of the shape, or 15 s if the catalog has none.
            MidgardApi.Run(Shimmer(who, shimmer, shape != null ? shape.time : 15f));
        }

        /// <summary>
        /// Shimmer: a faint glow on the hand, a disc and motes about the body, and streaks of haze
        /// rising round it while the mask holds.
        /// </summary>
        private static IEnumerator Shimmer(Character who, Color shimmer, float seconds)
        {
            SignatureFx.Ring(SignatureFx.Ground(who.transform.position), 2.6f, 0.3f, shimmer, 0.9f, 0.2f);
            SignatureFx.Look("wear_hand", who.GetCenterPoint(), shimmer, 0.9f, 1.5f, who.transform);
            Layers.Disc(who.transform.position, shimmer, 2.2f, 0.9f, 0.3f);
            // The motes last at most 4 s, however long the haze runs.
            Layers.Motes(who.transform.position, shimmer, 0.5f, 10, 0.9f, Mathf.Min(seconds, 4f), who.transform);
            float born = Time.time;
            float until = born + seconds;
            // The haze stops at its time, when the character is gone, or at death.
            while (Time.time < until && who != null && !who.IsDead())
            {
                // on the caster it ends when the status does, after a second's grace for it to land
                if (who == Player.m_localPlayer && Time.time > born + 1f && !SigStatus.Has(who, SigStatus.Cloak))
                    yield break;
                Vector3 at = who.transform.position;
                // Three streaks per pulse in light mode, six otherwise, a pulse every 0.35 s.
                for (int m = 0, n = SignatureFx.Light ? 3 : 6; m < n; m++)
                {
                    float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    Vector3 t = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.55f;
                    PowerFx.Streak(t + Vector3.up * UnityEngine.Random.Range(0f, 0.6f),
                        t + Vector3.up * UnityEngine.Random.Range(1.2f, 2.0f), shimmer, 0.1f, 0.5f, 0.35f);
                }
                yield return new WaitForSeconds(0.35f);
            }
        }
    }
}
