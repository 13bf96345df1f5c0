/*
 * Cleanses the caster and, for forms whose rules allow it, nearby allies, then deals fire damage
 * around the caster with extra spirit damage on spirit creatures. Each ally is handled by its
 * owner: a friend this session owns is purged in place, while others get an MPL_FB_Cleanse
 * message. The receiving client's Asked acts only if the named player is its own local player.
 * Purge is shared with the Cleansed status, which calls it every beat while the ward lasts. The
 * static lists are scratch buffers emptied after each use.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Lodge;

/// <summary>
/// The Cleansing fire: lifts the holds and curses off the caster and, where the form allows,
/// off the allies standing with them, then burns the foes nearby ~ with spirit damage on top
/// for the spirit creatures.
/// </summary>
internal static class CleansingFire
{
    /// <summary>
    /// Holds tracked through Statuses rather than game status effects, so Purge drops them
    /// separately; each one present adds one to its count.
    /// </summary>
    private static readonly int[] Holds = [Statuses.Snared, Statuses.Fettered, Statuses.Marked, Statuses.Hushed];

    private static readonly List<Player> Friends = [];
    private static readonly List<Character> Foes = [];
    private static readonly List<StatusEffect> Doomed = [];

    /// <summary>
    /// Ward length comes from the form id, and 0 means no lingering ward. kin counts the allies
    /// asked, not the allies actually cleansed, since a remote result never comes back.
    /// </summary>
    internal static bool Run(Player player, Live live)
    {
        Built built = live.Built;
        string id = live.Shape.id;
        float radius = Mathf.Max(2f, built.Radius);
        float ward = FormsBRules.CleanseWardSeconds(id);

        int strip = Purge(player);
        if (ward > 0f) FormEffects.Give(player, FormEffects.Cleansed, 0, ward);

        int kin = 0;
        if (FormsBRules.CleansesAllies(id))
        {
            FormsB.Allies(player, player.transform.position, radius, Friends);
            foreach (Player friend in Friends)
            {
                if (friend == player) continue;
                Ask(friend, ward);
                kin++;
            }
            Friends.Clear();
        }

        Vector3 at = player.transform.position;
        float spirit = FormsBRules.SpiritMultiplier(id);
        Live credit = HitWatch.Enter(live);
        try
        {
            FormsB.Foes(at, radius, Foes);
            foreach (Character foe in Foes)
            {
                HitData.DamageTypes types = default;
                types.m_fire = built.Damage;
                if (FormsBRules.IsSpirit(Utils.GetPrefabName(foe.gameObject)))
                {
                    // Spirit damage is added on top of fire, e.g. Damage 20 with multiplier 1.5
                    // deals 20 fire plus 30 spirit.
                    types.m_spirit = built.Damage * spirit;
                }
                FormsB.Smite(player, foe, types, built.Push, Mathf.Max(1f, built.Stagger),
                    foe.transform.position - at);
            }
            Foes.Clear();
        }
        finally { HitWatch.Leave(credit); }
        Looks.Play(id, live.Def.element, at, player.transform.forward, true, live.Size);
        // The message key depends on whether any other ally was asked.
        FormsB.Say(player, kin > 0 ? "lodge_formb_cleansed_many" : "lodge_formb_cleansed", strip, kin);
        return true;
    }

    /// <summary>Lift every hold and every curse off the player. Returns how many statuses
    /// were undone.</summary>
    internal static int Purge(Player player)
    {
        // Matching effects are collected first and removed afterwards, so the effect list is not
        // changed while it is enumerated. E.g. two curses plus Snared returns 3.
        SEMan man = player != null ? player.GetSEMan() : null;
        if (man == null) return 0;
        Doomed.Clear();
        foreach (StatusEffect status in man.GetStatusEffects())
        {
            if (status == null) continue;
            if (FormsBRules.IsDebuff(status.name) || FormsBRules.IsCurse(status.name)) Doomed.Add(status);
        }
        int done = Doomed.Count;
        foreach (StatusEffect status in Doomed) man.RemoveStatusEffect(status, quiet: true);
        Doomed.Clear();
        foreach (int hold in Holds)
        {
            if (!Statuses.Has(player, hold)) continue;
            Statuses.Drop(player, hold);
            done++;
        }
        return done;
    }

    private static void Ask(Player friend, float ward)
    {
        ZNetView view = friend.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        long owner = view.GetZDO().GetOwner();
        ZPackage package = new();
        package.Write(friend.GetZDOID());
        package.Write(ward);
        // A friend owned by this session is handled in place rather than messaged to itself.
        if (owner == ZDOMan.GetSessionID())
        {
            Apply(friend.GetZDOID(), ward);
            return;
        }
        FormsBNet.Send(owner, "MPL_FB_Cleanse", package);
    }

    internal static void Asked(long sender, ZPackage package)
    {
        ZDOID who = package.ReadZDOID();
        float ward = package.ReadSingle();
        Apply(who, ward);
    }

    /// <summary>
    /// Acts only if the ZDOID names the live local player and the feature is on for this client;
    /// the ward is capped at 10 s whatever the sender asked.
    /// </summary>
    private static void Apply(ZDOID who, float ward)
    {
        Player me = Player.m_localPlayer;
        if (me == null || me.IsDead() || me.GetZDOID() != who || !FormsBSettings.Open("forms_cleanse")) return;
        int strip = Purge(me);
        if (ward > 0f) FormEffects.Give(me, FormEffects.Cleansed, 0, Mathf.Min(ward, 10f));
        if (strip > 0) FormsB.Say(me, "lodge_formb_cleansed_by", strip);
    }
}
