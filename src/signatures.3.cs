using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge;

// ====================================================================
// The VOICE - five signatures that turn the lodge
// into a crowd of its own. Reykherr emits a wail that bids the menace
// nearby to the ground at your feet; Odrerir learns the foe's struck
// power and dyes the coming call in that power; Ragnarok rolls a world
// of flame that burns whatever lingers; Muspell kindles with every
// blow taken and spends the gathered fire in one rising blast; and
// Huginn lays a sight the white way, pinning every living foe and
// every vein of ore within reach onto the map. All of it is
// cosmetics and AI redirection, never damage you did not choose.
// ====================================================================

/// <summary>Reykherr - a wail of light that draws the menace at your feet. While it sounds, foes in the field turn on the chorus and those closest are slowed.</summary>
internal sealed class Reykherr : SigBase
{
    /// <summary>Bodies that can stand in for real chorus: a shade and the dead more lightly.</summary>
    private static readonly string[] Bodies = ["Ghost", "Skeleton"];
    public override string Id => "reykherr";

    /// <summary>The wail needs a direction to draw toward.</summary>
    public override string Ready(Player player, Live live) => Signatures.Point(player, live);

    /// <summary>Stand a slow chorus of bodies at the cast point and let each hold its ring there.</summary>
    public override bool Run(Player player, Live live)
    {
        GameObject prefab = null;
        foreach (string name in Bodies)
        {
            // The first name that resolves wins. With no scene every lookup yields null and the
            // cast is refused.
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab != null) break;
        }
        if (prefab == null) return Refuse("lodge_cast_failed");
        // With no boss counter the cast counts zero bosses.
        int bosses = PowerRules.Bosses != null ? PowerRules.Bosses() : 0;
        // Integer division: 0–2 bosses give 2 bodies, 3–5 give 3, and 6 or more give 4. The clamp
        // keeps the count within 2–4.
        int count = Mathf.Clamp(2 + bosses / 3, 2, 4);
        List<Character> made = new List<Character>();
        for (int i = 0; i < count; i++)
        {
            // Bodies sit evenly on a 2.5 m ring around the point; with three, they are 120° apart.
            float ring = i * Mathf.PI * 2f / count;
            Vector3 at = live.Point + new Vector3(Mathf.Cos(ring), 0f, Mathf.Sin(ring)) * 2.5f;
            GameObject body = Object.Instantiate(prefab, SignatureFx.Ground(at) + Vector3.up * 0.2f, Quaternion.identity);
            Character chorus = body.GetComponent<Character>();
            // A body without a Character is removed and skipped, so the list may hold fewer than
            // count, or none. The hold still runs and only skips retargeting.
            if (chorus == null) { Object.Destroy(body); continue; }
            // Being tamed keeps the chorus out of the foe filter in Hold. It also lets Shown find
            // the bodies as tame ones within its 4 m reach, since they stand on a 2.5 m ring.
            chorus.SetTamed(true);
            // Health follows the spell's damage but is never below 20.
            chorus.SetMaxHealth(Mathf.Max(20f, live.Built.Damage));
            chorus.SetHealth(chorus.GetMaxHealth());
            made.Add(chorus);
        }
        MidgardApi.Run(Hold(player, live, live.Point, made));
        Signatures.Play(player, live, live.Point, player.transform.forward * Mathf.Max(1.05f, live.Built.Time), 0f);
        return true;
    }

    /// <summary>Once a second, turn every foe near onto the chorus and slow those closest; when the span ends, the chorus is taken down.</summary>
    private static IEnumerator Hold(Player player, Live live, Vector3 at, List<Character> decoys)
    {
        // The chorus holds for at least 3 s and at most 60 s, and stops early once the caster is
        // no longer alive.
        float until = Time.time + Mathf.Clamp(live.Built.Time, 3f, 60f);
        List<Character> near = new List<Character>();
        while (Time.time < until && Shapes.Alive(player))
        {
            near.Clear();
            Character.GetCharactersInRange(at, 15f, near);
            foreach (Character hit in near)
            {
                if (hit == null || hit.IsPlayer() || hit.IsTamed() || hit.IsBoss() || hit.IsDead()) continue;
                Character decoy = null;
                // Every foe is pointed at the first living body in list order, and the next takes
                // over only once that one dies. With none left, targets are not touched but the
                // slowing still applies.
                foreach (Character body in decoys)
                {
                    if (body != null && !body.IsDead()) { decoy = body; break; }
                }
                MonsterAI ai = hit.GetComponent<MonsterAI>();
                // The target field is set through reflection by name, so the string must match the
                // game's private field exactly.
                if (ai != null && decoy != null) Traverse.Create(ai).Field("m_targetCreature").SetValue(decoy);
                // Nothing is pinned and nothing cowers: the things that
                // stay near a choir merely will not close the distance.
                if (Vector3.Distance(hit.transform.position, at) <= Mathf.Max(2f, live.Built.Radius)) Statuses.Snare(hit, Mathf.Clamp(live.Built.Amount, 0.1f, 0.6f), 1.5f);
            }
            // Ticks come every second while each slow lasts 1.5 s, so a foe that stays in range is
            // never released between ticks.
            yield return new WaitForSeconds(1f);
        }
        foreach (Character body in decoys)
        {
            if (body == null || body.IsDead()) continue;
            ZNetView view = body.GetComponent<ZNetView>();
            // Only the owner of a body's network view destroys it. Dead or already removed bodies
            // are passed over.
            if (view != null && view.IsValid() && view.IsOwner()) ZNetScene.instance.Destroy(body.gameObject);
        }
    }

    /// <summary>A ring of pale notes opens at cast and some of the living there fall in: it reads as a called choir and reads as the bidding at once.</summary>
    public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
    {
        // Run passes the unit forward vector scaled by the span, so the length of dir is the
        // duration. Here it is clamped to 1.05–60 s, matching the 60 s cap in Hold.
        MidgardApi.Run(Shown(at, Color.Lerp(SignatureFx.Smoke, tone, 0.2f), Mathf.Clamp(dir.magnitude, 1.05f, 60f)));
    }

    /// <summary>Rings its bidding up at the feet for a while, with a few of the nearby tame mounts taking the look too.</summary>
    private static IEnumerator Shown(Vector3 at, Color hue, float seconds)
    {
        Vector3 feet = SignatureFx.Ground(at);
        SignatureFx.Ring(feet, 4f, 4f, hue, 0.8f, 0.25f, seconds);
        SignatureFx.Look("zone", feet, hue, 1f, 1.5f, null);
        Layers.Glyph(feet, hue, 4f, seconds, 0.4f, null);
        Layers.Motes(feet, hue, 3.4f, 14, 0.8f, seconds, null);
        yield return new WaitForSeconds(0.3f);
        List<Character> tamed = new List<Character>();
        Character.GetCharactersInRange(feet, 4f, tamed);
        foreach (Character hit in tamed)
        {
            if (hit != null && hit.IsTamed() && !hit.IsPlayer())
                SignatureFx.Look("wear_hand", hit.GetCenterPoint(), hue, 0.9f, seconds, hit.transform);
        }
        float until = Time.time + seconds;
        while (Time.time < until)
        {
            int bits = SignatureFx.Light ? 2 : 5;
            for (int i = 0; i < bits; i++)
            {
                Vector2 off = Random.insideUnitCircle * 3.5f;
                Vector3 foot = feet + new Vector3(off.x, 0.1f, off.y);
                SignatureFx.Wave(foot, foot + Vector3.up * Random.Range(1f, 2f), new Color(hue.r, hue.g, hue.b, 0.3f), 0.35f, 1.2f, 0.3f);
            }
            yield return new WaitForSeconds(1f);
        }
    }
}

