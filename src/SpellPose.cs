/*
 * Bends a player's arm bones each frame into a named hand pose, one per hand, with index 0 for
 * right and 1 for left. Callers set the wanted shapes through Want, which stamps the time. Apply
 * runs at most once per frame, from LateUpdate or ApplyFor. It clears shapes that have gone stale,
 * eases each hand's weight, and poses every hand still above a small weight. Bones are looked up
 * once and cached. Pose picks a goal near the eye, runs a two-bone solve, then turns the palm.
 */
using System;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal sealed class SpellPose : MonoBehaviour
    {
        /// <summary>
        /// Weight change per second, so a full blend from 0 to 1 takes 0.125 s.
        /// </summary>
        private const float Blend = 8f;
        /// <summary>
        /// Seconds a shape survives without a fresh Want; after that Apply empties it.
        /// </summary>
        private const float Linger = 0.6f;

        internal Player Who;
        internal float SeenAt;
        /// <summary>
        /// An empty string means that hand has no pose.
        /// </summary>
        internal readonly string[] Shape = { "", "" };
        private readonly float[] _weight = new float[2];
        /// <summary>
        /// Keeps the last non-empty shape, so a hand fading out keeps posing its old shape while
        /// its weight falls to zero.
        /// </summary>
        private readonly string[] _held = { "", "" };
        private readonly Transform[] _upper = new Transform[2];
        private readonly Transform[] _lower = new Transform[2];
        private readonly Transform[] _hand = new Transform[2];
        private readonly Transform[] _finger = new Transform[2];
        private readonly Transform[] _thumb = new Transform[2];
        /// <summary>
        /// Frame of the last Apply, so LateUpdate and ApplyFor calling in the same frame pose only
        /// once.
        /// </summary>
        private int _frame = -1;
        private Animator _animator;
        /// <summary>
        /// The search result is cached even when it failed, so a failed search is never retried and
        /// its warning appears once.
        /// </summary>
        private bool _looked;
        private bool _found;

        /// <summary>
        /// Counts the frames in which at least one hand was posed.
        /// </summary>
        internal int Applied { get; private set; }

        /// <summary>
        /// Returns null when who is null, or when there is no component and make is false.
        /// </summary>
        internal static SpellPose Of(Player who, bool make)
        {
            if (who == null) return null;
            var pose = who.GetComponent<SpellPose>();
            if (pose == null && make)
            {
                pose = who.gameObject.AddComponent<SpellPose>();
                pose.Who = who;
            }
            return pose;
        }

        internal static void Want(Player who, string right, string left)
        {
            // Shapes that are both empty never add a component, but they still clear and restamp
            // an existing one.
            bool any = right != "" || left != "";
            var pose = Of(who, any);
            if (pose == null) return;
            pose.Shape[0] = right;
            pose.Shape[1] = left;
            pose.SeenAt = Time.time;
        }

        internal static void ApplyFor(Player who)
        {
            var pose = who != null ? who.GetComponent<SpellPose>() : null;
            if (pose != null) pose.Apply();
        }

        internal float Weight(int hand)
        {
            // Any index other than 0 or 1 reads as weight 0.
            return hand >= 0 && hand < 2 ? _weight[hand] : 0f;
        }

        internal Transform Hand(int hand)
        {
            // The first call runs the bone search; the result is null if that failed or the index
            // is out of range.
            return Bones() && hand >= 0 && hand < 2 ? _hand[hand] : null;
        }

        internal Transform Upper(int hand)
        {
            return Bones() && hand >= 0 && hand < 2 ? _upper[hand] : null;
        }

        /// <summary>
        /// Returns the first match among all descendants, inactive ones included.
        /// </summary>
        private static Transform Named(Transform root, string name)
        {
            if (root == null) return null;
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name == name) return transform;
            return null;
        }

        private bool Bones()
        {
            if (_looked) return _found;
            _looked = true;

            // A humanoid body answers through its avatar; otherwise the bones are
            // looked up by name. If neither works, the skip is logged once.
            _animator = Who.GetComponentInChildren<Animator>();
            if (_animator != null && _animator.isHuman)
            {
                _upper[0] = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                _lower[0] = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                _hand[0] = _animator.GetBoneTransform(HumanBodyBones.RightHand);
                _finger[0] = _animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
                _thumb[0] = _animator.GetBoneTransform(HumanBodyBones.RightThumbIntermediate) ?? _animator.GetBoneTransform(HumanBodyBones.RightThumbProximal);
                _upper[1] = _animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                _lower[1] = _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                _hand[1] = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
                _finger[1] = _animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
                _thumb[1] = _animator.GetBoneTransform(HumanBodyBones.LeftThumbIntermediate) ?? _animator.GetBoneTransform(HumanBodyBones.LeftThumbProximal);
            }
            // The name search fills only the slots the avatar left null, so one arm may mix both
            // sources.
            var visual = Who.transform.Find("Visual");
            string[] side = { "Right", "Left" };
            for (int i = 0; i < 2; i++)
            {
                if (_upper[i] == null) _upper[i] = Named(visual, side[i] + "Arm");
                if (_lower[i] == null) _lower[i] = Named(visual, side[i] + "ForeArm");
                if (_hand[i] == null) _hand[i] = Named(visual, side[i] + "Hand");
                if (_finger[i] == null) _finger[i] = Named(visual, side[i] + "HandMiddle1");
                if (_thumb[i] == null) _thumb[i] = Named(visual, side[i] + "HandThumb2") ?? Named(visual, side[i] + "HandThumb1");
            }

            // Finger and thumb are optional here; Orient skips whichever is missing.
            _found = _upper[0] != null && _lower[0] != null && _hand[0] != null
                && _upper[1] != null && _lower[1] != null && _hand[1] != null;
            if (!_found)
                Plugin.Log.LogWarning("Spellcraft found no arm bones on " + Who.GetPlayerName()
                    + ", so casting shows no arm pose for that player.");
            return _found;
        }

        private void LateUpdate()
        {
            // Once the player object is gone, the component removes itself.
            if (Who == null) { Destroy(this); return; }
            Apply();
        }

        internal void Apply()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            // Also clears the shapes if SeenAt lies ahead of the current time.
            if (Time.time - SeenAt >= Linger || Time.time < SeenAt)
            {
                Shape[0] = "";
                Shape[1] = "";
            }

            bool active = false;
            for (int i = 0; i < 2; i++)
            {
                if (Shape[i] != "") _held[i] = Shape[i];
                // Example: weight 0.5 with deltaTime 0.02 steps by 0.16 to 0.66 while a shape is
                // set.
                _weight[i] = Mathf.MoveTowards(_weight[i], Shape[i] != "" ? 1f : 0f, Time.deltaTime * Blend);
                active |= _weight[i] > 0.001f;
            }
            // Weights have already been eased at this point, so posing resumes smoothly after
            // death or a missing-bone skip ends.
            if (!active || Who.IsDead() || !Bones()) return;

            // Twin counts only while both hands are visibly active; it narrows the sideways offset
            // of the gather and default goals to 0.55.
            bool twin = SpellRules.Twin(_held[0], _held[1]) && _weight[0] > 0.001f && _weight[1] > 0.001f;
            for (int hand = 0; hand < 2; hand++)
                if (_weight[hand] > 0.001f) Pose(hand, _held[hand], Mathf.SmoothStep(0f, 1f, _weight[hand]), twin);
            Applied++;
        }

        private void Pose(int hand, string shape, float weight, bool twin)
        {
            var upper = _upper[hand];
            var lower = _lower[hand];
            var palm = _hand[hand];
            // Mirrors outward so that each hand moves to its own side.
            float side = hand == 0 ? 1f : -1f;
            // Only the local player aims by look direction; other players use body forward.
            var look = Who == Player.m_localPlayer ? Who.GetLookDir() : Who.transform.forward;
            if (look.sqrMagnitude < 0.01f) look = Who.transform.forward;
            look.Normalize();
            var flat = new Vector3(look.x, 0f, look.z);
            // Falls back to body forward when the look is almost straight up or down.
            flat = flat.sqrMagnitude > 0.001f ? flat.normalized : Who.transform.forward;
            var up = Vector3.up;
            // Cross(up, forward) is the character's right, and side flips it for the left hand.
            var outward = Vector3.Cross(up, flat).normalized * side;
            var eye = Who.m_eye != null ? Who.m_eye.position : Who.transform.position + up * 1.6f;
            float apart = twin ? 0.55f : 1f;

            Vector3 goal;
            Vector3 forward;
            Vector3 thumbSide;
            // Unknown shapes take the default case, which follows the full look, pitch included.
            switch (shape)
            {
                case "gather":
                    goal = eye + flat * 0.44f - up * 0.21f + outward * (0.15f * apart);
                    forward = flat + up * 0.2f;
                    thumbSide = outward;
                    break;
                case "bless":
                    goal = eye + flat * 0.42f + up * 0.05f + outward * 0.3f;
                    forward = up + flat * 0.2f;
                    thumbSide = -outward;
                    break;
                case "cup":
                    goal = eye + flat * 0.44f - up * 0.21f + outward * 0.08f;
                    forward = flat;
                    thumbSide = outward;
                    break;
                case "guard":
                    goal = eye + flat * 0.45f - up * 0.14f + outward * 0.12f;
                    forward = up + flat * 0.15f;
                    thumbSide = -outward;
                    break;
                default:
                    goal = eye + look * 0.6f - up * 0.15f + outward * (0.17f * apart);
                    forward = look + up * 0.6f;
                    thumbSide = -outward;
                    break;
            }

            var shoulder = upper.position;
            // Pole point below, outside and behind the shoulder; at full weight it steers where
            // the elbow bends.
            var rest = shoulder - up * 0.4f + outward * 0.35f - flat * 0.15f;
            var elbow = lower.position;
            var claw = palm.position;
            var sag = elbow - (shoulder + claw) * 0.5f;
            // Extends the elbow's current bend by 0.3 m, so at low weight the arm keeps bending
            // the way the animation had it.
            var restPole = elbow + (sag.sqrMagnitude > 1e-6f ? sag.normalized : -up) * 0.3f;
            // Target and pole both blend by weight, so at weight 0 the hand stays where the
            // animation put it.
            Solve(upper, lower, palm, Vector3.Lerp(claw, goal, weight), Vector3.Lerp(restPole, rest, weight));

            Orient(palm, _finger[hand], _thumb[hand], forward, thumbSide, weight);
        }

        /// <summary>
        /// Two-bone solve by the law of cosines. It rotates the upper bone so the elbow lands in
        /// the plane toward the pole, then rotates the lower bone toward the goal. Bone lengths
        /// come from the current positions and are never changed.
        /// </summary>
        internal static void Solve(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole)
        {
            var root = upper.position;
            var middle = lower.position;
            var tip = hand.position;
            float upperLength = (middle - root).magnitude;
            float lowerLength = (tip - middle).magnitude;
            // Bones of near-zero length would divide by zero below, so nothing is changed.
            if (upperLength < 0.0001f || lowerLength < 0.0001f) return;

            var toTarget = target - root;
            var direction = toTarget.sqrMagnitude > 1e-8f ? toTarget.normalized : (tip - root).normalized;
            // Keeps the reach inside what the arm can form; with lengths 0.3 and 0.25 the range is
            // 0.051 to 0.549.
            float reach = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.001f, upperLength + lowerLength - 0.001f);
            var aim = pole - root;
            // The part of the pole direction perpendicular to the reach picks the plane the elbow
            // bends in.
            var aside = aim - direction * Vector3.Dot(aim, direction);
            if (aside.sqrMagnitude < 1e-8f)
            {
                var current = middle - root;
                aside = current - direction * Vector3.Dot(current, direction);
            }
            // Last fallback when both the pole and the current elbow lie on the reach line.
            if (aside.sqrMagnitude < 1e-8f) aside = Vector3.Cross(direction, Vector3.right);
            aside.Normalize();

            // Example: lengths 0.3 and 0.25 with reach 0.4 give (0.09 + 0.16 − 0.0625) / 0.24 =
            // 0.78125.
            float cosShoulder = Mathf.Clamp((upperLength * upperLength + reach * reach - lowerLength * lowerLength) / (2f * upperLength * reach), -1f, 1f);
            float sine = Mathf.Sqrt(Mathf.Max(0f, 1f - cosShoulder * cosShoulder));
            var elbow = root + direction * (upperLength * cosShoulder) + aside * (upperLength * sine);
            var goal = root + direction * reach;

            // Rotations are applied in world space, ahead of the existing rotation.
            upper.rotation = Quaternion.FromToRotation(middle - root, elbow - root) * upper.rotation;
            // Positions are read again because rotating the upper bone moved its children.
            var forearm = lower.position;
            var now = hand.position;
            lower.rotation = Quaternion.FromToRotation(now - forearm, goal - forearm) * lower.rotation;
        }

        /// <summary>
        /// Swings the palm so the hand-to-middle-finger direction turns toward fingers by weight.
        /// It then twists about that direction so the thumb's sideways part turns toward thumbSide,
        /// also scaled by weight.
        /// </summary>
        private static void Orient(Transform hand, Transform finger, Transform thumb, Vector3 fingers, Vector3 thumbSide, float weight)
        {
            if (finger == null || weight <= 0.001f) return;
            var current = finger.position - hand.position;
            if (current.sqrMagnitude < 1e-8f || fingers.sqrMagnitude < 1e-8f) return;

            var want = Vector3.Slerp(current.normalized, fingers.normalized, weight);
            hand.rotation = Quaternion.FromToRotation(current, want) * hand.rotation;
            if (thumb == null) return;

            var forward = want.normalized;
            var now = thumb.position - hand.position;
            // Both thumb vectors are projected onto the plane across the finger direction, so the
            // twist alone lines them up.
            var flatNow = now - forward * Vector3.Dot(now, forward);
            var flatWant = thumbSide - forward * Vector3.Dot(thumbSide, forward);
            if (flatNow.sqrMagnitude < 1e-8f || flatWant.sqrMagnitude < 1e-8f) return;
            float angle = Vector3.SignedAngle(flatNow, flatWant, forward);
            hand.rotation = Quaternion.AngleAxis(angle * weight, forward) * hand.rotation;
        }
    }
}
