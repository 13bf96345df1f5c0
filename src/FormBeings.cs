using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // The creatures the forms make: spawned tamed on the server, stamped with who made them
    // and until when, then tended every half second -- dressed, kept to one per owner and
    // family, made to follow or hold still, set to draw enemies, and faded when due.
    internal static class FormBeings
    {
        /// <summary>
        /// Stable hashes give the same keys on every instance, so each can read the others' stamps.
        /// </summary>
        internal static readonly int FormHash = StringExtensionMethods.GetStableHashCode("MPL_FA_Form");
        internal static readonly int OwnerHash = StringExtensionMethods.GetStableHashCode("MPL_FA_Owner");
        internal static readonly int NameHash = StringExtensionMethods.GetStableHashCode("MPL_FA_Name");
        internal static readonly int UntilHash = StringExtensionMethods.GetStableHashCode("MPL_FA_Until");
        internal static readonly int BornHash = StringExtensionMethods.GetStableHashCode("MPL_FA_Born");
        internal static readonly int ShareHash = StringExtensionMethods.GetStableHashCode("MPL_FA_Share");
        internal static readonly int AffHash = StringExtensionMethods.GetStableHashCode("MPL_FA_Aff");

        private const float ScanEvery = 0.5f;

        // How long a creature waits for a missing or dead owner before it fades.
        private const float MissingGrace = 10f;

        /// <summary>
        /// Keyed by local instance id, so this list covers only this process's objects.
        /// </summary>
        private static readonly Dictionary<int, Being> Known = new Dictionary<int, Being>();
        private static readonly List<int> Gone = new List<int>();
        /// <summary>
        /// Rebuilt on every scan by Tend, one entry per owner and family.
        /// </summary>
        private static readonly Dictionary<string, Being> Newest = new Dictionary<string, Being>(StringComparer.Ordinal);
        private static readonly List<Character> Near = new List<Character>();

        private static AccessTools.FieldRef<MonsterAI, Character> _target;
        private static bool _targetTried;
        private static float _scan;

        internal static int Count { get { return Known.Count; } }

        // Server side: makes the shape's creature and stamps it as ours.
        internal static void Spawn(string shape, long owner, string name, Vector3 at, float yaw,
            float life, float share, float strength, int affinity)
        {
            // The prefab may be missing from this world, and then nothing spawns.
            GameObject source = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(FormRules.BeastPrefab(shape)) : null;
            if (source == null)
            {
                Plugin.Log.LogWarning("The Megin form " + shape + " needs the game's "
                    + FormRules.BeastPrefab(shape) + " and it is not in this world, so nothing came.");
                return;
            }

            GameObject made = UnityEngine.Object.Instantiate(source, at, Quaternion.Euler(0f, yaw, 0f));
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            Character character = made != null ? made.GetComponent<Character>() : null;
            // A creature without a valid network view or Character is destroyed and never stamped.
            if (view == null || character == null || !view.IsValid())
            {
                if (made != null) UnityEngine.Object.Destroy(made);
                return;
            }

            ZDO z = view.GetZDO();
            z.Set(FormHash, shape);
            z.Set(OwnerHash, owner);
            z.Set(NameHash, name ?? "");
            // The end time is absolute, in the same ticks as Forms.Now, so every instance reads
            // the same deadline.
            z.Set(UntilHash, Forms.After(life));
            // When it was made, so the newest of an owner's creatures can be told apart.
            z.Set(BornHash, Forms.Now());
            // The share of a hit it takes, read by ShareOf.
            z.Set(ShareHash, share);
            z.Set(AffHash, affinity);
            // Only following shapes get the owner's name as the follow value.
            z.Set(ZDOVars.s_follow, FormRules.Follows(shape) ? (name ?? "") : "");

            // Tamed from the start, and without drops, breeding or growing up.
            character.SetTamed(true);
            Strip(character);
            Plugin.Log.LogInfo("A Megin form came for " + name + ": " + shape + " for "
                + Mathf.RoundToInt(life) + " seconds.");
        }

        // Once a half second: find ours by their stamp and tend each one.
        internal static void Step(float dt)
        {
            // Runs at most once every half second. The first call after Forget runs at once.
            _scan -= dt;
            if (_scan > 0f) return;
            _scan = ScanEvery;
            if (ZNet.instance == null || ZNetScene.instance == null) return;

            foreach (Character c in Character.GetAllCharacters())
            {
                // Untracked characters are read on every scan. Only those with a form stamp are
                // added.
                if (c == null || c.IsPlayer()) continue;
                int key = c.GetInstanceID();
                Being known;
                if (!Known.TryGetValue(key, out known))
                {
                    ZNetView view = c.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    string form = view.GetZDO().GetString(FormHash, "");
                    if (form.Length == 0) continue;
                    known = new Being
                    {
                        Form = form,
                        Who = c,
                        View = view,
                        Owner = view.GetZDO().GetLong(OwnerHash, 0L),
                    };
                    Known[key] = known;
                }
            }

            Newest.Clear();
            Gone.Clear();

            foreach (KeyValuePair<int, Being> entry in Known)
            {
                Being being = entry.Value;
                // Dead entries are collected and removed after the loop, since Known cannot change
                // while it is enumerated.
                if (being.Who == null || being.View == null || !being.View.IsValid())
                {
                    Gone.Add(entry.Key);
                    continue;
                }
                // A failure on one creature is logged and the rest are still tended.
                try { Tend(being); }
                catch (Exception e) { Forms.Warn("beings", e); }
            }

            foreach (int key in Gone) Known.Remove(key);
        }

        private static void Tend(Being being)
        {
            Character who = being.Who;
            ZDO z = being.View.GetZDO();
            Player caster = Forms.FindPlayer(being.Owner);

            // Dressed once on every client, not just the owner's.
            if (!being.Dressed)
            {
                being.Dressed = true;
                // Removing components is local to this instance, so each client strips its own
                // copy.
                Strip(who);

                Color tone = MeginFx.Tone(z.GetInt(AffHash, 0));
                string ownerName = z.GetString(NameHash, "");
                who.m_name = TextApi.T(being.Form.StartsWith("fetch", StringComparison.Ordinal)
                    ? "lodge_fa_fetch_of" : "lodge_fa_fylgja_of", ownerName);
                if (!Lodge.Headless)
                {
                    // The looks are only made where something is drawn.
                    FormLooks.Spectral(who.gameObject, tone);
                    // Glows for the time left, at least one second.
                    FormLooks.Glow(who.transform, tone,
                        Mathf.Max(1f, Seconds(z.GetLong(UntilHash, 0L))));
                }
            }

            // Materials arrive when the object does, so this is tried up to three times
            // rather than once.
            if (!Lodge.Headless && being.Form.StartsWith("fetch", StringComparison.Ordinal)
                && being.Baked < 3 && caster != null)
                being.Baked = FormLooks.Bake(who.gameObject, caster,
                    MeginFx.Tone(z.GetInt(AffHash, 0))) ? 3 : being.Baked + 1;

            // The instance that owns the network object runs the lifetime and the AI.
            if (!being.View.IsOwner())
            {
                Taunt(being, caster);
                return;
            }

            // One per owner and family: the newest stays, the other fades.
            string loyalty = being.Owner.ToString(CultureInfo.InvariantCulture)
                + "|" + FormRules.FamilyOf(being.Form);
            long born = z.GetLong(BornHash, 0L);
            Being incumbent;
            // The incumbent's Who is null after a fade, so the next creature scanned takes its
            // slot.
            if (Newest.TryGetValue(loyalty, out incumbent) && incumbent.Who != null)
            {
                long seen = incumbent.View.GetZDO().GetLong(BornHash, 0L);
                if (FormRules.Newest(born, seen))
                {
                    Newest[loyalty] = being;
                    Fade(incumbent);
                }
                else
                {
                    Fade(being);
                    return;
                }
            }
            else
            {
                Newest[loyalty] = being;
            }

            if (FormRules.Expired(Forms.Now(), z.GetLong(UntilHash, 0L)))
            {
                Fade(being);
                return;
            }

            // A creature whose owner is gone or dead fades after a grace. A headless server
            // has no players of its own, so the test is not made there.
            if (!Lodge.Headless)
            {
                // Grows by 0.5 on each scan while the owner is absent or dead, and resets when the
                // owner returns. It fades after about 21 scans.
                being.Missing = (caster == null || caster.IsDead())
                    ? being.Missing + ScanEvery : 0f;
                if (being.Missing > MissingGrace)
                {
                    Fade(being);
                    return;
                }
            }

            MonsterAI ai = who.GetComponent<MonsterAI>();
            if (ai != null)
            {
                if (FormRules.Follows(being.Form))
                {
                    // Compared first, so the follow target is set only when it differs.
                    if (caster != null && ai.GetFollowTarget() !=
                        caster.gameObject)
                        ai.SetFollowTarget(caster.gameObject);
                }
                else
                {
                    // One that does not follow is kept from seeing or hearing anything.
                    ai.m_viewRange = 0f;
                    ai.m_hearRange = 0f;
                    ai.SetFollowTarget(null);
                }
            }

            // A follower left far behind is brought to just behind its owner.
            if (caster != null && FormRules.Follows(being.Form)
                && Vector3.Distance(caster.transform.position, who.transform.position) > FormRules.BeastLeash)
            {
                Vector3 behind = caster.transform.position - caster.transform.forward * 2f;
                who.transform.position = behind;
                Rigidbody body = who.GetComponent<Rigidbody>();
                if (body != null) { body.position = behind; body.linearVelocity = Vector3.zero; }
            }

            Taunt(being, caster);
        }

        /// <summary>
        /// Ticks left until the deadline, as seconds. A past deadline gives 0.
        /// </summary>
        private static float Seconds(long until)
        {
            long left = until - Forms.Now();
            return left > 0 ? (float)TimeSpan.FromTicks(left).TotalSeconds : 0f;
        }

        // Monsters nearby that are after the caster are turned onto the creature instead.
        //
        // m_targetCreature has no public accessor, so it is reached once, by name.
        private static void Taunt(Being being, Player caster)
        {
            // Only guarding shapes and fetches draw enemies.
            if (caster == null || (!FormRules.Guards(being.Form)
                && !being.Form.StartsWith("fetch", StringComparison.Ordinal))) return;
            if (!_targetTried)
            {
                _targetTried = true;
                try { _target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); }
                catch (Exception e) { Forms.Warn("taunt", e); }
            }
            if (_target == null) return;

            // Guards search 10 metres around the caster. Others search 15 metres around
            // themselves.
            Vector3 from = FormRules.Guards(being.Form)
                ? caster.transform.position : being.Who.transform.position;
            float radius = FormRules.Guards(being.Form) ? FormRules.GuardRadius : FormRules.FetchTaunt;
            Near.Clear();
            Character.GetCharactersInRange(from, radius, Near);
            foreach (Character found in Near)
            {
                if (found == null || found.IsPlayer() || found.IsTamed() || found.IsBoss() ||
                    found == being.Who)
                {
                    continue;
                }
                MonsterAI ai = found.GetComponent<MonsterAI>();
                ZNetView view = found.GetComponent<ZNetView>();
                // Only monsters this instance owns have their target changed.
                if (ai == null || view == null || !view.IsValid() || !view.IsOwner()) continue;
                // Only monsters already after the caster are turned.
                if (ai.GetTargetCreature() != caster) continue;
                _target(ai) = being.Who;
            }
            Near.Clear();
        }

        // Removes the prefab's drop, breeding and growing components.
        private static void Strip(Character who)
        {
            CharacterDrop drop = who.GetComponent<CharacterDrop>();
            if (drop != null) UnityEngine.Object.Destroy(drop);
            Procreation breed = who.GetComponent<Procreation>();
            if (breed != null) UnityEngine.Object.Destroy(breed);
            Growup grow = who.GetComponent<Growup>();
            if (grow != null) UnityEngine.Object.Destroy(grow);
        }

        private static void Fade(Being being)
        {
            // Only the owner of the network object can fade it. Elsewhere this does nothing.
            if (being.Who == null || being.View == null || !being.View.IsValid()
                || !being.View.IsOwner()) return;
            Vector3 at = being.Who.transform.position;
            int affinity = being.View.GetZDO().GetInt(AffHash, 0);
            if (!Lodge.Headless)
            {
                // Every player nearby sees it go.
                FormLooks.Play("fade", at, Vector3.up, 1f, MeginFx.Tone(affinity));
                FormNet.SendLook("fade", at, Vector3.up, 1f, affinity);
            }
            being.View.Destroy();
            // A null Who marks the entry as gone, and the next scan drops it from Known.
            being.Who = null;
        }

        // Whether this owner has a creature of this family out now.
        internal static bool Has(long owner, string family)
        {
            // Sees only creatures this instance has already found by scanning.
            foreach (Being b in Known.Values)
                if (b.Who != null && b.Owner == owner && FormRules.FamilyOf(b.Form) == family)
                    return true;
            return false;
        }

        // The share a creature was made with, or below zero for anything that is not one of
        // ours, so that a zero share still reads as ours.
        internal static float ShareOf(Character who)
        {
            // Anything not yet in Known reads as not ours, including a creature spawned since the
            // last scan.
            if (who == null || who.IsPlayer()) return -1f;
            Being being;
            if (!Known.TryGetValue(who.GetInstanceID(), out being)
                || being.View == null || !being.View.IsValid()) return -1f;
            return being.View.GetZDO().GetFloat(ShareHash, 0f);
        }

        // Whether a character is one of the forms' creatures at all.
        internal static bool IsOurs(Character who)
        {
            return who != null && Known.ContainsKey(who.GetInstanceID());
        }

        /// <summary>
        /// Clears tracking only. The creatures themselves are left in the world.
        /// </summary>
        internal static void Forget()
        {
            Known.Clear();
            Newest.Clear();
            Gone.Clear();
            _scan = 0f;
        }

        private sealed class Being
        {
            internal Character Who;
            internal ZNetView View;
            internal long Owner;
            internal bool Dressed;
            internal int Baked;
            internal float Missing;
            internal string Form = "";
        }
    }
}