/// <summary>Odrerir - learning the taker's own language. When you name a foe you learn its power: that kind of blow returns from your staff for the span, and anything it strikes burns or chills or crackles along with it.</summary>
internal sealed class Odrerir : SigBase
{
    public override string Id => "odrerir";

    /// <summary>Needs a foe to drink from and - familiar breath being a kindness - a trespasser to name.</summary>
    public override string Ready(Player player, Live live) => Signatures.Target(player, live, false);

    /// <summary>The strongest of the taker's own damage kinds, or the shade of there being no bright language at all.</summary>
    internal static HitData.DamageType Stolen(Character foe)
    {
        // Spirit is the answer for a non-humanoid and for a kit with no elemental damage. Physical
        // kinds are never considered.
        HitData.DamageType best = HitData.DamageType.Spirit;
        float most = 0f;
        Humanoid humanoid = foe as Humanoid;
        if (humanoid == null) return best;
        List<GameObject> kit = new List<GameObject>();
        // Default items and random weapons are pooled, so a weapon the foe may never draw can
        // still set the kind.
        if (humanoid.m_defaultItems != null) kit.AddRange(humanoid.m_defaultItems);
        if (humanoid.m_randomWeapon != null) kit.AddRange(humanoid.m_randomWeapon);
        foreach (GameObject prefab in kit)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) continue;
            HitData.DamageTypes damage = item.m_itemData.m_shared.m_damages;
            Pick(damage.m_fire, HitData.DamageType.Fire, ref most, ref best);
            Pick(damage.m_frost, HitData.DamageType.Frost, ref most, ref best);
            Pick(damage.m_lightning, HitData.DamageType.Lightning, ref most, ref best);
            Pick(damage.m_poison, HitData.DamageType.Poison, ref most, ref best);
            Pick(damage.m_spirit, HitData.DamageType.Spirit, ref most, ref best);
        }
        return best;
    }

    /// <summary>Replaces the stored kind when a weapon carries more of this strike kind than the last best.</summary>
    private static void Pick(float amount, HitData.DamageType type, ref float most, ref HitData.DamageType best)
    {
        // The comparison is strict, so zero amounts never win. On a tie the first kind seen keeps
        // its place: fire before frost before lightning before poison before spirit, and earlier
        // items before later ones.
        if (amount <= most) return;
        most = amount;
        best = type;
    }

    /// <summary>A short word of the kind, for the breath's note.</summary>
    private static string Word(HitData.DamageType type)
    {
        switch (type)
        {
            case HitData.DamageType.Fire: return "fire";
            case HitData.DamageType.Frost: return "frost";
            case HitData.DamageType.Lightning: return "lightning";
            case HitData.DamageType.Poison: return "poison";
            default: return "spirit";
        }
    }

    /// <summary>Steal the kind, hold the drinker still a moment in the breath of what it learns, give yourself four seconds to give it back. The duel is otherwise one foe at a time.</summary>
    public override bool Run(Player player, Live live)
    {
        Character foe = live.Target;
        HitData.DamageType stolen = Stolen(foe);
        Statuses.Hold(foe, Statuses.Marked, Mathf.Clamp(live.Built.Amount, 0.05f, 0.3f), live.Built.Time);
        live.Element = stolen;
        Riders.Add(live, live.Built.Time, false, false, Statuses.Coat);
        // Speaking the drinker's own word back is as danger as they
        // carried: a rider rides your staff for the same span as the
        // strike itself.
        Statuses.Grant(player, Statuses.Coat, 0f, live.Built.Time);
        live.Struck++;
        // The name key is built from Word, so a key must exist for each of the five words.
        Say(player, "lodge_cast_sig_odrerir_took", Api.TextApi.T("lodge_element_" + Word(stolen) + "_name"));
        Looks.Play(Id, Word(stolen), foe.GetCenterPoint(), Flat(player.transform.position - foe.transform.position), true, live.Size);
        return true;
    }

    /// <summary>Strands of the stolen kind are drawn off the drinker back toward the caster and a last pull of it lands in the chest coloured by the word it was stolen under.</summary>
    public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
    {
        MidgardApi.Run(Drink(who, at, Hue(element, tone)));
    }

    /// <summary>Follows the drinker for the few seconds the breath lasts: a short line is drawn from the foe back at the staff along the whole span, and the drinker ends with a ring at its feet and a rising wash of the word - cleaner than pinning one line to a body that keeps walking.</summary>
    private static IEnumerator Drink(Character who, Vector3 from, Color hue)
    {
        SignatureFx.Ring(SignatureFx.Ground(from), 1.6f, 0.4f, hue, 0.6f, 0.15f, 0f);
        // Under Light the loop stops at three but the lerp still divides by seven, so only the
        // first three sevenths of the path are drawn. At full quality all seven segments run from
        // the cast point to the drinker.
        for (int i = 0; i < (SignatureFx.Light ? 3 : 7); i++)
        {
            if (who == null) yield break;
            Vector3 to = who.GetCenterPoint();
            Vector3 a = Vector3.Lerp(from, to, i / 7f) + Random.insideUnitSphere * 0.3f;
            Vector3 b = Vector3.Lerp(from, to, (i + 1) / 7f) + Random.insideUnitSphere * 0.3f;
            SignatureFx.Line(a, b, hue, 0.2f, 0.5f);
            yield return new WaitForSeconds(0.07f);
        }
        if (who != null)
        {
            SignatureFx.Ring(SignatureFx.Ground(who.transform.position), 0.3f, 1.8f, hue, 0.6f, 0.2f, 0f);
            SignatureFx.Look("wear_hand", who.GetCenterPoint(), hue, 0.6f, 1.5f, who.transform);
            Layers.Flash(who.GetCenterPoint(), hue, 1.4f, 0.35f);
            Layers.Motes(who.transform.position, hue, 0.5f, 14, 1.2f, 0f, null);
            Layers.Lamp(who.GetCenterPoint(), hue, 0.8f, 3f, 0.9f);
        }
    }
}

