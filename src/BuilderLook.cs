using System;
using BepInEx.Configuration;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Which builder the player works at: the classic panel, or the Hall's full window.
    /// Both send the same request and keep the same rules.
    /// </summary>
    public static class BuilderLook
    {
        public const string Section = "Lodge - Display";
        public const string Key = "Builder look";
        public const string Classic = "Classic";
        /// <summary>
        /// The Hall look is stored as V2 in the config file.
        /// </summary>
        public const string Hall = "V2";
        public const string Default = Classic;

        public static ConfigEntry<string> Look;

        public static bool V2
        {
            // An unbound entry reads as Classic, and the value is compared without regard to case.
            get { return Look != null && string.Equals(Look.Value, Hall, StringComparison.OrdinalIgnoreCase); }
        }

        internal static void Bind(ConfigFile file)
        {
            // Binds only once. Later calls keep the first entry and its file.
            if (Look != null || file == null)
            {
                return;
            }
            // The accepted values are limited to Classic and V2, with Classic as the default.
            Look = file.Bind(Section, Key, Default, new ConfigDescription(
                "How the power builder looks. V2 opens the Hall builder: Mimir's wheel of the six " +
                "affinities with your efficiency on each, family tabs, search and filters, a card " +
                "for every power with its tier, cost, cooldown and what still locks it, and a " +
                "detail pane with the live preview, the oath slots and the budget bar. Classic keeps " +
                "the older builder. Both swear the same powers. It is yours alone: the server never sets it.",
                new AcceptableValueList<string>(Classic, Hall)));
            LodgeSettings.Add(Section, Key, "builder_look");
        }
    }

    /// <summary>
    /// One entry of the card list: everything a card tile and a detail pane read.
    /// </summary>
    public sealed class CardEntry
    {
        public string shapeId = "";

        public bool art;
        public string artId = "";

        public float megin;
        public float cooldown;
        public int points;
        public int efficiency;

        public string family = "";
        public string affinity = "";
        public int tier = 1;
        public string teacher = "";
        public string element = "megin";
        public string shapeElement = "any";
        public string name = "";

        /// <summary>Searchable text of the entry.</summary>
        public string folded = "";

        /// <summary>Why the form cannot be sworn here: empty when it can.</summary>
        public string lockCode = "";

        /// <summary>An argument for the words of <see cref="lockCode"/>.</summary>
        public string lockArg = "";

        public bool Locked
        {
            // An empty lockCode means the form can be sworn. lockCode must not be null, or this
            // throws.
            get { return lockCode.Length > 0; }
        }
    }

    /// <summary>What the player asked the list to show.</summary>
    public sealed class CardFilter
    {
        public string family = "";
        public string text = "";
        public int tier;
        /// <summary>
        /// 0 means no state filter, just as tier 0 means no tier filter.
        /// </summary>
        public int state;
        public string teacher = "";
        public string element = "";
        public string affinity = "";

        public bool Narrowed
        {
            get
            {
                // Family is left out, so picking a family tab alone does not count as narrowing,
                // and Clear keeps it.
                return text.Length > 0 || tier > 0 || state > 0 || teacher.Length > 0
                    || element.Length > 0 || affinity.Length > 0;
            }
        }

        public void Clear()
        {
            text = "";
            tier = 0;
            state = 0;
            teacher = "";
            element = "";
            affinity = "";
        }
    }
}
