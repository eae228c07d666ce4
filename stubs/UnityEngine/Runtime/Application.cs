// Stand-in for part of the Unity engine (not the engine): Application, as a Linux player sees it.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
        Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean,
        Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian,
        Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hindi
    }

    public static class Application
    {
        const string Company = "Briromex", Product = "Puppet Atelier";
        static string dataPath;

        /// <summary>LinuxPlayer unless the Player (from -platform NAME) or a test sets another.</summary>
        public static RuntimePlatform platform { get; private set; } = RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isBatchMode { get; private set; }
        /// <summary>
        /// Always true here; Unity's value follows whether the player window has focus.
        /// </summary>
        public static bool isFocused => true;
        public static string version => "1.0";
        public static string unityVersion => "6000.0-stand-in";
        public static string identifier => "com.briromex.puppetatelier";
        public static SystemLanguage systemLanguage => Language(Environment.GetEnvironmentVariable("LC_ALL") ?? Environment.GetEnvironmentVariable("LC_MESSAGES") ?? Environment.GetEnvironmentVariable("LANG"));
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>Unity's Linux layout: $XDG_CONFIG_HOME (or ~/.config)/unity3d/company/product, created on first use.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (dataPath == null)
                {
                    var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    dataPath = Path.Combine(config, "unity3d", Company, Product);
                    Directory.CreateDirectory(dataPath);
                }
                return dataPath;
            }
        }

        public static event Func<bool> wantsToQuit;
        /// <summary>
        /// Handlers are neither stored nor called, while Unity raises this event when the device
        /// runs low on memory.
        /// </summary>
        public static event Action lowMemory { add { } remove { } }

        public static void OpenURL(string url)
        {
            // The URL is recorded and logged instead of being opened, whereas Unity hands it to
            // the system's default handler, such as the browser.
            PlayerLoop.OpenedUrls.Add(url);
            Debug.Log("OpenURL: " + url);
        }

        /// <summary>Asks to quit at the end of the frame; wantsToQuit may cancel it, then OnApplicationQuit runs.</summary>
        public static void Quit(int exitCode) => PlayerLoop.RequestQuit(exitCode);
        public static void Quit() => Quit(0);

        internal static void Simulate(RuntimePlatform runtimePlatform, bool batchMode)
        {
            platform = runtimePlatform;
            isBatchMode = batchMode;
        }

        internal static bool QuitAllowed()
        {
            if (wantsToQuit != null)
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                    if (!handler()) return false;
            return true;
        }

        internal static void Reset()
        {
            platform = RuntimePlatform.LinuxPlayer;
            isBatchMode = false;
            targetFrameRate = -1;
            dataPath = null;
            wantsToQuit = null;
        }

        static SystemLanguage Language(string posix)
        {
            if (string.IsNullOrEmpty(posix) || posix == "C" || posix == "POSIX" || posix.StartsWith("C.")) return SystemLanguage.Unknown;
            var tag = posix.Split('.', '@')[0].Replace('_', '-');
            var code = tag.Split('-')[0].ToLowerInvariant();
            if (code == "zh") return tag.EndsWith("TW") || tag.EndsWith("HK") || tag.Contains("Hant") ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
            if (code == "nb" || code == "nn" || code == "no") return SystemLanguage.Norwegian;
            if (code == "sr" || code == "hr" || code == "bs") return SystemLanguage.SerboCroatian;
            try
            {
                var english = new System.Globalization.CultureInfo(code).EnglishName.Split(' ')[0];
                if (Enum.TryParse(english, out SystemLanguage language)) return language;
            }
            catch (System.Globalization.CultureNotFoundException) { }
            return SystemLanguage.Unknown;
        }
    }
}
