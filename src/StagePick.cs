namespace MidgardPlus.Lodge
{
    /// <summary>
    ///   A picked stage: its base index and its kind.
    /// </summary>
    public sealed class StagePick
    {
        /// <summary>
        /// A new pick names base zero and an empty kind, not null.
        /// </summary>
        public int Base = 0;
        public string Kind = "";
    }
}
