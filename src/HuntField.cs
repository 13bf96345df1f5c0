using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.UI;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Veiðiþing, in the field. The host's view says what stands (the phase, the stage, and
    /// whether the hunter is signed); the field marks the stage on the map and with a light,
    /// raises the beast of the track, the footmen of the watch and the champion of the duel,
    /// and tells the host of falls, wins and losses. A line on the screen shows the going.
    /// </summary>
    internal static class HuntField
    {
        internal const string TicketKey = "MPL_HuntTicket";
        internal const string FoeKey = "MPL_HuntFoe";
        const float BeastReach = 70f, DuelReach = 40f;
        // Beyond this, the hunter is brought to the duel place.
        const float FarDuel = 150f;
        static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        // One beacon light at the place the hunter is to be at, now. The others are only
        // drawn on the map, so the field is not crowded with a light per cairn of the route.
        static readonly List<GameObject> Beacons = new List<GameObject>();
        static Character _beast, _champion;
        /// <summary>
        /// Per-ticket marks of what was already done; 0 means nothing yet.
        /// </summary>
        static long _spawnedFor, _wonFor, _lostFor;
        static bool _nearTold;
        /// <summary>
        /// Empty means nothing is drawn.
        /// </summary>
        static string _shape = "";
        // Set when the hunter was carried to the duel; he is brought back when the going ends.
        static bool _teleported;
        // A plain champion stands in for the named rival when none could be raised; its fall
        // is the hunter's win.
        static bool _plain;
        // The pace of the step, of the footmen of the watch, and of putting the champion away.
        static float _next, _foesAt, _dropChampionAt;
        static readonly List<Character> Foes = new List<Character>();
        // The field's own line on the screen.
        static UnityEngine.UI.Text _line;
        static GameObject _lineRoot;
        /// <summary>What the field's line shows now (empty when it is hidden).</summary>
        internal static string Line
        {
            get
            {
                if (_line != null && _lineRoot != null && _lineRoot.activeSelf)
                {
                    return _line.text;
                }
                return "";
            }
        }
        internal static Character Beast { get { return _beast; } }
        internal static Character Champion { get { return _champion; } }

        internal static void Reset()
        {
            Clear(true);
            if (_lineRoot != null)
            {
                UnityEngine.Object.Destroy(_lineRoot);
            }
            _lineRoot = null;
            _line = null;
            _teleported = false;
        }

        /// <summary>
        /// Take the marks and the lights away; with all, the beast, the champion and the
        /// footmen are put away too.
        /// </summary>
        static void Clear(bool all)
        {
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in Pins)
                {
                    Minimap.instance.RemovePin(pin);
                }
            }
            Pins.Clear();
            foreach (GameObject beacon in Beacons)
            {
                if (beacon != null)
                {
                    UnityEngine.Object.Destroy(beacon);
                }
            }
            Beacons.Clear();
            // Forget the shape whenever the lights go, so the marks are made anew.
            _shape = "";
            if (all)
            {
                Dismiss(_beast);
                Dismiss(_champion);
                foreach (Character foe in Foes)
                {
                    Dismiss(foe);
                }
                Foes.Clear();
                _beast = null;
                _champion = null;
                _spawnedFor = 0;
                _nearTold = false;
                _plain = false;
            }
        }

        static void Dismiss(Character body)
        {
            // Dead bodies are left to fall as the game lets them; a living body is taken away only
            // by its owner, through ZNetScene, so the removal reaches the other clients.
            if (body == null || body.IsDead())
            {
                return;
            }
            ZNetView view = body.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner() && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(body.gameObject);
            }
        }

        /// <summary>A body fell. One that carries a hunt ticket and no quest role is told to the host.</summary>
        internal static void Fell(Character body)
        {
            ZNetView view = body.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            long ticket = zdo != null ? zdo.GetLong(TicketKey, 0L) : 0L;
            // A ticket of 0 means the body is not the hunt's. Footmen carry none and are never
            // told. When the ticket is not 0 the ZDO is known to be there, so the role read cannot
            // meet a null.
            if (ticket == 0L || zdo.GetString("MPL_QRole", "").Length > 0)
            {
                return;
            }
            // The ticket goes as invariant digits, so the host reads the same number whatever the
            // culture.
            HuntNet.Ask("fell", ticket.ToString(CultureInfo.InvariantCulture));
        }

        // Ensslid's word for the going.
        internal static void Told(string op, bool ok, string reason, string json)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            switch (op)
            {
                case "sign":
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_signed"));
                    break;
                case "leave":
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_left"));
                    break;
                case "pass":
                    // For "pass" the stage comes in the reason slot; for "fail" it comes in the
                    // json slot and the reason in the reason slot.
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_passed", StageName(reason)));
                    break;
                case "fail":
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_failed", StageName(json), Why(reason)));
                    break;
                case "felled":
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_track_felled"));
                    break;
                case "refuse":
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_reason_" + reason));
                    break;
            }
        }

        /// <summary>Ensslid's own word (the call that is not the hunter's alone).</summary>
        internal static void Heard(string key, object[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            object[] put = (object[])args.Clone();
            if (key.StartsWith("lodgeh_say_stage_", StringComparison.Ordinal))
            {
                player.Message(MessageHud.MessageType.Center, TextApi.T(key, put));
                return;
            }
            player.Message(MessageHud.MessageType.Center, TextApi.T(key, put));
        }

        internal static string StageName(string stage)
        {
            // A stage not in HuntRules.Stages reads as an empty name.
            if (Array.IndexOf(HuntRules.Stages, stage) < 0)
            {
                return "";
            }
            return TextApi.T("lodgeh_stage_" + stage);
        }

        internal static string Why(string why)
        {
            // An empty reason reads as running out of time.
            return TextApi.T("lodgeh_why_" + (string.IsNullOrEmpty(why) ? "time" : why));
        }

        // ---- The step -----------------------------------------------------

        internal static void Step(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Lodge.On)
            {
                // Tidied, like the rest.
                if (_shape.Length > 0 || _lineRoot != null)
                {
                    Reset();
                }
                return;
            }
            if (Time.time < _next)
            {
                return;
            }
            // The step runs at most four times a second; after a failure the next try waits three
            // seconds instead, so a fault does not flood the log.
            _next = Time.time + 0.25f;
            HuntView view = HuntNet.View;
            try
            {
                Shape(player, view);
                Act(player, view);
                Hud(view);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A Veiðiþing field step failed: " + e.Message);
                _next = Time.time + 3f;
            }
        }

        /// <summary>
        /// What the field must show: the stage, whether it is signed, and what is left, and
        /// which shape the lights are of. A change of any of these remakes the marks and the
        /// light, so the light sits where the hunter is to be, and the others are on the map.
        /// </summary>
        static string Signature(HuntView view)
        {
            // Outside a signed, running stage the shape is only the phase.
            if (view.phase != "stage" || !view.signed || view.outed || view.passed)
            {
                // Empty only when there is no phase; an idle shape still differs from every stage
                // shape, so leaving a stage clears its marks.
                return view.phase.Length > 0 ? "idle|" + view.phase : "";
            }
            // The champion's presence is part of the shape, so raising him remakes the marks and
            // drops the duel light. Each cairn reached, the beast felled or the ring entered does
            // the same.
            return view.stage + "|" + view.have + "|" + view.felled + "|" + view.entered + "|" + view.ticket + "|" + (_champion != null);
        }

        static Vector3 At(HuntSpot spot)
        {
            return QuestBeacon.Ground(new Vector3(spot.x, spot.y, spot.z));
        }

        static void Pin(HuntSpot spot, Minimap.PinType type, string name)
        {
            if (Minimap.instance == null || spot == null)
            {
                return;
            }
            Pins.Add(Minimap.instance.AddPin(new Vector3(spot.x, spot.y, spot.z), type, name, false, false));
        }

        /// <summary>Raise a beacon light on the ground at the spot (none when headless).</summary>
        static void Beacon(HuntSpot spot)
        {
            if (Lodge.Headless || spot == null)
            {
                return;
            }
            Beacons.Add(QuestBeacon.Raise(At(spot)));
        }

        /// <summary>
        /// Remake the marks and the one light, when the stage changes (or the going changes
        /// its mind); settle the light on the footing at what is still foot-high.
        /// </summary>
        static void Shape(Player player, HuntView view)
        {
            string shape = Signature(view);
            if (shape == _shape)
            {
                // With the shape unchanged, each light is only settled again where it already
                // stands; it is not remade.
                foreach (GameObject beacon in Beacons)
                {
                    if (beacon != null)
                    {
                        QuestBeacon.Settle(beacon, beacon.transform.position);
                    }
                }
                return;
            }
            // A change of shape within one stage keeps the bodies and only moves the marks;
            // a change of stage takes everything up.
            bool same = view.phase == "stage" && view.signed && !view.outed
                && _shape.Split('|')[0] == view.stage;
            Clear(!same);
            _shape = shape;
            if (shape.Length == 0 || shape.StartsWith("idle", StringComparison.Ordinal))
            {
                // Nothing to mark; when the going is over, a hunter carried off is brought home.
                if (view.phase.Length == 0)
                {
                    Home(player, view);
                }
                return;
            }
            switch (view.stage)
            {
                case "skeid":
                    for (int i = 0; i < view.route.Count; i++)
                    {
                        // The last spot of the route is home; the ones before it are numbered
                        // cairns.
                        bool home = i == view.route.Count - 1;
                        // Icon4 marks cairns already reached (index below have), Icon3 those still
                        // ahead.
                        Pin(view.route[i], i < view.have ? Minimap.PinType.Icon4 : Minimap.PinType.Icon3,
                            home ? TextApi.T("lodgeh_pin_home") : TextApi.T("lodgeh_pin_cairn", i + 1));
                    }
                    // When have equals the route's length, every cairn is reached and no light is
                    // raised.
                    if (view.have < view.route.Count)
                    {
                        Beacon(view.route[view.have]);
                    }
                    break;
                case "spor":
                    if (!view.felled)
                    {
                        Pin(view.area, Minimap.PinType.EventArea, TextApi.T("lodgeh_pin_area"));
                    }
                    else
                    {
                        Pin(view.home, Minimap.PinType.Icon3, TextApi.T("lodgeh_pin_home"));
                        Beacon(view.home);
                    }
                    break;
                case "vaka":
                    Pin(view.ring, Minimap.PinType.EventArea, TextApi.T("lodgeh_pin_ring"));
                    if (!view.entered)
                    {
                        Beacon(view.ring);
                    }
                    break;
                case "holm":
                    Pin(view.duel, Minimap.PinType.Icon3, TextApi.T("lodgeh_pin_duel"));
                    if (_champion == null)
                    {
                        Beacon(view.duel);
                    }
                    break;
            }
        }

        // ---- The place ----------------------------------------------------

        // A hunter carried off to the duel is put back home (or at Ydalir) when the going ends.
        static void Home(Player player, HuntView view)
        {
            // _teleported is cleared before moving, so Home carries the hunter at most once,
            // whether Shape or Act calls it.
            if (!_teleported)
            {
                return;
            }
            _teleported = false;
            // A home at x and z both 0 counts as not set. The dead are not moved.
            if (view.home != null && (view.home.x != 0f || view.home.z != 0f) && !player.IsDead())
            {
                player.TeleportTo(At(view.home) + Vector3.up, player.transform.rotation, true);
                return;
            }
            if (Ydalir.Known && !player.IsDead())
            {
                player.TeleportTo(Ydalir.Where + Vector3.up, player.transform.rotation, true);
            }
        }

        // ---- Each stage's own field ----------------------------------------

        static void Act(Player player, HuntView view)
        {
            if (view.phase != "stage" || !view.signed || view.outed)
            {
                // Act brings the hunter home too, for the steps where the shape did not change.
                if (view.phase.Length == 0 && _teleported)
                {
                    Home(player, view);
                }
                return;
            }
            Vector3 me = player.transform.position;
            switch (view.stage)
            {
                case "spor":
                    Track(player, view, me);
                    break;
                case "vaka":
                    Watch(player, view, me);
                    break;
                case "holm":
                    Duel(player, view, me);
                    break;
            }
        }

        /// <summary>
        /// The beast stands where it stands; it is raised (owned by the hunter) when the hunter
        /// comes to within reach, or taken up again if it is already about.
        /// </summary>
        static void Track(Player player, HuntView view, Vector3 me)
        {
            if (view.felled || view.passed || view.ticket == 0)
            {
                return;
            }
            // An existing beast with this ticket is taken up first, for example one raised before
            // a reload or by another client.
            if (_beast == null || _beast.IsDead())
            {
                _beast = Adopt(view.ticket);
            }
            float to = HuntRules.Flat(me.x, me.z, view.beast.x, view.beast.z);
            // The beast is raised at most once per ticket within 70 m. After that, a lost beast is
            // only found again through Adopt, until Clear(true) sets _spawnedFor back to 0.
            if (_beast == null && _spawnedFor != view.ticket && to < BeastReach)
            {
                _beast = Raise(view.prey, At(view.beast), view.stars, view.health, view.ticket, false, false);
                _spawnedFor = view.ticket;
            }
            // The near word uses the 40 m duel reach, measured from the beast itself, not from
            // where it was raised.
            if (_beast != null && !_nearTold && Vector3.Distance(_beast.transform.position, me) < DuelReach)
            {
                // A word is given once, when the prey is actually near.
                _nearTold = true;
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_track_near"));
            }
        }

        static Character Adopt(long ticket)
        {
            foreach (Character body in Character.GetAllCharacters())
            {
                if (body == null || body.IsDead() || body.IsPlayer())
                {
                    continue;
                }
                ZNetView view = body.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetLong(TicketKey, 0L) == ticket)
                {
                    return body;
                }
            }
            return null;
        }

        /// <summary>One of the named game's own, set loose and owned by the hunter it is for.</summary>
        static Character Raise(string prefabName, Vector3 at, int stars, float health, long ticket, bool foe, bool angry)
        {
            // A missing name, an unknown prefab or one without a Character falls back to the Boar.
            GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(prefabName) ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Boar") : null;
            }
            if (prefab == null)
            {
                return null;
            }
            // Set half a metre above the ground, facing a random way.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.5f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character body = go.GetComponent<Character>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (body == null || view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            ZDO zdo = view.GetZDO();
            // Marked not persistent, so the body is not kept in the world save.
            zdo.Persistent = false;
            // Footmen get only the foe mark and no ticket, so Fell and Adopt pass them by.
            if (foe)
            {
                zdo.Set(FoeKey, true);
            }
            else
            {
                zdo.Set(TicketKey, ticket);
            }
            // Stars map to a level of stars + 1 held to 1..3: 0 stars is level 1, 2 or more is
            // level 3.
            body.SetLevel(Mathf.Clamp(stars + 1, 1, 3));
            // Health is a multiplier used only above 1.01; for example 1.5 on a 200-point body
            // gives 300. At 1.0 or less the base stays.
            if (health > 1.01f)
            {
                body.SetMaxHealth(body.GetMaxHealth() * health);
            }
            // Health is filled to the new maximum, since raising the maximum alone would leave the
            // body hurt.
            body.SetHealth(body.GetMaxHealth());
            BaseAI ai = body.GetBaseAI();
            if (ai != null && (foe || angry))
            {
                // A watch comes to meet the hunter; a champion fights for his place.
                ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                ai.Alert();
            }
            return body;
        }

        /// <summary>The vaka: a few of the land's wave around the hunter while he is inside the ring.</summary>
        static void Watch(Player player, HuntView view, Vector3 me)
        {
            // Dead or vanished footmen are dropped first, so the count below holds only living
            // ones.
            Foes.RemoveAll(f => f == null || f.IsDead());
            if (!view.entered || view.passed || Time.time < _foesAt)
            {
                return;
            }
            // No more than three footmen stand at a time.
            _foesAt = Time.time + (view.fast ? 12f : DuelReach);
            if (Foes.Count >= 3 || !HuntRules.Inside(view.ring, me.x, me.z, view.ring.r))
            {
                return;
            }
            // Tier is held to 1..7; with no book or an empty wave list, Greylings are raised.
            LandInfo land = QuestBook.Ready ? QuestBook.Land(Mathf.Clamp(view.tier, 1, 7)) : null;
            List<string> wave = land != null && land.wave.Count > 0 ? land.wave : new List<string> { "Greyling" };
            // Two footmen at a time, a few steps off the hunter.
            for (int i = 0; i < 2; i++)
            {
                // A random direction, 14 to 20 m out, dropped to the ground there.
                Vector2 step = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(14f, 20f);
                Vector3 at = QuestBeacon.Ground(new Vector3(me.x + step.x, me.y, me.z + step.y));
                Character foe = Raise(wave[UnityEngine.Random.Range(0, wave.Count)], at, 0, 1.0f, 0, true, true);
                if (foe != null)
                {
                    Foes.Add(foe);
                }
            }
        }

        static void Duel(Player player, HuntView view, Vector3 me)
        {
            if (view.passed || view.ticket == 0)
            {
                // A yielded champion is put away 4 s after the win; otherwise _dropChampionAt is
                // already past and he goes at once.
                if (_champion != null && Time.time >= _dropChampionAt)
                {
                    Dismiss(_champion);
                    _champion = null;
                }
                return;
            }
            // Too far from the duel place: the hunter is carried to it.
            Vector3 place = new Vector3(view.duel.x, view.duel.y, view.duel.z);
            float to = HuntRules.Flat(me.x, me.z, place.x, place.z);
            // Carried once while _teleported stays set; it is cleared only by Home when the going
            // ends.
            if (to > FarDuel && !_teleported && !player.IsTeleporting())
            {
                _teleported = true;
                // The hunter lands 6 m on the -z side and 1 m up, facing the duel place.
                Vector3 landing = place + new Vector3(0f, 1f, -6f);
                player.TeleportTo(landing, Quaternion.LookRotation(place - landing), true);
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_duel_sent"));
                return;
            }
            // The champion comes once per ticket, only within 40 m and only once the duel place's
            // zone is loaded, so he is not set in unloaded ground.
            if (_champion == null && _spawnedFor != view.ticket && to < DuelReach
                && QuestFolk.Ready && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(place))
            {
                _spawnedFor = view.ticket;
                _plain = false;
                _champion = QuestFolk.Ready ? QuestFolk.SpawnRival(view.champion, "duel", At(view.duel), "veidi", view.health, view.tier) : null;
                if (_champion == null)
                {
                    LandInfo land = QuestBook.Ready ? QuestBook.Land(Mathf.Clamp(view.tier, 1, 7)) : null;
                    // The fallback is the tier's first elite, else a Troll, at 1 star (level 2)
                    // and angered.
                    _champion = Raise(land != null && land.elite.Count > 0 ? land.elite[0] : "Troll",
                        At(view.duel), 1, view.health, view.ticket, false, true);
                    _plain = _champion != null;
                }
                if (_champion != null)
                {
                    ZNetView view1 = _champion.GetComponent<ZNetView>();
                    if (view1 != null && view1.IsValid())
                    {
                        // The ticket and the non-persistent mark are set here as well, since a
                        // rival from QuestFolk is not made through Raise.
                        view1.GetZDO().Set(TicketKey, view.ticket);
                        view1.GetZDO().Persistent = false;
                    }
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodgeh_duel_here",
                        _plain ? _champion.GetHoverName() : QuestText.Rival(view.champion)));
                }
            }
            // A plain champion that is put down is the hunter's win; a named rival is won when he yields.
            if (_plain && _spawnedFor == view.ticket && (_champion == null || _champion.IsDead()) && _wonFor != view.ticket)
            {
                _wonFor = view.ticket;
                HuntNet.Ask("won", view.ticket.ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (_champion == null)
            {
                return;
            }
            LodgeRival rival = _champion.GetComponent<LodgeRival>();
            if (rival != null && rival.Yielded && _wonFor != view.ticket)
            {
                _wonFor = view.ticket;
                _dropChampionAt = Time.time + 4f;
                HuntNet.Ask("won", view.ticket.ToString(CultureInfo.InvariantCulture));
                return;
            }
            // Losing is falling under 15% health while still alive, for example under 30 of 200.
            // It is told once per ticket, and never after a win.
            if (!player.IsDead() && player.GetHealth() < player.GetMaxHealth() * 0.15f && _lostFor != view.ticket && _wonFor != view.ticket)
            {
                _lostFor = view.ticket;
                HuntNet.Ask("lost", view.ticket.ToString(CultureInfo.InvariantCulture));
            }
        }

        // ---- The strip ----------------------------------------------------

        static void Hud(HuntView view)
        {
            // The line hides while the setting is off, while headless, and while the talk menu,
            // the Megin book or the license card is open.
            string line = HuntSettings.HudOn && !Lodge.Headless && !TalkMenu.IsOpen && !MeginBook.IsOpen && !LicenseCard.IsOpen ? HudText(view) : "";
            if (line.Length == 0)
            {
                if (_lineRoot != null && _lineRoot.activeSelf)
                {
                    _lineRoot.SetActive(false);
                }
                return;
            }
            if (_lineRoot == null)
            {
                // Without the front GUI the line is not built, and the next step tries again.
                if (GUIManager.CustomGUIFront == null)
                {
                    return;
                }
                RectTransform root = PanelKit.NewRect("MidgardPlusVeidithingLine", GUIManager.CustomGUIFront.transform);
                _lineRoot = root.gameObject;
                // Anchored at the top centre, 118 px down, 900 by 34 px.
                PanelKit.Anchor(root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -118f), new Vector2(900f, 34f));
                _line = PanelKit.Label(root, "", PanelKit.Px(20), new Color32(232, 220, 192, 255), TextAnchor.MiddleCenter, false);
                _line.raycastTarget = false;
                PanelKit.Stretch(_line.rectTransform);
                Outline shadow = _line.gameObject.AddComponent<Outline>();
                shadow.effectColor = new Color(0.08f, 0.05f, 0.03f, 0.85f);
                shadow.effectDistance = new Vector2(1.2f, -1.2f);
            }
            if (!_lineRoot.activeSelf)
            {
                _lineRoot.SetActive(true);
            }
            _line.text = line;
        }

        internal static string HudText(HuntView view)
        {
            if (view == null || view.phase.Length == 0)
            {
                return "";
            }
            string clock = HuntRules.Clock(HuntNet.Left);
            string stage = StageName(view.stage) + "  " + clock;
            switch (view.phase)
            {
                case "muster":
                    return TextApi.T("lodgeh_hud_muster", clock, view.candidates) + "   " + TextApi.T(view.signed ? "lodgeh_hud_signed" : "lodgeh_hud_sign");
                case "rest":
                    return view.signed && view.outed
                        ? TextApi.T("lodgeh_hud_out", Why(view.why))
                        : TextApi.T("lodgeh_hud_rest", StageName(HuntRules.Stages[Mathf.Clamp(view.index + 1, 0, 3)]), clock);
            }
            if (!view.signed)
            {
                return TextApi.T("lodgeh_hud_watching", stage, view.standing);
            }
            if (view.outed)
            {
                return TextApi.T("lodgeh_hud_out", Why(view.why));
            }
            if (view.passed)
            {
                return stage + "   " + TextApi.T("lodgeh_hud_passed");
            }
            switch (view.stage)
            {
                case "skeid":
                    // The last of need is home, so the count runs to need - 1. With need 5 it
                    // shows 1..4 of 4, then the run home; the Max keeps the total at least 1.
                    return stage + "   " + (view.have < view.need - 1
                        ? TextApi.T("lodgeh_hud_run", view.have + 1, Math.Max(1, view.need - 1))
                        : TextApi.T("lodgeh_hud_run_home"));
                case "spor":
                    return stage + "   " + TextApi.T(view.felled ? "lodgeh_hud_track_home" : "lodgeh_hud_track");
                case "vaka":
                    return stage + "   " + TextApi.T(view.entered ? "lodgeh_hud_watch" : "lodgeh_hud_watch_go");
            }
            // Any stage not named above reads as the duel.
            return stage + "   " + TextApi.T("lodgeh_hud_duel", QuestText.Rival(view.champion));
        }
    }
}