/// <summary>Ragnarok - the last day on this field. A ring of flame kindles at your feet that walks with you and burns every fair living in it, pooling fire at your heels while it lasts.</summary>
internal sealed class Ragnarok : SigBase
{
    public override string Id => "ragnarok";

    /// <summary>Everything burns now.</summary>
    public override bool Run(Player player, Live live)
    {
        SigStatus.Grant(player, SigStatus.Ragnarok, 1f, live.Built.Time);
        Signatures.Play(player, live, player.transform.position, player.transform.forward * Mathf.Max(1.05f, live.Built.Time), 0f);
        return true;
    }

    /// <summary>Ember and a crown of fire about the caster for the whole day.</summary>
    public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
    {
        MidgardApi.Run(Burn(who, Mathf.Clamp(dir.magnitude, 1.05f, 40f), SignatureFx.Blood, Color.Lerp(SignatureFx.Blood, SignatureFx.Rune, 0.5f)));
    }

    /// <summary>The brand is carried sloped along the staff for its whole span.</summary>
    private static IEnumerator Burn(Character who, float seconds, Color blood, Color ember)
    {
        float until = Time.time + seconds;
        SignatureFx.Look("wear_hand", who.GetCenterPoint(), ember, 1f, seconds, who.transform);
        Layers.Glyph(SignatureFx.Ground(who.transform.position), ember, 2.6f, seconds, 0.5f, who.transform);
        Layers.Motes(who.transform.position, ember, 1.2f, 14, 1.4f, seconds, who.transform);
        // Starting at zero lets the first pass pulse at once.
        float beat = 0f;
        while (Time.time < until && who != null && !who.IsDead())
        {
            Vector3 feet = SignatureFx.Ground(who.transform.position);
            // The day's heat arrives in one breath roughly once a second
            // rather than four times a second.
            if (Time.time >= beat)
            {
                // The loop waits 0.3 s, so the heat pulse fires on about every third pass.
                beat = Time.time + 0.9f;
                SignatureFx.Ring(feet, 0.4f, 3.2f, blood, 0.6f, 0.35f, 0f);
                Layers.Impact(feet, blood, 3.2f, 0.9f, false);
                MidgardApi.Run(Echo(feet, ember));
                // The breath is drawn in spokes between two rings that
                // sit either side of the burned edge, so the heat reads
                // as a ring of flame rather than as a single orbiting
                // ring that turns alone.
                SignatureFx.Ring(feet, 2.6f, 2.6f, ember, 1f, 0.2f, 0f);
                for (int i = 0; i < 8; i++)
                {
                    // Eight spokes sit 45° apart, each running from radius 1.9 to 2.5 while
                    // turning 0.25 rad, so they slant. The 0.12 height is scaled too, lifting the
                    // ends to about 0.23 and 0.3 m.
                    float ang = i * Mathf.PI / 4f;
                    Vector3 a = feet + new Vector3(Mathf.Cos(ang), 0.12f, Mathf.Sin(ang)) * 1.9f;
                    Vector3 b = feet + new Vector3(Mathf.Cos(ang + 0.25f), 0.12f, Mathf.Sin(ang + 0.25f)) * 2.5f;
                    SignatureFx.Line(a, b, ember, 0.14f, 0.9f);
                }
                // The wall is thrown up in sixteen lacings rather than
                // the eight pairs a ring would take: it has to read as
                // a wall of flame, not as a hoop about your ankles.
                if (!SignatureFx.Light)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        // Sixteen streaks stand 22.5° apart on a 7 m circle, each 6 m tall.
                        float ang = i * Mathf.PI * 2f / 16f;
                        Vector3 a = feet + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 7f;
                        PowerFx.Streak(a, a + Vector3.up * 6f, blood, 0.9f, 1f, 0.3f);
                    }
                }
            }
            // The body keeps a small nimbus all the while regardless.
            int dots = SignatureFx.Light ? 2 : 4;
            for (int i = 0; i < dots; i++)
            {
                // The dots are kept to the body, so the fire reads as a
                // nimbus about you rather than drifting off around you.
                Vector3 a = who.transform.position + new Vector3(Random.Range(-0.7f, 0.7f), Random.Range(0.2f, 1.8f), Random.Range(-0.7f, 0.7f));
                SignatureFx.Line(a, a + Vector3.up * Random.Range(0.3f, 0.7f), ember, 0.08f, 0.6f);
            }
            yield return new WaitForSeconds(0.3f);
        }
    }

    /// <summary>A second, fainter crown a beat behind, so the echo reads.</summary>
    private static IEnumerator Echo(Vector3 feet, Color ember)
    {
        yield return new WaitForSeconds(0.2f);
        SignatureFx.Ring(feet, 0.3f, 2.4f, ember, 0.5f, 0.25f, 0f);
    }
}

