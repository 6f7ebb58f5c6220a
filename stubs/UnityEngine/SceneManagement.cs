// Stand-in for UnityEngine.SceneManagement (one loaded scene holding every live GameObject), and for the
// UnityEngine.AI and UnityEngine.TextCore namespaces the callers import.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name => handle != 0 ? SceneManager.ActiveName : null;
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;

        // GameObjects without a parent.
        public Il2CppReferenceArray<GameObject> GetRootGameObjects()
            => StandIn.Live<GameObject>(true).Where(g => g.transform.parent == null).ToArray();
    }

    public sealed class SceneManager
    {
        internal static string ActiveName = "Main";
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => new Scene { handle = 1 };
        public static Scene GetSceneAt(int index) => index == 0 ? GetActiveScene() : throw new System.ArgumentException("Invalid scene index");
    }
}

// Namespaces the callers import with nothing used from them.
namespace UnityEngine.AI
{
    internal static class NamespaceMarker { }
}

namespace UnityEngine.TextCore
{
    internal static class NamespaceMarker { }
}
