using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Vengeance banks a share of the damage the player takes while it is up, up to a cap
    // built from Might. When its time runs out, what it holds comes back as one hit: a
    // spear throw for the heipt shape, otherwise a blast on everything around the player.
    //
    // The bar is shown for the whole held time and names what is in it.
    internal static class VengeanceStore
    {
        /// <summary>
        /// Bar id passed to BarApi.Add; Register adds the bar only once.
        /// </summary>
        internal const string BarId = "lodge_formb_store";

        /// <summary>
        /// Non-null exactly while a play is up. Busy reads it, and Bank banks only while it is set.
        /// </summary>
        private static Live _live;
        private static float _cap = 1f;
        private static float _stored;
        private static float _share;
        private static float _until;
        private static float _shownUntil;     // the bar lingers after a release long enough to read the word
        private static bool _registered;
        private static string _word;
        private static int _wordStored;
        private static int _wordCap;
        private static string _wordLanguage;

        private static readonly List<Character> Near = new List<Character>();

        // True while a play is running.
        internal static bool Busy { get { return _live != null; } }

        // What it holds, read for the bar.
        internal static float Stored { get { return _stored; } }

        // Adds the bar once.
        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            BarApi.Add(new BarSpec
            {
                Id = BarId,
                LabelToken = TextApi.Token("lodge_formb_bar"),
                Fill = new Color(0.72f, 0.20f, 0.18f, 1f),
                Visible = () => Player.m_localPlayer != null && (_live != null || Time.time < _shownUntil),
                Value = () => _stored,
                Max = () => Mathf.Max(1f, _cap),
                Word = Word,
            });
        }

        // The bar's caption, "twelve of ninety" rather than a ratio. Worked out again only
        // when the count, the cap or the language changes.
        private static string Word()
        {
            // Flooring shows only whole banked points, so a part point never changes the caption.
            int stored = Mathf.FloorToInt(_stored);
            int cap = Mathf.RoundToInt(_cap);
            string tongue = TextApi.Current();
            // _word is null until the first call. Otherwise the cached caption is reused only
            // while the count, the cap and the language all match.
            if (_word != null && stored == _wordStored && cap == _wordCap
                && tongue == _wordLanguage) return _word;
            _wordStored = stored;
            _wordCap = cap;
            _wordLanguage = tongue;
            _word = TextApi.T("lodge_formb_bar_word", stored, cap);
            return _word;
        }

        // ---------------- the play ----------------

        // Starts the bank. Nothing fires at the start -- the hit is aimed once, at the end.
        internal static bool Run(Player player, Live live)
        {
            Built b = live.Built;
            float power = FormsB.Power(live);
            float life = Mathf.Max(1f, b.Time);

            _live = live;
            _stored = 0f;
            // The cap is fixed at the start of the play. Damage banked later cannot raise it.
            _cap = FormsBRules.StoreCap(b.Might) * FormsBRules.Factor(live.Own, live.Shape.family);
            // At most half of each taken hit is banked. For example, Amount 0.3 at power 2 gives
            // 0.6, which is clamped to 0.5.
            _share = Mathf.Clamp(b.Amount * power, 0f, 0.5f);
            _until = Time.time + life;

            // The share is also carried by the buff for the length of the play.
            FormEffects.Give(player, FormEffects.Store, Mathf.RoundToInt(_share * 1000f), life);
            live.Struck++;
            Looks.Play(live.Shape.id, live.Def.element, player.transform.position,
                player.transform.forward, true, live.Size, life);
            FormsB.Say(player, "lodge_formb_store_open", Mathf.RoundToInt(life));
            return true;
        }

        // Banks part of a taken hit while the play is up. Called from the damage gate.
        internal static float Bank(float damage)
        {
            // Past _until nothing more is banked, even in the frame before Tick ends the play.
            if (_live == null || Time.time > _until) return 0f;
            return FormsBRules.Bank(ref _stored, damage, _share, _cap);
        }

        // Called once a frame. Ends the play when its time is up, or at once when the player
        // dies or the form is no longer open.
        internal static void Tick(Player player)
        {
            if (_live == null) return;

            if (player.IsDead() || !FormsBSettings.Open("forms_vengeance"))
            {
                // Dying or closing the form drops the bank with no hit and hides the bar at once.
                Forget();
                return;
            }

            if (Time.time < _until) return;

            // The play is copied out and _live cleared before the hit lands, so Bank stops adding
            // and Busy reads false during the release.
            Live live = _live;
            float stored = _stored;
            _live = null;
            _shownUntil = Time.time + 2f; // held a moment longer, so the result can be read
            FormEffects.Drop(player, FormEffects.Store);

            // Less than one whole point counts as empty. _stored is left as it was, so the
            // lingering bar shows what was held.
            if (stored < 1f)
            {
                FormsB.Say(player, "lodge_formb_store_empty");
                return;
            }

            Built b = live.Built;

            // What one point of Might makes of damage, and so what the stored figure comes to.
            float per = b.Damage / Mathf.Max(1f, b.Might);
            float hit = FormsBRules.Release(stored, per, _cap);

            if (live.Shape.id == "heipt")
            {
                // A spear: the stored hit rides out as a copy of the play.
                Live pick = new Live
                {
                    Slot = live.Slot,
                    Def = live.Def,
                    Shape = live.Shape,
                    Sworn = live.Sworn,
                    Built = b.Copy(),
                    Own = live.Own,
                    Element = HitData.DamageType.Damage,
                    Tier = live.Tier,
                    Size = live.Size,
                };

                // Damage is what the stored hit changes; the push stays the shape's own.
                pick.Built.Damage = hit;
                pick.Built.Push = b.Push;

                // The spear gets its own Built copy, so setting its damage leaves the finished
                // play's figures untouched.
                Riders.Add(pick, 8f, true, true, Statuses.Armed);
                Statuses.Grant(player, Statuses.Armed, 0f, 8f);

                Looks.Play(live.Shape.id, live.Def.element, player.GetCenterPoint(),
                    Vector3.up * 0.5f, true, live.Size);
                FormsB.Say(player, "lodge_formb_store_blow", Mathf.RoundToInt(hit));
                return;
            }

            // Everything else is a blast around the player. HitWatch brackets the hits so that
            // this play is not counted back as damage taken.
            Vector3 at = player.transform.position;
            // Leave sits in finally, so the watch is closed even if a strike throws.
            Live guard = HitWatch.Enter(live);
            try
            {
                // The blast reaches at least 2 metres. Near is a shared list that InRange fills
                // here.
                Blows.InRange(player, at, Mathf.Max(2f, b.Radius), live.HitPlayers, Near);
                foreach (Character target in Near)
                {
                    Blows.Strike(player, target, hit, HitData.DamageType.Damage,
                        b.Push, Mathf.Max(1f, b.Stagger),
                        target.transform.position - at, live.HitPlayers);
                }
                // Emptied after use, so the shared list holds no characters between plays.
                Near.Clear();
            }
            finally
            {
                HitWatch.Leave(guard);
            }

            Looks.Play(live.Shape.id, live.Def.element, at, Vector3.up * 0.5f, true, live.Size);
            FormsB.Say(player, "lodge_formb_store_blast", Mathf.RoundToInt(hit));
        }

        /// <summary>
        /// Clears everything, including the linger time, so the bar disappears at once.
        /// </summary>
        internal static void Forget()
        {
            _live = null;
            _stored = 0f;
            _until = 0f;
            _shownUntil = 0f;
        }
    }
}