/// <summary>Muspell - the world of flame. While it stands every blow you take is stored as heat; when it ends the heat is spent back at everything near in one breath.</summary>
internal sealed class Muspell : SigBase
{
    private static float _stored;
    private bool _hooked;

    public override string Id => "muspell";

    /// <summary>The bank starts empty and begins to count the blows.</summary>
    public override bool Run(Player player, Live live)
    {
        // The bank is static and shared. A recast while an earlier blast is still pending zeroes
        // the heat that blast will read, and every pending blast draws on the same total.
        _stored = 0f;
        if (!_hooked)
        {
            // The handler is added once per instance. Without the flag each cast would add another
            // listener, and every hit would be banked once per cast so far.
            _hooked = true;
            // The bank counts what the field actually hurt you for. It is
            // read from the genuine post-guard amount: a shrugged hit
            // stored nothing, and a hit that bounced off stone stores
            // nothing either, which is how the cap below stays honest.
            Signatures.Hurts.Add((HitData hit) =>
            {
                // Heat counts only while the local player carries Ember, which the grant below
                // supplies. The handler reads the local player, not the caster passed to Run.
                if (!SigStatus.Has(Player.m_localPlayer, SigStatus.Ember)) return;
                _stored += hit.GetTotalDamage();
            });
        }
        SigStatus.Grant(player, SigStatus.Ember, 0f, live.Built.Time);
        Signatures.Play(player, live, player.transform.position, player.transform.forward * Mathf.Max(1.05f, live.Built.Time), 0f);
        MidgardApi.Run(Blast(player, live));
        return true;
    }

