using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge;

/// <summary>
/// Make a shape's teaching loop read: it is worn around the body while it holds,
/// shots and burst inherit the form's light, and every trigger speaks.
/// </summary>
[HarmonyPatch]
internal static class PowerFx
{
    /// <summary>How often a worn shape is checked for having dropped.</summary>
    private const float WearCheck = 0.25f;
    /// <summary>How long, at most, a burst is shadowed to learn which form loosed it.</summary>
    private const float SeekShots = 1.4f;
    /// <summary>And how far from the caster a shot may be and still be counted.</summary>
    private const float SeekReach = 60f;

    private static Material _line;

    /// <summary>The name prefix of every calm copy.</summary>
    internal const string CalmPrefix = "MPL_Calm_";

    private const float ShotAlpha = 0.45f;

    /// <summary>Whether the light is the small one.</summary>
    private static bool Light => MeginFx.Level == 0;

    private static Material LineMaterial
    {
        get
        {
            // Unity's null check also catches a destroyed material, which is then remade.
            if (_line == null)
            {
                var shader = Shader.Find("Sprites/Default");
                // No material is kept when the shader is missing, so the lookup runs again on the
                // next call.
                if (shader == null) return null;
                // Hidden and never saved, and reused for every trail and line.
                _line = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
            return _line;
        }
    }

    /// <summary>Clean the last scene's dressing from a scene that has been left behind.</summary>
    internal static void Forget()
    {
        // Coroutines still holding a destroyed look see it as null and end on their next check.
        foreach (var made in Worn.Values)
        {
            if (made != null) UnityEngine.Object.Destroy(made);
        }
        Worn.Clear();
    }

    /// <summary>
    /// The prefab a shot would be built on: for a shot, the first known staff projectile
    /// of its element; for any other cast, the game's default, calmed where a copy exists.
    /// </summary>
    internal static string ShotPrefab(string shape, string element, HitData.DamageType type, CastKind kind)
    {
        // Non-shot casts use the game's default, swapped for its calm copy when one exists.
        if (kind != CastKind.Shot) return Calmed(PowerApi.DefaultPrefab(kind, type));
        string[] ours;
        switch (element)
        {
            case Spectacle.FIRE:
                // The orb prefers the staff fireball; other fire shapes prefer the imp's.
                ours = shape == Catalog.Orb
                    ? new[] { "staff_fireball_projectile", "Imp_fireball_projectile" }
                    : new[] { "Imp_fireball_projectile", "staff_fireball_projectile" };
                break;
            case Spectacle.LIGHTNING:
                ours = new[] { "staff_lightning_projectile", "JotunWitch_projectile_lightningbolt" };
                break;
            default:
                ours = new[] { "DvergerStaffIce_projectile", "staff_iceshard_projectile" };
                break;
        }
        foreach (var name in ours)
        {
            // The first prefab the game knows wins.
            if (PowerApi.PrefabKnown(name)) return name;
        }
        return PowerApi.DefaultPrefab(kind, type);
    }

    private static readonly Color Poison = new Color(0.45f, 0.85f, 0.3f);
    private static readonly Color Spirit = new Color(0.82f, 0.9f, 1f);

    private static bool Natural(string element) =>
        element == Spectacle.FIRE || element == Spectacle.FROST || element == Spectacle.LIGHTNING;

    /// <summary>
    /// Poison's own sick green and spirit's near-white; anything else keeps its affinity.
    /// </summary>
    internal static Color ShotTone(string element, Color affinity)
    {
        switch (element)
        {
            case Spectacle.POISON: return Poison;
            case Spectacle.SPIRIT: return Spirit;
            default: return affinity;
        }
    }

    /// <summary>
    /// Must list the same names ShotPrefab returns. Seek dresses no other shots, and RegisterCalm
    /// copies only these shots' hits.
    /// </summary>
    private static readonly HashSet<string> OurShots = new HashSet<string>(StringComparer.Ordinal)
    {
        "staff_fireball_projectile", "Imp_fireball_projectile",
        "DvergerStaffIce_projectile", "staff_iceshard_projectile",
        "staff_lightning_projectile", "JotunWitch_projectile_lightningbolt"
    };

    /// <summary>The copies, by the bundled prefab each one replaces.</summary>
    private static readonly Dictionary<string, GameObject> CalmCopies = new Dictionary<string, GameObject>(StringComparer.Ordinal);

    /// <summary>The hit lists a shot's effects come off, whichever one a stumble reads from.</summary>
    private static readonly string[] HitLists = { "m_hitEffects", "m_hitWaterEffects", "m_spawnOnHitEffects" };

    /// <summary>
    /// The bursts that come straight off the bundled assets and get a calm copy.
    /// </summary>
    private static readonly string[] Bursts =
    {
        "vfx_troll_groundslam", "fx_fireball_staff_explosion", "fx_fenring_icenova",
        "fx_eikthyr_stomp",
        "vfx_BombBlob_explode_poison",
        "fx_summon_spirit_spawn"
    };
    private static readonly HashSet<string> CalmBursts = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The shots that speak their first impact, once per prefab.</summary>
    private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// A calm clone of the named prefab, made once and kept.
    /// </summary>
    private static GameObject Clone(string name, bool smoke, bool sparks)
    {
        // Never clones a calm copy again, so a copy's name never gains the prefix twice. An empty
        // name yields null.
        if (string.IsNullOrEmpty(name) || name.StartsWith(CalmPrefix, StringComparison.Ordinal)) return null;
        // A stored copy that Unity has since destroyed compares equal to null and is made again.
        if (CalmCopies.TryGetValue(name, out var kept) && kept != null) return kept;
        try
        {
            var original = PrefabManager.Instance.GetPrefab(name);
            if (original == null) return null;
            var made = PrefabManager.Instance.CreateClonedPrefab(CalmPrefix + name, original);
            if (made == null) return null;
            MeginFx.Dress(made, new FxStyle
            {
                Tint = false, Mute = false, KeepScripts = true, Borrowed = true,
                NoSmoke = !smoke, Particles = 32, Lights = 1,
                LightPower = 0.4f, LightRange = 3f
            });
            if (sparks) MeginFx.Sparks(made, MeginFx.Spark, 14, 0.12f);
            PrefabManager.Instance.AddPrefab(made);
            CalmCopies[name] = made;
            return made;
        }
        catch (Exception e)
        {
            // On failure the caller keeps using the original prefab.
            Plugin.Log.LogWarning($"Megin keeps the game's own {name} look: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Makes the calm copies of the bursts and of every hit effect our shots carry.
    /// </summary>
    internal static void RegisterCalm()
    {
        foreach (var name in Bursts)
        {
            // Only bursts whose copy actually took are listed, and Calmed swaps nothing outside
            // this set.
            if (Clone(name, true, false) != null) CalmBursts.Add(name);
        }
        foreach (var shot in OurShots)
        {
            var prefab = PrefabManager.Instance.GetPrefab(shot);
            var projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
            if (projectile == null) continue;
            foreach (var listName in HitLists)
            {
                // Fields are read by name through reflection; a missing field yields null and its
                // list is skipped.
                var list = AccessTools.Field(typeof(Projectile), listName)?.GetValue(projectile) as EffectList;
                if (list?.m_effectPrefabs == null) continue;
                foreach (var effect in list.m_effectPrefabs)
                {
                    if (effect?.m_prefab != null) Clone(effect.m_prefab.name, false, true);
                }
            }
            // What a shot spawns on landing, unless it is another shot or a creature.
            var spawned = AccessTools.Field(typeof(Projectile), "m_spawnOnHit")?.GetValue(projectile) as GameObject;
            // Shots and creatures are left as they are.
            if (spawned != null && spawned.GetComponent<Projectile>() == null && spawned.GetComponent<Character>() == null)
                Clone(spawned.name, false, true);
        }
        Plugin.Log.LogInfo($"Megin calm looks ready: {CalmCopies.Count} ({string.Join(", ", new List<string>(CalmCopies.Keys).ToArray())}).");
    }

    /// <summary>
    /// Every hit effect a shot carries, the copy where one was made and whatever was
    /// there where not, and whatever it spawns on landing.
    /// </summary>
    private static void CalmHits(GameObject shot)
    {
        var projectile = shot.GetComponent<Projectile>();
        if (projectile == null) return;
        var means = new List<string>();
        foreach (var listName in HitLists)
        {
            var list = AccessTools.Field(typeof(Projectile), listName)?.GetValue(projectile) as EffectList;
            if (list?.m_effectPrefabs == null) continue;
            foreach (var effect in list.m_effectPrefabs)
            {
                if (effect?.m_prefab == null) continue;
                means.Add(effect.m_prefab.name);
                if (CalmCopies.TryGetValue(effect.m_prefab.name, out var calm) && calm != null)
                {
                    effect.m_prefab = calm;
                    // Counts every swap on every shot dressed, not once per prefab.
                    CalmedHits++;
                }
            }
        }
        var field = AccessTools.Field(typeof(Projectile), "m_spawnOnHit");
        var spawned = field?.GetValue(projectile) as GameObject;
        if (spawned != null)
        {
            means.Add("spawn " + spawned.name);
            if (CalmCopies.TryGetValue(spawned.name, out var calm) && calm != null)
            {
                field.SetValue(projectile, calm);
                CalmedHits++;
            }
        }
        // Told once per prefab rather than once per shot.
        if (Told.Add(Utils.GetPrefabName(shot)))
        {
            Plugin.Log.LogInfo($"Megin shot {Utils.GetPrefabName(shot)} lands with {(means.Count > 0 ? string.Join(", ", means.ToArray()) : "no hit effect")}.");
        }
    }

    /// <summary>How many of the shots' effects were swapped for a calm copy.</summary>
    internal static int CalmedHits { get; private set; }

    /// <summary>How many bursts stand calm; zero says a copy did not take, before a round is sat through.</summary>
    internal static int CalmCount => CalmCopies.Count;

    /// <summary>
    /// The loud burst a cast calls out to, swapped for its calm copy where one exists.
    /// </summary>
    internal static string Calmed(string name)
    {
        // The name comes back unchanged unless its copy was made here and is still registered
        // under the prefixed name.
        if (string.IsNullOrEmpty(name) || !CalmBursts.Contains(name) || !PowerApi.PrefabKnown(CalmPrefix + name)) return name;
        // Told also holds shot prefab names, so the "burst " prefix keeps the two kinds of key
        // apart.
        if (Told.Add("burst " + name))
        {
            Plugin.Log.LogInfo($"Megin bursts use the calm copy of {name}.");
        }
        return CalmPrefix + name;
    }

    /// <summary>
    /// Catches the local caster's shot the moment it is built and dresses it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static void Loosed(Projectile __instance, object[] __args)
    {
        try
        {
            var owner = __args != null && __args.Length > 0 ? __args[0] as Character : null;
            var live = HitWatch.Current;
            // Dresses only the local player's own shots, and only while a cast is being watched
            // and the lodge is on.
            if (live == null || __instance == null || owner == null || owner != Player.m_localPlayer || !Lodge.On) return;
            __instance.m_gravity = 0f;
            // A cast built without a radius loses any area damage its borrowed projectile carries.
            if (live.Built == null || live.Built.Radius <= 0f) __instance.m_aoe = 0f;
            // With no definition the shot is dressed as megin. Shapes that carry their own look
            // hide the shot instead.
            Dress(__instance.gameObject, live.Def != null ? live.Def.element : Spectacle.MEGIN, MeginFx.Tone(live.Own), live.Shape != null && Spectacle.Carries(live.Shape.id));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Dresses a shot once: calms its hits, then either hides it or gives it its tone,
    /// a trail and a glowing head.
    /// </summary>
    internal static void Dress(GameObject shot, string element, Color affinity, bool hide = false)
    {
        // The MeginShot marker makes dressing happen once per shot. Seek skips marked shots for
        // the same reason.
        if (shot == null || shot.GetComponent<MeginShot>() != null) return;
        shot.AddComponent<MeginShot>();
        CalmHits(shot);
        // A hidden shot still has its hits calmed but gets no trail or head.
        if (hide) { Hide(shot); return; }
        // Fire, frost and lightning keep the game's own colouring; every other element is
        // retinted.
        if (!Natural(element))
        {
            MeginFx.Dress(shot, new FxStyle
            {
                Tone = ShotTone(element, affinity), Mute = false, KeepScripts = true,
                Particles = Light ? 16 : 40, Lights = Light ? 0 : 1,
                LightPower = ShotAlpha, LightRange = 3f
            });
        }
        MeginFx.CalmParts(shot, true);
        MeginFx.Thin(shot, ShotTone(element, affinity), ShotAlpha);
        var material = LineMaterial;
        // Without a line material the shot gets no trail or head, though its hits stay calmed and
        // thinned.
        if (material == null) return;
        var tone = ShotTone(element, affinity);
        // Behind the flight, fading out to nothing.
        var trail = shot.AddComponent<TrailRenderer>();
        // The shared beam material wins when present; otherwise the sprite-shader material is
        // used.
        trail.sharedMaterial = (Layers.Beam != null ? Layers.Beam : material);
        trail.textureMode = LineTextureMode.Stretch;
        trail.time = Light ? 0.18f : 0.42f;
        trail.startWidth = Light ? 0.16f : 0.34f;
        trail.endWidth = 0f;
        trail.minVertexDistance = 0.2f;
        trail.numCapVertices = 2;
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        trail.receiveShadows = false;
        // Fades from 0.7 alpha at the head to clear at the tail.
        trail.startColor = new Color(tone.r, tone.g, tone.b, 0.7f);
        trail.endColor = new Color(tone.r, tone.g, tone.b, 0f);
        // The effect's core, held in the shot's own frame: it goes where the flight
        // goes and ends where the burst lands.
        Layers.Head(shot.transform, tone, Light ? 0.35f : 0.55f);
    }

    /// <summary>Turns off every renderer and light the shot carries.</summary>
    private static void Hide(GameObject shot)
    {
        foreach (var renderer in shot.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }
        foreach (var light in shot.GetComponentsInChildren<UnityEngine.Light>(true))
        {
            light.enabled = false;
        }
    }

    private static Projectile[] _shots = new Projectile[0];
    private static int _shotsFrame = -1;

    private static Projectile[] Shots()
    {
        // One scan per frame, shared by every reader in that frame.
        if (_shotsFrame != Time.frameCount) { _shotsFrame = Time.frameCount; _shots = UnityEngine.Object.FindObjectsOfType<Projectile>(); }
        return _shots;
    }

    /// <summary>
    /// The peer that owns the thing, or zero when it has no valid network view.
    /// </summary>
    private static long OwnerOf(Component thing)
    {
        var net = thing != null ? thing.GetComponent<ZNetView>() : null;
        // Zero also stands for "no owner", and Seek then never starts its loop.
        return net != null && net.IsValid() ? net.GetZDO().GetOwner() : 0L;
    }

    /// <summary>
    /// For a moment after a cast, dresses the shots near the caster that the caster's peer owns.
    /// </summary>
    internal static IEnumerator Seek(Character caster, string element, Color affinity, bool hide = false)
    {
        // Rescans every 0.1 s for up to 1.4 s, about fourteen passes.
        float until = Time.time + SeekShots;
        var beat = new WaitForSeconds(0.1f);
        long peer = OwnerOf(caster);
        while (Time.time < until && caster != null && peer != 0L)
        {
            var at = caster.transform.position;
            foreach (var shot in Shots())
            {
                if (shot == null || shot.GetComponent<MeginShot>() != null) continue;
                // Compared squared to skip the root: 60 × 60 = 3600.
                if ((shot.transform.position - at).sqrMagnitude > SeekReach * SeekReach) continue;
                if (OwnerOf(shot) != peer) continue;
                var of = shot.gameObject.name;
                // Drops the instance suffix, so "staff_fireball_projectile(Clone)" matches
                // "staff_fireball_projectile". A name opening with '(' is kept whole.
                int cut = of.IndexOf('(');
                if (cut > 0) of = of.Substring(0, cut);
                if (!OurShots.Contains(of.Trim())) continue;
                Dress(shot.gameObject, element, affinity, hide);
                // Only the first shot found is hidden.
                hide = false;
            }
            yield return beat;
        }
    }

    /// <summary>
    /// One of a body's two hands, or null when it has no equipment to read them from.
    /// </summary>
    internal static Transform Hand(Character who, bool left)
    {
        var gear = who != null ? who.GetComponent<VisEquipment>() : null;
        if (gear == null) return null;
        return left ? gear.m_leftHand : gear.m_rightHand;
    }

    /// <summary>
    /// The charge at the caster's hand while the staff is held up: the cast's own
    /// timing, so the look and the delay stay one thing.
    /// </summary>
    internal static void Gather(Character who, Color tone, float seconds)
    {
        if (who == null) return;
        // For example, 0.2 s becomes 0.5 and 5 s becomes 3. Looping still reads the unclamped
        // seconds.
        float span = Mathf.Clamp(seconds, 0.5f, 3f);
        int count = Light ? 10 : 18;
        var hand = Hand(who, false);
        var other = Hand(who, true);
        var about = who.GetCenterPoint();
        MeginFx.Show("gather", hand != null ? hand.position : about, Quaternion.identity, 0.45f, span, 1,
            new FxStyle
            {
                Tone = tone, Particles = count, Speed = 0.9f,
                Loop = seconds > 0.8f, Follow = hand != null ? hand : who.transform
            });
        Layers.Gather(hand != null ? hand : who.transform, hand != null ? hand.position : about, tone, 0.9f, span);
        // The floor glyph outlasts the charge by 0.4 s.
        if (!Light) Layers.Glyph(who.transform.position, tone, 1.3f, span + 0.4f, 0.45f);
        if (other != null && !Light)
        {
            MeginFx.Show("gather", other.position, Quaternion.identity, 0.4f, span, 1,
                new FxStyle { Tone = tone, Particles = count, Speed = 0.9f, Loop = seconds > 0.8f, Follow = other });
        }
    }

    /// <summary>One impact the caster's way: a small magic hit, whatever the shot was.</summary>
    internal static void Hit(string element, Vector3 at, Color tone, float size)
    {
        string kind = Kind(element);
        // Gold covers megin and any element outside the five named ones.
        bool gold = !Natural(element) && element != Spectacle.POISON && element != Spectacle.SPIRIT;
        // Scale is 0.7 × size held to 0.4–1.2: size 1 gives 0.7, size 2 gives 1.2.
        MeginFx.Show("hit_" + kind, at, Quaternion.identity, Mathf.Clamp(0.7f * size, 0.4f, 1.2f), 1.5f, 0,
            new FxStyle
            {
                Tone = gold ? tone : ShotTone(element, tone), Tint = gold || element == Spectacle.SPIRIT,
                Particles = Light ? 12 : 24, Lights = Light || MeginFx.Level == 1 ? 0 : 1,
                LightPower = 0.4f, LightRange = 2.5f
            });
        MeginFx.Sound("sound_hit_" + kind, at);
        Layers.Impact(at, Spectacle.Hue(element, tone), Mathf.Clamp(1.6f * size, 1.1f, 3f), 0.8f, Light || MeginFx.Level == 1);
    }

    /// <summary>
    /// Any element outside the five maps to megin, so effect and sound names use one of six kinds.
    /// </summary>
    private static string Kind(string element) =>
        element == Spectacle.FIRE || element == Spectacle.FROST || element == Spectacle.LIGHTNING
            || element == Spectacle.POISON || element == Spectacle.SPIRIT ? element : Spectacle.MEGIN;

    /// <summary>The object a shape's wearing is worn as, keyed by what wears it, so a refreshed cast replaces it.</summary>
    private static readonly Dictionary<string, GameObject> Worn = new Dictionary<string, GameObject>(StringComparer.Ordinal);
    private static readonly List<Character> Near = new List<Character>();

    internal static void Shape(Character who, string shape, string element, Vector3 at, Vector3 dir, Color tone, float size)
    {
        if (who == null || string.IsNullOrEmpty(shape)) return;
        // Shapes the other look set claims are handed over whole and never reach the switch.
        if (FormsBLooks.Ours(shape)) { FormsBLooks.Show(who, shape, element, at, dir, tone, size); return; }
        var made = Catalog.Shape(shape);
        // A dir longer than about one unit is read as a duration in seconds. Otherwise the
        // catalogue's time is used, and an unknown shape gets zero, which Wear and Zone then skip.
        float seconds = dir.magnitude > 1.01f ? dir.magnitude : made != null ? made.time : 0f;
        switch (shape)
        {
            case Catalog.Ironhide: case Catalog.Mend: case Catalog.Skin: case Catalog.Bulwark: case Catalog.Foresight:
                Wear(who, shape, "wear", tone, seconds, false);
                break;
            case Catalog.Coat: case Catalog.Strike: case Catalog.Brand:
                // Worn at the hand it is carried from.
                Wear(who, shape, "wear_hand", tone, seconds, true);
                break;
            case Catalog.Mist: case Catalog.Snare: case Catalog.Stake:
                Zone(who, shape, at, made != null ? made.radius : 4f, tone, seconds);
                break;
            case Catalog.Rush:
                Dash(at - dir, at, tone);
                break;
            case Catalog.Slip:
                Dash(at, at + dir, tone);
                break;
            case Catalog.Quake:
                // The caster's own burst already speaks for itself here.
                if (who != Player.m_localPlayer) MeginFx.Show("burst_" + Kind(element), at, Quaternion.identity, Mathf.Clamp(size, 0.6f, 1.4f), 2.5f, 1,
                    new FxStyle { Tone = tone, Tint = !Natural(element), Particles = Light ? 16 : 36 });
                MeginFx.Show("zone", at, Quaternion.identity, Mathf.Clamp((made != null ? made.radius : 5f) / 4f, 0.6f, 1.6f), 1.2f, 1,
                    new FxStyle { Tone = tone, Particles = Light ? 12 : 28 });
                Layers.Impact(at, Spectacle.Hue(element, tone), made != null ? made.radius : 5f, 1.1f, true);
                Spectacle.Ring(at, 0.6f, made != null ? made.radius : 5f, Spectacle.Hue(element, tone), 0.7f, 0.5f);
                break;
            case Catalog.Hush: case Catalog.Pull: case Catalog.Thread:
                Tether(who, at, tone);
                break;
            case Catalog.Nova: case Catalog.Pillar: case Catalog.Aurora: case Catalog.Spear: case Catalog.Comet:
                Spectacle.Show(who, shape, element, at, dir, tone, size);
                break;
            // C# switch order does not matter, so the cases after default still match.
            default:
                Signatures.Show(who, shape, element, at, dir, tone, size);
                break;
            case Catalog.Mark: case Catalog.Fetter:
                // The tether to the spot, and the shape worn by whoever stands nearest it.
                Tether(who, at, tone);
                var nearby = Nearest(at, who);
                if (nearby != null) Wear(nearby, shape, "wear", tone, seconds, false);
                break;
        }
    }

    private static Character Nearest(Vector3 at, Character not)
    {
        // The list is shared across calls; it is cleared before filling and after use so no
        // characters are held.
        Near.Clear();
        // Only bodies within 2.5 units count. The caster and the dead are skipped, and on a tie
        // the first found is kept.
        Character.GetCharactersInRange(at, 2.5f, Near);
        Character chosen = null;
        float best = float.MaxValue;
        foreach (var near in Near)
        {
            if (near == null || near == not || near.IsDead()) continue;
            float dist = (near.GetCenterPoint() - at).sqrMagnitude;
            if (dist < best) { best = dist; chosen = near; }
        }
        Near.Clear();
        return chosen;
    }

    /// <summary>
    /// Worn until the effect lapses, or until the wearer notices it has, at the
    /// next check. Only the caster's own wearing keeps a Statuses bit to check.
    /// </summary>
    private static void Wear(Character who, string shape, string look, Color tone, float seconds, bool onHand)
    {
        // Durations of 0.1 s or less show nothing.
        if (who == null || seconds <= 0.1f) return;
        // One look per wearer per shape, keyed by instance id and shape name. Casting the same
        // shape again on the same body destroys the old look before making the new one.
        string id = who.GetInstanceID() + ":" + shape;
        if (Worn.TryGetValue(id, out var old) && old != null) UnityEngine.Object.Destroy(old);
        Worn.Remove(id);
        // On the small setting nothing is stored in Worn and no coroutine runs: the wearer gets
        // only a brief fade.
        if (Light)
        {
            MeginFx.Show("fade", who.GetCenterPoint(), Quaternion.identity, 0.6f, 1.2f, 1,
                new FxStyle { Tone = tone, Particles = 10, Follow = who.transform });
            return;
        }
        var hand = onHand ? Hand(who, false) : null;
        var anchor = hand != null ? hand : who.transform;
        var at = hand != null ? hand.position : who.GetCenterPoint();
        // The extra second is a backstop; Wearing normally destroys the look first.
        var made = MeginFx.Show(look, at, Quaternion.identity, onHand ? 0.4f : 0.65f, seconds + 1f, 1,
            new FxStyle { Tone = tone, Loop = true, Particles = onHand ? 10 : 14, Speed = 0.7f, Dense = 0.6f, Follow = anchor });
        if (made == null) return;
        Layers.Motes(at, tone, onHand ? 0.12f : 0.45f, onHand ? 6 : 10, onHand ? 0.5f : 0.9f, seconds, made.transform);
        if (!onHand)
        {
            var about = who.transform.position;
            Spectacle.Ring(about, 0.3f, 1.7f, tone, 0.6f, 0.3f);
            Layers.Disc(about, tone, 1.3f, 0.8f, 0.28f);
            Layers.Lamp(who.GetCenterPoint(), tone, 0.7f, 3f, 0.7f);
        }
        Worn[id] = made;
        MidgardApi.Run(Wearing(who, shape, id, made, tone, seconds));
    }

    private static int StatusOf(string shape)
    {
        switch (shape)
        {
            case Catalog.Ironhide: return Statuses.Ironhide;
            case Catalog.Mend: return Statuses.Mend;
            case Catalog.Coat: return Statuses.Coat;
            case Catalog.Skin: return Statuses.Skin;
            case Catalog.Bulwark: return Statuses.Bulwark;
            case Catalog.Foresight: return Statuses.Foresight;
            case Catalog.Strike: case Catalog.Brand: return Statuses.Armed;
            // Shapes with no status bit give -1.
            default: return -1;
        }
    }

    /// <summary>
    /// Holds the look until the duration lapses; for the caster's own wearing it also
    /// checks the status itself, so an effect that ends on its own ends the look too.
    /// </summary>
    private static IEnumerator Wearing(Character who, string shape, string id, GameObject made, Color tone, float seconds)
    {
        float until = Time.time + seconds;
        int status = StatusOf(shape);
        // The caster's own wearing is checked against its status only when the shape has a bit.
        bool mine = who == (Character)Player.m_localPlayer && status >= 0;
        // The cast sets the bit on its first tick, which lands a beat after the
        // look does: give it a moment before checking, or nothing worn ever shows.
        float grace = Time.time + 0.6f;
        var beat = new WaitForSeconds(WearCheck);
        while (Time.time < until && made != null && who != null && !who.IsDead())
        {
            // A status of -1 means no bit to check, so those looks end only on time, on death or
            // on destruction. Breaking here falls through to the cleanup below.
            if (mine && Time.time > grace && !Statuses.Has((Player)who, status)) break;
            yield return beat;
        }
        if (made != null) UnityEngine.Object.Destroy(made);
        // Only drops the entry while it still points at this look. A refreshed cast may already
        // have stored its replacement under the same key, and that one must stay.
        if (Worn.TryGetValue(id, out var still) && still == made) Worn.Remove(id);
        if (who != null && !who.IsDead())
        {
            MeginFx.Show("fade", who.GetCenterPoint(), Quaternion.identity, 0.55f, 1.2f, 1,
                new FxStyle { Tone = tone, Particles = 12, Follow = who.transform });
        }
    }

    private static void Zone(Character who, string shape, Vector3 at, float radius, Color tone, float seconds)
    {
        if (seconds <= 0.1f) return;
        // radius / 4 held to 0.6–1.6: radius 2 gives 0.6, radius 4 gives 1, radius 8 gives 1.6.
        float scale = Mathf.Clamp(radius / 4f, 0.6f, 1.6f);
        if (Light)
        {
            MeginFx.Show("zone", at, Quaternion.identity, scale, 1.5f, 1,
                new FxStyle { Tone = tone, Particles = 12 });
            return;
        }
        var made = MeginFx.Show("zone", at, Quaternion.identity, scale, seconds + 1f, 1,
            new FxStyle { Tone = tone, Loop = true, Particles = 24, Speed = 0.6f, Dense = 0.7f });
        // The dome ends with the effect, not at its own spent timer.
        if (made != null) MidgardApi.Run(Fading(made, at, tone, seconds, scale));
        Layers.Glyph(at, tone, radius, seconds, 0.5f);
        // Mote count is radius × 2.5 held to 6–16: radius 1 gives 6, radius 4 gives 10, radius 10
        // gives 16.
        Layers.Motes(at, tone, radius * 0.8f, Mathf.RoundToInt(Mathf.Clamp(radius * 2.5f, 6f, 16f)), 0.7f, seconds);
        Spectacle.Ring(at, 0.4f, radius, tone, 0.6f, 0.35f);
    }

    private static IEnumerator Fading(GameObject made, Vector3 at, Color tone, float seconds, float scale)
    {
        yield return new WaitForSeconds(seconds);
        if (made != null) UnityEngine.Object.Destroy(made);
        // The fade shows even when the dome was already destroyed elsewhere, such as by Forget.
        MeginFx.Show("fade", at + Vector3.up * 0.3f, Quaternion.identity, scale * 0.8f, 1.5f, 1,
            new FxStyle { Tone = tone, Particles = 14 });
    }

    private static void Dash(Vector3 from, Vector3 to, Color tone)
    {
        // At chest height rather than at the hip.
        var lift = Vector3.up * 1f;
        Streak(from + lift, to + lift, tone, Light ? 0.25f : 0.5f, Light ? 0.25f : 0.45f);
        MeginFx.Show("dash", from, Quaternion.identity, 0.7f, 1.2f, 1,
            new FxStyle { Tone = tone, Particles = Light ? 10 : 20 });
        Layers.Shock(from, tone, 1.6f, 0.5f, 0.5f);
        if (!Light)
        {
            MeginFx.Show("dash", to, Quaternion.identity, 0.7f, 1.2f, 1,
                new FxStyle { Tone = tone, Particles = 20 });
            // The hit lands at journey's end.
            Layers.Impact(to, tone, 1.4f, 0.6f, true);
        }
    }

    private static void Tether(Character who, Vector3 at, Color tone)
    {
        // Tethers draw nothing on the small setting.
        if (Light) return;
        var hand = Hand(who, false);
        Streak(hand != null ? hand.position : who.GetCenterPoint(), at, tone, 0.16f, 0.5f);
        // The catch at the far end.
        Layers.Flash(at, tone, 1.1f, 0.3f);
        Layers.Sparks(at, tone, 10, 3f);
    }

    /// <summary>
    /// One slip through the air: a thin bright line with a soft core along it,
    /// fading quickly.
    /// </summary>
    internal static void Streak(Vector3 from, Vector3 to, Color tone, float width, float life)
    {
        Streak(from, to, tone, width, life, 0.6f);
    }

    internal static void Streak(Vector3 from, Vector3 to, Color tone, float width, float life, float alpha)
    {
        var material = Layers.Beam != null ? Layers.Beam : LineMaterial;
        // With no material, nothing is drawn at all.
        if (material == null || (to - from).sqrMagnitude < 0.04f || Lodge.Headless) return;
        // Widened by 1.35 with a floor: width 0.1 gives 0.135, and width 0.02 gives 0.06.
        float wide = Mathf.Max(0.06f, width * 1.35f);
        // Dimmed by how far away the line is.
        alpha *= Layers.Near(from, to, Mathf.Max(2.5f, wide * 2f));
        var made = new GameObject("MPL_MeginStreak");
        var line = Beam(made, material, from, to, wide, wide * 0.75f);
        var colour = new Color(tone.r, tone.g, tone.b, Mathf.Clamp01(alpha));
        // The soft blade first, then its bright core: two widths, same line,
        // the core only where there is enough width for the layering to show.
        line.startColor = colour;
        // The far end falls to a fifth of the start's alpha.
        line.endColor = new Color(tone.r, tone.g, tone.b, Mathf.Clamp01(alpha) * 0.2f);
        var fade = made.AddComponent<MeginFade>();
        fade.Line = line;
        fade.Tone = colour;
        fade.Life = life;
        // The alpha tested here is already dimmed by distance. A tether at width 0.16 can get a
        // core; a small-setting dash never does.
        if (!Light && width >= 0.12f && alpha >= 0.3f)
        {
            // Material-shared like the blade before it.
            var core = new GameObject("MPL_MeginCore");
            core.transform.SetParent(made.transform, false);
            var bright = Beam(core, material, from, to, wide * 0.32f, wide * 0.24f);
            var lit = Layers.Lighter(tone, 0.45f);
            // The core runs 15% brighter than the blade, clamped to 1.
            lit.a = Mathf.Clamp01(alpha * 1.15f);
            bright.startColor = lit;
            bright.endColor = new Color(lit.r, lit.g, lit.b, lit.a * 0.25f);
            fade.Core = bright;
            fade.CoreTone = lit;
        }
    }

    private static LineRenderer Beam(GameObject on, Material material, Vector3 from, Vector3 to, float start, float end)
    {
        var line = on.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        // Both ends are fixed in world space, so the line stays put while the caster moves.
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.startWidth = start;
        line.endWidth = end;
        line.numCapVertices = 0;
        line.textureMode = LineTextureMode.Stretch;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }
}
