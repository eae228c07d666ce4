// Stand-in for part of the Unity engine (not the engine): the one scene every object lives in.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static readonly Scene main = new Scene { handle = 1 };

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;
    }
}
