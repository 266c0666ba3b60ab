// Stand-in for Unity's scene manager: loading a scene fires sceneLoaded.
namespace UnityEngine.SceneManagement;

public record struct Scene(string name);
public enum LoadSceneMode { Single }

public static class SceneManager
{
    public static event System.Action<Scene, LoadSceneMode> sceneLoaded;
    /// <summary>
    /// Fires sceneLoaded at once; Unity loads on the next frame.
    /// </summary>
    public static void LoadScene(string name) => sceneLoaded?.Invoke(new Scene(name), LoadSceneMode.Single);
}
