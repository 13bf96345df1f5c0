using System;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Every figure the orders lend, without anything to reach the world.
    ///
    /// A Skotridel gets +6% damage and +10% shot speed on its weapons, a Stjornvaldr +10%
    /// knockback and stagger with knives. A Styrkridr hits harder with heavy weapons while its bar
    /// is over half; a Hamrklaedi's elemental damage is raised; a Smidsveit's made weapons keep
    /// their effects longer. The strength setting can move these up to twice what they are here.
    /// </summary>
    public static class SynergyRules
    {
        public const int Styrkr = 1, Hamr = 2, Skot = 3, Smid = 4, Stjorn = 5, Odr = 6;

        public const float StyrkrDamage = 0.06f;
        public const float HamrElement = 0.10f;
        public const float SkotDamage = 0.06f;
        public const float SkotSpeed = 0.10f;
        public const float StjornControl = 0.10f;
        public const float SmidTime = 0.15f;

        /// <summary>The gain an order gets on its own part of an oath power.</summary>
        public const float PartGain = 0.12f;
        public const float HamrPart = 0.06f;
        public const float OdrPart = 0.10f;

        /// <summary>A Styrkridr's gain on the bar part of a melee weapon's power.</summary>
        public const float StyrkrBar = 0.15f;

        /// <summary>An Odinn's gain on the bar part of a power.</summary>
        public const float OdrBar = 0.08f;

        public static float Strength(float strengthPercent, bool againstPlayer, float pvpPercent)
        {
            // Worked: strength 100 and PvP synergy 50 gives 1 against creatures and 0.5 against
            // players.
            var share = PvpMaths.Share(strengthPercent, 0f, 200f);
            return againstPlayer ? share * PvpMaths.Share(pvpPercent, 0f, 100f) : share;
        }

        public static bool Is(string skill, string name) => string.Equals(skill ?? "", name, StringComparison.OrdinalIgnoreCase);

        public static bool StyrkrWeapon(string skill, bool twoHanded, bool ranged) =>
            !ranged && (Is(skill, "Clubs") || Is(skill, "Axes") || Is(skill, "Unarmed")
                || (twoHanded && !Is(skill, "Bows") && !Is(skill, "Crossbows")));

        public static bool SkotWeapon(string skill, bool ranged) =>
            Is(skill, "Bows") || Is(skill, "Crossbows") || Is(skill, "ElementalMagic")
                || Is(skill, "BloodMagic") || (ranged && Is(skill, "Spears"));

        public static bool StjornWeapon(string skill) => Is(skill, "Knives");

        /// <summary>
        /// The bonus a swing or a shot gets from what its kind is worth to its wielder.
        /// Nothing unless the bar holds something and the setting allows it at all.
        /// </summary>
        public static SynergyGain Weapon(
            int own,
            string skill,
            bool twoHanded,
            bool ranged,
            bool hasElement,
            float megin,
            float maxMegin,
            float strength)
        {
            var gain = SynergyGain.None;
            if (megin <= 0f || strength <= 0f) return gain;

            switch (own)
            {
                case Styrkr:
                    // Needs more than half of a known bar maximum; with maximum zero the Styrkridr
                    // bonus never applies.
                    if (StyrkrWeapon(skill, twoHanded, ranged) && maxMegin > 0f && megin > maxMegin * 0.5f)
                        gain.Damage = 1f + StyrkrDamage * strength;
                    break;
                case Hamr:
                    if (hasElement) gain.Element = 1f + HamrElement * strength;
                    break;
                case Skot:
                    if (SkotWeapon(skill, ranged))
                    {
                        gain.Damage = 1f + SkotDamage * strength;
                        gain.Speed = 1f + SkotSpeed * strength;
                    }
                    break;
                case Stjorn:
                    if (StjornWeapon(skill))
                    {
                        gain.Push = 1f + StjornControl * strength;
                        gain.Stagger = 1f + StjornControl * strength;
                    }
                    break;
            }
            return gain;
        }

        /// <summary>
        /// What an order scales its own part of a power by, between half and one and a half;
        /// 1 leaves the part as it stands.
        /// </summary>
        public static float Part(int own, string part, bool melee, float megin, float strength)
        {
            if (megin <= 0f || strength <= 0f || string.IsNullOrEmpty(part)) return 1f;

            var gain = 0f;
            switch (own)
            {
                case Styrkr:
                    gain = part == "combo" ? PartGain : part == "bar" && melee ? StyrkrBar : 0f;
                    break;
                case Hamr:
                    gain = part == "element" ? HamrPart : 0f;
                    break;
                case Skot:
                    gain = part == "projectile" ? PartGain : 0f;
                    break;
                case Smid:
                    gain = part == "area" ? PartGain : 0f;
                    break;
                case Stjorn:
                    gain = part == "secondary" ? PartGain : 0f;
                    break;
                case Odr:
                    gain = part == "special" ? OdrPart : part == "bar" ? OdrBar : 0f;
                    break;
            }

            // A strength of 2 with a 0.12 gain gives 1.24; the clamp keeps even larger gains
            // within 0.5 to 1.5.
            return PvpMaths.Clamp(1f + gain * strength, 0.5f, 1.5f);
        }

        /// <summary>
        /// How long a weapon or shield made under a Smidsveit keeps its effects, as a share of
        /// what it was made for.
        /// </summary>
        public static float MadeTime(int own, string family, float megin, float strength)
        {
            // Only a Smidsveit, with some bar left, and a family matching "smid" in any case.
            if (own != Smid || megin <= 0f || strength <= 0f || !Is(family, "smid")) return 1f;
            return 1f + SmidTime * strength;
        }
    }
}