    /// <summary>Spends the bank in one burst at the end of the duration, unless the duel has already ended with you.</summary>
    private static IEnumerator Blast(Player player, Live live)
    {
        // The wait is clamped to 1–30 s, the same 30 s upper bound the Show span uses, so the
        // final flash and the blast come together.
        yield return new WaitForSeconds(Mathf.Clamp(live.Built.Time, 1f, 30f));
        // If the caster has died no blast happens, and the bank stays until the next cast resets
        // it.
        if (!Shapes.Alive(player)) yield break;
        Signatures.Strike(player, live, player.transform.position, live.Built.Radius, Release(_stored, live.Built.Damage), live.Built.Push);
        // The bank is cleared only after the strike, so Release has read all of it.
        _stored = 0f;
    }

    /// <summary>What you gave before the turn plus a share of what you banked: the turn is the price, the bank is the return, and the cap keeps the return from outweighing the turn.</summary>
    internal static float Release(float stored, float ceiling)
    {
        float keep = Mathf.Max(0f, ceiling);
        // With a ceiling of 100: 40 banked gives 40 × 1.5 + 20 = 80, and 60 banked gives 110,
        // capped to 100. Nothing banked still gives the 20% floor of 20. A negative ceiling yields
        // 0, and negative banked heat counts as none.
        return Mathf.Min(keep, Mathf.Max(0f, stored) * 1.5f + keep * 0.2f);
    }

