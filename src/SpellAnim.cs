using System;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge;

/// <summary>
/// Plays the cast animation while a spell is being cast, and keeps the game's own attack handling from cutting into it.
/// </summary>
[HarmonyPatch]
internal static class SpellAnim
{
  /// <summary>The trigger that starts the cast animation.</summary>
  internal const string ThrustStart = "staff_rapidfire";
  /// <summary>The trigger that ends it and lets the body go.</summary>
  internal const string ThrustStop = "attack_abort";
  /// <summary>How long, in seconds, after the last start or stop the body still counts as busy.</summary>
  private const float Linger = 1.5f;

  /// <summary>
  /// Components belong to one player at a time; Find fetches them again when the player changes.
  /// </summary>
  private static global::Player? _owner;
  private static ZSyncAnimation? _zanim;
  private static Animator? _animator;

  /// <summary>How many starts and stops have been issued.</summary>
  internal static int Starts { get; private set; }
  internal static int Stops { get; private set; }

  /// <summary>What the body is being kept in, <c>""</c> if nothing; "thrust" is the only thing ever played here.</summary>
  internal static string? Playing => _playing;
  /// <summary>Whether the body is being kept in something now, or was started or stopped less than <see cref="Linger"/> ago.</summary>
  internal static bool Busy => _playing != "" || (Time.time - _lastEdge < Linger && Time.time >= _lastEdge);

  /// <summary>Whether the player's body can be animated: it has an animator and a sync.</summary>
  private static bool Find(global::Player? player)
  {
    if (player == null) return false;
    // Also refetched when either component has been destroyed, since Unity compares destroyed
    // objects equal to null.
    if (_owner != player || _zanim == null || _animator == null)
    {
      _owner = player;
      _zanim = player.GetComponent<ZSyncAnimation>();
      _animator = player.GetComponentInChildren<Animator>();
    }

    return _zanim != null && _animator != null;
  }

  /// <summary>Puts the body in <paramref name="want"/>, leaving it alone when it is in it already.</summary>
  internal static void Step(global::Player? player, string want)
  {
    // Asking for what is already playing sends no trigger.
    if (want == _playing || !Find(player)) return;
    try
    {
      // The current animation is stopped before the next starts. Asking for "" only stops.
      End();
      Begin(want);
    }
    catch (Exception strange) { Plugin.Log.LogWarning("A spell animation could not play: " + strange.Message); }
  }

  /// <summary>Let the playing one go, where there is one.</summary>
  private static void End()
  {
    if (_playing == "thrust")
    {
      _zanim!.SetTrigger(ThrustStop);
      Stops++;
      _lastEdge = Time.time;
    }

    // Cleared even when nothing was playing, so no other state can linger.
    _playing = "";
  }

  /// <summary>Put one on: the cast animation, clearing any pending stop first.</summary>
  private static void Begin(string want)
  {
    if (want != "thrust") return;
    // A stop trigger still set would end the cast just started.
    _animator!.ResetTrigger(StopHash);
    _zanim!.SetTrigger(ThrustStart);
    Starts++;
    _playing = want;
    _lastEdge = Time.time;
  }

  /// <summary>Let it go, where there is one.</summary>
  internal static void Stop()
  {
    // End is skipped without components, but the state is cleared either way.
    if (_zanim != null && _animator != null && _owner != null)
    {
      try { End(); }
      catch (Exception) { /* the animator may already be gone */ }
    }
    _playing = "";
  }

  /// <summary>The owner is gone; nothing is asked of what no longer exists, and the next one is worked out fresh.</summary>
  internal static void Forget()
  {
    _playing = "";
    _owner = null;
    _zanim = null;
    _animator = null;
    // Far enough in the past that Busy is false until the next start or stop.
    _lastEdge = -100f;
  }

  /// <summary>The hash of the stop trigger, cleared before a start.</summary>
  private static readonly int StopHash = Animator.StringToHash(ThrustStop);

  /// <summary>What the body is being kept in, <c>""</c> if nothing.</summary>
  private static string _playing = "";

  /// <summary>When the last start or stop was issued, for <see cref="Busy"/>'s hold.</summary>
  private static float _lastEdge = -100f;

  /// <summary>Blocks the local player's attack trigger while a spell animation is busy.</summary>
  [HarmonyPrefix]
  [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
  private static bool NoStaleAttack(Humanoid __instance)
  {
    // Returning false skips the game's handler. Other humanoids always run it, as does everything
    // while the setting is off.
    return __instance != global::Player.m_localPlayer || !Busy || !SpellSettings.On;
  }

  /// <summary>Caps the local player's attack movement speed factor at 0.6 while casting.</summary>
  [HarmonyPostfix]
  [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
  private static void Slower(Humanoid __instance, ref float __result)
  {
    // Only lowers the factor; values already at or under 0.6 pass untouched.
    if (__instance == global::Player.m_localPlayer && Spellcraft.Casting && __result > 0.6f)
    {
      __result = 0.6f;
    }
  }

  /// <summary>Keeps the caster turning with the camera while a cast is being made.</summary>
  [HarmonyPostfix]
  [HarmonyPatch(typeof(global::Player), "AlwaysRotateCamera")]
  private static void FaceTheAim(global::Player __instance, ref bool __result)
  {
    if (!__result && __instance == global::Player.m_localPlayer && Spellcraft.Casting) __result = true;
  }
}
