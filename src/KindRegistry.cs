using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    // A list of kinds by name, limited to the names the art list knows.
    //
    // Nothing here reaches the scene or the game. Clear empties the list and
    // the warnings given so far.
    public sealed class KindRegistry<T> where T : class
    {
        private readonly Dictionary<string, T> _kinds = new Dictionary<string, T>(StringComparer.Ordinal);
        /// <summary>
        /// One set for every warning key. Arts stores both kind names and "tick:" keys here.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);

        public int Count => _kinds.Count;
        public IEnumerable<string> Ids => _kinds.Keys;

        // A kind with no name, or no kind, or a name the game does not know is
        // never kept. The caller says so.
        public bool Register(string id, T kind)
        {
            // A name ArtKinds does not know is refused, whatever the kind itself is.
            if (string.IsNullOrEmpty(id) || kind == null || !ArtKinds.Known(id)) return false;
            // Registering a name again replaces the kind held for it, so the last registration
            // wins.
            _kinds[id] = kind;
            return true;
        }

        public bool Has(string id) => id != null && _kinds.ContainsKey(id);
        /// <summary>
        /// Null is checked first because a Dictionary lookup throws on a null key.
        /// </summary>
        public T Find(string id) => id != null && _kinds.TryGetValue(id, out var kind) ? kind : null;

        // Every name the game knows that nothing here has answered for yet.
        public List<string> Missing()
        {
            var missing = new List<string>();
            // Missing names come back in book order.
            foreach (var id in ArtKinds.All)
                if (!_kinds.ContainsKey(id)) missing.Add(id);
            return missing;
        }

        // True only the first time a name is passed, so a warning is logged
        // once rather than on every call.
        public bool WarnOnce(string id)
        {
            // Null and "" share one warning.
            return _warned.Add(id ?? "");
        }

        // Takes every kind and every warning out.
        public void Clear()
        {
            _kinds.Clear();
            // Warnings are cleared as well, so each one can be logged again after a Clear.
            _warned.Clear();
        }
    }
}