    /// <summary>A steady fire-hued sun above the caster for the day.</summary>
    public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
    {
        MidgardApi.Run(Sun(who, Mathf.Clamp(dir.magnitude, 1.05f, 30f), Color.Lerp(SignatureFx.Ember, tone, 0.2f)));
    }

    /// <summary>A crown that opens wider as the day goes, and a flash when the bank is spent.</summary>
    private static IEnumerator Sun(Character who, float seconds, Color hue)
    {
        float born = Time.time;
        while (Time.time < born + seconds && who != null && !who.IsDead())
        {
            // The crown opens as the day goes on, so the banked heat
            // is visibly gathering head to the end.
            float fill = Mathf.Clamp01((Time.time - born) / seconds);
            Vector3 head = who.transform.position + Vector3.up * 2.4f + who.transform.right * 0.6f;
            float spoke = 0.2f + 0.5f * fill;
            for (int i = 0; i < 6; i++)
            {
                // Six spokes sit 60° apart, turning at 2 rad a second. They are built in the XY
                // plane and turned by the caster's rotation, so the wheel faces the caster's
                // forward.
                float ang = i * Mathf.PI / 3f + Time.time * 2f;
                Vector3 local = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                SignatureFx.Line(head, head + who.transform.rotation * local * spoke, hue, 0.08f + 0.12f * fill, 0.35f);
            }
            yield return new WaitForSeconds(0.3f);
        }
        // The burst plays when the span ends or the caster dies; only a destroyed caster skips it.
        if (who == null) yield break;
        Vector3 feet = SignatureFx.Ground(who.transform.position);
        SignatureFx.Burst("fire", feet, hue, 1.5f);
        SignatureFx.Ring(feet, 0.5f, 6f, hue, 0.7f, 0.45f, 0f);
        SignatureFx.Ring(feet, 0.3f, 4f, Color.Lerp(hue, Color.white, 0.3f), 0.5f, 0.2f, 0f);
    }
}

/// <summary>Huginn - eyes sent out over the land. For a while every living thing and every vein of ore within reach lights up on your map, and a raven's paler hue crosses the sky to where you looked.</summary>
internal sealed class Huginn : SigBase
{
    /// <summary>The pins still due to be taken down, paired with their time.</summary>
    private static readonly List<KeyValuePair<Minimap.PinData, float>> Pins = new List<KeyValuePair<Minimap.PinData, float>>();

