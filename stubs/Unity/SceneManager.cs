// Stand-in for UnityEngine.SceneManagement's SceneManager (Unity engine, not available here), written for
// this project: src imports the namespace but uses none of it, so it holds only this empty class.
namespace UnityEngine.SceneManagement
{
    /// <summary>Marks the namespace; the scene manager is not stood in for.</summary>
    public static class SceneManager
    {
    }
}
