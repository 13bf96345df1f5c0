using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // What happens at the ring itself, run by the player it belongs to. The rules below decide
    // when a wave is over, when the fight is lost and when the keeper is told about the fallen.
    internal static class ArenaFight
    {
        // The keys a ring's foes and beast carry, shared with the hooks that keep them.
        public const string KeyTicket = "MPL_ArenaT";
        public const string KeyWho    = "MPL_ArenaW";
        public const string KeyEnd    = "MPL_ArenaE";
        public const string KeyHead   = "MPL_ArenaH";
        public const string KeyCentre = "MPL_ArenaC";

        private const float Beat        = 0.5f;
        private const float FleeSeconds = 10f;
        private const string Fallback   = "Skeleton";

        // A foe that wanders this far from the ring's centre and stays there this long is taken
        // for having given up: it is pulled back once and, if it strays again, counted as down.
        private const float StraySeconds = 20f;
        private const float StrayGap     = 6f;

        // How often the wave is given a word for when it has gone quiet with foes still up, and
        // how often a result the keeper never answered is asked for again.
        private const float ExplainEvery = 20f;
        private const float AskAgainEvery = 8f;

        private static float _explainAt;
        private static float _askAgainAt;
        private static float _openSince;

        private static ArenaPlan _plan;
        private static readonly List<Foe> Alive = new List<Foe>();
        private static readonly List<KeyValuePair<string, bool>> Reported = new List<KeyValuePair<string, bool>>();
        private static float _tick;
        private static int    _wave = -1;
        private static float  _nextWave;
        private static float  _outside;
        private static float  _endsAt;
        private static bool   _wasDead;
        private static bool   _sentEnd;
        private static bool   _cleared;
        private static bool   _warned;
        private static Vector3 _centre;

        public static long Ticket => _plan == null ? 0L : _plan.ticket;
        public static bool Active => _plan != null;

        private sealed class Foe
        {
            public Character Body;
            public string Id = "";
            public string Name = "";
            public bool Head;
            public float Outside;
            public bool Pulled;
        }

        // Clears the ring: every foe still up is put away and the fight's state is forgotten.
        internal static void Reset()
        {
            Dismiss();
            Reported.Clear();
            _plan = null;
            _wave = -1;
            _explainAt = 0f;
            _askAgainAt = 0f;
            _openSince = 0f;
            _outside = 0f;
            _sentEnd = false;
            _cleared = false;
            _warned = false;
            _wasDead = false;
        }

        internal static string Status()
        {
            return _plan == null ? "idle"
                : _plan.kind + " floor " + _plan.floor + ", wave " + (_wave + 1) + " of " +
                  Math.Max(1, _plan.waves.Count) + ", " + Alive.Count + " foes up";
        }

        // ----------------------------------------------------------- the keeper's answers

        internal static void OnTold(string op, bool ok, string reason, string extra)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            if ((op == "climb" || op == "seat") && ok)
            {
                // The coin is paid only when the keeper agreed and sent a positive amount.
                if (int.TryParse(extra, out var coin) && coin > 0) QuestNet.Pay(player, coin);
                // The fight begins from the bout the keeper just sent, not from anything kept
                // here.
                Begin(ArenaNet.View.bout);
            }
            else if (op == "result")
            {
                End(ok, reason, extra);
            }
            else if (op == "lost" && !ok && _sentEnd)
            {
                // The keeper turned the loss down after it was sent: the ring is put away all
                // the same.
                Reset();
            }
        }

        private static void Begin(ArenaPlan plan)
        {
            var player = Player.m_localPlayer;
            Vector3 at = new Vector3(plan == null ? 0f : plan.x, plan == null ? 0f : plan.y, plan == null ? 0f : plan.z);
            // A plan with no position falls back to the lodge's own spot; if that is zero as well,
            // nothing begins.
            if (at == Vector3.zero) at = Himinbjorg.Where;
            if (plan == null || player == null || at == Vector3.zero) return;
            // Any fight still running is put away before the new one starts.
            Reset();
            _plan = plan;
            _centre = at;
            _nextWave = Time.time + 4f;
            // The local limit is the plan's seconds plus thirty, so the keeper's own count ends
            // first.
            _endsAt = Time.time + plan.seconds + 30f;
            player.Message(MessageHud.MessageType.Center,
                plan.kind == "gauntlet" ? MidgardPlus.Api.TextApi.T("lodgea_fight_begin", plan.floor, plan.waves.Count) :
                plan.kind == "seat" ? MidgardPlus.Api.TextApi.T("lodgea_fight_seat", ChampionName(plan)) :
                MidgardPlus.Api.TextApi.T("lodgea_fight_champion", plan.floor, ChampionName(plan)));
        }

        // The name of the rival the plan names, or the floor's beast when it names none.
        internal static string ChampionName(ArenaPlan plan)
        {
            return plan == null || plan.champion.Length == 0 ? MidgardPlus.Api.TextApi.T("lodgea_champion_beast") :
                MidgardPlus.Api.TextApi.T("lodgeq_rival_" + plan.champion);
        }

        // Puts the ring away and shows the keeper's result to the player.
        private static void End(bool won, string reason, string extra)
        {
            var player = Player.m_localPlayer;
            var plan = _plan;
            // The plan is read before Reset so its floor can still be shown.
            Reset();
            if (player == null) return;
            string[] parts = (extra ?? "").Split(':');
            string kind = parts.Length > 0 ? parts[0] : "";
            // The floor from the keeper's answer wins; the plan's floor is used only when the
            // answer gives none.
            int floor = parts.Length > 1 && int.TryParse(parts[1], out var f) ? f : (plan == null ? 0 : plan.floor);
            if (won)
            {
                player.Message(MessageHud.MessageType.Center,
                    kind == "seat" ? MidgardPlus.Api.TextApi.T("lodgea_won_seat") : MidgardPlus.Api.TextApi.T("lodgea_won", floor));
            }
            else
            {
                // Any reason not listed here is shown as a timeout, so an unknown reason never
                // asks for a text that does not exist.
                string why = reason == "died" || reason == "fled" || reason == "time" || reason == "left" || reason == "yield" || reason == "off" ? reason : "time";
                player.Message(MessageHud.MessageType.Center, MidgardPlus.Api.TextApi.T("lodgea_lost_" + why, floor));
            }
        }

        private static void Lost(string why)
        {
            // A loss is sent only once per fight, whatever happens first: death, fleeing, time or
            // stepping down.
            if (_plan == null || _sentEnd) return;
            _sentEnd = true;
            ArenaNet.Ask("lost", _plan.ticket.ToString(CultureInfo.InvariantCulture) + ":" + why);
        }

        // The player chose to step down.
        internal static void Yield()
        {
            Lost("yield");
        }

        // ---------------------------------------------------------------- the driver

        internal static void Step(float dt)
        {
            if (_plan == null) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            bool dead = player.IsDead();
            // Only the change from alive to dead counts, so a player lying dead through many beats
            // sends "died" once.
            if (dead && !_wasDead) Lost("died");
            _wasDead = dead;
            _tick += dt;
            if (_tick < Beat) return;
            // The whole gathered time is used as the beat, so a long frame still counts in full
            // toward fleeing and straying.
            float beat = _tick;
            _tick = 0f;

            // Thirty seconds past the end with no answer from the keeper, the ring is put away
            // without one; this check runs before the _sentEnd check so a sent loss that is never
            // answered still ends here.
            if (Time.time > _endsAt + 30f) { Reset(); return; }
            // Once a loss is sent, or while the player lies dead, no further loss is sent and no
            // wave is raised; only the reset above can still run.
            if (_sentEnd || dead) return;
            if (Time.time > _endsAt) { Lost("time"); return; }

            // The player's limit of 23 m is wider than the foes' 17 m in Sweep and narrower than
            // the 26 m at which ArenaFoe pulls a foe back.
            if (Utils.DistanceXZ(player.transform.position, _centre) > 23f)
            {
                if (!_warned)
                {
                    _warned = true;
                    player.Message(MessageHud.MessageType.Center, MidgardPlus.Api.TextApi.T("lodgea_fight_leaving"));
                }
                _outside += beat;
                // FleeSeconds must pass without a break; stepping back inside sets _outside to
                // zero again.
                if (_outside >= FleeSeconds) { Lost("fled"); return; }
            }
            else
            {
                _outside = 0f;
                _warned = false;
            }

            try
            {
                Sweep(beat);
                Advance(player);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("A Himinbjörg wave could not be raised: " + e.Message);
            }
        }

        // Raises the champion when the fight is not a gauntlet, otherwise opens the next wave
        // once the ring is clear, and asks again for a result the keeper never sent.
        private static void Advance(Player player)
        {
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(_centre)) return;
            if (_plan.kind != "gauntlet")
            {
                // A champion fight raises once, after the four-second opening pause, and from then
                // on only Sweep and the hooks act.
                if (_wave < 0 && Time.time >= _nextWave)
                {
                    _wave = 0;
                    Champion(player);
                }
                return;
            }
            if (Alive.Count > 0)
            {
                _cleared = false;
                Explain();
                return;
            }
            // The first beat with the ring empty after a wave only marks it cleared and sets the
            // three-second pause; the next wave opens on a later beat.
            if (_wave >= 0 && !_cleared)
            {
                _cleared = true;
                _nextWave = Time.time + 3f;
                // Asking again first waits AskAgainEvery, so the reports sent while foes fell have
                // time to be answered.
                _askAgainAt = Time.time + AskAgainEvery;
                Plugin.Log.LogInfo("Himinbjörg: wave " + (_wave + 1) + " of " + _plan.waves.Count +
                                   " on floor " + _plan.floor + " is clear, " + Reported.Count +
                                   " fallen told to the keeper so far.");
                // After the last wave the player is told the fight is being counted; the result
                // comes from the keeper, not from here.
                if (_wave + 1 >= _plan.waves.Count)
                    player.Message(MessageHud.MessageType.Center, MidgardPlus.Api.TextApi.T("lodgea_fight_counting"));
                return;
            }
            // After the last wave nothing more is raised; the fallen are only sent again until a
            // result arrives.
            if (_wave + 1 >= _plan.waves.Count) { AskAgain(); return; }
            if (Time.time < _nextWave) return;
            _wave++;
            _cleared = false;
            _openSince = Time.time;
            _explainAt = Time.time + ExplainEvery;
            int n = 0;
            foreach (var spawn in _plan.waves[_wave].foes)
            {
                var body = Raise(spawn.prefab, spawn.stars, spawn.health, false);
                if (body != null)
                {
                    Track(body, false);
                }
                else
                {
                    Plugin.Log.LogWarning("Himinbjörg: " + spawn.prefab + " for wave " + (_wave + 1) +
                                          " could not be raised, so it is counted as fallen.");
                    // A foe that could not be raised is counted as fallen under a made-up id of
                    // wave and place, so the keeper's count for the wave can still be met. For
                    // example, the third foe of the second wave is "miss:1:2".
                    Report("miss:" + _wave + ":" + n, false);
                }
                n++;
            }
            player.Message(MessageHud.MessageType.Center,
                MidgardPlus.Api.TextApi.T("lodgea_fight_wave", _wave + 1, _plan.waves.Count));
        }

        // Raises the champion - the named rival when it can be raised, otherwise the floor's
        // beast - and its escorts.
        private static void Champion(Player player)
        {
            Character body = null;
            if (_plan.champion.Length > 0 && QuestFolk.Ready)
            {
                body = QuestFolk.SpawnRival(_plan.champion, "duel", Around(2f, 4f), "arena",
                                            _plan.health, _plan.tier);
                if (body != null)
                {
                    // The health the rival was raised with is kept when its level is set.
                    float health = body.GetMaxHealth();
                    body.SetLevel(Mathf.Clamp(_plan.level, 1, 3));
                    body.SetMaxHealth(health);
                    body.SetHealth(health);
                    Mark(body, true);
                }
            }
            if (body == null)
            {
                // The beast for the floor takes the rival's place when it could not be raised.
                body = Raise(_plan.head, 2, _plan.health * 1.5f, true);
            }
            _openSince = Time.time;
            _explainAt = Time.time + ExplainEvery;
            if (body != null) Track(body, true);
            else Plugin.Log.LogWarning("Himinbjörg: the champion for floor " + _plan.floor + " could not be raised.");
            foreach (var spawn in _plan.escorts)
            {
                var guard = Raise(spawn.prefab, spawn.stars, spawn.health, false);
                if (guard != null) Track(guard, false);
            }
            player.Message(MessageHud.MessageType.Center,
                MidgardPlus.Api.TextApi.T("lodgea_fight_champion_here", ChampionName(_plan)));
        }

        // A point near the centre of the floor, kept on solid ground.
        private static Vector3 Around(float near, float far)
        {
            // Normalising the random point places the result on a ring between near and far, never
            // at the very centre. The height stays at the centre's own when no solid ground is
            // found.
            Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(near, far);
            Vector3 at = new Vector3(_centre.x + off.x, _centre.y, _centre.z + off.y);
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000)) at.y = ground + 0.5f;
            return at;
        }

        private static void Mark(Character character, bool head)
        {
            var view = character.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            var player = Player.m_localPlayer;
            if (zdo == null || player == null) return;
            // A ring's foes are never written to the world.
            zdo.Persistent = false;
            zdo.Set(KeyTicket, _plan.ticket);
            zdo.Set(KeyWho, player.GetPlayerID());
            zdo.Set(KeyEnd, _plan.deadline);
            zdo.Set(KeyHead, head);
            zdo.Set(KeyCentre, _centre);
            ArenaHooks.Tame(character);
        }

        private static Character Raise(string prefabName, int stars, float health, bool head)
        {
            GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(prefabName)
                ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                // A name no longer in the game raises a Skeleton rather than nothing.
                if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(Fallback);
            }
            if (prefab == null || prefab.GetComponent<Character>() == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, Around(4f, 8f),
                                                   Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var body = go.GetComponent<Character>();
            var view = go.GetComponent<ZNetView>();
            if (body == null || view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            Mark(body, head);
            // Stars count from zero and levels from one, so 0 stars is level 1; anything over 2
            // stars is held at level 3.
            body.SetLevel(Mathf.Clamp(stars + 1, 1, 3));
            // Health is a multiplier on the prefab's maximum, and values up to 1.01 leave it
            // unchanged. For example, 1.5 on a 200-health foe gives 300.
            if (health > 1.01f) body.SetMaxHealth(body.GetMaxHealth() * health);
            body.SetHealth(body.GetMaxHealth());
            var ai = body.GetBaseAI();
            var player = Player.m_localPlayer;
            if (ai != null && player != null)
            {
                // Aggravated at once, so the foe comes to the player instead of standing wherever
                // it happens to have been placed.
                ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                ai.Alert();
            }
            return body;
        }

        // Puts every foe still up away, with no line to the keeper.
        private static void Dismiss()
        {
            // Foes leave without a report, so a reset never tells the keeper anything died.
            foreach (var foe in Alive) ArenaHooks.Gone(foe.Body);
            Alive.Clear();
        }

        private static void Track(Character body, bool head)
        {
            var view = body.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // With no valid network object the id is empty, and Report then ignores that foe's
            // fall.
            Alive.Add(new Foe { Body = body, Id = zdo != null ? zdo.m_uid.ToString() : "",
                                Name = Utils.GetPrefabName(body.gameObject), Head = head });
        }

        private static void Report(string id, bool head)
        {
            if (_plan == null || string.IsNullOrEmpty(id)) return;
            // Each id is told to the keeper only once; AskAgain is the only place that sends
            // again.
            foreach (var fell in Reported) if (fell.Key == id) return;
            Reported.Add(new KeyValuePair<string, bool>(id, head));
            ArenaNet.SendFell(_plan.ticket, id, head);
        }

        // Tells the keeper about the fallen again while the ring is clear and no result has
        // come yet.
        private static void AskAgain()
        {
            // With nothing reported there is nothing to send, so a fight with no fallen simply
            // waits for the time limit.
            if (_plan == null || _sentEnd || Reported.Count == 0 || Time.time < _askAgainAt) return;
            _askAgainAt = Time.time + AskAgainEvery;
            Plugin.Log.LogInfo("Himinbjörg: the ring is clear on floor " + _plan.floor +
                               " and no result came yet, so the " + Reported.Count +
                               " fallen are told to the keeper again.");
            foreach (var fell in Reported.ToArray())
                ArenaNet.SendFell(_plan.ticket, fell.Key, fell.Value);
        }

        // Walks the foes still up: the fallen are told about once, a straggler too far out is
        // pulled back in once, and one that strays again is counted as fallen and put away.
        private static void Sweep(float beat)
        {
            for (int i = Alive.Count - 1; i >= 0; i--)
            {
                var foe = Alive[i];
                var body = foe.Body;
                if (body == null || body.IsDead())
                {
                    Report(foe.Id, foe.Head);
                    Alive.RemoveAt(i);
                    continue;
                }
                // A ring is a disc: what matters is how far out over it a foe has wandered, and
                // how long it has stayed out.
                float gap = Utils.DistanceXZ(body.transform.position, _centre);
                // Sweep counts straying from 17 m, well inside the 26 m at which ArenaFoe moves a
                // foe on its own.
                if (gap <= 17f)
                {
                    foe.Outside = 0f;
                    continue;
                }
                foe.Outside += beat;
                if (foe.Outside < StraySeconds) continue;
                // The count starts over after each pull, so a pulled foe gets another full
                // StraySeconds before it is counted as fallen.
                foe.Outside = 0f;
                var view = body.GetComponent<ZNetView>();
                // A foe that cannot be moved because its network object is gone is counted as
                // fallen at once instead of being pulled.
                if (!foe.Pulled && view != null && view.IsValid())
                {
                    foe.Pulled = true;
                    // Ownership is taken first so that the new position is the one other games
                    // receive.
                    view.ClaimOwnership();
                    Vector3 back = Around(2f, 5f);
                    body.transform.position = back;
                    var rb = body.GetComponent<Rigidbody>();
                    if (rb != null) { rb.position = back; rb.linearVelocity = Vector3.zero; }
                    Plugin.Log.LogInfo("Himinbjörg: " + foe.Name + " stayed " + Mathf.RoundToInt(gap) +
                                       " m from the ring centre for " + Mathf.RoundToInt(StraySeconds) + " s and was pulled back in.");
                }
                else
                {
                    Plugin.Log.LogInfo("Himinbjörg: " + foe.Name + " is " + Mathf.RoundToInt(gap) +
                                       " m from the ring centre again after being pulled back once, so it is counted as fallen and sent away.");
                    Report(foe.Id, foe.Head);
                    ArenaHooks.Gone(body);
                    Alive.RemoveAt(i);
                }
            }
        }

        // One line every so often while a wave is still open with foes up, so a wave that will
        // not clear gives some word of what it is stuck on. Nothing is changed or sent by this.
        private static void Explain()
        {
            if (_plan == null || Time.time < _explainAt) return;
            _explainAt = Time.time + ExplainEvery;
            var names = new List<string>();
            foreach (var foe in Alive)
            {
                var body = foe.Body;
                if (body == null) continue;
                var view = body.GetComponent<ZNetView>();
                bool owned = view != null && view.IsValid() && view.IsOwner();
                float across = Utils.DistanceXZ(body.transform.position, _centre);
                float up = body.transform.position.y - _centre.y;
                names.Add(foe.Name + " " + Mathf.RoundToInt(across) + " m out, " + Mathf.RoundToInt(up) +
                          " m up, " + Mathf.RoundToInt(body.GetHealth()) + " health" +
                          (owned ? "" : ", run by another game"));
            }
            Plugin.Log.LogInfo("Himinbjörg: wave " + (_wave + 1) + " on floor " + _plan.floor +
                               " is still open after " + Mathf.RoundToInt(Time.time - _openSince) +
                               " s with " + Alive.Count + " foe(s) up: " + string.Join("; ", names.ToArray()) + ".");
        }
    }

    // Keeps a ring's own foes and beast in their place: a foe that has strayed past its ring
    // is pulled back in, and one that belongs to a fight that is over, or has no player near
    // it, is put away rather than left wandering on.
    public sealed class ArenaFoe : MonoBehaviour
    {
        private ZNetView _view;
        private LodgeRival _rival;
        private float _next;
        private float _goneAt;
        private bool _told;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _rival = GetComponent<LodgeRival>();
            _next = Time.time + UnityEngine.Random.Range(0.5f, 1.5f);
        }

        private void Update()
        {
            // The first check is spread over a random half second to a second and a half, so many
            // foes raised together do not all check on the same frame.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            try { Look(); }
            // A failure costs a foe its check for a few seconds rather than being retried
            // every second.
            catch (Exception e)
            {
                _next = Time.time + 5f;
                Plugin.Log.LogWarning("A Himinbjörg foe could not be looked after: " + e.Message);
            }
        }

        private void Look()
        {
            var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            // Only the game that owns the foe checks it, so two games never move or remove the
            // same foe.
            if (zdo == null || !_view.IsOwner()) return;
            long ticket = zdo.GetLong(ArenaFight.KeyTicket, 0L);
            if (ticket == 0) return;
            // A foe left more than thirty seconds past its fight's deadline is removed by whoever
            // owns it, even after its player has gone.
            if (DateTime.UtcNow.Ticks > zdo.GetLong(ArenaFight.KeyEnd, 0L) + ArenaRules.Ticks(30)) { ArenaHooks.Gone(GetComponent<Character>()); return; }
            var player = Player.m_localPlayer;
            // Its own player's game removes a foe as soon as that game holds no fight, or a
            // different one, with this ticket.
            if (player != null && player.GetPlayerID() == zdo.GetLong(ArenaFight.KeyWho, 0L) &&
                ArenaFight.Ticket != ticket) { ArenaHooks.Gone(GetComponent<Character>()); return; }
            bool anyone = false;
            foreach (var candidate in Player.GetAllPlayers())
                if (candidate != null && Vector3.Distance(candidate.transform.position,
                    transform.position) < 60f) { anyone = true; break; }
            // A foe with no player within 60 m is removed, not kept waiting.
            if (!anyone)
            {
                ArenaHooks.Gone(GetComponent<Character>());
                return;
            }

            var centre = zdo.GetVec3(ArenaFight.KeyCentre, Vector3.zero);
            // A zero centre means no centre was ever stored, so such a foe is never moved.
            if (centre != Vector3.zero && Utils.DistanceXZ(transform.position, centre) > 26f)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * 5f;
                Vector3 back = new Vector3(centre.x + off.x, centre.y, centre.z + off.y);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(back, out float ground, 1000))
                    back.y = ground + 0.5f;
                transform.position = back;
                var rb = GetComponent<Rigidbody>();
                if (rb != null) { rb.position = back; rb.linearVelocity = Vector3.zero; }
            }

            if (_rival != null && _rival.Yielded && !_told)
            {
                _told = true;
                ArenaNet.SendFell(ticket, zdo.m_uid.ToString(), zdo.GetBool(ArenaFight.KeyHead, false));
                // A rival that has yielded is told as fallen once and removed three seconds later.
                _goneAt = Time.time + 3f;
            }
            if (_goneAt > 0f && Time.time >= _goneAt) ArenaHooks.Gone(GetComponent<Character>());
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class ArenaHooks
    {
        // The ticket a foe or a champion carries, or 0 for anything else.
        internal static long TicketOf(Component thing)
        {
            var view = thing != null ? thing.GetComponent<ZNetView>() : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? 0L : zdo.GetLong(ArenaFight.KeyTicket, 0L);
        }

        // Keeps a ring foe off the players' buildings and gives it its keeper.
        internal static void Tame(Character character)
        {
            if (character == null) return;
            var ai = character.GetComponent<MonsterAI>();
            // Stops the foe from attacking players' buildings.
            if (ai != null) ai.m_attackPlayerObjects = false;
            if (character.GetComponent<ArenaFoe>() == null)
                character.gameObject.AddComponent<ArenaFoe>();
        }

        internal static void Gone(Character character)
        {
            if (character == null || ZNetScene.instance == null) return;
            var view = character.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // Ownership is taken first so that this game is the one that removes the foe for
                // everyone.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(character.gameObject);
            }
        }

        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(MonsterAI), "Awake")]
        private static void Woken(MonsterAI __instance)
        {
            try
            {
                // Also covers foes that come back into view in another game or after loading, so
                // they again get their ArenaFoe and their building rule.
                if (__instance != null && TicketOf(__instance) != 0L)
                    Tame(__instance.GetComponent<Character>());
            }
            catch (Exception)
            {
            }
        }

        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Fallen(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()) return;
                var view = __instance.GetComponent<ZNetView>();
                // A ring foe's fall goes to the keeper from whichever game runs its death, not
                // only from the ring's own player; the keeper gets the same id that Sweep reports,
                // the entity's uid.
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                long ticket = zdo == null ? 0L : zdo.GetLong(ArenaFight.KeyTicket, 0L);
                if (ticket == 0) return;
                ArenaNet.SendFell(ticket, zdo.m_uid.ToString(), zdo.GetBool(ArenaFight.KeyHead, false));
            }
            catch (Exception)
            {
            }
        }

        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool Fair(Character __instance, HitData hit)
        {
            try
            {
                // Hits with no attacker, such as falls or fire, and hits on players are never
                // filtered here.
                if (__instance == null || hit == null || hit.m_attacker.IsNone() || __instance.IsPlayer()) return true;
                var view = __instance.GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || zdo.GetLong(ArenaFight.KeyTicket, 0L) == 0) return true;
                // Of all players only the ring's own may hurt a ring foe; another player
                // blundering through the ring does it no damage.
                var attacker = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(hit.m_attacker) : null;
                long who = attacker != null ? attacker.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                // An attacker without a player id, such as another creature, still does damage;
                // only a player other than the ring's own is turned away.
                return who == 0 || who == zdo.GetLong(ArenaFight.KeyWho, 0L);
            }
            catch (Exception)
            {
                // A failure here lets the hit through rather than making a ring foe unhurtable.
                return true;
            }
        }

        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Character), "GetHoverText")]
        private static void KeeperText(Character __instance, ref string __result)
        {
            // The keeper body gives its own hover text.
            try
            {
                var keeper = __instance != null ? __instance.GetComponent<KeeperBody>() : null;
                if (keeper != null) __result = keeper.GetHoverText();
            }
            catch (Exception)
            {
            }
        }

        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Character), "GetHoverName")]
        private static void KeeperName(Character __instance, ref string __result)
        {
            try
            {
                var keeper = __instance != null ? __instance.GetComponent<KeeperBody>() : null;
                if (keeper != null) __result = keeper.GetHoverName();
            }
            catch (Exception)
            {
            }
        }

        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        private static bool KeeperNoBar(Character c)
        {
            try
            {
                // Returning false skips the game's own health bar for a keeper body only.
                return c == null || c.GetComponent<KeeperBody>() == null;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