    /// <summary>Seams the mod wing permits, matched by fragment.</summary>
    private static readonly string[] Ores = ["copper", "tin", "silver", "obsidian", "meteorite", "iron", "flametal", "blackmarble"];
    private bool _hooked;

    public override string Id => "huginn";

    /// <summary>Whether a name holds one of the seam words.</summary>
    internal static bool IsOre(string name)
    {
        string low = (name ?? "").ToLowerInvariant();
        foreach (string word in Ores)
        {
            if (low.Contains(word)) return true;
        }
        return false;
    }

    /// <summary>Everything lit at once. The fetching takes a beat so it arrives with the call rather than under the hand.</summary>
    public override bool Run(Player player, Live live)
    {
        if (!_hooked)
        {
            _hooked = true;
            // Tick and Clear are registered once per instance; otherwise repeat casts would run
            // each of them more than once.
            Signatures.Ticks.Add(Tick);
            // A year turned to ash drops the field wing, and a pin left
            // standing would outlive the very shape that cast it: the
            // map keeps whatever it was given until someone takes it
            // back, and this is the one that takes it back.
            Signatures.Forgets.Add(Clear);
        }
        // The two rainbow paths ride the staff for the span of the
        // flight, so the raven visibly leaves your hand. Anywhere in
        // the world: the draw is a stand-in rather than a path found.
        Vector3 flight = Flat(player.GetLookDir());
        // The far point is never nearer than 20 m.
        Vector3 far = player.transform.position + flight * Mathf.Max(20f, live.Built.Range);
        Signatures.Play(player, live, far, flight, 0f);
        MidgardApi.Run(Scout(player, live, far));
        return true;
    }

    /// <summary>Pins every foe and seam in reach both around you and around where you looked for the span, and takes them all down at once.</summary>
    private static IEnumerator Scout(Player player, Live live, Vector3 far)
    {
        yield return new WaitForSeconds(2f);
        if (player == null || Minimap.instance == null) yield break;
        // Pins stand for 10–300 s. All of them share one expiry, so they come down together.
        float until = Time.time + Mathf.Clamp(live.Built.Time, 10f, 300f);
        float ray = Mathf.Max(20f, live.Built.Range);
        // This is read after the two-second wait, so foes and ore are measured from where the
        // caster stands then, not at cast.
        Vector3 here = player.transform.position;
        int foes = 0;
        foreach (Character hit in Character.GetAllCharacters())
        {
            if (hit == null || hit.IsPlayer() || hit.IsDead() || hit.IsTamed()) continue;
            // A foe is kept if it is within 0.6 of the reach of the far point, or within the full
            // reach of the caster. With a reach of 50, that is 30 m and 50 m.
            if (Vector3.Distance(hit.transform.position, far) > ray * 0.6f && Vector3.Distance(hit.transform.position, here) > ray) continue;
            Pin(hit.transform.position, Localization.instance != null ? Localization.instance.Localize(hit.m_name) : hit.m_name, until);
            // At most 30 foes are pinned; the loop stops at the thirtieth.
            if (++foes >= 30) break;
        }
        int seams = 0;
        foreach (Destructible hit in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
        {
            // Ore is sought only around the caster, and both searches share one cap of 30.
            if (seams >= 30 || hit == null || !IsOre(hit.name) || Vector3.Distance(hit.transform.position, here) > ray) continue;
            Pin(hit.transform.position, Api.TextApi.T("lodge_cast_sig_huginn_ore"), until);
            seams++;
        }
        MineRock5[] mines = Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None);
        foreach (MineRock5 hit in mines)
        {
            if (seams >= 30 || hit == null || !IsOre(hit.name) || Vector3.Distance(hit.transform.position, here) > ray) continue;
            Pin(hit.transform.position, Api.TextApi.T("lodge_cast_sig_huginn_ore"), until);
            seams++;
        }
        Say(player, "lodge_cast_sig_huginn_seen", foes, seams);
    }

