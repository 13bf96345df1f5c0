namespace MidgardPlus.Lodge
{
    /// <summary>
    /// A small ring of joined name strings, so the same head and tail do not build
    /// a new string each time.
    /// </summary>
    internal static class NameTags
    {
        private const int Size = 32;
        private static readonly string[] Heads = new string[Size];
        private static readonly string[] Tails = new string[Size];
        private static readonly string[] Made = new string[Size];
        private static int _next;

        internal static string Join(string head, string tail)
        {
            // A null head or an empty tail is just concatenated and not cached. A hit needs the
            // very same tail instance and an equal head.
            if (string.IsNullOrEmpty(tail) || head == null) return head + tail;
            for (int i = 0; i < Size; i++)
                if (ReferenceEquals(Tails[i], tail) && Made[i] != null && string.Equals(Heads[i], head, System.StringComparison.Ordinal))
                    return Made[i];
            var made = head + tail;
            Heads[_next] = head;
            Tails[_next] = tail;
            Made[_next] = made;
            // When all 32 entries are used, the oldest is overwritten next.
            _next = (_next + 1) % Size;
            return made;
        }
    }
}
