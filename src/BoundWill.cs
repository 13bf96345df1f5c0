/*
 * Binds a targeted creature to its caster through a three-step exchange. The caster's Run sends
 * MPL_FB_BindAsk to the server. The server's Asked re-checks distance, strength cap and the
 * target's state, then sends an absolute expiry to whichever peer owns the creature. That owner's
 * Applied writes the expiry into the creature's ZDO, tames it and points its AI at the caster and
 * a nearby foe; Release undoes all of this once the watch sees the expiry lapse. Refusals return
 * to the asker as MPL_FB_BindNo. The "valtr" shape skips the exchange and rolls a log or a ground
 * run through foes instead.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge;

/// <summary>
/// The Bound will: tie one creature to its caster. The foe
/// stops fighting the caster and fights for them for a stretch. Only the creature's owner
/// may flip its brain, so the ownership is asked of the server first.
/// Network IDs in use: MPL_FB_BindAsk/BindApply/BindNo.
/// </summary>
internal static class BoundWill
{
    /// <summary>
    /// Seconds between the roll's strike beats; a roll clamped to its 4-second cap runs about 40
    /// beats.
    /// </summary>
    private const float StepEvery = 0.1f;
    /// <summary>
    /// Half-angle in degrees around the flattened aim within which a log farther than 2 m may be
    /// picked; nearer logs are taken whatever their bearing.
    /// </summary>
    private const float LogCone = 35f;

    /// <summary>
    /// Set by Field when either reflected AI field is missing; Ready then refuses every cast with
    /// lodge_cast_later, valtr included, since that check comes first.
    /// </summary>
    internal static bool Broken;

    /// <summary>
    /// Reflected handle to the AI's current attack target: Applied sets it to the chosen foe and
    /// Release clears it. It is null when the lookup failed, so each use checks it first.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf =
        Field<MonsterAI, Character>("m_targetCreature");
    /// <summary>
    /// Read by the per-update ownership watch, which skips every creature while this handle is
    /// null.
    /// </summary>
    internal static readonly AccessTools.FieldRef<BaseAI, ZNetView> ViewOf =
        Field<BaseAI, ZNetView>("m_nview");

    /// <summary>The ZDO long: the network-time millisecond instant the bond lapses. 0 = free.</summary>
    internal const string ZdoUntil = "MPL_FB_Bound";
    /// <summary>
    /// Hash of the same text as ZdoUntil; every ZDO read and write of the bond goes through this
    /// hash, with 0 meaning unbound.
    /// </summary>
    internal static readonly int UntilHash = "MPL_FB_Bound".GetStableHashCode();
    /// <summary>
    /// Scratch list reused by FoeFor and cleared after each scan.
    /// </summary>
    private static readonly List<Character> Found = [];

    /// <summary>
    /// Returns null instead of throwing and marks the feature Broken, so the static fields above
    /// still initialize when a field name is absent.
    /// </summary>
    private static AccessTools.FieldRef<TOwner, TField> Field<TOwner, TField>(string name)
    {
        try
        {
            return AccessTools.FieldRefAccess<TOwner, TField>(name);
        }
        catch (Exception ex)
        {
            Broken = true;
            Plugin.Log.LogWarning("Bound will cannot reach " + typeof(TOwner).Name + "." + name +
                " in this game build, so it stays off: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Truncates network time to whole milliseconds, e.g. 1234.5678 s becomes 1234567. With no
    /// network instance it returns 0, so Bound then treats any stored positive expiry as still
    /// running.
    /// </summary>
    internal static long NowMs()
    {
        return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
    }

    internal static bool Bound(Character who)
    {
        ZNetView view = who != null ? who.GetComponent<ZNetView>() : null;
        // A creature counts as bound only while its stored expiry lies in the future; one without
        // a valid view, or never bound (0), is free.
        return view != null && view.IsValid() && view.GetZDO().GetLong(UntilHash, 0L) > NowMs();
    }

    /// <summary>
    /// Returns an empty string when the cast may proceed, otherwise a localization key. When the
    /// held target is missing, dead or a player, it falls back to the aimed creature. It stores
    /// that creature in live.Target whether or not it passes, so Run acts on the same one.
    /// </summary>
    internal static string Ready(Player player, Live live)
    {
        if (Broken) return "lodge_cast_later";
        if (live.Shape.id == "valtr") return ""; // the self-move needs no creature at all
        Character target = live.Target;
        if (target == null || target.IsDead() || target.IsPlayer())
        {
            target = Blows.Aimed(player, live.Built.Range, false);
        }
        if (target == null) return "lodge_formb_no_creature";
        // Strength is Amount scaled by FormsB.Power; Asked repeats this check on the server
        // against its own cap.
        string no = FormsBRules.CanBind(target.GetMaxHealth(), live.Built.Amount * FormsB.Power(live),
            target.IsBoss(), target.IsPlayer(), target.IsTamed(), Bound(target));
        live.Target = target;
        // A non-empty reason r becomes the key lodge_formb_no_r.
        return no.Length > 0 ? "lodge_formb_no_" + no : "";
    }

    /// <summary>
    /// Plays the look and message at once, before the server answers, so a refusal arrives later as
    /// its own message. Returns false, with nothing sent, when there is no target or the network is
    /// down.
    /// </summary>
    internal static bool Run(Player player, Live live)
    {
        if (live.Shape.id == "valtr") return Roll(player, live);
        Character target = live.Target;
        if (target == null || !FormsBNet.Online()) return false;
        float bind = FormsBRules.BindSeconds(live.Built.Time);
        // The nearest other foe around the target, searched over at least 4 m, becomes its first
        // enemy; with none, ZDOID.None is sent.
        Character foe = FoeFor(target, live.Built.Radius);
        // The write order must match the reads in Asked: target, foe, caster, shape id, seconds,
        // strength.
        ZPackage package = new();
        package.Write(target.GetZDOID());
        package.Write(foe != null ? foe.GetZDOID() : ZDOID.None);
        package.Write(player.GetZDOID());
        package.Write(live.Shape.id);
        package.Write(bind);
        package.Write(live.Built.Amount * FormsB.Power(live));
        FormsBNet.Send(FormsBNet.ServerId(), "MPL_FB_BindAsk", package);
        live.Struck++;
        Vector3 way = target.transform.position - player.transform.position;
        Looks.Play(live.Shape.id, live.Def.element, target.GetCenterPoint(), way, true,
            live.Size, bind);
        FormsB.Say(player, "lodge_formb_bound", target.GetHoverName(), Mathf.RoundToInt(bind));
        return true;
    }

    /// <summary>
    /// Keeps the candidate closest to the bound creature by straight distance, skipping the
    /// creature itself; e.g. foes at 3 m and 7 m yield the 3 m one.
    /// </summary>
    private static Character FoeFor(Character bound, float radius)
    {
        FormsB.Foes(bound.transform.position, Mathf.Max(4f, radius), Found);
        Character chosen = null;
        float best = float.MaxValue;
        foreach (Character foe in Found)
        {
            if (foe == bound) continue;
            float d = Vector3.Distance(foe.transform.position, bound.transform.position);
            if (d < best) { best = d; chosen = foe; }
        }
        Found.Clear();
        return chosen;
    }

    /// <summary>
    /// Runs only on the server. Requests for an unknown or non-bind shape, for valtr, or from a
    /// peer that does not own the named caster are dropped silently; other failures get a reason
    /// back through No.
    /// </summary>
    internal static void Asked(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
            ZNetScene.instance == null) return;
        ZDOID targetId = package.ReadZDOID();
        ZDOID foeId = package.ReadZDOID();
        ZDOID youId = package.ReadZDOID();
        string id = package.ReadString();
        float asked = package.ReadSingle();
        float power = package.ReadSingle();

        if (!FormsBSettings.Open("forms_bind"))
        {
            No(sender, "off");
            return;
        }
        ShapeInfo shape = Catalog.Shape(id);
        if (shape == null || shape.kind != "bind" || id == "valtr") return;

        ZDO targetZdo = ZDOMan.instance.GetZDO(targetId);
        ZDO youZdo = ZDOMan.instance.GetZDO(youId);
        if (targetZdo == null || youZdo == null) { No(sender, "gone"); return; }
        if (youZdo.GetOwner() != sender) return; // the asker must own their own avatar

        // Allows 1.75 times the shape's range, e.g. range 10 accepts up to 17.5 m between caster
        // and target.
        if (!FormsBRules.Within(Vector3.Distance(youZdo.GetPosition(), targetZdo.GetPosition()), shape.range * 1.75f))
        {
            No(sender, "far");
            return;
        }

        // Boss and player come from the prefab, while max health (defaulting to the prefab's
        // health), tamed state and any running bond come from the live ZDO.
        GameObject prefab = ZNetScene.instance.GetPrefab(targetZdo.GetPrefab());
        Character targetChar = prefab != null ? prefab.GetComponent<Character>() : null;
        if (targetChar == null) { No(sender, "gone"); return; }
        // The client's claimed strength is capped by the shape's own limit, so a larger value in
        // the package cannot raise it.
        float limit = Mathf.Min(power, FormsBRules.BindLimit(shape.amount));
        string no = FormsBRules.CanBind(
            targetZdo.GetFloat(ZDOVars.s_maxHealth, targetChar.m_health), limit,
            targetChar.m_boss, targetChar is Player, targetZdo.GetBool(ZDOVars.s_tamed, false),
            targetZdo.GetLong(UntilHash, 0L) > NowMs());
        if (no.Length > 0) { No(sender, no); return; }

        // The bond is applied by the creature's owner rather than the server, and an unowned ZDO
        // (0) has nobody to apply it.
        long owner = targetZdo.GetOwner();
        if (owner == 0L) { No(sender, "gone"); return; }

        // Duration is the smaller of the asked and the shape's seconds, sent as an absolute
        // instant, e.g. now 500000 ms plus 12.5 s gives 512500.
        float bind = Mathf.Min(asked, FormsBRules.BindSeconds(shape.time));
        ZPackage reply = new();
        reply.Write(targetId);
        reply.Write(foeId);
        reply.Write(youId);
        reply.Write(NowMs() + (long)(bind * 1000f));
        FormsBNet.Send(owner, "MPL_FB_BindApply", reply);
    }

    private static void No(long peer, string why)
    {
        ZPackage package = new();
        package.Write(why);
        FormsBNet.Send(peer, "MPL_FB_BindNo", package);
    }

    /// <summary>
    /// Only answers from the server are shown. Reasons with their own key get a specific message;
    /// any other, such as off, far or gone, gets the general refusal.
    /// </summary>
    internal static void Refused(long sender, ZPackage package)
    {
        string why = package.ReadString();
        Player player = Player.m_localPlayer;
        if (player == null || sender != FormsBNet.ServerId()) return;
        if (why == "boss" || why == "player" || why == "tamed" || why == "big" || why == "bound")
            FormsB.Say(player, "lodge_formb_no_" + why);
        else
            FormsB.Say(player, "lodge_formb_refused");
    }

    /// <summary>
    /// Runs on the peer the server picked as the creature's owner; the whole package is read before
    /// the sender is checked.
    /// </summary>
    internal static void Applied(long sender, ZPackage package)
    {
        ZDOID targetId = package.ReadZDOID();
        ZDOID foeId = package.ReadZDOID();
        ZDOID youId = package.ReadZDOID();
        long until = package.ReadLong();
        if (sender != FormsBNet.ServerId() || ZNetScene.instance == null) return;

        GameObject instance = ZNetScene.instance.FindInstance(targetId);
        Character target = instance != null ? instance.GetComponent<Character>() : null;
        ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
        // Only the creature's current owner may flip its brain ~ a bond racing a handoff
        // simply does nothing, which is the right answer.
        if (view == null || !view.IsValid() || !view.IsOwner() || target.IsDead() ||
            target.IsBoss() || target.IsTamed() || target.IsPlayer()) return;

        // This expiry is what the ownership watch polls on each AI update; once it lapses, Release
        // clears it and untames the creature.
        view.GetZDO().Set(UntilHash, until);
        target.SetTamed(true);

        MonsterAI ai = target.GetComponent<MonsterAI>();
        if (ai == null) return;
        GameObject you = ZNetScene.instance.FindInstance(youId);
        // Following the caster and attacking the foe are each skipped when that object is not
        // loaded on this peer.
        if (you != null) ai.SetFollowTarget(you);
        GameObject foe = foeId.IsNone() ? null : ZNetScene.instance.FindInstance(foeId);
        Character goal = foe != null ? foe.GetComponent<Character>() : null;
        if (goal != null && !goal.IsDead() && TargetOf != null) TargetOf(ai) = goal;
    }

    /// <summary>Called each tick by the ownership watch: when the bond has run out, the
    /// creature stops minding the caster and comes back to itself.</summary>
    internal static void Release(MonsterAI ai, ZDO zdo)
    {
        // Zeroing the expiry first makes the watch return early on later updates, so the creature
        // is released only once.
        zdo.Set(UntilHash, 0L);
        Character mine = ai.GetComponent<Character>();
        if (mine != null && mine.IsTamed()) mine.SetTamed(false);
        ai.SetFollowTarget(null);
        if (TargetOf != null) TargetOf(ai) = null;
    }

    /// <summary>Roll ~ a log in reach is sent hurtling along the way the caster is pointing,
    /// striking each foe it passes once. With no log in reach the roll runs along the ground
    /// instead.</summary>
    private static bool Roll(Player player, Live live)
    {
        Built built = live.Built;
        Vector3 way = player.GetLookDir();
        way.y = 0f;
        way = way.sqrMagnitude > 0.001f ? way.normalized : player.transform.forward;
        // Speed is at least 4 m/s and reach at least 5 m; the roll lasts reach divided by speed.
        float speed = Mathf.Max(4f, built.Speed);
        float limit = Mathf.Max(5f, built.Range);
        TreeLog log = FindLog(player, way, limit);
        if (log != null)
        {
            ZNetView net = log.GetComponent<ZNetView>();
            Rigidbody body = log.GetComponent<Rigidbody>();
            if (net != null && net.IsValid() && body != null)
            {
                if (!net.IsOwner()) net.ClaimOwnership();
                Vector3 along = way;
                Vector3 aim = player.GetLookDir();
                aim.y = 0f;
                // A 1.5 upward kick plus horizontal speed, spinning about the horizontal axis
                // across the path at speed/0.6 rad/s, e.g. 6 m/s gives 10 rad/s.
                body.linearVelocity = (aim.sqrMagnitude > 0.001f ? aim.normalized : along) * speed + Vector3.up * 1.5f;
                body.angularVelocity = Vector3.Cross(Vector3.up, along) * (speed / 0.6f);
                Looks.Play(live.Shape.id, live.Def.element, log.transform.position, along * 0.5f,
                    true, live.Size);
                // E.g. a 20 m reach at 8 m/s gives 2.5 s; Rolling clamps this to between 0.3 and 4
                // s.
                MidgardApi.Run(Rolling(player, live, log.transform, log.transform.position, along, limit / speed));
                return true;
            }
        }
        // No log in reach: the roll runs along the ground where the caster is looking.
        Vector3 start = Blows.Floor(player.transform.position + way * 1.5f);
        Vector3 end = Blows.Floor(start + way * limit);
        Looks.Play(live.Shape.id, live.Def.element, start, end - start, true, live.Size);
        MidgardApi.Run(Rolling(player, live, null, start, end - start, limit / speed));
        return true;
    }

    /// <summary>
    /// Scans every TreeLog in the scene and keeps the nearest by horizontal distance within half
    /// the reach; past 2 m a log must also lie within LogCone of the aim. With reach 10, a log 4 m
    /// away at 50° is skipped, while one 1.5 m behind the caster is taken.
    /// </summary>
    private static TreeLog FindLog(Player player, Vector3 way, float range)
    {
        TreeLog chosen = null;
        float best = float.MaxValue;
        Vector3 feet = player.transform.position;
        foreach (TreeLog log in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
        {
            if (log == null) continue;
            Vector3 to = log.transform.position - feet;
            to.y = 0f;
            float distance = to.magnitude;
            if (distance > range * 0.5f || distance > 2f && Vector3.Angle(way, to) > LogCone) continue;
            if (distance < best) { best = distance; chosen = log; }
        }
        return chosen;
    }

    /// <summary>
    /// At each beat the strike point is the log's current position or, for the ground roll, a point
    /// moved linearly from start to end. The struck set makes each foe take at most one hit over
    /// the whole roll.
    /// </summary>
    private static System.Collections.IEnumerator Rolling(Player player, Live live, Transform log,
        Vector3 from, Vector3 path, float seconds)
    {
        Built built = live.Built;
        HashSet<Character> struck = [];
        List<Character> near = [];
        Vector3 way = path;
        way.y = 0f;
        way = way.sqrMagnitude > 0.001f ? way.normalized : player.transform.forward;
        float end = Mathf.Clamp(seconds, 0.3f, 4f);
        WaitForSeconds beat = new(StepEvery);
        for (float t = 0f; t <= end; t += StepEvery)
        {
            if (!Shapes.Alive(player)) yield break; // the cooldown is running, the roll is not
            Vector3 at = log != null ? log.position : Blows.Floor(from + path * Mathf.Clamp01(t / end));
            // HitWatch.Enter and Leave bracket the strikes with this cast's Live, and Leave runs
            // even if a strike throws.
            Live credit = HitWatch.Enter(live);
            try
            {
                Blows.InRange(player, at, Mathf.Max(1f, built.Radius), live.HitPlayers, near);
                foreach (Character foe in near)
                {
                    if (!struck.Add(foe)) continue;
                    Blows.Strike(player, foe, built.Damage, HitData.DamageType.Blunt, built.Push,
                        Mathf.Max(1f, built.Stagger), way, live.HitPlayers);
                }
                near.Clear();
            }
            finally { HitWatch.Leave(credit); }
            yield return beat;
        }
    }

    /// <summary>
    /// Empties the shared scratch list.
    /// </summary>
    internal static void Forget()
    {
        Found.Clear();
    }
}
