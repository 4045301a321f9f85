// Stand-in for Unity's scene management: one active scene at a time, holding the live root
// objects; objects kept with DontDestroyOnLoad belong to no scene of their own and survive loads.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;

        public bool isLoaded => handle == SceneManager.ActiveHandle;

        public bool IsValid() => handle > 0;

        public Il2CppArrayBase<GameObject> GetRootGameObjects()
        {
            int self = handle;
            return new Il2CppArrayBase<GameObject>(Object.Live.Where(go => go.scene == self).ToArray());
        }
    }

    public static class SceneManager
    {
        internal static int ActiveHandle = 1;

        public static Scene GetActiveScene() => new Scene { handle = ActiveHandle };

        // Unloads the active scene, destroying all that was not kept, and makes a new, loaded one
        // active for the host to fill.
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in Object.Live.Where(go => go.scene != 0).ToList())
            {
                Object.Destroy(go);
            }

            ActiveHandle++;
        }
    }
}
