using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge;

/// <summary>Rolls from From to To over Life seconds, kept on the ground and turned by the distance
/// it covers, then destroys itself.</summary>
internal sealed class FormRoller : MonoBehaviour {
  internal Vector3 From, To;
  internal float Life = 1f;
  internal float Across = 1.4f;

  float _born;
  Vector3 _pending;

  void Start() {
    _born = Time.time;
    transform.position = From;
  }

  void Update() {
    var t = Time.time - _born;
    // The roller destroys itself once Life has passed.
    if (t >= Life) { Destroy(gameObject); return; }
    var prev = transform.position;
    // Life is floored at 0.1 before dividing, so a zero Life cannot divide by zero.
    var at = Vector3.Lerp(From, To, t / Mathf.Max(0.1f, Life));
    // The roller sits on the floor, lifted by half of Across, which acts as its radius.
    at = Blows.Floor(at) + Vector3.up * (Across * 0.5f);
    var move = at - prev;
    // Only ground travel turns the roller. Rising or falling with the floor does not.
    move.y = 0f;
    transform.position = at;
    _pending += move;
    if (_pending.sqrMagnitude > 1e-4f) {
      move = _pending;
      _pending = Vector3.zero;
      var axis = Vector3.Cross(Vector3.up, move.normalized);
      // The turn angle is distance over radius. With Across 1.4 the radius is 0.7, so a 0.7 m step
      // turns 1 rad, about 57.3°. The radius never drops below 0.2.
      transform.Rotate(axis, move.magnitude / Mathf.Max(0.2f, Across * 0.5f) * Mathf.Rad2Deg, Space.World);
    }
  }
}
