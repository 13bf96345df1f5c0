using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Summoned allies: a creature made from a game prefab, tamed, set to follow its caster
    /// and leashed to them. The spell, owner, expiry time, birth time and damage cap are
    /// stamped on the object's own record, so any machine that owns it later can tend it and
    /// fade it when the time runs out or the caster has been gone too long. Summons drop
    /// nothing, do not breed, do not grow up and cannot be commanded.
    /// </summary>
    internal static class SpellSummons
    {
        /// <summary>
        /// Keys into the object's networked record. A stable hash gives the same key on every
        /// machine, so a stamp written here reads back anywhere.
        /// </summary>
        internal static readonly int SpellHash = "MPL_SC_Spell".GetStableHashCode();
        internal static readonly int OwnerHash = "MPL_SC_Owner".GetStableHashCode();
        internal static readonly int UntilHash = "MPL_SC_Until".GetStableHashCode();
        internal static readonly int BornHash = "MPL_SC_Born".GetStableHashCode();
        internal static readonly int CapHash = "MPL_SC_Cap".GetStableHashCode();

        /// <summary>
        /// Seconds between tends. Tend adds this fixed amount to Missing however long the frame
        /// was, so Lost counts tends rather than real time.
        /// </summary>
        private const float ScanEvery = 0.5f;
        private const float Leash = 30f;
        /// <summary>
        /// Seconds of caster absence before a fade. Missing grows by 0.5 per tend and must exceed
        /// 10, so the 21st tend in a row without a living caster fades the ally.
        /// </summary>
        private const float Lost = 10f;

        /// <summary>
        /// Keyed by the Character's Unity instance id, which only means something on this machine.
        /// Entries stay after Fade until Step drops them.
        /// </summary>
        private static readonly Dictionary<int, Ally> Known = new Dictionary<int, Ally>();
        /// <summary>
        /// Scratch lists reused on each call. Gone exists because keys cannot be removed from Known
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<int> Gone = new List<int>();
        private static readonly List<Ally> Mine = new List<Ally>();
        private static float _scan;

        /// <summary>How many living conjured things a caster has out, from the records alone.</summary>
        internal static int Count(long owner)
        {
            // Reads only what Known already holds. Callers who need allies made elsewhere counted
            // must Scan first.
            int n = 0;
            foreach (Ally a in Known.Values)
            {
                if (a.Who != null && !a.Who.IsDead() && a.Owner == owner)
                    n++;
            }
            return n;
        }

        /// <summary>
        /// The network's time when there is one, so expiry times agree across the world;
        /// the local time otherwise.
        /// </summary>
        internal static double Now()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }

        /// <summary>
        /// Summon one ally, fading the caster's oldest ones first if there are too many.
        /// Everything is written onto the object's own record before it is awake enough to
        /// be told anything else, so a second machine that sees it first already knows whose
        /// it is, what it was made from and when it goes.
        /// </summary>
        internal static Character Call(Player player, SpellInfo spell, float seconds, int most)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(spell.form) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Spellcraft needs the game's " + spell.form + " for " + spell.id + " and it is not in this world.");
                return null;
            }
            Vector3 spot = Blows.AimPoint(player, Mathf.Max(2f, spell.range));
            // An aim point under 1.5 away would drop the ally onto the caster, so it goes 2.5
            // ahead on the floor instead.
            if (Vector3.Distance(spot, player.transform.position) < 1.5f)
                spot = Blows.Floor(player.transform.position + player.transform.forward * 2.5f);

            long owner = player.GetPlayerID();
            // Scan first so allies raised on another machine, or before a reload, count toward the
            // limit.
            Scan();
            Mine.Clear();
            foreach (Ally a in Known.Values)
            {
                // Only valid views go in, since the sort reads each one's record.
                if (a.Who != null && a.Owner == owner && a.View != null && a.View.IsValid())
                    Mine.Add(a);
            }
            // Oldest birth time first, so the loop below fades the earliest ones.
            Mine.Sort(delegate(Ally a, Ally b)
            {
                return a.View.GetZDO().GetFloat(BornHash, 0f).CompareTo(b.View.GetZDO().GetFloat(BornHash, 0f));
            });
            // Leaves room for the new one: with most 3 and 3 out, one is faded. A most of 0 or
            // less acts as 1, which fades all of them.
            while (Mine.Count >= Mathf.Max(1, most))
            {
                Fade(Mine[0]);
                Mine.RemoveAt(0);
            }
            Mine.Clear();

            // Raised 0.2 so it does not start inside the ground, and turned to face the caster.
            GameObject made = Object.Instantiate(prefab, spot + Vector3.up * 0.2f,
                Quaternion.LookRotation(Flat(player.transform.position - spot)));
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            Character who = made != null ? made.GetComponent<Character>() : null;
            if (view == null || who == null || !view.IsValid())
            {
                // A prefab without a network view or a character cannot be tracked, so the copy is
                // removed at once.
                if (made != null) Object.Destroy(made);
                return null;
            }

            ZDO z = view.GetZDO();
            z.Set(SpellHash, spell.id);
            z.Set(OwnerHash, owner);
            // Expiry and birth use network time, so the check in Tend agrees whichever machine
            // owns the record.
            z.Set(UntilHash, (float)(Now() + seconds));
            z.Set(BornHash, (float)Now());
            z.Set(CapHash, SpellRules.SummonCap(Spellcraft.Bosses));
            z.Set(ZDOVars.s_follow, player.GetPlayerName());

            who.SetTamed(true);
            Strip(who);
            MonsterAI ai = who.GetComponent<MonsterAI>();
            if (ai != null)
                ai.SetFollowTarget(player.gameObject);
            // Same key that Scan uses, so Scan will not add it twice.
            Known[who.GetInstanceID()] = new Ally { Who = who, View = view, Spell = spell.id, Owner = owner };
            SpellGlow.Ring(spot, 1.5f, SpellCasts.ToneOf(spell));
            return who;
        }

        private static Vector3 Flat(Vector3 way)
        {
            way.y = 0f;
            // With the spot almost straight under or over the caster the flat direction is near
            // zero, and forward stands in for it.
            return way.sqrMagnitude > 0.01f ? way.normalized : Vector3.forward;
        }

        /// <summary>Send a caster's allies away, in a flash, back where they came from.</summary>
        internal static int Banish(Player player)
        {
            Scan();
            long owner = player.GetPlayerID();
            int n = 0;
            // Fade only clears Who and leaves the dictionary unchanged, so fading inside this loop
            // is allowed.
            foreach (Ally a in Known.Values)
            {
                if (a.Who == null || a.Owner != owner)
                    continue;
                Fade(a);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Whether something is trying to lay hands on a thing that is not its to take:
        /// a ghost is spirit and carries nothing real in it, and a conjured thing only
        /// yields to the caster that called it.
        /// </summary>
        internal static bool Spirit(Character who, long me)
        {
            if (who == null || who.IsPlayer())
                return false;
            string form = Utils.GetPrefabName(who.gameObject);
            // Ghosts and wraiths count whoever holds them. A summon counts only against someone
            // other than its caster. Players never count.
            if (form == "Ghost" || form == "Wraith")
                return true;
            ZNetView view = who.GetComponent<ZNetView>();
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            return z != null && z.GetString(SpellHash, "").Length > 0 && z.GetLong(OwnerHash, 0L) != me;
        }

        /// <summary>Whether a character is a summoned ally.</summary>
        internal static bool IsSummon(Character who)
        {
            if (who == null || who.IsPlayer())
                return false;
            // Known answers for allies already seen; the record check covers ones not yet scanned.
            if (Known.ContainsKey(who.GetInstanceID()))
                return true;
            ZNetView view = who.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetString(SpellHash, "").Length > 0;
        }

        internal static void Step(float dt)
        {
            _scan -= dt;
            if (_scan > 0f)
                return;
            // Reset rather than added to, so a long frame gives one tend, not a burst.
            _scan = ScanEvery;
            // With no network or scene, as on the main menu, there is nothing to tend.
            if (ZNet.instance == null || ZNetScene.instance == null)
                return;
            Scan();

            Gone.Clear();
            foreach (KeyValuePair<int, Ally> kv in Known)
            {
                Ally ally = kv.Value;
                // Destroyed objects and faded ones (Who cleared) are dropped here.
                if (ally.Who == null || ally.View == null || !ally.View.IsValid())
                {
                    Gone.Add(kv.Key);
                    continue;
                }
                // One failing ally does not stop the rest being tended.
                try { Tend(ally); }
                catch (System.Exception e) { Plugin.Log.LogWarning("A Spellcraft summon could not be looked after: " + e.Message); }
            }
            foreach (int id in Gone)
                Known.Remove(id);
        }

        private static void Scan()
        {
            foreach (Character who in Character.GetAllCharacters())
            {
                if (who == null || who.IsPlayer() || Known.ContainsKey(who.GetInstanceID()))
                    continue;
                ZNetView view = who.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                    continue;
                ZDO z = view.GetZDO();
                string spell = z.GetString(SpellHash, "");
                if (spell.Length == 0)
                    continue;
                // A missing owner reads as 0.
                Known[who.GetInstanceID()] = new Ally { Who = who, View = view, Spell = spell, Owner = z.GetLong(OwnerHash, 0L) };
            }
        }

        private static void Tend(Ally ally)
        {
            Character who = ally.Who;
            ZDO z = ally.View.GetZDO();
            Player owner = Find(ally.Owner);

            // Runs once per object on every machine that loads it, owner or not, since the
            // stripped components and the tint are local to each machine.
            if (!ally.Dressed)
            {
                ally.Dressed = true;
                Strip(who);
                SpellInfo spell = SpellBook.Spell(ally.Spell);
                who.m_name = spell != null ? SpellText.Name(spell.id) : who.m_name;
                if (!Lodge.Headless && spell != null)
                    Spectral(who.gameObject, SpellCasts.ToneOf(spell));
            }

            // Only the record's owner decides expiry, following and leashing, so machines do not
            // fight over the ally.
            if (!ally.View.IsOwner())
                return;
            if (Now() > z.GetFloat(UntilHash, 0f) || !Spellcraft.On)
            {
                Fade(ally);
                return;
            }
            // Reset to zero whenever the caster is found alive.
            ally.Missing = owner == null || owner.IsDead() ? ally.Missing + ScanEvery : 0f;
            if (ally.Missing > Lost)
            {
                Fade(ally);
                return;
            }
            // With no caster there is nothing to follow. A dead caster is still followed and
            // leashed while the count runs.
            if (owner == null)
                return;
            MonsterAI ai = who.GetComponent<MonsterAI>();
            if (ai != null && ai.GetFollowTarget() != owner.gameObject)
                ai.SetFollowTarget(owner.gameObject);
            if (Vector3.Distance(owner.transform.position, who.transform.position) > Leash)
            {
                // Snapped 2 behind the caster. The body's position and velocity are set too, so
                // physics does not carry it back.
                Vector3 near = owner.transform.position - owner.transform.forward * 2f;
                who.transform.position = near;
                Rigidbody body = who.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = near;
                    body.linearVelocity = Vector3.zero;
                }
            }
        }

        private static Player Find(long owner)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == owner)
                    return p;
            }
            return null;
        }

        /// <summary>What a living thing drops is not conjured out of thin spirit.</summary>
        private static void Strip(Character who)
        {
            CharacterDrop drop = who.GetComponent<CharacterDrop>();
            if (drop != null)
                Object.Destroy(drop);
            Procreation breed = who.GetComponent<Procreation>();
            if (breed != null)
                Object.Destroy(breed);
            Growup grow = who.GetComponent<Growup>();
            if (grow != null)
                Object.Destroy(grow);
            Tameable tame = who.GetComponent<Tameable>();
            // Tameable is kept so the ally stays tame, but it no longer takes commands.
            if (tame != null)
                tame.m_commandable = false;
        }

        private static void Fade(Ally ally)
        {
            // Calling this again on a faded or destroyed ally does nothing.
            if (ally.Who == null || ally.View == null || !ally.View.IsValid())
                return;
            SpellInfo spell = SpellBook.Spell(ally.Spell);
            SpellGlow.Ring(ally.Who.transform.position, 1.2f, spell != null ? SpellCasts.ToneOf(spell) : Color.white);
            if (ally.View.IsOwner())
                ally.View.Destroy();
            else
            {
                // When another machine holds the record, ownership is claimed first so the removal
                // goes out from here.
                ally.View.ClaimOwnership();
                ally.View.Destroy();
            }
            // Marks the entry spent: Count, Call and Banish skip it, and Step removes it.
            ally.Who = null;
        }

        /// <summary>
        /// Tinted copies of materials, kept and handed back instead of building fresh;
        /// the cache is never cleared while the game runs.
        /// </summary>
        private static readonly Dictionary<long, Material> Ghosts = new Dictionary<long, Material>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Tint a model towards the colour of what raised it: every renderer's materials,
        /// bar particles, trails and lines, are swapped for cooled, faintly glowing copies.
        /// </summary>
        internal static void Spectral(GameObject root, Color tone)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particles, trails and lines keep their own look.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                    continue;
                // The array is a copy, so it is assigned back only when something changed.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material ghost = Ghost(mats[i], tone);
                    if (ghost != null)
                    {
                        mats[i] = ghost;
                        changed = true;
                    }
                }
                if (changed)
                    r.sharedMaterials = mats;
            }
        }

        /// <summary>One cached copy of a thing's own material, cooled a little towards the hue.</summary>
        private static Material Ghost(Material source, Color tone)
        {
            if (source == null)
                return null;
            // One cache entry per material per colour, so one hue cannot stamp over another.
            long key = ((long)source.GetInstanceID() << 24) ^ ((long)Mathf.RoundToInt(tone.r * 255f) << 16)
                ^ ((long)Mathf.RoundToInt(tone.g * 255f) << 8) ^ Mathf.RoundToInt(tone.b * 255f);
            Material old;
            // A cached copy whose material has been destroyed is rebuilt. Alpha is not part of the
            // key, so tones that differ only in alpha share one copy.
            if (Ghosts.TryGetValue(key, out old) && old != null)
                return old;
            Material ghost = new Material(source);
            ghost.name = source.name + " (spell)";
            // Not saved with any scene.
            ghost.hideFlags = HideFlags.DontSave;
            // Example: tone (0, 0, 1) gives cool (0.45, 0.45, 1). The base colour then moves 35%
            // of the way toward it and keeps its own alpha.
            Color cool = Color.Lerp(Color.white, tone, 0.55f);
            if (ghost.HasProperty(ColorId))
            {
                Color c = ghost.GetColor(ColorId);
                Color shifted = Color.Lerp(c, cool, 0.35f);
                shifted.a = c.a;
                ghost.SetColor(ColorId, shifted);
            }
            if (ghost.HasProperty(EmissionId))
            {
                ghost.EnableKeyword("_EMISSION");
                // With cool (0.45, 0.45, 1) the glow is (0.054, 0.054, 0.12).
                ghost.SetColor(EmissionId, cool * 0.12f);
            }
            Ghosts[key] = ghost;
            return ghost;
        }

        internal static void Forget()
        {
            Known.Clear();
            Gone.Clear();
            Mine.Clear();
            // Zero so the first Step after a reset tends at once.
            _scan = 0f;
        }

        /// <summary>
        /// A summoned ally's blows never land on players, other summons or tamed things,
        /// and against anything else a single hit is capped by the cap stamped on it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage"), HarmonyPrefix]
        private static void Held(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null)
                return;
            try
            {
                Character by = hit.GetAttacker();
                // Only hits from non-player attackers whose record carries a spell are touched.
                if (by == null || by.IsPlayer())
                    return;
                ZNetView view = by.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || view.GetZDO().GetString(SpellHash, "").Length == 0)
                    return;
                if (__instance.IsPlayer() || IsSummon(__instance) || __instance.IsTamed())
                {
                    // A modifier of 0 scales every damage type to nothing.
                    hit.ApplyModifier(0f);
                    return;
                }
                // 45 when no cap is stamped.
                float cap = view.GetZDO().GetFloat(CapHash, 45f);
                float total = hit.GetTotalDamage();
                // Example: cap 45 and total 90 give a modifier of 0.5, so the hit becomes 45.
                // Requiring a total above 0 keeps the division defined.
                if (total > cap && total > 0f)
                    hit.ApplyModifier(cap / total);
            }
            catch (System.Exception) { }
        }

        private sealed class Ally
        {
            internal Character Who;
            internal ZNetView View;
            internal long Owner;
            internal bool Dressed;
            internal float Missing;
            internal string Spell = "";
        }
    }
}
