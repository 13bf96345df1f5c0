using UnityEngine;

namespace MidgardPlus.Lodge
{
    // A drift of motes and a little lamp at the hand, brighter as the charge builds.
    internal sealed class HandGlow : MonoBehaviour
    {
        internal ParticleSystem Motes;
        internal Light Lamp;
        internal float Rate = 20f;
        internal float Power = 0.2f;
        internal float Charge;
        private float _flareUntil;
        private float _flare = 1f;

        // The hand glows harder for a moment, harder still when both hands cast.
        internal void Flare(bool dual)
        {
            _flare = dual ? 3f : 2.2f;
            _flareUntil = Time.time + 0.45f;
        }

        private void Update()
        {
            // Charge raises f from 1 to 2.2; a charge of 0.5 gives 1.6. A flare only lifts f, so a
            // single-hand flare of 2.2 adds nothing at full charge, while a dual flare of 3 still
            // does.
            float f = 1f + 1.2f * Mathf.Clamp01(Charge);
            if (Time.time < _flareUntil)
            {
                f = Mathf.Max(f, _flare);
            }
            if (Motes != null)
            {
                var emission = Motes.emission;
                // With a Rate of 20 this runs from 20 motes a second up to 60 during a dual flare.
                emission.rateOverTime = Rate * f;
            }
            if (Lamp != null)
            {
                // With a Power of 0.2 the target is 0.2 at f = 1 and 0.32 at f = 3, but the cap
                // holds it at 0.29. The lerp eases toward the target rather than jumping.
                Lamp.intensity = Mathf.Min(SpellGlow.MostLight, Mathf.Lerp(Lamp.intensity, Power * (0.7f + 0.3f * f), 10f * Time.deltaTime));
            }
        }
    }

    // A ring born at its centre and left growing over the ground, fading as it goes,
    // for its life and not longer.
    internal sealed class SpellRing : MonoBehaviour
    {
        internal LineRenderer Line;
        internal Color Tone;
        internal Vector3 Centre;
        internal float From = 0.5f;
        internal float To = 5f;
        internal float Life = 0.9f;
        private float _born;
        private void Start() { _born = Time.time; }
        private void Update()
        {
            // The floor on Life keeps a zero life from dividing by zero.
            float t = (Time.time - _born) / Mathf.Max(0.1f, Life);
            if (t >= 1f || Line == null)
            {
                Destroy(gameObject);
                return;
            }
            // swells at first and then slows
            SpellGlow.Circle(Line, Centre, Mathf.Lerp(From, To, Mathf.Sqrt(t)), false, SpellGlow.OverGrass);
            // Alpha falls from 0.5 to nothing as t reaches 1.
            Color fade = new Color(Tone.r, Tone.g, Tone.b, 0.5f * (1f - t));
            Line.startColor = fade;
            Line.endColor = fade;
        }
    }

