// Stand-in for the MidgardPlus main mod's NpcGuard (the main mod is not available here): the
// characters kept from harm (no power may hit them) and kept at full health.
using System.Collections.Generic;

namespace MidgardPlus.Api
{
    /// <summary>Guarded characters, such as an add-on's hall folk.</summary>
    public static class NpcGuard
    {
        private static readonly HashSet<Character> Guarded = new HashSet<Character>();

        public static void Register(Character character)
        {
            if (character != null)
            {
                Guarded.Add(character);
            }
        }

        public static void Unregister(Character character)
        {
            if (!ReferenceEquals(character, null))
            {
                Guarded.Remove(character);
            }
        }

        public static bool IsGuarded(Character character)
        {
            return !ReferenceEquals(character, null) && Guarded.Contains(character);
        }

        /// <summary>Brings the character back to full health.</summary>
        public static void Refill(Character character)
        {
            if (character != null && !character.IsDead() && character.GetHealth() < character.GetMaxHealth())
            {
                character.SetHealth(character.GetMaxHealth());
            }
        }
    }
}
