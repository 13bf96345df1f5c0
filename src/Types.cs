/*
 * Declares two plain data classes with public fields and no behavior; every task field starts at a
 * default.
 */
namespace MidgardPlus.Lodge
{
    public sealed class QuestTask
    {
        public int Stars;
        public int Helpers;
        public uint Seed;
        public bool Timed;
        /// <summary>
        /// Spec and Targets start as new objects, not null, on each new task.
        /// </summary>
        public TaskSpec Spec = new TaskSpec();
        public string Kind = "";
        public int Need = 1;
        public int Tier = 1;
        public string Biome = "Meadows";
        public string Target = "";
        public System.Collections.Generic.List<string> Targets = new System.Collections.Generic.List<string>();
        public string Item = "";
        public float Health = 1f;
    }

    public sealed class StagePick
    {
        public int Base;
        public string Kind = "";
    }
}
