using UnityEngine;

// Every cast wears its own mark, visible to those NEAR the caster, degraded by
// the display level so a low setting never floods the scene. By layer count:
//
//   2  a low ring
//   3  + a rising glow
//   4  + a column of light
//   5  + a broad flourish of the shape's family
//
// A master badge, a charged tell and a mastered mark ride on top, all within
// the display level's cap.
namespace MidgardPlus.Lodge
{
    internal static class CastFx
    {
        // A shape's STAGE rides inside the marks int: cast (0), impact (1) and
        // the landed shape (2).
        // Layout: bits 0-2 tier, 3-5 mastery, 6 master badge, 7-9 stage,
        //         10 strong (a charged cast).
        internal const int StageCast = 0;
        internal const int StageImpact = 1;
        internal const int StageShape = 2;
        private const int MasteredFrom = 3;

        // "gather": a shape-less chant in the looks channel.
        internal const string GatherLook = "gather";

        private static readonly Color Gold = new Color(0.96f, 0.78f, 0.3f, 1f);

        internal static int Marks(int tier, int mastery, bool master, int stage)
        {
            return Marks(tier, mastery, master, stage, false);
        }

        internal static int Marks(int tier, int mastery, bool master, int stage, bool strong)
        {
            // Tier and mastery are clamped to 0-7 and stage is masked to 3 bits, so no field can
            // spill into the next one. For example, tier 3, mastery 2, master, impact stage and
            // strong gives 3|16|64|128|1024 = 1235.
            return Mathf.Clamp(tier, 0, 7) | (Mathf.Clamp(mastery, 0, 7) << 3) |
                (master ? 1 << 6 : 0) | ((stage & 7) << 7) | (strong ? 1 << 10 : 0);
        }

        private static int MarkTier(int marks)
        {
            // The tier is kept between 1 and Tiers.Count, so a received 0 or a tier out of range
            // still looks up a real entry. The Max(1, ...) keeps that range valid even when Count
            // is 0.
            return Mathf.Clamp(marks & 7, 1, Mathf.Max(1, Tiers.Count));
        }

        // The caster's own cast mark, played here and sent to those nearby. A cast
        // that cost at least Growth.Aura.chargeFrom is marked as charged.
        internal static void Cast(Player player, Live live)
        {
            if (player == null || live == null || live.Sworn == null)
            {
                return;
            }

            bool strong = live.Cost >= Growth.Aura.chargeFrom;
            int marks = Marks(live.Tier, live.Built.Mastery, live.Master, StageCast, strong);
            Vector3 feet = player.transform.position;
            Vector3 forward = player.transform.forward;
            Play(player, (int)live.Own, live.Sworn.family, feet, forward, marks);
            LodgeNet.SendLook(live.Sworn.id, live.Def.element, feet, forward, marks);
            Aura.Flare(); // the lodge answers a cast with a brief brightening of the weave
        }

        // The impact beat: an affinity hit mark in an element tone.
        // Fires once per strike, at the cast visual's tier.
        internal static void Impact(Player player, Live live, Vector3 at)
        {
            if (player == null || live == null || live.Impacted || live.Sworn == null)
            {
                return;
            }

            // The flag is set before anything is drawn or sent, so a second hit from the same
            // strike draws nothing.
            live.Impacted = true;
            int marks = Marks(live.Tier, live.Built.Mastery, live.Master, StageImpact);
            Burst((int)live.Own, at, marks);
            PowerFx.Hit(live.Def != null ? live.Def.element : "megin", at,
                MeginFx.Tone(live.Own), live.Size);
            LodgeNet.SendLook(live.Sworn.id, live.Def.element, at, player.transform.forward, marks);
        }

        // A locked combo's own assembly beat: a pale expanding ring in the
        // affinity tone, close around the caster.
        internal static void Combo(Player player, ComboInfo combo)
        {
            if (player == null || combo == null)
            {
                return;
            }
            Vector3 at = player.GetCenterPoint();
            Color tone = MeginFx.Tone(Lodge.AffinityOf(player));
            MeginFx.Show("combo", at, player.transform.rotation, 1f, 2f, 2, new FxStyle
            {
                Tone = tone, Particles = 30
            });
            MeginFx.Sound("sound_combo", at);
            LodgeNet.SendLook("fx.combo", "megin", at,
                player.transform.forward, Marks(Tiers.Of(LodgeNet.Level(player)), 0, false, StageCast));
        }

