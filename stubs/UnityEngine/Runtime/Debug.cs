// Stand-in for part of the Unity engine (not the engine): Debug writes to the console.
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        /// <summary>
        /// Printed just as Log is; Unity marks it as a warning.
        /// </summary>
        public static void LogWarning(object message) => System.Console.WriteLine(message);
        public static void LogError(object message) => System.Console.Error.WriteLine(message);
        public static void LogException(System.Exception exception) => System.Console.Error.WriteLine(exception);
    }
}
