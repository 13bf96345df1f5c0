/*
 * Conjures a temporary weapon for a timed art or, for arts with "seats", starts a timed haste with
 * sled runners drawn under the caster. Run picks the branch. On the weapon branch it records the
 * weapons held beforehand, then gives and equips the made item. It may also start Frenzy, which
 * adds blunt damage on each new swing, and it always schedules Return to sweep conjured items and
 * re-equip the old ones. Static fields carry the saved weapons, minimap sensing, haste expiry and
 * runner drawing between calls. Tick advances them each frame, Forget resets them, and Show plays
 * each step's visuals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal sealed class ForgeKind : OffenceKind
    {
        /// <summary>
        /// Lot draws uniformly from only the first "pool" entries, so the order of this list
        /// decides which weapons a small pool can yield.
        /// </summary>
        private static readonly string[] Lots = new string[]
        {
            "SwordIron",
            "AxeIron",
            "MaceIron",
            "SpearElderbark",
            "AtgeirIron",
            "Battleaxe",
            "KnifeSilver",
            "BowFineWood",
            "SledgeIron"
        };

        /// <summary>
        /// These step numbers go through Off.Play and are matched again in Show's switch, so each
        /// must stay distinct.
        /// </summary>
        private const int StepForge = 0;
        private const int StepSledge = 1;
        private const int StepGrow = 2;
        /// <summary>
        /// Scratch list shared by Lot and Sense; each fills it with Off.Foes and clears it straight
        /// after reading.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        /// <summary>
        /// Holds one minimap pin per foe currently sensed; Sense adds, moves and drops pins, and
        /// Unsense removes them all.
        /// </summary>
        private static readonly Dictionary<Character, Minimap.PinData> Sensed = new Dictionary<Character, Minimap.PinData>();
        /// <summary>
        /// Weapons held before the cast. Return re-equips them, and they stay null when there was
        /// nothing worth restoring.
        /// </summary>
        private static ItemDrop.ItemData _was;
        private static ItemDrop.ItemData _wasLeft;
        private static float _senseAt;
        /// <summary>
        /// Id of the pool art whose item turns on sensing; an empty string means sensing is off,
        /// and Tick then clears leftover pins.
        /// </summary>
        private static string _sense = "";
        /// <summary>
        /// Time the sled haste ends; zero means no haste is being ticked.
        /// </summary>
        private static float _sledgeUntil;
        /// <summary>
        /// Earliest time the runners may be redrawn, which limits redraws to one every 0.2 seconds.
        /// </summary>
        private static float _sledgeDrawn;
        private static Color _sledgeHue = Color.white;
        private static float _growUntil;
        /// <summary>
        /// Frenzy stack count, capped at the art's "stacks" value and reset to zero at each cast.
        /// </summary>
        private static int _stacks;
        /// <summary>
        /// Character the runners are drawn under, and the time until which Tick keeps drawing them;
        /// both are set by Show.
        /// </summary>
        private static Character _rider;
        private static float _riderUntil;

        public override string Id
        {
            get
            {
                return "conjure_weapon";
            }
        }

        /// <summary>
        /// Returns an empty string when the cast may go ahead, otherwise a text key for the
        /// refusal. Sled arts check only land and mount rules. Weapon arts refuse when this art's
        /// item is already held, when the inventory has no empty slot, or when a non-pool art has
        /// no forge item.
        /// </summary>
        public override string Ready(Player player, Live live, ArtInfo art)
        {
            if (art.Has("seats"))
            {
                if (art.B("landOnly", false) && (player.IsSwimming() || player.InWater()))
                {
                    return "lodge_arts_b_land_only";
                }

                return player.IsAttached() ? "lodge_cast_cannot_move" : "";
            }

            if (ArtItems.Held(player, art.id) != null)
            {
                return "lodge_arts_b_already";
            }

            if (!player.GetInventory().HaveEmptySlot())
            {
                return "lodge_cast_sig_norn_full";
            }

            if (!art.Has("pool") && !ArtItems.Has(art.id))
            {
                return "lodge_arts_b_no_forge";
            }

            return "";
        }

        public override bool Run(Player player, Live live, ArtInfo art)
        {
            Off.Prime(live, art);
            // A non-positive built time falls back to 60 seconds, then the result is held to
            // 5..600; for example 0 gives 60, 2 gives 5 and 900 gives 600.
            float time = Mathf.Clamp(live.Built.Time > 0f ? live.Built.Time : 60f, 5f, 600f);
            if (art.Has("seats"))
            {
                // The sled branch returns before Keep, so no weapon is given and nothing is
                // restored later.
                Sledge(player, art, time);
                return true;
            }

            // Keep has to run before Give and EquipItem; otherwise it would record the conjured
            // item instead of the weapon held before.
            Keep(player);
            ItemDrop.ItemData made;
            if (art.Has("pool"))
            {
                string prefab = Lot(player, art);
                made = ArtItems.Give(player, prefab, time, art.id);
                if (made == null)
                {
                    return Off.Refuse("lodge_cast_sig_norn_full");
                }

                // Setting _sense turns on minimap sensing in Tick for as long as this pool item is
                // held.
                _sense = art.id;
                Off.Say(player, "lodge_arts_b_lot", made.m_shared.m_name);
            }
            else
            {
                made = ArtItems.Give(player, ArtItems.NameOf(art.id), time, art.id);
                if (made == null)
                {
                    return Off.Refuse("lodge_cast_sig_norn_full");
                }

                // Only non-pool items have their damage and attack values set by Arm; pool items
                // keep their prefab stats.
                Arm(player, live, art, made);
            }

            player.EquipItem(made, true);
            Off.Play(player, art, StepForge, SignatureFx.HandOf(player), player.transform.forward, time, true);
            if (art.Has("perHit"))
            {
                // Frenzy stacks start from zero on every cast.
                _stacks = 0;
                _growUntil = Time.time + time;
                Off.Run(Frenzy(player, live, art, made, time));
            }

            Off.Run(Return(player, art, time));
            return true;
        }

        /// <summary>
        /// A conjured item or the bare-hand weapon is not recorded, so Return never re-equips a
        /// conjured copy or fists. The left-hand item is read through reflection from the private
        /// m_leftItem field.
        /// </summary>
        private static void Keep(Player player)
        {
            _was = player.GetCurrentWeapon();
            if (_was != null && (ArtItems.Conjured(_was) || _was == player.m_unarmedWeapon?.m_itemData))
            {
                _was = null;
            }

            _wasLeft = Traverse.Create(player).Field("m_leftItem").GetValue<ItemDrop.ItemData>();
        }

        private static void Arm(Player player, Live live, ArtInfo art, ItemDrop.ItemData made)
        {
            float coef = art.F("coef", 0.6f);
            // The generic Damage element becomes Slash, except for staves and perHit arts, which
            // keep Damage; any other element is kept as it is.
            HitData.DamageType element = live.Element == HitData.DamageType.Damage
                ? art.S("item", "") == "staff" || art.Has("perHit") ? HitData.DamageType.Damage : HitData.DamageType.Slash
                : live.Element;
            if (art.Has("perHit"))
            {
                // perHit arts always deal blunt damage at a fixed 0.8 coefficient, whatever the
                // element and coef chosen above.
                element = HitData.DamageType.Blunt;
                coef = 0.8f;
            }

            // Utility items get no weapon damage.
            if (made.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility)
            {
                ArtItems.SetDamage(made, element, Off.Hit(live, art, coef));
            }

            if (art.Has("reload") && made.m_shared.m_attack != null)
            {
                made.m_shared.m_attack.m_reloadTime = art.F("reload", 2.5f);
                // Projectile speed is raised to at least 1.4 × max(60, range); with the default
                // range of 80 that is 112.
                made.m_shared.m_attack.m_projectileVel = Mathf.Max(made.m_shared.m_attack.m_projectileVel, 1.4f * Mathf.Max(60f, art.F("range", 80f)));
            }

            if (art.Has("rate") && made.m_shared.m_attack != null)
            {
                made.m_shared.m_attack.m_attackStamina = Mathf.Min(made.m_shared.m_attack.m_attackStamina, 4f);
            }

            if (art.Has("block"))
            {
                // The block lasts the built time held to 5..120 seconds, read from Built.Time
                // directly, so a zero built time gives 5 seconds rather than 60.
                Statuses.Grant(player, Statuses.Bulwark, 1f, Mathf.Clamp(live.Built.Time, 5f, 120f), Off.Hit(live, art, 0f) + art.F("block", 40f), HitData.DamageType.Damage);
            }
        }

        /// <summary>
        /// With probability hintSituation (held to 0..1), the choice follows the fight. Three or
        /// more foes within 12 m give a battleaxe or sledge at even odds. An aimed target beyond 12
        /// m gives a bow. Exactly one nearby foe gives a sword. In any other case, and on a failed
        /// roll, the pick falls through to a uniform draw.
        /// </summary>
        private static string Lot(Player player, ArtInfo art)
        {
            Off.Foes(player, player.transform.position, 12f, Near);
            int near = Near.Count;
            Character aim = Blows.Aimed(player, 40f, false);
            Near.Clear();
            float chance = Mathf.Clamp01(art.F("hintSituation", 0.4f));
            if (UnityEngine.Random.value < chance)
            {
                if (near >= 3)
                {
                    return UnityEngine.Random.value < 0.5f ? "Battleaxe" : "SledgeIron";
                }

                if (aim != null && Vector3.Distance(aim.transform.position, player.transform.position) > 12f)
                {
                    return "BowFineWood";
                }

                if (near == 1)
                {
                    return "SwordIron";
                }
            }

            // The pool size is held to 1..Lots.Length; for example pool 4 makes Range(0, 4) pick
            // an index from 0 to 3.
            int pool = Mathf.Clamp(art.I("pool", 9), 1, Lots.Length);
            return Lots[UnityEngine.Random.Range(0, pool)];
        }

        private IEnumerator Return(Player player, ArtInfo art, float time)
        {
            // Waits 0.2 seconds past the cast time before tidying up; it does nothing if the
            // player is gone or dead.
            yield return new WaitForSeconds(time + 0.2f);
            if (player == null || player.IsDead())
            {
                yield break;
            }

            ArtItems.Sweep(player, false);
            Inventory pack = player.GetInventory();
            // Re-equips only items still in the inventory and not already equipped.
            if (_was != null && pack.ContainsItem(_was) && !_was.m_equipped)
            {
                player.EquipItem(_was, true);
            }

            if (_wasLeft != null && pack.ContainsItem(_wasLeft) && !_wasLeft.m_equipped)
            {
                player.EquipItem(_wasLeft, true);
            }

            // _sense is cleared only if it still belongs to this art, so a later pool cast keeps
            // its own sensing.
            if (_sense == art.id)
            {
                _sense = "";
            }
        }

        private IEnumerator Frenzy(Player player, Live live, ArtInfo art, ItemDrop.ItemData made, float time)
        {
            // Runs for the shorter of the cast time and the art's "time" (default 20 s). It stops
            // early if the player dies or unequips the made item, polling every 0.1 seconds.
            float until = Time.time + Mathf.Min(time, art.F("time", 20f));
            bool was = false;
            int most = Mathf.Max(1, art.I("stacks", 10));
            while (Time.time < until && Off.Alive(player) && made.m_equipped)
            {
                bool on = player.InAttack();
                // Only the first tick of an attack counts (the rising edge of InAttack), so one
                // swing adds at most one stack.
                if (on && !was)
                {
                    Character aim = Blows.Aimed(player, 3.5f, live.HitPlayers);
                    // A target counts as hit if its centre lies within 3.5 m plus its own radius.
                    if (aim != null && Vector3.Distance(aim.transform.position, player.transform.position) < 3.5f + aim.GetRadius())
                    {
                        // The bonus uses the stack count from before this hit is added, so the
                        // first hit is scaled with zero stacks.
                        float crit = OffenceMaths.Grow(art.F("perHit", 0.08f), _stacks, most);
                        if (crit > 0f)
                        {
                            Off.Typed(player, live, aim, HitData.DamageType.Blunt, Off.Hit(live, art, 0.8f) * crit, 0f, player.transform.forward);
                        }

                        _stacks = Mathf.Min(most, _stacks + 1);
                        Off.Play(player, art, StepGrow, aim.GetCenterPoint(), player.transform.forward, _stacks, true);
                    }
                }

                was = on;
                // lockSwing starts a new attack as soon as the last one ends, so swings chain on
                // their own.
                if (art.B("lockSwing", false) && !on && !player.InAttack())
                {
                    player.StartAttack(null, false);
                }

                yield return new WaitForSeconds(0.1f);
            }

            _growUntil = 0f;
        }

        private static void Sledge(Player player, ArtInfo art, float time)
        {
            // The sled's length comes from the art's "time" (default 300, held to 10..600), not
            // from the cast time passed in. The haste bonus is speed − 1, held to 0.1..1, so 1.4
            // gives 0.4.
            float last = Mathf.Clamp(art.F("time", 300f), 10f, 600f);
            Haste.Start(player, Mathf.Clamp(art.F("speed", 1.4f) - 1f, 0.1f, 1f), last);
            _sledgeUntil = Time.time + last;
            Off.Say(player, "lodge_arts_b_sledge", Mathf.RoundToInt(last));
            // The duration travels as the length of the direction vector and the seat count as the
            // float, and Show reads both back.
            Off.Play(player, art, StepSledge, player.transform.position, Vector3.up * last, art.I("seats", 3), true);
        }

        public override void Tick(Player player, float dt)
        {
            ArtItems.Tick(player);
            if (_sledgeUntil > 0f)
            {
                Haste.Tick(player, true);
                // Haste stops being ticked once it ends on its own or its time runs out.
                if (!Haste.Active || Time.time >= _sledgeUntil)
                {
                    _sledgeUntil = 0f;
                }
            }

            if (_rider != null && Time.time < _riderUntil && Time.time >= _sledgeDrawn)
            {
                _sledgeDrawn = Time.time + 0.2f;
                Runners(_rider, _sledgeHue);
            }

            // Pins are refreshed once a second while sensing is on. When sensing is off, any
            // leftover pins are removed.
            if (_sense.Length > 0 && Time.time >= _senseAt)
            {
                _senseAt = Time.time + 1f;
                Sense(player);
            }
            else if (_sense.Length == 0 && Sensed.Count > 0)
            {
                Unsense();
            }
        }

        /// <summary>
        /// Draws two runners, each 2.2 m long, 0.55 m to either side of the character, each with an
        /// upturned tip at the front. Two crossbars sit 0.25 m up. Each line lives 0.26 s, longer
        /// than the 0.2 s redraw gap, so the drawing looks unbroken.
        /// </summary>
        private static void Runners(Character who, Color hue)
        {
            if (who == null || who.IsDead())
            {
                return;
            }

            Vector3 root = who.transform.position + Vector3.up * 0.12f;
            Vector3 fore = Off.Flat(who.transform.forward);
            Vector3 side = Vector3.Cross(Vector3.up, fore) * 0.55f;
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 toe = root + side * s - fore * 1.1f;
                Vector3 heel = root + side * s + fore * 1.1f;
                OffenceFx.Line(toe, heel, hue, 0.09f, 0.26f);
                OffenceFx.Line(heel, heel + fore * 0.35f + Vector3.up * 0.4f, hue, 0.08f, 0.26f);
            }

            OffenceFx.Line(root - side - fore * 0.9f + Vector3.up * 0.25f, root + side - fore * 0.9f + Vector3.up * 0.25f, hue, 0.08f, 0.26f);
            OffenceFx.Line(root - side + fore * 0.6f + Vector3.up * 0.25f, root + side + fore * 0.6f + Vector3.up * 0.25f, hue, 0.08f, 0.26f);
        }

        private static void Sense(Player player)
        {
            // Sensing stops and clears _sense if the art is unknown, its item is no longer held,
            // or there is no minimap.
            ArtInfo art = ArtBook.Art(_sense);
            if (art == null || ArtItems.Held(player, art.id) == null || Minimap.instance == null)
            {
                _sense = "";
                return;
            }

            Off.Foes(player, player.transform.position, Mathf.Clamp(art.F("senseRadius", 45f), 5f, 60f), Near);
            // Near is copied into a set and cleared, which frees it for other callers and gives
            // fast lookups below.
            HashSet<Character> keep = new HashSet<Character>(Near);
            Near.Clear();
            foreach (Character foe in keep)
            {
                if (!Sensed.TryGetValue(foe, out Minimap.PinData pin) || pin == null)
                {
                    Sensed[foe] = Minimap.instance.AddPin(foe.transform.position, Minimap.PinType.Icon3, MidgardPlus.Api.TextApi.T("lodge_arts_b_sense_pin"), false, false);
                }
                else
                {
                    pin.m_pos = foe.transform.position;
                }
            }

            // Foes that left the radius are gathered first and removed afterwards, because a
            // dictionary cannot be changed while its keys are being enumerated.
            List<Character> gone = new List<Character>();
            foreach (Character foe in Sensed.Keys)
            {
                if (!keep.Contains(foe))
                {
                    gone.Add(foe);
                }
            }

            foreach (Character foe in gone)
            {
                Minimap.instance.RemovePin(Sensed[foe]);
                Sensed.Remove(foe);
            }
        }

        private static void Unsense()
        {
            // Pins are removed only when a minimap exists, but the dictionary is cleared either
            // way.
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in Sensed.Values)
                {
                    Minimap.instance.RemovePin(pin);
                }
            }

            Sensed.Clear();
        }

        /// <summary>
        /// Resets the shared static state so the next cast starts without stale pins, saved
        /// weapons, a rider or a running haste.
        /// </summary>
        public override void Forget()
        {
            Unsense();
            _sense = "";
            _sledgeUntil = 0f;
            _rider = null;
            _was = null;
            _wasLeft = null;
        }

        internal override void Show(Character who, ArtInfo art, int step, Vector3 at, Vector3 dir, float f)
        {
            Color tone = Off.Tone(who);
            Color hue = Off.Hue(art, tone);
            // Visual 0 is tinted only for the "megin" element; visual 1 is always tinted.
            bool movedTint = Off.Element(art) == "megin";
            switch (step)
            {
                case StepForge:
                    OffenceFx.Fx(Off.Visual(art, 1), at, dir, 0.6f, 1.6f, hue, true);
                    OffenceFx.Fx(Off.Visual(art, 0), at, dir, 0.6f, 1.6f, hue, movedTint);
                    Off.Run(SignatureFx.Spin(who.transform, new Vector3(0.3f, 1.25f, 0.6f), 0.55f, hue, 1.1f));
                    OffenceFx.Ring(who.transform.position, 0.3f, 1.8f, hue, 0.6f, 0.12f);
                    break;
                case StepSledge:
                    // Reads the duration back from the direction's length, held to 5..600; a
                    // 300-second sled arrives as a vector of length 300.
                    float last = Mathf.Clamp(dir.magnitude, 5f, 600f);
                    OffenceFx.Fx(Off.Visual(art, 0), at, who.transform.forward, 0.8f, 1.6f, hue, true);
                    OffenceFx.Fx(Off.Visual(art, 1), at, who.transform.forward, 0.8f, 1.6f, hue, false);
                    // The runner colour is the art hue moved 40 percent toward Iron.
                    _sledgeHue = Color.Lerp(hue, OffenceFx.Iron, 0.4f);
                    _rider = who;
                    _riderUntil = Time.time + last;
                    Player local = Player.m_localPlayer;
                    // An allied local player within 6 m of the caster gets the same haste, and
                    // _sledgeUntil is set so that player's Tick advances it.
                    if (local != null && who != local && who is Player mate && FormsB.Ally(local, mate) && Vector3.Distance(local.transform.position, at) < 6f)
                    {
                        Haste.Start(local, Mathf.Clamp(art.F("speed", 1.4f) - 1f, 0.1f, 1f), last);
                        _sledgeUntil = Time.time + last;
                    }

                    break;
                case StepGrow:
                    // f carries the stack count, held to 1..10. At 5 stacks the two effects scale
                    // to 0.7 and 0.65 and the ring opens to 1.55.
                    float stacks = Mathf.Clamp(f, 1f, 10f);
                    OffenceFx.Fx(Off.Visual(art, 0), at, dir, 0.4f + stacks * 0.06f, 1.2f, hue, false);
                    OffenceFx.Fx(Off.Visual(art, 1), at, dir, 0.4f + stacks * 0.05f, 1.2f, hue, false);
                    OffenceFx.Ring(SignatureFx.Ground(at), 0.2f, 0.8f + stacks * 0.15f, SignatureFx.Blood, 0.4f, 0.1f);
                    break;
            }
        }
    }
}