        // The look of a received mark, drawn for the caster it names.
        internal static void Seen(ZDOID caster, string shape, string element, Vector3 at,
            Vector3 dir, int marks)
        {
            // Join the caster by their ZDOID.
            Player player = null;
            // The caster has to be a loaded player. Marks from anyone who is not nearby are
            // dropped, because there is no aura to check them against.
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other != null && other.GetZDOID() == caster)
                {
                    player = other;
                    break;
                }
            }
            if (player == null)
            {
                return;
            }
            // The tier in the mark is clamped to what the caster's own published,
            // validated aura allows (Aura.Read).
            if (!Aura.Read(player, out var affinity, out var packed))
            {
                return;
            }
            // Only the tier bits are replaced. A remote mark can never show above the tier the
            // caster publishes, and the mastery, master, stage and strong bits pass through
            // unchanged.
            marks = (marks & ~7) | Mathf.Min(MarkTier(marks), Tiers.PackedTier(packed));

            Color tone = MeginFx.Tone(affinity);
            if (shape.StartsWith("fx.", System.StringComparison.Ordinal))
            {
                // a named looks-channel effect; unknown ones are dropped.
                switch (shape.Substring("fx.".Length))
                {
                    case "sense":
                        MeginFx.Show("sense", at, Quaternion.identity, 1.6f, 3f, 1,
                            new FxStyle { Tone = tone, Particles = 48 });
                        break;
                    case "combo":
                        // the pale assembly ring, the looks-channel mirror of Combo()
                        MeginFx.Show("combo", at, Quaternion.identity, 1f, 2f, 0,
                            new FxStyle { Tone = tone, Particles = 30 });
                        break;
                    case "hendr":
                        Ultimate.Seen(player, at, dir, tone);
                        break;
                    case "stake":
                        // the sacred-ground anchor burst
                        MadeLooks.Stake(at, tone, LookRules.StakeTime(dir.magnitude));
                        break;
                    case GatherLook:
                        // the gather chant, at the caster's hand and the aim point
                        PowerFx.Gather(player, tone, Mathf.Clamp(dir.magnitude, 0.5f, 3f));
                        Looks.Show("chant", element, at, dir, 1f);
                        break;
                    // Names that are not known are ignored on purpose, so a peer sending a new
                    // effect name draws nothing instead of failing.
                    default:
                        break;
                }
                return;
            }
            ShapeInfo info = Catalog.Shape(shape);
            if (info == null)
            {
                return;
            }

