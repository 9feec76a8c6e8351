// Stand-in for Unity's UnityEngine.SceneManagement: scenes are blank, each with its own main camera.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        internal static Scene active;

        public static Scene GetActiveScene()
        {
            return active;
        }

        /// <summary>
        /// The scene is loaded on the next frame: the old scene's objects go, but those kept by DontDestroyOnLoad.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var operation = new AsyncOperation();
            Engine.EachFrame(() =>
            {
                Engine.LoadScene(sceneName);
                operation.isDone = true;
                return false;
            });
            return operation;
        }
    }
}
