using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    /// <summary>
    ///   One quest task: its spec, kind, counts, tier, biome, targets,
    ///   item, health, seed and whether it is timed.
    /// </summary>
    public sealed class QuestTask
    {
        /// <summary>
        /// Reference fields start non-null and strings start empty, so a new task can be read
        /// without null checks.
        /// </summary>
        public TaskSpec Spec = new TaskSpec();
        public string Kind = "";
        public int Need = 1;
        public int Stars = 0;
        public int Helpers = 0;
        public int Tier = 1;
        public string Biome = "Meadows";
        public string Target = "";
        public List<string> Targets = new List<string>();
        public string Item = "";
        public float Health = 1f;
        public uint Seed = 0u;
        public bool Timed = false;
    }
}