    // The beam out of the hand bone, or, in front mode, a spot a little way out ahead
    // of the chest. It goes on a while after it stops, then is destroyed.
    internal sealed class SpellStream : MonoBehaviour
    {
        internal Player Who;
        internal Transform Bone;
        internal string Spell = "";
        internal float Rate = 40f;
        internal ParticleSystem Motes;
        internal LineRenderer Arc;
        internal LineRenderer Core;
        internal float Until;
        internal float Reach = 6f;
        internal float Life = 0.5f;
        internal bool Front;
        // Shared by all streams and filled anew for each arc.
        private static readonly Vector3[] Points = new Vector3[10];
        private float      _nextArc;
        private void LateUpdate()
        {
            // The object stays two seconds past Until, so motes already out can finish before it
            // goes.
            bool over = Time.time > Until + 2f;
            if (Who == null || (!Front && Bone == null) || over)
            {
                Destroy(gameObject);
                return;
            }
            bool on = Time.time < Until;

            // The pose is set before the stream reads the bone.
            SpellPose.ApplyFor(Who);

            bool self = Who == Player.m_localPlayer;

            // The local player's beam follows the gaze; anyone else's follows their facing.
            Vector3 dir = self ? Who.GetLookDir() : Who.transform.forward;

            // The arc and the core shine only while the stream is on.
            if (Arc != null)
            {
                Arc.enabled = on;
            }
            if (Core != null)
            {
                Core.enabled = on;
            }

            if (Front)
            {
                // A little way out in front of the chest, level with the ground.
                Vector3 level = new Vector3(dir.x, 0, dir.z);
                // Looking straight up or down leaves almost no level direction, so the body's
                // facing is used instead.
                level = level.sqrMagnitude > 1e-3f ? level.normalized : Who.transform.forward;
                transform.SetPositionAndRotation(Who.GetCenterPoint() + level * 0.75f, Quaternion.LookRotation(level));
            }
            else
            {
                Vector3 eyes = self ? Who.GetEyePoint() : Who.GetCenterPoint();
                // Aimed at a point the reach away along the gaze, at least a metre and a half.
                Vector3 end = eyes + dir * Mathf.Max(1.5f, Reach);
                Vector3 dv = end - Bone.position;
                float run = dv.magnitude;
                // When the bone sits on the end point, the gaze direction is kept rather than
                // dividing by nearly nothing.
                dir = run > 1e-2f ? dv / run : dir;
                transform.SetPositionAndRotation(Bone.position, Quaternion.LookRotation(dir));
                if (Motes != null)
                {
                    // The motes are paced so they cross the beam's length in their life.
                    var main = Motes.main;
                    // A 6 m run over a Life of 0.5 gives 12 m/s, so the motes start at between
                    // 10.2 and 12.
                    float v = Mathf.Max(1f, run) / Mathf.Max(0.1f, Life);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(v * 0.85f, v);
                }
                // Redone twenty times a second rather than every frame — a line renderer is
                // still a mesh.
                if (Arc != null & on && (Time.time >= _nextArc || Time.time < _nextArc - 1f))
                {
                    _nextArc = Time.time + 0.05f;
                    Vector3 axis = Vector3.Cross(dir, Vector3.up);
                    // The cross product vanishes when the beam points straight up or down, so the
                    // right axis stands in.
                    axis = axis.sqrMagnitude > 1e-3f ? axis.normalized : Vector3.right;
                    Vector3 across = Vector3.Cross(axis, dir);
                    int count = Points.Length;
                    for (int i = 0; i < count; i++)
                    {
                        float f = i / (float)(count - 1);
                        // The jitter is zero at both ends, so the arc always leaves the bone and
                        // meets the end, and it is widest, 0.2, at the middle.
                        float bow = Mathf.Sin(f * Mathf.PI) * 0.2f;
                        Points[i] = Bone.position + dir * (run * f) + (axis * Random.Range(-1f, 1f) + across * Random.Range(-1f, 1f)) * bow;
                    }
                    Arc.positionCount = count;
                    Arc.SetPositions(Points);
                    if (Core != null)
                    {
                        Core.positionCount = count;
                        Core.SetPositions(Points);
                    }
                }
            }
            if (Motes != null)
            {
                var emission = Motes.emission;
                // While the stream is off, no new motes come, but those already out live on.
                emission.rateOverTime = on ? Rate : 0f;
            }
        }
    }

    // Spell light fades out over its life, and the object goes after Keep seconds.
    internal sealed class SpellFade : MonoBehaviour
    {
        internal Light Lamp;
        internal float Life = 0.5f;
        internal float Keep = 2f;
        private float _born;
        private float _from;
        /// <summary>
        /// The starting brightness is read once, at Start.
        /// </summary>
        private void Start() { _born = Time.time; _from = Lamp != null ? Lamp.intensity : 0f; }
        private void Update()
        {
            float t = Time.time - _born;
            if (Lamp != null)
            {
                // The light is dark by Life, but the object lasts until Keep; a Keep shorter than
                // Life cuts the fade short.
                Lamp.intensity = _from * Mathf.Clamp01(1f - t / Mathf.Max(0.05f, Life));
            }
            if (t >= Keep)
            {
                Destroy(gameObject);
            }
        }
    }
}
