// Stand-in for Jotunn's Extensions namespace (the Jotunn modding library, not available here): src
// imports the namespace but calls none of its extension methods, so it holds only this empty class.
namespace Jotunn.Extensions
{
    /// <summary>Extensions of GameObject; none are called.</summary>
    public static class GameObjectExtensions
    {
    }
}
