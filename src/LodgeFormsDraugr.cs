using System;
using System.Collections.Generic;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge;

/// <summary>
/// The Draugr's oath ~ a sworn stance that holds for a while, and what it does when its caster falls.
///
/// If the caster goes down while the stance stands, the oath is called due ~ andlat bursts on the
/// foes round the fallen, aptrgangr haunts them for a stretch, haugvord wards the allies round them.
/// </summary>
internal static class DraugrOath
{
    /// <summary>
    /// One stance per client; a new cast replaces the last one.
    /// </summary>
    private static Sworn _sworn;

    internal static bool Run(Player player, Live live)
    {
        Built built = live.Built;
        float power = FormsB.Power(live);
        float seconds = Mathf.Max(5f, built.Time);
        _sworn = new Sworn
        {
            Id = live.Shape.id,
            Element = live.Def != null ? live.Def.element : "megin",
            Damage = built.Damage,
            Radius = Mathf.Max(2f, built.Radius),
            Push = built.Push,
            Share = built.Amount * power,
            Tick = built.Tick > 0.2f ? built.Tick : 1f,
            Until = Time.time + seconds,
            Size = live.Size,
        };
        FormEffects.Give(player, FormEffects.Armed, 0, seconds);
        live.Struck++;
        Looks.Play(live.Shape.id, _sworn.Element, player.transform.position,
            player.transform.forward, true, live.Size);
        FormsB.Say(player, "lodge_formb_armed", Mathf.RoundToInt(seconds));
        return true;
    }

    /// <summary>Per-frame watch: a stance that ran out, or that the feature was switched off
    /// under, is stood down.</summary>
    internal static void Tick(Player player)
    {
        if (_sworn == null) return;
        if (Time.time > _sworn.Until || !FormsBSettings.Open("forms_draugr"))
        {
            _sworn = null;
            FormEffects.Drop(player, FormEffects.Armed);
        }
    }

    /// <summary>Called from the death watch on the caster's own side: the oath is called due the
    /// moment they fall. Stands the oath down too.</summary>
    internal static void Fell(Player player)
    {
        Sworn sworn = _sworn;
        // Cleared before any check so a stance can pay out at most once, even if the payout
        // throws.
        _sworn = null;
        // Expiry is checked again, since Tick may not have run since the stance lapsed.
        if (sworn == null || player == null || Time.time > sworn.Until || !FormsBSettings.Open("forms_draugr")) return;
        Vector3 feet = player.transform.position;
        Vector3 fore = player.transform.forward;
        ZDOID mine = player.GetZDOID();
        LodgeNet.SendLook(sworn.Id, sworn.Element, feet, Vector3.down * 2f,
            CastFx.Marks(Tiers.Of(LodgeNet.Level(player)), 0, false, 2));
        FormsBLooks.Fall(player, sworn.Id, feet, fore, MeginFx.Tone(Lodge.AffinityOf(player)), sworn.Size);
        switch (sworn.Id)
        {
            case "andlat":
                Burst(mine, feet, sworn);
                break;
            case "aptrgangr":
                MidgardApi.Run(Ghost(mine, feet, sworn));
                break;
            case "haugvord":
                // The caster's id and PvP flag are captured now, since the ward keeps running
                // after the death.
                MidgardApi.Run(Ward(feet, sworn, player.GetPlayerID(), player.IsPVPEnabled()));
                break;
        }
    }

    private static void Burst(ZDOID from, Vector3 feet, Sworn sworn)
    {
        List<Character> near = [];
        FormsB.Foes(feet, sworn.Radius, near);
        foreach (Character foe in near)
        {
            HitData.DamageTypes types = new()
            {
                m_spirit = sworn.Damage * 0.5f,
                m_blunt = sworn.Damage * 0.5f,
            };
            FormsB.Haunt(from, foe, types, sworn.Push, foe.transform.position - feet);
        }
    }

    private static System.Collections.IEnumerator Ghost(ZDOID from, Vector3 feet, Sworn sworn)
    {
        List<Character> near = [];
        WaitForSeconds beat = new(sworn.Tick);
        // Haunts every foe in the radius once per tick for 8 s; a 1 s tick gives about 8 hits.
        float until = Time.time + 8f;
        while (Time.time < until)
        {
            FormsB.Foes(feet, sworn.Radius, near);
            foreach (Character foe in near)
            {
                HitData.DamageTypes types = new() { m_spirit = sworn.Damage };
                FormsB.Haunt(from, foe, types, sworn.Push, foe.transform.position - feet);
            }
            near.Clear();
            yield return beat;
        }
    }

