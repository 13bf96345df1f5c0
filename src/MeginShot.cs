using UnityEngine;

namespace MidgardPlus.Lodge;

/// <summary>
/// Marks an object as a Megin shot.
/// </summary>
internal sealed class MeginShot : MonoBehaviour
{
}
