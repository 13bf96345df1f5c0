// Stand-in for the MidgardPlus main mod's MidgardPlus.Quest and MidgardPlus.Actives namespaces
// (the main mod is not available here). Files of the add-on open them with "using" and take
// nothing from them, so each only needs to exist.
namespace MidgardPlus.Quest
{
    /// <summary>Marks the namespace; the main mod's quest code is not stood in for.</summary>
    internal static class QuestNamespace
    {
    }
}

namespace MidgardPlus.Actives
{
    /// <summary>Marks the namespace; the main mod's active abilities are not stood in for.</summary>
    internal static class ActivesNamespace
    {
    }
}
