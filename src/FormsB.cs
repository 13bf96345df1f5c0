using System;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge;

internal static class FormsB {
  /// <summary>The party and guild checks, null unless they were found.</summary>
  static Func<long, long, bool>? _sameParty, _sameGuild;
  static bool _looked;

  /// <summary>
  /// A shape counts only when the kind the rules give its id matches the kind it carries.
  /// </summary>
  internal static bool Knows(ShapeInfo? shape) =>
    shape != null && FormsBRules.KindOf(shape.id) == shape.kind;

  /// <summary>Empty if the spell can run, else a reason.</summary>
  internal static string? Ready(Player player, Live live) {
    // A closed pack gives "lodge_cast_later" before any pack-specific check runs.
    if (!FormsBSettings.Open(FormsBRules.PackOf(live.Shape.kind))) return "lodge_cast_later";
    return live.Shape.kind switch {
      "bind" => BoundWill.Ready(player, live),
      "store" => VengeanceStore.Busy ? "lodge_formb_store_busy" : "",
      _ => ""
    };
  }

  /// <summary>
  /// An unknown kind runs nothing and reports false.
  /// </summary>
  internal static bool Run(Player player, Live live) => live.Shape.kind switch {
    "bind" => BoundWill.Run(player, live),
    "song" => GaldrSong.Run(player, live),
    "fall" => DraugrOath.Run(player, live),
    "store" => VengeanceStore.Run(player, live),
    "cleanse" => CleansingFire.Run(player, live),
    _ => false
  };

  internal static float Power(Live live) {
    var shape = live.Shape;
    // A shape with no positive coef passes true here, and the rules pick its power from that flag.
    return FormsBRules.Power(live.Built.Strength, shape.coef <= 0f, live.Own, shape.family);
  }

  // ---------------------------------------------------------------------------------------------
  //  Both clocks, watched every frame on the player
  // ---------------------------------------------------------------------------------------------

  internal static void Frame(float dt) {
    // Nothing ticks until a local player exists.
    var player = Player.m_localPlayer;
    if (player == null) return;
    VengeanceStore.Tick(player);
    DraugrOath.Tick(player);
  }

  internal static void Spawned(Player player) {
    // Only the local player's spawn inside a world registers the network side. Other players'
    // spawns are ignored.
    if (player != null && player == Player.m_localPlayer && Plugin.InWorld) FormsBNet.Register();
  }

  internal static void Forget() {
    VengeanceStore.Forget();
    DraugrOath.Forget();
    BoundWill.Forget();
  }

  // ---------------------------------------------------------------------------------------------
  //  Chat, and the friends test the galdr songs and the wards ask
  // ---------------------------------------------------------------------------------------------

  internal static void Say(Player player, string key, params object[] args) =>
    Caster.Say(player, TextApi.T(key, args));

  /// <summary>Yourself, your party, your guild, or anyone once you are both pvp flagged. The party
  /// and guild checks are found once by name, so nothing is needed unless they are there.</summary>
  internal static bool Ally(Player me, Player other) {
    if (me == null || other == null) return false;
    if (me == other) return true;
    return Ally(me.GetPlayerID(), me.IsPVPEnabled(), other);
  }

  internal static bool Ally(long mine, bool minePvp, Player other) {
    if (other == null) return false;
    // The party and guild checks are looked up lazily, on the first ally test.
    Look();
    var theirs = other.GetPlayerID();
    if (mine == theirs) return true;
    var party = false; var guild = false;
    // A party or guild check that throws counts as not shared, so an error never makes a friend.
    try {
      party = _sameParty != null && _sameParty(mine, theirs);
      guild = _sameGuild != null && _sameGuild(mine, theirs);
    } catch (Exception) { }
    // The first argument is false because the same-player case has already returned.
    return FormsBRules.IsAlly(false, party, guild, minePvp && other.IsPVPEnabled());
  }

  static void Look() {
    if (_looked) return;
    // The flag is set before the lookup, so a missing type is searched for only once.
    _looked = true;
    _sameParty = Bind("MidgardPlus.Content.Parties", "SameParty");
    _sameGuild = Bind("MidgardPlus.Content.Guilds", "SameGuild");
  }

