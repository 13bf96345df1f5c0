/*
 * Keeps a shared list of timed marks laid on creatures, loose items or a creature kind, and drives
 * each mark from the caster's Tick until it ends. Ready checks a cast first. Run reads the art's
 * keys to pick a variant, fills an ArtMark and adds it to All. Tick then calls Step on each live
 * mark at most four times a second, and Step hands off to the variant's helper by the same keys.
 * Mark deadlines are measured against Now, so Hurry brings them all closer at once. End only flags
 * a mark; Tick removes flagged marks, and brands written to a creature's ZDO are read back by Scan
 * on allies' clients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Signature B. Marks, verses and omens on a timer.
    internal sealed class MarkKind : OffenceKind
    {
        // Tags written onto the creature itself, so every client reads the same value.
        internal const string BrandKey = "MPL_ArtB_Brand";
        /// <summary>
        /// Set to "1" by Sting when a sting is held out of range long enough to break; Ready then
        /// refuses to sting that creature again.
        /// </summary>
        internal const string StungKey = "MPL_ArtB_Stung";
        /// <summary>
        /// Step numbers passed through Off.Play to Show, which picks the effect by them; dir and f
        /// carry different data for each step.
        /// </summary>
        private const int StepMark = 0;
        private const int StepPulse = 1;
        private const int StepBlow = 2;
        private const int StepLink = 3;
        private const int StepFamiliars = 4;
        private const int StepPuppet = 5;
        /// <summary>
        /// Seconds between Step passes, gated on real Time.time in Tick; Sting and Puppet also
        /// treat it as the length of one pass.
        /// </summary>
        private const float Beat = 0.25f;
        /// <summary>
        /// Reach used for touch arts when the built range is not set.
        /// </summary>
        private const float TouchRange = 3.5f;
        /// <summary>
        /// Off.Next picks an index from 0 to 2 into this array; the chosen word is also the suffix
        /// of the announcement key and the case Heart tests.
        /// </summary>
        private static readonly string[] Rules = { "flee", "help", "heal" };
        /// <summary>
        /// Static, so all MarkKind instances share one list; End only flags a mark as Done and
        /// Tick's loop is the only place entries leave, apart from Forget.
        /// </summary>
        private static readonly List<ArtMark> All = new List<ArtMark>();
        /// <summary>
        /// Scratch list reused by Kin, Heart and Puppet; each clears it before and after use, so
        /// results never carry over between callers.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        /// <summary>
        /// Map pins for creatures branded by allies, keyed by ZDO id, so Scan can move them on
        /// later passes or drop them when the brand is gone.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> Shared =
            new Dictionary<ZDOID, Minimap.PinData>();

        // Time pushed forward on top of Time.time. It only ever grows until Forget resets it.
        internal static float Skew;
        /// <summary>
        /// Next real-time moment for a Step pass; because it uses Time.time, Skew changes mark
        /// deadlines but not how often they are checked.
        /// </summary>
        private static float _beatAt;
        /// <summary>
        /// Next real-time moment for a Scan, two seconds apart.
        /// </summary>
        private static float _scanAt;

        public override string Id
        {
            get { return "mark_trigger"; }
        }

        /// <summary>
        /// Clock for every mark's Start, Next and Until; e.g. Time.time 100 with Skew 30 reads as
        /// 130.
        /// </summary>
        internal static float Now
        {
            get { return Time.time + Skew; }
        }

        internal static int Count
        {
            get { return All.Count; }
        }

        internal static void Hurry(float seconds)
        {
            // Negative input is clamped to zero so the clock never goes back; e.g. Hurry(10) makes
            // a mark due in 12 seconds fall due in 2.
            Skew += Mathf.Max(0f, seconds);
        }

        /// <summary>
        /// Ends each live mark on the given creature and returns how many; the entries stay in All
        /// until the next Tick pass, so Count still includes them until then.
        /// </summary>
        internal static int Clear(Character who)
        {
            var gone = 0;
            foreach (ArtMark mark in All)
            {
                if (mark.Done || mark.Foe != who) continue;
                End(mark);
                gone++;
            }
            return gone;
        }

        /// <summary>
        /// Returns the first live mark of the art in list order; with no foe given any foe matches,
        /// which is how trigger, pair and puppet casts find their single mark.
        /// </summary>
        private static ArtMark Find(ArtInfo art, Character foe = null)
        {
            foreach (ArtMark mark in All)
            {
                if (mark.Done || mark.Art != art) continue;
                if (foe == null || mark.Foe == foe) return mark;
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string to allow the cast, otherwise a text key giving the reason; the
        /// checks run in order and the first match decides.
        /// </summary>
        public override string Ready(Player player, Live live, ArtInfo art)
        {
            if (art.Has("trigger"))
            {
                // A second cast sets off the mark already laid, so it needs no target.
                if (Find(art) != null) return "";
            }
            // The puppet passes too when one is already running, since the second cast only ends
            // it and rebounds.
            if (art.B("puppet", false) && Find(art) != null) return "";
            // A pair accepts either a creature within 20 metres, where Off.Target returns empty,
            // or a loose item found by Thing.
            if (art.B("pair", false))
            {
                if (Off.Target(player, live, 20f, true).Length == 0) return "";
                if (Thing(player) == null) return "lodge_cast_no_target";
                return "";
            }
            // Built range wins when set; otherwise a touch art reaches 3.5 metres and any other
            // art 18.
            float reach = live.Built.Range > 0f
                ? live.Built.Range
                : (art.B("touch", false) ? TouchRange : 18f);
            string bad = Off.Target(player, live, reach, !art.B("bossImmune", false));
            if (bad.Length > 0) return bad;
            if (art.B("bossImmune", false) && live.Target.IsBoss()) return "lodge_arts_b_too_strong";
            // A sting can be laid on any one creature only until it has once been broken.
            if (art.Has("deathTimer") && Tagged(live.Target, StungKey)) return "lodge_arts_b_stung_before";
            // The loan must still be payable after the cast's own cost: Megin 50, cost 15 and loan
            // 20 leave 35, which passes.
            if (art.Has("loan") && Lodge.Megin - live.Cost < art.F("loan", 20f))
                return "lodge_cast_no_megin";
            return "";
        }

        // What the sender is looking at, as long as it is a loose item rather than a piece
        // or a creature.
        private static Transform Thing(Player player)
        {
            RaycastHit hit;
            // Casts 20 metres from the eyes against solid layers plus the item layer, ignoring
            // trigger colliders; a miss or a hit without a rigidbody gives null.
            if (!Physics.Raycast(player.GetEyePoint(), Off.Look(player), out hit, 20f,
                Blows.Solid | LayerMask.GetMask("item"), QueryTriggerInteraction.Ignore)) return null;
            Rigidbody body = hit.collider != null ? hit.collider.attachedRigidbody : null;
            // Bodies that belong to a build piece or a creature are turned down, so only free
            // items count.
            if (body == null || body.GetComponentInParent<Piece>() != null
                || body.GetComponentInParent<Character>() != null) return null;
            return body.transform;
        }

        /// <summary>
        /// Returns true whenever the cast is used up, including the early branches that set off,
        /// end or defuse an existing mark; failures go through Off.Refuse. Off.Prime runs before
        /// any branch.
        /// </summary>
        public override bool Run(Player player, Live live, ArtInfo art)
        {
            Off.Prime(live, art);
            // Trigger and pair marks take their own paths and never reach the generic mark built
            // below.
            if (art.Has("trigger")) return Fist(player, live, art);
            if (art.B("pair", false)) return Pair(player, live, art);
            // A second cast of the puppet ends it and rebounds on the sender.
            if (art.B("puppet", false))
            {
                ArtMark doll = Find(art);
                if (doll != null)
                {
                    Rebound(player, doll);
                    return true;
                }
            }
            Character foe = live.Target;
            // Every variant below needs a living target.
            if (foe == null || foe.IsDead()) return Off.Refuse("lodge_cast_no_target");
            // The same countdown laid a second time on the same foe is defused.
            if (art.Has("countdownTicks"))
            {
                ArtMark burning = Find(art, foe);
                if (burning != null)
                {
                    // Ending the burning mark means its blow never lands, and the cast lays
                    // nothing new.
                    End(burning);
                    Off.Say(player, "lodge_arts_b_defused");
                    Off.Play(player, art, StepPulse, foe.GetCenterPoint(), Vector3.up, 0f, true);
                    return true;
                }
            }
            // Next one second out delays the first periodic action by a second; the variants below
            // overwrite Until, Spot or Value as they need.
            var mark = new ArtMark
            {
                Art = art, Live = live, Foe = foe, Start = Now, Next = Now + 1f,
                Spot = foe.transform.position
            };
            // Built time if set, else 15 seconds, kept within 3 to 3600.
            mark.Until = Now + Mathf.Clamp(live.Built.Time > 0f ? live.Built.Time : 15f, 3f, 3600f);
            // Verse marks are added to All only later by Carve, once the text is known; Until is
            // already fixed here, so time spent typing counts against it.
            if (art.Has("lineMin")) return Verses(player, mark);
            // Only the first matching key in this chain picks the variant; Step tests similar keys
            // in its own order.
            if (art.S("kind", "") == "creatureType")
            {
                // The foe's prefab name becomes the cursed kind and the caster's position the
                // spot; the curse lasts the art's time, default 1200 seconds, clamped to 10
                // through 3600.
                mark.Kind = Utils.GetPrefabName(foe.gameObject);
                mark.Until = Now + Mathf.Clamp(art.F("time", 1200f), 10f, 3600f);
                mark.Spot = player.transform.position;
                Off.Say(player, "lodge_arts_b_kin_cursed");
            }
            else if (art.Has("countdownTicks"))
            {
                // E.g. 6000 ticks at 0.1 seconds give 600 seconds, clamped to 5 through 3600, and
                // 600 is what the player is told.
                mark.Until = Now + Mathf.Clamp(art.F("countdownTicks", 6000f) * art.F("tickSeconds", 0.1f), 5f, 3600f);
                Off.Say(player, "lodge_arts_b_count", Mathf.RoundToInt(mark.Until - Now));
            }
            else if (art.Has("loan"))
            {
                // The loan is taken from Megin now; Value tracks what has been repaid, starting at
                // zero, and the mark can run up to an hour unless Debt seals it earlier.
                Lodge.SpendMegin(art.F("loan", 20f));
                mark.Value = 0f;
                mark.Until = Now + 3600f;
                Off.Say(player, "lodge_arts_b_loan");
            }
            else if (art.S("rule", "") == "stated")
            {
                // One of the three rules is picked; breaking it kills the foe.
                mark.Rule = Rules[Off.Next(player, art, Rules.Length)];
                // Low, Spot and Value are the baselines Heart checks: starting health for the heal
                // rule, starting distance for the flee rule.
                mark.Low = foe.GetHealth();
                mark.Spot = foe.transform.position;
                mark.Value = Vector3.Distance(foe.transform.position, player.transform.position);
                Off.Say(player, "lodge_arts_b_rule_" + mark.Rule);
            }
            else if (art.Has("deathTimer"))
            {
                // DeathCount turns the base timer and the foe's maximum health into seconds, with
                // the weakerShorter flag passed through.
                mark.Until = Now + OffenceMaths.DeathCount(art.F("deathTimer", 300f), foe.GetMaxHealth(), art.B("weakerShorter", false));
                Off.Say(player, "lodge_arts_b_count", Mathf.RoundToInt(mark.Until - Now));
            }
            else if (art.B("puppet", false))
            {
                // The doll lasts 15 seconds and is set on the floor beside the foe on the caster's
                // side; StepPuppet gets the doll spot, the direction to the foe and 15 as its
                // duration.
                mark.Until = Now + 15f;
                mark.Spot = Off.Floor(foe.transform.position + Off.Flat(player.transform.position - foe.transform.position) * 2f);
                Off.Play(player, art, StepPuppet, mark.Spot, foe.transform.position - mark.Spot, 15f, true);
            }
            else if (art.B("sharedTrack", false))
            {
                // The brand lives on the creature, carrying the caster and the end of the count,
                // so allies' clients can read it without anything being sent.
                Tag(foe, BrandKey, player.GetPlayerID().ToString(CultureInfo.InvariantCulture)
                    + "|" + mark.Until.ToString("0", CultureInfo.InvariantCulture));
            }
            else if (art.Has("familiars"))
            {
                // Between 2 and 30 seconds, default 8; the duration rides in the length of the
                // direction vector and the familiar count in f for Show.
                mark.Until = Now + Mathf.Clamp(art.F("time", 8f), 2f, 30f);
                Off.Play(player, art, StepFamiliars, foe.GetCenterPoint(),
                    Vector3.up * (mark.Until - Now), art.I("familiars", 3), true);
            }
            // Added before Apply; Apply with first set runs the one-time curse for kin marks and
            // starts the status effects of the others.
            All.Add(mark);
            Off.Play(player, art, StepMark, foe.GetCenterPoint(),
                player.transform.position - foe.transform.position, foe.GetHeight(), true);
            Apply(player, mark, true);
            return true;
        }

        // The first cast lays the mark, the second sets it off.
        private bool Fist(Player player, Live live, ArtInfo art)
        {
            // Any live mark of this art counts as the laid one, on whatever foe it sits.
            ArtMark old = Find(art);
            if (old != null)
            {
                // The blow needs a living foe and uses coef 1.3 and the built radius or 3, but the
                // mark ends either way.
                if (old.Foe != null && !old.Foe.IsDead())
                    Blow(player, old, art.F("coef", 1.3f), live.Built.Radius > 0f ? live.Built.Radius : 3f);
                End(old);
                return true;
            }
            Character foe = live.Target;
            if (foe == null) return Off.Refuse("lodge_cast_no_target");
            // The laid mark waits up to 60 seconds; Step pulses it every 3 seconds and the generic
            // expiry ends it if never set off.
            All.Add(new ArtMark
            {
                Art = art, Live = live, Foe = foe, Start = Now, Until = Now + 60f, Next = Now + 1f
            });
            // Only the laying cast calls NoCooldown on the slot; the setting-off cast does not.
            Signatures.NoCooldown(live.Slot);
            Off.Say(player, "lodge_arts_b_told");
            Off.Play(player, art, StepMark, foe.GetCenterPoint(), player.transform.position - foe.transform.position, foe.GetHeight(), true);
            return true;
        }

        private bool Pair(Player player, Live live, ArtInfo art)
        {
            // A creature target is preferred; otherwise the looked-at item's transform becomes the
            // mark's Thing.
            Character foe = live.Target;
            Transform thing = foe != null ? foe.transform : Thing(player);
            if (thing == null) return Off.Refuse("lodge_cast_no_target");
            // The first live mark of this art, used to decide whether the new one is a sun or a
            // moon.
            ArtMark made = Find(art);
            var mark = new ArtMark
            {
                Art = art, Live = live, Foe = foe, Thing = thing, Start = Now,
                Until = Now + Mathf.Clamp(art.F("time", 60f), 5f, 300f),
                Next = Now
            };
            // Side 1 is the moon, chosen only when a sun of this art sits on a different thing and
            // no moon exists yet. E.g. a cast on a wolf makes a sun, then one on a boar a moon; a
            // third cast, or one on the wolf again, starts a new sun.
            mark.Side = made != null && made.Side == 0 && made.Thing != thing && !HasMoon(art) ? 1 : 0;
            // A new sun replaces the old pair.
            if (mark.Side == 0 && made != null)
                foreach (ArtMark old in All) if (old.Art == art) old.Done = true;
            // Old marks of the pair are flagged Done directly here rather than through End; Tick
            // removes them on its next pass.
            All.Add(mark);
            // Only a sun calls NoCooldown on the slot.
            if (mark.Side == 0) Signatures.NoCooldown(live.Slot);
            Off.Say(player, mark.Side == 0 ? "lodge_arts_b_sun_mark" : "lodge_arts_b_moon_mark");
            // f is 1 for a sun and 2 for a moon.
            Off.Play(player, art, StepMark, Centre(mark), Vector3.up, mark.Side == 0 ? 1f : 2f, true);
            return true;
        }

        private static bool HasMoon(ArtInfo art)
        {
            foreach (ArtMark mark in All)
                if (!mark.Done && mark.Art == art && mark.Side == 1) return true;
            return false;
        }

        private static Vector3 Centre(ArtMark mark)
        {
            // Foe centre first, then the item's position, then the stored Spot; Touch's burst mark
            // relies on the last case.
            if (mark.Foe != null) return mark.Foe.GetCenterPoint();
            return mark.Thing != null ? mark.Thing.position : mark.Spot;
        }

        // The verse is either carried in beforehand or asked for through the text input.
        private bool Verses(Player player, ArtMark mark)
        {
            // A preset verse is used once and then cleared, so the next verse cast asks again.
            if (Verse.Length > 0)
            {
                Carve(player, mark, Verse);
                Verse = "";
                return true;
            }
            if (global::TextInput.instance == null) return Off.Refuse("lodge_arts_b_verse_none");
            // The length limit is lineMax clamped to 8 through 60; Run returns true now and
            // VerseAsk.SetText finishes the cast later.
            global::TextInput.instance.RequestText(new VerseAsk(this, player, mark),
                TextApi.T("lodge_arts_b_verse_topic"), Mathf.Clamp(mark.Art.I("lineMax", 60), 8, 60));
            return true;
        }

        private void Carve(Player player, ArtMark mark, string text)
        {
            // Null becomes empty, then the text is cleaned and cut to 60 characters before
            // scoring.
            string clean = Budget.Clean(text ?? "");
            if (clean.Length > 60) clean = clean.Substring(0, 60);
            ArtInfo art = mark.Art;
            // Verse scores the text against lineMin, lineMax, wordsScale and coefMax; a score of
            // zero or less lays no mark.
            float coef = OffenceMaths.Verse(clean, art.I("lineMin", 8), art.I("lineMax", 60),
                art.F("wordsScale", 0.02f), art.F("coefMax", 1.6f));
            // A foe that died while the player typed also drops the verse; in both cases nothing
            // is added to the list.
            if (coef <= 0f || mark.Foe == null || mark.Foe.IsDead())
            {
                Off.Say(player, "lodge_arts_b_verse_weak");
                return;
            }
            mark.Value = coef;
            // Eight beats of fire damage follow, the first a second from now, each worth an eighth
            // of the scored hit.
            mark.Beats = 8;
            mark.Next = Now + 1f;
            All.Add(mark);
            Off.Say(player, "lodge_arts_b_verse_burns");
            Off.Play(player, art, StepMark, mark.Foe.GetCenterPoint(),
                player.transform.position - mark.Foe.transform.position, mark.Foe.GetHeight(), true);
        }

        private static void Apply(Player player, ArtMark mark, bool first)
        {
            ArtInfo art = mark.Art;
            Character foe = mark.Foe;
            // Nothing is applied to a missing or dead foe.
            if (foe == null || foe.IsDead()) return;
            // Marked strength is allyBonus kept to 0 through 0.5; its length is the time left,
            // capped at 120 seconds.
            if (art.B("sharedTrack", false))
                Statuses.Hold(foe, Statuses.Marked, Mathf.Clamp(art.F("allyBonus", 0.1f), 0f, 0.5f),
                    Mathf.Min(120f, mark.Until - Now));
            if (art.Has("familiars"))
            {
                // For familiar marks this runs on every Step pass, so the seal is renewed each
                // beat for the time left, at least half a second; bosses are not sealed but
                // Off.Forgets still runs.
                float left = Mathf.Max(0.5f, mark.Until - Now);
                if (!foe.IsBoss()) SigStatus.Hold(foe, SigStatus.Sealed, left);
                Off.Forgets(foe);
            }
            // Curse once, when the mark is laid; Kin spreads it afterwards.
            if (first && art.S("kind", "") == "creatureType") Curse(mark, foe);
        }

        // Each creature of the cursed kind is hit only once per mark.
        private static void Curse(ArtMark mark, Character who)
        {
            ZNetView clay = who.GetComponent<ZNetView>();
            // Seen holds ZDO ids, so Add returning false means this creature was already cursed by
            // this mark; creatures without a valid view are skipped.
            if (clay == null || !clay.IsValid() || !mark.Seen.Add(clay.GetZDO().m_uid)) return;
            // Slow defaults to 0.2 and lasts the time left, at most 120 seconds.
            Statuses.Snare(who, mark.Art.F("slow", 0.2f), Mathf.Min(120f, mark.Until - Now));
            // Health is cut only where Off.Own returns a view and the creature is no boss: weaken
            // 0.3 turns 100 health into 70, and weaken is capped at 0.6.
            if (Off.Own(who) != null && !who.IsBoss())
                who.SetHealth(who.GetHealth() * (1f - Mathf.Clamp(mark.Art.F("weaken", 0.3f), 0f, 0.6f)));
            // Curse takes no caster, so the effect is played through the local player when there
            // is one.
            var player = Player.m_localPlayer;
            if (player != null) Off.Play(player, mark.Art, StepPulse, who.GetCenterPoint(), Vector3.up, 0.6f, true);
        }

        // A blow lands where the mark stands, whether or not its creature is still there.
        private static void Blow(Player player, ArtMark mark, float coef, float radius)
        {
            Vector3 at = Centre(mark);
            // Off.Hit turns the coefficient into damage; the area hit pushes with the built push
            // plus 6.
            float force = Off.Hit(mark.Live, mark.Art, coef);
            Off.Area(player, mark.Live, at, radius, force, mark.Live.Built.Push + 6f);
            // The foe is struck directly only when its position lies outside the radius from the
            // blow point, so it is not hit twice.
            if (mark.Foe != null && !mark.Foe.IsDead()
                && Vector3.Distance(mark.Foe.transform.position, at) > radius)
                Off.Strike(player, mark.Live, mark.Foe, force, 6f, Vector3.up);
            Off.Play(player, mark.Art, StepBlow, at, Vector3.up, radius, true);
        }

        private static void Kill(Player player, ArtMark mark, bool blame)
        {
            Character foe = mark.Foe;
            // Bosses and dead or missing foes are spared.
            if (foe == null || foe.IsDead() || foe.IsBoss()) return;
            // Creatures take four times their maximum health plus 100, e.g. 200 gives 900; players
            // take pvpCap of their maximum, e.g. 100 with 0.5 gives 50, and only when
            // PowerApi.CanHit allows.
            float force = foe.GetMaxHealth() * 4f + 100f;
            if (foe.IsPlayer())
                force = foe.GetMaxHealth() * Mathf.Clamp01(mark.Art.F("pvpCap", 0.5f));
            if (foe.IsPlayer() && !PowerApi.CanHit(player, foe, mark.Live.HitPlayers)) return;
            var hit = new HitData();
            hit.m_damage.m_damage = force;
            hit.m_point = foe.GetCenterPoint();
            hit.m_dir = Vector3.up;
            // With blame the hit counts as the caster's, with the Megin skill; without it the hit
            // has no attacker.
            hit.m_hitType = blame ? HitData.HitType.PlayerHit : HitData.HitType.Undefined;
            if (blame)
            {
                hit.m_skill = Lodge.MeginSkill;
                hit.SetAttacker(player);
            }
            foe.Damage(hit);
            Off.Play(player, mark.Art, StepBlow, foe.GetCenterPoint(), Vector3.up, 2f, true);
        }

        // The sender takes back half of what the puppet drained, capped by her own health.
        private static void Rebound(Player player, ArtMark mark)
        {
            // E.g. 80 drained gives 40 back; with 100 maximum health the 30 percent cap leaves 30
            // damage. The mark ends before the damage lands.
            float back = Mathf.Max(0f, mark.Value * 0.5f);
            End(mark);
            if (back > 0f)
            {
                var hit = new HitData();
                hit.m_damage.m_damage = Mathf.Min(back, player.GetMaxHealth() * 0.3f);
                hit.m_point = player.GetCenterPoint();
                hit.m_dir = Vector3.up;
                player.Damage(hit);
            }
            Off.Say(player, "lodge_arts_b_rebound");
        }

        private static void End(ArtMark mark)
        {
            // Only flags the mark; Tick removes it from the list.
            mark.Done = true;
            // Emptying the brand tag lets Scan on allies' clients drop their pins on its next
            // pass.
            if (mark.Art != null && mark.Foe != null && mark.Art.B("sharedTrack", false))
                Tag(mark.Foe, BrandKey, "");
            if (mark.Pin != null && Minimap.instance != null)
            {
                Minimap.instance.RemovePin(mark.Pin);
                mark.Pin = null;
            }
        }

        // Read from the target so that every client sees the same verdict.
        private static bool Tagged(Character who, string key)
        {
            ZNetView clay = who != null ? who.GetComponent<ZNetView>() : null;
            // Any non-empty string counts as tagged; a creature without a valid view reads as
            // untagged.
            return clay != null && clay.IsValid() && clay.GetZDO().GetString(key, "").Length > 0;
        }

        private static void Tag(Character who, string key, string value)
        {
            // Writes only when Off.Own returns a view; otherwise the call does nothing.
            ZNetView clay = Off.Own(who);
            if (clay != null) clay.GetZDO().Set(key, value);
        }

        public override void Tick(Player player, float dt)
        {
            // Scan runs every 2 real seconds, whether or not this client has marks of its own.
            if (Time.time >= _scanAt)
            {
                _scanAt = Time.time + 2f;
                Scan(player);
            }
            // Step passes run at most four times a second, and only while marks exist.
            if (All.Count == 0 || Time.time < _beatAt) return;
            _beatAt = Time.time + Beat;
            // Walks backwards so RemoveAt never skips the following entry.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                ArtMark mark = All[i];
                // A Step that throws ends its own mark and is logged at debug level, so the other
                // marks keep running.
                if (!mark.Done)
                    try { Step(player, mark); }
                    catch (Exception e) { Plugin.Log.LogDebug("A Megin art mark stumbled: " + e.Message); End(mark); }
                if (mark.Done) All.RemoveAt(i);
            }
        }

        private static void Step(Player player, ArtMark mark)
        {
            ArtInfo art = mark.Art;
            Character foe = mark.Foe;
            float now = Now;
            // A mark counts as gone when it has no item and its foe is missing or dead; kin marks
            // outlive their first foe.
            bool gone = mark.Thing == null && (foe == null || foe.IsDead());
            // A disabled art or a dead caster ends the mark whatever its variant.
            if (!Off.On(art) || player.IsDead() || (gone && art.S("kind", "") != "creatureType"))
            {
                End(mark);
                return;
            }
            // Pair marks only check for meeting; they end at their time or once both item and foe
            // are null.
            if (art.B("pair", false))
            {
                Touch(player, mark);
                if (now >= mark.Until || (mark.Thing == null && mark.Foe == null)) End(mark);
                return;
            }
            if (art.S("kind", "") == "creatureType")
            {
                Kin(player, mark);
            }
            else if (art.Has("lineMin"))
            {
                // Eight beats, one a second, each an eighth of the verse's worth.
                if (mark.Beats > 0 && now >= mark.Next)
                {
                    mark.Next = now + 1f;
                    mark.Beats--;
                    // Fire damage per beat is one eighth of the hit scaled by the verse score, so
                    // all eight add up to the full hit.
                    Off.Typed(player, mark.Live, foe, HitData.DamageType.Fire,
                        Off.Hit(mark.Live, art, mark.Value) / 8f, 0f, Vector3.up);
                    Off.Play(player, art, StepPulse, foe.GetCenterPoint(), Vector3.up, 0.6f, true);
                }
            }
            else if (art.Has("countdownTicks") || art.Has("trigger"))
            {
                // Trigger and countdown marks pulse every 3 seconds, passing the seconds left as
                // f; only countdowns blow on their own, with coef 3 and radius 6 by default.
                if (now >= mark.Next)
                {
                    mark.Next = now + 3f;
                    Off.Play(player, art, StepPulse, foe.GetCenterPoint(), Vector3.up, Mathf.Max(0f, mark.Until - now), true);
                }
                if (art.Has("countdownTicks") && now >= mark.Until)
                {
                    Blow(player, mark, art.F("coef", 3f), art.F("radius", 6f));
                    End(mark);
                    return;
                }
            }
            else if (art.Has("loan"))
            {
                Debt(player, mark, now);
            }
            else if (art.S("rule", "") == "stated")
            {
                Heart(player, mark, now);
            }
            else if (art.Has("tickStart"))
            {
                // Takes a little more with each tick.
                if (now >= mark.Next)
                {
                    mark.Next = now + 1f;
                    // Beats is read before it is incremented, so the first tick passes 0 to Leech
                    // and each later tick one higher.
                    float take = OffenceMaths.Leech(art.F("tickStart", 0.02f), art.F("tickGrow", 0.02f), mark.Beats++);
                    Off.Typed(player, mark.Live, foe, HitData.DamageType.Slash, Off.Hit(mark.Live, art, take), 0f, Vector3.up);
                    // The effect plays every third tick and grows by 0.02 per tick.
                    if (mark.Beats % 3 == 0)
                        Off.Play(player, art, StepPulse, foe.GetCenterPoint(), Vector3.up, 0.5f + mark.Beats * 0.02f, true);
                }
            }
            else if (art.B("whileHears", false))
            {
                // Strikes only while the foe can hear the sender; the tick is never under half a second.
                if (now >= mark.Next)
                {
                    mark.Next = now + Mathf.Max(0.5f, art.F("tick", 1f));
                    // Default range 40 metres; a tick where the foe cannot hear still waits for
                    // the next one.
                    if (Hears(player, foe, art.F("range", 40f)))
                    {
                        Off.Strike(player, mark.Live, foe, Off.Hit(mark.Live, art, art.F("coef", 0.1f)), 0f, foe.transform.position - player.transform.position);
                        Off.Play(player, art, StepLink, player.GetEyePoint(), foe.GetCenterPoint() - player.GetEyePoint(), 0f, true);
                    }
                }
            }
            else if (art.B("puppet", false))
            {
                Puppet(player, mark, now);
            }
            else if (art.B("sharedTrack", false))
            {
                // Keeps the pin on the creature and refreshes the band every twenty beats.
                if (now >= mark.Next)
                {
                    mark.Next = now + 1f;
                    Follow(mark, foe);
                    // Beats starts at 0, so the band is applied on the first pass and then every
                    // 20 passes, which are a second apart here.
                    if (mark.Beats++ % 20 == 0) { Apply(player, mark, false); Off.Play(player, art, StepPulse, foe.GetCenterPoint(), Vector3.up, 0.5f, true); }
                }
            }
            else if (art.Has("deathTimer"))
            {
                Sting(player, mark, now);
            }
            else if (art.Has("familiars"))
            {
                // Familiar marks renew their seal on every beat; see Apply.
                Apply(player, mark, false);
            }
            // Generic expiry for variants that do not end themselves.
            if (now >= mark.Until && !mark.Done) End(mark);
        }

        // Curses every creature of the marked kind near the sender, once a second.
        private static void Kin(Player player, ArtMark mark)
        {
            if (Now < mark.Next) return;
            mark.Next = Now + 1f;
            Near.Clear();
            // Radius defaults to 60, clamped to 5 through 80, and is centred on the caster; dead,
            // player, tamed and other-kind creatures are skipped.
            Character.GetCharactersInRange(player.transform.position, Mathf.Clamp(mark.Art.F("radius", 60f), 5f, 80f), Near);
            foreach (Character near in Near)
            {
                if (near == null || near.IsDead() || near.IsPlayer() || near.IsTamed()) continue;
                if (Utils.GetPrefabName(near.gameObject) != mark.Kind) continue;
                Curse(mark, near);
            }
            Near.Clear();
        }

        // The debt grows with interest each interval; once it outweighs the foe's health it is
        // sealed and the foe is held.
        private static void Debt(Player player, ArtMark mark, float now)
        {
            ArtInfo art = mark.Art;
            Character foe = mark.Foe;
            // Straying beyond breakRange, default 50 metres, ends the mark with a message.
            if (Vector3.Distance(foe.transform.position, player.transform.position) > art.F("breakRange", 50f))
            {
                Off.Say(player, "lodge_arts_b_debt_lost");
                End(mark);
                return;
            }
            // With repayOnHit, whatever OffenceStore.From returns for the foe is added to the
            // repaid total on every pass.
            if (art.B("repayOnHit", false)) mark.Value += OffenceStore.From(foe);
            // Whole intervals since the cast: 35 seconds with every 10 gives step 3; the interval
            // is at least 1 second.
            int step = Mathf.FloorToInt((now - mark.Start) / Mathf.Max(1f, art.F("every", 10f)));
            // Owed is the grown debt less what was repaid, never below zero.
            float owed = Mathf.Max(0f, OffenceMaths.Debt(art.F("loan", 20f), art.F("interest", 0.1f), step) - mark.Value);
            // Beats remembers the last interval shown, so the pulse plays once per new interval.
            if (step > mark.Beats)
            {
                mark.Beats = step;
                Off.Play(player, art, StepPulse, foe.GetCenterPoint(), Vector3.up, 0.5f, true);
            }
            // Sealed once only.
            if (mark.Paused <= 0f && OffenceMaths.Owes(owed, foe.GetHealth() / Mathf.Max(1f, foe.GetMaxHealth())))
            {
                // Here Paused holds the absolute end of the lock, 5 through 3600 seconds out,
                // default 600, and the mark now ends with it.
                mark.Paused = now + Mathf.Clamp(art.F("lockTime", 600f), 5f, 3600f);
                mark.Until = mark.Paused;
                Off.Say(player, "lodge_arts_b_debt_sealed");
                Off.Play(player, art, StepBlow, foe.GetCenterPoint(), Vector3.up, 1f, true);
            }
            if (mark.Paused > 0f && now >= mark.Next)
            {
                // Every 10 seconds the seal is renewed for up to 12, so successive holds overlap.
                mark.Next = now + 10f;
                SigStatus.Hold(foe, SigStatus.Sealed, Mathf.Min(12f, mark.Paused - now));
            }
        }

        private static void Heart(Player player, ArtMark mark, float now)
        {
            Character foe = mark.Foe;
            bool broke = false;
            switch (mark.Rule)
            {
                case "flee":
                    // E.g. a cast at 5 metres breaks past 25 metres; one at 20 metres past 35.
                    broke = Vector3.Distance(foe.transform.position, player.transform.position)
                        > Mathf.Max(25f, mark.Value + 15f);
                    break;
                case "heal":
                    // Compared before Low is lowered, so losing health never breaks it; any rise
                    // above the lowest health seen plus one does.
                    broke = foe.GetHealth() > mark.Low + 1f;
                    mark.Low = Mathf.Min(mark.Low, foe.GetHealth());
                    break;
                case "help":
                    Near.Clear();
                    // Broken if any other untamed non-player within 15 metres of the foe is
                    // hunting the caster, per Off.Hunting.
                    Character.GetCharactersInRange(foe.transform.position, 15f, Near);
                    foreach (Character near in Near)
                        if (near != null && near != foe && !near.IsPlayer() && !near.IsTamed() && Off.Hunting(near) == player)
                            broke = true;
                    Near.Clear();
                    break;
            }
            if (now >= mark.Next)
            {
                // The mark pulses every 2 seconds while the rule holds.
                mark.Next = now + 2f;
                Off.Play(player, mark.Art, StepPulse, foe.GetCenterPoint(), Vector3.up, 0.4f, true);
            }
            if (broke)
            {
                Off.Say(player, "lodge_arts_b_rule_broken");
                // f of 1 makes Show draw a chain.
                Off.Play(player, mark.Art, StepLink, player.GetCenterPoint(),
                    foe.GetCenterPoint() - player.GetCenterPoint(), 1f, true);
                Kill(player, mark, true);
                End(mark);
            }
        }

        // When sun and moon meet, they burst at the point between them.
        private static void Touch(Player player, ArtMark mark)
        {
            // Only suns do the checking, so each pair is tested once per pass.
            if (mark.Side != 0) return;
            foreach (ArtMark moon in All)
            {
                if (moon.Done || moon.Art != mark.Art || moon.Side != 1) continue;
                Vector3 a = Centre(mark);
                Vector3 b = Centre(moon);
                // Items use a radius of 0.5.
                float ra = mark.Foe != null ? mark.Foe.GetRadius() : 0.5f;
                float rb = moon.Foe != null ? moon.Foe.GetRadius() : 0.5f;
                if (OffenceMaths.Touching(Vector3.Distance(a, b), ra, rb))
                {
                    // A foe-less mark at the midpoint makes Blow use its Spot and skip the direct
                    // strike.
                    var where = new ArtMark { Art = mark.Art, Live = mark.Live, Spot = (a + b) * 0.5f };
                    Blow(player, where, mark.Art.F("coef", 2.2f), mark.Art.F("radius", 5f));
                    End(mark);
                    End(moon);
                    return;
                }
                // The link is redrawn once a second with f 2, which Show draws as a moon-tinted
                // line.
                if (Now >= mark.Next)
                {
                    mark.Next = Now + 1f;
                    Off.Play(player, mark.Art, StepLink, a, b - a, 2f, true);
                }
            }
        }

        // A wall in between blocks the hearing, unless the foe is close.
        private static bool Hears(Player player, Character foe, float range)
        {
            Vector3 eyes = player.GetEyePoint();
            Vector3 to = foe.GetCenterPoint() - eyes;
            if (to.magnitude > range) return false;
            // Within 12 metres the foe is always heard; farther away a ray toward its centre,
            // stopped 0.6 short, must hit nothing solid.
            return to.magnitude < 12f
                || !Physics.Raycast(eyes, to.normalized, to.magnitude - 0.6f, Blows.Solid, QueryTriggerInteraction.Ignore);
        }

        private static void Puppet(Player player, ArtMark mark, float now)
        {
            // Acts once a second.
            if (now < mark.Next) return;
            mark.Next = now + 1f;
            ArtInfo art = mark.Art;
            Near.Clear();
            // A witness is any living, untamed creature near the doll.
            Character.GetCharactersInRange(mark.Spot, art.F("seenRange", 15f), Near);
            bool seen = false;
            foreach (Character near in Near)
                if (near != null && !near.IsDead() && !near.IsPlayer() && !near.IsTamed()) { seen = true; break; }
            Near.Clear();
            // With mustBeSeen and no witness the beat is skipped while the doll's time still runs;
            // the foe itself counts if it is within range of the doll.
            if (!seen && art.B("mustBeSeen", false)) return;
            // E.g. maximum health 500 with drain 0.04 gives 20, used unless the hit at 0.6 is
            // lower.
            float take = Mathf.Min(mark.Foe.GetMaxHealth() * art.F("drain", 0.04f), Off.Hit(mark.Live, art, 0.6f));
            // Only the part that got through is counted and heals the sender.
            if (Off.Typed(player, mark.Live, mark.Foe, HitData.DamageType.Slash, take, 0f, Vector3.up))
            {
                mark.Value += take;
                // The caster heals a quarter of what got through, e.g. 20 gives 5.
                player.Heal(take * Beat, true);
            }
            Off.Play(player, art, StepLink, mark.Spot + Vector3.up * 0.8f,
                mark.Foe.GetCenterPoint() - mark.Spot - Vector3.up * 0.8f, 0f, true);
        }

        private static void Follow(ArtMark mark, Character foe)
        {
            if (Minimap.instance == null) return;
            // The pin is created on the first pass and moved on later ones; End removes it.
            if (mark.Pin == null)
                mark.Pin = Minimap.instance.AddPin(foe.transform.position, Minimap.PinType.Icon3,
                    TextApi.T("lodge_arts_b_brand_pin"), false, false, 0L, default(Splatform.PlatformUserID));
            else mark.Pin.m_pos = foe.transform.position;
        }

        private static void Sting(Player player, ArtMark mark, float now)
        {
            ArtInfo art = mark.Art;
            Character foe = mark.Foe;
            // Default breakRange 20 metres.
            if (Vector3.Distance(foe.transform.position, player.transform.position) > art.F("breakRange", 20f))
            {
                // Out of range the count holds; held long enough, the sting can break for good.
                mark.Until += Beat;
                // Here Paused adds up seconds spent out of range and is not reset when the foe
                // returns; past 30 seconds, about 120 passes, the sting can break.
                mark.Paused += Beat;
                if (mark.Paused > 30f && art.B("immuneIfDestroyed", false))
                {
                    Tag(foe, StungKey, "1");
                    Off.Say(player, "lodge_arts_b_sting_broken");
                    End(mark);
                    return;
                }
            }
            if (now >= mark.Next)
            {
                mark.Next = now + 2f;
                // Pulses every 2 seconds with the seconds left as f.
                Off.Play(player, art, StepPulse, foe.GetCenterPoint(), Vector3.up, Mathf.Max(0f, mark.Until - now), true);
            }
            if (now >= mark.Until)
            {
                // Blame unless noBlame is set; see Kill for the damage.
                Kill(player, mark, !art.B("noBlame", false));
                End(mark);
            }
        }

        // Shows a pin for every creature branded by an ally, and drops pins whose brand is gone.
        private static void Scan(Player player)
        {
            if (Minimap.instance == null) return;
            // Ids of branded creatures seen this pass; pins not in it are removed below.
            var living = new HashSet<ZDOID>();
            long me = player.GetPlayerID();
            foreach (Character who in Character.GetAllCharacters())
            {
                ZNetView clay = who != null && !who.IsDead() ? who.GetComponent<ZNetView>() : null;
                if (clay == null || !clay.IsValid()) continue;
                string mark = clay.GetZDO().GetString(BrandKey, "");
                // The brand is the maker's id, a bar and the end time, and only the id is read;
                // split of zero or less skips empty brands and brands with no id.
                int split = mark.IndexOf('|');
                long maker;
                // This client's own brands are skipped, since Follow already pins those.
                if (split <= 0 || !long.TryParse(mark.Substring(0, split), out maker) || maker == me) continue;
                Player owner = Player.GetPlayer(maker);
                // The maker must be a loaded player and an ally per FormsB.Ally.
                if (owner == null || !FormsB.Ally(player, owner)) continue;
                ZDOID at = clay.GetZDO().m_uid;
                living.Add(at);
                if (!Shared.TryGetValue(at, out Minimap.PinData pin) || pin == null)
                    Shared[at] = Minimap.instance.AddPin(who.transform.position, Minimap.PinType.Icon3,
                        TextApi.T("lodge_arts_b_brand_pin"), false, false, 0L, default(Splatform.PlatformUserID));
                else pin.m_pos = who.transform.position;
            }
            // Keys are copied first so entries can be removed while looping.
            foreach (var stale in new List<ZDOID>(Shared.Keys))
                if (!living.Contains(stale))
                {
                    Minimap.instance.RemovePin(Shared[stale]);
                    Shared.Remove(stale);
                }
        }

        public override void Forget()
        {
            // Ends every mark so brands and pins are cleared, then empties the list, the ally
            // pins, the clock skew and any preset verse.
            foreach (ArtMark mark in All) End(mark);
            All.Clear();
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in Shared.Values) Minimap.instance.RemovePin(pin);
            Shared.Clear();
            Skew = 0f;
            Verse = "";
        }

        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            // hue comes from the art and the caster's tone; megin arts get the light flag.
            Color tone = Off.Tone(who), hue = Off.Hue(art, tone);
            bool light = Off.Element(art) == "megin";
            switch (step)
            {
                case StepMark: // a glyph at the foot and a chain from the caster's hand
                    Vector3 makerFoot = SignatureFx.Ground(at);
                    OffenceFx.Glyph(makerFoot, 1.3f, hue, 1.4f);
                    OffenceFx.Fx(Off.Visual(art, StepMark), at, dir, 0.6f, 2f, hue, light);
                    OffenceFx.Chain(SignatureFx.HandOf(who), at, hue, 0.12f, 0.6f);
                    OffenceFx.Ring(makerFoot, 2.2f, 0.6f, hue, 0.6f, 0.15f);
                    break;
                case StepPulse: // a mark beats
                    OffenceFx.Fx(Off.Visual(art, StepPulse), at, dir, 0.45f, 1.2f, hue, light);
                    OffenceFx.Ring(SignatureFx.Ground(at), 0.3f, 1.4f, hue, 0.5f, 0.1f);
                    break;
                case StepBlow: // the mark bursts
                    // f is the blow radius: 6 gives an effect scale of 1.4 and a ring of 6.
                    OffenceFx.Fx(Off.Visual(art, StepPulse), at, dir, Mathf.Clamp(0.5f + f * 0.15f, 0.6f, 1.6f), 2.5f, hue, false);
                    OffenceFx.Fx(Off.Visual(art, StepMark), at, dir, 0.7f, 2f, hue, light);
                    OffenceFx.Burst(Off.Element(art), at, hue, Mathf.Clamp(f * 0.3f, 0.6f, 1.6f));
                    OffenceFx.Ring(at, 0.3f, Mathf.Max(2f, f), hue, 0.7f, 0.3f);
                    break;
                case StepLink: // a line, chain or wave between two points
                    Vector3 needle = at + dir;
                    // f picks the form: above 1.5 a moon-tinted line for pairs, above 0.5 a chain
                    // for a broken rule, else a wave for hearing strikes and the doll.
                    if (f > 1.5f)
                        OffenceFx.Line(at, needle, Color.Lerp(hue, SignatureFx.Moon, 0.5f), 0.1f, 1f);
                    else if (f > 0.5f)
                        OffenceFx.Chain(at, needle, hue, 0.18f, 0.7f);
                    else
                        SignatureFx.Wave(at, needle, hue, 0.22f, 0.5f, 0.4f);
                    OffenceFx.Spark(Off.Element(art), needle, hue, 0.5f);
                    break;
                case StepFamiliars: // familiars circling the foe
                    // The direction's length carries the seconds and f the count, clamped to 1
                    // through 5.
                    Off.Run(Familiars(art, at, Mathf.Clamp(dir.magnitude, 1f, 30f),
                        Mathf.Clamp(Mathf.RoundToInt(f), 1, 5), hue));
                    break;
                case StepPuppet: // the little doll and the line to its foe
                    Off.Run(Doll(art, at, at + dir, Mathf.Clamp(f, 1f, 30f), SignatureFx.Blood));
                    break;
            }
        }

        private static IEnumerator Familiars(ArtInfo art, Vector3 at, float seconds, int count, Color hue)
        {
            // Redraws every 0.15 seconds until the time is up.
            float until = Time.time + seconds;
            float turn = 0f;
            while (Time.time < until)
            {
                for (int i = 0; i < count; i++)
                {
                    // Evenly spaced: three familiars sit 120 degrees apart, and the whole ring
                    // turns 0.35 radians per redraw.
                    float a = turn + i * Mathf.PI * 2f / count;
                    Vector3 eyes = at + new Vector3(Mathf.Cos(a) * 1.3f, 0.9f + Mathf.Sin(a * 2f) * 0.2f, Mathf.Sin(a) * 1.3f);
                    Vector3 stride = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)) * 0.35f;
                    OffenceFx.Line(eyes - stride, eyes + Vector3.up * 0.15f, hue, 0.08f, 0.3f);
                    OffenceFx.Line(eyes + Vector3.up * 0.15f, eyes + stride, hue, 0.08f, 0.3f);
                    // The first familiar adds an effect while turn modulo 2 is under 0.3.
                    if (i == 0 && Mathf.Repeat(turn, 2f) < 0.3f)
                        OffenceFx.Fx(Off.Visual(art, StepMark), eyes, stride, 0.4f, 1f, hue, false);
                }
                turn += 0.35f;
                yield return new WaitForSeconds(0.15f);
            }
        }

        private static IEnumerator Doll(ArtInfo art, Vector3 feet, Vector3 foe, float seconds, Color hue)
        {
            float until = Time.time + seconds;
            // The doll is grounded once; the foe point is fixed when the coroutine starts, so the
            // wave does not follow a moving foe.
            feet = SignatureFx.Ground(feet);
            while (Time.time < until)
            {
                Vector3 waist = feet + Vector3.up * 0.55f, head = feet + Vector3.up * 1.05f;
                OffenceFx.Line(feet + Vector3.left * 0.2f, waist, hue, 0.07f, 0.55f);
                OffenceFx.Line(feet + Vector3.right * 0.2f, waist, hue, 0.07f, 0.55f);
                OffenceFx.Line(waist, head, hue, 0.08f, 0.55f);
                OffenceFx.Line(head + Vector3.left * 0.35f, head + Vector3.right * 0.35f, hue, 0.06f, 0.55f);
                OffenceFx.Ring(head + Vector3.up * 0.2f, 0.15f, 0.15f, hue, 0.55f, 0.05f);
                SignatureFx.Wave(head, foe + Vector3.up, Color.Lerp(hue, SignatureFx.Serpent, 0.3f), 0.12f, 0.5f, 0.5f);
                // Redrawn every half second until the time is up.
                yield return new WaitForSeconds(0.5f);
            }
        }

        // Receives the verse typed into the text input and carves it onto the mark.
        private sealed class VerseAsk : TextReceiver
        {
            /// <summary>
            /// Holds the kind, the caster and the unfinished mark until the text input answers.
            /// </summary>
            private readonly MarkKind _kind;
            private readonly Player _player;
            private readonly ArtMark _mark;
            private string _text = "";

            internal VerseAsk(MarkKind kind, Player player, ArtMark mark)
            {
                _kind = kind;
                _player = player;
                _mark = mark;
            }

            /// <summary>
            /// Returns the last text received, empty before any.
            /// </summary>
            public string GetText() { return _text; }

            public void SetText(string text)
            {
                // Null becomes empty; the text is carved straight away, and Carve decides whether
                // it scores high enough to lay the mark.
                _text = text ?? "";
                _kind.Carve(_player, _mark, _text);
            }
        }

        // A verse given beforehand, used by the next verse cast instead of asking for one.
        internal static string Verse = "";
    }
}
