// Stand-in for part of the Unity engine (not the engine): Debug writes to the console.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
    }
}
