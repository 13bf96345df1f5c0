// Stand-in for UnityEngine.SceneManagement's Scene and SceneManager (Unity engine, not available here), written for
// this project: one scene, the running world.
namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene; the stand-in has only the main one.</summary>
    public struct Scene
    {
        public string name => "main";
    }

    /// <summary>Answers which scene is active.</summary>
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
    }
}