    private static System.Collections.IEnumerator Ward(Vector3 feet, Sworn sworn, long mine, bool minePvp)
    {
        List<Player> near = [];
        WaitForSeconds beat = new(sworn.Tick);
        // The share becomes a level out of 1000: a WardShare result of 0.25 gives 250. A level of
        // 0 skips the loop.
        int level = Mathf.RoundToInt(FormsBRules.WardShare(sworn.Share) * 1000f);
        float until = Time.time + 12f;
        while (Time.time < until && level > 0)
        {
            near.Clear();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && !player.IsDead() &&
                    Vector3.Distance(player.transform.position, feet) <= sworn.Radius &&
                    FormsB.Ally(mine, minePvp, player))
                {
                    near.Add(player);
                }
            }
            foreach (Player player in near)
            {
                // Lasts one tick plus 0.6 s, so the ward holds between beats and fades shortly
                // after the loop ends.
                FormEffects.Give(player, FormEffects.Ward, level, sworn.Tick + 0.6f);
            }
            yield return beat;
        }
    }

    internal static void Forget()
    {
        _sworn = null;
    }

    private sealed class Sworn
    {
        internal string Id = "";
        internal string Element = "megin";
        internal float Damage;
        internal float Radius;
        internal float Push;
        internal float Share;
        internal float Tick;
        internal float Until;
        internal float Size = 1f;
    }
}

/// <summary>
/// Finds the caster of the Draugr's oath when they fall and runs the oath.
/// Client-side on the caster only (<see cref="DraugrOath.Run"/> is local), so no send.
/// The entry point is guarded so a failure only logs a warning.
/// </summary>
[HarmonyPatch]
internal static class DraugrWatch
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static void Fallen(Player __instance)
    {
        try
        {
            // Only the local player's death counts, since the stance is held on that client alone.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                DraugrOath.Fell(__instance);
                VengeanceStore.Forget();
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("A Draugr oath could not wake on death: " + ex.Message);
        }
    }
}

/// <summary>
/// The forms' carrier status: <see cref="What"/> picks the effect, and the level handed to it
/// on adding sets its strength (out of 1000) while the skill level sets its seconds.
/// </summary>
internal sealed class FormEffect : StatusEffect
{
    internal int What;
    internal float Value;
    internal float Pool;
    private float _beat;
    private float _seconds;

    public override bool CanAdd(Character character)
    {
        // Only the local player takes these, and only while the effect's feature is switched on.
        return character != null && character.IsPlayer() && character == Player.m_localPlayer &&
            FormsBSettings.Open(FormEffects.PackOf(What));
    }

    public override void SetLevel(int itemLevel, float skillLevel)
    {
        // Negative levels are floored to 0.
        Value = Mathf.Max(0, itemLevel);
        // Only effect 1 has a damage pool, filled with the level.
        Pool = What == FormEffects.Shield ? Value : 0f;
        // The skill level is used as the duration, clamped to 0.1 to 300 s.
        _seconds = Mathf.Clamp(skillLevel, 0.1f, 300f);
        m_ttl = _seconds;
        _beat = 0f;
    }

    private float Share => Mathf.Clamp01(Value / 1000f);

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null) return;
        _beat += dt;
        // Effects run on half-second beats; passed carries the real gap, so healing follows
        // elapsed time, not frame count.
        if (_beat < 0.5f) return;
        float passed = _beat;
        _beat = 0f;
        switch (What)
        {
            case FormEffects.Mend:
                float heal = FormsBRules.HealPerBeat(m_character.GetMaxHealth(), Share, _seconds, passed);
                if (heal > 0f) m_character.Heal(heal, showText: true);
                break;
            case FormEffects.Cleansed:
                // A debuff landing on the player while the ward stands is lifted on the next beat.
                Player me = m_character as Player;
                if (me != null) CleansingFire.Purge(me);
                break;
        }
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        if (hit == null) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        switch (What)
        {
            case FormEffects.Shield:
            {
                float taken = FormsBRules.Soak(ref Pool, total);
                // Scales the hit to its unsoaked part: 40 damage with 30 soaked gives a factor of
                // 0.25.
                if (taken > 0f) hit.ApplyModifier((total - taken) / total);
                if (Pool <= 0.01f)
                {
                    // Pushing the elapsed time past a tiny ttl ends the status on its next check.
                    m_ttl = 0.05f;
                    m_time = 1f;
                }
                break;
            }
            case FormEffects.Ward:
            {
                // Each hit is cut by the ward share.
                float turned = 1f - FormsBRules.WardShare(Share);
                hit.ApplyModifier(turned);
                break;
            }
            case FormEffects.Store:
            {
                float barred = VengeanceStore.Bank(total);
                // The banked part is taken off the hit the same way.
                if (barred > 0f) hit.ApplyModifier((total - barred) / total);
                break;
            }
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        if (What == FormEffects.Wind) speed *= 1f + FormsBRules.WindSpeed(Share);
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        if (What == FormEffects.Wind) staminaRegen *= 1f + FormsBRules.WindStamina(Share);
    }
}
