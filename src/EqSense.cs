/*
 * Plain serializable records that Catalog fills from the catalog JSON, one class each for
 * triggers, elements, shapes, mods and oaths. Their field initializers match the fallbacks
 * Catalog.Load uses for missing keys, so a default-constructed record equals one read from an
 * empty JSON object.
 */
using System.Collections.Generic;

namespace MidgardPlus.Lodge {
    [System.Serializable]
    public sealed class TriggerInfo {
        public string id = "";
        public int cost;
    }

    [System.Serializable]
    public sealed class ElementInfo {
        public string id = "";
        public string type = "Blunt";
        public int cost;
        /// <summary>
        /// When the JSON omits hamr, Load sets it equal to cost rather than zero.
        /// </summary>
        public int hamr;
    }

    [System.Serializable]
    public sealed class ShapeInfo {
        public string id = "";
        public string family = "";
        public string kind = "";
        public int cost;
        public float megin;
        public float cooldown;
        public float coef;
        /// <summary>
        /// Defaults to 1, matching Load's fallback, unlike the other numeric fields, which default
        /// to zero.
        /// </summary>
        public int count = 1;
        public float spread;
        public float speed;
        public float range;
        public float radius;
        public float time;
        public float amount;
        public float tick;
        public float push;
        public string aim = "aim";
        public bool v1;
        public bool pvp;
        public bool strikes;
        public string element = "any";
        /// <summary>
        /// Lists start empty rather than null, and Load always assigns fresh lists, so readers can
        /// enumerate them without null checks.
        /// </summary>
        public List<string> mods = new List<string>();
        public bool master;
        public int oath;
        public float weak = 1f;
        public float hold;
        public float full;
        public string pose = "";
        public float tall;
    }

    [System.Serializable]
    public sealed class ModInfo {
        public string id = "";
        public int cost;
        public int ranks = 1;
        public float per;
        public float alt;
        public List<string> kinds = new List<string>();
    }

    [System.Serializable]
    public sealed class OathInfo {
        public string id = "";
        public int refund;
        public List<string> excludes = new List<string>();
        public string needs = "";
        public List<string> triggers = new List<string>();
        public bool arg;
    }
}