    /// <summary>Puts one pin on the map for a living thing or a seam.</summary>
    internal static void Pin(Vector3 at, string name, float until)
    {
        if (Minimap.instance == null) return;
        Minimap.PinData pin = Minimap.instance.AddPin(at, Minimap.PinType.Icon3, name, false, false, 0, default);
        // Tick and Clear take down only pins recorded here, so every pin added must go through
        // this list.
        Pins.Add(new KeyValuePair<Minimap.PinData, float>(pin, until));
    }

    /// <summary>Drops each pin once its time is up.</summary>
    private static void Tick(float dt)
    {
        // The walk runs backwards so RemoveAt does not skip the entry that slides into the freed
        // index.
        for (int i = Pins.Count - 1; i >= 0; i--)
        {
            if (Time.time < Pins[i].Value) continue;
            // The entry is dropped even when the map is gone, so the list cannot grow without end.
            Minimap.instance?.RemovePin(Pins[i].Key);
            Pins.RemoveAt(i);
        }
    }

    /// <summary>Takes down every pin still held and forgets them.</summary>
    private static void Clear()
    {
        foreach (KeyValuePair<Minimap.PinData, float> pin in Pins) Minimap.instance?.RemovePin(pin.Key);
        Pins.Clear();
    }

    /// <summary>The two rainbow paths carry the raven out and back, along the caster's own staff rather than toward the point cast at.</summary>
    public override void Show(Character who, string element, Vector3 at, Vector3 dir, Color tone, float size)
    {
        Color hue = Color.Lerp(new Color(0.25f, 0.3f, 0.5f), tone, 0.35f);
        Vector3 hand = who.transform.position + Vector3.up * 2f;
        // This path runs from high above the cast point back to the hand. Fly goes from the hand
        // out to 12 m above that point, giving the out-and-back pair.
        RavenFlight.Fly(at + Vector3.up * 4f, hand, hue, 1.9f, 2.5f);
        MidgardApi.Run(Fly(hand, at + Vector3.up * 12f, hue));
    }

    /// <summary>Sends a rainbow white-blue raven out across the sky in a curve that flaps as it goes, its wheel left expanding where it turned for home - the pins arrive where it does.</summary>
    private static IEnumerator Fly(Vector3 from, Vector3 to, Color hue)
    {
        SignatureFx.Look("dash", from, hue, 0.6f, 1, null);
        Layers.Flash(from, hue, 1.2f, 0.3f);
        Vector3 last = from;
        // Twelve steps at 0.16 s take about 1.92 s, just under the two seconds Scout waits before
        // pinning. The arc rises by sin(tπ) × 5, peaking 5 m above the straight line at the
        // midpoint.
        for (int i = 1; i <= 12; i++)
        {
            float t = i / 12f;
            Vector3 point = Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 5f;
            Vector3 heading = (point - last).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, heading).normalized;
            // The wing tips bob by up to 0.35 m, with the phase stepping 1.7 rad each step.
            float beat = Mathf.Sin(i * 1.7f) * 0.35f;
            SignatureFx.Line(last, point, hue, 0.22f, 0.7f);
            SignatureFx.Line(point, point + side * 0.9f - heading * 0.5f + Vector3.up * beat, hue, 0.1f, 0.3f);
            SignatureFx.Line(point, point - side * 0.9f - heading * 0.5f + Vector3.up * beat, hue, 0.1f, 0.3f);
            Layers.Flash(point, hue, 1f, 0.35f);
            last = point;
            yield return new WaitForSeconds(0.16f);
        }
        Vector3 home = SignatureFx.Ground(to);
        SignatureFx.Ring(home, 1f, 8f, hue, 1f, 0.15f, 0f);
        Layers.Glyph(home, hue, 8f, 2f, 0.35f, null);
        Layers.Shock(home, hue, 8f, 0.9f, 0.4f);
    }
}