  /// <summary>A bool SameX(long, long), null if the type or the method is not there.</summary>
  static Func<long, long, bool>? Bind(string type, string method) {
    try {
      var m = HarmonyLib.AccessTools.Method(HarmonyLib.AccessTools.TypeByName(type), method, new[] { typeof(long), typeof(long) });
      // Anything that is not a bool-returning (long, long) method is refused, so the cast below
      // only sees a matching method.
      if (m == null || m.ReturnType != typeof(bool)) return null;
      return (Func<long, long, bool>)Delegate.CreateDelegate(typeof(Func<long, long, bool>), m);
    } catch (Exception) {
      return null;
    }
  }

  /// <summary>Every living player within the radius who is a friend of yours, yours included.</summary>
  internal static void Allies(Player me, Vector3 at, float radius, List<Player> into) {
    into.Clear();
    foreach (var p in Player.GetAllPlayers()) {
      // Fallen players are skipped even inside the radius.
      if (p == null || p.IsDead()) continue;
      if (Vector3.Distance(p.transform.position, at) > radius) continue;
      if (Ally(me, p)) into.Add(p);
    }
  }

  /// <summary>Every living creature within the radius that is no player, no tame and not of the
  /// players' side.</summary>
  internal static void Foes(Vector3 at, float radius, List<Character> into) {
    into.Clear();
    // Near is one shared static buffer. It is cleared before and after use so no creature stays
    // referenced between calls.
    Near.Clear();
    Character.GetCharactersInRange(at, radius, Near);
    foreach (var c in Near) {
      if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
      // Creatures on the players' side are left out even when untamed.
      if (c.m_faction == Character.Faction.Players) continue;
      into.Add(c);
    }
    Near.Clear();
  }

  /// <summary>A blow through the engine with the class's own skill. False if there is no class
  /// skill, the target is gone or fallen, or it cannot be hit.</summary>
  internal static bool Smite(Player me, Character target, HitData.DamageTypes damage, float push, float stagger, Vector3 dir) {
    if (me == null || target == null || target == me || target.IsDead()) return false;
    // With no class skill there is nothing to credit the blow to, so no blow is made.
    if (Lodge.MeginSkill == Skills.SkillType.None) return false;
    if (!PowerApi.CanHit(me, target, false)) return false;
    var hit = new HitData {
      m_damage = damage,
      m_pushForce = push,
      m_staggerMultiplier = Mathf.Max(1f, stagger),
      m_skill = Lodge.MeginSkill,
      m_skillRaiseAmount = 0f,
      m_dodgeable = true,
      m_blockable = true,
      m_hitType = HitData.HitType.PlayerHit,
      m_point = target.GetCenterPoint()
    };
    // A near-zero direction falls back to the caster's facing, so the hit never carries a zero
    // direction.
    hit.m_dir = dir.sqrMagnitude > 1e-3f ? dir.normalized : me.transform.forward;
    hit.SetAttacker(me);
    target.Damage(hit);
    return true;
  }

  /// <summary>A blow credited to any object id, even one no longer loaded. Players, tame beasts and
  /// the players' side are never struck.</summary>
  internal static void Haunt(ZDOID from, Character target, HitData.DamageTypes damage, float push, Vector3 dir) {
    // This path takes no caster, so it repeats the foe test itself before striking.
    if (target == null || target.IsDead() || target.IsPlayer() || target.IsTamed()) return;
    if (target.m_faction == Character.Faction.Players) return;
    var hit = new HitData {
      m_damage = damage,
      m_pushForce = push,
      m_staggerMultiplier = 1f,
      m_skill = Lodge.MeginSkill,
      m_skillRaiseAmount = 0f,
      m_hitType = HitData.HitType.PlayerHit,
      m_point = target.GetCenterPoint(),
      m_dir = dir.sqrMagnitude > 1e-3f ? dir.normalized : Vector3.forward,
      m_attacker = from
    };
    target.Damage(hit);
  }

  static readonly List<Character> Near = new();
}