            // three stages under one look id: the cast mark, the impact burst and
            // the landed shape.
            int stage = (marks >> 7) & 7;
            if (stage == StageImpact) // impact: an affinity burst in the element tone
            {
                Burst(affinity, at, marks);
                PowerFx.Hit(element, at, tone, 1f);
                return;
            }
            if (stage == StageShape) // the shape lands where it was thrown
            {
                Looks.Show(info.id, element, at, dir, 1f);
                PowerFx.Shape(player, info.id, element, at, dir, tone, 1f);
                return;
            }
            Play(player, affinity, info.family, at, dir, marks);
            if (info.kind == "shot" || info.kind == "sky")
            {
                MidgardPlus.Api.MidgardApi.Run(PowerFx.Seek(player, element, tone));
            }
            if (info.id == "blades")
            {
                // the blades orbit the caster
                MadeLooks.Orbit(player.transform, tone, info.time, Mathf.Clamp(info.count, 1, 6),
                    Mathf.Max(1f, info.radius * 0.6f));
            }
        }

        // Staged beats from the channels: the cast mark without a caster body,
        // and the impact burst.
        internal static void Staged(int affinity, string family, Vector3 feet, Vector3 way, int marks)
        {
            // Passing no caster places the center one unit above the feet and leaves nothing to
            // follow, and it also skips the gather at the hand.
            Play(null, affinity, family, feet, way, marks);
        }

        internal static void StagedImpact(int affinity, Vector3 at, int marks)
        {
            Burst(affinity, at, marks);
        }

        // an affinity hit burst, shown only from three cast layers up
        private static void Burst(int affinity, Vector3 at, int marks)
        {
            int tier = MarkTier(marks);
            int level = MeginFx.Level;
            TierInfo ti = Tiers.Info(tier);
            if (ti == null || Tiers.CastLayers(tier, level) < 3)
            {
                return;
            }
            MeginFx.Show("impact", at, Quaternion.identity, ti.size, 2f, 0, new FxStyle
            {
                Tone = MeginFx.Tone(affinity), Speed = ti.calm, Dense = ti.dense, Particles = 40,
                Lights = Mathf.Min(1, Tiers.Lights(tier, level))
            });
        }

        // `feet` = the ground spot this mark belongs to; `way` = the cast direction.
        // `affinity` = the affinity tone.
        private static void Play(Player caster, int affinity, string family,
            Vector3 feet, Vector3 way, int marks)
        {
            int tier = MarkTier(marks);
            int mastery = (marks >> 3) & 7;
            bool master = ((marks >> 6) & 1) != 0;
            bool strong = ((marks >> 10) & 1) != 0;
            int level = MeginFx.Level;
            TierInfo info = Tiers.Info(tier);
            if (info == null || !Growth.Ready)
            {
                return;
            }

            int layers = Tiers.CastLayers(tier, level);
            // The cap is 2, 4 or 7 effects at display levels 0, 1 and higher. The order of the
            // checks below sets which effects win: the flourish is placed before the column, so it
            // takes the slot first when the cap is reached.
            int cap = level == MeginFx.LevelLight ? 2 : level == MeginFx.LevelTame ? 4 : 7;
            int lights = Tiers.Lights(tier, level);
            // Mastery counts as deep only once it reaches the last mastery step. A zero mastery is
            // never deep, even when the step list is empty.
            bool deep = mastery > 0 && mastery >= Growth.MasterySteps.Count;
            float speed = info.calm * (deep ? 0.85f : 1f);
            float dense = info.dense * (deep ? 1.2f : 1f);
            Color tone = MeginFx.Tone(affinity);

            Vector3 center = caster != null ? caster.GetCenterPoint() : feet + Vector3.up;
            Vector3 forward = new Vector3(way.x, 0f, way.z);
            // A direction that is almost vertical or zero falls back to world forward, so
            // LookRotation never gets a zero vector.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            Quaternion rotation = Quaternion.LookRotation(forward);
            Transform follow = caster != null ? caster.transform : null;

            if (caster != null)
            {
                PowerFx.Gather(caster, tone, 0.7f);
            }

            int shown = 0;
            if (layers >= 2 && shown < cap)
            {
                MeginFx.Show("ring", feet, rotation, 0.7f + 0.12f * tier, 2.5f, 1,
                    new FxStyle { Tone = tone, Speed = speed, Dense = dense, Particles = 40 });
                shown++;
            }

            if (layers >= 3 && shown < cap)
            {
                MeginFx.Show("glow", center + forward * 0.5f, rotation, info.size, 1.2f, 2,
                    new FxStyle
                    {
                        Tone = tone, Speed = speed, Dense = dense, Particles = 30,
                        Lights = Mathf.Min(1, lights), Follow = follow
                    });
                shown++;
            }

            if (layers >= 5 && shown < cap)
            {
                MeginFx.Show("flourish_" + family, feet + forward * 2.5f, rotation,
                    info.size, 3f, 0,
                    new FxStyle { Tone = tone, Speed = speed, Dense = dense, Particles = 48, Lights = lights > 1 ? 1 : 0 });
                shown++;
            }

            if (layers >= 4 && shown < cap)
            {
                MeginFx.Show("column", feet, rotation, info.size, 2.5f, 1, new FxStyle
                {
                    Tone = tone, Speed = speed, Dense = dense, Particles = 36, Follow = follow
                });
                shown++;
            }

            if (master && shown < cap)
            {
                MeginFx.Show("master", feet, rotation, 1f, 3f, 1, new FxStyle
                {
                    Tone = Gold, Speed = 0.8f, Particles = 40
                });
                shown++;
            }

            // charged casts gather in the affinity tone at the caster's center
            if (strong && layers >= 2 && shown < cap)
            {
                MeginFx.Show("charge_" + tier, center, rotation, 1f, 1.2f, 2, new FxStyle
                {
                    Tone = tone, Particles = 30, Follow = follow
                });
                shown++;
            }

            if (mastery >= MasteredFrom && shown < cap)
            {
                MeginFx.Show("mastered", center + Vector3.up * 0.6f, rotation, 0.8f, 1.2f, 2, new FxStyle
                {
                    Tone = Gold, Particles = 20, Follow = follow
                });
            }

            if (info.sounds >= 1)
            {
                MeginFx.Sound(strong ? "sound_charge" : "sound_1", feet);
            }
            // The second sound plays only above the lowest display level, so the sound also drops
            // at the low setting.
            if (info.sounds >= 2 && level > MeginFx.LevelLight)
            {
                MeginFx.Sound("sound_2", feet);
            }
        }
    }
}
