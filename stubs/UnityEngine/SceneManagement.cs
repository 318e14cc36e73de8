// Stand-in for Unity's scene management (UnityEngine.SceneManagement). The game loads no scene by name:
// the player builds its one scene through Host.LoadScene.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
